/*
 * Exercises the dragon's weapons in the hosted game with scripted input (key and mouse presses,
 * waits in seconds, placed creatures), judged by creature health and by log lines the plug-in
 * prints. Flame rewrites the separate flame config between sessions, and Mount summons and boards
 * the dragon. Place returns the one creature a step created by comparing Live before and after,
 * and Count tallies a literal log text. Greylings start at 200 health, which the damage arithmetic
 * in the tests relies on. Some tests change static combat settings that outlive a session, and
 * they put them back.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DragonLordHost;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    /// <summary>The weapons: flame breath (J16), ground fire (J17), roars (J18), claws and grab (J19), fireballs with the
    /// breath off (J32) and the cosmetics on the same frames (J33).</summary>
    public class WeaponTests : HostTest
    {
        /// <summary>Ends the game, changes entries of the flame file ("Key=value") and starts again.</summary>
        private void Flame(params string[] settings)
        {
            // The session ends before the edit and a new one starts after, so the changed file is
            // read at start-up.
            Session.End();
            string path = Path.Combine(ConfigPath, "com.bellarex.dragonlord.flame.cfg");
            string[] lines = File.ReadAllLines(path);
            foreach (string setting in settings)
            {
                // The key is the text before the first '='; the value is everything after it, so
                // "GroundFireMax=2" becomes the line "GroundFireMax = 2".
                string key = setting.Substring(0, setting.IndexOf('='));
                for (int i = 0; i < lines.Length; i++)
                {
                    // Matching "Key =" instead of just "Key" stops a key from also hitting a
                    // longer one that starts with it, such as GroundFire and GroundFireMax; a key
                    // with no existing line is left out without any error.
                    if (lines[i].StartsWith(key + " ="))
                    {
                        lines[i] = key + " = " + setting.Substring(key.Length + 1);
                    }
                }
            }
            File.WriteAllLines(path, lines);
            // Session is replaced, so every later step in the test talks to the restarted game.
            Session = HostSession.Start(ConfigPath);
        }

        private void Mount()
        {
            Summon();
            // Walks toward the dragon for 1.5 s before using the saddle; the assertion stops the
            // test early if mounting did not happen.
            Run("aim Dragon", "press W", "wait 1.5", "release W", "use DragonLordSaddle", "wait 1");
            Assert.Contains("[DragonLord] Mounted", Printed);
        }

        /// <summary>The live objects of that name (or its copies).</summary>
        private static GameObject[] Live(string name)
        {
            // FindObjectsOfTypeAll also returns prefabs and inactive objects; activeInHierarchy
            // keeps only those active in the scene, and the null check uses Unity's equality, so
            // destroyed objects drop out.
            return Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(go => go != null && go.activeInHierarchy && (go.name == name || go.name == name + "(Clone)"))
                .ToArray();
        }

        /// <summary>Places a creature and returns it.</summary>
        private Character Place(string prefab, string where)
        {
            GameObject[] before = Live(prefab);
            Run("place " + prefab + " " + where);
            // Single throws unless exactly one new object appeared, so a place step that spawns
            // nothing, or several, fails here.
            return Live(prefab).Except(before).Single().GetComponent<Character>();
        }

        private int Count(string text)
        {
            // Escape makes the brackets and parentheses in log lines literal; the result counts
            // non-overlapping occurrences in the whole log.
            return Regex.Matches(Printed, Regex.Escape(text)).Count;
        }

        [Fact]
        public void FlameBreathBurnsACreatureEachTickAndTheTreeAndRockInTheCone()
        {
            // 200 fire and 40 blunt a second, with ground fire off, so only the stream itself does
            // damage.
            Flame("FireDamagePerSecond=200", "BlastDamagePerSecond=40", "GroundFire=false");
            Mount();
            Character greyling = Place("Greyling", "ahead 20");
            Run("place Tree 3 30 0", "place Rock -3 30 -4", "aim Greyling");

            // Every 0.25 s tick deals a quarter second's worth: 50 fire + 10 blunt.
            Run("press Mouse0");
            Assert.Contains("[DragonLord][Breath] stream ON (rider): origin", Printed);
            Assert.Contains("range 60.0 m, fire 200/s, visual Fader flames", Printed);
            Assert.Contains("first hit of this stream: Greyling at", Printed);
            // The first tick lands on the press: 200 − 60 = 140, and 0.25 s later 140 − 60 = 80.
            Assert.Equal(140f, greyling.GetHealth(), 1);
            Run("wait 0.25");
            Assert.Equal(80f, greyling.GetHealth(), 1);

            Run("wait 1.25", "release Mouse0");
            // Four ticks of 60 make 240, more than 200, so the greyling dies on the fourth hit,
            // which matches 4 sightings and 4 hits; the tree and the rock in the cone are
            // destroyed as world objects.
            Assert.Matches(@"stream OFF after 1\.\d s: \d+ damage ticks, 4 enemy sightings in the cone, 0 blocked by terrain/walls, 4 hits on 1 distinct target\(s\), \d+ world-object hits", Printed);
            Assert.True(greyling.IsDead());
            Assert.Empty(Live("Tree"));
            Assert.Empty(Live("Rock"));
        }

        [Fact]
        public void TheStreamsVisualLightAndSoundStartAndStop()
        {
            Mount();
            // The visual is built when mounting and waits idle with no particle system playing,
            // and it carries no TimedDestruction, so it does not remove itself after a time.
            Assert.Contains("[DragonLord][Breath] Visual ready: source=Fader flames, route=ZNetScene.GetPrefab, 4 particle systems", Printed);
            GameObject visual = Session.Find("DragonLordBreathFx");
            ParticleSystem[] systems = visual.GetComponentsInChildren<ParticleSystem>(true);
            Assert.NotEmpty(systems);
            Assert.All(systems, ps => Assert.False(ps.isPlaying));
            Assert.Null(visual.GetComponent<TimedDestruction>());

            // The aim is at a point, not a creature; half a second is enough for particles to emit
            // and for the light and looping sound to start.
            Run("aim 0 30 -20", "press Mouse0", "wait 0.5");
            Assert.Contains(systems, ps => ps.isEmitting && ps.particleCount > 0);
            Assert.True(Session.Find("DragonLordBreathLight").GetComponent<Light>().enabled);
            GameObject sound = Session.Find("sfx_fader_firebreath_out");
            Assert.True(sound.GetComponent<ZSFX>().IsPlaying());

            // After release and 2.5 s, the particles, the light and both breath sound objects must
            // all be stopped or gone.
            Run("release Mouse0", "wait 2.5");
            Assert.All(systems, ps => Assert.False(ps.isPlaying));
            Assert.False(Session.Find("DragonLordBreathLight").GetComponent<Light>().enabled);
            Assert.Empty(Live("sfx_fader_firebreath_in"));
            Assert.Empty(Live("sfx_fader_firebreath_out"));
        }

        [Fact]
        public void TheConeReachesSixtyMetresAndThirtyDegrees()
        {
            Mount();
            // On the axis at 50 m and at 70 m, and one 60 degrees to the side; a single tick.
            Character near = Place("Greyling", "ahead 50");
            Character far = Place("Greyling", "ahead 70");
            Character side = Place("Greyling", "15 30 5");
            Run("aim 0 30.7 -30.9");

            Run("tap Mouse0");
            // One tap gives one tick, and only the 50 m greyling is sighted: the 70 m one is past
            // the 60 m range and the side one is outside the 30 degree cone, so both keep 200
            // health.
            Assert.Contains("1 damage ticks, 1 enemy sightings in the cone, 0 blocked by terrain/walls, 1 hits on 1 distinct target(s)", Printed);
            Assert.True(near.IsDead());
            Assert.Equal(200f, far.GetHealth());
            Assert.Equal(200f, side.GetHealth());
        }

        [Fact]
        public void ACreatureBehindAWallIsNotHit()
        {
            // The wall must stand: the breath would otherwise break the rocks.
            Flame("DamageWorldObjects=false");
            Mount();
            Character greyling = Place("Greyling", "ahead 20");
            // Two rocks stand in the line toward the greyling; the tick still sights it, but the
            // line is blocked, so its health stays at 200.
            Run("place Rock 0 30 4", "place Rock 0 30 2.5", "aim Greyling", "tap Mouse0");
            Assert.Contains("1 damage ticks, 1 enemy sightings in the cone, 1 blocked by terrain/walls, 0 hits on 0 distinct target(s)", Printed);
            Assert.Equal(200f, greyling.GetHealth());
        }

        [Fact]
        public void ThePlayerAndTheDragonInTheStreamAreNeverHit()
        {
            Summon();
            // The guard burns a greyling behind the player: the stream passes over the player.
            Run("aim Dragon");
            Character greyling = Place("Greyling", "ahead -28");
            Run("wait 6");
            // Reads the AI stream's origin and direction from its log line; the six numbers are
            // parsed with the invariant culture to match the printed decimal point.
            Match on = Regex.Match(Printed, @"stream ON \(AI\): origin \((.+?), (.+?), (.+?)\) dir \((.+?), (.+?), (.+?)\)");
            Assert.True(on.Success);
            float[] n = Enumerable.Range(1, 6).Select(i => float.Parse(on.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            Vector3 toPlayer = Session.Player.GetCenterPoint() - new Vector3(n[0], n[1], n[2]);
            // Proves the player really stood inside the cone (under 30 degrees off the axis and
            // under 60 m), so the unchanged health below shows the player is left out on purpose
            // and was not simply missed.
            Assert.True(Vector3.Angle(new Vector3(n[3], n[4], n[5]), toPlayer) < 30f && toPlayer.magnitude < 60f, "the player stood in the cone");

            Assert.Matches(@"stream OFF after .+ 1 hits on 1 distinct target\(s\)", Printed);
            Assert.True(greyling.IsDead());
            // The single hit was the greyling; the player and the dragon keep these health values.
            Assert.Equal(100f, Session.Player.GetHealth());
            Assert.Equal(99999f, DragonLordPlugin.currentMount.GetComponent<Character>().GetHealth());
        }

        [Fact]
        public void GroundFireBurnsWhereTheStreamMeetsTheGroundAtMostMaxPatchesForItsSeconds()
        {
            // The stream itself does no harm here: only the patches do.
            Flame("FireDamagePerSecond=0", "BlastDamagePerSecond=0", "GroundFireMax=2", "GroundFireSeconds=2");
            Mount();
            // The plug-in keeps the "HouseFire" it found in a static and looks again at most every 30 s; the
            // world of an earlier test in this process took its prefabs with it, so the first stream waits that out.
            Run("wait 16");
            Character greyling = Place("Greyling", "ahead 20");
            Run("aim Greyling", "press Mouse0");
            // Samples every 0.25 s over 2 s of breathing and keeps the highest number of patches
            // emitting at once, which must equal the cap of 2.
            int most = 0;
            for (int i = 0; i < 8; i++)
            {
                Run("wait 0.25");
                int burning = Live("DragonLordGroundFire").Count(go => go.transform.Find("flames").GetComponent<ParticleSystem>().isEmitting);
                most = Mathf.Max(most, burning);
            }
            Run("release Mouse0");
            Assert.Equal(2, most);
            // Local copies of "HouseFire": no network view, no collider, only the sound kept.
            Assert.All(Live("DragonLordGroundFire"), go =>
            {
                Assert.Null(go.GetComponent<ZNetView>());
                Assert.Null(go.GetComponent<Collider>());
                Assert.NotNull(go.GetComponentInChildren<ZSFX>());
            });
            // 60 fire a second, dealt as 30 every half second, to the creature standing in a patch.
            float health = greyling.GetHealth();
            // Only patches do damage, in 30-point half-second chunks: for example, two chunks
            // leave 140, and 200 − 140 = 60 is a multiple of 30.
            Assert.True(health < 200f && (200f - health) % 30f == 0f, "health " + health);

            // 2 s (x0.85..1.2) of burning, then 6 s to go out.
            Run("wait 9");
            Assert.Empty(Live("DragonLordGroundFire"));
        }

        [Fact]
        public void RightMouseRoarsOnlyAfterTheCooldown()
        {
            Mount();
            // The landing already logged roars, so counts are measured against the total before
            // the first tap.
            int before = Count("[DragonLord] Landing roar played");
            Run("tap Mouse1");
            Assert.Equal(before + 1, Count("[DragonLord] Landing roar played"));
            Run("wait 1", "tap Mouse1");
            Assert.Equal(before + 1, Count("[DragonLord] Landing roar played"));
            // The tap at 1 s is still in the cooldown; at 3.5 s after the first tap the roar plays
            // again, so the cooldown ends somewhere between the two.
            Run("wait 2.5", "tap Mouse1");
            Assert.Equal(before + 2, Count("[DragonLord] Landing roar played"));
        }

        [Fact]
        public void ShiftAndAQuickClickStrikesWhatIsInReachThenCoolsDown()
        {
            Mount();
            Character greyling = Place("Greyling", "ahead 8");
            Character neck = Place("Neck", "1 30 12");
            Run("press LeftShift", "tap Mouse0", "release LeftShift", "wait 0.5");
            // Both placed creatures count as in the 6.5 m reach, and 280 slash kills each with one
            // blow.
            Assert.Matches(@"\[DragonLord\]\[Melee\] strike \(attack_\w+, on the ground\): 2 in reach \(6\.5 m\)", Printed);
            Assert.Contains("[DragonLord][Melee] strike landed on 2 target(s), 280 slash, push 150", Printed);
            Assert.True(greyling.IsDead());
            Assert.True(neck.IsDead());
            // A quick Shift click strikes without starting the breath.
            Assert.DoesNotContain("stream ON", Printed);

            // Within the 1.3 s cooldown a click does nothing; Shift held past 0.22 s breathes instead.
            Run("press LeftShift", "tap Mouse0");
            // Inside the cooldown this tap adds no second strike line.
            Assert.Equal(1, Count("[DragonLord][Melee] strike ("));
            // Mouse0 held for 0.4 s with Shift down, past the 0.22 s threshold, starts the stream
            // instead of a strike.
            Run("press Mouse0", "wait 0.4", "release Mouse0", "release LeftShift");
            Assert.Contains("stream ON (rider)", Printed);
            Assert.Equal(1, Count("[DragonLord][Melee] strike ("));
        }

        [Fact]
        public void ASwoopSeizesASmallCreatureCarriesItUpAndTheFallHurtsIt()
        {
            // The window's combat settings: swoops only, always grabbing; the breath does no harm.
            Flame("FireDamagePerSecond=0", "BlastDamagePerSecond=0", "GroundFire=false");
            // The window's statics outlive the game: they are put back afterwards.
            (bool strafe, float swoop, float grab) saved = (DragonCombat.allowStrafe, DragonCombat.swoopChance, DragonMelee.grabChance);
            // With strafing off and the swoop and grab chances at 1, the maneuver and the seizure
            // are certain.
            DragonCombat.allowStrafe = false;
            DragonCombat.swoopChance = 1f;
            DragonMelee.grabChance = 1f;
            Character greyling;
            try
            {
                Summon();
                // The sky order comes first, and 8 s pass before the target is placed and the
                // attack is ordered.
                Run("say /s dragon sky", "wait 8");
                greyling = Place("Greyling", "ahead 25");
                Run("aim Greyling", "say /s dragon attack", "wait 12");
            }
            finally
            {
                (DragonCombat.allowStrafe, DragonCombat.swoopChance, DragonMelee.grabChance) = saved;
            }
            Assert.Contains("[DragonLord][Combat] maneuver chosen: Swoop on Greyling", Printed);
            Assert.Matches(@"\[DragonLord\]\[Melee\] seized Greyling\(Clone\) \(radius 0\.5 m\) at y=30", Printed);
            Assert.Matches(@"\[DragonLord\]\[Melee\] dropped Greyling\(Clone\) from \d+ m up \(dropped from the top of the climb\)", Printed);
            Match fall = Regex.Match(Printed, @"\[DragonLord\]\[Melee\] Greyling\(Clone\) hit the ground after (\d+) m: (\d+) blunt");
            Assert.True(fall.Success);
            // 45 blunt a metre of the fall.
            Assert.True(int.Parse(fall.Groups[1].Value) >= 28);
            // Blunt divided by metres must be near 45: for example, a 30 m fall dealing 1350 blunt
            // gives exactly 45.
            Assert.InRange(float.Parse(fall.Groups[2].Value) / float.Parse(fall.Groups[1].Value), 43f, 47f);
            Assert.True(greyling.IsDead());
        }

        [Fact]
        public void WithTheBreathOffTheLeftButtonFiresFireballsAndTheRightPlaysTheBreathSounds()
        {
            // With the breath feature off, the left button fires fireballs instead of the stream.
            Restart("Features.FlameBreath=false");
            Mount();
            Character greyling = Place("Greyling", "ahead 20");
            Run("aim Greyling", "press Mouse0", "wait 0.2");
            GameObject[] fireballs = Live("staff_fireball_projectile");
            // At least two projectiles after 0.2 s shows that fireballs keep coming while the
            // button is held.
            Assert.True(fireballs.Length >= 2);
            Projectile shot = fireballs[0].GetComponent<Projectile>();
            // These exact damage and area values fix the configured fireball scaling; fire is
            // twice blunt, since 2 × 66.23 = 132.46.
            Assert.Equal(132.46f, shot.m_damage.m_fire, 2);
            Assert.Equal(66.23f, shot.m_damage.m_blunt, 2);
            Assert.Equal(40f, shot.m_damage.m_chop);
            Assert.Equal(40f, shot.m_damage.m_pickaxe);
            Assert.Equal(7.87f, shot.m_aoe, 2);
            Run("wait 2", "release Mouse0");
            Assert.True(greyling.IsDead());
            Assert.DoesNotContain("stream ON", Printed);

            // The right button now only plays the breath sounds: the "in" sound at once, then the
            // "out" sound, which stops on release.
            Run("press Mouse1", "wait 0.1");
            Assert.NotEmpty(Live("sfx_fader_firebreath_in"));
            Run("wait 0.5");
            Assert.NotEmpty(Live("sfx_fader_firebreath_out"));
            Run("release Mouse1");
            Assert.Empty(Live("sfx_fader_firebreath_out"));
        }

        [Fact]
        public void CosmeticsRunOnTheBlankModelAndOnOneWithoutAWingTipOrAFoot()
        {
            // Summons by shout instead of through Summon, so the bones can be destroyed 2 s in,
            // while the dragon is still descending.
            Run("say /s dragon", "wait 2");
            // The model loses a wing tip and a foot before the steps and the air streams look for them.
            Transform[] bones = DragonLordPlugin.currentMount.GetComponentsInChildren<Transform>(true);
            Object.Destroy(bones.First(t => t.name == "RightForeArm.003").gameObject);
            Object.Destroy(bones.First(t => t.name == "LeftFoot").gameObject);
            Run("wait 10");
            Assert.Contains("[DragonLord] Dragon colors applied", Printed);
            // Even with the bones gone, footstep setup reports its components, effects and landing
            // thud.
            Assert.Contains("[DragonLord][Ground] Footsteps: 1 FootStep component(s), 1 effect(s) now also for walking, 4 feet, landing thud from 'vfx_dragon_footstep' (2 effect(s))", Printed);

            Run("aim Dragon", "press W", "wait 1.5", "release W", "use DragonLordSaddle", "wait 1");
            // Takes off with Space and flies with Shift held for 6 s, so the air streams are set
            // up in flight.
            Run("tap Space", "wait 2", "press W", "press LeftShift", "wait 6", "release LeftShift", "release W");
            Assert.Contains("[DragonLord][Streams] air streams ready: 4 of 5 points (wing tips, second spars, tail)", Printed);
            Assert.DoesNotContain("Exception", Printed);
            // An exception or any of these failure messages would mean a missing bone broke a
            // cosmetic step.
            Assert.DoesNotMatch(@"(Footsteps could not be set up|Landing thud failed|could not build the air streams|LateUpdate step failed)", Printed);
        }
    }
}
