using System;
using BepInEx;
using UnityEngine;

namespace DragonLord
{
    public partial class DragonLordMount
    {
    public bool IsAirborne
    {
        get
        {
            return currentState == MountState.Flying
                || currentState == MountState.FreeFlight
                || currentState == MountState.Landing;
        }
    }

    public bool BrainActive
    {
        get { return brain != null && DragonBrain.Enabled && summonFinished; }
    }

    public static bool OwnsFlight()
    {
        if (Instance == null) return false;
        MountState state = Instance.currentState;
        if (state == MountState.Flying || state == MountState.FreeFlight) return true;
        // A landing owns the flight only while the rider stays on.
        return state == MountState.Landing && Instance.landingKeepsRider;
    }

    public static bool OwnsMotion()
    {
        if (Instance == null) return false;
        if (OwnsFlight()) return true;
        if (Instance.GroundRideOwnsMotion()) return true;
        // On the ground, motion is owned only while the brain is running.
        return Instance.currentState == MountState.Grounded && Instance.BrainActive;
    }

    public static bool IsMounted()
    {
        if (Instance == null) return false;
        return Instance.currentState == MountState.Mounted
            || Instance.currentState == MountState.Flying
            || (Instance.currentState == MountState.Landing && Instance.landingKeepsRider);
    }

    public static bool RiderProtected()
    {
        // The rider also stays protected for a grace time after leaving the saddle.
        return IsMounted() || Time.time < RiderGraceUntil;
    }

    public static void NoteTreeHit()
    {
        treeGuardUntil = Time.time + TreeGuardSeconds;
    }

    public static bool OwnerShielded(HitData hit)
    {
        // Only tree hits are covered, and only for TreeGuardSeconds after the last NoteTreeHit.
        return OwnerSafeguards && hit != null
            && hit.m_hitType == HitData.HitType.Tree
            && Time.time < treeGuardUntil;
    }

    public static bool IsFlying()
    {
        if (Instance == null) return false;
        return Instance.currentState == MountState.Flying;
    }

    public static bool IsLandingMounted()
    {
        if (Instance == null) return false;
        return Instance.currentState == MountState.Landing && Instance.landingKeepsRider;
    }

    public bool DiveBombActive
    {
        get { return diveStage != DiveStage.None; }
    }

    public string DiveStatus
    {
        get
        {
            switch (diveStage)
            {
                case DiveStage.Rise:
                    return diveBig ? "CODE RED: climbing" : "Dive bomb: climbing";
                case DiveStage.Over:
                    return diveBig ? "CODE RED: over the spot" : "Dive bomb: over the spot";
                case DiveStage.Plunge:
                    return diveBig ? "CODE RED!" : "Dive bomb!";
                case DiveStage.Recover:
                    return diveBig ? "CODE RED: on the ground" : "Dive bomb: on the ground";
                default:
                    return "";
            }
        }
    }

    private void HandleRiderMoves()
    {
        // The tail sweep key; with Shift held it asks for a dive bomb instead.
        KeyCode key = DragonLordPlugin.TailSweepKey != null
            ? DragonLordPlugin.TailSweepKey.Value : KeyCode.Mouse2;
        if (key == KeyCode.None || !Input.GetKeyDown(key)) return;
        if (DragonLordPlugin.IsGuiOpen()) return;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            string refusal;
            // A refusal of null means nothing to tell the rider, so only the log and the message
            // are skipped then.
            if (!RequestDiveBomb("Shift + " + key + " pressed by the rider", out refusal)
                && refusal != null)
            {
                TellRider(DragonShouts.DisplayName + ": " + refusal);
                Debug.Log("[DragonLord][Dive] dive bomb asked for by the rider refused: " + refusal);
            }
            return;
        }
        string why;
        if (!RequestTailSweep(0, key + " pressed by the rider", true, out why)
            && why != null && why != "not yet")
        {
            TellRider(DragonShouts.DisplayName + ": " + why);
        }
    }

    // ---- Dive bomb and Code Red ----

    /// <summary>
    /// A dive bomb at the spot under the crosshair: the dragon climbs above
    /// the spot, dives, and lands there with the blast of
    /// <see cref="DiveBlastOf"/>. False when it is off, still busy, or there
    /// is nowhere to dive to. The refusal, when there is one, says why.
    /// </summary>
    public bool RequestDiveBomb(string why, out string refusal)
    {
        return RequestDive(why, false, out refusal);
    }

    /// <summary>
    /// The big one: a Code Red, a dive with the Code Red blast, crater and
    /// fires. Refused while a rider sits on the dragon (<see cref="DiveAllowed"/>).
    /// </summary>
    public bool RequestCodeRed(string why, out string refusal)
    {
        return RequestDive(why, true, out refusal);
    }

