using System.IO;
using Xunit;

namespace DragonLord.Tests
{
    public class SummonTests : HostTest
    {
        [Fact]
        public void PluginLoadAppliesEveryPatchClassAndWritesTheConfig()
        {
            Assert.Contains("Harmony: 23 patch classes applied, 0 failed", Printed);
            Assert.Contains("DragonLord v2.1.0 loaded!", Printed);
            string cfg = File.ReadAllText(Path.Combine(ConfigPath, "com.bellarex.dragonlord.cfg"));
            Assert.Contains("[Features]", cfg);
            Assert.Contains("ConfigVersion = 3", cfg);
        }

        [Fact]
        public void ShoutSummonsTheDragonWhichLandsAhead()
        {
            Summon();
            Assert.NotNull(DragonLordPlugin.currentMount);
            Assert.Equal(DragonLordMount.MountState.Grounded, DragonLordMount.Instance.currentState);
            Assert.Contains("[Center] DragonLord has landed!", Printed);
        }
    }
}
