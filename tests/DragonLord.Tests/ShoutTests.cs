/*
 * Drives the shout command handler through the host session that HostTest provides. Each Run step
 * acts like a console line, and assertions then search the whole Printed log, so they can match
 * text written by any earlier step in the same test. The tests cover which keyword prints the
 * command list, the word limit on orders, and a rename that is stored in the config and must
 * survive Restart.
 */
using System.IO;
using Xunit;

namespace DragonLord.Tests
{
    public class ShoutTests : HostTest
    {
        [Fact]
        public void CommandListNeedsTheNameOnlyForHelpAndShoutIsAnAliasOfS()
        {
            // "help" must not print the list; only "commands" does, so the list needs that exact
            // keyword.
            Run("say /s help");
            Assert.DoesNotContain("command list shown in the chat window", Printed);

            Run("say /s commands");
            Assert.Contains("[DragonLord][Shout] command list shown in the chat window", Printed);
            Assert.Contains("dragon leave  = send it away", Printed);

            // "/shout" is handled like "/s", and the 12 s wait covers the whole descent up to the
            // landing message.
            Run("say /shout dragon", "wait 12");
            Assert.Contains("[DragonLord][Shout] summon by shout", Printed);
            Assert.Contains("[Center] DragonLord has landed!", Printed);
        }

        [Fact]
        public void AnOrderOfMoreThanThreeWordsIsChatter()
        {
            Summon();
            // Five words after the name go past the three-word limit, so no order is given; "come
            // here" then maps to Land.
            Run("say /s dragon come over here now", "wait 0.5");
            Assert.DoesNotContain("order by shout", Printed);

            Run("say /s dragon come here", "wait 0.5");
            Assert.Contains("[DragonLord][Shout] order by shout: Land", Printed);
        }

        [Fact]
        public void RenameIsKeptAcrossARestartAndTheWordDragonClearsIt()
        {
            Summon();
            Run("altuse Dragon", "type Smaug");
            Assert.Contains("[DragonLord][Shout] the dragon is now called 'Smaug' (kept in the config)", Printed);

            Restart();
            Run("say /s smaug", "wait 12");
            Assert.Contains("Summon: descent complete, transitioning to Grounded", Printed);
            Assert.Equal("Smaug", DragonLordPlugin.currentMount.GetComponent<ZNetView>().GetZDO().GetString("TamedName"));

            Run("altuse Dragon", "type dragon");
            Assert.Contains("[DragonLord][Shout] the dragon's name was cleared", Printed);
            // Replace strips carriage returns, so the check for an empty value ending its line
            // holds with either line-ending style.
            Assert.Contains("DragonName = \n", File.ReadAllText(Path.Combine(ConfigPath, "com.bellarex.dragonlord.cfg")).Replace("\r", ""));
        }
    }
}
