/*
 * Exercises the dragon's tail sweep, dive bomb, Code Red and blast inside a running test session.
 * Each test drives the session with scripted commands passed to Run (aim, press, tap, say, wait,
 * place, click). It then checks the accumulated log text in Printed and the state of objects in
 * the scene. Tests that change a static tuning value of DragonLordMount or Settings save it first
 * and restore it in a finally block, so a failed assertion cannot carry the change into later
 * tests. The helpers Number, Ground, Ahead and LastBlastLine read numbers out of log lines, sample
 * terrain height, pick points in front of the camera and find the newest blast report.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    /// <summary>The tail sweep (J13), the dive bomb (J14), Code Red (J15) and the blast (J24).</summary>
    public class DiveTests : HostTest
    {
        /// <summary>
        /// Runs before every test, because xUnit builds a new instance of the class for each Fact.
        /// </summary>
        public DiveTests()
        {
            // The engine's clock starts again with each session and the prefabs are built anew,
            // but src/'s statics stay in this process: the particles of blasts set off by an
            // earlier test would count against this test's budget (DragonBlast keeps them for 8 s
            // of the clock), and effect prefabs looked up (and since destroyed) by an earlier test
            // would not be looked up again until the old clock's retry time.
            ((System.Collections.IList)Static(typeof(DragonBlast), "recent").GetValue(null)).Clear();
            // Zero is at or below any clock time of the fresh session, so the next lookup happens
            // at once.
            Static(typeof(DragonBreath), "nextGroundPrefabLookup").SetValue(null, 0f);
            Static(typeof(DragonLordMount), "tailFxNextLook").SetValue(null, 0f);
        }

        /// <summary>
        /// GetField returns null when no non-public static field has this name, so a renamed field
        /// makes the constructor's GetValue or SetValue throw a NullReferenceException, and every
        /// test in the class fails.
        /// </summary>
        private static System.Reflection.FieldInfo Static(System.Type type, string name)
            => type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        private void Mount()
        {
            // Holds W for 1.5 s while aiming at the dragon to walk up to it, then uses the saddle;
            // the last wait gives the mounting time to be logged before the check below.
            Run("aim Dragon", "press W", "wait 1.5", "release W", "use DragonLordSaddle", "wait 1");
            Assert.Contains("Mounted", Printed);
        }

        /// <summary>
        /// Reads the creature's health through its Character component; callers check for a
        /// destroyed creature first.
        /// </summary>
        private float Health(GameObject creature) => creature.GetComponent<Character>().GetHealth();

        /// <summary>
        /// Parses the first capture group of the first match with the invariant culture, so the
        /// decimal point reads the same under any system locale; for example, "white-out
        /// (\d\.\d\d)" on "white-out 0.25 (FlashStrength" gives 0.25.
        /// </summary>
        private static float Number(string text, string pattern)
        {
            Match match = Regex.Match(text, pattern);
            // Fails with the pattern in the message before Groups[1] of a failed match could be
            // parsed.
            Assert.True(match.Success, "no match for " + pattern);
            return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static float Ground(float x, float z)
        {
            // Samples from 30 m up; the test fails here when no heightmap covers (x, z), so a
            // returned height is always a real one.
            Assert.True(Heightmap.GetHeight(new Vector3(x, 30f, z), out float height));
            return height;
        }

        // ---- J13 ----

        [Fact]
        public void TailSweepByTheMiddleButtonRiddenStrikesCreaturesAndFellsATree()
        {
            Summon();
            Mount();
            Vector3 dragon = DragonLordPlugin.currentMount.transform.position;
            // The greyling is about 5.7 m from the dragon (the square root of 4² + 4²) and the
            // tree 5 m (3² + 4²), both inside the 10 m reach the log reports.
            Run($"place Greyling {dragon.x + 4f} 30 {dragon.z + 4f}", $"place Tree {dragon.x + 3f} 30 {dragon.z - 4f}");
            GameObject greyling = Session.Find("Greyling");
            // Mouse2 is the middle button; 1.5 s covers the 0.80 s sweep with time to spare.
            Run("tap Mouse2", "wait 1.5");
            Assert.Contains("[DragonLord][Tail] tail sweep to the right (Mouse2 pressed by the rider): 0.80 s, reach 10.0 m, rider aboard (about the seat), world 1 object(s) in the circle", Printed);
            Assert.Contains("[DragonLord][Tail] tail sweep done: 1 creature(s) hit for 600 blunt, 1 world object(s)", Printed);
            // A killed greyling may already be destroyed, and Unity's overloaded == then reports
            // null; the null test comes first so Health is never called on it.
            Assert.True(greyling == null || Health(greyling) <= 0f);
            // Session.Find throwing ArgumentException is how these tests check that nothing by a
            // name is left, here the felled tree.
            Assert.Throws<System.ArgumentException>(() => Session.Find("Tree"));
        }

        [Fact]
        public void TailSweepOnFootStrikesEachCreatureOnceAndPushesIt()
        {
            Summon();
            float damage = DragonLordMount.TailSweepDamage;
            // The static outlives the test, so the old value was saved on the line before for the
            // finally block.
            DragonLordMount.TailSweepDamage = 50f;   // the window's lowest "Tail Damage"
            try
            {
                Transform dragon = DragonLordPlugin.currentMount.transform;
                // One creature where the tail starts (struck at once and passed again by the last
                // pass at the full turn), one 20 degrees short of the start, struck at the end of
                // the turn to the right, one out of reach.
                Vector3 behind = dragon.position - dragon.forward * 6f;
                // Both placed creatures are 6 m from the dragon, inside the 10 m reach; the third
                // is 30 m off along z, outside it.
                Vector3 late = dragon.position + Quaternion.AngleAxis(-20f, Vector3.up) * -dragon.forward * 6f;
                Run($"place Greyling {behind.x} 30 {behind.z}", $"place Greyling {late.x} 30 {late.z}",
                    $"place Greyling {dragon.position.x} 30 {dragon.position.z + 30f}");
                // Spawned prefabs carry the "(Clone)" suffix; finding exactly three confirms that
                // each place command spawned one.
                GameObject[] creatures = Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go.name == "Greyling(Clone)").ToArray();
                Assert.Equal(3, creatures.Length);
                // Distances are taken before the sweep so the push can be measured after it; they
                // also sort each creature into within reach (under 10 m) or not.
                float[] before = creatures.Select(c => Vector3.Distance(c.transform.position, dragon.position)).ToArray();
                Run("say /s tail", "wait 0.5");
                Assert.Contains("[DragonLord][Tail] tail sweep to the right (shouted): 0.80 s, reach 10.0 m, no rider, world 0 object(s) in the circle", Printed);
                Assert.Contains("[DragonLord][Shout] tail sweep by shout (on foot)", Printed);
                Run("wait 1");
                // Two hits, not three: the creature out of reach is never touched, and the one the
                // tail passes twice still counts once.
                Assert.Contains("[DragonLord][Tail] tail sweep done: 2 creature(s) hit for 50 blunt, 0 world object(s)", Printed);
                int struck = 0;
                for (int i = 0; i < creatures.Length; i++)
                {
                    float health = Health(creatures[i]);
                    // Uses the 10 m reach to choose which expectation applies to this creature.
                    if (before[i] < 10f)
                    {
                        // 200 less one blow of 50: each creature is struck once in the whole turn.
                        Assert.Equal(150f, health);
                        // Pushed and thrown away from the dragon.
                        Assert.True(Vector3.Distance(creatures[i].transform.position, dragon.position) > before[i] + 3f);
                        struck++;
                    }
                    else
                    {
                        Assert.Equal(200f, health);
                    }
                }
                // Confirms that exactly two creatures stood within reach, so the loop above really
                // tested both branches.
                Assert.Equal(2, struck);
            }
            finally
            {
                DragonLordMount.TailSweepDamage = damage;
            }
        }

        // ---- J14 ----

        [Fact]
        public void DiveBombByShoutOnFootBlastsCreaturesDigsACraterAndLightsTheGround()
        {
            Summon();
            float fireFrom = DragonLordMount.DiveFireFrom, damage = DragonLordMount.DiveBlastDamage;
            // As the window sets them: no fire on the way down (it would burn the creatures before
            // the blast), and a blast that leaves them alive.
            DragonLordMount.DiveFireFrom = 0f;
            // Saved on the line before, restored in the finally block below.
            DragonLordMount.DiveBlastDamage = 100f;
            try
            {
                // The untouched ground at the target is 30 m high; the crater checks below measure
                // against this level.
                Assert.Equal(30f, Ground(0f, 40f));
                // 4.5 s into the dive the climb is under way; the creatures are placed only after
                // the start line is logged.
                Run("aim 0 30 40", "say /s dive", "wait 4.5");
                Assert.Contains("[DragonLord][Dive] DIVE BOMB (shouted; no rider, from the ground): the spot is 20 m away and 0 m above it, 40 m from the player, the dive starts 82 m over the spot, fall 50 m/s, blast 12 m", Printed);
                Assert.Contains("[DragonLord][Shout] dive bomb by shout (on foot)", Printed);
                // One greyling about 3.6 m from the spot (the square root of 3² + 2²), inside the
                // 12 m blast; the other 30 m east of the spot, outside it.
                Run("place Greyling 3 30 42", "place Greyling 30 30 40");
                // Ordering by x puts the near creature (x 3) first and the far one (x 30) second,
                // matching the health checks below.
                GameObject[] creatures = Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go.name == "Greyling(Clone)")
                    .OrderBy(go => go.transform.position.x).ToArray();
                Run("wait 3.5");
                // The pattern leaves open the fall's last digit, the time and the miss distance,
                // and fixes the 12 m blast, the one creature hit and the crater 10 m across and
                // 1.0 m deep.
                Assert.Matches(@"\[DragonLord\]\[Dive\] IMPACT after a fall of 8\d m in 1\.\d s, \d\.\d m from the spot, on terrain: landed; blast 12 m: 1 creature\(s\) hit, 0 world object\(s\), ground fires to follow; crater: 10 m across, pressed 1\.0 m into the ground", Printed);
                float near = Health(creatures[0]);
                // Blast damage was lowered to 100, so the near creature is hurt but stays alive
                // below its 200 health.
                Assert.True(near > 0f && near < 200f, "the creature in the blast: " + near);
                Assert.Equal(200f, Health(creatures[1]));
                Run("wait 1");
                // The crater: the ground in the middle is a metre lower, and the code reads it back.
                Assert.Matches(@"\[DragonLord\]\[Dive\] the crater: the ground is 1\.0 m lower in the middle; [1-9] ground fire\(s\) lit", Printed);
                // 30 less the 1.0 m crater gives 29, with 0.1 m slack either way; z 60 is 20 m
                // from the middle, outside a crater 10 m across, so the ground there stays at 30.
                Assert.InRange(Ground(0f, 40f), 28.9f, 29.1f);
                Assert.Equal(30f, Ground(0f, 60f));
                Run("wait 6");
                Assert.Matches(@"\[DragonLord\]\[Dive\] dive bomb over \(done\) after \d+\.\d s, in stage Recover", Printed);
            }
            finally
            {
                DragonLordMount.DiveFireFrom = fireFrom;
                // Both tuning values go back even when an assertion above failed.
                DragonLordMount.DiveBlastDamage = damage;
            }
        }

        [Fact]
        public void DiveRiddenNeedsASpotAndAStopDuringTheClimbCallsItOff()
        {
            Summon();
            Mount();
            // Looking into the empty sky: no spot.
            Run("aim 0 1000 20", "press LeftShift", "tap Mouse2", "release LeftShift");
            Assert.Contains("[Center] Dragon: sees nowhere to dive", Printed);
            Assert.Contains("[DragonLord][Dive] dive bomb asked for by the rider refused: sees nowhere to dive", Printed);
            Assert.DoesNotContain("DIVE BOMB", Printed);
            // Code Red never with a rider.
            Run("aim 0 30 70", "say /s code red");
            Assert.Contains("[DragonLord][Shout] Code Red (shouted) refused: not with you on its back. Get off first", Printed);
            // "CODE RED (" with the parenthesis matches only the start line, not the refusal,
            // which spells "Code Red".
            Assert.DoesNotContain("CODE RED (", Printed);
            // On the ground ahead: the dragon takes the reins and climbs; a shouted stop ends it.
            Run("press LeftShift", "tap Mouse2", "release LeftShift");
            Assert.Contains("[DragonLord][Dive] DIVE BOMB (Shift + Mouse2 pressed by the rider; rider aboard: the dragon takes the reins, from the ground): the spot is ", Printed);
            // The stop comes 2 s into the climb, while the dive is still in stage Rise, so the log
            // reads "2.\d s".
            Run("wait 2", "say /s stop", "wait 0.5");
            Assert.Matches(@"\[DragonLord\]\[Dive\] dive bomb over \(shout: Stop\) after 2\.\d s, in stage Rise", Printed);
            Assert.Contains("[Center] Dragon: the reins are yours", Printed);
            Assert.Contains("Reins given back to the rider", Printed);
            // Waits well past the stop, then confirms that no impact or blast was logged later.
            Run("wait 8");
            Assert.DoesNotContain("IMPACT", Printed);
            Assert.DoesNotContain("[DragonLord][Blast]", Printed);
        }

        [Fact]
        public void NoCraterNearAPlayerBaseAPlayerBuiltPieceOrAWard()
        {
            Summon();
            // A player base 10 m from the spot.
            GameObject site = new GameObject("PlayerBaseArea");
            site.transform.position = new Vector3(10f, 30f, 40f);
            // The base marker stands 10 m from the spot at (0, 30, 40).
            site.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            // 20 s lets this dive finish before the next case starts its own.
            Run("aim 0 30 40", "say /s dive", "wait 20");
            Assert.Contains("blast 12 m: 0 creature(s) hit, 0 world object(s) (the world is left alone: a player base is near), 0 ground fire(s); crater: none (a player base is near)", Printed);
            Assert.Equal(30f, Ground(0f, 40f));
            // Removed so that only the next marker can be what holds the crater back.
            Object.DestroyImmediate(site);

            // A piece a player built, 8 m from the spot.
            GameObject wall = new GameObject("Wall");
            wall.transform.position = new Vector3(8f, 30f, 40f);
            // Giving the piece the player's own id as creator marks it as built by a player.
            wall.AddComponent<Piece>().SetCreator(Session.Player.GetPlayerID());
            Run("aim 0 30 40", "say /s dive", "wait 20");
            Assert.Contains("crater: none (something a player built is near)", Printed);
            Assert.Equal(30f, Ground(0f, 40f));
            Object.DestroyImmediate(wall);

            // Another player's ward covering the spot.
            GameObject ward = new GameObject("Ward");
            ward.transform.position = new Vector3(30f, 30f, 40f);
            // An owner id other than the player's makes it another player's ward.
            ward.AddComponent<PrivateArea>().m_ownerID = 4242L;
            Run("aim 0 30 40", "say /s dive", "wait 20");
            Assert.Contains("crater: none (a ward is in the way)", Printed);
            Assert.Equal(30f, Ground(0f, 40f));
            // Each of the three dives still struck; only the crater, and in the first case the
            // damage to the world, was withheld.
            Assert.Equal(3, Regex.Matches(Printed, @"\[DragonLord\]\[Dive\] IMPACT after").Count);
        }

        // ---- J15 ----

        [Fact]
        public void CodeRedByShoutOnFootDivesFromTwiceTheHeightWithTheBigBlastAndCrater()
        {
            Summon();
            float fireFrom = DragonLordMount.DiveFireFrom;
            // The value was saved on the line before and goes back in the finally block.
            DragonLordMount.DiveFireFrom = 0f;   // no fire on the way down, as in the window
            try
            {
                Run("aim 0 30 60", "say /s code red", "wait 6.5");
                // The spot is 40 m from the dragon and 60 m from the player; the dive starts 165 m
                // up, about twice the 82 m of the plain dive above.
                Assert.Contains("[DragonLord][Dive] CODE RED (shouted; no rider, from the ground): the spot is 40 m away and 0 m above it, 60 m from the player, the dive starts 165 m over the spot, fall 50 m/s, blast 30 m, 20 times the damage", Printed);
                Assert.Contains("[Center] Dragon: CODE RED", Printed);
                // At x 25 the greyling is 25 m from the spot, inside the 30 m blast.
                Run("place Greyling 25 30 60");
                GameObject greyling = Session.Find("Greyling");
                Run("wait 4.5");
                // "16\d" matches a fall close to the 165 m start height.
                Assert.Matches(@"\[DragonLord\]\[Dive\] CODE RED IMPACT after a fall of 16\d m in \d\.\d s, \d\.\d m from the spot, on terrain: landed; blast 30 m: 1 creature\(s\) hit, \d+ world object\(s\), ground fires to follow; crater: 26 m across, pressed 1\.5 m into the ground", Printed);
                Assert.True(greyling == null || Health(greyling) <= 0f);
                // Here the look is 1.5 times the 30 m radius, and the spot is exact, so the whole
                // prefix is matched as literal text.
                Assert.Contains("[DragonLord][Blast] at (0.0, 30.0, 60.0) radius=30.0: looks like a blast of 45.0 m", Printed);
                Run("wait 1");
                // 1.5 m, not the 5 m asked for: the sea (28 m) leaves no more room under the ground.
                Assert.Contains("[DragonLord][Dive] the crater: the ground is 1.5 m lower in the middle", Printed);
                // 30 less the 1.5 m the crater took gives 28.5, with 0.1 m slack either way.
                Assert.InRange(Ground(0f, 60f), 28.4f, 28.6f);
            }
            finally
            {
                DragonLordMount.DiveFireFrom = fireFrom;
            }
        }

        [Fact]
        public void CodeRedWithTheAskFirstSwitchWaitsForYesAndNoCallsItOff()
        {
            Summon();
            try
            {
                // The key chord comes first, then a click named by the switch's label text, then
                // Escape; the assertion below proves the switch flipped.
                Run("press LeftControl", "press LeftShift", "tap Y", "release LeftShift", "release LeftControl",
                    "click ... it asks \"are you sure?\" first, and waits for a shouted yes", "tap Escape");
                Assert.True(DragonLordMount.CodeRedAsk);
                Run("aim 0 30 60", "say /s code red");
                Assert.Contains("[DragonLord][Shout] Code Red asked for: waiting for a yes", Printed);
                Assert.Contains("[Center] Dragon: CODE RED? Shout YES to confirm", Printed);
                // The answer is said plainly, without the /s prefix the request used.
                Run("wait 2", "say no", "wait 1");
                Assert.Contains("[DragonLord][Shout] Code Red not confirmed: the answer was no", Printed);
                Assert.DoesNotContain("CODE RED (", Printed);
                // A second request answered yes within about a second starts the dive.
                Run("say /s code red", "wait 1", "say yes", "wait 0.5");
                Assert.Contains("[DragonLord][Shout] Code Red (shouted and confirmed)", Printed);
                Assert.Contains("[DragonLord][Dive] CODE RED (shouted and confirmed; no rider, from the ground)", Printed);
            }
            finally
            {
                // Turned back off so that Code Red in later tests goes ahead without waiting for a
                // yes.
                DragonLordMount.CodeRedAsk = false;
            }
        }

        [Fact]
        public void CodeRedComesDownClearOfThePlayerAndIsCalledOffWhenThePlayerComesClose()
        {
            Summon();
            // A spot 20 m ahead is pushed out to the blast (30 m) plus 15 m.
            Run("aim 0 30 20", "say /s code red");
            // A spot asked for 20 m ahead ends up 45 m from the player: the 30 m blast plus 15 m.
            Assert.Contains("the spot is 25 m away and 0 m above it, 45 m from the player", Printed);
            // The player walks toward it while the dragon climbs: over the spot it is called off.
            Run("press W", "wait 6", "release W", "wait 3");
            Assert.Contains("[Center] Dragon: Code Red called off. You are too close", Printed);
            Assert.Contains("[DragonLord][Dive] Code Red over (the player is inside the blast)", Printed);
            Assert.DoesNotContain("IMPACT", Printed);
        }

        // ---- J24 ----

        private void WaitFor(string text, float seconds)
        {
            // Steps the clock 0.1 s at a time until the text appears or the limit is reached, so
            // the test waits only as long as needed; the assertion after the loop reports the text
            // if it never came.
            for (float waited = 0f; waited < seconds && !Printed.Contains(text); waited += 0.1f)
            {
                Session.Wait(0.1f);
            }
            Assert.Contains(text, Printed);
        }

        [Fact]
        public void TheBlastAtTheImpactBuildsItsEffectObjectRunsItsCourseAndGoes()
        {
            Summon();
            Run("aim 0 30 40", "say /s dive");
            // The blast line is logged at the impact; 10 s bounds the search.
            WaitFor("[DragonLord][Blast] at", 10f);
            // Fixes the radius 12 with the look x1.85 (12 × 1.85 = 22.2), the three effect layers
            // and the four sounds; it leaves open the numbers that depend on where the player
            // stands.
            Assert.Matches(@"\[DragonLord\]\[Blast\] at \(-?0\.0, 30\.0, 40\.0\) radius=12\.0: looks like a blast of 22\.2 m \(x1\.85; ExplosionSize 1\.85; ExplosionHeight 1\.10\), "
                + @"effects 3/3 \[fx_siegebomb_explosion x2\.2 slowed x1\.5; fx_fireball_staff_explosion x2\.2 slowed x1\.5; fx_unstablelavarock_explosion x1\.2 slowed x1\.1\], \d+ particles of 1500, "
                + @"tidied \[.*\], materials copied \[.*\], fireball rises \d+\.\d m in 2\.2 s, column=on, .*, ring=on, .*, halo=on \(lightningAOE/glow, .*\), white-out 0\.\d\d \(FlashStrength 0\.60\), lights \d+ / \d+ m, "
                + @"shock front reaches the listener \(\d+\.\d m\) after 0\.\d\d s at 60 m/s, sounds 4/4 \[rumble=fx_leviathan_reaction/SFX_rumble at 0\.00 s; crack=.*; boom=.*; tail=.*\], "
                + @"shake tremor \d\.\d\d then jolt \d\.\d\d then rumble \d\.\d\d for 7 s \(setting 1\.00\), player \d+\.\d m away, gone in 20 s", Printed);

            GameObject blast = Session.Find("DragonLordBlast");
            Transform fireball = blast.transform.Find("DragonLordBlastFireball");
            Assert.NotNull(fireball);
            // The three effect layers, the halo and the two lights ride on the fireball.
            Assert.Equal(6, fireball.childCount);
            Assert.NotNull(blast.GetComponent<DragonBlastRig>());
            Assert.NotNull(fireball.Find("DragonLordBlastHalo"));
            Light flash = fireball.Find("DragonLordBlastFlashLight").GetComponent<Light>();
            Light glow = fireball.Find("DragonLordBlastGlow").GetComponent<Light>();
            ParticleSystem column = blast.transform.Find("DragonLordBlastColumn").GetComponent<ParticleSystem>();
            ParticleSystem ring = blast.transform.Find("DragonLordBlastRing").GetComponent<ParticleSystem>();
            // Each sound role has its own child named DragonLordBlast_ plus the role;
            // GetComponentInChildren also finds a source placed further down.
            AudioSource[] sounds = new[] { "rumble", "crack", "boom", "tail" }
                .Select(role => blast.transform.Find("DragonLordBlast_" + role).GetComponentInChildren<AudioSource>()).ToArray();
            // Right after the impact the flash light is on and brighter than 1.
            Assert.True(flash.enabled && flash.intensity > 1f);
            // Records the fireball's starting height for the rise check a second later.
            float rise = fireball.localPosition.y;

            Run("wait 1");
            // The flash has faded, the glow still burns, the fireball rises, the column and the
            // dust ring are fed, every sound layer has started.
            Assert.True(flash.intensity < 0.1f || !flash.enabled);
            Assert.True(glow.enabled && glow.intensity > 0.5f);
            Assert.True(fireball.localPosition.y > rise);
            Assert.True(column.particleCount > 0);
            Assert.True(ring.particleCount > 0);
            Assert.All(sounds, source => Assert.True(source.isPlaying));

            // About 19 s after the blast line the blast object must still exist; Unity's
            // overloaded == treats a destroyed object as null.
            Run("wait 18");
            Assert.True(blast != null);
            // At about 21.5 s, just past its 20 s life, the object must be gone.
            Run("wait 2.5");
            // Gone at the end of its 20 s, and the white-out with it.
            Assert.True(blast == null);
            Assert.Throws<System.ArgumentException>(() => Session.Find("DragonLordBlast"));
            Assert.Throws<System.ArgumentException>(() => Session.Find("DragonLordBlastFlash"));
        }

        [Fact]
        public void ABlastLayersParticleLightsGrowWithItsSizeOnce()
        {
            // A bare layer created outside any session, holding only a particle system with lights
            // enabled.
            ParticleSystem system = new GameObject("layer").AddComponent<ParticleSystem>();
            ParticleSystem.LightsModule lights = system.lights;
            lights.enabled = true;
            // the range follows the particles' doubled size, so its multiplier stays
            DragonBlastScale.ApplyAll(system.gameObject, 2f);
            Assert.Equal(1f, lights.rangeMultiplier);
            // With size no longer driving the range, ApplyAll scales the multiplier itself, from 1
            // to 2.
            lights.sizeAffectsRange = false;
            DragonBlastScale.ApplyAll(system.gameObject, 2f);
            Assert.Equal(2f, lights.rangeMultiplier);
        }

        /// <summary>
        /// A plain look with a front speed of 60 m/s, the figure the shock-front checks read back;
        /// only Flash varies between calls.
        /// </summary>
        private static DragonBlast.Look Look(float flash) => new DragonBlast.Look { Size = 1f, Height = 1f, Flash = flash, Shake = 1f, ShockSpeed = 60f };

        /// <summary>A point on the ground the given distance ahead of the camera, level with it.</summary>
        private static Vector3 Ahead(float distance)
        {
            Transform camera = GameCamera.instance.transform;
            // Drops the camera's vertical component and normalises it, so the point stays level
            // with the camera whatever the pitch; a camera at the origin looking 45 degrees down
            // along +z gives (0, 0, distance).
            Vector3 flat = new Vector3(camera.forward.x, 0f, camera.forward.z).normalized;
            return camera.position + flat * distance;
        }

        private string LastBlastLine()
        {
            // Printed keeps earlier blasts too, so the last matching line is the newest one.
            string[] lines = Printed.Split('\n').Where(line => line.StartsWith("[DragonLord][Blast] at")).ToArray();
            Assert.NotEmpty(lines);
            return lines[lines.Length - 1];
        }

        [Fact]
        public void TheBlastsShockFrontArrivesLaterFartherOutAndTheSoundsFollowIt()
        {
            // Sets the camera's facing, which Ahead uses to place each blast.
            Run("aim 0 30 40");
            float last = -1f;
            // At 3 m the listener is inside the front's 8 m start, so it arrives at 0; 30 m gives
            // 22 / 60 = 0.37 s; 90 m gives 82 / 60 = 1.37 s.
            foreach (float distance in new[] { 3f, 30f, 90f })
            {
                DragonBlast.Detonate(Ahead(distance), 20f, Look(1f));
                string line = LastBlastLine();
                Assert.Equal(distance, Number(line, @"shock front reaches the listener \((\d+\.\d) m\)"), 1);
                float arrival = Number(line, @"\) after (\d+\.\d\d) s at 60 m/s");
                // The front starts at 0.4 of the radius (8 m) and runs out at 60 m/s.
                Assert.Equal(System.Math.Max(0f, distance - 8f) / 60f, arrival, 2);
                // The first pass, with arrival 0, gets through only because last starts at -1.
                Assert.True(arrival > last || arrival == 0f && last < 0f);
                last = arrival;
                // The rumble comes with the flash; the crack, the boom and the tail with the front.
                Assert.Contains("rumble=fx_leviathan_reaction/SFX_rumble at 0.00 s", line);
                // The crack lands with the front, the boom 0.03 s later and the tail 0.15 s later,
                // each read to two decimals.
                Assert.Equal(arrival, Number(line, @"crack=[^;]* at (\d+\.\d\d) s"), 2);
                Assert.Equal(arrival + 0.03f, Number(line, @"boom=[^;]* at (\d+\.\d\d) s"), 2);
                Assert.Equal(arrival + 0.15f, Number(line, @"tail=[^\]]* at (\d+\.\d\d) s"), 2);
                // Spaces each blast well apart from the next.
                Run("wait 8.5");
            }
            // A front speed under 1 m/s is taken as 30.
            DragonBlast.Detonate(Ahead(38f), 20f, new DragonBlast.Look { Flash = 1f, ShockSpeed = 0f });
            // The front starts at 8 m (0.4 × 20) and must cover 38 − 8 = 30 m; at the fallback of
            // 30 m/s it arrives at 1.00 s.
            Assert.Contains("after 1.00 s at 30 m/s", LastBlastLine());
        }

        [Fact]
        public void TheBlastsFlashFadesAtOnceOrAsOneSoftPulseAndWeakensWithDistance()
        {
            Run("aim 0 30 40");
            // 10 m lies within the 12 m size, so the white-out is taken at full strength.
            DragonBlast.Detonate(Ahead(10f), 12f, Look(1f));
            // Within its size (12 m) the white-out is the setting in full.
            Assert.Contains("white-out 1.00 (FlashStrength 1.00)", LastBlastLine());
            Assert.NotNull(Session.Find("DragonLordBlastFlash"));
            Light flash = Session.Find("DragonLordBlastFlashLight").GetComponent<Light>();
            float[] sharp = new float[4];
            for (int i = 0; i < sharp.Length; i++)
            {
                sharp[i] = flash.enabled ? flash.intensity : 0f;
                Run("wait 0.1");
            }
            // Full at once, then falling.
            Assert.Equal(6f, sharp[0], 0);
            Assert.True(sharp[1] < sharp[0] && sharp[2] < sharp[1] && sharp[3] < sharp[2]);
            Run("wait 1");
            // About 1.4 s after the blast the flash light is off and its white-out object is gone.
            Assert.False(flash.enabled);
            Assert.Throws<System.ArgumentException>(() => Session.Find("DragonLordBlastFlash"));
            // Lets this blast finish its 20 s before the next one, so only one blast is on screen
            // at a time.
            Run("wait 20");

            // Beyond its size (12 m) it falls with the square of the distance.
            DragonBlast.Detonate(Ahead(24f), 12f, Look(1f));
            float near = Number(LastBlastLine(), @"white-out (\d\.\d\d)");
            Run("wait 20");
            DragonBlast.Detonate(Ahead(48f), 12f, Look(1f));
            float far = Number(LastBlastLine(), @"white-out (\d\.\d\d)");
            // At 24 m, twice the size, the white-out is (12 / 24)² = 0.25; at 48 m it is (12 /
            // 48)² = 0.0625, a quarter of that.
            Assert.Equal(0.25f, near, 2);
            Assert.Equal(near / 4f, far, 2);
            Run("wait 20");

            // A static setting, put back to false in the finally block.
            Settings.ReduceFlashingLights = true;
            try
            {
                DragonBlast.Detonate(Ahead(20f), 12f, Look(1f));
                Assert.Contains("(reduced flashing: one soft pulse)", LastBlastLine());
                flash = Session.Find("DragonLordBlastFlashLight").GetComponent<Light>();
                float start = flash.intensity;
                // 0.28 s falls near the soft pulse's peak; half a second later it must be lower.
                Run("wait 0.28");
                float peak = flash.intensity;
                Run("wait 0.5");
                float later = flash.intensity;
                // Dark at first, a soft peak, then fading.
                Assert.True(start < 0.5f && peak > 3f && later < peak, start + " " + peak + " " + later);
            }
            finally
            {
                Settings.ReduceFlashingLights = false;
            }
        }

        [Fact]
        public void TheBlastShowsNothingWithoutAWorldOrAPosition()
        {
            // A NaN coordinate is refused before anything is built.
            DragonBlast.Detonate(new Vector3(float.NaN, 30f, 0f), 12f, Look(1f));
            Assert.Contains("[DragonLord][Blast] ignored: the impact point is not a position", Printed);
            // With the session ended there is no world to show a blast in.
            Session.End();
            DragonBlast.Detonate(new Vector3(0f, 30f, 40f), 12f, Look(1f));
            Assert.Contains("[DragonLord][Blast] at (0.0, 30.0, 40.0) radius=12.0: no world is loaded (or it is closing), nothing shown", Printed);
            // Neither refused call leaves a DragonLordBlast object behind.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name == "DragonLordBlast");
        }
    }
}
