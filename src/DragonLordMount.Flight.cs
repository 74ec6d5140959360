using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// MonoBehaviour for controlling the dragon's flight behavior.
    /// Handles movement, animation, rider control, and dismount.
    /// </summary>
    public partial class DragonLordMount : MonoBehaviour
    {

        private void TryFireBreath()
        {
            if (DragonLordPlugin.IsGuiOpen()) return;
            if (!Input.GetMouseButton(0)) return; 

            // The cooldown only counts down while the left button is held, because the early
            // return above skips this line. Time spent with the button released does not shorten
            // the wait before the next shot.
            fireballTimer -= Time.deltaTime;
            if (fireballTimer > 0f) return;
            // The timer is reset to the full cooldown before any spawn check below. A shot that
            // fails on a missing player, prefab or bone still uses up the cooldown.
            fireballTimer = fireballCooldown;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Staff_fireball copy so it explodes on contact
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("staff_fireball_projectile") : null;
            if (prefab == null) return;

            // Unlike the breath sounds, there is no fallback to the dragon's own transform here.
            // With no jaw and no head bone, no fireball is fired.
            Transform mouth = jawBone != null ? jawBone : headBone;
            if (mouth == null) return;
            // Spawning 2 units ahead of the mouth bone keeps the projectile out of the dragon's
            // own head.
            Vector3 spawnPos = mouth.position + mouth.forward * 2f;
            Vector3 dir = GameCamera.instance != null
                ? GameCamera.instance.transform.forward
                : (headBone != null ? headBone.forward : transform.forward);

            // An exception from spawning or setup is only logged, so one bad shot never breaks the
            // calling frame.
            try
            {
                GameObject fb = UnityEngine.Object.Instantiate(prefab, spawnPos,
                    Quaternion.LookRotation(dir));
                Projectile proj = fb.GetComponent<Projectile>();
                if (proj != null)
                {
                    // A small projectile gravity keeps a slight drop even though the rigidbody's
                    // own gravity is turned off below.
                    proj.m_gravity = 0.3f;
                    // Direct hit does fire + blunt. Splash rips wood and
                    // chips rock barehanded (no axe/pick needed).
                    proj.m_damage.m_fire = fireballDamage;
                    // Blunt damage is half the fire damage. For example, 60 fire gives 30 blunt.
                    proj.m_damage.m_blunt = fireballDamage * 0.5f;
                    proj.m_damage.m_chop = 40f;
                    proj.m_damage.m_pickaxe = 40f;
                    proj.m_aoe = fireballAOE;
                    proj.Setup(player, dir * fireballSpeed,
                        -1f, null, null, null);
                }
                Rigidbody frb = fb.GetComponent<Rigidbody>();
                // Only the rigidbody gravity is turned off. The projectile's own m_gravity set
                // above still applies.
                if (frb != null) frb.useGravity = false;
            }
            catch (Exception ex) { Debug.LogWarning("[DragonLord] Fireball failed: "
                + ex.Message); }
        }
        public void PreloadFireBreath()
        {
            Debug.Log("[DragonLord] === PRE-LOADING FIRE BREATH SOUNDS ===");
            // With no scene there is nothing to load. The sound fields keep their old values, and
            // the roar pool stays null, which the breath and landing roar code checks for.
            if (ZNetScene.instance == null) return;
            breathInSfxPrefab = ZNetScene.instance.GetPrefab("sfx_fader_firebreath_in");
            breathOutSfxPrefab = ZNetScene.instance.GetPrefab("sfx_fader_firebreath_out");
            Debug.Log($"[DragonLord] Breath sounds: in={(breathInSfxPrefab != null ? "found" : "MISSING")}, out={(breathOutSfxPrefab != null ? "found" : "MISSING")}");

            // Pre-load roar/growl sounds for random breath accents
            List<GameObject> roarList = new List<GameObject>();
            string[] roarPrefabs = new string[]
            {
                "sfx_fader_charredsummon_roar",
                "sfx_fader_taunt",
                "sfx_dragon_scream",
                "sfx_fader_firebreath_in"
            };
            // Names that don't resolve are skipped, so the pool can be shorter than this list or
            // empty.
            foreach (var prefabName in roarPrefabs)
            {
                GameObject p = ZNetScene.instance.GetPrefab(prefabName);
                if (p != null) roarList.Add(p);
            }
            breathRoarPrefabs = roarList.ToArray();
            Debug.Log($"[DragonLord] Breath roar pool: {breathRoarPrefabs.Length} sounds");
        }

        private void TryFireBreathSpell()
        {
            // Right-click IS the fire breath spell. Left-click stays free for
            // the staff_fireball (TryFireBreath), so both can be used together.
            bool breathing = isBreathing = !DragonLordPlugin.IsGuiOpen() && Input.GetMouseButton(1);

            // Rising edge: mouth-open sfx only.
            if (breathing && !wasBreathing)
            {
                // Any leftover instance is destroyed first, so a new press never leaves two breath
                // sounds playing.
                if (breathSfxInstance != null) { UnityEngine.Object.Destroy(breathSfxInstance); breathSfxInstance = null; }
                Vector3 mouth = jawBone != null ? jawBone.position :
                                headBone != null ? headBone.position : transform.position;

                if (breathInSfxPrefab != null)
                    breathSfxInstance = DragonFx.SpawnLocal(breathInSfxPrefab, mouth, Quaternion.identity, null);

                // On each new press, a random accent roar plays about 35% of the time, even while
                // grounded.
                if (breathRoarPrefabs != null && breathRoarPrefabs.Length > 0 && UnityEngine.Random.value < 0.35f)
                {
                    var randomRoar = breathRoarPrefabs[UnityEngine.Random.Range(0, breathRoarPrefabs.Length)];
                    var roarInstance = DragonFx.SpawnLocal(randomRoar, mouth, Quaternion.identity, null);
                    // Roar instances are not tracked, so each one is destroyed after 3 seconds.
                    UnityEngine.Object.Destroy(roarInstance, 3f);
                }
                // Arms the 0.3 second delay before the mouth-open sound is swapped for the
                // fire-out sound.
                breathStartTimer = 0.3f;
                breathRoarTimer = UnityEngine.Random.Range(4f, 7f);
            }

            // On release the current sound stops at once, whether it is the mouth-open or the
            // fire-out sound.
            if (!breathing && wasBreathing && breathSfxInstance != null)
            {
                UnityEngine.Object.Destroy(breathSfxInstance);
                breathSfxInstance = null;
            }
            wasBreathing = breathing;
            // The timers below only advance while the button is held. They restart on the next
            // press.
            if (!breathing) { return; }

            // 0.3s after start, play fire-out sound
            if (breathStartTimer > 0f)
            {
                breathStartTimer -= Time.deltaTime;
                // The swap happens once, on the frame the timer crosses zero. If no fire-out
                // prefab exists, the mouth-open sound keeps playing.
                if (breathStartTimer <= 0f && breathOutSfxPrefab != null)
                {
                    // The mouth-open sound is replaced, not layered, when the fire-out sound
                    // starts.
                    if (breathSfxInstance != null) UnityEngine.Object.Destroy(breathSfxInstance);
                    Vector3 mouth = jawBone != null ? jawBone.position :
                                headBone != null ? headBone.position : transform.position;
                    breathSfxInstance = DragonFx.SpawnLocal(breathOutSfxPrefab, mouth, Quaternion.identity, null);
                }
            }

            // Keep breath SFX glued to mouth/head
            if (breathSfxInstance != null)
            {
                // The position is re-set every frame, because the sound is spawned with no parent
                // and would otherwise stay where the breath began.
                breathSfxInstance.transform.position = jawBone != null ? jawBone.position :
                                headBone != null ? headBone.position : transform.position;
            }

            // Random occasional air roar while breathing.
            if (currentState != MountState.Flying) return;
            breathRoarTimer -= Time.deltaTime;
            if (breathRoarTimer <= 0f)
            {
                breathRoarTimer = UnityEngine.Random.Range(4f, 7f);
                // After every 4 to 7 seconds of held breath, there is a 25% chance of a roar.
                if (breathRoarPrefabs != null && breathRoarPrefabs.Length > 0 && UnityEngine.Random.value < 0.25f)
                {
                    var randomRoar = breathRoarPrefabs[UnityEngine.Random.Range(0, breathRoarPrefabs.Length)];
                    Vector3 pos = jawBone != null ? jawBone.position : transform.position;
                    var roarInstance = DragonFx.SpawnLocal(randomRoar, pos, Quaternion.identity, null);
                    UnityEngine.Object.Destroy(roarInstance, 3f);
                }
            }
        }

        /// <summary>
        /// Both flags are cleared, so the next press is treated as a fresh rising edge.
        /// </summary>
        private void StopBreath()
        {
            isBreathing = false;
            wasBreathing = false;
            if (breathSfxInstance != null) { UnityEngine.Object.Destroy(breathSfxInstance); breathSfxInstance = null; }
        }

        /// <summary>
        /// On the ground: clears rigidbody velocity once the settle window has
        /// passed, and walks toward the local player when far away.
        /// </summary>
        private void UpdateGrounded()
        {
            // Velocity is left alone until craterSettleUntil, so physics can finish settling after
            // an impact. A kinematic body has no velocity to clear.
            if (cachedRigidbody != null && !cachedRigidbody.isKinematic
                && Time.time >= craterSettleUntil)
            {
                cachedRigidbody.linearVelocity = Vector3.zero;
                cachedRigidbody.angularVelocity = Vector3.zero;
            }
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // Follow the player (only if very far away)
            float dist = Vector3.Distance(transform.position, p.transform.position);
            // The dragon walks only when the player is farther than 20 m. Closer than
            // that, it stays where it is.
            if (dist > 20f)
            {
                // Face toward player
                Vector3 toPlayer = p.transform.position - transform.position;
                // Flattening the direction keeps the dragon upright while it turns toward a player
                // on a slope.
                toPlayer.y = 0;
                if (toPlayer.sqrMagnitude > 0.01f)
                {
                    Quaternion targetRot = Quaternion.LookRotation(toPlayer.normalized);
                    transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, 3f * Time.deltaTime);
                }
                // Walk toward player
                Vector3 target = p.transform.position;
                target.y = transform.position.y;
                // The dragon walks at 6 units per second. Height is fixed by the ground snap
                // below, not by the move.
                transform.position = Vector3.MoveTowards(transform.position, target, 6f * Time.deltaTime);

                // Snap to ground
                float gy = 0f;
                // If the ground height lookup fails, the dragon keeps its current height for this
                // frame.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out gy))
                    transform.position = new Vector3(transform.position.x, gy + 0.5f, transform.position.z);
            }
        }

        /// <summary>
        /// Dragon flies toward the player to companion-fly.
        /// Simple direct movement, no physics.
        /// </summary>
        private void UpdateFollow()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            Vector3 target = p.transform.position + Vector3.up * hoverHeight;
            float dist = Vector3.Distance(transform.position, target);

            if (dist > followStopDist)
            {
                float speed = followSpeed;
                // Beyond three times the stop distance, the speed doubles. For example, with
                // followStopDist 5 and followSpeed 8, the dragon flies at 16 past 15 units.
                if (dist > followStopDist * 3f) speed *= 2f;

                transform.position = Vector3.MoveTowards(
                    transform.position, target, speed * Time.deltaTime);

                Vector3 toPlayer = target - transform.position;
                // Scaling down the vertical part keeps the dragon from pitching steeply when the
                // target is above or below it.
                toPlayer.y *= 0.3f;
                if (toPlayer.sqrMagnitude > 0.01f)
                {
                    Quaternion targetRot = Quaternion.LookRotation(toPlayer.normalized);
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation, targetRot, rotSpeed * Time.deltaTime);
                }
            }
        }

        /// <summary>Stay put on ground, easing down if above it.</summary>
        private void UpdateStay()
        {
            float groundY = 0f;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(transform.position, out groundY))
            {
                float targetY = groundY + 1f;
                // Only snap down if we're above ground, never teleport up
                if (transform.position.y > targetY + 0.5f)
                {
                    Vector3 pos = transform.position;
                    // The dragon only ever moves down, at followSpeed per second, until it is
                    // within 0.5 of 1 unit above the ground.
                    pos.y = Mathf.MoveTowards(pos.y, targetY, followSpeed * Time.deltaTime);
                    transform.position = pos;
                }
            }
        }

        private void FixedUpdate()
        {
            switch (currentState)
            {
                case MountState.Flying:
                case MountState.FreeFlight:
                    // The velocity must be set before the touchdown check, which reacts to this
                    // step's motion near the ground.
                    UpdateFlightPhysics();        // Sets velocity from inputs/AI
                    UpdateTouchdown(Time.fixedDeltaTime); // Ground on touchdown
                    break;
                case MountState.Mounted:
                    FixedUpdateGroundRide(Time.fixedDeltaTime);
                    break;
                case MountState.Landing:
                    // This state is never kept. The handler switches to FreeFlight in the same
                    // step.
                    UpdateLandingPhysics();       // Legacy landing state
                    break;
            }
        }

        private void UpdateFlightPhysics()
        {
            if (cachedRigidbody == null) return;

            float dt = Time.fixedDeltaTime;
            DragonPilotInput pilot = this.pilot;

            // Terrain clearance from the ground probe.
            ProbeGroundFromBody();
            // Every clearance-based limit below uses the hover clearance from this probe, so the
            // probe must run first.
            float hoverClearance = probeHoverClearance;

            float input = Mathf.Clamp(pilot.vertical, -1f, 1f);
            Vector3 cmdHeading = Vector3.zero;
            bool hasHeading = false;

            if (pilot.hasHeading)
            {
                cmdHeading = new Vector3(pilot.heading.x, 0f, pilot.heading.z);
                if (cmdHeading.sqrMagnitude > 0.001f)
                {
                    cmdHeading.Normalize();
                    hasHeading = true;
                }
            }

            // A speedScale of zero or less falls back to 1, so a default pilot input still flies
            // at full speed.
            float inputScale = pilot.speedScale > 0 ? pilot.speedScale : 1f;
            // Sprint needs rider intent + thrust; it boosts the
            // cruise speed and ramps in over SprintBoostTime.
            bool sprintingWanted = pilot.sprint && pilot.thrust
                && SprintBoost > 0f && HasRider && !reinsTaken;
            // The sprint ramp rises over SprintBoostTime, with a minimum of 0.2 s, and falls over
            // 1 s. For example, with 0.5 s and dt 0.02, it takes 25 steps to reach full boost.
            sprintRamp = Mathf.MoveTowards(sprintRamp, sprintingWanted ? 1f : 0f,
                dt / (sprintingWanted ? Mathf.Max(0.2f, SprintBoostTime) : 1f));
            // The boost is capped at 50%, giving up to 1.5 times cruise on top of
            // sprintMultiplier. sprintMultiplier applies as soon as sprint is held, even without
            // thrust or a rider.
            float speed = thrustSpeed * (pilot.sprint ? sprintMultiplier : 1f) * inputScale
                * (1f + Mathf.Clamp(SprintBoost, 0f, 0.5f) * sprintRamp);
            float yawInput = Mathf.Clamp(pilot.yaw, -1f, 1f);
            float prevYaw = currentYaw;
            float yawError = 0f;
            // The dragon turns toward the heading while thrusting or when
            // faceHeading is set.
            bool turnToward = hasHeading && (pilot.thrust || pilot.faceHeading);

            if (turnToward)
            {
                float headingYaw = Mathf.Atan2(cmdHeading.x, cmdHeading.z) * Mathf.Rad2Deg;
                yawError = Mathf.DeltaAngle(currentYaw, headingYaw);
            }

            if (TurnEaseTime > 0.01f && HasRider && !reinsTaken)
            {
                // Track a target yaw-rate with lag instead of snapping the
                // heading; stick yaw still adds directly on top of the eased rate.
                float t = Mathf.Clamp(TurnEaseTime, 0.01f, 1f);
                // The gain grows as the ease time shrinks. For example, TurnEaseDamping 2 and t
                // 0.5 give a gain of 4, so a 30 degree error asks for 120 degrees per second,
                // limited to turnRate.
                float damp = Mathf.Clamp(TurnEaseDamping / t, 1f, 10f);
                float targetRate = turnToward
                    ? Mathf.Clamp(yawError * damp, -turnRate, turnRate) : 0f;
                targetRate += yawInput * turnRate;
                yawRateEased = Mathf.SmoothDamp(yawRateEased, targetRate,
                    ref yawRateEaseRef, t, float.PositiveInfinity, dt);
                currentYaw += yawRateEased * dt;
            }
            else
            {
                if (turnToward)
                {
                    currentYaw = Mathf.MoveTowardsAngle(currentYaw, currentYaw + yawError, turnRate * dt);
                }

                if (Mathf.Abs(yawInput) > 0.001f)
                {
                    currentYaw += yawInput * turnRate * dt;
                }
                // The eased rate is kept equal to the actual turn rate, so switching into eased
                // mode starts from the current rate instead of jumping.
                yawRateEased = Mathf.DeltaAngle(prevYaw, currentYaw) / Mathf.Max(dt, 0.0001f);
                yawRateEaseRef = 0f;
            }
            // Yaw is kept in the range 0 to 360.
            currentYaw = Mathf.Repeat(currentYaw + 360f, 360f);

            Vector3 flatForward = Quaternion.Euler(0f, currentYaw, 0f) * Vector3.forward;
            Vector3 targetVel = Vector3.zero;
            float desiredSmoothTime = decelTime;
            float maxVertical = Mathf.Max(verticalForce, 0.5f);
            // Effective terrain clearance for the descent limit below. Defaults
            // to the probe clearance; a thrust dive uses the skim floor instead.
            float verticalClearance = hoverClearance;

            // Plunge: glide horizontally toward the target point while
            // descending at full speed.
            if (pilot.plunge)
            {
                Vector3 toTgt = pilot.plungeTarget - cachedRigidbody.position;
                toTgt.y = 0f;
                // The horizontal pull is 1.6 times the distance, capped at 14, then halved. For
                // example, 5 units away gives 4. The rigidbody doubling below makes that 8.
                targetVel = Vector3.ClampMagnitude(toTgt * PlungeHoming, PlungeMaxDrift) * 0.5f;
                targetVel.y = -speed;
                // Without raising this cap, the descent limiter would clamp the plunge to the
                // normal cruise vertical speed.
                maxVertical = Mathf.Max(maxVertical, speed); // allow fast descent
                desiredSmoothTime = PlungeAccelTime;
                // Rider climb and descend are ignored during a plunge, so the plunge keeps full
                // descent speed.
                input = 0f;           // suppress rider vertical input
                boostActive = false;
            }
            else if (pilot.thrust) // Throttle W: fly along the commanded pitch
            {
                float pitch = Mathf.Clamp(pilot.pitch, -90f, 90f);
                if (Mathf.Abs(pitch) > 0.01f)
                {
                    // The vertical and horizontal parts together keep the total speed equal to
                    // speed. For example, at speed 10 and pitch -30, the dragon moves 5 down and
                    // 8.66 forward.
                    float fwdY = speed * Mathf.Sin(pitch * Mathf.Deg2Rad);

                    // Looking below the horizon is an explicit "go down". Let
                    // the command lead beyond the small cruise-hover limit, but
                    // never past the skim floor above the terrain.
                    if (fwdY < 0f)
                    {
                        maxVertical = Mathf.Max(maxVertical, -fwdY);
                        // skimClearance is the clearance left above the skim floor, which sits
                        // DiveSkimHeight above the terrain.
                        float skimClearance = hoverClearance - Mathf.Max(0f, DiveSkimHeight);
                        // Holding Ctrl while diving measures the limit against the true terrain
                        // clearance, so the dragon can go below the skim floor.
                        if (input < -0.05f)
                            fwdY = -Mathf.Min(-fwdY, DescentLimit(hoverClearance, dt, maxVertical));
                        else
                        {
                            // Within the last unit above the skim floor, the descent fades to
                            // zero. Below the floor, the dragon climbs at 1.5 times the depth, at
                            // most half of speed. For example, 2 units under the floor gives a
                            // climb of 3.
                            if (skimClearance > 0f)
                                fwdY = -Mathf.Min(-fwdY, DescentLimit(skimClearance, dt, maxVertical)) * Mathf.Clamp01(skimClearance);
                            else
                                fwdY = Mathf.Min(speed * 0.5f, (-skimClearance) * 1.5f);
                            // The descent limit after smoothing must use the skim floor too, or it
                            // would undo the climb set above.
                            verticalClearance = skimClearance;
                        }
                    }

                    // The Max guard keeps the square root valid when the vertical part equals the
                    // whole speed.
                    targetVel += flatForward * Mathf.Sqrt(Mathf.Max(0f, speed * speed - fwdY * fwdY));
                    targetVel.y += fwdY;
                }
                else
                {
                    targetVel += flatForward * speed;
                }
                desiredSmoothTime = accelTime;
            }
            // Reverse: fly backwards in the horizontal plane.
            else if (pilot.reverse > 0.001f)
            {
                targetVel -= flatForward * (speed * Mathf.Clamp01(pilot.reverse));
                desiredSmoothTime = accelTime;
            }
            else if (pilot.brake)
            {          // Brake: no thrust, just the brake smoothing time.
                desiredSmoothTime = brakeTime;
            }

            // Landing assists, skipped for attack runs and plunges.
            if (!pilot.attackRun && !pilot.plunge)
                ApplyLandingBrake(ref targetVel, input, hoverClearance);

            // Rider/AI vertical input
            if (Mathf.Abs(input) > 0.001f)
            {
                targetVel.y += verticalForce * input;
                // Rider input added on top of a dive can never push vertical speed past the larger
                // of speed and verticalForce.
                float vlim = Mathf.Max(speed, verticalForce);
                targetVel.y = Mathf.Clamp(targetVel.y, -vlim, vlim);
                // Vertical input always responds at least as fast as acceleration, even while
                // braking.
                desiredSmoothTime = Mathf.Min(desiredSmoothTime, accelTime);
            }

            ApplyVerticalAssists(ref targetVel, ref desiredSmoothTime, input, hoverClearance);

            // Smooth inertia used on every branch.
            flightVel = Vector3.SmoothDamp(flightVel, targetVel, ref velocitySmoothRef,
                desiredSmoothTime, float.PositiveInfinity, dt);

            // Limit descent toward the terrain.
            if (pilot.plunge)
            {
                // The plunge has its own limiter, because the normal one would cap the raised
                // descent.
                PlungeLimit(hoverClearance, dt);
            }
            else
            {
                LimitDescent(verticalClearance, dt, maxVertical);
            }

            // Low-frequency climb/descend oscillation, ramped out at speed.
            hoverPhase += hoverFrequency * dt * Mathf.PI * 2f;
            // Wrapping keeps the phase small, so the sine does not lose precision over long
            // flights.
            if (hoverPhase > Mathf.PI * 2f) hoverPhase -= Mathf.PI * 2f;

            Vector3 flatVel = new Vector3(flightVel.x, 0f, flightVel.z);
            float flatSpeed = flatVel.magnitude;

            // Roll (aerobatic barrel roll) + coordinated entry bank.
            UpdateAutoRoll(yawError, pilot.thrust && HasRider && !reinsTaken, flatSpeed * FlightSpeedGain, dt);

            // The bob fades with speed. It is full at a flat speed of 0, half at 2.5, and gone
            // from 5 up.
            float speedFactor = Mathf.Clamp01(1f - (flatSpeed / 5f));
            float hoverOffset = Mathf.Sin(hoverPhase) * hoverAmplitude * speedFactor;

            // flightVel is half scale. The body moves at twice the commanded value, so the cmd in
            // telemetry reads half the speed.
            Vector3 rbVel = flightVel * FlightSpeedGain;
            rbVel.y += hoverOffset;

            // Never sink further in one step than the clearance above the
            // floor skin allows.
            float skin = Mathf.Max(0f, hoverClearance - FloorSkin);
            // This caps the sink rate so that one step never passes the floor skin. For example,
            // 0.5 units of skin at dt 0.02 allows at most 25 per second downward.
            float floorLift = skin / Mathf.Max(dt, 0.0001f);
            if (rbVel.y < -floorLift) rbVel.y = -floorLift;

            cachedRigidbody.useGravity = false;
            // A kinematic body ignores velocity, so only its rotation is driven below.
            if (!cachedRigidbody.isKinematic)
            {
                cachedRigidbody.linearVelocity = rbVel;
                cachedRigidbody.angularVelocity = Vector3.zero;
            }

            // Ease pitch/bank to level as the dragon settles on the ground,
            // so it never lands nose-down with wings tilted.
            float levelFactor = LandingLevelFactor(hoverClearance);
            float targetPitch = 0f;
            float shownTargetPitch = 0f;
            // The shown pitch may exceed maxPitchAngle, up to ShownMaxPitch as
            // clearance grows; the body rotation still clamps to maxPitchAngle.
            if (flightVel.sqrMagnitude > 0.01f)
            {
                // A minimum reference speed stops a near-hover climb or sink from reading as a
                // steep pitch. The sign is negative because positive x rotation pitches the nose
                // down.
                float travelPitch = -Mathf.Atan2(flightVel.y,
                    Mathf.Max(flatSpeed, Mathf.Max(PitchReferenceSpeed, 0.1f))) * Mathf.Rad2Deg;
                targetPitch = Mathf.Clamp(travelPitch,
                    -maxPitchAngle, maxPitchAngle) * levelFactor;
                // The shown pitch cap rises from maxPitchAngle at 8 units of clearance to
                // ShownMaxPitch at 20.
                float displayCap = Mathf.Lerp(maxPitchAngle, Mathf.Max(maxPitchAngle, ShownMaxPitch),
                    Mathf.InverseLerp(8f, 20f, hoverClearance));
                shownTargetPitch = Mathf.Clamp(travelPitch, -displayCap, displayCap) * levelFactor;
            }
            // Plunge: show the plunge target pose but keep the body rotation
            // inside the pitch clamp.
            if (pilot.plunge)
            {
                shownTargetPitch = PlungeShownPitch(hoverClearance, speed * FlightSpeedGain);
                // The body never pitches past maxPitchAngle during a plunge, however steep the
                // shown pose is.
                targetPitch = Mathf.Min(shownTargetPitch, maxPitchAngle) * levelFactor;
            }
            currentPitch = Mathf.SmoothDamp(currentPitch, targetPitch, ref pitchSmoothRef, animSmoothPitch);
            shownPitch = Mathf.SmoothDamp(shownPitch, shownTargetPitch, ref shownPitchRef, animSmoothPitch);

            // Bank in the turn direction, proportional to how hard we're
            // turning.
            float yawDelta = Mathf.DeltaAngle(prevYaw, currentYaw) / Mathf.Max(dt, 0.0001f);
            float targetBank = 0f;
            if (Mathf.Abs(yawDelta) > 0.01f)
            {
                // Positive yawDelta (turn right) banks with the right wing
                // DOWN: a negative signed roll here.
                targetBank = Mathf.Clamp((-yawDelta / Mathf.Max(turnRate, 0.01f)) * maxBankAngle, -maxBankAngle, maxBankAngle) * levelFactor;
            }
            currentBank = Mathf.SmoothDamp(currentBank, targetBank, ref bankSmoothRef, animSmoothBank);

            // Bad-rotation guard
            if (float.IsNaN(currentPitch) || float.IsNaN(currentBank) || float.IsNaN(currentYaw))
            {
                BadRotationCount++;
                currentPitch = 0f; currentBank = 0f;
                currentYaw = cachedRigidbody.rotation.eulerAngles.y;
                pitchSmoothRef = 0f; bankSmoothRef = 0f;
            }
            if (float.IsNaN(shownPitch)) { shownPitch = 0f; shownPitchRef = 0f; }

            // Commit the rotation through the rigidbody.
            flightTargetRot = SafeRot(Quaternion.Euler(currentPitch, currentYaw, currentBank),
                                      cachedRigidbody.rotation);
            cachedRigidbody.MoveRotation(flightTargetRot);
            // The rotation was already sent to the rigidbody this step, so the pending-rotation
            // flag is cleared.
            hasFlightTargetRot = false;
            NoteAttitudeStep(shownPitch, currentYaw, currentBank);

            // Desired direction: the heading while thrusting, otherwise
            // forward, offset by stick yaw.
            flightDesiredDir = flatForward;
            if (pilot.thrust && hasHeading)
                flightDesiredDir = Quaternion.Euler(0f, yawInput * 30f, 0f) * cmdHeading;
            else if (Mathf.Abs(yawInput) > 0.001f)
                flightDesiredDir = Quaternion.Euler(0f, yawInput * 30f, 0f) * flatForward;

            // When the dragon is almost still, the last direction falls back to the facing, never
            // to a zero vector.
            lastFlatVelDir = flatVel.sqrMagnitude > 0.01f
                ? flatVel.normalized
                : flatForward;
        }

        /// <summary>Rider camera elevation mapped to a path angle: 0 inside
        /// the level band, scaled up to +/-90 degrees beyond it (reaching
        /// the limit at 88 degrees of camera elevation).</summary>
        private static float RiderPathAngle()
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null) return 0f;
            // The asin of forward.y gives the camera elevation in degrees. For example, with
            // LevelBandUp 10, an elevation of 49 maps to (49 - 10) * 90 / 78 = 45.
            float levelDeg = Mathf.Asin(Mathf.Clamp(gc.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float up = Mathf.Clamp(LevelBandUp, 0f, 45f);
            float down = Mathf.Clamp(LevelBandDown, 0f, 45f);
            if (levelDeg > up)
                return Mathf.Min(90f, (levelDeg - up) * 90f / Mathf.Max(1f, 88f - up));
            if (levelDeg < -down)
                return -Mathf.Min(90f, (-levelDeg - down) * 90f / Mathf.Max(1f, 88f - down));
            return 0f;
        }

        // Fallback to the last good quaternion, never to identity.
        private static Quaternion SafeRot(Quaternion q, Quaternion fallback)
        {
            // This is the squared length. A NaN, infinite or near-zero length cannot be
            // normalized.
            float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (float.IsNaN(m) || float.IsInfinity(m) || m < 1e-6f)
            {
                BadRotationCount++;
                return fallback;
            }
            if (Mathf.Abs(m - 1f) > 0.001f)
            {
                // The quaternion is rescaled to unit length, because small drift can make
                // MoveRotation reject or skew the rotation.
                float inv = 1f / Mathf.Sqrt(m);
                return new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
            }
            return q;
        }

        private void UpdateLandingPhysics()
        {
            // Legacy/deserialized saves may restore this internal state. There
            // is no landing spot any more; continue as free flight.
            isLanding = false;
            // Clearing the pilot input drops any stale command carried over from the saved state.
            pilot = default(DragonPilotInput);
            currentState = MountState.FreeFlight;
            Debug.LogWarning("[DragonLord][Ground] Legacy Landing state found: continuing as FreeFlight");
        }

        /// <summary>
        /// Mounted on the ground: aim blend, ground riding, and Space to take off.
        /// With the reins taken, only the aim blend is updated.
        /// </summary>
        private void UpdateMountedGround()
        {
            if (reinsTaken)
            {
                // While the AI holds the reins, any ground-ride input is released, so the dragon
                // does not keep walking on stale keys.
                ReleaseGroundRideInput();
                // With reinsPilotOnly set, the rider's mouse still drives the aim. Otherwise the
                // AI's aim flag does.
                UpdateAimBlend(reinsPilotOnly
                    ? (Input.GetMouseButton(0) || Input.GetMouseButton(1))
                    : aiAimActive);
                return;
            }
            UpdateAimBlend(Input.GetMouseButton(0) || Input.GetMouseButton(1));
            UpdateGroundRide();
            // Take off with Space, unless a tail move is in progress.
            if (Input.GetKeyDown(KeyCode.Space)
                && !DragonLordPlugin.IsGuiOpen() && tailDir == 0)
                TakeOff();
        }

        /// <summary>Rider flight. W = thrust along the camera; S = brake;
        /// A/D = turn; Space/Ctrl = climb/descend; Shift = sprint.</summary>
        private void UpdateMountedFlying()
        {
            // Reins taken: the AI owns the flight.
            if (reinsTaken)
            {
                UpdateAimBlend(reinsPilotOnly
                    ? (Input.GetMouseButton(0) || Input.GetMouseButton(1))
                    : aiAimActive);
                LogFlightTelemetry();
                return;  // no CheckLandingDoubleTap
            }
            // Rider auto-descent replaces rider input while engaged.
            if (riderAutoDescend)
            {
                UpdateRiderAutoDescend();
            }
            else
            {
                pilot = ReadRiderPilot();

                // Landing and roll double-taps are only read from live rider input, never during
                // auto-descent.
                CheckLandingDoubleTap();
                CheckRollDoubleTap();
            }

            // Left mouse = fireball; right mouse = breath.
            UpdateAimBlend(Input.GetMouseButton(0) || Input.GetMouseButton(1));

            LogFlightTelemetry();
        }

        /// <summary>Free flight: the dragon flies itself. Without an active
        /// brain or dive plan it gets an idle input that descends.</summary>
        private void UpdateFreeFlight()
        {
            // With no brain and no dive, full down input makes the dragon descend until touchdown
            // grounds it.
            if (!BrainActive && diveStage == DiveStage.None)
            {
                DragonPilotInput idle = default(DragonPilotInput);
                idle.vertical = -1f;
                pilot = idle;
            }
            UpdateAimBlend(aiAimActive);
            LogFlightTelemetry();
        }

        /// <summary>Builds the rider's DragonPilotInput from the keyboard and
        /// the rider camera, once per frame.</summary>
        private DragonPilotInput ReadRiderPilot()
        {
            DragonPilotInput pilot = default(DragonPilotInput);

            // With a GUI open, the rider input is all zero, so the dragon brakes to a hover
            // instead of holding the last keys.
            if (DragonLordPlugin.IsGuiOpen()) return pilot;

            // W is throttle, S is brake.
            bool wHeld = Input.GetKey(KeyCode.W);
            bool sHeld = Input.GetKey(KeyCode.S);
            // Holding W and S together cancels both. The same applies to A and D below.
            pilot.thrust = wHeld && !sHeld;
            pilot.brake = sHeld && !wHeld;

            bool aKey = Input.GetKey(KeyCode.A);
            bool dKey = Input.GetKey(KeyCode.D);
            pilot.yaw = aKey && !dKey ? -1f : (dKey && !aKey ? 1f : 0f);

            bool spaceHeld = Input.GetKey(KeyCode.Space);
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl);
            // Holding Space and Ctrl together gives zero vertical input.
            pilot.vertical = (spaceHeld ? 1f : 0f) - (ctrlHeld ? 1f : 0f);
            pilot.sprint = Input.GetKey(KeyCode.LeftShift);

            if (GameCamera.instance != null)
            {
                pilot.heading = GameCamera.instance.transform.forward;
                pilot.hasHeading = true;
            }

            // The camera pitch steers the flight path only while thrusting.
            if (CameraPitchFlight && pilot.thrust)
                pilot.pitch = RiderPathAngle();
            pilot.speedScale = 1f;

            return pilot;
        }

        private void LogFlightTelemetry()
        {
            if (!flightTelemetry) return;
            telemetryTimer -= Time.deltaTime;
            if (telemetryTimer > 0f) return;
            // Telemetry logs at most once per second.
            telemetryTimer = 1f;

            float groundY = 0f;
            float alt = transform.position.y;
            float agl = 0f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out groundY))
                agl = alt - groundY;

            float rbSpeed = cachedRigidbody != null ? cachedRigidbody.linearVelocity.magnitude : 0f;

            Debug.Log($"[DragonLord][Ground] FLY: state={currentState} alt={alt:F1} agl={agl:F1} " +
                      $"clear={probeClearance:F2} hover={probeHoverClearance:F2} floor={FloorName(probeKind)} " +
                      $"speed={rbSpeed:F1} cmd={flightVel.magnitude:F1} pitch={currentPitch:F1} bank={currentBank:F1} " +
                      $"boost={boostActive} touch={touchTimer:F2}");
        }

        public void TransitionToGrounded()
        {
            currentState = MountState.Grounded;
            Debug.Log("[DragonLord] Transitioned to Grounded");
        }

        /// <summary>
        /// Plays a random roar as a landing roar.
        /// </summary>
        public void PlayLandingRoar()
        {
            PlayLandingRoar(null);
        }

        /// <summary>
        /// Play a landing roar. If preferred is non-null, use that sound instead of random.
        /// </summary>
        private void PlayLandingRoar(string preferred)
        {
            if (breathRoarPrefabs == null || breathRoarPrefabs.Length == 0) return;

            // All pre-loaded roar prefabs except the breath-in sound
            List<GameObject> filtered = new List<GameObject>();
            GameObject pickedPreferred = null;
            for (int i = 0; i < breathRoarPrefabs.Length; i++)
            {
                if (breathRoarPrefabs[i] == null) continue;
                // The breath-in sound is left out of landing roars. A preferred name that matches
                // it is never picked.
                if (breathRoarPrefabs[i].name.Contains("firebreath_in")) continue;
                filtered.Add(breathRoarPrefabs[i]);
                if (preferred != null && breathRoarPrefabs[i].name == preferred)
                    pickedPreferred = breathRoarPrefabs[i];
            }

            // If every entry was filtered out, the unfiltered pool is used instead. The earlier
            // check ensures that pool is not empty.
            GameObject[] pool = filtered.Count > 0 ? filtered.ToArray() : breathRoarPrefabs;
            Vector3 pos = jawBone != null ? jawBone.position :
                          headBone != null ? headBone.position : transform.position;
            GameObject prefab = pickedPreferred != null ? pickedPreferred : pool[UnityEngine.Random.Range(0, pool.Length)];
            GameObject spawned = DragonFx.SpawnLocal(prefab, pos, Quaternion.identity, null);
            UnityEngine.Object.Destroy(spawned, 3f);
            // The jaw stays open for the same 3 seconds the roar instance lives.
            StartCoroutine(JawOpenCoroutine(3f));
            Debug.Log("[DragonLord] Landing roar played");
        }

        private IEnumerator JawOpenCoroutine(float duration)
        {
            forceJawOpen = true;
            yield return new WaitForSeconds(duration);
            forceJawOpen = false;
        }

        public void Dismount(bool force)
        {
            // The camera distance is restored only if a valid saved value exists.
            if (cameraWasModified && GameCamera.instance != null && savedCameraDistance > 0f)
            {
                GameCamera.instance.m_maxDistance = savedCameraDistance;
                cameraWasModified = false;
            }
            flightVel = Vector3.zero;
            velocitySmoothRef = Vector3.zero;
            // Passing false resets the flight animation before the state drops to Grounded.
            UpdateFlightAnimator(false, Vector3.zero, transform.forward);
            currentState = MountState.Grounded;
        }

        // === External access API ===
        public Character DragonCharacter { get { return cachedCharacter; } }
        public Rigidbody Body { get { return cachedRigidbody; } }
        public Vector3 FlightVelocity { get { return flightVel; } }

        /// <summary>
        /// Whether a player is mounted in the given state: Mounted and Flying
        /// always, Landing while landingKeepsRider is on.
        /// </summary>
        private bool IsRiderState(MountState state)
        {
            return state == MountState.Mounted
                || state == MountState.Flying
                || (state == MountState.Landing && landingKeepsRider);
        }

        public bool HasRider => IsRiderState(currentState);
    }
}
