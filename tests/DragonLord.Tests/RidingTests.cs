/*
 * Rides the dragon through host command lines and checks mount state, rigidbody velocity,
 * transforms, camera fields and the printed log. Ride summons the dragon, walks up to it and takes
 * the saddle, so it must come before TakeOffAndClimb, which needs the Mounted ground state to take
 * off with Space. Some tests call Restart first, so a config change is in force before the dragon
 * is summoned. Reflection invokes the game character's private flight steps, and Harmony's
 * AccessTools reads the camera's private distance field.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    /// <summary>Riding: mount and dismount, the ground controller, take-off, flight and touchdown, barrel roll,
    /// the rider landing assist, the mount owning its motion, rider safety and the camera.</summary>
    public class RidingTests : HostTest
    {
        /// <summary>
        /// Each accessor reads the current dragon object anew on every use.
        /// </summary>
        private static DragonLordMount Mount => DragonLordMount.Instance;
        private static GameObject Dragon => DragonLordPlugin.currentMount;
        private static Rigidbody Body => Dragon.GetComponent<Rigidbody>();
        private static Character Creature => Dragon.GetComponent<Character>();

        /// <summary>
        /// Drops the height so movement on the ground plane can be compared apart from climbing or
        /// sinking.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>Summons the dragon, walks up to it and takes the saddle.</summary>
        private void Ride()
        {
            Summon();
            // A 1.5 s walk toward the dragon reaches the saddle; half a second after using it the
            // mount reports Mounted.
            Run("aim Dragon", "press W", "wait 1.5", "release W", "use DragonLordSaddle", "wait 0.5");
            Assert.Equal(DragonLordMount.MountState.Mounted, Mount.currentState);
        }

        /// <summary>Takes off facing north (+z) and climbs well clear of the ground.</summary>
        private void TakeOffAndClimb()
        {
            // Walking north for 1.5 s first gives room and heading; Space takes off, and 2 s more
            // of Space climbs clear of the ground.
            Run("aim 0 40 300", "press W", "wait 1.5", "release W", "tap Space", "wait 1", "hold Space 2", "wait 1");
            Assert.Equal(DragonLordMount.MountState.Flying, Mount.currentState);
        }

        [Fact]
        public void TheSaddleSeatsTheRiderAndGettingOffSetsThemDownBesideTheDragon()
        {
            Ride();
            Assert.Contains("[DragonLord] Mounted — ground riding (Space to fly)", Printed);
            Transform seat = Dragon.GetComponentInChildren<Sadle>().m_attachPoint;
            Assert.True(Session.Player.IsAttached());
            // The rider must sit within 0.1 m of the saddle's attach point.
            Assert.True(Vector3.Distance(seat.position, Session.Player.transform.position) < 0.1f);

            Run("tap E", "wait 0.5");
            Assert.Contains("[DragonLord][Ground] Rider set down beside the dragon: bearing", Printed);
            Assert.Equal(DragonLordMount.MountState.Grounded, Mount.currentState);
            Assert.False(Session.Player.IsAttached());
            // The rider comes down at ground height 30, within one decimal, and 3 to 6 m from the
            // dragon horizontally, so they land beside it, not under it.
            Assert.Equal(30f, Session.Player.transform.position.y, 1);
            Assert.InRange(Vector3.Distance(Flat(Session.Player.transform.position), Flat(Dragon.transform.position)), 3f, 6f);
            Assert.Equal(100f, Session.Player.GetHealth());
        }

        [Fact]
        public void GroundControllerWalksTowardTheCameraRunsBacksUpAndTurnsInPlace()
        {
            Ride();
            // Aiming north and holding W for 2 s lets the walk reach full speed before the
            // one-second sample.
            Run("aim 0 31 300", "press W", "wait 2");
            Assert.Contains("[DragonLord][Ground] Ground controller engaged: walk=", Printed);
            Vector3 start = Dragon.transform.position;
            Run("wait 1");
            Vector3 walked = Dragon.transform.position - start;
            // One second of walking north must cover the walk speed constant within ten percent
            // either way.
            Assert.InRange(walked.z, 0.9f * DragonLordMount.GroundWalkSpeed, 1.1f * DragonLordMount.GroundWalkSpeed);
            Assert.True(Dragon.transform.forward.z > 0.99f);

            Run("press LeftShift", "wait 2");
            start = Dragon.transform.position;
            Run("wait 1");
            Assert.InRange(Dragon.transform.position.z - start.z, 0.9f * DragonLordMount.GroundRunSpeed, 1.1f * DragonLordMount.GroundRunSpeed);
            Run("release W", "release LeftShift", "wait 1");

            start = Dragon.transform.position;
            // S backs up: z decreases by more than 1.5 m while the dragon still faces north, so it
            // does not turn round.
            Run("hold S 1.5");
            Assert.True(Dragon.transform.position.z < start.z - 1.5f);
            Assert.True(Dragon.transform.forward.z > 0.99f);

            start = Dragon.transform.position;
            // A short A press turns the dragon in place: it moves less than 0.5 m but its forward
            // gains an x below -0.5, a turn of more than 30 degrees to the west.
            Run("hold A 0.25", "wait 0.5");
            Assert.True(Vector3.Distance(start, Dragon.transform.position) < 0.5f);
            Assert.True(Dragon.transform.forward.x < -0.5f);
        }

        [Fact]
        public void WithoutTheGroundControllerTheGamesSaddleRidingSteers()
        {
            // With the controller switched off in config, the game's own saddle riding has to
            // steer.
            Restart("Features.GroundController=false");
            Ride();
            Run("aim 0 31 300", "hold W 2", "wait 1");
            Vector3 start = Dragon.transform.position;
            // The game's riding walks toward the key's direction: S turns the dragon round and walks it south.
            Run("hold S 2");
            Assert.DoesNotContain("Ground controller engaged", Printed);
            // Moving south by more than 4 m while facing south shows a turn and walk, unlike the
            // controller's backing up.
            Assert.True(Dragon.transform.position.z < start.z - 4f);
            Assert.True(Dragon.transform.forward.z < -0.5f);
        }

        [Fact]
        public void WhileTheMountDrivesTheGamesAiAndFlightCodeStayOut()
        {
            Ride();
            // A turns in place: the rider's strafe control reaches the saddle, the game's AI must not pass it on.
            Run("press A", "wait 0.2");
            // Calling the game's AI step directly must leave the creature's move direction zero,
            // so the rider's strafe is not passed on as movement.
            Assert.True(Dragon.GetComponent<MonsterAI>().UpdateAI(Time.fixedDeltaTime));
            Assert.Equal(Vector3.zero, Creature.GetMoveDir());
            Run("release A");

            TakeOffAndClimb();
            Run("press W", "wait 1");
            // The game's private flying and swimming steps are invoked by reflection; the body's
            // velocity must be unchanged after each, so neither changes the mount's motion.
            foreach (string step in new[] { "UpdateFlying", "UpdateSwimming" })
            {
                Vector3 before = Body.linearVelocity;
                typeof(Character).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Creature, new object[] { Time.fixedDeltaTime });
                Assert.Equal(before, Body.linearVelocity);
            }
        }

        [Fact]
        public void SpaceTakesOffTheFlightKeysSteerAndDescendingTouchesDown()
        {
            Ride();
            Run("aim 0 40 300", "press W", "wait 1.5", "release W", "tap Space");
            Assert.Contains("[DragonLord][Ground] Take-off -> Flying (rider): clearance=", Printed);
            Assert.Equal(DragonLordMount.MountState.Flying, Mount.currentState);
            Assert.True(Creature.m_flying);

            Run("wait 1");
            float low = Dragon.transform.position.y;
            // Holding Space for 1.5 s, then 0.5 s more, must lift it more than 8 m above its
            // height just after take-off.
            Run("hold Space 1.5", "wait 0.5");
            Assert.True(Dragon.transform.position.y > low + 8f);

            Run("press W", "wait 3");
            Vector3 cruise = Body.linearVelocity;
            // After 3 s of W it cruises north above 15 m/s with under 2 m/s of sideways drift.
            Assert.True(cruise.z > 15f && Mathf.Abs(cruise.x) < 2f);
            // Shift winds the speed up over a few seconds.
            Run("press LeftShift", "wait 4");
            Assert.True(Body.linearVelocity.z > cruise.z + 1f);
            // Letting go of W and holding S brakes horizontal speed below 2 m/s, so turning and
            // descending next start from a near hover.
            Run("release LeftShift", "release W", "hold S 2");
            Assert.True(Flat(Body.linearVelocity).magnitude < 2f);

            Vector3 at = Dragon.transform.position;
            // D in a hover turns it east, forward x above 0.5, while it drifts less than 3 m.
            Run("hold D 1");
            Assert.True(Dragon.transform.forward.x > 0.5f);
            Assert.True(Vector3.Distance(Flat(at), Flat(Dragon.transform.position)) < 3f);

            // Eight seconds of Control descends to touchdown; it returns to Mounted on the ground
            // at height 30 and stops flying.
            Run("press LeftControl", "wait 8", "release LeftControl");
            Assert.Contains("[DragonLord][Ground] Touchdown -> Mounted: reason=descend", Printed);
            Assert.Equal(DragonLordMount.MountState.Mounted, Mount.currentState);
            Assert.False(Creature.m_flying);
            Assert.Equal(30f, Dragon.transform.position.y, 1);
        }

        [Fact]
        public void DoubleTapOnASideKeyRollsTheModel()
        {
            Ride();
            TakeOffAndClimb();
            Vector3 velocity = Body.linearVelocity;
            // Two taps on the same side key start a 1.25 s roll.
            Run("tap A", "tap A");
            Assert.Contains("[DragonLord][Roll] barrel roll to the left (A / D pressed twice): 1.25 s", Printed);
            Run("wait 0.55");
            // Halfway through, the model hangs upside down under the saddle; the flight itself goes on.
            Assert.True(Vector3.Dot(Dragon.transform.Find("Visual").up, Dragon.transform.up) < -0.5f);
            // The model rolls on its own, so the body's horizontal velocity changes by less than 1
            // m/s mid-roll.
            Assert.True(Vector3.Distance(Flat(velocity), Flat(Body.linearVelocity)) < 1f);
            Run("wait 1");
            // At 1.55 s the 1.25 s roll is over, and the model's up points nearly straight up
            // again.
            Assert.True(Dragon.transform.Find("Visual").up.y > 0.9f);
        }

        [Fact]
        public void DoubleTapSpaceOrTheLandShoutLandsTheRiddenDragon()
        {
            Ride();
            TakeOffAndClimb();
            // A Space double tap in flight hands control to the landing brain, which gives the
            // reins back on touchdown.
            Run("tap Space", "tap Space", "wait 0.2");
            Assert.Contains("[Center] Dragon: landing", Printed);
            Assert.Contains("-> Land: rider landing (double-tap Space)", Printed);
            Run("wait 12");
            Assert.Contains("[DragonLord][Ground] Touchdown -> Mounted", Printed);
            Assert.Contains("[DragonLord] Reins given back to the rider (state Mounted)", Printed);
            Assert.Equal(DragonLordMount.MountState.Mounted, Mount.currentState);

            // The land shout on the ground is answered with a message rather than an action.
            Run("say /s land");
            Assert.Contains("[Center] Dragon: already on the ground", Printed);

            // After taking off again, the land shout takes the same landing path as the double
            // tap.
            TakeOffAndClimb();
            Run("say /s land", "wait 12");
            Assert.Contains("-> Land: rider landing (land shout)", Printed);
            Assert.Equal(DragonLordMount.MountState.Mounted, Mount.currentState);
        }

        [Fact]
        public void TheRiderIsSafeWhileRidingAndShortlyAfterAndTheDragonAlways()
        {
            // A small dragon, so that a greyling reaches the rider; the dragon does not fight back.
            Restart("Stats.DragonScale=0.3", "Companion Combat.AutoEngage=false", "Companion Combat.DefendWhileGrounded=false");
            Ride();
            // One greyling starts 6 m ahead of the rider and one at 0, 30, 26; 6 s is enough for
            // them to reach and strike.
            Run("place Greyling ahead 6", "place Greyling 0 30 26", "wait 6");
            Assert.Equal(100f, Session.Player.GetHealth());
            // The rider keeps full health while seated, and the dragon's health stays at 99999.
            Assert.Equal(99999f, Creature.GetHealth());

            // 2.5 s after getting off, the rider is still unharmed; 3 s later they have taken
            // damage, so the protection lasts a short while after the dismount and then ends.
            Run("tap E", "wait 2.5");
            Assert.False(Session.Player.IsAttached());
            Assert.Equal(100f, Session.Player.GetHealth());
            Run("wait 3");
            Assert.True(Session.Player.GetHealth() < 100f);
            Assert.Equal(99999f, Creature.GetHealth());
        }

        [Fact]
        public void RidingRaisesTheCameraDistanceAndTheCameraLeansWithTheBank()
        {
            GameCamera camera = GameCamera.instance;
            // The current distance is private, so it is read through a field accessor next to the
            // public maximum.
            AccessTools.FieldRef<GameCamera, float> distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
            Assert.Equal(8f, camera.m_maxDistance);
            Ride();
            // Riding raises both the maximum and the current distance from 8 to 20.
            Assert.Equal(20f, camera.m_maxDistance);
            Assert.Equal(20f, distance(camera));

            TakeOffAndClimb();
            // In level flight the camera's right axis lies flat; pressing D banks the dragon and
            // the camera tilts with it.
            Assert.True(Mathf.Abs(camera.transform.right.y) < 0.02f);
            Run("press D", "wait 1");
            Assert.True(Mathf.Abs(camera.transform.right.y) > 0.04f);
            // Descending for 10 s lands it so E may dismount, and getting off sets both distances
            // back to 8.
            Run("release D", "press LeftControl", "wait 10", "release LeftControl", "tap E", "wait 0.5");
            Assert.False(Session.Player.IsAttached());
            Assert.Equal(8f, camera.m_maxDistance);
            Assert.Equal(8f, distance(camera));
        }

        [Fact]
        public void TooLowToRollAndTooHighToGetOff()
        {
            Ride();
            // Taking off without climbing leaves less than the 14 m of air a roll needs, so the
            // double tap D is refused.
            Run("aim 0 40 300", "tap Space", "wait 3", "tap D", "tap D");
            Assert.Contains("[Center] Dragon: too low to roll (14 m of air needed)", Printed);
            Assert.Contains("[DragonLord][Roll] roll asked for by the rider refused: too low to roll (14 m of air needed)", Printed);
            Assert.DoesNotContain("barrel roll to the right", Printed);

            // After the climb the rider is too high to get off, so E is refused and the rider
            // stays in the saddle in flight.
            Run("hold Space 2", "wait 1", "tap E", "wait 0.5");
            Assert.Contains("[DragonLord][Ground] Dismount refused: clearance=", Printed);
            Assert.Contains("[Center] Too high to dismount!", Printed);
            Assert.True(Session.Player.IsAttached());
            Assert.Equal(DragonLordMount.MountState.Flying, Mount.currentState);
        }

        [Fact]
        public void OverDeepWaterTheDragonWillNotLandAndGettingOffIsAskedTwice()
        {
            // With the companion AI off, the Space double tap falls back to a plain descent.
            Restart("Features.CompanionAI=false");
            Ride();
            // West of x -150 the ground goes down into the sea.
            Run("aim -400 40 20", "tap Space", "wait 1", "hold Space 1", "press W", "press LeftShift", "wait 9",
                "release LeftShift", "release W", "hold S 2");
            Assert.True(Dragon.transform.position.x < -170f);

            Run("tap Space", "tap Space", "wait 0.5");
            Assert.Contains("[DragonLord][Ground] Rider landing (double-tap Space): plain descent (the companion AI is off)", Printed);
            Assert.Contains("[Center] Dragon: cannot land on deep water", Printed);

            // A forced descent stops at the water surface at y 28.0 and stays in flight instead of
            // touching down.
            Run("press LeftControl", "wait 10", "release LeftControl");
            Assert.Contains("[DragonLord][Ground] Touchdown refused: deep water (surface y=28.0", Printed);
            Assert.Contains("[Center] Cannot land on deep water", Printed);
            Assert.Equal(DragonLordMount.MountState.Flying, Mount.currentState);

            // Over deep water the first E only warns; a second E drops the rider into the water.
            Run("tap E", "wait 0.5");
            Assert.Contains("[Center] Deep water below. Press again to jump in", Printed);
            Assert.True(Session.Player.IsAttached());
            Run("tap E", "wait 0.5");
            Assert.False(Session.Player.IsAttached());
        }
    }
}