    /// <summary>
    /// Whether the dragon could start a Code Red right now. The refusal, when
    /// there is one, says why.
    /// </summary>
    public bool CodeRedPossible(out string refusal)
    {
        return DiveAllowed(true, out refusal);
    }

    /// <summary>
    /// The blast radius of a dive: 15 to 50 m for a Code Red, the
    /// DiveBlastRadius value (5 to 40 m) otherwise.
    /// </summary>
    public static float DiveBlastOf(bool big)
    {
        // The settings are clamped here, so a value out of range in the configuration still gives
        // a blast within these limits.
        return big
            ? Mathf.Clamp(CodeRedBlast, 15f, 50f)
            : Mathf.Clamp(DiveBlastRadius, 5f, 40f);
    }

    private bool RequestDive(string why, bool big, out string refusal)
    {
        refusal = null;
        try
        {
            return TryStartDive(why, big, out refusal);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DragonLord][Dive] could not start a dive bomb: " + e.Message);
            // Once a dive has started, EndDive undoes everything it set; before that, only the
            // reins taken for the dive are handed back.
            if (diveStage != DiveStage.None)
            {
                EndDive("an error at the start");
            }
            else if (diveTookReins)
            {
                diveTookReins = false;
                if (reinsTaken && !reinsPilotOnly && HasRider) SetReins(false, false);
            }
            refusal = "can't right now";
            return false;
        }
    }

    private bool DiveAllowed(bool big, out string refusal)
    {
        refusal = null;
        if (!DiveBomb) { refusal = "the dive bomb is switched off"; return false; }
        if (big && !CodeRed) { refusal = "Code Red is switched off"; return false; }
        // Asking for a dive bomb during a dive gives no refusal text, so the rider sees no message
        // for a repeat key press.
        if (diveStage != DiveStage.None) { refusal = big ? "in the middle of a dive" : null; return false; }
        // Only the Code Red is refused while a rider sits on the dragon; a
        // dive bomb takes the reins for the dive instead (TryStartDive).
        if (big && HasRider) { refusal = "not with you on its back. Get off first"; return false; }
        if (!summonFinished || currentState == MountState.Summoning)
        {
            refusal = "still arriving"; return false;
        }

        float now = Time.time;
        // The pause between dives is never under 1 s.
        if (now - lastDiveEnd < Mathf.Clamp(DiveCooldown,
                1f, 120f)) { refusal = "not yet"; return false; }

        // No dive while a tail sweep or a roll is still under way.
        if (tailDir != 0 || rollDir != 0) { refusal = "not yet"; return false; }
        bool onGround = currentState == MountState.Grounded
            || currentState == MountState.Mounted;
        bool airborne = currentState == MountState.Flying
            || currentState == MountState.FreeFlight;
        Player player = Player.m_localPlayer;
        if (!onGround && !airborne) { refusal = "can't right now"; return false; }
        if (cachedRigidbody == null || player == null || player.IsDead() || player.InInterior())
        { refusal = "can't right now"; return false; }
        // A grounded dragon with a kinematic body cannot be moved by the dive.
        if (currentState == MountState.Grounded && cachedRigidbody.isKinematic)
        { refusal = "can't right now"; return false; }
        if (melee != null && melee.IsCarrying) { refusal = "has its claws full"; return false; }

        if (riderAutoDescend || (brain != null && brain.RiderLandingActive))
        { refusal = "is landing"; return false; }
        DragonCombat combat = DragonCombat.Instance;
        if (combat != null && combat.RampageActive) { refusal = "is on a rampage"; return false; }
        return true;
    }

    /// <summary>
    /// Starts a dive if it can: a spot under the rider's crosshair the dive
    /// can reach, then a climb above it, a dive, and the blast; Code Red when
    /// <paramref name="big"/>. From the ground it takes off first; from the
    /// air it climbs from where it is.
    /// </summary>
    private bool TryStartDive(string why, bool big, out string refusal)
    {
        if (!DiveAllowed(big, out refusal)) return false;
        float now = Time.time;
        bool onGround = currentState == MountState.Grounded
            || currentState == MountState.Mounted;
        Player player = Player.m_localPlayer;

        Vector3 spot;
        if (!DiveSpotUnderCrosshair(player, big, out spot))
        { refusal = "sees nowhere to dive"; return false; }

        // A dive order ends any show the brain is putting on.
        if (brain != null && brain.ShowActive)
        {
            brain.EndShow("a dive bomb was ordered");
        }

        // With a rider aboard, the dragon takes the reins for the dive.
        bool hadRider = HasRider;
        diveTookReins = false;
        if (hadRider)
        {
            SetReins(true, false);
            // If the reins did not come to the dragon, or only for piloting, the dive is not
            // started.
            if (!reinsTaken || reinsPilotOnly)
            {
                refusal = "can't right now";
                return false;
            }
            diveTookReins = true;
        }

        if (onGround && !TakeOff())
        {
            // A failed take-off hands back the reins that were just taken.
            if (hadRider) { diveTookReins = false; SetReins(false, false); }
            refusal = "can't take off here";
            return false;
        }

        Vector3 drop = transform.position;
        diveStage = DiveStage.Rise;
        diveBig = big;
        diveStart = now;
        diveStageStart = now;
        diveTarget = spot;
        // The top of the climb is the dive height above the spot, times the Code Red height factor
        // for a Code Red, and never below the dragon. For example, a 40 m dive height and a factor
        // of 2 give 80 m above the spot.
        diveTopY = Mathf.Max(spot.y + Mathf.Clamp(DiveHeight, 20f, 150f)
            * (big ? Mathf.Clamp(CodeRedHeight, 1f, 3f) : 1f), drop.y);
        diveFiring = false;
        diveAiming = false;
        diveRoared = false;
        diveGroundRoared = false;
        diveRoarMissed = false;
        diveWhy = why ?? "";
        // The previous steering is cleared, so nothing of it carries into the climb.
        pilot = default;

        Roar();
        Vector3 toSpot = spot - drop;
        toSpot.y = 0f;
        Vector3 toPlayer = spot - player.transform.position;
        toPlayer.y = 0f;
        Debug.Log("[DragonLord][Dive] " + (big ? "CODE RED" : "DIVE BOMB") + " (" + diveWhy
            + "; " + (hadRider ? "rider aboard: the dragon takes the reins" : "no rider")
            + ", " + (onGround ? "from the ground" : "in the air")
            + "): the spot is " + toSpot.magnitude.ToString("F0") + " m away and "
            + (spot.y - drop.y).ToString("F0") + " m " + (spot.y >= drop.y ? "above" : "below")
            + " it, " + toPlayer.magnitude.ToString("F0") + " m from the player, the dive"
            + " starts " + (diveTopY - spot.y).ToString("F0") + " m over the spot, fall "
            + Mathf.Clamp(DiveSpeed, 20f, 90f).ToString("F0")
                + " m/s, blast " + DiveBlastOf(big).ToString("F0") + " m"
            + (big ? ", " + Mathf.Clamp(CodeRedDamage, 1f, 100f).ToString("F0")
                + " times the damage" : ""));
        return true;
    }

    /// <summary>
    /// Breaks off a dive that is still climbing or still over the spot.
    /// False once the plunge has started or the dragon is on the ground.
    /// </summary>
    public bool CancelDiveBomb(string why)
    {
        if (diveStage != DiveStage.Rise && diveStage != DiveStage.Over) return false;
        EndDive(why);
        return true;
    }

    /// <summary>
    /// The spot a dive comes down on: the nearest hit of the ray from the
    /// camera through the middle of the screen (the dragon itself and what
    /// lies before the rider are skipped), brought down to the surface below
    /// it and never below the water. False when there is nowhere to dive to.
    /// </summary>
    private bool DiveSpotUnderCrosshair(Player player, bool big, out Vector3 spot)
    {
        spot = Vector3.zero;
        GameCamera cam = GameCamera.instance;
        if (cam == null || player == null) return false;
        if (diveAimMask == 0)
        {
            // The terrain, the static world, building pieces and vehicles.
            diveAimMask = LayerMask.GetMask(
                "terrain", "Default", "static_solid",
                "Default_small", "piece", "vehicle");
        }

        Vector3 origin = cam.transform.position;
        Vector3 fwd = cam.transform.forward;
        Vector3 pos = player.transform.position;
        float dist = Mathf.Clamp(DiveMaxDistance, 20f, 77f);
        // A Code Red comes down clear of its own blast.
        float minDist = big ? DiveBlastOf(true) + CodeRedKeepOff : DiveKeepOff;
        if (big)
        {
            // The reach is raised to at least 5 m past the minimum, so a Code Red can reach a spot
            // clear of its own blast, still within the 77 m cap.
            dist = Mathf.Clamp(Mathf.Max(dist, minDist + 5f),
                20f, 77f);
        }

        // Hits on the dragon itself are skipped.
        Transform self = transform;
        bool found = false;
        Vector3 pick = Vector3.zero;
        float pickDist = float.MaxValue;
        // Hits between the camera and the rider are skipped too.
        float riderAhead = HasRider
            ? Mathf.Max(0f, Vector3.Dot(pos - origin, fwd) - 3f) : 0f;
        int hitCount = Physics.RaycastNonAlloc(origin, fwd, DiveAimHits, 400f,
            diveAimMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            Collider hitCollider = DiveAimHits[i].collider;
            if (hitCollider == null || hitCollider.transform.IsChildOf(self)
                || DiveAimHits[i].distance >= pickDist
                || DiveAimHits[i].distance < riderAhead) continue;
            pickDist = DiveAimHits[i].distance;
            pick = DiveAimHits[i].point;
            found = true;
        }

        // With nothing hit, the spot lies straight ahead at the full distance.
        Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
        if (!found)
        {
            // Looking almost straight up or down, there is no flat direction to place a spot
            // along.
            if (flat.sqrMagnitude < 0.01f) return false;
            pick = pos + flat.normalized * dist;
        }

        Vector3 toPick = pick - pos;
        toPick.y = 0f;
        float groundDist = toPick.magnitude;
        // A spot too far is pulled in; one too close, with no rider, is
        // pushed out ahead to the minimum distance.
        if (groundDist > dist)
        {
            pick = pos + toPick / groundDist * dist;
            // A moved spot is no longer on the hit surface, so it is probed against the terrain
            // instead.
            found = false;
        }
        else if (!HasRider && groundDist < minDist)
        {
            Vector3 beyond = groundDist > 0.5f ? toPick / groundDist
                : (flat.sqrMagnitude > 0.01f ? flat.normalized : player.transform.forward);
            pick = pos + beyond * minDist;
            found = false;
        }

        // A hit is probed from just above it; any other spot is probed
        // against the terrain from high up.
        float fromY = found ? pick.y + 3f : Mathf.Max(pick.y, pos.y) + 150f;
        int groundMask = found ? diveAimMask : LayerMask.GetMask("terrain");
        RaycastHit groundHit;
        if (Physics.Raycast(
            new Vector3(pick.x, fromY, pick.z), Vector3.down, out groundHit,
            600f, groundMask, QueryTriggerInteraction.Ignore)
            && !groundHit.collider.transform.IsChildOf(self))
        {
            pick.y = groundHit.point.y;
        }
        else
        {
            // No surface found: fall back to the zone's ground height.
            float groundY;
            if (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGroundHeight(pick, out groundY)) return false;
            pick.y = groundY;
        }
        // Never below the water.
        if (ZoneSystem.instance != null && pick.y < ZoneSystem.instance.m_waterLevel)
        {
            pick.y = ZoneSystem.instance.m_waterLevel;
        }

        // A spot with a NaN coordinate is refused rather than steered towards.
        if (float.IsNaN(pick.x) || float.IsNaN(pick.y) || float.IsNaN(pick.z)) return false;
        spot = pick;
        return true;
    }

    private void UpdateDive()
    {
        // A pending crater settle runs once its time is up.
        if (craterSettleAt > 0f && Time.time >= craterSettleAt)
        {
            SettleCrater();
        }
        // A crater that could not be dug yet is tried again for a while.
        if (craterTryUntil > 0f && Time.time >= craterTryNext)
        {
            TryCraterAgain();
        }
        if (diveStage == DiveStage.None) return;
        try
        {
            DiveTick(Time.time);
        }
        catch (Exception e)
        {
            // An error ends the dive where it is.
            Debug.LogError("[DragonLord][Dive] the dive bomb failed and was called off: " + e);
            EndDive("an error");
        }
    }

    private void DiveTick(float now)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || cachedRigidbody == null)
        {
            EndDive("the player is gone");
            return;
        }
        // A dive that took the reins ends once they are no longer the dragon's.
        if (diveTookReins
            && (!HasRider || !reinsTaken || reinsPilotOnly))
        {
            EndDive("the reins are no longer the dragon's");
            return;
        }
        bool flying = currentState == MountState.Flying
            || currentState == MountState.FreeFlight;
        bool onGround = currentState == MountState.Grounded
            || currentState == MountState.Mounted;

        if (diveStage == DiveStage.Recover)
        {
            // In the Recover stage the dragon must stay on the ground; leaving it ends the dive.
            if (!onGround) EndDive("it left the ground");
            else DiveRecover(now);
            return;
        }
        if (!flying)
        {
            EndDive("state " + currentState);
            return;
        }
        // Half a second into the dive, a flight key from the rider hands the
        // reins back, except during the plunge.
        if (diveStage != DiveStage.Plunge && diveTookReins
            && now - diveStart > DiveKeyGrace && RiderFlightKeyDown())
        {
            TellRider(DragonShouts.DisplayName + ": the reins are yours");
            EndDive("the rider took the controls");
            return;
        }

        Vector3 pos = transform.position;
        Vector3 toSpot = diveTarget - pos;
        toSpot.y = 0f;
        float hdist = toSpot.magnitude;
        Vector3 dir = Quaternion.Euler(0f, currentYaw, 0f) * Vector3.forward;
        // Straight over the spot the direction to it is meaningless, so the dragon keeps its
        // current heading.
        Vector3 want = hdist > 0.5f ? toSpot / hdist : dir;
        float angle = Vector3.Angle(dir, want);
        // speedScale values are ratios of this reference speed; the floor of 1 keeps the division
        // finite when the thrust speed is zero.
        float speedRef = Mathf.Max(thrustSpeed * 2f, 1f);

        // The ground can rise between the take-off and the plunge: keep
        // the top of the climb at least 14 m above it now.
        float clearance = Mathf.Max(0f, probeClearance);
        if (clearance < DiveLowClearance)
        {
            // The top of the climb is only ever raised, never lowered, so it keeps the highest
            // height that any earlier frame needed.
            diveTopY = Mathf.Max(diveTopY, pos.y + (DiveLowClearance - clearance));
        }
        float rise = diveTopY - pos.y;

        DragonPilotInput input = default;
        switch (diveStage)
        {
            case DiveStage.Rise:
            {
                if (rise <= 1.5f)
                {
                    SetDiveStage(DiveStage.Over, now);
                    // Falls straight into the Over stage in the same frame, so a climb that
                    // already ends high enough loses no frame of piloting.
                    goto case DiveStage.Over;
                }
                if (now - diveStageStart > DiveRiseTimeout) { EndDive("the climb took too long"); return; }
                // Climb at the angle that reaches the top over the spot,
                // steeper while the nose still points away from it.
                float climb = Mathf.Atan2(rise, Mathf.Max(hdist - 5f, 1f)) * Mathf.Rad2Deg;
                climb = Mathf.Clamp(climb, 25f, 85f);
                // The climb steepens towards 88 degrees as the nose points farther from the spot,
                // reaching it once the angle is 50 degrees past the threshold.
                float grad = Mathf.Lerp(climb, 88f,
                    Mathf.Clamp01((angle - 20f) / 50f));
                input.thrust = true;
                input.pitch = grad;
                input.hasHeading = true;
                input.heading = want;
                input.faceHeading = true;
                input.attackRun = true;
                input.speedScale = Mathf.Clamp(DiveClimbSpeed,
                    10f, 60f) / speedRef;
                break;
            }
            case DiveStage.Over:
            {
                Vector3 vel = cachedRigidbody.linearVelocity;
                vel.y = 0f;
                float speed = vel.magnitude;
                // The drop begins only once the dragon is within 5 m of the spot and has slowed to
                // 10 m/s or less.
                bool settled = hdist <= DiveOverRadius && speed <= DiveOverSpeed;
                // On time-out a dive bomb still drops if it is close enough
                // for its height; a Code Red does not.
                bool timedOut = now - diveStageStart > DiveOverTimeout;
                // A dive bomb that runs out of time still drops if its distance from the spot is
                // under half its height above it. For example, from 60 m up it drops within 30 m.
                bool drifted = !diveBig && timedOut
                    && hdist < (pos.y - diveTarget.y) * 0.5f;
                if (settled || drifted)
                {
                    // A Code Red is called off when the player is inside its
                    // blast or a rider is aboard.
                    Vector3 toPlayer = player.transform.position - diveTarget;
                    toPlayer.y = 0f;
                    // The 3 m margin keeps a player standing right at the edge of the blast
                    // outside it.
                    if (diveBig && (HasRider || toPlayer.magnitude < DiveBlastOf(true) + CodeRedCallOff))
                    {
                        TellRider(DragonShouts.DisplayName + ": Code Red called off. You are too close");
                        EndDive("the player is inside the blast");
                        return;
                    }
                    diveFellFrom = pos.y;
                    SetDiveStage(DiveStage.Plunge, now);
                    // Falls into the plunge in the same frame, so the drop starts from the height
                    // recorded in diveFellFrom just above.
                    goto case DiveStage.Plunge;
                }
                if (timedOut)
                {
                    if (diveBig)
                    {
                        TellRider(DragonShouts.DisplayName + ": Code Red called off. It could not get over the spot");
                    }
                    EndDive("it could not get over the spot");
                    return;
                }
                float overSpeed = Mathf.Min(Mathf.Clamp(DiveCruiseSpeed, 10f, 60f),
                    Mathf.Max(3f, hdist * 1.1f));
                // Slows the approach by up to 65% while the nose points away from the spot, so the
                // dragon turns instead of overshooting.
                overSpeed *= 1f - 0.65f * Mathf.Clamp01((angle - 25f) / 65f);
                input.thrust = hdist > 2.5f;
                input.brake = !input.thrust;
                input.hasHeading = true;
                input.heading = want;
                input.faceHeading = true;
                input.attackRun = true;
                input.speedScale = overSpeed / speedRef;
                // Hold the height the plunge will start from.
                input.vertical = Mathf.Clamp(rise * 0.35f, -1f, 1f);
                break;
            }
            case DiveStage.Plunge:
            {
                float fall = Mathf.Clamp(DiveSpeed, 20f, 90f);
                // The time a straight fall at the plunge speed would take; the plunge is given
                // four seconds beyond it. For example, a 90 m drop at 30 m/s gives 3 s, so the
                // dive is ended after 7 s in the plunge.
                float ideal = Mathf.Max(0f, diveFellFrom - diveTarget.y) / fall;
                if (now - diveStageStart > ideal + 4f)
                {
                    EndDive("the fall did not reach the ground");
                    return;
                }
                if (!diveRoared) { diveRoared = true; Roar(); }
                input.plunge = true;
                input.plungeTarget = diveTarget;
                input.sprint = true;
                input.attackRun = true;
                // Divides out the sprint multiplier, since sprint is on during the plunge, so the
                // dragon falls at the dive speed.
                input.speedScale = fall / (speedRef * Mathf.Max(0.1f, sprintMultiplier));
                // The breath fires once the dragon is within DiveFireFrom
                // (times the Code Red height factor) of the ground.
                float fireHeight = Mathf.Clamp(DiveFireFrom, 0f, 400f)
                    * (diveBig ? Mathf.Clamp(CodeRedHeight, 1f, 3f) : 1f);
                // Fire starts only at a firing height above half a metre and only when the ground
                // is within that height.
                bool onFire = fireHeight > 0.5f
                    && clearance <= fireHeight
                    && breath != null && DragonBreath.Enabled;
                Vector3 mouth = headBone != null ? headBone.position : pos + Vector3.up * 4f;
                Vector3 aim = diveTarget - mouth;
                // Too close to the target to have a direction, the breath points straight down.
                aim = (aim.sqrMagnitude > 1f ? aim.normalized : Vector3.down);
                DiveFire(onFire, aim, true);
                break;
            }
        }

        pilot = input;
    }

    /// <summary>
    /// Logs a dive stage change with how far the dragon is from the spot,
    /// and records the new stage and when it started.
    /// </summary>
    private void SetDiveStage(DiveStage next, float now)
    {
        Vector3 pos = transform.position;
        Vector3 toSpot = diveTarget - pos;
        toSpot.y = 0f;
        Debug.Log("[DragonLord][Dive] " + diveStage + " -> " + next + " after "
            + (now - diveStart).ToString("F1") + " s: " + toSpot.magnitude.ToString("F0")
            + " m from the spot (flat), " + (pos.y - diveTarget.y).ToString("F0")
            + " m above it, clearance " + Mathf.Max(0f, probeClearance).ToString("F0") + " m");
        diveStage = next;
        diveStageStart = now;
    }

    /// <summary>
    /// Switches the breath on or off during a dive; with
    /// <paramref name="keepAim"/> the aim is kept while the fire is off.
    /// </summary>
    private void DiveFire(bool on, Vector3 aim, bool keepAim)
    {
        if (on && breath != null && DragonBreath.Enabled)
        {
            SetAim(true, aim);
            diveAiming = true;
            breath.SetFiring(true, aim);
            diveFiring = true;
            return;
        }
        if (diveFiring)
        {
            diveFiring = false;
            if (breath != null) breath.SetFiring(false, Vector3.zero);
        }
        if (keepAim && aim.sqrMagnitude > 0.01f)
        {
            SetAim(true, aim);
            diveAiming = true;
        }
        else if (diveAiming)
        {
            diveAiming = false;
            SetAim(false, Vector3.zero);
        }
    }

    /// <summary>
    /// Caps the falling speed of the plunge so the remaining drop to the
    /// floor takes at least two frames.
    /// </summary>
    private void PlungeLimit(float hover, float dt)
    {
        if (flightVel.y >= 0f) return;
        float floor = Mathf.Max(0f, hover - FloorSkin);
        // The small floor on dt keeps the division finite when a frame reports no time.
        float minTime = Mathf.Max(dt, 0.0001f) * 2f;
        // The largest falling speed that still needs two frames to cover what is left down to the
        // floor. For example, 6 m to the floor at 0.02 s a frame caps the fall at 150 m/s.
        float max = floor / minTime;
        if (-flightVel.y > max)
        {
            flightVel.y = -max;
            // Zeroing the smoothing reference stops the damping from pushing the capped speed back
            // up next frame.
            velocitySmoothRef.y = 0f;
        }
    }

    /// <summary>
    /// The height at which the plunge starts pulling out of the drop for a
    /// fall at the given speed: at least 12 m.
    /// </summary>
    private static float PlungePullHeight(float realSpeed)
    {
        // For example, a 40 m/s fall pulls out from 18 m, and anything slower than about 26.7 m/s
        // from 12 m.
        return Mathf.Max(PlungePullMin, PlungePullSeconds * realSpeed);
    }

    /// <summary>
    /// The nose shown during a plunge: nosed down above the pull-out height
    /// (PlungePullHeight), and level by 40% of it.
    /// </summary>
    private static float PlungeShownPitch(float hover, float realSpeed)
    {
        float pullHeight = PlungePullHeight(realSpeed);
        // Full nose-down at or above the pull height, level at or below 40% of it. For example,
        // with a 20 m pull height the nose is level from 8 m down and fully down from 20 m up.
        return PlungeNose * Mathf.InverseLerp(pullHeight * 0.4f, pullHeight, hover);
    }

    /// <summary>
    /// Ends the plunge with the impact once the dragon is close enough to the
    /// ground or the water, or already resting on the ground. It lands only on
    /// a slope no steeper than TouchdownMaxSlope and never on water.
    /// </summary>
    private void PlungeTouchdown()
    {
        if (diveStage != DiveStage.Plunge) return;
        bool sea = probeKind == GroundFloor.Water;
        float touchDist = sea ? probeHoverClearance : probeClearance;
        // Resting counts only when the dragon is on the ground, its body is awake and the floor is
        // within 1.5 m.
        bool resting = !sea && cachedCharacter != null && cachedRigidbody != null
            && cachedCharacter.IsOnGround() && !cachedRigidbody.IsSleeping()
            && probeClearance <= ContactClearanceMax;
        if (touchDist > PlungeTouch && !resting) return;
        // The slope angle from the ground normal. For example, a normal with an upward part of
        // 0.87 gives about 30 degrees.
        float slope = Mathf.Acos(Mathf.Clamp01(probeNormal.y)) * Mathf.Rad2Deg;
        try
        {
            // Water never allows a landing; the dragon then blasts and flies on.
            DiveImpact(!sea && slope <= TouchdownMaxSlope,
                sea ? "deep water" : "a slope of " + slope.ToString("F0") + " degrees");
        }
        catch (Exception e)
        {
            Debug.LogError("[DragonLord][Dive] the impact failed: " + e);
            EndDive("an error at the impact");
        }
    }

    /// <summary>
    /// The dragon reaches the ground or the sea: it lands when it may
    /// (<see cref="CompleteLanding"/>), the blast goes off, a crater is dug
    /// and the ground set on fire. Without a landing the dive ends there;
    /// after one the dragon recovers on the ground.
    /// </summary>
    private void DiveImpact(bool land, string whyNot)
    {
        float now = Time.time;
        Vector3 pos = transform.position;
        // The impact is at the feet (or on the water), not at the body.
        pos.y = probeKind == GroundFloor.Water
            ? probeWaterY
            : probeFeetY - Mathf.Max(0f, probeClearance);
        float fell = diveFellFrom - pos.y;
        float secs = now - diveStageStart;
        Vector3 toSpot = diveTarget - pos;
        toSpot.y = 0f;
        Vector3 front = Quaternion.Euler(0f, currentYaw, 0f) * Vector3.forward;

        // The breath stops before anything that replaces the flight runs.
        DiveFire(false, Vector3.zero, false);

        if (land)
        {
            landReason = "dive bomb";
            landBlendOnce = DiveLandBlend;
            CompleteLanding();
            // CompleteLanding may leave the dragon still in the air, so whether it landed is read
            // back from the state rather than assumed.
            land = currentState == MountState.Grounded
                || currentState == MountState.Mounted;
            thudAt = -1f;
        }
        if (!land)
        {
            // Without a landing the dragon flies on, so the dive's steering and its downward speed
            // are cleared before the blast.
            pilot = default;
            flightVel.y = 0f;
            velocitySmoothRef.y = 0f;
        }

        bool big = diveBig;
        float blast = DiveBlastOf(big);
        DragonBlast.Look look = default(DragonBlast.Look);
        look.Size = big ? CodeRedLook : Mathf.Clamp(DiveBlastLook, 0.5f, 4f);
        look.Height = DiveBlastTall;
        look.Flash = Mathf.Clamp(DiveFlash * (big ? 1.6f : 1f), 0f, 1.5f);
        look.Shake = Mathf.Clamp(DiveShake * (big ? 1.5f : 1f), 0f, 2f);
        look.ShockSpeed = DiveShockSpeed;
        DragonBlast.Detonate(pos, blast, look);

        try
        {
            EnsureTailFx();
            SpawnTailFx(tailRingFx, pos);
            PlayThud();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DragonLord][Dive] the dust ring could not be shown: " + e.Message);
        }

        bool craterMade = false;
        bool craterLater = false;
        string craterResult = "it did not land";
        Vector3 craterPoint = pos;
        float reach = 0f;
        float craterSize = big ? CodeRedCraterSize : DiveCraterSize;
        float craterDepth = big ? CodeRedCraterDepth : DiveCraterDepth;
        // Any crater retry still pending from an earlier dive is dropped here; it is set again
        // below only when this impact asks for one.
        craterTryUntil = -1f;
        if (land)
        {
            try
            {
                craterMade = TryDigCrater(pos, craterSize, craterDepth,
                    out craterPoint, out reach, out craterResult, out craterLater);
            }
            catch (Exception e)
            {
                craterLater = false;
                craterResult = "it failed: " + e.Message;
                Debug.LogWarning("[DragonLord][Dive] the crater could not be made: " + e);
            }
        }

        // Inside a player base the fires stay out unless burning player
        // buildings is allowed.
        bool sheltered = !DragonBreath.burnPlayerBuildings
            && EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase,
                blast + DiveBaseMargin) != null;
        int blastCount = 0;
        int blastObjects = 0;
        string blastCrowd = "";
        try
        {
            DiveBlastHits(pos, blast, sheltered, big, out blastCount,
                out blastObjects, out blastCrowd);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DragonLord][Dive] the blast's damage failed: " + e.Message);
        }

        int ignited = 0;
        int fires = big ? CodeRedGroundFires : DiveGroundFires;
        // Ground fires reach 80% of the blast radius for a dive bomb and 60% of it for a Code Red.
        float fireReach = blast * (big ? 0.6f : 0.8f);
        bool wantsFire = breath != null
            && DragonBreath.Enabled && probeKind != GroundFloor.Water
            && !sheltered;
        // With a crater, the fires come with its settle; otherwise they are
        // lit now, and a crater that could not be dug yet is tried again.
        craterSettleAt = -1f;
        if (craterMade)
        {
            StartCraterSettle(now, craterPoint, reach, wantsFire ? fireReach : 0f, fires);
        }
        else
        {
            if (wantsFire)
            {
                ignited = breath.IgniteAround(pos, fireReach, fires);
            }
            if (craterLater)
            {
                // The crater is tried again about every tenth of a second for up to 3 s, from this
                // impact's point, size and depth.
                craterTryUntil = now + CraterWaitSeconds;
                craterTryNext = now + CraterWaitStep;
                craterTryFrom = now;
                craterTryPoint = pos;
                craterTrySize = craterSize;
                craterTryDepth = craterDepth;
            }
        }

        // One line for the whole manoeuvre.
        Debug.Log("[DragonLord][Dive] " + (big ? "CODE RED " : "") + "IMPACT after a fall of "
            + fell.ToString("F0") + " m in " + secs.ToString("F1") + " s, "
            + toSpot.magnitude.ToString("F1") + " m from the spot, on " + FloorName(probeKind) + ": "
            + (land ? "landed" : "not landed (" + whyNot + "): it flies on")
            + "; blast " + blast.ToString("F0") + " m: "
            + blastCount + " creature(s) hit, "
            + blastObjects + " world object(s)" + blastCrowd + ", "
            + (craterMade && wantsFire
                ? "ground fires to follow" : ignited + " ground fire(s)")
            + "; crater: " + (craterMade
                ? craterResult
                : (craterLater
                    ? "not yet (" + craterResult + "): tried again for "
                        + CraterWaitSeconds.ToString("F0") + " s"
                    : "none (" + craterResult + ")")));
        if (!land)
        {
            EndDive("blast in the air");
            return;
        }
        diveSweepFront = front;
        diveGroundRoared = false;
        diveRoarMissed = false;
        diveStage = DiveStage.Recover;
        diveStageStart = now;
        // An unridden dragon is held still by its brain while it recovers.
        if (!HasRider && brain != null && DragonBrain.Enabled)
        {
            float fireFrom;
            float roarFrom;
            float end;
            bool canFire;
            DiveGroundPlan(out canFire, out fireFrom, out roarFrom, out end);
            // The hold lasts half a second longer than the end of the ground plan, so the
            // brain does not move the dragon before the recovery is over.
            brain.HoldStill(end + 0.5f);
        }
        StopGround();
    }

    private void StartCraterSettle(float now, Vector3 centre, float reach, float fireRadius, int fireCount)
    {
        // The settle runs 0.3 s after the impact.
        craterSettleAt = now + CraterSettle;
        craterSettleUntil = now + 2.5f;
        craterCentre = centre;
        craterReach = reach;
        craterFireRadius = fireRadius;
        craterFireCount = fireCount;
    }
    }
}
