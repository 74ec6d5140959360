using System;
using HarmonyLib;
using UnityEngine;
using static DragonLord.DragonLordPlugin;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        /// <summary>
        /// Double tap on A or D asks for a roll to that side; a refusal that has a reason is told to the rider.
        /// </summary>
        private void CheckRollDoubleTap()
        {
            if (!BarrelRolls || !RollOnDoubleTap || DragonLordPlugin.IsGuiOpen()) return;
            bool left = UnityEngine.Input.GetKeyDown(KeyCode.A);
            bool right = UnityEngine.Input.GetKeyDown(KeyCode.D);
            // Neither key, or both keys in the same frame, is not a tap.
            if (left == right) return;
            float t = Time.time;
            float window = Mathf.Clamp(RollDoubleTapWindow, 0.15f, 0.6f);
            int dir = 0;
            if (left)
            {
                // Two taps within the window trigger a roll. The stamp is then reset to -10, so a
                // third quick tap starts a new pair and does not roll again at once.
                if (t - lastLeftTap <= window) { dir = -1; lastLeftTap = -10f; }
                else lastLeftTap = t;
                // A tap on the opposite key cancels any pending tap. A then D then A does not
                // count as a double tap.
                lastRightTap = -10f;
            }
            else
            {
                if (t - lastRightTap <= window) { dir = +1; lastRightTap = -10f; }
                else lastRightTap = t;
                lastLeftTap = -10f;
            }
            if (dir == 0) return;
            string refusal;
            // A null refusal means the roll was refused for a reason not worth telling, such as
            // carrying a body or landing, so nothing is shown.
            if (!RequestBarrelRoll(dir, "A / D pressed twice", true, out refusal) && refusal != null)
            {
                TellRider(DragonShouts.DisplayName + ": " + refusal);
                UnityEngine.Debug.Log("[DragonLord][Roll] roll asked for by the rider refused: " + refusal);
            }
        }

        /// <summary>
        /// Starts a barrel roll immediately, if it makes sense. Travel stays straight: the roll only adds a
        /// spin about the dragon's own spine.
        /// </summary>
        /// <param name="direction">+1 to the right, -1 to the left</param>
        /// <param name="why">diagnostic text</param>
        /// <param name="asked">true for a double tap: then the repeat cooldown is shortened to one second, but
        /// the cooldown after take-off and the clearance limit still apply</param>
        /// <param name="refusal">the reason why the roll was refused, for the notice to the rider; null when
        /// there is no reason to tell</param>
        /// <returns>whether the roll started</returns>
        private bool TryStartRoll(int direction, string why, bool asked, out string refusal)
        {
            refusal = null;
            // Only one body motion runs at a time. A roll is refused while another roll, a tail
            // turn or a dive is in progress. None of these refusals gives a reason, so the rider
            // is told nothing.
            if (!BarrelRolls || rollDir != 0 || direction == 0 || !IsAirborne || tailDir != 0 || diveStage != DiveStage.None) return false;
            float now = Time.time;
            // For example, a double tap 0.8 s after the last roll ended is refused silently,
            // because the asked-for cooldown is 1 s. Without a double tap, RollCooldown applies
            // instead. The take-off cooldown applies in both cases.
            if (now - lastRollEnd < (asked ? AskedRollPause : RollCooldown) || now - takeoffTime < RollAfterTakeoff) return false;
            // a roll swings the whole model around: refused too close to the ground
            if (GroundClearance < RollMinClearance)
            {
                refusal = "too low to roll (" + RollMinClearance.ToString("F0") + " m of air needed)";
                return false;
            }
            // no roll while breathing fire, carrying a body, or landing / descending for the rider
            if (breath != null && breath.IsFiring) { refusal = "no roll while breathing fire"; return false; }
            if (melee != null && melee.IsCarrying) return false;
            if (riderAutoDescend || (brain != null && brain.RiderLandingActive)) return false;
            if (!EnsureRollVisual()) return false;

            // by default the roll turns about a point at body height above the feet
            rollPivot = new Vector3(0f, RollBodyHeight, 0f);
            // with a rider on the saddle the roll turns about the saddle, so the rider stays in place
            if (HasRider && cachedSadle != null && cachedSadle.m_attachPoint != null)
            {
                // Converts the saddle's world position into the parent's space at the rest pose.
                // It is brought into the Visual's local axes, scaled by its local scale and offset
                // by the rest position. The Visual's own local rotation is not applied here.
                Vector3 s = visualRestPos + Vector3.Scale(rollVisual.InverseTransformPoint(cachedSadle.m_attachPoint.position), rollVisual.localScale);
                // A NaN saddle point keeps the default pivot. The clamp keeps the pivot within 2 m
                // sideways and 1 to 10 m above the feet. z is always 0, so the pivot lies on the
                // spine line and travel stays straight.
                if (!float.IsNaN(s.x) && !float.IsNaN(s.y))
                    rollPivot = new Vector3(Mathf.Clamp(s.x, -2f, 2f), Mathf.Clamp(s.y, 1f, 10f), 0f);
            }
            rollDir = direction > 0 ? 1 : -1;
            rollStart = now;
            rollDuration = Mathf.Clamp(RollTime, 0.5f, 3f);
            UnityEngine.Debug.Log("[DragonLord][Roll] barrel roll to the " + (rollDir > 0 ? "right" : "left") + " (" + why + "): " + rollDuration.ToString("F2") + " s about a point " + rollPivot.y.ToString("F1") + " m above the feet, clearance " + GroundClearance.ToString("F0") + " m, " + (HasRider ? "rider aboard" : "no rider"));
            return true;
        }

        /// <summary>
        /// The 'Visual' child, looked for once: the whole model is posed by moving and turning it in its own
        /// axes; the parent is never touched.
        /// </summary>
        private bool EnsureRollVisual()
        {
            if (!rollVisualLooked)
            {
                // Set before the search, so a missing child is searched for and warned about once
                // only.
                rollVisualLooked = true;
                rollVisual = transform.Find("Visual");
                if (rollVisual == null) UnityEngine.Debug.LogWarning("[DragonLord][Roll] no 'Visual' child: the model cannot be posed (no roll, no smoothed attitude)");
                else visualRestPos = rollVisual.localPosition;
            }
            return rollVisual != null;
        }

        /// <summary>
        /// The roll rotation to add this frame; ends the roll when it is over or the flight has ended.
        /// </summary>
        private Quaternion RollStep()
        {
            if (rollDir == 0) return Quaternion.identity;
            // The 0.1 s floor keeps the division finite.
            float u = (Time.time - rollStart) / Mathf.Max(0.1f, rollDuration);
            if (u >= 1f || !IsAirborne) { EndRoll(u >= 1f ? "complete" : "the flight ended"); return Quaternion.identity; }
            // SmoothStep eases the spin in and out. At u = 1 the angle is a full 360 degrees, the
            // same as identity, so ending the roll causes no visible jump. A direction of +1 gives
            // a negative angle about the forward axis.
            return Quaternion.AngleAxis(-rollDir * 360f * Mathf.SmoothStep(0f, 1f, u), Vector3.forward);
        }

        private void EndRoll(string why)
        {
            // EndRoll may be called with no roll active. It still stamps lastRollEnd, so the roll
            // cooldown restarts either way.
            bool active = rollDir != 0;
            rollDir = 0;
            lastRollEnd = Time.time;
            if (active && why != "complete") UnityEngine.Debug.Log("[DragonLord][Roll] roll cut short: " + why);
        }

        /// <summary>
        /// Starts the blend from the current flight pose to the ground state with the animator running, and
        /// falls back to the game's landing trigger when the model has no usable state for this path.
        /// Returns the blend length, or 0 when the game's trigger animation is playing.
        /// </summary>
        private float StartLandingPose()
        {
            if (animator == null) return 0f;
            // A one-shot blend length, when set, overrides LandBlendTime. It is reset to -1 so it
            // applies to this landing only.
            float length = landBlendOnce > 0.05f ? landBlendOnce : LandBlendTime;
            landBlendOnce = -1f;
            if (length > 0.05f)
            {
                try
                {
                    if (animator.HasState(0, GroundStateHash))
                    {
                        animator.CrossFadeInFixedTime(GroundStateHash, length, 0);
                        // Remembered so a take-off during the blend can crossfade back instead of
                        // firing the trigger on top of it.
                        landBlendEndsAt = Time.time + length;
                        return length;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[DragonLord][Ground] Landing blend failed, using the game's landing animation: " + e.Message);
                }
            }
            // Also reached when the blend length is not above the threshold, or the model has no
            // ground state.
            DragonLordSpawner.SetAnimatorSafe(animator, "fly_land");
            return 0f;
        }

        /// <summary>
        /// Starts the take-off pose: a quick crossfade back to the take-off state when the landing blend is still
        /// running, the game's own trigger otherwise.
        /// </summary>
        private void StartTakeoffPose()
        {
            if (animator == null) return;
            if (Time.time < landBlendEndsAt)
            {
                // Cleared first, so a failed crossfade or a second take-off falls through to the
                // trigger and never crossfades twice.
                landBlendEndsAt = -100f;
                try
                {
                    if (animator.HasState(0, StateTakeoff))
                    {
                        animator.CrossFadeInFixedTime(StateTakeoff, 0.25f, 0);
                        return;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[DragonLord][Ground] Take-off during the landing blend: crossfade failed, using the trigger: " + e.Message);
                }
            }
            DragonLordSpawner.SetAnimatorSafe(animator, "fly_takeoff");
        }

        private void ResetAttitudeSteps()
        {
            attitudeSteps = 0;
        }

        /// <summary>
        /// Physics steps feed the smoothed air attitude: one step starts the hold (nothing to interpolate from
        /// yet), the second one starts the interpolation between the last two steps.
        /// </summary>
        private void NoteAttitudeStep(float pitch, float yaw, float bank)
        {
            Vector3 cur = new Vector3(pitch, yaw, bank);
            // On the first step prev equals cur, so the interpolation holds still instead of
            // swinging in from a stale value.
            attitudePrev = attitudeSteps > 0 ? attitudeNow : cur;
            attitudeNow = cur;
            attitudeStamp = Time.fixedTime;
            // The counter stops at 2. Two steps are enough to show smoothed attitude;
            // ResetAttitudeSteps starts the count over.
            if (attitudeSteps < 2) attitudeSteps++;
        }

        /// <summary>
        /// The attitude the dragon is shown at: the latest physics steps, interpolated over the fixed
        /// physics step. Yaw is interpolated along the shortest arc.
        /// </summary>
        private Quaternion ShownAttitude()
        {
            // u goes from 0 right after a physics step to 1 one fixed step later, so the shown
            // pose trails the physics by up to one step. For example, 0.01 s after a 0.02 s step
            // gives u = 0.5. The Max guards against a zero step length.
            float u = Mathf.Clamp01((Time.time - attitudeStamp) / Mathf.Max(Time.fixedDeltaTime, 0.0001f));
            // Yaw uses LerpAngle, so 350 to 10 degrees passes through 0 instead of sweeping 340
            // degrees back. Pitch and bank are lerped plainly.
            return Quaternion.Euler(
                Mathf.Lerp(attitudePrev.x, attitudeNow.x, u),
                Mathf.LerpAngle(attitudePrev.y, attitudeNow.y, u),
                Mathf.Lerp(attitudePrev.z, attitudeNow.z, u));
        }

        /// <summary>
        /// Poses the airborne body: the barrel roll or the tail air turn, and while SmoothAttitude is on also
        /// the smoothed attitude. While the tail sweep runs it owns the pose.
        /// </summary>
        private void PoseFlightVisual()
        {
            // RollStep runs before the tail-sweep check, so a roll still ends on time and stamps
            // its cooldown while the sweep owns the pose.
            Quaternion spin = RollStep();
            if (TailSweepStep()) return;
            Quaternion tailTurn;
            bool tailTurning = TailAirTurn(out tailTurn);
            bool inFlight = currentState == MountState.Flying || currentState == MountState.FreeFlight;
            bool smooth = SmoothAttitude && inFlight && attitudeSteps >= 2;
            if (!smooth && rollDir == 0 && !tailTurning)
            {
                // plain flight: put the body back once
                if (visualPosed) ReleaseFlightVisual();
                return;
            }
            if (!EnsureRollVisual()) { rollDir = 0; return; } // no visible body to pose: the roll is dropped

            // the attitude is shown relative to the parent's rotation
            Quaternion show = Quaternion.identity;
            // ShownAttitude is a world rotation. Multiplying by the inverse of the parent's
            // rotation expresses it in the parent's axes, which is what localRotation needs.
            if (smooth) show = SafeRot(Quaternion.Inverse(transform.rotation) * ShownAttitude(), Quaternion.identity);

            Vector3 pivot = visualRestPos;
            // Turning the rest position about the pivot keeps the pivot fixed while the body
            // swings around it. For example, with the pivot at (0,3,0) and the rest at (0,0,0),
            // half a roll puts the Visual at (0,6,0).
            if (rollDir != 0) pivot = rollPivot + spin * (visualRestPos - rollPivot);
            else if (tailTurning) { spin = tailTurn; pivot = tailPivot + tailTurn * (visualRestPos - tailPivot); }
            else spin = Quaternion.identity;
            rollVisual.localRotation = SafeRot(show * spin, Quaternion.identity);
            // The position is turned by the attitude too, so the pivot offset follows the shown
            // attitude rather than the parent's axes.
            rollVisual.localPosition = show * pivot;
            visualPosed = true;
        }

        /// <summary>
        /// Puts the posed body back to its rest position and the parent's axes.
        /// </summary>
        private void ReleaseFlightVisual()
        {
            visualPosed = false;
            if (rollVisual != null) { rollVisual.localPosition = visualRestPos; rollVisual.localRotation = Quaternion.identity; }
        }

        /// <summary>
        /// The rider-to-saddle distance this frame (-1 without a clean rider), optionally applying the
        /// position and, when asked, the rotation too.
        /// </summary>
        private float SyncRiderToSaddle(bool apply, bool withRotation = false)
        {
            if (cachedSadle == null) return -1f;
            Transform anchor = cachedSadle.m_attachPoint;
            Player rider = Player.m_localPlayer;
            // Only the local player attached to this very saddle counts. Any other case returns
            // -1, which the statistics skip.
            if (anchor == null || rider == null || !rider.IsAttached() || rider.GetAttachPoint() != anchor) return -1f;
            Vector3 at = anchor.position;
            if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z)) return -1f;
            float error = Vector3.Distance(rider.transform.position, at);
            if (apply)
            {
                if (syncRider != rider) { syncRider = rider; syncRiderBody = rider.GetComponent<Rigidbody>(); }
                rider.transform.position = at;
                // Moves the rigidbody as well as the transform, so the physics body does not pull
                // the rider back toward its old place.
                if (syncRiderBody != null) syncRiderBody.position = at; // keep the rigidbody in step
                if (withRotation)
                {
                    Quaternion r = anchor.rotation;
                    float len2 = r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w;
                    // Only a unit-length rotation, within 1 %, is copied onto the rider. A NaN or
                    // degenerate one leaves the facing untouched.
                    if (!float.IsNaN(len2) && Mathf.Abs(len2 - 1f) < 0.01f)
                    {
                        // the body takes the saddle's facing, the look keeps its own
                        Transform eye = rider.m_eye;
                        // The eye's world rotation is saved before the body turns and put back
                        // afterwards, so the camera look does not jump with the saddle.
                        Quaternion look = eye != null ? eye.rotation : Quaternion.identity;
                        rider.transform.rotation = r;
                        if (eye != null) eye.rotation = look;
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// GameCamera.m_distance is a private field with no public property, so it is read and written
        /// through a FieldRef that is looked up once.
        /// </summary>
        private static bool TryGetCameraDistance(GameCamera cam, out float distance)
        {
            distance = 0f;
            if (cam == null) return false;
            if (!cameraDistanceLooked)
            {
                // Set before the lookup, so a failing lookup is tried and warned about once only;
                // later calls return false.
                cameraDistanceLooked = true;
                try
                {
                    cameraDistanceRef = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
                }
                catch (Exception e)
                {
                    cameraDistanceRef = null;
                    UnityEngine.Debug.LogWarning("[DragonLord] GameCamera.m_distance not reachable (the camera distance will not be set on mounting): " + e.Message);
                }
            }
            if (cameraDistanceRef == null) return false;
            distance = cameraDistanceRef(cam);
            return true;
        }

        /// <summary>
        /// On mounting: sets the camera limit to the mount distance and, when an ease time is set, eases the
        /// live distance toward it; otherwise sets the live distance at once.
        /// </summary>
        private void CameraOnMounted()
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null) return;
            // Saved only on the first change, so a remount while still modified keeps the player's
            // real limit and not the mount distance.
            if (!cameraWasModified) savedCameraDistance = cam.m_maxDistance;
            float live;
            bool haveLive = TryGetCameraDistance(cam, out live);
            // a second mount starting in mid-ease must not record the easing distance as the player's
            if (haveLive && !cameraEasing) cameraDistanceBeforeMount = live;
            cam.m_maxDistance = mountCameraDistance;
            cameraWasModified = true;
            // A new mount cancels a pending dismount restore of m_maxDistance.
            cameraEaseRestoresMax = false;
            if (!haveLive) return; // nothing readable to ease

            if (CameraEaseTime > 0.05f)
            {
                cameraEasing = true;
                cameraEaseTarget = mountCameraDistance;
                cameraEaseVelocity = 0f;
                // Starting from the live value means the first ease frame does not mistake the
                // ease's own start for a mouse-wheel grab.
                cameraLastWritten = live;
            }
            else
            {
                cameraEasing = false;
                cameraDistanceRef(cam) = mountCameraDistance; // set at once, no ease
            }
        }

        /// <summary>
        /// Dismount: eases the distance back toward the player's own distance from before mounting rather
        /// than snapping it. The real m_maxDistance is restored when the ease ends (UpdateCameraEase); without
        /// an ease it is restored at once.
        /// </summary>
        private void CameraOnDismounted()
        {
            GameCamera cam = GameCamera.instance;
            // A saved distance of zero or less counts as nothing saved, so there is nothing to
            // restore.
            if (!cameraWasModified || cam == null || savedCameraDistance <= 0f) { cameraEasing = false; return; }
            float live;
            if (CameraEaseTime > 0.05f && TryGetCameraDistance(cam, out live))
            {
                cameraEasing = true;
                cameraEaseRestoresMax = true;
                // The target is kept between the camera's minimum and the original limit. A
                // missing pre-mount distance falls back to that limit.
                cameraEaseTarget = Mathf.Clamp(cameraDistanceBeforeMount > 0f ? cameraDistanceBeforeMount : savedCameraDistance, cam.m_minDistance, savedCameraDistance);
                cameraEaseVelocity = 0f;
                cameraLastWritten = live;
            }
            else
            {
                cameraEasing = false;
                cam.m_maxDistance = savedCameraDistance;
                cameraWasModified = false;
            }
        }

        /// <summary>
        /// Runs the camera ease while it lasts: SmoothDamp on the live m_distance, re-reading it every
        /// frame. A mouse-wheel grab (the live value moves away from what was written last frame) ends the
        /// ease with the grab's value standing; after a dismount ease the real m_maxDistance is handed back.
        /// </summary>
        private void UpdateCameraEase()
        {
            if (!cameraEasing) return;
            GameCamera cam = GameCamera.instance;
            float live;
            if (cam == null || !TryGetCameraDistance(cam, out live)) { cameraEasing = false; return; }
            // A negative last-written value disables grab detection.
            bool grabbed = cameraLastWritten >= 0f && Mathf.Abs(live - cameraLastWritten) > 0.05f;
            // Unscaled delta time keeps the ease running while game time is paused or slowed. The
            // smooth time is half the configured ease time.
            float next = Mathf.SmoothDamp(live, cameraEaseTarget, ref cameraEaseVelocity, Mathf.Max(0.05f, CameraEaseTime * 0.5f), float.PositiveInfinity, Time.unscaledDeltaTime);
            bool arrived = Mathf.Abs(next - cameraEaseTarget) < 0.05f;
            if (!grabbed)
            {
                // On arrival the exact target is written, so no small remainder is left.
                cameraDistanceRef(cam) = arrived ? cameraEaseTarget : next;
                cameraLastWritten = arrived ? cameraEaseTarget : next;
            }
            if (grabbed || arrived)
            {
                cameraEasing = false;
                if (cameraEaseRestoresMax)
                {
                    cameraEaseRestoresMax = false;
                    // The limit goes back only when a positive value was saved. The modified flag
                    // is cleared in any case, so the next mount saves again.
                    if (savedCameraDistance > 0f) cam.m_maxDistance = savedCameraDistance;
                    cameraWasModified = false;
                }
            }
        }

        private void BeginFlightStats()
        {
            flightStatsOn = DragonDiagnostics.Enabled;
            statsStart = Time.time;
            statsFrames = 0;
            statsStepMin = float.MaxValue; statsStepMax = 0f; statsStepSamples = 0;
            statsRotChanging = 0; statsRotMoved = 0;
            statsRiderErrSum = 0f; statsRiderErrMax = 0f; statsRiderSamples = 0;
            statsSeatMin = float.MaxValue; statsSeatMax = float.MinValue;
            statsHaveLast = false;
        }

        private void EndFlightStats(string how)
        {
            if (!flightStatsOn) return;
            flightStatsOn = false;
            float s = Time.time - statsStart;
            int frames = statsFrames;
            // Flights under 30 frames or under one second log nothing.
            if (frames < 30 || s < 1f) return; // no flight of any length happened
            float fps = frames / s;
            string step = statsStepSamples > 0 ? statsStepMin.ToString("F2") + ".." + statsStepMax.ToString("F2") : "n/a";
            string rider = statsRiderSamples > 0 ? "avg=" + (statsRiderErrSum / statsRiderSamples * 100f).ToString("F1") + "cm max=" + (statsRiderErrMax * 100f).ToString("F1") + "cm" + (RiderFrameSync ? " (corrected every frame)" : " (not corrected)") : "no rider";
            rider += SmoothAttitude ? " attitude=every frame" : " attitude=physics steps";
            string seat = statsSeatMin <= statsSeatMax ? statsSeatMin.ToString("F1") + ".." + statsSeatMax.ToString("F1") + "m" : "n/a";
            UnityEngine.Debug.Log("[DragonLord][Smooth] flight " + s.ToString("F0") + "s (" + how + "): fps=" + fps.ToString("F0") + " posStep=" + step + " rot=" + statsRotMoved + "/" + statsRotChanging + " riderOffSeat " + rider + " seatHeight=" + seat + " pitchRef=" + PitchReferenceSpeed.ToString("F1") + " landBlend=" + LandBlendTime.ToString("F1") + "s");
        }

        /// <summary>
        /// Begins the animator log (every 0.2 s) around a state change.
        /// </summary>
        private void BeginPoseSeries(string label)
        {
            if (!DragonDiagnostics.Enabled) { poseLabel = null; return; }
            poseLabel = label;
            poseStart = Time.time;
            poseNext = poseStart;
        }

        /// <summary>
        /// Measures what the per-frame fixes report, in normal play (diagnostics only): the frame-to-frame
        /// position step relative to where the speed says the dragon must have been (1.0 = exactly one
        /// frame of flight), how often the shown body actually turns while turning, the rider's seat error
        /// and the seat height. Also writes the pose log while a pose series runs.
        /// </summary>
        private void UpdateSmoothMeasurements(float riderError)
        {
            float now = Time.time;
            if (flightStatsOn && cachedRigidbody != null)
            {
                // the frame's real length, so the step ratio stays right during a frame hitch
                float dt = Time.deltaTime;
                Vector3 pos = transform.position;
                Quaternion rot = rollVisual != null && visualPosed && rollVisual != null ? rollVisual.rotation : transform.rotation;
                if (statsHaveLast && dt > 0.0001f)
                {
                    statsFrames++;
                    float speed = cachedRigidbody.linearVelocity.magnitude;
                    if (speed > 5f)
                    {
                        // 1.0 means the dragon moved exactly as far as its speed predicts. For
                        // example, at 20 m/s and 0.02 s the expected step is 0.4 m; a 0.8 m step
                        // gives 2.0. Below 5 m/s the ratio is not sampled.
                        float ratio = (pos - statsLastPos).magnitude / (speed * dt);
                        statsStepSamples++;
                        if (ratio < statsStepMin) statsStepMin = ratio;
                        if (ratio > statsStepMax) statsStepMax = ratio;
                    }
                    // counted only while the dragon really is turning, not below the 10 deg floor
                    if (Mathf.Abs(pitchSmoothRef) + Mathf.Abs(bankSmoothRef) > 10f)
                    {
                        statsRotChanging++;
                        // The body counts as having turned only if it rotated more than 0.01
                        // degrees since the last frame.
                        if (Quaternion.Angle(rot, statsLastRot) > 0.01f) statsRotMoved++;
                    }
                    if (riderError >= 0f)
                    {
                        statsRiderSamples++;
                        statsRiderErrSum += riderError;
                        if (riderError > statsRiderErrMax) statsRiderErrMax = riderError;
                    }
                    float seat = SeatHeight();
                    // -1000 from SeatHeight marks the height as unknown.
                    if (seat > -100f)
                    {
                        if (seat < statsSeatMin) statsSeatMin = seat;
                        if (seat > statsSeatMax) statsSeatMax = seat;
                    }
                }
                statsLastPos = pos;
                statsLastRot = rot;
                statsHaveLast = true;
            }
            if (poseLabel != null)
            {
                if (now - poseStart > PoseSeriesSeconds) poseLabel = null;
                else if (now >= poseNext)
                {
                    // Readings come 0.2 s apart, for example at +0.0, +0.2 and +0.4 s, until
                    // PoseSeriesSeconds have passed.
                    poseNext = now + PoseSeriesInterval;
                    LogPose(now - poseStart);
                }
            }
        }

        /// <summary>
        /// Vertical world distance from the dragon's origin (the feet) to the saddle's attach point.
        /// -1000 when not yet known.
        /// </summary>
        private float SeatHeight()
        {
            if (cachedSadle == null || cachedSadle.m_attachPoint == null) return -1000f;
            return cachedSadle.m_attachPoint.position.y - transform.position.y;
        }

        /// <summary>
        /// The controller's named states, for reading transition logs without depending on hashes alone.
        /// </summary>
        private static string StateName(int shortHash)
        {
            if (shortHash == StateFlying) return "Flying";
            if (shortHash == StateGround) return "Ground";
            if (shortHash == StateLand) return "Land";
            if (shortHash == StateTakeoff) return "Takeoff";
            return "other";
        }

        /// <summary>
        /// One animator reading: the current state, the transition in progress with its time, and the seat
        /// height.
        /// </summary>
        private void LogPose(float since)
        {
            if (animator == null) return;
            AnimatorStateInfo cur = animator.GetCurrentAnimatorStateInfo(0);
            bool trans = animator.IsInTransition(0);
            string nextState = "-", progress = "-";
            if (trans)
            {
                nextState = StateName(animator.GetNextAnimatorStateInfo(0).shortNameHash);
                AnimatorTransitionInfo ti = animator.GetAnimatorTransitionInfo(0);
                // normalizedTime times duration gives the seconds elapsed. For example, 0.5 of a
                // 0.4 s transition reads "0.20/0.40s".
                progress = (ti.normalizedTime * ti.duration).ToString("F2") + "/" + ti.duration.ToString("F2") + "s";
            }
            UnityEngine.Debug.Log("[DragonLord][Smooth] POSE +" + since.ToString("F1") + "s after " + poseLabel
                + ": state=" + StateName(cur.shortNameHash) + " next=" + nextState + " transition=" + progress + " seatHeight=" + SeatHeight().ToString("F2") + "m");
        }

        /// <summary>
        /// Fades the wing-tip and tail streams in with the speed between the stream start and full speeds
        /// and out again going down. Runs every frame; the streams are built only once they are needed.
        /// </summary>
        private void UpdateAirStreams()
        {
            float target = 0f;
            if (AirStreams && IsAirborne && cachedRigidbody != null)
            {
                float spd = cachedRigidbody.linearVelocity.magnitude;
                // The span is at least 1 m/s, so the division stays finite. For example, with a
                // start of 10 and full speed of 30, 20 m/s gives 0.5.
                float span = Mathf.Max(1f, StreamFullSpeed - StreamStartSpeed);
                target = Mathf.Clamp01((spd - StreamStartSpeed) / span);
                // Counts as truly fast from 80 % of the stream start speed.
                bool physical = spd >= StreamStartSpeed * 0.8f;
                if (StreamsOnlyGliding)
                {
                    // scaled by how far the wing animation has built up
                    float wings = Mathf.InverseLerp(StreamWingsFrom, StreamWingsFull, animForwardSpeed);
                    if (physical) target = Mathf.Max(target, 0.6f);
                    target *= wings;
                }
                else if (pilot.sprint && physical)
                {
                    target = Mathf.Max(target, 0.6f);
                }
            }

            // Nothing to show and nothing still fading: skip the work.
            if (target <= 0.001f && !streamsEmitting && streamStrength <= 0.001f) return;
            // The streams are not built until there is something to show.
            if (!streamsBuilt && !(target > 0.001f)) return;
            if (!streamsBuilt && !BuildStreams()) return;

            // The strength moves toward the target by 2.5 units per second.
            float fade = Time.deltaTime * 2.5f;
            streamStrength = Mathf.MoveTowards(streamStrength, target, fade);
            // Separate on and off thresholds stop the trails flickering when the target hovers
            // near one value.
            bool emit = target > (streamsEmitting ? StreamOffAt : StreamOnAt);
            // the trails get shorter and thinner as the streams fade, so the fade shows on them too
            float width = Mathf.Max(0.02f, StreamWidth) * Mathf.Lerp(0.25f, 1f, streamStrength);
            float time = Mathf.Max(0.1f, StreamSeconds) * Mathf.Lerp(0.35f, 1f, streamStrength);

            for (int i = 0; i < streamPoints.Length; i++)
            {
                StreamPoint sp = streamPoints[i];
                if (sp.bone == null || sp.trail == null) continue;
                // point 4 belongs to the tail arc while it runs
                if (i == TailStream && tailDir != 0) continue;
                Vector3 w = sp.bone.TransformPoint(sp.localTip);
                // an invalid point keeps the trail's last known place
                if (float.IsNaN(w.x) || float.IsNaN(w.y) || float.IsNaN(w.z)) continue;
                // a big jump would otherwise draw a long line
                if ((w - sp.lastPos).sqrMagnitude > 20f * 20f) sp.trail.Clear();
                sp.lastPos = w;
                sp.holder.transform.position = w;
                sp.trail.startWidth = width * sp.widthScale;
                sp.trail.time = time;
                if (sp.trail.emitting != emit)
                {
                    if (emit) sp.trail.Clear(); // no stale segment when streaming resumes
                    sp.trail.emitting = emit;
                }
            }
            streamsEmitting = emit;
        }

        /// <summary>
        /// World position of the tail tip (stream bone 4 at its local tip) when the model has that bone,
        /// otherwise a point nine metres behind the body along the heading.
        /// </summary>
        private Vector3 TailTipWorld()
        {
            if (!tailTipLooked)
            {
                tailTipLooked = true;
                Transform[] all = GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    // Index 4 of StreamBones is the tail tip, the same index the stream points
                    // use.
                    if (all[i] != null && all[i].name == StreamBones[TailStream]) { tailTipBone = all[i]; break; }
                }
            }
            if (tailTipBone != null)
            {
                Vector3 w = tailTipBone.TransformPoint(StreamTips[TailStream]);
                if (!float.IsNaN(w.x) && !float.IsNaN(w.y) && !float.IsNaN(w.z)) return w;
            }
            // Nine metres behind the origin along the heading, for a model without the bone or
            // with a NaN point.
            return transform.position - transform.forward * 9f;
        }

        /// <summary>
        /// The built stream point the tail arc rides (stream point 4), or null when the streams are off,
        /// cannot be built, or that point is incomplete. Builds the streams now when they are allowed but not
        /// built yet.
        /// </summary>
        private StreamPoint TailArcPoint()
        {
            if (!AirStreams) return null;
            if (!streamsBuilt && !BuildStreams()) return null;
            // Point 4 must exist. A failed build leaves an empty array, which ends up here.
            if (streamPoints == null || streamPoints.Length <= TailStream) return null;
            StreamPoint sp = streamPoints[TailStream];
            return sp != null && sp.bone != null && sp.trail != null && sp.holder != null ? sp : null;
        }

        /// <summary>
        /// Starts the tail arc: puts the holder on the bone at once and clears the trail, so it grows from
        /// there instead of drawing a segment from the old place.
        /// </summary>
        private void StartTailArc()
        {
            StreamPoint sp = TailArcPoint();
            if (sp == null) return;
            // lastPos is set here, so the streams' jump check does not clear the arc on the next
            // frame.
            sp.lastPos = sp.bone.TransformPoint(sp.localTip);
            sp.holder.transform.position = sp.lastPos;
            sp.trail.Clear();
            sp.trail.startWidth = TailArcWidth;
            sp.trail.time = TailArcSeconds;
            sp.trail.emitting = true;
        }

        /// <summary>
        /// Keeps the arc's holder on the tail bone's current world position (stream point 4) every
        /// frame while the trail emits; an invalid point is not written, leaving the trail where it was.
        /// </summary>
        private void MoveTailArc()
        {
            if (!streamsBuilt || streamPoints == null || streamPoints.Length <= TailStream) return;
            StreamPoint sp = streamPoints[TailStream];
            if (sp == null || sp.bone == null || sp.trail == null || sp.holder == null || !sp.trail.emitting) return;
            Vector3 w = sp.bone.TransformPoint(sp.localTip);
            if (float.IsNaN(w.x) || float.IsNaN(w.y) || float.IsNaN(w.z)) return;
            sp.lastPos = w;
            sp.holder.transform.position = w;
        }

        /// <summary>
        /// Stops the arc's emission unless the streams themselves are emitting; the trail ages out on its own.
        /// </summary>
        private void StopTailArc()
        {
            if (!streamsBuilt || streamPoints == null || streamPoints.Length <= TailStream) return;
            StreamPoint sp = streamPoints[TailStream];
            // While the streams themselves emit, point 4 keeps emitting as an ordinary stream.
            if (sp != null && sp.trail != null && !streamsEmitting) sp.trail.emitting = false;
        }

        /// <summary>
        /// Builds all the stream points at once. A failure leaves the streams off for good; points whose bone
        /// is missing are skipped.
        /// </summary>
        private bool BuildStreams()
        {
            Material preferred = FindStreamMaterial();
            // Returns without marking the streams built, so a later frame tries again.
            if (preferred == null) return false; // the material is not available yet: retried later
            try
            {
                Transform[] all = GetComponentsInChildren<Transform>(true);
                // Indexed like StreamBones, so point i always matches bone i. Point 4 is the tail.
                StreamPoint[] points = new StreamPoint[StreamBones.Length];
                int found = 0;
                for (int i = 0; i < StreamBones.Length; i++)
                {
                    StreamPoint sp = new StreamPoint();
                    sp.localTip = StreamTips[i];
                    sp.widthScale = StreamWidths[i];
                    for (int j = 0; j < all.Length; j++)
                    {
                        if (all[j] != null && all[j].name == StreamBones[i]) { sp.bone = all[j]; break; }
                    }
                    if (sp.bone != null)
                    {
                        found++;
                        sp.holder = new GameObject("DragonLordAirStream");
                        sp.lastPos = sp.bone.TransformPoint(sp.localTip);
                        sp.holder.transform.position = sp.lastPos;
                        TrailRenderer tr = sp.holder.AddComponent<TrailRenderer>();
                        tr.sharedMaterial = preferred;
                        tr.time = StreamSeconds;
                        tr.startWidth = StreamWidth * sp.widthScale;
                        tr.endWidth = 0f;
                        tr.minVertexDistance = 0.25f;
                        // Off, so the holder survives when emission stops and can emit again
                        // later.
                        tr.autodestruct = false;
                        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        tr.receiveShadows = false;
                        tr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                        tr.emitting = false;
                        // white where it leaves the bone, bluish at the end, fading out
                        Gradient g = new Gradient();
                        g.SetKeys(new GradientColorKey[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(new Color(0.8f, 0.88f, 1f), 1f),
                        }, new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(0.5f, 0f),
                            new GradientAlphaKey(0f, 1f),
                        });
                        tr.colorGradient = g;
                        sp.trail = tr;
                    }
                    points[i] = sp;
                }
                streamPoints = points;
                streamsBuilt = true;
                UnityEngine.Debug.Log("[DragonLord][Streams] air streams ready: " + found + " of " + StreamBones.Length + " points (wing tips, second spars, tail), material '" + preferred.name + "'");
                // With no bone found the streams count as built but false is returned, so they are
                // not rebuilt.
                return found > 0;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[DragonLord][Streams] could not build the air streams: " + e.Message);
                DestroyStreams();
                streamsBuilt = true; // do not retry every frame
                // An empty array keeps the per-frame loops valid with no points.
                streamPoints = new StreamPoint[0];
                return false;
            }
        }
    }
}
