/*
 * Checks the summon lifecycle end to end in the hosted game. It covers the plug-in load report, a
 * shout or key summon that spawns the dragon high and lowers it to the ground ahead, and dismissal
 * that destroys both the object and its network record. It also covers the rules for dragons met
 * in the world, which turn on the owner key. Summon, Restart and Run come from HostTest, and
 * Restart takes "Section.Key=value" settings, so a test can switch a feature off for its session.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    public class SummonTests : HostTest
    {
        [Fact]
        public void PluginLoadAppliesEveryPatchClassAndWritesTheConfig()
        {
            // No step runs first, so this reads only the log written while the plug-in loaded; the
            // expected count has to match the number of patch classes, and "0 failed" means every
            // one applied.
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
            GameObject dragon = DragonLordPlugin.currentMount;
            Assert.NotNull(dragon);
            Assert.Equal(DragonLordMount.MountState.Grounded, DragonLordMount.Instance.currentState);
            Assert.Contains("[Center] DragonLord has landed!", Printed);
            // The descent starts 90 m up and ends at 31 m, both 25 m along z from the player, so
            // the dragon comes straight down onto its landing spot.
            Assert.Contains("Summon: descending from (0.0,90.0,25.0) to (0.0,31.0,25.0)", Printed);

            // No boss: the Character.Awake prefix cleared its flags and the prefab's spawn message was blanked.
            Assert.Contains("Character.Awake PREFIX: boss neutralized before Awake runs", Printed);
            Character body = dragon.GetComponent<Character>();
            Assert.False(body.m_boss);
            Assert.Equal("", body.m_bossEvent);
            Assert.Equal(Character.Faction.Players, body.m_faction);
            Assert.DoesNotContain("A great dragon descends", Printed);

            ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();
            // The network record is not persistent, so the summoned dragon is not written into the
            // world save. It carries the summoner's player ID under the owner key, which the later
            // tests use to tell own dragons from others'.
            Assert.False(zdo.Persistent);
            Assert.Equal(Session.Player.GetPlayerID(), zdo.GetLong("DragonLord_OwnerUID"));
            Assert.True(zdo.GetBool("tamed"));
            Assert.NotNull(dragon.GetComponent<DragonCommands>());
            Assert.NotNull(dragon.GetComponentInChildren<Sadle>());
        }

        [Fact]
        public void SummonKeySummonsAndAPressAgainDismisses()
        {
            Restart("Controls.SummonKey=J");
            // The key press alone summons; the 12 s wait lasts until the Grounded transition is
            // logged.
            Run("tap J", "wait 12");
            Assert.Contains("Summon: descent complete, transitioning to Grounded", Printed);
            GameObject dragon = DragonLordPlugin.currentMount;
            ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();

            Run("tap J");
            Assert.Contains("[Center] DragonLord dismissed", Printed);
            // Unity's overloaded == reports a destroyed object as null while the C# reference is
            // still held, so this checks destruction; IsValid false shows the network record was
            // removed too.
            Assert.True(dragon == null);
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void ShoutDismissNeedsTheDragonsName()
        {
            Summon();
            GameObject dragon = DragonLordPlugin.currentMount;
            ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();

            // Without the dragon's name the order is ignored, and the dragon must still exist.
            Run("say /s leave", "wait 0.5");
            Assert.True(dragon != null);

            Run("say /s dragon leave", "wait 0.5");
            Assert.Contains("[DragonLord][Shout] dismiss by shout", Printed);
            Assert.Contains("[Center] DragonLord dismissed", Printed);
            Assert.Null(DragonLordPlugin.currentMount);
            Assert.True(dragon == null);
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void RespawnRemovesTheDragonOutAndTheSweepSparesOtherPlayersDragons()
        {
            // Without the automatic return (J4), which would bring a new dragon after the respawn.
            Restart("Companion.AutoResummon=false");
            Summon();
            GameObject dragon = DragonLordPlugin.currentMount;
            ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();
            // A second dragon is loaded with another player's ID as owner; the lookup skips our
            // own, so other is that one.
            Run("load Dragon ahead 50 DragonLord_OwnerUID=12345");
            GameObject other = Character.GetAllCharacters().Find(c => c.name == "Dragon(Clone)" && c.gameObject != dragon).gameObject;

            Run("respawn", "wait 16");
            // Substring limits the search to log text after the respawn command, so an OnSpawned
            // from the first spawn cannot satisfy it.
            Assert.Contains("[DragonLord] Player.OnSpawned fired", Printed.Substring(Printed.IndexOf("> respawn")));
            Assert.True(dragon == null);
            Assert.False(zdo.IsValid());
            Assert.Null(DragonLordPlugin.currentMount);
            // The dragon owned by ID 12345 must survive while ours is removed, and the
            // leftover-cleanup message must never appear.
            Assert.True(other != null);
            Assert.DoesNotContain("Cleaning leftover DragonLord mount", Printed);
        }

        [Fact]
        public void DragonsReCreatedFromASavedWorldAreNeutralizedAndOnlyTheOwnOnesRemoved()
        {
            // Owner "me" marks the loaded dragon as the player's own, as if re-created from a
            // save; it is neutralized and then removed, leaving no Dragon(Clone).
            Run("load Dragon ahead 40 DragonLord_OwnerUID=me", "wait 0.5");
            Assert.Contains("[Host] loaded Dragon(Clone)", Printed);
            Assert.Contains("A leftover DragonLord mount was re-created from the world save (written by an older version): neutralized, removing it", Printed);
            Assert.Empty(Character.GetAllCharacters().FindAll(c => c.name == "Dragon(Clone)"));

            // Two cases in one step: a dragon with another owner, which is neutralized but kept,
            // and one with no owner key, which belongs to the game.
            Run("load Dragon ahead 40 DragonLord_OwnerUID=12345", "load Dragon ahead 60", "wait 0.5");
            Assert.Contains("Another player's DragonLord mount came into view: neutralized on this client, left alone", Printed);
            GameObject other = Session.Find("Dragon(Clone)");
            Assert.False(other.GetComponent<Character>().m_boss);
            Assert.Equal(Character.Faction.Players, other.GetComponent<Character>().m_faction);
            // A dragon without the owner key is the game's own and stays a boss.
            Assert.Equal(2, Character.GetAllCharacters().FindAll(c => c.gameObject.name == "Dragon(Clone)").Count);
            // Of the two left, the foreign one was shown to lose m_boss, so the ownerless one is
            // the boss this finds.
            Assert.True(Character.GetAllCharacters().Exists(c => c.m_boss));
        }

        [Fact]
        public void SummonIsRefusedIndoorsAndWithoutTheDragonPrefab()
        {
            // The first spot, at height 5000, gets the indoors refusal, and no mount is made.
            Run("teleport 0 5000 0", "say /s dragon", "wait 0.5");
            Assert.Contains("[Center] The dragon cannot be summoned indoors", Printed);
            Assert.Null(DragonLordPlugin.currentMount);

            // "without Dragon" removes the prefab, so the summon fails with both a log line and an
            // on-screen error.
            Run("teleport 0 30 0", "without Dragon", "say /s dragon", "wait 0.5");
            Assert.Contains("[DragonLord] Dragon prefab not found!", Printed);
            Assert.Contains("[Center] Error: Dragon prefab not found", Printed);
            Assert.Null(DragonLordPlugin.currentMount);
        }
    }
}
