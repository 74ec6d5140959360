/*
 * Runs the dragon's tail sweep, a 360-degree spin about a pivot that strikes creatures and, on
 * explicit requests, world objects as the arc passes their bearing. RequestTailSweep checks state
 * and cooldown, records the start bearing, reach and duration, and resets the per-sweep counters.
 * TailSweepStep then advances the sweep by elapsed time until it completes or the ground/air state
 * breaks, and EndTailSweep restores the visual and stamps lastTailEnd for the cooldowns. A nonzero
 * tailDir is the shared flag that a sweep is running. Also here: lazy, rate-limited lookup of a
 * borrowed trail material and effect prefabs, and the heavy-footstep and landing-thud setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        /// <summary>
        /// tailDir is 0 when idle and +1 or -1 while a sweep runs.
        /// </summary>
        public bool IsTailSweeping
        {
            get { return tailDir != 0; }
        }

        /// <summary>
        /// Returns the cached material if one was found; otherwise it searches at most once per 10
        /// seconds and returns null in between. The first pass scores every particle material of
        /// each additive source prefab, and the second pass falls back to the first TrailRenderer
        /// material of the other sources. Each loop stops at the first success.
        /// </summary>
        private static Material FindStreamMaterial()
        {
            if (streamMaterial != null) return streamMaterial;
            // Unscaled time keeps the retry timer running even when the time scale is zero.
            if (Time.unscaledTime < streamMaterialNextLook) return null;
            streamMaterialNextLook = Time.unscaledTime + 10f;

            try
            {
                for (int i = 0; i < StreamAdditiveSources.Length && streamMaterial == null; i++)
                {
                    GameObject prefab = DragonFx.FindPrefab(StreamAdditiveSources[i]);
                    if (prefab == null) continue;

                    Material best = null;
                    int bestScore = 0;
                    foreach (ParticleSystemRenderer psr in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (psr == null) continue;
                        foreach (Material mat in psr.sharedMaterials)
                        {
                            int score = AdditiveScore(mat);
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = mat;
                            }
                        }
                    }

                    // The minimum of 100 requires "additive" in the shader or material name. A
                    // material named only for trails, e.g. "fire_trail" on a plain shader, scores
                    // 1 + 20 = 21 and is rejected.
                    if (best != null && bestScore >= 100)
                    {
                        streamMaterial = best;
                        Debug.Log("[DragonLord][Streams] trail material '" + best.name + "' (shader '" + (best.shader != null ? best.shader.name : "?") + "') borrowed from " + StreamAdditiveSources[i]);
                    }
                }

                for (int i = 0; i < StreamMaterialSources.Length && streamMaterial == null; i++)
                {
                    GameObject prefab = DragonFx.FindPrefab(StreamMaterialSources[i]);
                    if (prefab == null) continue;

                    TrailRenderer trail = prefab.GetComponentInChildren<TrailRenderer>(true);
                    if (trail != null && trail.sharedMaterial != null)
                    {
                        streamMaterial = trail.sharedMaterial;
                        Debug.Log("[DragonLord][Streams] trail material '" + streamMaterial.name + "' (shader '" + (streamMaterial.shader != null ? streamMaterial.shader.name : "?") + "') borrowed from " + StreamMaterialSources[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DragonLord][Streams] material lookup failed: " + e.Message);
            }

            // The miss warning is logged only once per session, although the search keeps retrying
            // every 10 seconds.
            if (streamMaterial == null && !streamMaterialMissLogged)
            {
                streamMaterialMissLogged = true;
                Debug.LogWarning("[DragonLord][Streams] no vanilla trail material found (" + string.Join(", ", StreamAdditiveSources) + ", " + string.Join(", ", StreamMaterialSources) + "): no air streams");
            }
            return streamMaterial;
        }

        /// <summary>
        /// Null materials or shaders score 0, so they can never beat the starting bestScore of 0;
        /// any real material scores at least 1. Example: shader "Particles/Additive" with material
        /// "SparkTrail" gives 1 + 100 + 20 = 121.
        /// </summary>
        private static int AdditiveScore(Material mat)
        {
            if (mat == null || mat.shader == null) return 0;

            string shaderName = mat.shader.name ?? "";
            string matName = (mat.name ?? "").ToLowerInvariant();
            int score = 1;
            if (shaderName.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0) score += 100;
            if (matName.Contains("additive")) score += 100;
            if (matName.Contains("trail") || matName.Contains("streak") || matName.Contains("beam")) score += 20;
            return score;
        }

        /// <summary>
        /// Destroys each holder object and clears both references so later code sees the stream as
        /// gone. The array itself is kept, and entries without a holder are left untouched.
        /// </summary>
        private void DestroyStreams()
        {
            if (streamPoints == null) return;
            for (int i = 0; i < streamPoints.Length; i++)
            {
                if (streamPoints[i] != null && streamPoints[i].holder != null)
                {
                    Destroy(streamPoints[i].holder);
                    streamPoints[i].holder = null;
                    streamPoints[i].trail = null;
                }
            }
        }

        /// <summary>
        /// Wraps the start so that an exception is logged and tailDir is reset to 0. Otherwise a
        /// half-started sweep would block every later request and keep IsTailSweeping true.
        /// </summary>
        public bool RequestTailSweep(int direction, string why, bool asked, out string refusal)
        {
            refusal = null;
            try
            {
                return TryStartTailSweep(direction, why, asked, out refusal);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DragonLord][Tail] could not start a tail sweep: " + e.Message);
                tailDir = 0;
                return false;
            }
        }

        /// <summary>
        /// Runs the checks in order and fills refusal with a reason the caller can show. Some
        /// refusals return false with refusal still null: a sweep already running, a self-triggered
        /// request in the air, or carrying.
        /// </summary>
        private bool TryStartTailSweep(int direction, string why, bool asked, out string refusal)
        {
            refusal = null;
            if (!TailSweep)
            {
                refusal = "the tail sweep is switched off";
                return false;
            }
            if (tailDir != 0) return false;
            if (!summonFinished)
            {
                refusal = "still arriving";
                return false;
            }

            // Only these four states allow a sweep; any other state is refused.
            bool onGround = currentState == MountState.Grounded || currentState == MountState.Mounted;
            bool inAir = currentState == MountState.Flying || currentState == MountState.FreeFlight;
            if (!onGround && !inAir)
            {
                refusal = "can't right now";
                return false;
            }
            // In the air, only explicit requests (asked) can start a sweep.
            if (inAir && !asked) return false;
            if (rollDir != 0 || diveStage != DiveStage.None)
            {
                refusal = "not yet";
                return false;
            }

            float now = Time.time;
            // Explicit requests use TailSweepCooldown clamped to 0.5–30 s. Self-triggered ones use
            // the larger of TailSelfPause and TailSweepCooldown. Example: cooldown 2 and self
            // pause 6 means an asked sweep may start 2 s after the last one ended, a self one
            // after 6 s.
            float cooldown = asked ? Mathf.Clamp(TailSweepCooldown, 0.5f, 30f) : Mathf.Max(TailSelfPause, TailSweepCooldown);
            if (now - lastTailEnd < cooldown)
            {
                refusal = "not yet";
                return false;
            }
            if (melee != null && melee.IsCarrying) return false;
            if (brain != null && brain.ShowActive)
            {
                refusal = "not during the show";
                return false;
            }
            // The spin is applied to rollVisual, so it has to exist.
            if (cachedCharacter == null || !EnsureRollVisual())
            {
                refusal = "it cannot do that";
                return false;
            }

            Transform self = transform;
            tailAir = inAir;
            tailPivot = Vector3.zero;
            // With a rider the pivot is the saddle attach point, flattened to y = 0 in mount-local
            // space and clamped to ±3 on x and ±5 on z. In the air the seat is measured in
            // rollVisual space, scaled and offset by visualRestPos. Without a rider the pivot
            // stays at the origin.
            if (HasRider && cachedSadle != null && cachedSadle.m_attachPoint != null)
            {
                Vector3 seat = inAir
                    ? visualRestPos + Vector3.Scale(rollVisual.InverseTransformPoint(cachedSadle.m_attachPoint.position), rollVisual.localScale)
                    : self.InverseTransformPoint(cachedSadle.m_attachPoint.position);
                // A NaN seat leaves the pivot at the origin.
                if (!float.IsNaN(seat.x) && !float.IsNaN(seat.z))
                    tailPivot = new Vector3(Mathf.Clamp(seat.x, -3f, 3f), 0f, Mathf.Clamp(seat.z, -5f, 5f));
            }

            Vector3 pivot = self.TransformPoint(tailPivot);
            // A ground sweep spins relative to the visual's current local rotation, unless the
            // visual is already posed or the mount is airborne; in those cases identity is the
            // base.
            tailBaseRot = inAir || visualPosed ? Quaternion.identity : SafeRot(rollVisual.localRotation, Quaternion.identity);

            // The start bearing is the horizontal direction from the pivot to the tail tip, with
            // atan2(x, z) giving 0° for world +Z and 90° for +X. If the tip lies within 1 m of the
            // pivot, straight behind is used instead. Example: a tip directly behind a mount
            // facing +Z gives bearing 180°.
            Vector3 toTip = TailTipWorld() - pivot;
            toTip.y = 0f;
            if (toTip.sqrMagnitude < 1f)
            {
                toTip = -self.forward;
                toTip.y = 0f;
            }
            tailStartBearing = Mathf.Atan2(toTip.x, toTip.z) * Mathf.Rad2Deg;

            // Direction 0 alternates sides: left (-1) when tailNextLeft is set, then the flag
            // flips for next time.
            if (direction == 0)
            {
                direction = tailNextLeft ? -1 : 1;
                tailNextLeft = !tailNextLeft;
            }
            tailDir = direction > 0 ? 1 : -1;
            tailStart = now;
            // Duration is clamped to 0.4–3 s. Reach is clamped to 3–25 m, then multiplied by the
            // visual's x scale clamped to 0.2–6. Example: reach 8 at scale 1.5 gives 12 m.
            tailDuration = Mathf.Clamp(TailSweepTime, 0.4f, 3f);
            tailReach = Mathf.Clamp(TailSweepReach, 3f, 25f) * Mathf.Clamp(rollVisual.lossyScale.x, 0.2f, 6f);
            tailSwept = 0f;
            tailHits = 0;
            tailWorldHits = 0;
            tailSparks = 0;
            tailWhy = why ?? "";
            // These sets are cleared so each creature and object can be hit at most once per
            // sweep.
            tailStruck.Clear();
            tailWorldTargets.Clear();

            bool baseNear = false;
            // World damage needs TailSweepWorld and an explicit request. When player buildings are
            // protected and a player base area lies within reach plus TailBaseMargin of the pivot,
            // the world part is dropped and baseNear is noted for the log.
            tailWorld = TailSweepWorld && asked;
            if (tailWorld && !DragonBreath.burnPlayerBuildings && EffectArea.IsPointInsideArea(pivot, EffectArea.Type.PlayerBase, tailReach + TailBaseMargin) != null)
            {
                tailWorld = false;
                baseNear = true;
            }
            // World targets are gathered once here; objects that enter the circle later are not
            // considered.
            if (tailWorld) CollectTailWorld(pivot);

            EnsureTailFx();
            // On the ground the rider's input is cleared, or the brain is held still for the
            // duration plus 0.3 s, before ground motion stops. A thud plays when no ring effect
            // was found.
            if (onGround)
            {
                if (HasRider)
                    groundIn = default(GroundRideInput);
                else if (brain != null && DragonBrain.Enabled)
                    brain.HoldStill(tailDuration + 0.3f);

                StopGround();
                if (tailRingFx != null)
                    SpawnTailFx(tailRingFx, self.position);
                else
                    PlayThud();
            }
            SpawnTailFx(tailStartSfx, pivot + Vector3.up * 3f);
            StartTailArc();

            Debug.Log("[DragonLord][Tail] tail sweep to the " + (tailDir > 0 ? "right" : "left") + " (" + tailWhy + "): "
                + tailDuration.ToString("F2") + " s, reach " + tailReach.ToString("F1") + " m, "
                + (inAir ? "in the air, " : "")
                + (HasRider ? "rider aboard (about the seat)" : "no rider") + ", world "
                + (tailWorld ? tailWorldTargets.Count + " object(s) in the circle" : baseNear ? "left alone (a player base is near)" : "left alone"));
            return true;
        }

        private void UpdateTailSelf()
        {
            // Self-triggering happens only while grounded, idle, enabled and fully summoned.
            if (!(TailSweep && TailSweepBySelf && tailDir == 0 && currentState == MountState.Grounded) || !summonFinished) return;

            float now = Time.time;
            if (now < nextTailSelfCheck) return;
            // Rate-limits the enemy scan to once per TailSelfCheck seconds.
            nextTailSelfCheck = now + TailSelfCheck;

            if (now - lastTailEnd < TailSelfPause || !BrainActive || !DragonCombat.GuardEnabled || brain.Order == DragonOrder.Stay || brain.ShowActive) return;
            if (cachedCharacter == null) return;

            try
            {
                Vector3 center = transform.position;
                // The trigger radius is the clamped sweep reach scaled by TailSelfRange. It is
                // measured from the creature's edge, using the centre distance minus its radius
                // clamped to 0.3–6. Example: reach 10 with range 0.8 gives 8 m; a creature 9 m
                // away with radius 1.5 counts as 7.5 m and passes.
                float reach = Mathf.Clamp(TailSweepReach, 3f, 25f) * TailSelfRange;
                List<Character> all = Character.GetAllCharacters();
                Character found = null;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (!TailPrey(cachedCharacter, c)) continue;

                    Vector3 offset = c.GetCenterPoint() - center;
                    if (offset.y < -TailBandBelow || offset.y > TailBandAbove) continue;
                    offset.y = 0f;
                    if (offset.magnitude - Mathf.Clamp(c.GetRadius(), 0.3f, 6f) > reach) continue;

                    BaseAI ai = c.GetBaseAI();
                    // Only creatures whose AI is alerted trigger a sweep; the first match found is
                    // used.
                    if (ai == null || !ai.IsAlerted()) continue;

                    found = c;
                    break;
                }

                if (found != null)
                {
                    string refusal;
                    // Passing asked = false selects the longer self cooldown, and direction 0
                    // alternates sides.
                    RequestTailSweep(0, "by itself: " + found.m_name + " inside its reach", false, out refusal);
                }
            }
            catch (Exception e)
            {
                // After a failure the next scan waits 5 s instead of TailSelfCheck.
                nextTailSelfCheck = now + 5f;
                Debug.LogWarning("[DragonLord][Tail] the look for enemies in reach failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when this call posed the visual for a ground sweep. It returns false
        /// when idle, when ending, and for air sweeps, whose turn is read through TailAirTurn.
        /// Progress is elapsed time over duration, with the duration kept at 0.1 s or more.
        /// </summary>
        private bool TailSweepStep()
        {
            if (tailDir == 0) return false;

            bool onGround = currentState == MountState.Grounded || currentState == MountState.Mounted;
            bool inAir = currentState == MountState.Flying || currentState == MountState.FreeFlight;
            bool broken = tailAir ? !inAir : !onGround;
            float progress = (Time.time - tailStart) / Mathf.Max(0.1f, tailDuration);

            // A sweep ends on completion, when a ground sweep leaves the ground or an air sweep
            // leaves the air, or when the visual is gone. The final hit pass at the full 360° runs
            // only on a clean completion.
            if (progress >= 1f || broken || rollVisual == null)
            {
                if (progress >= 1f && !broken)
                {
                    tailSwept = 360f;
                    TailSweepHits();
                }
                EndTailSweep(progress >= 1f ? "complete" : tailAir ? "it landed" : "it left the ground");
                return false;
            }

            // SmoothStep makes the turn start and end slowly. Example: progress 0.25 gives 0.15625
            // × 360 = 56.25°, and progress 0.5 gives 180°.
            tailSwept = 360f * Mathf.SmoothStep(0f, 1f, progress);
            if (tailAir)
            {
                TailSweepHits();
                MoveTailArc();
                return false;
            }

            // localSpin is the spin seen in parent space through the base rotation. Applying it to
            // the rest offset from tailPivot makes the visual orbit the pivot (the seat) while it
            // turns, instead of spinning about its own origin.
            Quaternion spin = Quaternion.AngleAxis(tailDir * tailSwept, Vector3.up);
            Quaternion localSpin = tailBaseRot * spin * Quaternion.Inverse(tailBaseRot);
            rollVisual.localRotation = SafeRot(tailBaseRot * spin, tailBaseRot);
            rollVisual.localPosition = tailPivot + localSpin * (visualRestPos - tailPivot);
            visualPosed = true;
            TailSweepHits();
            MoveTailArc();
            return true;
        }

        /// <summary>
        /// For airborne sweeps this yields a yaw of the current swept angle in the sweep direction
        /// for the caller to apply. It returns identity and false otherwise.
        /// </summary>
        private bool TailAirTurn(out Quaternion turn)
        {
            turn = Quaternion.identity;
            if (tailDir == 0 || !tailAir) return false;
            turn = Quaternion.AngleAxis(tailDir * tailSwept, Vector3.up);
            return true;
        }

        /// <summary>
        /// Returns early when no sweep is running, so repeated calls are harmless. The visual's
        /// rest pose is restored only for ground sweeps, and lastTailEnd feeds both cooldowns.
        /// </summary>
        private void EndTailSweep(string why)
        {
            if (tailDir == 0) return;

            tailDir = 0;
            lastTailEnd = Time.time;
            if (!tailAir)
            {
                if (rollVisual != null)
                {
                    rollVisual.localRotation = SafeRot(tailBaseRot, Quaternion.identity);
                    rollVisual.localPosition = visualRestPos;
                }
                visualPosed = false;
            }
            tailAir = false;
            StopTailArc();
            tailWorldTargets.Clear();

            Debug.Log("[DragonLord][Tail] tail sweep " + (why == "complete" ? "done" : "cut short (" + why + ")") + ": "
                + tailHits + " creature(s) hit for " + TailSweepDamage.ToString("F0") + " blunt, "
                + tailWorldHits + " world object(s)");
        }

        /// <summary>
        /// Gives the angle in [0, 360) the sweep must turn from its start bearing, in its own
        /// direction, to reach the given bearing. Example: start 180 and bearing 270 give 90 for
        /// direction +1, and Repeat(-90, 360) = 270 for direction -1.
        /// </summary>
        private float TailDelta(float bearing)
        {
            return Mathf.Repeat(tailDir * (bearing - tailStartBearing), 360f);
        }

        /// <summary>
        /// The horizontal tangent at the bearing, pointing the way the sweep turns. For bearing 0
        /// and direction +1 it is (1, 0, 0).
        /// </summary>
        private Vector3 TailTravel(float bearing)
        {
            float rad = bearing * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(rad), 0f, -Mathf.Sin(rad)) * tailDir;
        }

        /// <summary>
        /// Rules out null, self, players, the dead, the tamed, creatures the AI skips and the
        /// player faction; BaseAI.IsEnemy decides the rest.
        /// </summary>
        private static bool TailPrey(Character self, Character c)
        {
            if (c == null || c == self || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_aiSkipTarget) return false;
            if (c.GetFaction() == Character.Faction.Players) return false;
            return BaseAI.IsEnemy(self, c);
        }

        /// <summary>
        /// The pivot is recomputed on each call because the mount can move. When RiderAims is set
        /// and a local player exists, that player is the attacker and the hit counts as a player
        /// hit. Creatures inside reach (edge distance) and the vertical band are hit once the swept
        /// angle, plus a margin, reaches their delta.
        /// </summary>
        private void TailSweepHits()
        {
            Character self = cachedCharacter;
            if (self == null) return;

            Vector3 pivot = transform.TransformPoint(tailPivot);
            float below = tailAir ? TailBandBelowAir : TailBandBelow;
            Character attacker = self;
            HitData.HitType hitType = HitData.HitType.EnemyHit;
            Player local = Player.m_localPlayer;
            if (RiderAims && local != null)
            {
                attacker = local;
                hitType = HitData.HitType.PlayerHit;
            }

            bool anyHit = false;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!TailPrey(self, c)) continue;

                Vector3 point = c.GetCenterPoint();
                Vector3 offset = point - pivot;
                float height = offset.y;
                offset.y = 0f;
                float radius = Mathf.Clamp(c.GetRadius(), 0.3f, 6f);
                float dist = offset.magnitude;
                if (dist - radius > tailReach || height < -below || height > TailBandAbove) continue;

                // A creature within 5 cm of the pivot takes the start bearing, so its delta is 0
                // and it is hit at once.
                float bearing = dist > 0.05f ? Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg : tailStartBearing;
                // The margin is the angle subtended by radius + 0.8 m at the creature's distance,
                // clamped to 4–45°. Example: radius 1 at 6 m gives atan(1.8 / 6) ≈ 16.7°, so a
                // creature at delta 100° is hit once about 83.3° has been swept.
                float margin = Mathf.Clamp(Mathf.Atan2(radius + 0.8f, Mathf.Max(dist, 0.5f)) * Mathf.Rad2Deg, 4f, 45f);
                if (tailSwept + margin < TailDelta(bearing)) continue;
                // The ID is recorded only after the angle test, so creatures not yet reached stay
                // eligible.
                if (!tailStruck.Add(c.GetInstanceID())) continue;

                Vector3 travel = TailTravel(bearing);
                Vector3 outward = dist > 0.05f ? offset / dist : travel;
                // The push direction blends outward (weight 0.6) with the tangential travel
                // direction.
                Vector3 dir = (outward * 0.6f + travel).normalized;

                PrepareTailHit(attacker, hitType);
                tailHit.m_damage.m_blunt = Mathf.Max(0f, TailSweepDamage);
                tailHit.m_pushForce = Mathf.Max(0f, TailSweepKnockback);
                tailHit.m_staggerMultiplier = 3f;
                tailHit.m_point = point;
                tailHit.m_dir = dir;
                c.Damage(tailHit);
                tailHits++;

                // Only small creatures that are still alive get launched. Sparks are capped at
                // TailMaxSparks per sweep.
                if (radius <= TailLaunchMaxRadius && !c.IsDead()) TailLaunch(c, dir);
                if (tailSparks < TailMaxSparks)
                {
                    tailSparks++;
                    SpawnTailFx(tailSparkFx, point);
                }
                anyHit = true;
            }

            if (tailWorld && tailWorldTargets.Count > 0)
                anyHit |= TailWorldHits(self);
            // The hit sound plays at most once per call, whether creatures or objects were struck.
            if (anyHit)
                SpawnTailFx(tailHitSfx, pivot + Vector3.up * 2f);
        }

        /// <summary>
        /// Only the instance that owns the creature's ZNetView, with a non-kinematic body, applies
        /// the impulse: a velocity change of 8 up plus 6.4 along the hit direction.
        /// </summary>
        private static void TailLaunch(Character c, Vector3 dir)
        {
            ZNetView nview = c.GetComponent<ZNetView>();
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || body == null || body.isKinematic) return;
            body.AddForce(Vector3.up * 8f + dir * 6.4f, ForceMode.VelocityChange);
        }

        /// <summary>
        /// A single HitData is reused for every hit. Each field is reset here so values from the
        /// previous target, such as damage types, tool tier, radius or collider, do not carry over.
        /// Callers then set their own fields.
        /// </summary>
        private void PrepareTailHit(Character attacker, HitData.HitType hitType)
        {
            if (tailHit == null) tailHit = new HitData();

            HitData hit = tailHit;
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = false;
            hit.m_ignorePVP = true;
            hit.m_toolTier = 0;
            hit.m_pushForce = 0f;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_point = Vector3.zero;
            hit.m_dir = Vector3.zero;
            hit.m_statusEffectHash = 0;
            hit.m_itemWorldLevel = 0;
            hit.m_hitType = hitType;
            hit.m_weakSpot = -1;
            hit.m_hitCollider = null;
            hit.m_radius = 0f;
            hit.SetAttacker(attacker);
        }

        private void CollectTailWorld(Vector3 pivot)
        {
            // The buffer holds 192 colliders, so any overlaps beyond that are not seen. The layer
            // mask is built on first use.
            if (tailOverlap == null) tailOverlap = new Collider[192];
            if (tailWorldMask == 0) tailWorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

            // The sphere is centred 1.5 m above the pivot with reach + 1 m. The horizontal test
            // below uses each collider's bounds point closest to that centre.
            Vector3 center = pivot + Vector3.up * 1.5f;
            int count = Physics.OverlapSphereNonAlloc(center, tailReach + 1f, tailOverlap, tailWorldMask, QueryTriggerInteraction.Ignore);
            Transform self = transform;
            tailSeen.Clear();

            for (int i = 0; i < count && tailWorldTargets.Count < TailMaxWorld; i++)
            {
                Collider col = tailOverlap[i];
                // Buffer slots are cleared as they are read so the array keeps no references
                // between sweeps.
                tailOverlap[i] = null;
                if (col == null || col.transform.IsChildOf(self)) continue;

                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                MonoBehaviour behaviour = destructible as MonoBehaviour;
                if (destructible == null || behaviour == null || destructible is Character) continue;

                bool rock = destructible is MineRock || destructible is MineRock5;
                // Rocks are deduplicated per collider, so each collider of one rock becomes its
                // own target. Other objects are deduplicated per GameObject.
                if (!tailSeen.Add(rock ? col.GetInstanceID() : behaviour.gameObject.GetInstanceID())) continue;

                // Player-placed pieces are skipped unless player buildings may be damaged.
                if (!DragonBreath.burnPlayerBuildings)
                {
                    Piece piece = behaviour.GetComponentInParent<Piece>();
                    if (piece != null && piece.IsPlacedByPlayer()) continue;
                }

                Vector3 near = col.bounds.ClosestPoint(center);
                Vector3 offset = near - pivot;
                float height = offset.y;
                offset.y = 0f;
                float dist = offset.magnitude;
                if (dist > tailReach || height < -(tailAir ? TailBandBelowAir : TailBandBelow) || height > TailBandAbove) continue;

                TailWorldTarget target = default(TailWorldTarget);
                target.collider = col;
                target.destructible = destructible;
                target.behaviour = behaviour;
                target.near = near;
                target.bearing = dist > 0.05f ? Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg : tailStartBearing;
                target.delta = TailDelta(target.bearing);
                target.rock = rock;
                // The delta is computed once at collection time, because the targets do not move.
                target.tree = destructible is TreeBase || destructible is TreeLog || destructible.GetDestructibleType() == DestructibleType.Tree;
                tailWorldTargets.Add(target);
            }
        }

        /// <summary>
        /// Each target is hit once, when the swept angle plus a fixed 6° reaches its delta. The
        /// attacker is the mount itself with an enemy hit type, even when a rider aims.
        /// </summary>
        private bool TailWorldHits(Character self)
        {
            bool anyHit = false;
            for (int i = 0; i < tailWorldTargets.Count; i++)
            {
                TailWorldTarget target = tailWorldTargets[i];
                if (target.done || tailSwept + 6f < target.delta) continue;

                // The target is marked done before the null checks and the try block, so destroyed
                // or failing objects are not retried. The struct copy must be written back because
                // the list indexer returns a copy.
                target.done = true;
                tailWorldTargets[i] = target;
                if (target.collider == null || target.behaviour == null) continue;

                try
                {
                    PrepareTailHit(self, HitData.HitType.EnemyHit);
                    HitData hit = tailHit;
                    // Trees take chop damage, a push of 6 and a note of the tree hit, and rocks
                    // take pickaxe damage. Everything else takes blunt and pickaxe damage at
                    // TailWorldDamage, a fixed 200 chop and a 4 m radius.
                    if (target.tree)
                    {
                        hit.m_damage.m_chop = TailWorldDamage;
                        hit.m_pushForce = 6f;
                        NoteTreeHit();
                    }
                    else if (target.rock)
                    {
                        hit.m_damage.m_pickaxe = TailWorldDamage;
                    }
                    else
                    {
                        hit.m_damage.m_blunt = TailWorldDamage;
                        hit.m_damage.m_chop = 200f;
                        hit.m_damage.m_pickaxe = TailWorldDamage;
                        hit.m_radius = 4f;
                    }
                    hit.m_toolTier = 100;
                    // The world level is clamped to 0–255 before the byte cast so it cannot wrap.
                    hit.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                    hit.m_point = target.near;
                    hit.m_dir = TailTravel(target.bearing);
                    hit.m_hitCollider = target.collider;
                    target.destructible.Damage(hit);
                    tailWorldHits++;
                    anyHit = true;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[DragonLord][Tail] a world object could not be hit: " + e.Message);
                }
            }
            return anyHit;
        }

        /// <summary>
        /// The prefab cache is static and shared. While any prefab is missing, only the missing
        /// ones are looked up, at most once per 10 seconds of unscaled time.
        /// </summary>
        private static void EnsureTailFx()
        {
            if ((tailRingFx != null && tailSparkFx != null && tailHitSfx != null && tailStartSfx != null) || Time.unscaledTime < tailFxNextLook) return;

            tailFxNextLook = Time.unscaledTime + 10f;
            if (tailRingFx == null) tailRingFx = DragonFx.FindPrefab(TailRingName);
            if (tailSparkFx == null) tailSparkFx = DragonFx.FindPrefab("vfx_HitSparks");
            if (tailHitSfx == null) tailHitSfx = DragonFx.FindPrefab("sfx_dragon_melee_hit");
            if (tailStartSfx == null) tailStartSfx = DragonFx.FindPrefab("sfx_dragon_melee_start");
        }

        /// <summary>
        /// A null prefab is ignored. Spawned effects without their own TimedDestruction are
        /// destroyed after 8 s.
        /// </summary>
        private static void SpawnTailFx(GameObject prefab, Vector3 position)
        {
            if (prefab == null) return;
            GameObject spawned = DragonFx.SpawnLocal(prefab, position, Quaternion.identity, null);
            if (spawned != null && spawned.GetComponent<TimedDestruction>() == null)
                Destroy(spawned, 8f);
        }

        /// <summary>
        /// Heavy footsteps are on only with HeavySteps, a finished summon and a ground state. The
        /// FootStep search runs lazily on the first switch on, and components are toggled only when
        /// the wanted state changes.
        /// </summary>
        private void UpdateWeight()
        {
            bool onGround = currentState == MountState.Grounded || currentState == MountState.Mounted;
            bool stepsOn = HeavySteps && summonFinished && onGround;
            if (stepsOn != weightStepsOn && (weightLooked || stepsOn))
            {
                if (!weightLooked) FindFootsteps();
                weightStepsOn = stepsOn;
                if (weightSteps != null)
                {
                    for (int i = 0; i < weightSteps.Length; i++)
                    {
                        if (weightSteps[i] != null) weightSteps[i].enabled = stepsOn;
                    }
                }
            }

            // A negative thudAt means no delayed landing thud is pending.
            if (thudAt >= 0f && Time.time >= thudAt)
            {
                thudAt = -1f;
                PlayThud();
            }
        }

        /// <summary>
        /// A second call before the thud plays replaces the pending time rather than queuing
        /// another thud.
        /// </summary>
        public void LandingThud()
        {
            if (HeavySteps) thudAt = Time.time + LandingThudDelay;
        }

        /// <summary>
        /// Marks itself as done first, so it runs only once even if it fails. It adds Walk to every
        /// step effect that lacks it, changing those shared effect objects. It also keeps the first
        /// non-empty feet array and the first Default-ground effect prefabs as landing-thud
        /// sources.
        /// </summary>
        private void FindFootsteps()
        {
            weightLooked = true;
            try
            {
                weightSteps = GetComponentsInChildren<FootStep>(true);
                int madeWalking = 0;
                for (int i = 0; i < weightSteps.Length; i++)
                {
                    FootStep step = weightSteps[i];
                    if (step == null || step.m_effects == null) continue;

                    if (thudFeet == null && step.m_feet != null && step.m_feet.Length != 0)
                        thudFeet = step.m_feet;

                    for (int j = 0; j < step.m_effects.Count; j++)
                    {
                        FootStep.StepEffect effect = step.m_effects[j];
                        if (effect == null) continue;

                        if ((effect.m_motionType & FootStep.MotionType.Walk) == 0)
                        {
                            effect.m_motionType |= FootStep.MotionType.Walk;
                            madeWalking++;
                        }
                        if (thudEffects == null && (effect.m_material & FootStep.GroundMaterial.Default) != 0
                            && effect.m_effectPrefabs != null && effect.m_effectPrefabs.Length != 0)
                            thudEffects = effect.m_effectPrefabs;
                    }
                }

                Debug.Log("[DragonLord][Ground] Footsteps: " + weightSteps.Length + " FootStep component(s), "
                    + madeWalking + " effect(s) now also for walking, "
                    + (thudFeet != null ? thudFeet.Length : 0) + " feet, landing thud "
                    + (thudEffects != null
                        ? "from '" + (thudEffects[0] != null ? thudEffects[0].name : "?") + "' (" + thudEffects.Length + " effect(s))"
                        : "MISSING (no effect for ordinary ground)"));
            }
            catch (Exception e)
            {
                // On failure weightSteps is null, so UpdateWeight has nothing to toggle.
                weightSteps = null;
                Debug.LogWarning("[DragonLord][Ground] Footsteps could not be set up: " + e.Message);
            }
        }
    }
}
