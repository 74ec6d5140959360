/*
 * Decides when the flying mount may touch down and shapes its vertical motion near the floor. It
 * resets ground and flight state at take-off, landing and mount changes, and drives the mount as a
 * walking character while it is ridden on the ground. The flight side reads the probe results
 * (probeClearance, probeKind, probeNormal) and writes flightVel, velocitySmoothRef, the settle and
 * touch timers and boostActive. On the ground side, UpdateGroundRide runs each frame and stores
 * keyboard and camera input in groundIn; FixedUpdateGroundRide later turns that into a DriveGround
 * or StopGround call. Dismount checks, rider placement, camera-up helpers and the automatic
 * barrel-roll trigger also live here.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        /// <summary>
        /// Writes the five saved orig* speed values back onto the Character, but only while
        /// groundParamsApplied is set. Clearing the flag afterwards makes repeated calls harmless,
        /// so the take-off path and the controller switch-off path can both call it.
        /// </summary>
        private void RestoreGroundMotionParams()
        {
            if (!groundParamsApplied || cachedCharacter == null) { return; }

            cachedCharacter.m_speed = origSpeed;
            cachedCharacter.m_runSpeed = origRunSpeed;
            cachedCharacter.m_walkSpeed = origWalkSpeed;
            cachedCharacter.m_turnSpeed = origTurnSpeed;
            cachedCharacter.m_runTurnSpeed = origRunTurnSpeed;
            groundParamsApplied = false;
        }

        /// <summary>
        /// Zeroes Character's private m_currentVel through reflection, so the character does not
        /// carry its old velocity into the next movement mode. The FieldInfo is cached after the
        /// first successful lookup; if the lookup finds nothing, the call does nothing and the
        /// lookup is tried again on the next call.
        /// </summary>
        private void ResetCharacterMotionMemory()
        {
            if (cachedCharacter == null) { return; }
            if (currentVelField == null)
            {
                currentVelField = typeof(Character).GetField("m_currentVel", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if (currentVelField != null)
            {
                currentVelField.SetValue(cachedCharacter, Vector3.zero);
            }
        }

        /// <summary>
        /// Restores every static tunable. The five ground speed values are set to -1 first. When a
        /// mount is passed, InitGroundTunablesFromCapture runs before the log line, so the logged
        /// speeds are whatever that call leaves. With a null mount they stay at -1.
        /// </summary>
        public static void ResetGroundTunables(DragonLordMount mount)
        {
            // Back to cautious touchdown defaults
            TouchdownClearance   = 0.3f;
            TouchdownHold        = 0.25f;
            TouchdownMaxSpeed    = 2.5f;
            TouchdownMaxSlope    = 55f;
            LandingAssistHeight  = 6f;
            LandingMinDescent    = 2f;
            SettleHeight         = 0.75f;
            SettleDelay          = 0.5f;
            SettleSpeed          = 1.5f;
            TakeoffBoostHeight   = 5f;
            TakeoffBoostSpeed    = 10f;
            TakeoffBoostTime     = 2f;
            TakeoffGrace         = 0.8f;
            DeepWaterDepth       = 1f;
            WaterHoverMargin     = 2f;
            DismountMaxClearance = 4f;
            OwnerSafeguards      = true;

            LandBlendTime        = 1f;
            RiderFrameSync       = true;
            SmoothAttitude       = true;
            CameraEaseTime       = 0f;

            GroundSteerAngle     = 60f;
            GroundFullSpeedAngle = 25f;
            GroundTurnInPlaceAngle = 100f;
            GroundWalkSpeed      = -1f;
            GroundRunSpeed       = -1f;
            GroundBackSpeed      = -1f;
            GroundTurnSpeed      = -1f;
            GroundRunTurnSpeed   = -1f;

            if (mount != null)
            {
                mount.InitGroundTunablesFromCapture();
                Debug.Log($"[DragonLord][Ground] Tunables reset: ground riding walk={GroundWalkSpeed:F2} run={GroundRunSpeed:F2} back={GroundBackSpeed:F2} turn={GroundTurnSpeed:F1} runTurn={GroundRunTurnSpeed:F1}");
            }
        }
        /// <summary>
        /// Fraction of the assist band the mount is above the floor, clamped to 0..1. The 0.1 floor
        /// keeps a zero assist height from dividing by zero. Example: with an assist height of 6, a
        /// hover of 3 gives 0.5, a hover of 6 or more gives 1, and a negative hover gives 0.
        /// </summary>
        private static float LandingLevelFactor(float hover)
        {
            return Mathf.Clamp01(hover / Mathf.Max(LandingAssistHeight, 0.1f));
        }

        /// <summary>
        /// The larger of the assist height and 0.9 times verticalForce, where verticalForce counts
        /// as at least 0.5. Example: with a verticalForce of 10 and an assist height of 6, the
        /// result is 9. DescentLimit computes the same span, using maxDescent in place of
        /// verticalForce.
        /// </summary>
        private float FlareHeight()
        {
            return Mathf.Max(Mathf.Max(LandingAssistHeight, 0.1f),
                0.45f * Mathf.Max(verticalForce, 0.5f) * 2f);
        }

        /// <summary>
        /// Brakes horizontal motion only while the pilot pushes down. The negated comparison also
        /// returns early when vertical is NaN.
        /// </summary>
        private static void ApplyLandingBrake(ref Vector3 targetVel, float vertical, float hover)
        {
            if (!(vertical < -0.05f)) { return; }
            // Example: with a hover of 1.5 and an assist height of 6, the factor is 0.25, so the
            // horizontal target speed is quartered. At or above the assist height the factor is 1
            // and nothing changes.
            float factor = LandingLevelFactor(hover);
            if (factor >= 1f) { return; }
            targetVel.x *= factor;
            targetVel.z *= factor;
        }

        /// <summary>
        /// Applies up to three overrides to the target vertical velocity and shortens smoothTime to
        /// accelTime for each one that applies. The take-off boost and the settle sink exclude each
        /// other. The water lift-out is checked after them and can apply together with either one.
        /// </summary>
        private void ApplyVerticalAssists(ref Vector3 targetVel, ref float smoothTime, float vertical, float hover)
        {
            if (boostActive)
            {
                float elapsed = Time.time - takeoffTime;
                float boostDecel = Mathf.Max(decelTime, 0.05f);
                // Estimates how far the current climb would still coast during the deceleration
                // time. Example: flightVel.y = 4, decel 0.5 and a smoothing rate of 0 give
                // 2*(4*0.5) = 4 m. From a hover of 1 m the prediction is 5 m, which meets the
                // default 5 m target, so the boost hands over to a glide.
                float coastExtra = 2f * (flightVel.y * boostDecel + velocitySmoothRef.y * boostDecel * boostDecel * 0.25f);
                float predicted = hover + Mathf.Max(0f, coastExtra);
                // The boost ends on any of three conditions: the pilot pushes down,
                // TakeoffBoostTime has passed since takeoffTime, or the predicted height reaches
                // the target less TakeoffBoostSlack.
                if (vertical < -0.05f || elapsed > TakeoffBoostTime || predicted >= TakeoffBoostHeight - TakeoffBoostSlack)
                {
                    boostActive = false;
                    Debug.Log($"[DragonLord][Ground] Take-off boost ended: clearance={hover:F2}m, glide to ~{predicted:F1}m (target {TakeoffBoostHeight:F1}m) after {elapsed:F2}s (limit {TakeoffBoostTime:F1}s{(vertical < -0.05f ? ", pilot pushes down" : "")})");
                }
                else
                {
                    // Sets a minimum climb rate of half the boost speed (5 m/s by default). The
                    // target only rises to this value and is never lowered to it.
                    float boostClimb = TakeoffBoostSpeed / 2f;
                    if (targetVel.y < boostClimb) { targetVel.y = boostClimb; }
                    smoothTime = Mathf.Min(smoothTime, accelTime);
                }
            }
            else if (settleSinking && Mathf.Abs(vertical) < 0.05f)
            {
                // Settle sinking only applies when there is no vertical input. It sinks at half of
                // SettleSpeed, which is 0.75 m/s by default.
                targetVel.y = -SettleSpeed / 2f;
                smoothTime = Mathf.Min(smoothTime, accelTime);
            }

            // A negative hover over water means the mount is below the water reference. The
            // minimum upward speed grows with depth times WaterLiftGain and is capped at
            // WaterLiftOutSpeed.
            if (probeKind == GroundFloor.Water && hover < 0f)
            {
                float byDepth = Mathf.Min(WaterLiftOutSpeed, (-hover) * WaterLiftGain);
                if (targetVel.y < byDepth) { targetVel.y = byDepth; }
                smoothTime = Mathf.Min(smoothTime, accelTime);
            }
        }

        /// <summary>
        /// Clamps the current downward speed to DescentLimit. Zeroing velocitySmoothRef.y at the
        /// same time keeps the stored smoothing rate from carrying the old descent on. In water
        /// with a negative hover, all downward speed is removed.
        /// </summary>
        private void LimitDescent(float hover, float dt, float maxDescent)
        {
            if (probeKind == GroundFloor.Water && hover < 0f)
            {
                if (flightVel.y < 0f)
                {
                    flightVel.y = 0f;
                    velocitySmoothRef.y = 0f;
                }
                return;
            }
            if (flightVel.y >= 0f) { return; }

            float allowed = DescentLimit(hover, dt, maxDescent);
            if (-flightVel.y > allowed)
            {
                flightVel.y = -allowed;
                velocitySmoothRef.y = 0f;
            }
        }

        /// <summary>
        /// Returns the fastest downward speed allowed at this hover. A cap is blended from a floor
        /// value at zero hover up to maxDescent across the flare span. It is then limited by a
        /// glide term that covers at most half of the gap above FloorSkin per step. Example:
        /// maxDescent 10, assist height 6, LandingMinDescent 2 give a floor of 1 and a span of
        /// max(6, 9) = 9. At a hover of 4.5 the cap is 5.5. Just 0.02 m above FloorSkin with dt
        /// 0.02, the glide term gives 0.5 m/s.
        /// </summary>
        private float DescentLimit(float hover, float dt, float maxDescent)
        {
            if (probeKind == GroundFloor.Water && hover < 0f)
            {
                return 0f;
            }

            // Keeps the flare span and cap from collapsing when a very small or negative
            // maxDescent is passed.
            maxDescent = Mathf.Max(maxDescent, 0.5f);
            float floorDescent = Mathf.Min(LandingMinDescent / 2f, maxDescent);
            float flareSpan = Mathf.Max(Mathf.Max(LandingAssistHeight, 0.1f), 0.45f * maxDescent * 2f);
            float cap = Mathf.Lerp(floorDescent, maxDescent, Mathf.Clamp01(hover / flareSpan));
            float glide = Mathf.Max(0f, hover - FloorSkin) / (Mathf.Max(dt, 0.0001f) * 2f);
            return Mathf.Min(cap, glide);
        }

        /// <summary>
        /// Runs the touchdown decision for one step. A plunge or an attack run clears the timers
        /// and skips normal landing. The settle timer starts settleSinking after SettleDelay of
        /// idle hovering close to the floor. Water never lands. Otherwise touchTimer builds while
        /// every landing condition holds, decays at twice the rate while any fails, and calls
        /// CompleteLanding once it reaches TouchdownHold.
        /// </summary>
        private void UpdateTouchdown(float dt)
        {
            DragonPilotInput pl = pilot;

            // A plunge hands off to PlungeTouchdown. The timers are cleared first so no settle or
            // hold left over from before the plunge carries through it.
            if (pl.plunge)
            {
                touchTimer = 0f;
                settleTimer = 0f;
                settleSinking = false;
                PlungeTouchdown();
                return;
            }

            // During an attack run the mount may skim the floor without settling or landing.
            if (pl.attackRun)
            {
                touchTimer = 0f;
                settleTimer = 0f;
                settleSinking = false;
                return;
            }

            bool wantsUp = pl.vertical > 0.05f;
            bool wantsDown = pl.vertical < -0.05f;
            float clearance = probeClearance;
            bool grace = boostActive || (Time.time - takeoffTime) < TakeoffGrace;
            // Only horizontal speed counts here, scaled by FlightSpeedGain before it is compared
            // with TouchdownMaxSpeed. Vertical speed is ignored.
            float flatSpeed = Mathf.Sqrt(flightVel.x * flightVel.x + flightVel.z * flightVel.z) * FlightSpeedGain;

            bool stilling = !pl.thrust && pl.reverse <= 0.001f && !wantsUp && !wantsDown;
            bool settlePose = false;
            // Settling needs no thrust, no reverse and no vertical input. It also needs the
            // take-off grace to be over, a floor that is not water, and clearance within
            // SettleHeight. Any break resets the timer to zero rather than pausing it.
            if (stilling && !grace && probeKind != GroundFloor.Water && clearance <= SettleHeight)
            {
                settleTimer += dt;
                settlePose = settleTimer >= SettleDelay;
            }
            else
            {
                settleTimer = 0f;
            }
            settleSinking = settlePose;

            // A landing must be asked for: either the pilot pushes down or the settle pose has
            // been reached. Merely drifting low is not enough.
            bool deliberate = wantsDown || settlePose;

            if (probeKind == GroundFloor.Water)
            {
                touchTimer = 0f;
                // The refusal test uses probeHoverClearance, not probeClearance. It logs once per
                // push-down episode, and the flag is re-armed when the pilot lets go of down.
                if (wantsDown && probeHoverClearance <= TouchdownClearance)
                {
                    if (!waterRefusalLogged)
                    {
                        waterRefusalLogged = true;
                        Debug.Log($"[DragonLord][Ground] Touchdown refused: deep water (surface y={probeWaterY:F1}, feet y={probeFeetY:F1}, clearance={probeClearance:F2}m, holding {WaterHoverMargin:F1}m above it)");
                        // The on-screen message only appears with a rider, and at most once every
                        // 4 seconds across episodes.
                        if (Time.time - lastWaterMessageTime > 4f && HasRider)
                        {
                            lastWaterMessageTime = Time.time;
                            Player local = Player.m_localPlayer;
                            if (local != null)
                            {
                                local.Message(MessageHud.MessageType.Center, "Cannot land on deep water", 0, null);
                            }
                        }
                    }
                }
                else if (!wantsDown)
                {
                    waterRefusalLogged = false;
                }
                return;
            }
            // Leaving water re-arms the refusal log, so the next time the mount is over water it
            // reports again.
            waterRefusalLogged = false;

            // A body that the character reports as grounded and that is not sleeping counts as
            // near the floor up to ContactClearanceMax. This holds even when the probe clearance
            // is above TouchdownClearance.
            bool onGroundBody = cachedCharacter != null && cachedRigidbody != null
                && cachedCharacter.IsOnGround() && !cachedRigidbody.IsSleeping();
            bool nearFloor = clearance <= TouchdownClearance
                || (onGroundBody && clearance <= ContactClearanceMax);
            if (grace || wantsUp || !deliberate || !nearFloor)
            {
                // Decays at twice real time instead of resetting, so short interruptions cost only
                // part of the hold. Example: 0.2 s held with dt 0.02 drops 0.04 per step and
                // reaches zero after 5 steps.
                touchTimer = Mathf.Max(0f, touchTimer - dt * 2f);
                // The steep-slope log is re-armed only when the mount leaves the floor or stops
                // asking to land, so hovering over the same slope logs once.
                if (!nearFloor || !deliberate) { slopeRefusalLogged = false; }
                return;
            }

            // Slope is the angle between the floor normal and world up. A normal.y of 0.5 gives 60
            // degrees, which is above the default 55 and is refused. Clamp01 turns a
            // downward-facing normal into 90 degrees.
            float slopeDeg = Mathf.Acos(Mathf.Clamp01(probeNormal.y)) * Mathf.Rad2Deg;
            if (slopeDeg > TouchdownMaxSlope)
            {
                touchTimer = 0f;
                if (!slopeRefusalLogged)
                {
                    slopeRefusalLogged = true;
                    Debug.Log($"[DragonLord][Ground] Touchdown refused: floor too steep (slope={slopeDeg:F0}deg, max {TouchdownMaxSlope:F0}deg, floor={FloorName(probeKind)}, clearance={clearance:F2}m)");
                }
                return;
            }
            slopeRefusalLogged = false;

            // Too much horizontal speed only decays the hold, unlike a steep slope, which clears
            // it at once.
            if (flatSpeed > TouchdownMaxSpeed)
            {
                touchTimer = Mathf.Max(0f, touchTimer - dt * 2f);
                return;
            }

            touchTimer += dt;
            // Example: with the default hold of 0.25 s and dt 0.02, about 13 consecutive
            // qualifying steps are needed.
            if (touchTimer >= TouchdownHold)
            {
                // LogTouchdown reads this reason and clears it.
                landReason = wantsDown ? "descend" : "settle";
                CompleteLanding();
            }
        }

        /// <summary>
        /// Prepares flight after leaving the ground. The boost is armed only when height, speed and
        /// time are all above 0.05. takeoffTime also starts the TakeoffGrace window that
        /// UpdateTouchdown checks. Ground riding is torn down, saved speeds are restored, Character
        /// steering and velocity memory are cleared, and the floor is probed again so the log and
        /// the first flight step see the current clearance.
        /// </summary>
        private void OnTakeOffGround()
        {
            takeoffTime = Time.time;
            boostActive = TakeoffBoostHeight > 0.05f && TakeoffBoostSpeed > 0.05f && TakeoffBoostTime > 0.05f;
            settleTimer = 0f;
            settleSinking = false;
            touchTimer = 0f;
            waterRefusalLogged = false;
            slopeRefusalLogged = false;
            groundRideActive = false;
            groundIn = default(GroundRideInput);
            RestoreGroundMotionParams();
            if (cachedCharacter != null)
            {
                cachedCharacter.SetMoveDir(Vector3.zero);
                cachedCharacter.SetRun(false);
                cachedCharacter.SetWalk(false);
            }
            ResetCharacterMotionMemory();
            ProbeGroundFromBody();
            Debug.Log($"[DragonLord][Ground] Take-off -> {currentState} ({(HasRider ? "rider" : "AI")}): clearance={probeClearance:F2}m floor={FloorName(probeKind)} boost={(boostActive ? (TakeoffBoostSpeed.ToString("F1") + "m/s to " + TakeoffBoostHeight.ToString("F1") + "m") : "off")} grace={TakeoffGrace:F1}s");
        }

        /// <summary>
        /// Clears the flight assists and timers so that none carry into the next take-off. It
        /// zeroes the character velocity memory before LandingThud runs.
        /// </summary>
        private void OnLandedGround(bool withRider)
        {
            boostActive = false;
            settleSinking = false;
            settleTimer = 0f;
            touchTimer = 0f;
            groundRideActive = false;
            groundIn = default(GroundRideInput);
            ResetCharacterMotionMemory();
            LandingThud();
        }

        /// <summary>
        /// The slope is derived from probeNormal the same way as in UpdateTouchdown. landReason is
        /// cleared after it is read, so a landing that sets no reason reports "external call".
        /// </summary>
        private void LogTouchdown(bool withRider, float flatSpeed)
        {
            float slopeDeg = Mathf.Acos(Mathf.Clamp01(probeNormal.y)) * Mathf.Rad2Deg;
            string reason = landReason != null ? landReason : "external call";
            landReason = null;
            Debug.Log($"[DragonLord][Ground] Touchdown -> {(withRider ? "Mounted" : "Grounded")}: reason={reason} clearance={probeClearance:F2}m floor={FloorName(probeKind)} slope={slopeDeg:F0}deg speed={flatSpeed:F1}m/s held={touchTimer:F2}s pitch={currentPitch:F1} pose={(landBlendUsed > 0f ? ("blend " + landBlendUsed.ToString("F1") + "s") : "Landing clip")}");
        }

        /// <summary>
        /// Reads as off when the config entry does not exist.
        /// </summary>
        public static bool GroundControllerOn
        {
            get { return DragonLordPlugin.GroundControllerEnabled != null && DragonLordPlugin.GroundControllerEnabled.Value; }
        }

        /// <summary>
        /// True only while the mount is Mounted and the controller setting is on. Grounded or
        /// flying states never count.
        /// </summary>
        internal bool GroundRideOwnsMotion()
        {
            return currentState == MountState.Mounted && GroundControllerOn;
        }

        /// <summary>
        /// Per-frame half of ground riding. It tracks switches of the controller setting: turning
        /// it off while active stops the character and restores its speeds, and the first engaged
        /// frame stops any leftover motion. It then samples keys and camera heading into groundIn.
        /// While a GUI is open the input stays at default, which reads as all keys released.
        /// </summary>
        private void UpdateGroundRide()
        {
            if (!GroundControllerOn)
            {
                if (groundRideActive)
                {
                    groundRideActive = false;
                    groundIn = default(GroundRideInput);
                    StopGround();
                    RestoreGroundMotionParams();
                    Debug.Log("[DragonLord][Ground] Ground controller switched off while riding: vanilla saddle riding takes over");
                }
                return;
            }
            if (!groundRideActive)
            {
                groundRideActive = true;
                StopGround();
                Debug.Log($"[DragonLord][Ground] Ground controller engaged: walk={GroundWalkSpeed:F1} run={GroundRunSpeed:F1} back={GroundBackSpeed:F1} turn={GroundTurnSpeed:F0}deg/s (90deg in ~{TimeToTurn90(GroundTurnSpeed):F1}s) runTurn={GroundRunTurnSpeed:F0}deg/s (90deg in ~{TimeToTurn90(GroundRunTurnSpeed):F1}s) steer={GroundSteerAngle:F0}deg clearance={GroundClearance:F2}m floor={FloorName(probeKind)} | {DescribeMotionGates()}");
            }

            GroundRideInput input = default(GroundRideInput);
            if (!DragonLordPlugin.IsGuiOpen())
            {
                // Opposite keys cancel each other out, so forward and back, and left and right,
                // can never both be set.
                bool fwd = Input.GetKey(KeyCode.W), back = Input.GetKey(KeyCode.S);
                bool left = Input.GetKey(KeyCode.A), right = Input.GetKey(KeyCode.D);
                input.forward = fwd && !back;
                input.back = back && !fwd;
                input.left = left && !right;
                input.right = right && !left;
                input.run = Input.GetKey(KeyCode.LeftShift);

                if (GameCamera.instance != null)
                {
                    Vector3 f = GameCamera.instance.transform.forward;
                    f.y = 0f;
                    // A camera looking almost straight up or down has a horizontal part no longer
                    // than 0.05. No heading is set then, and FixedUpdateGroundRide falls back to
                    // the mount's own facing.
                    if (f.sqrMagnitude > 0.0025f)
                    {
                        input.heading = f.normalized;
                        input.hasHeading = true;
                    }
                }
            }

            groundIn = input;
            LogGroundTelemetry();
        }

        /// <summary>
        /// Fixed-step half of ground riding, reading the groundIn stored by UpdateGroundRide.
        /// Forward with steer aims the camera heading GroundSteerAngle to that side. Steer alone
        /// rotates the current facing with zero throttle, turning in place. Back reverses along the
        /// facing. Run only applies when moving forward.
        /// </summary>
        private void FixedUpdateGroundRide(float dt)
        {
            if (!groundRideActive || !GroundControllerOn) { return; }
            if (tailDir != 0)
            {
                // Tail tricks own the posture for moments; ground driving pauses
                // rather than fighting the clip
                StopGround();
                return;
            }

            GroundRideInput input = groundIn;
            Vector3 facing = transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f) { facing = Vector3.forward; }
            facing.Normalize();

            // Left is negative because a negative yaw in Quaternion.Euler turns to the left in
            // Unity's coordinate system.
            float steer = input.left ? -1f : (input.right ? 1f : 0f);
            Vector3 wantedDir = facing;
            float throttle = 0f;

            if (input.forward)
            {
                Vector3 heading = input.hasHeading ? input.heading : facing;
                // Example: forward plus right with the default 60 degree steer aims 60 degrees
                // right of the camera heading.
                wantedDir = steer != 0f
                    ? Quaternion.Euler(0f, steer * GroundSteerAngle, 0f) * heading
                    : heading;
                throttle = 1f;
            }
            else if (steer != 0f)
            {
                wantedDir = Quaternion.Euler(0f, steer * GroundSteerAngle, 0f) * facing;
            }

            if (input.back) { throttle = -1f; }

            // No drive keys pressed means StopGround is called every fixed step, which also holds
            // the look direction on the current facing.
            if (throttle == 0f && steer == 0f)
            {
                StopGround();
                return;
            }

            DriveGround(wantedDir, throttle, input.run && throttle > 0f);
        }

        /// <summary>
        /// Steers the character toward worldDir and moves it along its current facing, never
        /// directly along worldDir. This works only in Mounted or Grounded. The look direction is
        /// set at once, and forward speed fades with the angle still to turn. Example with defaults
        /// 25 and 100: at a 62.5 degree gap the factor is 1 - 37.5/75 = 0.5; at 100 degrees or more
        /// it is 0, so the character turns in place. Reverse uses walk and never run.
        /// </summary>
        public void DriveGround(Vector3 worldDir, float throttle, bool run)
        {
            if (cachedCharacter == null || (currentState != MountState.Mounted && currentState != MountState.Grounded)) { return; }

            ApplyGroundMotionParams();

            // Mathf.Clamp does not remove NaN, so NaN is replaced with zero before clamping.
            if (float.IsNaN(throttle)) { throttle = 0f; }

            Vector3 facing = transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f) { facing = Vector3.forward; }
            facing.Normalize();

            Vector3 dir = worldDir;
            dir.y = 0f;
            // A zero or vertical direction falls back to the current facing, so the look target
            // never becomes zero.
            bool hasDir = dir.sqrMagnitude > 0.0001f;
            if (hasDir) { dir.Normalize(); }
            else { dir = facing; }

            cachedCharacter.SetLookDir(dir, 0f);

            float t = Mathf.Clamp(throttle, -1f, 1f);
            if (Mathf.Abs(t) < 0.01f)
            {
                cachedCharacter.SetMoveDir(Vector3.zero);
                cachedCharacter.SetRun(false);
                cachedCharacter.SetWalk(false);
                return;
            }

            if (t > 0f)
            {
                float turnAngle = Vector3.Angle(facing, dir);
                // Keeping the full-speed angle at least 1 degree below the turn-in-place angle
                // keeps the divisor positive. Max(..., 1) covers the remaining case.
                float fullSpeedAngle = Mathf.Min(GroundFullSpeedAngle, GroundTurnInPlaceAngle - 1f);
                float speedFactor = 1f - Mathf.Clamp01((turnAngle - fullSpeedAngle) / Mathf.Max(GroundTurnInPlaceAngle - fullSpeedAngle, 1f));

                cachedCharacter.SetMoveDir(facing * (t * speedFactor));
                cachedCharacter.SetRun(run);
                cachedCharacter.SetWalk(false);
            }
            else
            {
                cachedCharacter.SetMoveDir(facing * t);
                cachedCharacter.SetRun(false);
                cachedCharacter.SetWalk(true);
            }
        }

        /// <summary>
        /// Clears move, run and walk. In Mounted or Grounded it also fixes the look direction on
        /// the current horizontal facing, so the character stops turning toward an older look
        /// target.
        /// </summary>
        public void StopGround()
        {
            if (cachedCharacter == null) { return; }
            cachedCharacter.SetMoveDir(Vector3.zero);
            cachedCharacter.SetRun(false);
            cachedCharacter.SetWalk(false);
            if (currentState == MountState.Mounted || currentState == MountState.Grounded)
            {
                Vector3 look = transform.forward;
                look.y = 0f;
                if (look.sqrMagnitude > 0.0001f)
                {
                    cachedCharacter.SetLookDir(look.normalized, 0f);
                }
            }
        }

        private void ReleaseGroundRideInput()
        {
            groundIn = default(GroundRideInput);
        }

        /// <summary>
        /// Clears ride and flight state on mounting. groundRideActive is left false, so the next
        /// UpdateGroundRide takes the engage branch.
        /// </summary>
        private void OnMountedGround(bool airborne)
        {
            groundRideActive = false;
            groundIn = default(GroundRideInput);
            boostActive = false;
            settleSinking = false;
            settleTimer = 0f;
            touchTimer = 0f;
            waterRefusalLogged = false;
            slopeRefusalLogged = false;
        }

        /// <summary>
        /// Calls StopGround only if ground riding was active, so a dismount from flight leaves the
        /// character's movement flags untouched.
        /// </summary>
        private void OnDismountedGround()
        {
            if (groundRideActive)
            {
                StopGround();
            }
            groundRideActive = false;
            groundIn = default(GroundRideInput);
        }

        /// <summary>
        /// Logs at most once per second using a countdown on frame time, and only while
        /// flightTelemetry is on. It is called from the per-frame UpdateGroundRide.
        /// </summary>
        private void LogGroundTelemetry()
        {
            if (!flightTelemetry) { return; }
            groundTelemetryTimer -= Time.deltaTime;
            if (groundTelemetryTimer > 0f) { return; }
            groundTelemetryTimer = 1f;

            float speed = cachedRigidbody != null ? new Vector3(cachedRigidbody.linearVelocity.x, 0f, cachedRigidbody.linearVelocity.z).magnitude : 0f;
            Debug.Log($"[DragonLord][Ground] RIDE: state={currentState} speed={speed:F1} yaw={transform.eulerAngles.y:F0} clear={GroundClearance:F2} floor={FloorName(probeKind)} onGround={(cachedCharacter != null && cachedCharacter.IsOnGround())} {DescribeMotionGates()} keys(fwd={groundIn.forward} back={groundIn.back} left={groundIn.left} right={groundIn.right} run={groundIn.run})");
        }

        /// <summary>
        /// Any state other than Flying may always dismount. While flying, clearance is floored at 0
        /// and must not exceed DismountMaxClearance. With OwnerSafeguards, deep water needs a
        /// second press. The first press stamps lastWaterWarningTime and is refused. A press within
        /// WaterConfirmSeconds after that passes. Example: with a 3 s window, a press at 10 s is
        /// refused, one at 11 s passes, and one at 14.5 s is refused again.
        /// </summary>
        public bool CanDismount()
        {
            if (currentState != MountState.Flying) { return true; }
            EnsureProbeCurrent();
            float clearance = Mathf.Max(0f, probeClearance);
            if (clearance <= DismountMaxClearance)
            {
                if (OwnerSafeguards && probeKind == GroundFloor.Water && Time.time - lastWaterWarningTime > WaterConfirmSeconds)
                {
                    lastWaterWarningTime = Time.time;
                    Debug.Log($"[DragonLord][Ground] Dismount over deep water: asked once more (clearance={clearance:F1}m)");
                    Player asked = Player.m_localPlayer;
                    if (asked != null)
                    {
                        asked.Message(MessageHud.MessageType.Center, "Deep water below. Press again to jump in");
                    }
                    return false;
                }
                return true;
            }
            // The refusal log is limited to once per 0.5 s, but the on-screen message is shown on
            // every refused press.
            if (Time.time - lastDismountRefusalTime > 0.5f)
            {
                lastDismountRefusalTime = Time.time;
                Debug.Log($"[DragonLord][Ground] Dismount refused: clearance={clearance:F1}m (max {DismountMaxClearance:F1}m) floor={FloorName(probeKind)}");
            }
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                local.Message(MessageHud.MessageType.Center, "Too high to dismount!", 0, null);
            }
            return false;
        }

        /// <summary>
        /// Moves a just-detached rider onto nearby standing ground. Each entry of DismountBearings
        /// is tried around the mount's facing in turn, and the first acceptable spot wins. If none
        /// qualifies, or anything throws, the player stays where the detach left them.
        /// </summary>
        public void PlaceRiderOnGround(Player player)
        {
            if (player == null || player.IsDead() || player.IsAttached()) { return; }
            // 625 is 25 squared, so riders more than 25 m from the mount are left alone.
            if ((player.transform.position - transform.position).sqrMagnitude > 625f) { return; }

            try
            {
                // A mask of 0 means it has not been built yet, so the layer lookup happens once.
                if (dismountMask == 0)
                {
                    dismountMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "vehicle");
                }

                Transform trf = transform;
                Vector3 center = trf.position;
                Vector3 facing = trf.forward;
                facing.y = 0f;
                if (facing.sqrMagnitude < 0.0001f) { facing = Vector3.forward; }
                facing.Normalize();

                Transform visual = trf.Find("Visual");
                // The side distance scales with the Visual child's scale, clamped to 0.3..5, so
                // larger mounts set riders farther out.
                float visualScale = visual != null ? Mathf.Clamp(visual.lossyScale.x, 0.3f, 5f) : 1f;
                float sideDistance = DismountSideDistance * visualScale;

                EnsureProbeCurrent();
                // saddleRoom is how far below the mount's root ground may be. Example: a clearance
                // of 2 gives 6, so ground between 6 m below and 3 m above the root is accepted.
                float saddleRoom = Mathf.Min(Mathf.Max(0f, probeClearance), DismountMaxClearance) + 4f;
                float top = Mathf.Max(player.transform.position.y, center.y) + 3f;
                // The cast starts 3 m above the higher of player and mount, and runs to 2 m below
                // the lowest accepted ground.
                float castLength = top - center.y + saddleRoom + 2f;

                for (int i = 0; i < DismountBearings.Length; i++)
                {
                    Vector3 offset = Quaternion.Euler(0f, DismountBearings[i], 0f) * facing * sideDistance;
                    Vector3 origin = center + offset;
                    Vector3 castFrom = new Vector3(origin.x, top, origin.z);

                    // Hits beyond the length of the shared DismountHits buffer are dropped.
                    int hitCount = Physics.RaycastNonAlloc(castFrom, Vector3.down, DismountHits, castLength, dismountMask, QueryTriggerInteraction.Ignore);
                    int best = -1;
                    float bestDist = float.MaxValue;
                    for (int h = 0; h < hitCount; h++)
                    {
                        Collider hc = DismountHits[h].collider;
                        // Colliders belonging to the mount itself are skipped, so its own body
                        // never counts as ground. Of the rest, the nearest hit is kept.
                        if (hc == null || hc.transform.IsChildOf(trf)) { continue; }
                        if (DismountHits[h].distance >= bestDist) { continue; }
                        bestDist = DismountHits[h].distance;
                        best = h;
                    }
                    if (best < 0) { continue; }

                    Vector3 ground = DismountHits[best].point;
                    // A normal with a y below 0.5 means a slope steeper than 60 degrees.
                    if (DismountHits[best].normal.y < 0.5f) { continue; }
                    if (ground.y > center.y + 3f || ground.y < center.y - saddleRoom) { continue; }
                    if (UnsafeDismountSpot(DismountHits[best].collider, ground)) { continue; }
                    // The capsule covers 0.65 to 1.4 m above the spot with a 0.45 m radius. Any
                    // solid inside it means there is no room to stand.
                    if (Physics.CheckCapsule(ground + Vector3.up * 0.65f, ground + Vector3.up * 1.4f, 0.45f, dismountMask, QueryTriggerInteraction.Ignore)) { continue; }

                    Vector3 place = ground + Vector3.up * 0.05f;
                    float lowering = player.transform.position.y - place.y;

                    Rigidbody body = player.GetComponent<Rigidbody>();
                    // Both the transform and the rigidbody are moved, and the velocity is zeroed,
                    // so physics does not pull the player back or carry on a fall.
                    player.transform.position = place;
                    if (body != null)
                    {
                        body.position = place;
                        body.linearVelocity = Vector3.zero;
                    }
                    if (maxAirAltitudeField == null)
                    {
                        maxAirAltitudeField = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.Instance | BindingFlags.NonPublic);
                    }
                    if (maxAirAltitudeField != null)
                    {
                        // The recorded peak air altitude is set to the placed height, so the
                        // lowering from the saddle is not kept as height the player came down
                        // from.
                        maxAirAltitudeField.SetValue(player, place.y);
                    }

                    Debug.Log($"[DragonLord][Ground] Rider set down beside the dragon: bearing {DismountBearings[i]:F0}deg, {sideDistance:F1}m from the root, {lowering:F1}m below the saddle's detach point");
                    return;
                }

                Debug.Log("[DragonLord][Ground] Rider left at the saddle's detach point: no standing room found around the dragon");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DragonLord][Ground] Setting the rider down failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A spot is unsafe if it lies more than DismountMaxWade below the water level, or if the
        /// floor's heightmap reports lava above DismountLavaMask there.
        /// </summary>
        private static bool UnsafeDismountSpot(Collider floor, Vector3 ground)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null && ground.y < zone.m_waterLevel - DismountMaxWade)
            {
                return true;
            }
            Heightmap heightmap = floor != null ? floor.GetComponent<Heightmap>() : null;
            return heightmap != null && heightmap.GetLava(ground) > DismountLavaMask;
        }

        public string DescribeGround()
        {
            EnsureProbeCurrent();
            // Clearance is floored at 0 for display only.
            return $"State {currentState}  |  clearance {Mathf.Max(0f, probeClearance):F2} m over {FloorName(probeKind)}  |  controller {(GroundControllerOn ? "on" : "off")}";
        }

        public bool IsRolling
        {
            get { return rollDir != 0; }
        }

        /// <summary>
        /// True only for the local player riding while a roll or tail trick is running.
        /// </summary>
        public static bool RollLevelsCamera(Player player)
        {
            DragonLordMount m = Instance;
            return m != null
                && (m.rollDir != 0 || m.tailDir != 0)
                && player != null
                && player == Player.m_localPlayer
                && m.HasRider;
        }

        /// <summary>
        /// Gives the local rider's camera an up vector while flying. It follows yaw and bank but
        /// not pitch. During a roll it stays world up, yet still returns true.
        /// </summary>
        public static bool RiderCameraUp(Player player, out Vector3 up)
        {
            up = Vector3.up;
            DragonLordMount m = Instance;
            if (m == null || player == null || player != Player.m_localPlayer) { return false; }
            if (m.currentState != MountState.Flying || !m.HasRider) { return false; }
            if (m.rollDir == 0)
            {
                up = Quaternion.Euler(0f, m.currentYaw, m.currentBank) * Vector3.up;
            }
            return true;
        }

        /// <summary>
        /// Public entry point that passes asked as false and discards the refusal text.
        /// </summary>
        public bool RequestBarrelRoll(int direction, string why)
        {
            string refusal;
            return RequestBarrelRoll(direction, why, false, out refusal);
        }

        /// <summary>
        /// An exception from TryStartRoll is logged and reported as false. rollDir is cleared so a
        /// half-started roll does not stay active.
        /// </summary>
        private bool RequestBarrelRoll(int direction, string why, bool asked, out string refusal)
        {
            refusal = null;
            try
            {
                return TryStartRoll(direction, why, asked, out refusal);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DragonLord][Roll] could not start a roll: " + ex.Message);
                rollDir = 0;
                return false;
            }
        }

        /// <summary>
        /// Fires a barrel roll after a sharp turn has been held. A sharp turn needs thrust, a
        /// wanted turn of at least RollTurnAngle (clamped to 60..175) and at least RollMinSpeed. It
        /// must hold without a break for SharpTurnHold, and any break restarts the count. The roll
        /// goes toward the turn's side. The timer restarts after each request, whether or not the
        /// roll starts.
        /// </summary>
        private void UpdateAutoRoll(float wantedTurnDeg, bool thrusting, float realFlatSpeed, float dt)
        {
            if (!BarrelRolls || rollDir != 0) { sharpTurnTime = 0f; return; }
            bool sharp = thrusting
                && Mathf.Abs(wantedTurnDeg) >= Mathf.Clamp(RollTurnAngle, 60f, 175f)
                && realFlatSpeed >= RollMinSpeed;
            if (!sharp) { sharpTurnTime = 0f; return; }
            sharpTurnTime += dt;
            if (sharpTurnTime < SharpTurnHold) { return; }
            sharpTurnTime = 0f;
            RequestBarrelRoll(wantedTurnDeg > 0f ? 1 : -1,
                "a " + Mathf.Abs(wantedTurnDeg).ToString("F0") + " degree turn at " + realFlatSpeed.ToString("F0") + " m/s");
        }
    }
}
