/*
 * Runs the rideable dragon's per-frame lifecycle and its switches between ground, mounted, flying
 * and rider-less flight. Awake caches components and snapshots the rigidbody's resting values.
 * Update watches the saddle to fire OnMounted or OnDismounted, then hands the frame to the update
 * for currentState. LateUpdate runs after animation and layers flight rotation, animator floats,
 * jaw, neck aim, rider weapons and saddle sync on top of the pose. TakeOff switches the rigidbody
 * to a flight profile; CompleteLanding and a ground dismount put the snapshot back through
 * RestoreRigidbody. currentState, pilot and the reins flags are shared by all of these, and
 * Instance points at the live dragon.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        // Spawn a crater TerrainOp using the prefab's craterMesh settings.
        // Equivalent to Valheim's Projectile.SpawnCraterOp but reusable from outside.
        private static void SpawnCraterOp(TerrainOp template, Vector3 at)
        {
            // The object starts inactive so the TerrainOp can be given the template's settings
            // before it wakes. It gets an empty EffectList and no spawn-on-placed object, so only
            // the terrain change carries over from the template.
            var go = new GameObject(template.gameObject.name);
            go.SetActive(false);
            go.transform.position = at;

            var newOp = go.AddComponent<TerrainOp>();
            newOp.m_settings = template.m_settings;
            newOp.m_onPlacedEffect = new EffectList();
            newOp.m_spawnOnPlaced = null;

            // Setting active runs Awake which performs the actual terrain delta.
            go.SetActive(true);
            // Unity defers Destroy to the end of the frame, and activation above has already run
            // the op's Awake, so the carrier object is only a temporary holder.
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Called once at spawn. Every later step relies on the cached components and on the
        /// resting rigidbody values saved here.
        /// </summary>
        private void Awake()
        {
            // The dragon that woke most recently becomes Instance. OnDestroy clears it only while
            // it still points here.
            Instance = this;
            // Caching the components onto fields once so the Update loop doesn't need to call
            // GetComponentInChildren / GetComponent every frame.
            cachedSadle = GetComponentInChildren<Sadle>();
            cachedMonsterAI = GetComponent<MonsterAI>();
            cachedCharacter = GetComponent<Character>();
            cachedRigidbody = GetComponent<Rigidbody>();

            // Snapshot the Rigidbody's resting state once, at spawn; RestoreRigidbody puts it back
            // after every flight.
            if (cachedRigidbody != null)
            {
                // These are the values RestoreRigidbody writes back. isKinematic is not saved
                // here; TakeOff saves it each time the dragon lifts off.
                origDrag = cachedRigidbody.linearDamping;
                origAngularDrag = cachedRigidbody.angularDamping;
                origUseGravity = cachedRigidbody.useGravity;
                origInterp = cachedRigidbody.interpolation;
                origCollisionMode = cachedRigidbody.collisionDetectionMode;
            }
            CacheGroundComponents();
            ClearMonsterAISleep();
        }

        /// <summary>
        /// Undoes whatever would outlive the component: the camera distance, objects not parented
        /// to the dragon, air streams, ground stomp and the static Instance.
        /// </summary>
        private void OnDestroy()
        {
            // Restore camera if destroyed while mounted.
            if (cameraWasModified && GameCamera.instance != null && savedCameraDistance > 0f)
            {
                // The savedCameraDistance > 0 check keeps a distance that was never saved from
                // being written to the camera.
                GameCamera.instance.m_maxDistance = savedCameraDistance;
                cameraWasModified = false;
            }
            // Drop bone references so a destroyed dragon doesn't keep stale Transforms alive.
            neckBone = null;
            neck2Bone = null;
            neck3Bone = null;
            headBone = null;
            jawBone = null;
            // Dispose the breath SFX node, which is not parented to the dragon.
            if (breathSfxInstance != null)
            {
                UnityEngine.Object.Destroy(breathSfxInstance);
                breathSfxInstance = null;
            }
            if (mouthFlameGO != null)
            {
                UnityEngine.Object.Destroy(mouthFlameGO);
            }
            // Cleared even when the object was already gone, so no later code holds a destroyed
            // reference.
            mouthFlameGO = null;
            mouthPS = null;
            DestroyStreams();
            // Leaves footsteps and stomp audio in their normal, enabled state. If stomp was never
            // configured, this call returns at once.
            SetGroundStompActive(false);
            // A flight cut short without a landing still leaves the rider a grace window.
            if (Instance == this && (currentState == MountState.Flying ||
                (currentState == MountState.Landing && landingKeepsRider)))
            {
                // Mathf.Max keeps a longer window that is already running, such as one
                // OnDismounted set from DismountGrace. Otherwise the window runs LostMountGrace
                // seconds from now.
                RiderGraceUntil = Mathf.Max(RiderGraceUntil, Time.time + LostMountGrace);
            }
            // Self-null the static back-ref ONLY when it's still THIS instance, so a replacement
            // dragon is not erased by the old one's late OnDestroy.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Stores the stomp components given by the caller; SetGroundStompActive does nothing until
        /// this has run. origMute and origVol are indexed like stompAudio and hold each source's
        /// values to restore when stomp is switched back on.
        /// </summary>
        public void ConfigureGroundStomp(
            FootStep[] footSteps,
            CharacterAnimEvent[] animEvents,
            AudioSource[] stompAudio,
            bool[] origMute,
            float[] origVol)
        {
            cachedFootSteps = footSteps;
            cachedAnimEvents = animEvents;
            cachedStompAudio = stompAudio;
            cachedStompOrigMute = origMute;
            cachedStompOrigVol = origVol;
            groundStompConfigured = true;
            Debug.Log($"[DragonLord] Ground stomp configured: {footSteps?.Length ?? 0} FootStep, {animEvents?.Length ?? 0} AnimEvent, {stompAudio?.Length ?? 0} AudioSource");
        }

        public void SetGroundStompActive(bool active)
        {
            // Returns early when stomp is unconfigured or already in the requested state, so
            // repeated calls never reapply anything.
            if (!groundStompConfigured || groundStompActive == active) return;
            groundStompActive = active;

            if (cachedFootSteps != null)
            {
                for (int i = 0; i < cachedFootSteps.Length; i++)
                {
                    if (cachedFootSteps[i] != null)
                    {
                        // Null entries are skipped, and that includes components Unity has since
                        // destroyed, because they compare equal to null.
                        cachedFootSteps[i].enabled = active;
                    }
                }
            }

            if (cachedAnimEvents != null)
            {
                for (int i = 0; i < cachedAnimEvents.Length; i++)
                {
                    if (cachedAnimEvents[i] != null)
                    {
                        cachedAnimEvents[i].enabled = active;
                    }
                }
            }

            // Audio is touched only when all three arrays exist. origMute and origVol must be at
            // least as long as stompAudio, because they are read at the same index.
            if (cachedStompAudio != null && cachedStompOrigMute != null && cachedStompOrigVol != null)
            {
                for (int i = 0; i < cachedStompAudio.Length; i++)
                {
                    if (cachedStompAudio[i] == null) continue;
                    if (active)
                    {
                        // Switching on restores the saved values; switching off mutes the source
                        // and zeroes it. A source saved unmuted at 0.8 goes to muted at 0, then
                        // back to unmuted at 0.8.
                        cachedStompAudio[i].mute = cachedStompOrigMute[i];
                        cachedStompAudio[i].volume = cachedStompOrigVol[i];
                    }
                    else
                    {
                        cachedStompAudio[i].mute = true;
                        cachedStompAudio[i].volume = 0f;
                    }
                }
            }
        }

        private void Update()
        {
            // The weight update comes before the Summoning return, so it runs in every state.
            UpdateWeight();

            // The summoning sequence owns the body while it runs.
            if (currentState == MountState.Summoning) return;

            UpdateTailSelf();

            // Detect native mount/dismount via Sadle
            bool isNativelyMounted = IsNativelyMounted();
            bool isRiderState = IsRiderState(currentState);
            // A valid saddle user outside a rider state triggers OnMounted, and a rider state with
            // no user triggers OnDismounted. Both change currentState before the switch below
            // reads it.
            if (isNativelyMounted && !isRiderState)
            {
                OnMounted();
            }
            else if (!isNativelyMounted && isRiderState)
            {
                OnDismounted();
            }

            // Runs in every non-summoning state, ahead of the per-state update.
            UpdateDive();

            switch (currentState)
            {
                case MountState.Grounded:
                    // While the brain drives a grounded dragon, only the aim blend eases here.
                    // Otherwise the ground motion parameters are reset each frame before the plain
                    // ground update.
                    if (BrainActive)
                    {
                        UpdateAimBlend(aiAimActive);
                    }
                    else
                    {
                        RestoreGroundMotionParams();
                        UpdateGrounded();
                    }
                    break;
                case MountState.Following:
                    UpdateFollow();
                    break;
                case MountState.Staying:
                    UpdateStay();
                    break;
                case MountState.Mounted:
                    UpdateMountedGround();
                    break;
                case MountState.Flying:
                    UpdateMountedFlying();
                    break;
                case MountState.FreeFlight:
                    UpdateFreeFlight();
                    break;
                // Landing gets no per-frame update in this switch.
                case MountState.Landing:
                    break;
            }
        }

        private void LateUpdate()
        {
            // Only Mounted and Flying count as mounted for the jaw, the weapons and the saddle
            // sync below.
            bool isMounted = currentState == MountState.Mounted || currentState == MountState.Flying;

            if (currentState == MountState.Flying || currentState == MountState.FreeFlight)
            {
                // Applied here, after animation has posed the body, so the animator's root
                // rotation doesn't override the steering. The current rotation is passed to
                // SafeRot as its second argument.
                if (hasFlightTargetRot)
                {
                    transform.rotation = SafeRot(flightTargetRot, transform.rotation);
                }
                UpdateFlightAnimator(flying: true, flightVel, flightDesiredDir);
            }

            // If any posing step throws, the roll, tail sweep and dive tuck are cut and the flight
            // visual is released, so the next frame starts from a neutral pose. The log is
            // throttled to once per 10 seconds of unscaled time.
            try
            {
                PoseFlightVisual();
                PoseDiveWings();
                UpdateAirStreams();
            }
            catch (Exception e)
            {
                if (Time.unscaledTime - lastSmoothErrorTime > 10f)
                {
                    lastSmoothErrorTime = Time.unscaledTime;
                    Debug.LogError("[DragonLord][Roll] LateUpdate step failed (further errors are throttled): " + e);
                }
                EndRoll("an error");
                EndTailSweep("an error");
                diveTuck = 0f;
                ReleaseFlightVisual();
            }

            // predictedJaw serves the path where DragonBreath is disabled. It opens the mouth from
            // isBreathing or a held left button while the rider keeps the flame and no GUI window
            // is open.
            bool fireHeld = breath != null && breath.IsFiring;
            bool predictedJaw = isMounted && (!reinsTaken || reinsPilotOnly)
                                && !DragonBreath.Enabled
                                && (isBreathing || Input.GetMouseButton(0))
                                && !DragonLordPlugin.IsGuiOpen();
            // Multiplied onto this frame's animated local rotation, so jawOpenAngle degrees around
            // X are added on top of the pose rather than replacing it.
            if ((forceJawOpen || fireHeld || predictedJaw) && jawBone != null)
                jawBone.localRotation *= Quaternion.Euler(jawOpenAngle, 0f, 0f);
            // Skipped once the blend falls below 0.001, so a faded-out aim no longer bends the
            // bones.
            if (aimBlendWeight > 0.001f && neckBone != null && headBone != null)
                ApplyNeckAim(aimBlendWeight);
            if (isMounted)
            {
                HandleRiderWeapons();
            }
            if (breath != null)
            {
                breath.LateTick();
            }

            // Guarded so a throw here can't leave the camera distance modified.
            try
            {
                // riderError is -1 when no rider is aboard. A full frame sync is requested while
                // rolling or tail-sweeping, or when RiderFrameSync is set. This catch shares
                // lastSmoothErrorTime with the pose catch above, so together they log at most once
                // per 10 seconds.
                float riderError = isMounted
                    ? SyncRiderToSaddle(RiderFrameSync || rollDir != 0 || tailDir != 0, true)
                    : -1f;
                UpdateCameraEase();
                UpdateSmoothMeasurements(riderError);
            }
            catch (Exception e)
            {
                if (Time.unscaledTime - lastSmoothErrorTime > 10f)
                {
                    lastSmoothErrorTime = Time.unscaledTime;
                    Debug.LogError("[DragonLord][Smooth] LateUpdate step failed (further errors are throttled): " + e);
                }
            }
        }

        /// <summary>
        /// Rider input for breath, strikes and roars. It is blocked only when the reins are taken
        /// fully; pilot-only reins leave the flame with the rider.
        /// </summary>
        private void HandleRiderWeapons()
        {
            if (reinsTaken && !reinsPilotOnly) return;

            HandleRiderMoves();

            // Checked again after HandleRiderMoves, so reins taken fully during that call cut off
            // weapon input in the same frame.
            if (reinsTaken && !reinsPilotOnly) return;

            // With DragonBreath enabled, a held button gives a continuous flame through SetFiring.
            // Otherwise the older TryFireBreath and TryFireBreathSpell paths run.
            if (DragonBreath.Enabled && breath != null)
            {
                // No input while the config window is open.
                bool guiOpen = DragonLordPlugin.IsGuiOpen();
                bool wantsBlow = !guiOpen && Input.GetMouseButton(0);

                if (melee != null && DragonMelee.Enabled)
                {
                    // Shift + tap strikes, Shift + hold breathes.
                    if (!guiOpen && Input.GetMouseButtonDown(0) && Input.GetKey(KeyCode.LeftShift))
                    {
                        shiftClick = true;
                        shiftClickTime = Time.time;
                    }
                    // If ShiftClickWindow were 0.3 s, a Shift press at t=10 released at 10.2
                    // strikes and never breathes. If the button is still held at 10.35, shiftClick
                    // clears and breath starts that frame.
                    if (shiftClick)
                    {
                        bool withinWindow = (Time.time - shiftClickTime) <= ShiftClickWindow;
                        if (!wantsBlow)
                        {
                            shiftClick = false;
                            if (withinWindow && !guiOpen)
                            {
                                melee.Strike();
                            }
                        }
                        else if (withinWindow)
                        {
                            wantsBlow = false;       // still within the tap window: not a breath yet
                        }
                        else
                        {
                            shiftClick = false;      // window passed while still held: breath now
                        }
                    }
                }

                // Called on each pass through this branch with the current wish, so releasing the
                // button, or opening the GUI, passes false and stops the flame.
                breath.SetFiring(wantsBlow, GetAimDirection());
                // Roar keeps its own cooldown, so holding or spamming right-click roars at most
                // once per 3.2 seconds.
                if (!guiOpen && Input.GetMouseButtonDown(1))
                {
                    Roar();
                }
            }
            else
            {
                TryFireBreath();
                TryFireBreathSpell();
            }
        }

        /// <summary>
        /// Looked up again while missing, so a saddle that appears after Awake is still found.
        /// </summary>
        private bool IsNativelyMounted()
        {
            if (cachedSadle == null)
            {
                cachedSadle = GetComponentInChildren<Sadle>();
            }
            if (cachedSadle == null) return false;
            return cachedSadle.HaveValidUser();
        }

        private void OnMounted()
        {
            EndDive("somebody took the saddle");
            // Mounted on a dragon already in the air goes straight back to Flying.
            bool resumeFlight = currentState == MountState.FreeFlight ||
                                currentState == MountState.Landing;
            currentState = resumeFlight ? MountState.Flying : MountState.Mounted;
            isLanding = false;
            // A fresh pilot and cleared reins put the new rider in full control, with no AI
            // steering, aim or auto-descent left over.
            pilot = new DragonPilotInput();
            aiAimActive = false;
            reinsTaken = false;
            reinsPilotOnly = false;
            riderAutoDescend = false;
            // Setting -10 makes sure the next Space tap can never pair with an old tap as a
            // double-tap.
            lastSpaceTapTime = -10f;
            OnMountedGround(resumeFlight);

            // Stop the MonsterAI following anything once a rider is aboard.
            if (cachedMonsterAI != null)
            {
                cachedMonsterAI.SetFollowTarget(null);
            }

            aimBlendWeight = 0f;
            aimBlendRef = 0f;
            CameraOnMounted();

            // Flight stats restart only when boarding in the air; a ground mount starts them in
            // TakeOff.
            if (resumeFlight)
            {
                BeginFlightStats();
            }
            if (brain != null)
            {
                brain.OnRiderMounted();
            }
            Debug.Log(resumeFlight
                ? "[DragonLord] Mounted in the air -> Flying"
                : "[DragonLord] Mounted — ground riding (Space to fly)");
        }

        public bool TakeOff()
        {
            // Take-off works only from Mounted, which leads to Flying, or Grounded, which leads to
            // FreeFlight. Any other state returns false and changes nothing.
            if (currentState != MountState.Mounted && currentState != MountState.Grounded) return false;
            bool hadRider = currentState == MountState.Mounted;

            currentState = hadRider ? MountState.Flying : MountState.FreeFlight;
            pilot = new DragonPilotInput();
            riderAutoDescend = false;
            lastSpaceTapTime = -10f;

            if (cachedRigidbody != null)
            {
                // isKinematic is saved on each take-off rather than at spawn, and RestoreRigidbody
                // writes this value back.
                preFlightIsKinematic = cachedRigidbody.isKinematic;
                cachedRigidbody.isKinematic = false;
                cachedRigidbody.useGravity = false;
                // Flight profile; RestoreRigidbody puts the resting values back on landing.
                cachedRigidbody.linearDamping = 0.2f;
                cachedRigidbody.angularDamping = 0f;
                cachedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                cachedRigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                cachedRigidbody.linearVelocity = Vector3.zero;
                cachedRigidbody.angularVelocity = Vector3.zero;
            }

            if (cachedCharacter != null)
            {
                // Flags the Character as flying for the rest of the flight; CompleteLanding clears
                // it.
                cachedCharacter.m_flying = true;
            }

            flightVel = Vector3.zero;
            velocitySmoothRef = Vector3.zero;
            sprintRamp = 0f;
            // Yaw starts from the current heading with pitch and bank at zero. Every SmoothDamp
            // velocity is reset so no easing carries over from an earlier flight.
            currentYaw = transform.eulerAngles.y;
            currentPitch = 0f;
            currentBank = 0f;
            pitchSmoothRef = 0f;
            bankSmoothRef = 0f;
            shownPitch = 0f;
            shownPitchRef = 0f;
            yawRateEased = 0f;
            yawRateEaseRef = 0f;
            ResetAttitudeSteps();

            // Initialize rotation and steering target to current facing
            hasFlightTargetRot = false;
            flightTargetRot = transform.rotation;

            // Flight animator floats start neutral.
            animForwardSpeed = 0f;
            animSideSpeed = 0f;
            animTurnSpeed = 0f;
            animForwardRef = 0f;
            animSideRef = 0f;
            animTurnRef = 0f;
            // Seeds the last flat heading with the current facing.
            lastFlatVelDir = transform.forward;

            if (animator != null)
            {
                // SetAnimatorSafe sets the flying flag before the take-off pose starts.
                DragonLordSpawner.SetAnimatorSafe(animator, "flying", true);
                StartTakeoffPose();
            }

            OnTakeOffGround();
            BeginFlightStats();
            BeginPoseSeries("take-off");
            return true;
        }

        public void CompleteLanding()
        {
            // Ignored unless the dragon is Flying or in FreeFlight. Flying returns to Mounted and
            // FreeFlight returns to Grounded.
            if (currentState != MountState.Flying && currentState != MountState.FreeFlight) return;
            bool resumeMounted = currentState == MountState.Flying;

            // Horizontal landing speed, captured before flightVel is cleared below.
            float landFlatSpeed = Mathf.Sqrt(flightVel.x * flightVel.x + flightVel.z * flightVel.z) * FlightSpeedGain;

            if (cachedCharacter != null)
            {
                cachedCharacter.m_flying = false;
            }
            flightVel = Vector3.zero;
            velocitySmoothRef = Vector3.zero;
            pilot = new DragonPilotInput();
            riderAutoDescend = false;

            // The animator floats are eased toward a non-flying, zero-velocity state before the
            // landing pose starts.
            UpdateFlightAnimator(flying: false, Vector3.zero, transform.forward);
            landBlendUsed = StartLandingPose();
            EndFlightStats("landed");
            BeginPoseSeries("touchdown");

            // Velocities are zeroed and the resting rigidbody values restored before the facing is
            // settled below.
            RestoreRigidbody();

            // Settle body facing and controller look direction.
            Vector3 groundFwd = transform.forward;
            // Flattening the forward vector drops pitch and roll. When the dragon faces nearly
            // straight up or down (flat length under about 0.03), rotation and the controller are
            // left unchanged.
            groundFwd.y = 0f;
            if (groundFwd.sqrMagnitude > 0.001f)
            {
                groundFwd.Normalize();
                transform.rotation = Quaternion.LookRotation(groundFwd);
                if (cachedCharacter != null)
                {
                    cachedCharacter.SetLookDir(groundFwd);
                    cachedCharacter.SetMoveDir(Vector3.zero);
                    cachedCharacter.SetRun(false);
                    cachedCharacter.SetWalk(false);
                }
            }

            // The state switches only after the rigidbody and facing are settled; the ground and
            // brain hooks then see the final state.
            currentState = resumeMounted ? MountState.Mounted : MountState.Grounded;
            LogTouchdown(resumeMounted, landFlatSpeed);
            OnLandedGround(resumeMounted);
            if (!resumeMounted && brain != null)
            {
                brain.OnLanded();
            }
        }

        private void OnDismounted()
        {
            EndDive("the rider got off");
            bool resumeFlight = currentState == MountState.Flying;
            reinsTaken = false;
            reinsPilotOnly = false;
            riderAutoDescend = false;
            // Starts a fresh grace window of DismountGrace seconds, replacing any earlier value.
            RiderGraceUntil = Time.time + DismountGrace;
            PlaceRiderOnGround(Player.m_localPlayer);
            StopBreath();
            CameraOnDismounted();
            aimBlendWeight = 0f;
            aimBlendRef = 0f;
            OnDismountedGround();

            // Three outcomes follow. With the brain active, it takes over in FreeFlight or
            // Grounded. Without it, an air dismount keeps flying in FreeFlight. A ground dismount
            // resets to Grounded.
            if (BrainActive)
            {
                pilot = new DragonPilotInput();
                currentState = resumeFlight ? MountState.FreeFlight : MountState.Grounded;
                brain.OnRiderDismounted(resumeFlight);
                Debug.Log(resumeFlight
                    ? $"[DragonLord][Ground] Dismounted in the air -> FreeFlight (AI): clearance={GroundClearance:F1}m floor={FloorName(probeKind)}"
                    : "[DragonLord][Ground] Dismounted -> Grounded (AI)");
            }
            else if (resumeFlight)
            {
                // The rigidbody keeps its flight profile here; only a later landing restores the
                // resting values.
                pilot = new DragonPilotInput();
                currentState = MountState.FreeFlight;
                Debug.Log($"[DragonLord][Ground] Dismounted in the air -> FreeFlight (no AI, descending to land): clearance={GroundClearance:F1}m floor={FloorName(probeKind)}");
            }
            else
            {
                // Only this ground branch restores the rigidbody straight away, since no landing
                // will follow.
                RestoreGroundMotionParams();
                flightVel = Vector3.zero;
                velocitySmoothRef = Vector3.zero;
                isLanding = false;
                RestoreRigidbody();
                currentState = MountState.Grounded;
                Debug.Log("[DragonLord][Ground] Dismounted -> Grounded");
            }
        }

        private void RestoreRigidbody()
        {
            // Velocities are zeroed first. The resting values come from Awake, and isKinematic
            // comes from the most recent TakeOff.
            if (cachedRigidbody == null) return;
            cachedRigidbody.linearVelocity = Vector3.zero;
            cachedRigidbody.angularVelocity = Vector3.zero;
            cachedRigidbody.useGravity = origUseGravity;
            cachedRigidbody.linearDamping = origDrag;
            cachedRigidbody.angularDamping = origAngularDrag;
            cachedRigidbody.interpolation = origInterp;
            cachedRigidbody.collisionDetectionMode = origCollisionMode;
            cachedRigidbody.isKinematic = preFlightIsKinematic;
        }

        private void UpdateFlightAnimator(bool flying, Vector3 worldVelocity, Vector3 desiredWorldDir)
        {
            if (animator == null) return;

            // Velocity is read in a yaw-only body frame, so the dragon's pitch and roll don't leak
            // into the blend floats.
            Quaternion bodyRot = Quaternion.Euler(0f, currentYaw, 0f);
            Vector3 localVel = Quaternion.Inverse(bodyRot) * worldVelocity;
            float denom = Mathf.Max(thrustSpeed, 0.01f);

            float forwardSpeed = 0f;
            float sidewaySpeed = 0f;
            float turnSpeed = 0f;

            if (flying)
            {
                // While flying, the forward float never drops below 3, even when the dragon is
                // moving backward or hanging still.
                forwardSpeed = Mathf.Max(localVel.z, 3f);

                Vector3 bodyFlatFwd = (bodyRot * Vector3.forward);
                bodyFlatFwd.y = 0f;
                Vector3 desiredFlat = desiredWorldDir;
                desiredFlat.y = 0f;

                if (bodyFlatFwd.sqrMagnitude > 0.001f && desiredFlat.sqrMagnitude > 0.001f)
                {
                    bodyFlatFwd.Normalize();
                    desiredFlat.Normalize();
                    float turnAngle = Vector3.SignedAngle(bodyFlatFwd, desiredFlat, Vector3.up);
                    // A 30 degree gap between heading and desired direction gives 0.5; a gap of 60
                    // degrees or more saturates at ±1.
                    turnSpeed = Mathf.Clamp(turnAngle / 60f, -1f, 1f);

                    // Sideways drift saturates at 60% of thrustSpeed. With thrustSpeed 20, a local
                    // x of 6 gives 0.5, and 0.35 of turnSpeed is added on top.
                    float bankCmd = Mathf.Clamp(localVel.x / (denom * 0.6f), -1f, 1f);
                    sidewaySpeed = Mathf.Clamp(bankCmd + turnSpeed * 0.35f, -1f, 1f);
                }
            }

            // Sprint: show the faster forward blend and flatten bank while flying straight.
            if (flying && pilot.sprint && forwardSpeed > 2f)
            {
                // Flying straight at a sprint shows at least the AnimGlide forward blend, with
                // bank and turn cut to 15%.
                forwardSpeed = Mathf.Max(forwardSpeed, AnimGlide);
                sidewaySpeed *= 0.15f;
                turnSpeed *= 0.15f;
            }

            if (flying)
            {
                float glideSpeed = Mathf.Sqrt(localVel.x * localVel.x + localVel.z * localVel.z);
                float worldSpeed = worldVelocity.magnitude;
                if (worldSpeed > 2f && (pilot.thrust || glideSpeed > 2f))
                {
                    // Flight path pitch; the horizontal part is floored so a near-vertical
                    // path doesn't pin atan2 at +/-90 deg.
                    float pitchDeg = Mathf.Atan2(worldVelocity.y, Mathf.Max(glideSpeed, 0.5f)) * Mathf.Rad2Deg;
                    if (pitchDeg < 0f)
                    {
                        // fallBlend grows with the dive angle between AnimPathStart and
                        // AnimPathFull and with speed between 50% and 80% of thrustSpeed. At full
                        // blend, forward reaches at least AnimGlide and side and turn shrink to
                        // 15%.
                        float fallBlend = (Mathf.InverseLerp(AnimPathStart, AnimPathFull, -pitchDeg))
                                        * Mathf.InverseLerp(denom * 0.5f, denom * 0.8f, worldSpeed);
                        forwardSpeed = Mathf.Lerp(forwardSpeed, Mathf.Max(forwardSpeed, AnimGlide), fallBlend);
                        sidewaySpeed *= Mathf.Lerp(1f, 0.15f, fallBlend);
                        turnSpeed *= Mathf.Lerp(1f, 0.15f, fallBlend);
                    }
                    else
                    {
                        float climbBlend = Mathf.InverseLerp(AnimPathStart, AnimPathFull, pitchDeg);
                        // A climb eases the forward float toward world speed clamped to 6..12, so
                        // a slow climb still shows wingbeats and a fast one doesn't overshoot.
                        forwardSpeed = Mathf.Lerp(forwardSpeed, Mathf.Clamp(worldSpeed, 6f, 12f), climbBlend);
                    }
                }
            }

            // Each float keeps its own SmoothDamp velocity field. The forward float eases over
            // animSmoothForward; side and turn ease over animSmoothBank.
            animForwardSpeed = Mathf.SmoothDamp(animForwardSpeed, forwardSpeed, ref animForwardRef, animSmoothForward);
            animSideSpeed = Mathf.SmoothDamp(animSideSpeed, sidewaySpeed, ref animSideRef, animSmoothBank);
            animTurnSpeed = Mathf.SmoothDamp(animTurnSpeed, turnSpeed, ref animTurnRef, animSmoothBank);

            DragonLordSpawner.SetAnimatorSafe(animator, "flying", flying);
            DragonLordSpawner.SetAnimatorSafe(animator, "forward_speed", animForwardSpeed);
            DragonLordSpawner.SetAnimatorSafe(animator, "sideway_speed", animSideSpeed);
            DragonLordSpawner.SetAnimatorSafe(animator, "turn_speed", animTurnSpeed);
        }

        // Bends the neck chain and head toward the aim direction, each bone taking a share
        // of the remaining angle up to its own limit.
        private void ApplyNeckAim(float blendWeight)
        {
            Vector3 aim;
            // The breath's own neck aim wins when it has one. Otherwise the general aim is
            // normalized and clamped to the breath limits, and a near-zero aim leaves the neck
            // untouched.
            if (breath == null || !breath.TryGetNeckAim(out aim))
            {
                aim = GetAimDirection();
                if (aim.sqrMagnitude < 0.0001f) return;
                aim = DragonBreath.ClampAim(transform, aim.normalized);
            }
            // Wider configured aim limits let the chain bend further (up to 1.5x).
            float limit = Mathf.Max(DragonBreath.aimLimitAngle, DragonBreath.aimDownLimit);
            // A limit of 91 gives 1.05. A limit of 60 gives 0.69, which clamps up to 1. A limit of
            // 150 gives 1.73, which clamps down to 1.5.
            float reach = Mathf.Clamp(limit * 1.05f / 91f, 1f, 1.5f);
            // Bones run from the neck base to the head, and every step measures against
            // headBone.up. When these bones are the head's ancestors, each bend shrinks the angle
            // the next bone sees.
            BendTowardAim(neckBone, aim, 0.3f, 18f * reach, blendWeight);
            BendTowardAim(neck2Bone, aim, 0.4f, 18f * reach, blendWeight);
            BendTowardAim(neck3Bone, aim, 0.6f, 25f * reach, blendWeight);
            BendTowardAim(headBone, aim, 1f, 30f * reach, blendWeight);
        }

        private void BendTowardAim(Transform bone, Vector3 aimWorldDir, float share, float maxAngleDeg, float blendWeight)
        {
            if (bone == null || headBone == null) return;
            Vector3 headUp = headBone.up;
            // The head's up axis is the one turned toward the aim. At an angle of 40 with share
            // 0.3 and a cap of 18, the bone turns 12 degrees at full blend; the head's share of 1
            // would be capped at 30.
            float angle = Vector3.Angle(headUp, aimWorldDir);
            if (angle < 0.25f) return;
            Vector3 axis = Vector3.Cross(headUp, aimWorldDir);
            // A near-zero cross product means the up axis and the aim are parallel or opposite, so
            // no rotation axis exists.
            if (axis.sqrMagnitude < 1e-06f) return;
            float step = Mathf.Min(angle * share, maxAngleDeg) * Mathf.Clamp01(blendWeight);
            bone.rotation = Quaternion.AngleAxis(step, axis.normalized) * bone.rotation;
        }

        /// <summary>
        /// The rider aims with the camera; otherwise the AI aim is used when set, else the body's facing.
        /// </summary>
        public Vector3 GetAimDirection()
        {
            // The camera wins only when the rider aims and a GameCamera exists. AI aim is used
            // only when the rider isn't aiming.
            bool riderAims = RiderAims;
            if (riderAims && GameCamera.instance != null)
            {
                return GameCamera.instance.transform.forward;
            }
            if (!riderAims && aiAimActive && aiAimDir.sqrMagnitude > 0.0001f)
            {
                return aiAimDir.normalized;
            }
            return transform.forward;
        }

        public void SetAim(bool active, Vector3 worldDir)
        {
            // Turning aim off keeps the last direction. A near-zero direction while active also
            // keeps the previous aiAimDir.
            aiAimActive = active;
            if (active && worldDir.sqrMagnitude > 0.0001f)
            {
                aiAimDir = worldDir.normalized;
            }
        }

        private void UpdateAimBlend(bool active)
        {
            // Breathing fire holds the aim for as long as it lasts.
            if (!active && breath != null && breath.IsFiring) active = true;
            // Eases toward 1 or 0 over a 0.15 s smooth time. isAiming flips once the blend passes
            // 0.1.
            aimBlendWeight = Mathf.SmoothDamp(aimBlendWeight, active ? 1f : 0f, ref aimBlendRef,
                0.15f);
            isAiming = aimBlendWeight > 0.1f;
        }

        public void SetPilot(DragonPilotInput input)
        {
            // Ignored during any dive stage, and in Flying without taken reins, so neither the
            // dive nor the rider's own input gets overwritten.
            if (diveStage != DiveStage.None) return;
            // FreeFlight has no rider aboard; Flying takes the input only while the reins are taken.
            if (currentState == MountState.FreeFlight ||
                (currentState == MountState.Flying && reinsTaken))
            {
                pilot = input;
            }
        }

        public bool ReinsTaken => reinsTaken;
        /// <summary>
        /// Reads true only while the reins are also taken, although SetReins already keeps
        /// reinsPilotOnly false otherwise.
        /// </summary>
        public bool ReinsPilotOnly => reinsTaken && reinsPilotOnly;

        /// <summary>
        /// True while a rider is seated and has not handed the reins to the dragon
        /// (or handed over only the flying).
        /// </summary>
        public bool RiderAims => HasRider && (!reinsTaken || reinsPilotOnly);

        /// <summary>
        /// Hands the reins to the dragon or gives them back to the rider. With pilotOnly set,
        /// the dragon flies itself but the rider keeps the flame.
        /// </summary>
        public void SetReins(bool taken, bool pilotOnly = false)
        {
            // Without a rider the reins cannot be taken.
            if (taken && !HasRider) taken = false;
            // pilotOnly counts only when the reins are taken, so giving them back always clears
            // it.
            bool pilotFlag = taken && pilotOnly;
            // A repeated call with the same effective values returns before the pilot,
            // auto-descent and aim are reset.
            if (taken == reinsTaken && pilotFlag == reinsPilotOnly) return;
            reinsTaken = taken;
            reinsPilotOnly = pilotFlag;
            riderAutoDescend = false;
            pilot = new DragonPilotInput();
            aiAimActive = false;
            Debug.Log(taken
                ? (pilotFlag
                    ? $"[DragonLord] Reins taken for the flying only: the dragon flies itself, the rider keeps the flame (state {currentState})"
                    : $"[DragonLord] Reins taken: the dragon flies and fires by itself (state {currentState})")
                : $"[DragonLord] Reins given back to the rider (state {currentState})");
        }

        // --- Rider landing ---------------------------------------------------------------------

        /// <summary>
        /// Rider-initiated landing. Returns false with a refusal reason when the dragon can't land now;
        /// otherwise the companion AI lands it, or, without the AI, a plain descent starts.
        /// </summary>
        public bool RequestRiderLanding(string trigger, out string refusal)
        {
            // The refusals are checked in order: no rider, already grounded, not Flying, then
            // reins fully taken.
            refusal = null;
            if (!HasRider) { refusal = "nobody is riding"; return false; }
            if (currentState == MountState.Mounted) { refusal = "already on the ground"; return false; }
            if (currentState != MountState.Flying)
            { refusal = "can't land right now"; return false; }
            if (reinsTaken && !reinsPilotOnly) { refusal = "does not heed you"; return false; }
            // With the AI enabled and the summon finished, the brain runs the landing and supplies
            // any refusal.
            if (brain != null && DragonBrain.Enabled && summonFinished)
            {
                return brain.BeginRiderLanding(trigger, out refusal);
            }
            // No companion AI: descend until ground contact completes the landing.
            if (!riderAutoDescend)
            {
                riderAutoDescend = true;
                riderAutoDescendStart = Time.time;
                Debug.Log($"[DragonLord][Ground] Rider landing ({trigger}): plain descent (the companion AI is off)");
                TellRider(DragonShouts.DisplayName + ": landing");
            }
            return true;
        }

        /// <summary>
        /// Double-tap Space requests a rider landing; taps right after take-off are ignored.
        /// </summary>
        private void CheckLandingDoubleTap()
        {
            if (DragonLordPlugin.IsGuiOpen() || !Input.GetKeyDown(KeyCode.Space)) return;
            float now = Time.time;
            // With a 0.3 s window, taps at 5.0 and 5.25 request a landing and reset the last tap
            // to -10, so a third tap starts a new pair. Taps within 1 s of takeoffTime only record
            // their time.
            if (now - lastSpaceTapTime <= LandDoubleTapWindow && now - takeoffTime > 1f)
            {
                lastSpaceTapTime = -10f;
                string refusal;
                if (!RequestRiderLanding("double-tap Space", out refusal))
                    TellRider(DragonShouts.DisplayName + ": " + refusal);
            }
            else
            {
                lastSpaceTapTime = now;
            }
        }

        private void UpdateRiderAutoDescend()
        {
            // Flight keys pressed in the first 0.4 s are ignored, so the key press that made the
            // request can't cancel it.
            if (Time.time - riderAutoDescendStart > 0.4f && RiderFlightKeyDown())
            {
                riderAutoDescend = false;
                pilot = ReadRiderPilot();
                TellRider(DragonShouts.DisplayName + ": landing cancelled");
            }
            else if (probeKind == GroundFloor.Water)
            {
                // No landing on deep water.
                riderAutoDescend = false;
                pilot = ReadRiderPilot();
                TellRider(DragonShouts.DisplayName + ": cannot land on deep water");
            }
            else
            {
                // default leaves every other pilot field zero or false, so the dragon brakes and
                // sinks at full vertical input.
                DragonPilotInput down = default;
                down.brake = true;
                down.vertical = -1f;
                down.speedScale = 1f;
                pilot = down;
            }
        }

        public static bool RiderFlightKeyDown()
        {
            if (DragonLordPlugin.IsGuiOpen()) return false;
            // Only the frame a key goes down counts, so holding a key doesn't repeat. The check
            // returns false while the GUI window is open.
            return Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.S)
                || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftControl);
        }

        private static void TellRider(string text)
        {
            Player rider = Player.m_localPlayer;
            // The message goes to the local player, and nothing is shown when there is none.
            if (rider != null) rider.Message(MessageHud.MessageType.Center, text);
        }

        public void Roar()
        {
            // Roar and GrandRoar share lastRoarTime. After a roar at t=0, GrandRoar works again at
            // 1.5, but Roar waits until 3.2.
            if (Time.time - lastRoarTime < 3.2f) return;
            lastRoarTime = Time.time;
            PlayLandingRoar();
            // The taunt animation plays only on the ground, outside Summoning, and with a speed
            // under 1 m/s (sqrMagnitude below 1).
            if (animator != null && !IsAirborne && currentState != MountState.Summoning
                && (cachedRigidbody == null || cachedRigidbody.linearVelocity.sqrMagnitude < 1f))
            {
                DragonLordSpawner.SetAnimatorSafe(animator, "attack_taunt");
            }
        }

        /// <summary>
        /// A bigger roar: on the ground it plays the scream and the taunt animation.
        /// </summary>
        public bool GrandRoar()
        {
            if (Time.time - lastRoarTime < 1.5f) return false;
            lastRoarTime = Time.time;
            bool onGround = !IsAirborne && currentState != MountState.Summoning;
            // On the ground this names the scream sound; in the air it passes null.
            PlayLandingRoar(onGround ? "sfx_dragon_scream" : null);
            if (onGround && animator != null)
            {
                DragonLordSpawner.SetAnimatorSafe(animator, "attack_taunt");
            }
            Debug.Log($"[DragonLord] Grand roar ({(onGround ? "on the ground: wings out" : "in the air")})");
            return true;
        }
    }
}
