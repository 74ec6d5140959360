/*
 * Drives one host game through the same console lines a player would type (say, aim, press, wait,
 * place, use, hover) and checks how the unridden dragon behaves. Evidence comes from two places:
 * the growing printed log and live state read from the mount, its brain and the combat singleton.
 * Every test first calls Summon, which shouts the dragon in and waits until it has landed. After
 * slices the log at a mark so an assertion sees only what one batch of commands printed. Placed
 * creatures show the player standing at the horizontal origin: the one put at 35, 30, -5 is
 * reported 35.4 m away.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    /// <summary>The unridden dragon: orders by shout, key and hand, following and flying, guard and attack,
    /// rampage, the fire show and burn run, auto-return, praise.</summary>
    public class CompanionTests : HostTest
    {
        /// <summary>
        /// These accessors are read again on each use, so after the dragon is lost and summoned
        /// again they reach the new object rather than a stale one.
        /// </summary>
        private static DragonLordMount Mount => DragonLordMount.Instance;
        private static Vector3 DragonAt => DragonLordPlugin.currentMount.transform.position;
        private Vector3 PlayerAt => Session.Player.transform.position;

        /// <summary>
        /// Horizontal distance only: y is zeroed on both copies, so flight height or terrain does
        /// not count; (3, 40, 4) against (0, 0, 0) gives 5, not about 40.3.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>What was printed by these commands.</summary>
        private string After(params string[] lines)
        {
            // The log only ever grows, so everything past this length was printed by the lines run
            // below.
            int mark = Printed.Length;
            Run(lines);
            return Printed.Substring(mark);
        }

        [Fact]
        public void FollowOrderWalksAfterThePlayerWhoWalksAway()
        {
            Summon();
            Assert.Contains("[Center] Dragon: following you", After("say /s follow"));

            // Aiming at a point 300 m south and holding W for 10 s takes the player well past -35
            // m in z, far enough for the brain to switch from Idle to Walk.
            Run("aim 0 31 -300", "press W", "wait 10");
            Assert.Contains("Idle -> Walk: player is away", Printed);
            Assert.True(PlayerAt.z < -35f);
            Assert.True(DragonAt.z < 0f, "the dragon walked after the player: " + DragonAt);

            // Once W is released the player stops, and 15 s is enough for the dragon to catch up
            // and stop 8 to 14 m away horizontally rather than on top of the player.
            Run("release W", "wait 15");
            Assert.Contains("Walk -> Idle: arrived", Printed);
            Assert.Equal(DragonLordMount.MountState.Grounded, Mount.currentState);
            Assert.InRange(Flat(DragonAt, PlayerAt), 8f, 14f);
        }

        [Fact]
        public void SkyOrderTakesOffAndCirclesAndLandOrderBringsItDownBesideThePlayer()
        {
            Summon();
            // The order line reads "Follow -> Sky" because Summon leaves the dragon on Follow.
            Run("say /s sky", "wait 8");
            Assert.Contains("[DragonLord][Brain] order Follow -> Sky (activity Idle)", Printed);
            Assert.Contains("[DragonLord][Brain] Idle -> TakeOff: sky order", Printed);
            Assert.Contains("TakeOff -> Circle: sky order", Printed);
            // The first sample is taken once it is circling; 5 s later it must be more than 20 m
            // from that point while still 25 to 45 m from the player, so it moves round the player
            // rather than hanging in place.
            Vector3 first = DragonAt;
            Run("wait 5");
            Assert.Equal(DragonLordMount.MountState.FreeFlight, Mount.currentState);
            Assert.True(DragonAt.y > PlayerAt.y + 25f, "circles high above: " + DragonAt);
            Assert.InRange(Flat(DragonAt, PlayerAt), 25f, 45f);
            Assert.True(Flat(DragonAt, first) > 20f, "it moves round the circle");

            Assert.Contains("[Center] Dragon: landing beside you", After("say /s land"));
            Run("wait 15");
            Assert.Contains("Land -> Idle: touched down (come here done)", Printed);
            Assert.Equal(DragonLordMount.MountState.Grounded, Mount.currentState);
            // Landing beside the player puts the order back to Follow, not Sky.
            Assert.Equal(DragonOrder.Follow, Mount.brain.Order);
            Assert.True(Flat(DragonAt, PlayerAt) < 16f, "lands beside the player: " + DragonAt);
        }

        [Fact]
        public void StayOrderHoldsUntilThePlayerGoesBeyondTheRejoinLimit()
        {
            Summon();
            Vector3 spot = DragonAt;
            // The player walks south for 15 s, about 80 m, while the dragon must stay within 0.5 m
            // of the spot where it landed.
            Run("say /s stay", "aim 0 31 -300", "press W", "wait 15");
            Assert.Contains("[Center] Dragon: staying here", Printed);
            Assert.Equal(DragonOrder.Stay, Mount.brain.Order);
            Assert.True(Flat(DragonAt, spot) < 0.5f, "stays put while the player is 80 m away");

            // keep-alive radius 128 m: the rejoin limit is 72 % of it
            Run("wait 8", "release W");
            // After 23 s of walking, the regex takes any distance from 90 to 99 m, which is just
            // past the 92 m limit, so the stay order is dropped on the first check beyond it.
            Assert.Matches(@"keep-up: 9\d m from the player, rejoin limit 92 m \(keep-alive radius 128 m\)", Printed);
            Assert.Matches(@"stay order dropped: the player is \d+ m away, beyond the rejoin limit", Printed);
            Assert.Contains("[Center] DragonLord follows you (too far to stay)", Printed);
            Assert.Equal(DragonOrder.Follow, Mount.brain.Order);
            Run("wait 15");
            // Reaching the player within 15 s means the dropped stay order really became a follow.
            Assert.True(Flat(DragonAt, PlayerAt) < 40f, "it came after the player: " + DragonAt + " player " + PlayerAt);
        }

        [Fact]
        public void WithTheCompanionAiOffEveryOrderIsRefused()
        {
            // Restart rewrites the config entry and starts a fresh game, so the feature flag is
            // read at start-up.
            Restart("Features.CompanionAI=false");
            Summon();
            // Four orders, by shout, key, hand and shout again, each get the same refusal line;
            // hovering only changes the label and prints no refusal.
            string said = After("say /s sky", "tap H", "use Dragon", "say /s attack", "hover Dragon");
            // Splitting on a phrase gives one more piece than it has occurrences: four refusals
            // make five pieces.
            Assert.Equal(4, said.Split("[Center] Dragon: the companion AI is switched off").Length - 1);
            Assert.Contains("[Hover] Dragon (companion AI off)", said);
            Run("wait 3");
            Assert.Equal(DragonLordMount.MountState.Grounded, Mount.currentState);
            // A refused sky order leaves it on the ground and on the Follow order set at summon.
            Assert.Equal(DragonOrder.Follow, Mount.brain.Order);
        }

        [Fact]
        public void UseOnTheBodyTogglesStayAndFollowAndTheGamesFollowCommandIsHeldOff()
        {
            Summon();
            // The hover text spans two lines, so carriage returns are stripped and the check holds
            // for both "\r\n" and "\n" line ends.
            Assert.Contains("[Hover] Dragon (following you)\n[E] Stay here", After("hover Dragon").Replace("\r", ""));
            Assert.Contains("[Screen] Label: Dragon: Following  |  order Follow", After("screen"));

            // E on the body toggles the order: the first use sets Stay, the next sets Follow back.
            string used = After("use Dragon");
            Assert.Contains("[DragonLord][Cmd] order by hand (E on its body): Stay", used);
            Assert.Contains("[Host] use Dragon(Clone): done", used);
            Assert.Contains("[Hover] Dragon (staying)\n[E] Follow me", After("hover Dragon").Replace("\r", ""));
            Assert.Contains("[DragonLord][Cmd] order by hand (E on its body): Follow", After("use Dragon"));

            // the game's own tame "follow me" (its command and the follow target it sets) never reaches the dragon
            GameObject dragon = DragonLordPlugin.currentMount;
            // The game's own tame command and follow target are called directly, bypassing the
            // dragon's order code.
            dragon.GetComponent<Tameable>().Command(Session.Player, true);
            dragon.GetComponent<MonsterAI>().SetFollowTarget(Session.Player.gameObject);
            // The follow target must come back null right after it was set, and the log must show
            // the command held off rather than a follow message.
            Assert.Null(dragon.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.DoesNotContain("follows you", Printed);
            Assert.Contains("[DragonLord][Cmd] the game's follow command was held off for the dragon", Printed);
        }

        [Fact]
        public void SkyLandKeySendsItUpAndCallsItDown()
        {
            Summon();
            // H is a toggle: the first tap sends it up, the second below calls it down beside the
            // player.
            Run("tap H", "wait 8");
            Assert.Contains("[DragonLord][Cmd] order by key: sky", Printed);
            Assert.Equal(DragonLordMount.MountState.FreeFlight, Mount.currentState);
            Assert.True(DragonAt.y > PlayerAt.y + 25f);

            Run("tap H", "wait 15");
            Assert.Contains("[DragonLord][Cmd] order by key: land beside the player", Printed);
            Assert.Equal(DragonLordMount.MountState.Grounded, Mount.currentState);
            Assert.True(Flat(DragonAt, PlayerAt) < 16f);
        }

        [Fact]
        public void GuardBurnsAHostileThatComesForThePlayerUntilItDies()
        {
            Summon();
            // At -20, 30, -20 the greyling starts about 28.3 m from the player, inside the 40 m
            // guard radius, and goes for the player or the dragon, which makes it a tier 1 threat.
            Run("place Greyling -20 30 -20", "wait 8");
            Assert.Contains("[DragonLord][Combat] target acquired: Greyling (tier 1: attacking the player or the dragon)", Printed);
            Assert.Contains("[TopLeft] DragonLord attacks Greyling", Printed);
            Assert.Contains("[DragonLord][Combat] burst start on Greyling", Printed);
            Assert.Contains("target dropped: Greyling - target no longer exists", Printed);
            // No greyling may be left alive, and the player's health must be untouched, neither by
            // the creature nor by the fire.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "Greyling" && !c.IsDead());
            Assert.Equal(100f, Session.Player.GetHealth());
        }

        [Fact]
        public void AttackOrderTakesTheCreatureUnderTheCrosshairElseTheNearestThreatAndStopCallsItOff()
        {
            Summon();
            // under Stay the guard stays quiet; one creature minds its own business, one goes for the dragon
            Run("say /s stay", "place Greyling 35 30 -5", "place Greyling -5 30 48", "wait 0.5", "aim Greyling");
            string attack = After("say /s attack");
            // The acquired target is the 35.4 m creature under the crosshair, even though it is no
            // threat, because a player order overrides the guard rules.
            Assert.Contains("target acquired: Greyling (ordered by the player) dist player=35.4m", attack);
            Assert.Contains("[Center] Dragon: attacking Greyling", attack);

            // Stop after a second cancels the ordered target and reports it both on screen and in
            // the combat log.
            Assert.Contains("[Center] Dragon: attack on Greyling cancelled", After("wait 1", "say /s stop"));
            Assert.Contains("target dropped: Greyling - attack cancelled by the player", Printed);

            // nothing under the crosshair: the attack key takes the nearest threat, the one after the dragon
            string key = After("aim 0 100 0", "tap K");
            Assert.Contains("[DragonLord][Cmd] order by key: attack Greyling (nearest threat)", key);
            Assert.Contains("target acquired: Greyling (ordered by the player)", key);
            Character target = DragonCombat.Instance.CurrentTarget;
            // The chosen target is the one whose AI is after the dragon, the farther creature, not
            // the quieter one that is nearer.
            Assert.Equal(Mount.DragonCharacter, target.GetBaseAI().GetTargetCreature());
        }

        [Fact]
        public void ARiddenDragonRefusesAttackOrders()
        {
            Summon();
            // Walking 2.5 s toward the dragon brings the player to the saddle before it is used.
            Run("aim Dragon", "press W", "wait 2.5", "release W", "use DragonLordSaddle", "wait 1");
            Assert.True(Mount.HasRider);
            string said = After("place Greyling -20 30 -20", "say /s attack", "tap K");
            // Both the attack shout and the K key are refused while riding, so the phrase appears
            // exactly twice and no target is taken.
            Assert.Equal(2, said.Split("[Center] Dragon: can't take attack orders while you ride it").Length - 1);
            Assert.DoesNotContain("target acquired", Printed);
        }

        [Fact]
        public void ThreatTiersAndTheGuardRadius()
        {
            Summon();
            // 45 m off and quiet; 35 m off and quiet; 48 m off but after the dragon
            Run("say /s stay", "place Greyling 0 30 -45", "place Greyling 35 30 -5", "place Greyling -5 30 48", "wait 0.5",
                "press LeftControl", "press LeftShift", "tap Y", "release LeftShift", "release LeftControl");
            string report = After("click Threat Report (log)");
            Assert.Contains("guard=40m leash=65m close=12m", report);
            // 45 m is past the 40 m guard radius, so the creature is ignored before any other rule
            // is checked.
            Assert.Contains("Greyling(Clone) dist=45m target=- alerted=False -> outside the guard radius", report);
            // 35 m is inside the guard radius but beyond the 12 m close range, and the creature is
            // not alerted, so it is still no threat.
            Assert.Contains("Greyling(Clone) dist=35m target=- alerted=False -> hostile but not alerted and not close", report);
            // About 48 m is beyond the guard radius, yet a creature attacking the dragon counts as
            // tier 1; the regex takes any distance from 40 to 49 m.
            Assert.Matches(@"Greyling\(Clone\) dist=4\dm target=DRAGON alerted=True -> THREAT tier 1: attacking the player or the dragon", report);
            Assert.Contains("threat report: 3 creature(s) within 81m of the player; current target=none", report);
            // Escape must close the window; its open flag is static and would otherwise carry into
            // the next test.
            Run("tap Escape");
            Assert.False(DragonLordGUI.IsOpen);
        }

        [Fact]
        public void RampageHuntsTheHostilesAroundThePlayerAndLykiriCalmsIt()
        {
            Summon();
            // Both greylings are about 41.2 m from the player (square root of 40² + 10²), inside
            // the 50 m prey range.
            Run("place Greyling 40 30 -10", "place Greyling -40 30 -10", "say /s rampage", "wait 5");
            Assert.Contains("[DragonLord][Combat] RAMPAGE start (unridden, order was Follow): up to 30 s, prey within 50 m of the player", Printed);
            Assert.Contains("[Center] RAMPAGE!", Printed);
            Assert.Contains("target acquired: Greyling (rampage prey)", Printed);
            // While a rampage runs the brain switches the order to Sky.
            Assert.Equal(DragonOrder.Sky, Mount.brain.Order);

            Run("say /s lykiri", "wait 1");
            // The calming shout ends the rampage early and restores the order it had before,
            // Follow here.
            Assert.Matches(@"RAMPAGE end: calmed with Lykiri \(\d kill\(s\), order back to Follow\)", Printed);
            Assert.Contains("The dragon is calm again.", Printed);
            Assert.Equal(DragonOrder.Follow, Mount.brain.Order);
        }

        [Fact]
        public void ARampageTakesTheGuardsTargetAsPreyWithoutDroppingIt()
        {
            Summon();
            Run("place Greyling -20 30 -20", "wait 2");
            Assert.Contains("target acquired: Greyling (tier 1: attacking the player or the dragon)", Printed);
            // The guard target is already set before the rampage starts, and 0.2 s is enough for
            // the rampage to take it over.
            Run("say /s rampage", "wait 0.2");
            Assert.DoesNotContain("replaced by rampage prey", Printed);
            // The guard's target is kept and now counts as commanded rather than being replaced by
            // fresh prey.
            Assert.True(DragonCombat.Instance.TargetIsCommanded);
        }

        [Fact]
        public void ARiddenRampageCountsTheBurnedPrey()
        {
            Summon();
            Run("aim Dragon", "press W", "wait 2.5", "release W", "use DragonLordSaddle", "wait 1");
            // With a rider the rampage has only the one greyling placed 20 m ahead; once it dies
            // the reins go back rather than the order.
            Run("place Greyling ahead 20", "say /s rampage", "wait 20");
            Assert.Contains("[DragonLord][Combat] rampage prey done: Greyling (dead)", Printed);
            Assert.Contains("RAMPAGE end: nothing left to burn (1 kill(s), reins back to the rider)", Printed);
        }

        [Fact]
        public void TheFireShowBurnsLinesOfFireAwayFromThePlayer()
        {
            Summon();
            Run("say /s dracarys");
            Assert.Contains("[DragonLord][Brain] SHOW start (unridden, order Follow, from the ground)", Printed);
            Assert.Contains("[Center] DRACARYS!", Printed);
            // Each pass waits one simulated second, for at most 80 s or until the show ends. Every
            // ground-fire object found is measured, and the nearest horizontal distance to the
            // player is kept.
            float nearest = float.MaxValue;
            for (int i = 0; i < 80 && !Printed.Contains("SHOW end:"); i++)
            {
                Run("wait 1");
                foreach (GameObject fire in Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go != null && go.name == "DragonLordGroundFire"))
                {
                    nearest = Mathf.Min(nearest, Flat(fire.transform.position, PlayerAt));
                }
            }
            // The end line must report one to nine passes, seconds of fire and total time, and the
            // order it returns to.
            Assert.Matches(@"SHOW end: .* \([1-9] pass\(es\), [\d.]+ s of fire in \d+ s, order Follow\)", Printed);
            Assert.Contains("show: pass 1 done", Printed);
            // the show aims its fire 16 m or more from the player; the stream follows the snout, which may lag the
            // aim, so the patches it lights come a little nearer (10-16 m seen), never to the player's feet
            Assert.InRange(nearest, 8f, 200f);
            // Full health confirms the fire never reached the player.
            Assert.Equal(100f, Session.Player.GetHealth());
        }

        [Fact]
        public void BurnRunGoesForTheSpotUnderTheCrosshairAndSeesNothingInTheSky()
        {
            Summon();
            // A crosshair on open sky has no ground point to burn, so the order is refused.
            Assert.Contains("[Center] Dragon: sees nothing there to burn", After("aim 0 100 0", "say /s burn"));
            // The spot at 30, 30, -30 is 42 m from the player (square root of 30² + 30² ≈ 42.4),
            // and a burn run takes at most 3 passes.
            Run("aim 30 30 -30", "say /s burn");
            Assert.Contains("[DragonLord][Brain] BURN RUN (unridden): the spot is 42 m from the player, up to 3 pass(es)", Printed);
            Assert.Contains("[Center] Dragon: burning it", Printed);
            Run("wait 25");
            Assert.Contains("show: pass 1 done", Printed);
            Assert.Contains("SHOW end: the burn run is done", Printed);
            Assert.Contains("[Center] Dragon: done", Printed);
        }

        [Fact]
        public void ALostDragonReturnsAndTheReturnPausesAfterThreeLossesInAMinute()
        {
            // The losses of the last minute are counted for the whole game (a test before this one may have lost its
            // dragon): a minute later none counts.
            Run("wait 61");
            Summon();
            // Each loss is the world destroying the network view; within 12 s it returns near the
            // player, and the counter in the message goes 1/3, 2/3 and 3/3.
            for (int loss = 1; loss <= 3; loss++)
            {
                // the world destroys its object, as zone unloading or a portal would
                DragonLordPlugin.currentMount.GetComponent<ZNetView>().Destroy();
                Run("wait 12");
                Assert.Contains("auto-resummon (" + loss + "/3 this minute), lost for 3.0 s", Printed);
                Assert.True(DragonLordPlugin.currentMount != null);
                Assert.True(Flat(DragonAt, PlayerAt) < 30f, "back near the player: " + DragonAt);
            }
            Assert.Contains("the dragon was destroyed by the world (portal, dungeon, distance or respawn)", Printed);
            Assert.Contains("[Center] DragonLord returns", Printed);

            // A fourth destruction inside the same minute is not followed by a return; the plug-in
            // asks for a shout instead and currentMount stays null.
            DragonLordPlugin.currentMount.GetComponent<ZNetView>().Destroy();
            Run("wait 20");
            Assert.Contains("auto-resummon paused: the dragon was lost 3 times within a minute", Printed);
            Assert.Contains("[Center] DragonLord keeps getting lost: shout its name to call it", Printed);
            Assert.True(DragonLordPlugin.currentMount == null);
        }

        [Fact]
        public void PraiseHoldsItStillAndItRoars()
        {
            Summon();
            // After 4 s of the player walking away the dragon has started to walk after them.
            Run("aim 0 31 -300", "press W", "wait 4");
            Assert.Contains("Idle -> Walk: player is away", Printed);
            // Praise both roars and switches Walk to Idle, holding the dragon where it stands.
            string praised = After("say /s good boy");
            Assert.Contains("[DragonLord] Grand roar (on the ground: wings out)", praised);
            Assert.Contains("[DragonLord][Shout] praised by shout: it roars (on the ground)", praised);
            Assert.Contains("Walk -> Idle: holding still", praised);
            Run("wait 1");
            // Sampled 1 s after praise, it stays within 0.5 m until 3.5 s after the shout and has
            // moved more than 2 m by 6.5 s, so the hold ends in between.
            Vector3 held = DragonAt;
            Run("wait 2.5");
            Assert.True(Flat(DragonAt, held) < 0.5f, "holds still while the player walks on");
            Run("wait 3");
            Assert.True(Flat(DragonAt, held) > 2f, "then follows again");
        }

        [Fact]
        public void ShoutParserTakesTheNameFirstOrLastAndIgnoresUnknownAndLongLines()
        {
            Summon();
            // The name may come last, here after the order word.
            Assert.Contains("order Follow -> Stay", After("say /s stay dragon"));
            // The name may come first, with a comma, capitals and an exclamation mark.
            Assert.Contains("order Stay -> Follow", After("say /s Dragon, FOLLOW!"));
            // "hold" with no name still sets Stay, so the name is optional for known order words.
            Assert.Contains("order Follow -> Stay", After("say /s hold"));
            // An unknown word and a long sentence print no plug-in line at all, and the Stay order
            // is kept.
            Assert.DoesNotContain("[DragonLord]", After("say /s dragon banana", "say /s dragon please follow me now"));
            Assert.Equal(DragonOrder.Stay, Mount.brain.Order);
            // The bare name calls the dragon to the player and sets Follow again.
            Assert.Contains("[Center] Dragon: coming to you", After("say /s dragon"));
            Assert.Equal(DragonOrder.Follow, Mount.brain.Order);
        }
    }
}
