/*
 * Runs the dive attack's aftermath and the ground probe that the rest of the mount reads. After a
 * plunge, TryCraterAgain is called repeatedly until a crater is dug or the attempt is given up,
 * and a successful dig hands off to StartCraterSettle; SettleCrater later wakes the body and moves
 * or lights ground fires. DiveBlastHits damages creatures and then world objects through one
 * reused HitData, which PrepareDiveHit resets before every hit. DiveRecover re-reads the timeline
 * from DiveGroundPlan on each call, and EndDive clears the dive state and re-probes. ProbeGroundAt
 * caches clearance, floor kind, normal and water level once per frame and fixed step;
 * GroundClearance and FloorBelow read that cache through EnsureProbeCurrent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        // Retry digging the crater where the plunge detonated while the mount
        // stays planted near it. Throttled to a tenth of a second.
        private void TryCraterAgain()
        {
            // The next attempt time is set before any early return, so the throttle advances on
            // every path: success, waiting or giving up.
            float t = Time.time;
            craterTryNext = t + CraterWaitStep;

            // Give up if the mount is no longer planted, or has moved away from
            // the impact point.
            string gaveUp = null;
            // Only horizontal drift counts. y is zeroed so that sinking into the new hollow is not
            // read as moving away. For example, 3 m east and 2 m down of craterTryPoint gives a
            // magnitude of 3, which is compared with CraterWaitDrift.
            Vector3 moved = transform.position - craterTryPoint;
            moved.y = 0f;
            // Only Grounded and Mounted count as planted. Any other state sets a reason, and the
            // dig below is skipped.
            if (currentState != MountState.Grounded && currentState != MountState.Mounted)
            {
                gaveUp = "the dragon has left the ground";
            }
            else if (moved.magnitude > CraterWaitDrift)
            {
                gaveUp = "the dragon has moved on";
            }

            // These defaults stand when the dig is skipped or throws: no success, no retry, the
            // requested point and zero reach.
            bool succeeded = false;
            bool retry = false;
            string reason = "";
            Vector3 placed = craterTryPoint;
            float reach = 0f;
            if (gaveUp == null)
            {
                try
                {
                    // TryDigCrater reports through its out parameters. retry says whether the
                    // failure may clear up on a later try.
                    succeeded = TryDigCrater(craterTryPoint, craterTrySize, craterTryDepth, out placed,
                        out reach, out reason, out retry);
                }
                catch (Exception e)
                {
                    // A thrown dig is final. With retry false, the window check below cannot keep
                    // the attempt alive.
                    retry = false;
                    reason = "it failed: " + e.Message;
                }
                // Still within the retry window: no need to log until it has
                // either made the crater or given up.
                if (!succeeded && retry && t < craterTryUntil)
                {
                    // Returns without touching craterTryUntil, so further attempts follow at the
                    // throttled rate until the window passes.
                    return;
                }
                if (!succeeded)
                {
                    // When retries were allowed but the window ran out, the elapsed time since
                    // craterTryFrom is appended, for example "..., still so 1.3 s after the
                    // impact".
                    gaveUp = reason + (retry
                        ? ", still so " + (t - craterTryFrom).ToString("F1") + " s after the impact" : "");
                }
            }
            // Setting -1 closes the window, since any t is past it. Success, giving up and final
            // failure all pass through here.
            craterTryUntil = -1f;

            if (succeeded)
            {
                // Settling is scheduled at the point the dig actually used, which can differ from
                // craterTryPoint, and with the reach it reported.
                StartCraterSettle(t, placed, reach, 0f, 0);
                Debug.Log("[DragonLord][Dive] the crater, " + (t - craterTryFrom).ToString("F1")
                    + " s after the impact: " + reason);
            }
            else
            {
                Debug.Log("[DragonLord][Dive] no crater: " + gaveUp);
            }
        }

        // Settle the area around the new crater: wake the body, move the
        // ground fires that burned there before onto the new ground, and light
        // new ground fires around the centre.
        private void SettleCrater()
        {
            // Cleared first, so the settle happens once even if a later step throws.
            craterSettleAt = -1f;
            try
            {
                float craterFloor;
                // When the height can be read, the depth is craterCentre.y minus the floor. A
                // centre at 30.0 over a floor at 27.5 reads "2.5 m lower in the middle".
                string floorText = Heightmap.GetHeight(craterCentre, out craterFloor)
                    ? (craterCentre.y - craterFloor).ToString("F1") + " m lower in the middle"
                    : "the ground could not be read";
                // Only a non-kinematic body is woken, so that it reacts to the ground lowered
                // beneath it.
                if (cachedRigidbody != null && !cachedRigidbody.isKinematic)
                {
                    cachedRigidbody.WakeUp();
                }
                int stale = 0;
                int lit = 0;
                if (breath != null)
                {
                    // Before the new ignitions below: the old local fires are
                    // put on the lowered floor.
                    stale = breath.SettleGroundFires(craterCentre, craterReach + 1f);

                    // Lighting needs a positive radius and count and breath switched on globally;
                    // otherwise lit stays 0.
                    if (craterFireRadius > 0f && craterFireCount > 0 && DragonBreath.Enabled)
                    {
                        lit = breath.IgniteAround(craterCentre, craterFireRadius, craterFireCount);
                    }
                }
                Debug.Log("[DragonLord][Dive] the crater: the ground is " + floorText + "; "
                    + lit + " ground fire(s) lit, " + stale
                    + " that burned there before put on the new ground");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DragonLord][Dive] the crater could not be settled: " + ex.Message);
            }
        }

        // One blast, dealt to every creature in reach, one by one, and to the
        // world when that is on and no player base is near. Only one blast
        // runs at a time, so the scratch HitData is never shared.
        private void DiveBlastHits(Vector3 point, float radius, bool nearBase, bool big,
                                   out int creatures, out int world, out string worldNote)
        {
            // The outs are set before the early return, so a caller always receives counts and a
            // note.
            creatures = 0;
            world = 0;
            worldNote = "";
            Character self = cachedCharacter;
            if (self == null)
            {
                return;
            }

            // Created lazily on first use and then reused for every hit of every blast.
            if (diveHit == null)
            {
                diveHit = new HitData();
            }

            // Code Red hits harder.
            float dmgScale = big ? Mathf.Clamp(CodeRedDamage, 1f, 100f) : 1f;
            // A negative DiveBlastDamage becomes zero. Code Red's multiplier is clamped to 1–100,
            // so CodeRedDamage 3 turns a 200 blast into 600.
            float blastDamage = Mathf.Max(0f, DiveBlastDamage) * dmgScale;
            float worldDamage = DiveWorldDamage * dmgScale;

            // This caps how many world objects one blast may damage.
            int maxWorld = big ? CodeRedMaxWorld : DiveMaxWorld;

            // Inside this radius the blast hits at full intensity.
            float coreRadius = radius * 0.4f;

            // Other creatures: every one in reach gets its share of the blast;
            // small survivors are thrown by the tail launch.
            List<Character> others = Character.GetAllCharacters();
            for (int i = 0; i < others.Count; i++)
            {
                Character other = others[i];
                // Only characters that TailPrey accepts for self are considered.
                if (!TailPrey(self, other))
                {
                    continue;
                }
                Vector3 o = other.GetCenterPoint();
                Vector3 fromPoint = o - point;
                // Reach is measured to the creature's surface: the centre distance minus its
                // radius, clamped to 0.3–6. A centre 12 m away with radius 3 gives reach 9, so
                // large bodies are caught when their edge crosses the rim.
                float reach = fromPoint.magnitude - Mathf.Clamp(other.GetRadius(), 0.3f, 6f);
                if (reach > radius)
                {
                    continue;
                }
                // Full intensity near the centre down to 33% at the rim.
                float intensity = 1f - 0.67f * Mathf.Clamp01(
                    (reach - coreRadius) / Mathf.Max(0.1f, radius - coreRadius));

                Vector3 away = fromPoint;
                away.y = 0f;
                // The throw points away from the blast horizontally, tilted up by 0.35 (about
                // 19°). It points straight up when the creature is within 0.1 m horizontally of
                // the point.
                Vector3 fling = away.sqrMagnitude > 0.01f
                    ? (away.normalized + Vector3.up * 0.35f).normalized
                    : Vector3.up;

                // Ownership is claimed before damage is applied.
                ClaimForBlast(other);
                // Blunt and fire.
                PrepareDiveHit(self, HitData.HitType.EnemyHit);
                // Damage splits 60% blunt and 40% fire. Push is doubled for Code Red, and both
                // damage and push are scaled by intensity.
                diveHit.m_damage.m_blunt = blastDamage * 0.6f * intensity;
                diveHit.m_damage.m_fire = blastDamage * 0.4f * intensity;
                diveHit.m_pushForce = Mathf.Max(0f, DiveBlastKnockback) * (big ? 2f : 1f) * intensity;
                diveHit.m_staggerMultiplier = 3f;
                diveHit.m_point = o;
                diveHit.m_dir = fling;
                other.Damage(diveHit);
                creatures++;

                // Uses the same clamped radius as the reach test. Only small creatures still alive
                // after the hit are launched.
                if (Mathf.Clamp(other.GetRadius(), 0.3f, 6f) <= TailLaunchMaxRadius && !other.IsDead())
                {
                    TailLaunch(other, fling);
                }
            }

            // The creature pass has already run by now. These two early returns skip only the
            // world, and worldNote records why for the caller's log.
            if (!DiveBlastWorld)
            {
                worldNote = " (the world is left alone: switched off)";
                return;
            }
            if (nearBase)
            {
                worldNote = " (the world is left alone: a player base is near)";
                return;
            }

            // The world: pieces, trees and rocks on the Default, static_solid,
            // Default_small and piece layers.
            if (diveOverlap == null)
            {
                // Buffers are allocated on first need; the 8192-slot Code Red buffer exists only
                // after the first big blast.
                diveOverlap = new Collider[512];
            }
            if (big && diveOverlapBig == null)
            {
                diveOverlapBig = new Collider[8192];
            }
            Collider[] bufferToUse = big ? diveOverlapBig : diveOverlap;
            // A mask of 0 means it has not been built yet, so it is computed once.
            if (tailWorldMask == 0)
            {
                tailWorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }

            // The sphere is centred 1 m above the point. A count equal to the buffer length means
            // the buffer filled, and some colliders may have been left out.
            int hitN = Physics.OverlapSphereNonAlloc(point + Vector3.up, radius,
                bufferToUse, tailWorldMask, QueryTriggerInteraction.Ignore);
            if (hitN >= bufferToUse.Length)
            {
                worldNote = " (more than " + bufferToUse.Length
                    + " things in reach: not all of them were looked at)";
            }

            Transform mine = transform;
            diveSeen.Clear();
            for (int i = 0; i < hitN; i++)
            {
                Collider collider = bufferToUse[i];
                // Each slot is emptied as it is read, so the buffer holds no colliders between
                // blasts.
                bufferToUse[i] = null;
                // The world cap uses continue rather than break, so the remaining slots are still
                // emptied.
                if (collider == null || world >= maxWorld || collider.transform.IsChildOf(mine))
                {
                    continue;
                }
                // The destructible is found on the collider or its parents. Characters are skipped
                // even if they implement it.
                IDestructible target = collider.GetComponentInParent<IDestructible>();
                MonoBehaviour mb = target as MonoBehaviour;
                if (target == null || mb == null || target is Character)
                {
                    continue; // Characters are the creature pass's job.
                }

                // Mining rocks are hit per collider, everything else once per
                // object.
                bool rockHit = target is MineRock || target is MineRock5;
                // Rocks are keyed per collider, matching m_hitCollider below. Other objects are
                // keyed per GameObject, so an object with several colliders is hit once. diveSeen
                // is cleared per blast.
                int dedupKey = rockHit
                    ? collider.GetInstanceID()
                    : mb.gameObject.GetInstanceID();
                if (!diveSeen.Add(dedupKey))
                {
                    continue;
                }

                // Leave player-built pieces alone unless burning player
                // buildings is switched on.
                if (!DragonBreath.burnPlayerBuildings)
                {
                    // A piece counts as player-built only if IsPlacedByPlayer says so; other
                    // pieces are still hit.
                    Piece placedPiece = mb.GetComponentInParent<Piece>();
                    if (placedPiece != null && placedPiece.IsPlacedByPlayer())
                    {
                        continue;
                    }
                }

                try
                {
                    // Hit where the blast is, on the thing's own surface.
                    Vector3 hitPoint = collider.bounds.ClosestPoint(point + Vector3.up);
                    Vector3 outward = hitPoint - point;
                    outward.y = 0f;
                    Vector3 hitDir = outward.sqrMagnitude > 0.01f ? outward.normalized : FlatFront(mine);

                    // A tree is recognised either by its component type or by its reported
                    // destructible type.
                    bool treeBlast = target is TreeBase || target is TreeLog
                        || target.GetDestructibleType() == DestructibleType.Tree;
                    PrepareDiveHit(self, HitData.HitType.CinderFire);
                    if (treeBlast)
                    {
                        // Trees take full chop, half fire and push 6. Rocks take pickaxe only.
                        // Anything else takes full blunt and pickaxe, half chop and fire, and a 4
                        // m hit radius.
                        diveHit.m_damage.m_chop = worldDamage;
                        diveHit.m_damage.m_fire = worldDamage * 0.5f;
                        diveHit.m_pushForce = 6f;
                        NoteTreeHit();
                    }
                    else if (rockHit)
                    {
                        diveHit.m_damage.m_pickaxe = worldDamage;
                    }
                    else
                    {
                        diveHit.m_damage.m_blunt = worldDamage;
                        diveHit.m_damage.m_chop = worldDamage * 0.5f;
                        diveHit.m_damage.m_pickaxe = worldDamage;
                        diveHit.m_damage.m_fire = worldDamage * 0.5f;
                        diveHit.m_radius = 4f;
                    }

                    // Tool tier 100 and the clamped world level apply to every world hit. Creature
                    // hits keep the reset tier of 0.
                    diveHit.m_toolTier = 100;
                    diveHit.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                    diveHit.m_point = hitPoint;
                    diveHit.m_dir = hitDir;
                    diveHit.m_hitCollider = collider; // for mineable rocks
                    ClaimForBlast(mb);

                    // A failure on one object is logged, and the loop moves on to the next
                    // collider.
                    target.Damage(diveHit);
                    world++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[DragonLord][Dive] a world object could not be hit: " + e.Message);
                }
            }
        }

        // Take ownership of an unowned networked object before damaging it.
        private static void ClaimForBlast(UnityEngine.Component thing)
        {
            // The ZNetView is looked up on the component or its parents. Only a valid view with no
            // owner is claimed; an owned object is left as it is.
            ZNetView view = thing != null ? thing.GetComponentInParent<ZNetView>() : null;
            if (view != null && view.IsValid() && !view.HasOwner())
            {
                view.ClaimOwnership();
            }
        }

        // The dragon's heading, flattened.
        private static Vector3 FlatFront(Transform t)
        {
            Vector3 f = t.forward;
            f.y = 0f;
            // Falls back to world forward when the heading points almost straight up or down.
            return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        }

        // Reset the shared dive hit: no damage, not dodgeable or blockable,
        // ignoring PvP. Only one blast runs at a time, so it is reused.
        private void PrepareDiveHit(Character attacker, HitData.HitType hitType)
        {
            // Every field that either pass sets is reset here. Otherwise, for example, a world
            // hit's m_radius of 4 or pickaxe damage would carry into the next creature hit. It
            // must be called before the damage is filled in.
            HitData h = diveHit;
            h.m_damage = default(HitData.DamageTypes);
            h.m_dodgeable = false;
            h.m_blockable = false;
            h.m_ranged = false;
            h.m_ignorePVP = true;
            h.m_toolTier = 0;
            h.m_pushForce = 0f;
            h.m_backstabBonus = 1f;
            h.m_staggerMultiplier = 1f;
            h.m_point = Vector3.zero;
            h.m_dir = Vector3.zero;
            h.m_statusEffectHash = 0;
            h.m_itemWorldLevel = 0;
            h.m_hitType = hitType;
            h.m_weakSpot = -1;
            h.m_hitCollider = null;
            h.m_radius = 0f;
            h.SetAttacker(attacker);
        }

        // The ground plan: whether flame sweeps, when sweeping starts, when
        // the roar, and when the dive is over.
        private void DiveGroundPlan(out bool canFire, out float fireFrom, out float roarFrom,
                                    out float end)
        {
            // Between 0 and 4 sweeps; each lasts at least 0.6 s and at most 3 s.
            int sweeps = Mathf.Clamp(Mathf.RoundToInt(DiveFireSweeps), 0, 4);
            float sweep = Mathf.Clamp(DiveSweepSeconds, 0.6f, 3f);
            // Flame needs at least one sweep, a breath component and breath enabled.
            canFire = sweeps > 0 && breath != null && DragonBreath.Enabled;
            float sweeping = canFire ? sweeps * sweep : 0f;
            // Roar time drops to zero when the roar is off or has already failed during this dive.
            float roaring = DiveRoar && !diveRoarMissed ? DiveRoarHold : 0f;
            // The 0.45 s pause is used only when the roar comes first and both a roar and sweeps
            // happen.
            float gap = DiveRoar && DiveRoarFirst && roaring > 0f && sweeping > 0f ? 0.45f : 0f;
            // With delay 0.5, two 1.2 s sweeps and a 1.5 s roar first: fireFrom 2.45, roarFrom
            // 0.5, end 4.85. With the roar last: fireFrom 0.5, roarFrom 2.9, end 4.4.
            fireFrom = DiveSweepDelay + (DiveRoarFirst ? roaring + gap : 0f);
            roarFrom = DiveSweepDelay + (DiveRoarFirst ? 0f : sweeping);
            // With neither flame nor roar, the dive ends at a flat 0.75 s and the delay is
            // ignored.
            end = sweeping + roaring > 0f ? DiveSweepDelay + sweeping + roaring + gap : 0.75f;
        }

        // The recover stage: flame sweeps across the landing spot, the roar,
        // and the dive over. While the roar plays, a rider who took the reins
        // can take them back after 0.4 s.
        private void DiveRecover(float now)
        {
            float elapsed = now - diveStageStart;
            bool canFire; float fireFrom, roarFrom, end;
            // The plan is recomputed on every call. Once the roar is missed, its time drops out,
            // the sweeps move earlier and end shrinks.
            DiveGroundPlan(out canFire, out fireFrom, out roarFrom, out end);

            if (elapsed >= end)
            {
                EndDive("done");
                return;
            }

            if (DiveRoar && !diveRoarMissed && elapsed >= roarFrom
                && elapsed < roarFrom + DiveRoarHold)
            {
                // diveGroundRoared makes GrandRoar be tried only once in the window.
                if (!diveGroundRoared)
                {
                    diveGroundRoared = true;
                    // The flame goes out before the roar.
                    DiveFire(false, Vector3.zero, false);
                    if (!GrandRoar())
                    {
                        // A failed roar shortens the plan from the next call onward.
                        diveRoarMissed = true;
                        Debug.Log("[DragonLord][Dive] no roar on the ground: it had only just roared");
                    }
                }
                else if (diveTookReins && elapsed - roarFrom > DiveRoarKeyGrace && RiderFlightKeyDown())
                {
                    TellRider(DragonShouts.DisplayName + ": the reins are yours");
                    EndDive("the rider took the controls");
                }
                // No flame is aimed at any point during the roar window.
                return;
            }

            int sweeps = Mathf.Clamp(Mathf.RoundToInt(DiveFireSweeps), 0, 4);
            float sweep = Mathf.Clamp(DiveSweepSeconds, 0.6f, 3f);
            // Progress counts sweeps from fireFrom and is negative before it. With fireFrom 2.45,
            // sweep 1.2 and elapsed 3.65, progress is 1.0, the start of the second sweep.
            float progress = (elapsed - fireFrom) / sweep;
            // The flame is off once all sweeps are done, and also earlier than DiveSweepLead
            // before fireFrom. Inside the lead, progress is negative, so the aim sits at the start
            // of the first arc.
            if (!(canFire && progress < sweeps) || elapsed < fireFrom - DiveSweepLead)
            {
                // Outside the sweeps: the fire is off.
                DiveFire(false, Vector3.zero, false);
                return;
            }

            // Back and forth across the landing spot: an eased arc each way.
            Vector3 forward = diveSweepFront.sqrMagnitude > 0.01f
                ? diveSweepFront : FlatFront(transform);
            // Even sweeps swing from −55° to DiveSweepArc and odd sweeps swing back, eased by
            // SmoothStep. Progress 1.5 gives index 1 with into 0.5, the midpoint of the return
            // swing.
            int index = progress > 0f ? Mathf.FloorToInt(progress) : 0;
            float into = progress > 0f ? Mathf.SmoothStep(0f, 1f, progress - index) : 0f;
            float offset = (index % 2 == 0
                ? Mathf.Lerp(-55f, DiveSweepArc, into)
                : Mathf.Lerp(DiveSweepArc, -55f, into));
            Vector3 aim = Quaternion.AngleAxis(offset, Vector3.up) * forward;
            // The pitch is clamped to −30°–45° and tilts the flat aim up or down.
            float pitch = Mathf.Clamp(DiveSweepPitch, -30f, 45f) * Mathf.Deg2Rad;
            aim = (aim * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)).normalized;

            DiveFire(progress > 0f, aim, true);
        }

        private void EndDive(string why)
        {
            // Calls made after the dive has ended do nothing.
            if (diveStage == DiveStage.None)
            {
                return;
            }
            // The stage and Code Red flag are kept for the log before being reset.
            DiveStage was = diveStage;
            bool big = diveBig;
            // State is cleared before the cleanup, so it is reset even if the cleanup throws.
            diveStage = DiveStage.None;
            diveBig = false;
            lastDiveEnd = Time.time;
            try
            {
                DiveFire(false, Vector3.zero, false);
                diveFiring = false;
                diveAiming = false;

                // Hand the flying body back to its pilot.
                if (was != DiveStage.Recover
                    && (currentState == MountState.Flying
                        || currentState == MountState.FreeFlight))
                {
                    pilot = default(DragonPilotInput);
                }

                // Give the reins back to the rider if the dive took them.
                if (diveTookReins && reinsTaken && !reinsPilotOnly && HasRider)
                {
                    SetReins(false, false);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DragonLord][Dive] ending the dive bomb: " + e.Message);
            }
            // Cleared outside the try, so it resets even after an exception.
            diveTookReins = false;

            // Rescan what is actually under us.
            try
            {
                // This re-probes only if no probe has run this frame and fixed step. Errors are
                // swallowed so the log below still runs.
                EnsureProbeCurrent();
            }
            catch (Exception) { }

            Debug.Log("[DragonLord][Dive] " + (big ? "Code Red" : "dive bomb") + " over (" + why
                + ") after " + (Time.time - diveStart).ToString("F1") + " s, in stage " + was
                + ", " + Mathf.Max(0f, probeClearance).ToString("F1") + " m above the floor"
                + (HasRider ? ": the reins are the rider's again" : ""));
        }

        // ------------------------------------------------------------------
        //  Tucking the wings in for the dive
        // ------------------------------------------------------------------

        // Find the wing chains once, by bone name, under either side's prefix.
        private bool EnsureDiveWings()
        {
            if (!diveWingsLooked)
            {
                // Set before searching, so a search that finds nothing is not repeated.
                diveWingsLooked = true;
                // The true argument includes inactive children.
                Transform[] all = GetComponentsInChildren<Transform>(true);

                Transform[] bones = new Transform[DiveWingNames.Length * 2];
                int found = 0;
                for (int side = 0; side < 2; side++)
                {
                    string affix = side == 0 ? "Left" : "Right";
                    for (int step = 0; step < DiveWingNames.Length; step++)
                    {
                        // Each wanted name is the side prefix plus a DiveWingNames entry, and the
                        // first matching transform wins.
                        string name = affix + DiveWingNames[step];
                        for (int i = 0; i < all.Length; i++)
                        {
                            Transform t = all[i];
                            if (t == null || t.name != name)
                            {
                                continue;
                            }
                            // The left chain fills slots 0..n−1 and the right chain fills n..2n−1.
                            // Slot 0 of each side is the shoulder used by PoseDiveWings.
                            bones[side * DiveWingNames.Length + step] = t;
                            found++;
                            break;
                        }
                    }
                }

                // Both shoulders are required. Other missing bones are tolerated and skipped when
                // posing.
                if (bones[0] != null && bones[DiveWingNames.Length] != null)
                {
                    diveWingBones = bones;
                }
                else
                {
                    diveWingBones = null;
                }
                Debug.Log("[DragonLord][Dive] wing bones for the fold: " + found + " of "
                          + bones.Length + (diveWingBones == null ? " (no fold: the arms are missing)" : ""));
            }
            return diveWingBones != null;
        }

        // Fold the wings onto the body for this frame. The fold eases in
        // during the plunge as the clearance below grows past the pull height,
        // and out again otherwise.
        private void PoseDiveWings()
        {
            float target = 0f;
            if (diveStage == DiveStage.Plunge
                && (currentState == MountState.Flying
                    || currentState == MountState.FreeFlight))
            {
                float pull = PlungePullHeight(Mathf.Clamp(DiveSpeed,
                    20f, 90f));
                // The target is 0 below 40% of the pull height and 1 at or above it. With a pull
                // of 20, it ramps from 8 m to 20 m of hover clearance.
                target = Mathf.InverseLerp(pull * 0.4f, pull, probeHoverClearance);
            }
            // diveTuck moves at most deltaTime/DiveTuckTime per frame, so a full fold or unfold
            // takes DiveTuckTime seconds.
            diveTuck = Mathf.MoveTowards(diveTuck, target, Time.deltaTime / DiveTuckTime);

            float fold = Mathf.SmoothStep(0f, 1f, diveTuck) * Mathf.Clamp01(DiveWingFold);
            // The bone search is attempted only once a visible fold is wanted.
            if (fold <= 0.002f || !EnsureDiveWings())
            {
                return;
            }

            // Chord direction along the body and its up and right axes.
            Transform body = rollVisual != null ? rollVisual : transform;
            Vector3 chord = -body.forward;
            Vector3 up = body.up;
            Vector3 bodyRight = body.right;

            int count = DiveWingNames.Length;
            for (int side = 0; side < 2; side++)
            {
                Transform shoulder = diveWingBones[side * count];
                if (shoulder == null)
                {
                    continue;
                }
                // Outward is the side of the body the shoulder sits on.
                Vector3 outward = Vector3.Dot(shoulder.position - body.position, bodyRight) >= 0f
                    ? bodyRight : -bodyRight;
                for (int step = 0; step < count; step++)
                {
                    Transform bone = diveWingBones[side * count + step];
                    if (bone == null)
                    {
                        continue;
                    }
                    // DiveWingFolded gives each step's folded up direction in body terms: x along
                    // the chord (backward), y outward, z up.
                    Vector3 f = DiveWingFolded[step];
                    Vector3 wanted = (chord * f.x + outward * f.y + up * f.z).normalized;
                    // The turn is a fraction fold of the way from the bone's current up toward
                    // wanted, applied on top of its present pose. bone.up is read fresh for each
                    // bone, so a bone already moved by a turned parent is measured from where it
                    // now points.
                    Quaternion turn = Quaternion.FromToRotation(bone.up, wanted);
                    bone.rotation = Quaternion.Slerp(Quaternion.identity, turn, fold)
                                    * bone.rotation;
                }
            }
        }

        // ------------------------------------------------------------
        //  Ground detection
        // ------------------------------------------------------------

        public float GroundClearance
        {
            get
            {
                // A negative clearance from overlapping the floor is reported as 0.
                EnsureProbeCurrent();
                return Mathf.Max(0f, probeClearance);
            }
        }

        public GroundFloor FloorBelow
        {
            get
            {
                EnsureProbeCurrent();
                return probeKind;
            }
        }

        private static void EnsureProbeMasks()
        {
            // A mask of 0 means the masks and layer indices are not set yet.
            if (floorMask != 0)
            {
                return;
            }
            // Besides the blast layers, the floor includes terrain, blocker and vehicle.
            floorMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small",
                                          "piece", "blocker", "vehicle");
            terrainLayer = LayerMask.NameToLayer("terrain");
            pieceLayer = LayerMask.NameToLayer("piece");
        }

        private static string FloorName(GroundFloor floor)
        {
            switch (floor)
            {
                case GroundFloor.Terrain: return "terrain";
                case GroundFloor.Object: return "object";
                case GroundFloor.Building: return "building";
                case GroundFloor.Water: return "water";
                default: return "none";
            }
        }

        // What lies below, probed at most once per frame and fixed step.
        private void EnsureProbeCurrent()
        {
            // Both the frame and the fixed time must match, so a frame with several physics steps
            // probes once per step.
            if (probeFrame == Time.frameCount && probeFixedTime == Time.fixedTime)
            {
                return;
            }
            ProbeGroundAt(transform.position, transform.rotation);
        }

        // Probe from the rigidbody's pose when there is one; the first probe
        // with a body capsule is logged once.
        private void ProbeGroundFromBody()
        {
            // The rigidbody pose is what physics will use, and it can differ from the transform
            // between steps.
            if (cachedRigidbody != null)
            {
                ProbeGroundAt(cachedRigidbody.position, cachedRigidbody.rotation);
            }
            else
            {
                ProbeGroundAt(transform.position, transform.rotation);
            }
            if (!probeCheckLogged && ownCapsule != null)
            {
                probeCheckLogged = true;
                Debug.Log(string.Format("[DragonLord][Ground] Probe check: rootY={0:F2} feetY(computed)={1:F2} collider.bounds.min.y={2:F2} clearance={3:F2}m floor={4} normalY={5:F2} waterY={6:F1}",
                    transform.position.y, probeFeetY, ownCapsule.bounds.min.y, probeClearance,
                    FloorName(probeKind), probeNormal.y, probeWaterY));
            }
        }

        // The body capsule's two sphere centres and radius in world space, at
        // the given root pose.
        private bool GetCapsuleWorld(Vector3 pos, Quaternion rot, out Vector3 sphereA, out Vector3 sphereB,
                                     out float radius)
        {
            // Without a capsule, both centres sit at pos with radius 0 and the method returns
            // false.
            sphereA = pos;
            sphereB = pos;
            radius = 0f;
            CapsuleCollider capsule = ownCapsule;
            if (capsule == null)
            {
                return false;
            }
            // The radius is scaled by the larger of the two cross-axis scales, and the height by
            // the axis scale.
            Vector3 scale = capsule.transform.lossyScale;
            float sx = Mathf.Abs(scale.x);
            float sy = Mathf.Abs(scale.y);
            float sz = Mathf.Abs(scale.z);
            Vector3 axis;
            float axisScale, radiusScale;
            if (capsule.direction == 0)
            {
                axis = Vector3.right;
                axisScale = sx;
                radiusScale = Mathf.Max(sy, sz);
            }
            else if (capsule.direction == 1)
            {
                axis = Vector3.up;
                axisScale = sy;
                radiusScale = Mathf.Max(sx, sz);
            }
            else
            {
                axis = Vector3.forward;
                axisScale = sz;
                radiusScale = Mathf.Max(sx, sy);
            }
            radius = capsule.radius * radiusScale;
            // Height is at least the diameter. half is the offset of each sphere centre: radius 1
            // and height 5 give ±1.5 along the axis.
            float height = Mathf.Max(capsule.height * axisScale, radius * 2f);
            float half = height * 0.5f - radius;
            // The capsule's scaled centre is rotated by the root pose given. This matches because
            // CacheGroundComponents keeps only a capsule on the root.
            Vector3 centre = pos + rot * Vector3.Scale(capsule.center, scale);
            Vector3 worldAxis = rot * axis;
            sphereA = centre + worldAxis * half;
            sphereB = centre - worldAxis * half;
            return radius > 0.01f;
        }

        // Cast the body capsule (or a single ray without one) down from the
        // given pose, take the nearest hit that is not part of the body, and
        // decide what is below: terrain, a building piece, another object, or
        // deep water.
        private void ProbeGroundAt(Vector3 pos, Quaternion rot)
        {
            EnsureProbeMasks();
            // Stamped first, so EnsureProbeCurrent treats this frame and step as probed.
            probeFrame = Time.frameCount;
            probeFixedTime = Time.fixedTime;

            Vector3 sphereA, sphereB;
            float capsuleRadius;
            bool hasCapsule = GetCapsuleWorld(pos, rot, out sphereA, out sphereB, out capsuleRadius);
            // feetY is the lowest point of the capsule, or the root height for the ray.
            float feetY = hasCapsule ? Mathf.Min(sphereA.y, sphereB.y) - capsuleRadius : pos.y;
            // The cast capsule is narrowed by skin, which raises its bottom by the same amount, so
            // skin is subtracted back from the hit distance.
            float skin = hasCapsule
                ? Mathf.Clamp(capsuleRadius * ProbeRadiusShrink, 0.05f, 0.15f) : 0f;
            float castRadius = hasCapsule ? capsuleRadius - skin : 0f;
            // The cast starts ProbeLift higher, and that lift is subtracted from the hit distance
            // afterwards.
            Vector3 lift = Vector3.up * ProbeLift;
            float castDistance = 120.1f;
            int hitCount;
            if (hasCapsule && castRadius > 0.02f)
            {
                hitCount = Physics.CapsuleCastNonAlloc(sphereA + lift, sphereB + lift, castRadius, Vector3.down,
                    ProbeHits, castDistance, floorMask, QueryTriggerInteraction.Ignore);
            }
            else
            {
                hitCount = Physics.RaycastNonAlloc(pos + lift, Vector3.down, ProbeHits, castDistance,
                    floorMask, QueryTriggerInteraction.Ignore);
            }

            int nearest = -1;
            float nearestDistance = float.MaxValue;
            // The NonAlloc results come in no set order, so every hit is scanned for the nearest
            // one that is not part of the body.
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = ProbeHits[i].collider;
                if (hitCollider == null || hitCollider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (ProbeHits[i].distance < nearestDistance)
                {
                    nearestDistance = ProbeHits[i].distance;
                    nearest = i;
                }
            }

            bool hit = nearest >= 0;
            float groundClearance = FarClearance;
            float groundY = float.NegativeInfinity;
            Vector3 normal = Vector3.up;
            GroundFloor kind = GroundFloor.None;
            if (hit)
            {
                int layer = ProbeHits[nearest].collider.gameObject.layer;
                kind = layer == terrainLayer ? GroundFloor.Terrain
                    : layer == pieceLayer ? GroundFloor.Building
                    : GroundFloor.Object;
                // A hit at distance zero means the cast began inside something, so its normal is
                // not used.
                if (nearestDistance > 0.0001f)
                {
                    normal = ProbeHits[nearest].normal;
                }
                // A distance of 3.2 with lift 1 and skin 0.1 gives 2.1 m of clearance, and groundY
                // is feetY minus that.
                groundClearance = nearestDistance - ProbeLift - skin;
                groundY = feetY - groundClearance;
            }

            // −10000 stands for no water. The level is sampled only when nothing was hit or the
            // ground lies below sea level plus WaterProbeBand.
            float waterY = -10000f;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null)
            {
                float seaLevel = zones.m_waterLevel;
                if (!hit || groundY < seaLevel + WaterProbeBand)
                {
                    waterY = Floating.GetLiquidLevel(new Vector3(pos.x, seaLevel, pos.z), 1f, LiquidType.Water);
                }
            }

            float clearance, hoverClearance;
            // Water wins when a level exists, something was hit or the feet are within
            // ProbeMaxDistance of the water, and the water is deeper than DeepWaterDepth over the
            // ground. With no hit, groundY is −∞, so the depth test always passes.
            if (waterY > NoWater && (hit || feetY - waterY <= ProbeMaxDistance) && waterY - groundY > DeepWaterDepth)
            {
                kind = GroundFloor.Water;
                normal = Vector3.up;
                clearance = feetY - waterY;
                hoverClearance = clearance - WaterHoverMargin;
            }
            else if (hit)
            {
                clearance = groundClearance;
                hoverClearance = groundClearance;
            }
            else
            {
                // Nothing below within reach is reported as FarClearance with kind None.
                clearance = FarClearance;
                hoverClearance = FarClearance;
            }

            // All results are stored together at the end, so readers never see a half-updated
            // probe.
            probeFeetY = feetY;
            probeClearance = clearance;
            probeHoverClearance = hoverClearance;
            probeWaterY = waterY;
            probeNormal = normal;
            probeKind = kind;
        }

        // Find the body capsule and capture the prefab's own ground speeds
        // once, then fill in the ground riding values that are unset.
        private void CacheGroundComponents()
        {
            // The capsule comes from Character when there is one, otherwise from a CapsuleCollider
            // on this object.
            ownCapsule = cachedCharacter != null ? cachedCharacter.GetCollider() : GetComponent<CapsuleCollider>();
            // The probe's capsule math uses the root pose, so a capsule on a child is dropped and
            // the ray is used instead.
            if (ownCapsule != null && ownCapsule.transform != transform)
            {
                Debug.LogWarning("[DragonLord][Ground] Body capsule is not on the root object; ground probe falls back to a single ray");
                ownCapsule = null;
            }
            if (cachedCharacter == null)
            {
                return;
            }
            // Captured only once, because ApplyGroundMotionParams later overwrites these same
            // fields; a later capture would read the riding values.
            if (!groundParamsCaptured)
            {
                origSpeed = cachedCharacter.m_speed;
                origRunSpeed = cachedCharacter.m_runSpeed;
                origWalkSpeed = cachedCharacter.m_walkSpeed;
                origTurnSpeed = cachedCharacter.m_turnSpeed;
                origRunTurnSpeed = cachedCharacter.m_runTurnSpeed;
                groundParamsCaptured = true;
            }
            InitGroundTunablesFromCapture();

            string capsuleText = "none";
            if (ownCapsule != null)
            {
                capsuleText = "direction=" + ownCapsule.direction + " radius=" + ownCapsule.radius.ToString("F2")
                    + " height=" + ownCapsule.height.ToString("F2") + " center=" + ownCapsule.center.ToString("F2")
                    + " lossyScale=" + ownCapsule.transform.lossyScale.ToString("F2");
            }
            Debug.Log(string.Format("[DragonLord][Ground] Moder ground motion (prefab): speed={0:F2} run={1:F2} walk={2:F2} turn={3:F1} runTurn={4:F1} accel={5:F2} canSwim={6} swimDepth={7:F2}",
                origSpeed, origRunSpeed, origWalkSpeed, origTurnSpeed, origRunTurnSpeed,
                cachedCharacter.m_acceleration, cachedCharacter.m_canSwim, cachedCharacter.m_swimDepth));
            Debug.Log(string.Format("[DragonLord][Ground] Ground riding values in use: walk={0:F2} run={1:F2} back={2:F2} turn={3:F1} runTurn={4:F1}; body capsule: {5}",
                GroundWalkSpeed, GroundRunSpeed, GroundBackSpeed, GroundTurnSpeed, GroundRunTurnSpeed, capsuleText));
        }

        // A negative ground value means "not set": derive it from the
        // captured prefab speeds.
        private void InitGroundTunablesFromCapture()
        {
            if (!groundParamsCaptured)
            {
                return;
            }
            // Only negative values are replaced. With origSpeed 4 and origWalkSpeed 1.5, back
            // speed becomes min(1.5, 2) = 1.5. With origWalkSpeed 0, it becomes 2.
            if (GroundWalkSpeed < 0f)
            {
                GroundWalkSpeed = origSpeed;
            }
            if (GroundRunSpeed < 0f)
            {
                // The run speed and both turn speeds have lower bounds taken from the Min
                // defaults.
                GroundRunSpeed = Mathf.Max(origRunSpeed, MinDefaultRunSpeed);
            }
            if (GroundBackSpeed < 0f)
            {
                float halfSpeed = Mathf.Max(0.5f, origSpeed * 0.5f);
                GroundBackSpeed = origWalkSpeed > 0.1f ? Mathf.Min(origWalkSpeed, halfSpeed) : halfSpeed;
            }
            if (GroundTurnSpeed < 0f)
            {
                GroundTurnSpeed = Mathf.Max(origTurnSpeed, MinDefaultTurnSpeed);
            }
            if (GroundRunTurnSpeed < 0f)
            {
                GroundRunTurnSpeed = Mathf.Max(origRunTurnSpeed, MinDefaultTurnSpeed);
            }
        }

        private static float TimeToTurn90(float turnSpeed)
        {
            // Returns 180 divided by the turn speed, with the speed clamped to at least 1; a speed
            // of 60 gives 3.
            return 180f / Mathf.Max(turnSpeed, 1f);
        }

        // Keep the monster AI from falling asleep under the rider.
        private void ClearMonsterAISleep()
        {
            if (cachedMonsterAI == null)
            {
                return;
            }
            // The old values are kept only for the log line.
            bool wasSleeping = cachedMonsterAI.m_sleeping;
            float wasDistance = cachedMonsterAI.m_fallAsleepDistance;
            cachedMonsterAI.m_sleeping = false;
            cachedMonsterAI.m_fallAsleepDistance = 0f;
            Debug.Log(string.Format("[DragonLord][Ground] MonsterAI sleep fields cleared: m_sleeping {0} -> False, m_fallAsleepDistance {1:F1} -> 0",
                wasSleeping, wasDistance));
        }

        private string DescribeMotionGates()
        {
            if (cachedCharacter == null)
            {
                return "no Character";
            }
            // Builds a one-line summary of the flags that gate movement, for logging.
            bool sleeping = cachedMonsterAI != null && cachedMonsterAI.IsSleeping();
            return "sleeping=" + sleeping + " canMove=" + cachedCharacter.CanMove()
                + " swimming=" + cachedCharacter.IsSwimming() + " flying=" + cachedCharacter.m_flying;
        }

        // Write the ground riding values into Character's own speed fields.
        private void ApplyGroundMotionParams()
        {
            // Nothing is written until the prefab speeds have been captured, so the originals are
            // never overwritten first.
            if (cachedCharacter == null || !groundParamsCaptured)
            {
                return;
            }
            cachedCharacter.m_speed = GroundWalkSpeed;
            cachedCharacter.m_runSpeed = GroundRunSpeed;
            // Character's walk-speed field receives the backward riding speed.
            cachedCharacter.m_walkSpeed = GroundBackSpeed;
            cachedCharacter.m_turnSpeed = GroundTurnSpeed;
            cachedCharacter.m_runTurnSpeed = GroundRunTurnSpeed;
            // Records that Character now carries the riding values rather than the prefab's.
            groundParamsApplied = true;
        }
    }
}
