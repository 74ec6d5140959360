/*
 * Runs the companion dragon's fighting frame by frame. Update calls Tick, which asks
 * GetInactiveReason whether the dragon may fight at all, then checks the current target and drops
 * it if needed, advances an unridden rampage, scans for threats and passes the target to
 * FireControl, which aims the mount and switches the breath on and off in bursts. Flying is the
 * brain's job: Acquire hands it the creature through EngageTarget, the brain reports
 * InFiringPosition and runs maneuvers, and this class only decides when to burn. A ridden rampage
 * skips that path and steers the mount itself through SetPilot, while dropped targets go into a
 * small ring blacklist whose ignore time doubles on repeated give-ups.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord {
    /// <summary>
    /// The companion stops being combat-inert. A Guard mode (on by default) has the dragon attack
    /// hostile creatures that threaten the player: under the Sky order always, under the Follow
    /// order when DefendWhileGrounded is on, never under Stay, never while the dragon is ridden.
    /// An auto target or a player command: the brain flies the dragon into position, it faces the
    /// target and burns it. Nothing happens while a show is busy or when the player is indoors,
    /// teleporting or dead.
    /// "Fire keeps burning while the target is in range and visible" is one decision evaluated
    /// every frame (in firing position, line of sight, range). A burst ends when its time is up or
    /// when the opportunity stays lost for longer than a short grace. A target that dies early
    /// still gets the rest of the minimum burst on the spot where it was.
    /// A rampage burns every valid creature around the player for a limited time; with a rider
    /// aboard the dragon takes the reins and flies the hunt itself.
    /// It is a no-op unless DragonBrain.Enabled.
    /// </summary>
    public class DragonCombat : MonoBehaviour {
        /// <summary>
        /// Set by Init to the most recently initialised component and cleared in OnDestroy only
        /// when it still points at this one, so a second dragon's component is not unset by the
        /// first one going away.
        /// </summary>
        public static DragonCombat Instance;

        // ----------------------------- tunables -----------------------------
        public static float guardRadius = 40f;            // finding threats around the player
        /// <summary>
        /// The effective auto leash is AutoLeash, the larger of this and guardRadius * 1.1; with
        /// the defaults that is max(65, 44) = 65 m.
        /// </summary>
        public static float leashRadius = 65f;            // auto target keeps being valid while it stays within this of the player
        public static float closeThreatRadius = 12f;      // hostile creature this close to the player also counts
        public static float commandMaxDistance = 90f;     // a commanded target may be up to this far from the player
        public static float maxDragonDistance = 90f;      // beyond this from the player the dragon drops its target
        public static float scanInterval = 0.5f;
        public static float burstDuration = 3f;           // one firing stint (might end earlier)
        public static float burstPause = 1f;              // rest between bursts on the same target
        public static float minBurstSeconds = 3f;         // a target that dies this early still burns out the rest of the burst
        public static float burstRoarChance = 1f;         // chance the dragon roars when a burst starts
        public static bool allowStrafe = true;            // a grounded target may get a strafing run that sweeps fire across it
        public static bool allowSwoop = true;             // a grounded target may get swooped at instead
        public static float strafeChance = 0.4f;          // chance to roll a strafing run at a grounded target when swooping isn't rolled
        public static float swoopChance = 0.3f;           // chance to roll a melee swoop instead (only with DragonMelee enabled)
        public static float maneuverPauseMin = 3f;
        public static float maneuverPauseMax = 6f;
        /// <summary>
        /// Compared against the time since the last firing opportunity; Acquire adds the distance
        /// to the target divided by AssumedTravelSpeed, so a target 40 m away gets 20 + 40 / 8 = 25
        /// s.
        /// </summary>
        public static float giveUpSeconds = 20f;          // no firing window for this long (plus travel time) -> give up
        public static float noProgressSeconds = 12f;      // fire with no new health low for this long -> give up
        public static float retargetHold = 3f;            // right after acquiring, a higher tier is not swapped in
        public static float cancelIgnoreSeconds = 30f;    // a cancelled target is left alone this long
        /// <summary>
        /// Applied through suppressAutoUntil, which only AutoAllowed reads, so commanded targets
        /// and rampage prey are not held back by it.
        /// </summary>
        public static float quietAfterRecall = 6f;        // auto targeting stays off this long after stand down / a rampage
        /// <summary>
        /// FireControl allows fire while the gap to the target's surface is at most breath.Range
        /// times this; with a 20 m breath that is 30 m. The ridden rampage uses the bare range
        /// instead.
        /// </summary>
        public static float rangeSlack = 1.5f;            // small allowance for flame reach measured from a moving dragon
        public static float aimAssistRadius = 1f;
        public static float attackRayRange = 200f;        // how far the crosshair ray reaches for targeting
        public static bool roarOnEngage = true;
        public static bool announceFights = true;

        // ----------------------------- rampage -----------------------------
        /// <summary>Hard limit on one rampage.</summary>
        public static float rampageSeconds = 30f;
        /// <summary>Nothing valid to shoot for this long ends a rampage.</summary>
        public static float rampageQuietSeconds = 4f;
        /// <summary>A creature around the player (not around the dragon) is prey for the whole rampage.</summary>
        public static float rampageRadius = 50f;
        /// <summary>One burst on one creature during a rampage.</summary>
        public static float rampageBurstDuration = 6f;
        /// <summary>Pause between bursts during a rampage.</summary>
        public static float rampageBurstPause = 0.4f;

        // [Companion Combat] AutoEngage / DefendWhileGrounded / EngageBosses (BindConfig)
        private static ConfigEntry<bool> guardEntry;
        private static ConfigEntry<bool> defendGroundedEntry;
        private static ConfigEntry<bool> bossesEntry;

        /// <summary>
        /// Each of these three switches reads as true while its config entry is unbound, so the
        /// guard works with its defaults before BindConfig runs. Setters do nothing until the entry
        /// is bound and write only on a real change, which avoids needless config saves.
        /// </summary>
        public static bool GuardEnabled {
            get { return guardEntry == null || guardEntry.Value; }
            set { if (guardEntry != null && guardEntry.Value != value) guardEntry.Value = value; }
        }
        public static bool DefendWhileGrounded {
            get { return defendGroundedEntry == null || defendGroundedEntry.Value; }
            set { if (defendGroundedEntry != null && defendGroundedEntry.Value != value) defendGroundedEntry.Value = value; }
        }
        public static bool EngageBosses {
            get { return bossesEntry == null || bossesEntry.Value; }
            set { if (bossesEntry != null && bossesEntry.Value != value) bossesEntry.Value = value; }
        }

        /// <summary>
        /// Leash for auto targets in CheckTarget, and the base of the tier-1 early range in
        /// Classify. Raising guardRadius above about 59 m makes this follow it, so the leash never
        /// ends up inside the scan radius.
        /// </summary>
        private static float AutoLeash {
            get { return Mathf.Max(leashRadius, guardRadius * 1.1f); }
        }

        // ----------------------------- fixed values -----------------------------
        private const float LosInterval = 0.2f;           // line-of-sight checks (and the shortest scan / burst)
        private const float FireLostTolerance = 0.5f;     // a burst survives losing its opportunity this long
        private const float AssumedTravelSpeed = 8f;      // the give-up budget grows by the distance flown at this speed
        private const float RoarQuietTime = 10f;          // no roar / announcement when the last fight ended this recently
        /// <summary>
        /// Classify accepts a creature already targeting the player or the dragon out to AutoLeash
        /// times this, 65 * 0.9 = 58.5 m with defaults, so it is seen before it reaches the leash
        /// at which it would be dropped again.
        /// </summary>
        private const float TierOneAcquireFraction = 0.9f;
        /// <summary>
        /// Limits the canFire flip log in FireControl to one line per this many seconds.
        /// </summary>
        private const float FlipLogInterval = 2f;
        /// <summary>
        /// After this long without ever reaching a firing position, FireControl writes one
        /// diagnostic line per target.
        /// </summary>
        private const float SlowPositionLogDelay = 8f;
        private const float RiddenStandoff = 0.55f;       // ridden rampage: holds off at this fraction of the breath range
        private const float RiddenHeight = 9f;            // ridden rampage: flies this high above the prey
        private const float RiddenMinClearance = 6f;      // ridden rampage: never lower than this over the ground
        private const float RiddenGiveUp = 8f;            // ridden rampage: skips prey it had no shot at for this long
        /// <summary>
        /// Both rampage modes search for new prey at most this often, through rampageNextPick.
        /// </summary>
        private const float RampagePickInterval = 0.3f;

        // ----------------------------- wiring -----------------------------
        private DragonLordMount mount;
        private DragonBrain brain;
        private DragonBreath breath;
        private Character dragonChar;
        private Transform dragonTransform;
        /// <summary>
        /// Shared hit buffer for RaycastNonAlloc, so line-of-sight checks allocate nothing; it
        /// holds up to 32 hits per ray.
        /// </summary>
        private static readonly RaycastHit[] losHits = new RaycastHit[32];
        /// <summary>
        /// Built on first use in HasLineOfSight from layer names.
        /// </summary>
        private static int losMask;
        private static bool warnedNoWeapon;
        /// <summary>
        /// Real-time stamp of the last error logged by ReportError; starting at -100 lets the first
        /// error through at once.
        /// </summary>
        private static float lastErrorTime = -100f;

        // ----------------------------- current target -----------------------------
        private Character currentTarget;
        /// <summary>
        /// True for player orders and for rampage prey. A commanded target ignores the auto
        /// permission check, uses the longer command leash and is never replaced by Scan.
        /// </summary>
        private bool commanded;
        /// <summary>
        /// Threat tier at acquisition (1 attacking, 2 alerted, 3 close, 0 for commanded). Scan
        /// swaps only when a new threat has a strictly lower number.
        /// </summary>
        private int targetTier;
        private string targetLabel;
        private float acquiredTime;
        private float lastCanFireTime;
        /// <summary>
        /// Seconds without a firing opportunity before CheckTarget gives up; set per target in
        /// Acquire.
        /// </summary>
        private float unreachableLimit;
        private float lastFlipLogTime = -100f;
        /// <summary>
        /// -1 until the first frame with a firing opportunity or maneuver; used for the drop log
        /// and the slow-position diagnostic.
        /// </summary>
        private float firstInPositionTime = -1f;
        private bool lastCanFire;
        /// <summary>
        /// Lowest health seen during this engagement; only a new low resets noProgressTime, so a
        /// healing target does not count as progress.
        /// </summary>
        private float lowestTargetHealth;
        /// <summary>
        /// Seconds spent in the Firing phase since the last new health low; past noProgressSeconds
        /// CheckTarget drops the target.
        /// </summary>
        private float noProgressTime;
        private float nextHealthCheck;
        private bool loggedSlowPosition;

        private float nextScanTime;
        /// <summary>
        /// Time before which AutoAllowed refuses; set by stand down and by the end of an unridden
        /// rampage, cleared when a rampage starts.
        /// </summary>
        private float suppressAutoUntil;
        /// <summary>
        /// Used by Acquire to roar and announce only when the last fight ended more than
        /// RoarQuietTime ago; -100 lets the first fight roar.
        /// </summary>
        private float lastEngagementEnd = -100f;
        private Inactive lastInactive = (Inactive)(-1); // no state seen yet: the first tick reports it

        // ----------------------------- fire control -----------------------------
        private enum FirePhase { Idle, Resting, Firing }
        /// <summary>
        /// Burst cycle for the current target: Idle until first opportunity, Firing for a burst,
        /// Resting for the pause, then a new burst once canFire holds and phaseEnd has passed.
        /// </summary>
        private FirePhase phase = FirePhase.Idle;
        /// <summary>
        /// End of the current burst while Firing, or the earliest start of the next burst while
        /// Resting.
        /// </summary>
        private float phaseEnd;
        private float nextLosCheck;
        private bool losClear;
        /// <summary>
        /// Time the running burst first lost its firing opportunity, -1 while it has one; the burst
        /// ends after FireLostTolerance of continuous loss.
        /// </summary>
        private float lostSince = -1f;
        /// <summary>
        /// Tracks whether this class has set the mount's aim, so the aim is released only once and
        /// only when this class owns it.
        /// </summary>
        private bool aimActive;
        private Vector3 lastAimPoint;
        private bool sustain;          // minimum burst: keeps aiming and burning at sustainPoint after the target died
        private float sustainUntil;
        private Vector3 sustainPoint;
        /// <summary>
        /// Start of the latest burst or strafing fire; minimum-burst logic measures from it. -100
        /// keeps a stale value from looking recent.
        /// </summary>
        private float burstStartTime = -100f;

        // ----------------------------- blacklist (small ring) -----------------------------
        private const int BlacklistSize = 8;
        /// <summary>
        /// Ring of recently dropped creatures with their ignore end time and strike count; the
        /// three arrays share one slot index.
        /// </summary>
        private readonly Character[] blackChars = new Character[BlacklistSize];
        private readonly float[] blackUntil = new float[BlacklistSize];
        /// <summary>
        /// Number of escalating give-ups on the creature in a slot, capped at 4; the ignore time is
        /// multiplied by 2 to this power.
        /// </summary>
        private readonly int[] blackStrikes = new int[BlacklistSize];
        /// <summary>
        /// Next slot a new entry overwrites; when all eight are used the oldest entry is lost.
        /// </summary>
        private int blackNext;

        // ----------------------------- rampage -----------------------------
        private bool rampage;
        /// <summary>
        /// True while the dragon holds the reins with a rider aboard; Tick then runs only
        /// RiddenRampageTick.
        /// </summary>
        private bool rampageRidden;
        private float rampageEnd;
        /// <summary>
        /// When the rampage last had nothing to shoot, -1 while prey is engaged;
        /// rampageQuietSeconds of quiet ends the rampage.
        /// </summary>
        private float rampageQuietSince = -1f;
        private float rampageNextPick;
        private int rampageBurned;
        /// <summary>
        /// Order to restore when an unridden rampage ends; a rider dismounting mid-rampage
        /// overwrites it with the order current at that moment.
        /// </summary>
        private DragonOrder rampagePrevOrder = DragonOrder.Follow;

        // ----------------------------- ridden rampage (reins taken by the dragon) -----------------------------
        private bool worldPassiveMobs;       // ZoneSystem global key PassiveMobs
        private Character riddenTarget;
        private string riddenLabel;
        /// <summary>
        /// True from the first frame the ridden rampage fires at its prey until StopRiddenFire.
        /// </summary>
        private bool riddenFiring;
        private float riddenFireStart;
        /// <summary>
        /// End of the ridden minimum-burst window after the prey died, -1 when none is running.
        /// </summary>
        private float riddenSustainUntil = -1f;
        private Vector3 riddenAimPoint;
        /// <summary>
        /// Last time the ridden rampage had a shot; after RiddenGiveUp without one the prey is
        /// skipped. Set to the pick time so the wait counts from there.
        /// </summary>
        private float riddenLastShot;
        private float riddenNextLos;
        private bool riddenLos;

        // ----------------------------- level read-out (only fed while a level window is open) -----------------------------
        private string readout = "";
        /// <summary>
        /// Next time BuildReadout may run; only advanced while the level window is open.
        /// </summary>
        private float nextReadoutTime;

        // ----------------------------- winged maneuver output -----------------------------
        private bool maneuverFiring;
        /// <summary>
        /// Set while the brain runs a maneuver for this target; on the first frame after,
        /// FireControl schedules the next roll and a short rest.
        /// </summary>
        private bool wasManeuvering;
        /// <summary>
        /// Earliest time FireControl may roll for a swoop or strafe.
        /// </summary>
        private float nextManeuverRoll;

        /// <summary>
        /// Why CheckTarget dropped the target; IgnoreSecondsFor, EscalatesIgnore, DescribeDrop and
        /// NotifyOrderDropped each map it differently.
        /// </summary>
        private enum DropReason {
            None,
            Gone,
            Died,
            Tamed,
            NotEnemy,
            BrainReleased,
            Leash,
            DragonFar,
            AutoNotAllowed,
            Unreachable,
            NoProgress,
        }

        /// <summary>
        /// Why the dragon cannot fight; GetInactiveReason returns the first that applies in its
        /// check order.
        /// </summary>
        private enum Inactive {
            None,
            FeatureOff,
            NotReady,
            Summoning,
            Ridden,
            WrongState,
            NoWeapon,
            NoPlayer,
            PlayerDead,
            PlayerAway,
            PlayerInside,
            Show,
        }

        /// <summary>
        /// Result of Classify: the first three values are threat tiers 1 to 3, the rest are reasons
        /// to ignore a creature, kept for the threat report.
        /// </summary>
        internal enum ThreatVerdict {
            AttackingUs,
            Alerted,
            Close,
            Self,
            Player,
            Dead,
            Tamed,
            Friendly,
            Boss,
            NoAi,
            Asleep,
            OtherSpace,
            TooFar,
            Passive,
            QuietHostile,
        }

        /// <summary>
        /// Must run before the first Update does anything useful: until mount, brain and breath are
        /// set, GetInactiveReason reports NotReady and Tick returns early.
        /// </summary>
        public void Init(DragonLordMount owner, DragonBrain dragonBrain, DragonBreath dragonBreath) {
            mount = owner;
            brain = dragonBrain;
            breath = dragonBreath;
            dragonChar = owner != null ? owner.DragonCharacter : null;
            dragonTransform = transform;
            Instance = this;
        }

        /// <summary>
        /// Companion combat config entries (DragonLord.cfg).
        /// </summary>
        public static void BindConfig(ConfigFile config) {
            // All three entries default to true, matching the behaviour of the unbound properties
            // above.
            guardEntry = config.Bind("Companion Combat", "AutoEngage", true,
                "Guard mode: the dragon attacks hostile creatures that threaten you without being told (Sky order, and Follow order when DefendWhileGrounded is on). Never under the Stay order, never while you ride it.");
            defendGroundedEntry = config.Bind("Companion Combat", "DefendWhileGrounded", true,
                "Under the Follow order the dragon takes off and fights when you are threatened, then lands again. Off = it only guards while taking the sky order.");
            bossesEntry = config.Bind("Companion Combat", "EngageBosses", true,
                "Boss creatures that threaten you are valid targets for the guard. Off = the dragon leaves bosses alone unless you order an attack.");
        }

        /// <summary>
        /// Instance-level alias of the static GuardEnabled, so changing it affects every dragon and
        /// the config file.
        /// </summary>
        public bool AutoEngage {
            get { return GuardEnabled; }
            set { GuardEnabled = value; }
        }

        // ----------------------------- read-only facts for the brain, the level window and the console -----------------------------

        public Character CurrentTarget {
            // Unity's overloaded == treats a destroyed Character as null, so callers get a real
            // null instead of a dead reference.
            get { return currentTarget != null ? currentTarget : null; }
        }

        public string TargetLabel {
            get { return currentTarget != null ? targetLabel : null; }
        }

        public bool TargetIsCommanded {
            get { return currentTarget != null && commanded; }
        }

        public bool IsBursting {
            get { return currentTarget != null && phase == FirePhase.Firing; }
        }

        public string Readout {
            get { return readout; }
        }

        // ----------------------------- orders from the player -----------------------------

        /// <summary>Explicit player order. Works under every order (Stay, Follow, Sky), one target at a time.</summary>
        public void CommandAttack(Character target) {
            // Same as TryCommandAttack with the refusal text thrown away.
            string ignored;
            TryCommandAttack(target, out ignored);
        }

        /// <summary>
        /// Null when the dragon can take orders right now, otherwise the same text a refused order
        /// would give.
        /// </summary>
        public string OrderRefusal() {
            Inactive why = GetInactiveReason();
            return why == Inactive.None ? null : RefusalFor(why);
        }

        /// <summary>
        /// Checks in order: show, activity, target validity, distance from the player. Only then is
        /// the blacklist entry cleared and the target taken, so a refused order changes nothing.
        /// </summary>
        public bool TryCommandAttack(Character target, out string refusal) {
            refusal = null;
            // a show is busy: end it, let the attack take over
            if (brain != null && brain.ShowActive && mount != null && !mount.HasRider) {
                brain.EndShow("an attack order");
            }
            Inactive why = GetInactiveReason();
            if (why != Inactive.None) {
                refusal = RefusalFor(why);
                Log("attack order refused: " + refusal + " (" + why + ")");
                return false;
            }
            if (!IsValidAttackTarget(target, out refusal)) {
                Log("attack order refused: " + refusal);
                return false;
            }
            // Not null here: GetInactiveReason returned None, which needs a living local player.
            Player player = Player.m_localPlayer;
            float distance = Vector3.Distance(target.transform.position, player.transform.position);
            if (distance > commandMaxDistance) {
                refusal = "that target is too far from you (" + distance.ToString("F0") + " m, limit " + commandMaxDistance.ToString("F0") + " m)";
                Log("attack order refused: " + refusal);
                return false;
            }
            // the player always gets what he points at
            ClearBlacklist(target);
            // Re-ordering the current target only marks it commanded, keeping its burst state and
            // give-up timers instead of restarting them.
            if (currentTarget == target) {
                if (!commanded) {
                    commanded = true;
                    Log("attack order: " + targetLabel + " was already the target, now ordered by the player");
                }
                return true;
            }
            float now = Time.time;
            if (currentTarget != null) {
                // The breath is left as it is here, because Acquire resets the phase and the next
                // FireControl drives the outputs for the new target.
                EndTargetKeepOutputs("replaced by an attack order", 0f);
            }
            Acquire(target, 0, true, now);
            return true;
        }

        /// <summary>The attack command without a target: best creature around the player right now.</summary>
        public bool TryAttackNearestThreat(out string refusal) {
            // Same preconditions as TryCommandAttack; the chosen creature then goes through
            // TryCommandAttack, which checks validity and distance again.
            refusal = null;
            if (brain != null && brain.ShowActive && mount != null && !mount.HasRider) {
                brain.EndShow("an attack order");
            }
            Inactive why = GetInactiveReason();
            if (why != Inactive.None) {
                refusal = RefusalFor(why);
                return false;
            }
            Player player = Player.m_localPlayer;
            float now = Time.time;
            int tier;
            // Tier 3 is allowed whatever the order, so under Follow a close but quiet hostile can
            // be picked here though the guard would ignore it.
            Character target = FindBestThreat(player, now, 3, out tier);
            if (target == null) {
                refusal = "nothing threatens you here";
                return false;
            }
            return TryCommandAttack(target, out refusal);
        }

        // ----------------------------- rampage -----------------------------

        public bool RampageActive {
            get { return rampage; }
        }

        /// <summary>True while a rampage runs with a rider aboard and the reins taken.</summary>
        public bool RampageRidden {
            get { return rampage && rampageRidden; }
        }

        /// <summary>Seconds left of an active rampage. 0 when nothing runs.</summary>
        public float RampageSecondsLeft {
            get { return rampage ? Mathf.Max(0f, rampageEnd - Time.time) : 0f; }
        }

        /// <summary>
        /// Starts a rampage. With a rider aboard the dragon takes the reins and hunts on its own; unridden,
        /// the order goes to Sky and rampage prey around the player is taken first until nothing valid is left or the time is up.
        /// </summary>
        public bool StartRampage(out string refusal) {
            refusal = null;
            // A second start while one runs succeeds without resetting the timer or the kill
            // count.
            if (rampage) {
                return true;
            }
            if (!DragonBrain.Enabled) {
                refusal = RefusalFor(Inactive.FeatureOff);
                return false;
            }
            if (mount == null || brain == null || breath == null || dragonChar == null) {
                refusal = RefusalFor(Inactive.NotReady);
                return false;
            }
            if (!mount.summonFinished || mount.currentState == DragonLordMount.MountState.Summoning) {
                refusal = RefusalFor(Inactive.Summoning);
                return false;
            }
            if (!DragonBreath.Enabled) {
                refusal = RefusalFor(Inactive.NoWeapon);
                return false;
            }
            if (brain.ShowActive) {
                brain.EndShow("a rampage begins");
            }
            // The ridden and unridden paths check different things: GetInactiveReason would always
            // return Ridden with a rider, so the ridden path checks only the player itself.
            bool ridden = mount.HasRider;
            if (!ridden) {
                Inactive why = GetInactiveReason();
                if (why != Inactive.None) {
                    refusal = RefusalFor(why);
                    return false;
                }
            } else {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || player.IsTeleporting() || player.InInterior()) {
                    refusal = RefusalFor(Inactive.NotReady);
                    return false;
                }
            }
            float now = Time.time;
            rampage = true;
            rampageRidden = ridden;
            // At least 5 s, however low rampageSeconds is set.
            rampageEnd = now + Mathf.Max(5f, rampageSeconds);
            rampageQuietSince = -1f;
            rampageNextPick = 0f;
            rampageBurned = 0;
            // Clears any quiet period from an earlier stand down, so auto targeting can help
            // between prey.
            suppressAutoUntil = 0f;
            riddenTarget = null;
            riddenLabel = null;
            riddenFiring = false;
            riddenSustainUntil = -1f;
            if (ridden) {
                // Stops a landing the brain had started for the rider before the dragon takes the
                // reins and takes off.
                brain.CancelRiderLanding("a rampage started", null);
                mount.SetReins(true, false);
                if (mount.currentState == DragonLordMount.MountState.Mounted) {
                    mount.TakeOff();
                }
            } else {
                // Saved before switching to Sky so EndRampage can put the order back.
                rampagePrevOrder = brain.Order;
                if (brain.Order != DragonOrder.Sky) {
                    brain.SetOrder(DragonOrder.Sky);
                }
            }
            mount.Roar();
            Log("RAMPAGE start (" + (ridden ? "rider aboard: the dragon takes the reins" : "unridden, order was " + rampagePrevOrder) + "): up to " + rampageSeconds.ToString("F0") + " s, prey within " + rampageRadius.ToString("F0") + " m of the player");
            return true;
        }

        /// <summary>Ends a rampage (time up, nothing left to burn, dragon or player died). No-op when none runs.</summary>
        public void EndRampage(string why) {
            if (!rampage) {
                return;
            }
            // Read before the flags are cleared, since the cleanup and the log both depend on
            // which mode was running.
            bool wasRidden = rampageRidden;
            rampage = false;
            rampageRidden = false;
            float now = Time.time;
            // A ridden rampage only gives the reins back; the target fields were not used, so
            // there is nothing else to drop.
            if (wasRidden) {
                StopRiddenOutputs();
                if (mount != null) {
                    mount.SetReins(false, false);
                }
            } else {
                if (currentTarget != null) {
                    EndTarget("rampage over: " + why, 0f);
                } else {
                    CleanOutputs();
                }
                // After an unridden rampage the guard stays quiet for quietAfterRecall, so the
                // dragon does not turn straight onto the next creature.
                suppressAutoUntil = now + quietAfterRecall;
                if (brain != null && brain.Order != rampagePrevOrder) {
                    brain.SetOrder(rampagePrevOrder);
                }
            }
            lastEngagementEnd = now;
            Log("RAMPAGE end: " + why + " (" + rampageBurned + " kill(s), " + (wasRidden ? "reins back to the rider" : "order back to " + rampagePrevOrder) + ")");
            DragonShouts.OnRampageEnded(wasRidden);
        }

        /// <summary>The player cancels: stops burning and leaves the creature alone for a while. Ends an unridden rampage too.</summary>
        public void CancelAttack() {
            // Blacklists the current target for cancelIgnoreSeconds but starts no quiet period, so
            // other threats may still be engaged.
            ReleaseByPlayer("attack cancelled by the player", 0f);
        }

        /// <summary>Stand down: stops burning and keeps auto targeting off for a while. Ends an unridden rampage too.</summary>
        public void StandDown(string why) {
            // Same as cancel, and also keeps auto targeting off for quietAfterRecall seconds.
            ReleaseByPlayer(why, quietAfterRecall);
        }

        /// <summary>
        /// False, with the reason in refusal, when this creature may not be attacked.
        /// </summary>
        public bool IsValidAttackTarget(Character c, out string refusal) {
            // The same rules apply to player orders and to rampage prey; unlike Classify, there is
            // no boss, AI, sleep or distance check here.
            refusal = null;
            if (c == null) {
                refusal = "nothing to attack";
                return false;
            }
            if (c == dragonChar) {
                refusal = "won't attack itself";
                return false;
            }
            if (c.IsPlayer()) {
                refusal = "won't attack players";
                return false;
            }
            if (c.IsDead()) {
                refusal = "that creature is already dead";
                return false;
            }
            if (c.IsTamed()) {
                refusal = "won't attack tamed creatures";
                return false;
            }
            // With no dragon character nothing counts as an enemy, so every order is refused.
            if (dragonChar == null || !BaseAI.IsEnemy(dragonChar, c)) {
                refusal = "won't attack friends";
                return false;
            }
            return true;
        }

        // ----------------------------- lifecycle -----------------------------

        private void OnDisable() {
            // Turns every output off when the component is disabled, so the breath or the reins
            // are not left on.
            SafeCleanup();
        }

        private void OnDestroy() {
            SafeCleanup();
            // Only clears the static reference when it still points at this component.
            if (Instance == this) {
                Instance = null;
            }
        }

        private void Update() {
            try {
                // An exception is logged (throttled) and every output is reset; Tick runs again
                // next frame from that clean state.
                Tick();
            } catch (Exception ex) {
                ReportError("Combat", "DragonCombat.Update", ex);
                SafeCleanup();
            }
        }

        /// <summary>
        /// The order of steps matters: the drop check runs before the rampage pick and the scan, so
        /// a dead target is replaced in the same frame, and fire control runs last on whatever
        /// target is left.
        /// </summary>
        private void Tick() {
            float now = Time.time;
            // A ridden rampage steers the mount itself and must bypass GetInactiveReason, which
            // would report Ridden and end it.
            if (rampage && rampageRidden) {
                RiddenRampageTick(now);
                return;
            }
            Inactive why = GetInactiveReason();
            // lastInactive starts at an impossible value, so the first tick always reports the
            // current state.
            if (why != lastInactive) {
                OnActivityChanged(why);
                lastInactive = why;
            }
            if (why != Inactive.None) {
                if (rampage) {
                    EndRampage("the dragon cannot fight right now (" + why + ")");
                }
                return;
            }
            Player player = Player.m_localPlayer;
            // Ending here leaves the current prey in place for this frame; EndRampage drops it and
            // the fire outputs.
            if (rampage && now >= rampageEnd) {
                EndRampage("time is up (" + rampageSeconds.ToString("F0") + " s)");
            }
            // a destroyed target still counts here, so it is dropped as gone
            if (!ReferenceEquals(currentTarget, null)) {
                // CheckTarget sees a destroyed target as null through Unity's ==, and returns Gone
                // for it.
                DropReason drop = CheckTarget(player, now);
                if (drop != DropReason.None) {
                    string text = DescribeDrop(drop, player, now);
                    bool wasCommanded = commanded;
                    string label = targetLabel;
                    bool killed = drop == DropReason.Died || drop == DropReason.Gone;
                    // Sustain must start before EndTargetKeepOutputs, whose StopFire then leaves
                    // the breath burning. Example: a target dying 1.2 s into a burst with
                    // minBurstSeconds 3 keeps the breath on its last spot for 1.8 s more.
                    if (killed && phase == FirePhase.Firing && minBurstSeconds > 0f && now - burstStartTime < minBurstSeconds) {
                        BeginSustain(now);
                    }
                    // Only Unreachable and NoProgress escalate; Died and Gone have no ignore time
                    // at all.
                    EndTargetKeepOutputs(text, IgnoreSecondsFor(drop), EscalatesIgnore(drop));
                    if (wasCommanded && !rampage) {
                        NotifyOrderDropped(drop, label, player);
                    }
                    Character next = null;
                    int tier = 0;
                    bool prey = false;
                    if (rampage) {
                        if (killed) {
                            rampageBurned++;
                        }
                        next = FindRampageTarget(player, now);
                        prey = next != null;
                    }
                    // Auto threats are tried after rampage prey, and only when the guard may act
                    // under the current order.
                    if (next == null && AutoAllowed(now)) {
                        next = FindBestThreat(player, now, MaxAutoTier(), out tier);
                    }
                    if (next != null) {
                        Acquire(next, tier, prey, now);
                    } else {
                        // keepSustain leaves a running minimum burst and any maneuver alive while
                        // everything else is switched off.
                        CleanOutputs(true);
                    }
                    // Pushes the regular scan back, since a search has just been done.
                    nextScanTime = now + Mathf.Max(LosInterval, scanInterval);
                }
            }
            // Runs after the drop handling, so it sees the target left after this frame's
            // replacement.
            if (rampage) {
                RampageTick(player, now);
            }
            // At least LosInterval apart, so a scanInterval of 0 cannot scan every frame.
            if (now >= nextScanTime) {
                nextScanTime = now + Mathf.Max(LosInterval, scanInterval);
                Scan(player, now);
            }
            // A strafing pass can outlive the target; its fire still follows the brain's strafe
            // output until the pass ends.
            if (currentTarget != null) {
                FireControl(now);
            } else if (brain.CurrentManeuver == DragonBrain.Maneuver.Strafe) {
                ManeuverFireControl(now, DragonBrain.Maneuver.Strafe, null);
            } else if (maneuverFiring) {
                maneuverFiring = false;
                breath.SetFiring(false, Vector3.zero);
            }
            // Runs after fire control, so a new burst started this frame ends the sustain at once.
            if (sustain) {
                SustainTick(now);
            }
            // The readout is built only while the level window is open, and then at most four
            // times a second.
            if (DragonLordGUI.IsOpen && now >= nextReadoutTime) {
                nextReadoutTime = now + 0.25f;
                readout = BuildReadout();
            }
        }

        // ----------------------------- activity -----------------------------

        private Inactive GetInactiveReason() {
            // The order decides which reason is reported and refused with: a ridden dragon reports
            // Ridden even during a show, and the player checks come last.
            if (!DragonBrain.Enabled) return Inactive.FeatureOff;
            if (mount == null || brain == null || breath == null || dragonChar == null) return Inactive.NotReady;
            DragonLordMount.MountState state = mount.currentState;
            if (!mount.summonFinished || state == DragonLordMount.MountState.Summoning) return Inactive.Summoning;
            if (mount.HasRider) return Inactive.Ridden;
            if (mount.DiveBombActive) return Inactive.Show;
            if (brain.ShowActive) return Inactive.Show;
            // Only grounded and free-flying states can fight; any other state reports WrongState.
            if (state != DragonLordMount.MountState.Grounded && state != DragonLordMount.MountState.FreeFlight) return Inactive.WrongState;
            if (!DragonBreath.Enabled) return Inactive.NoWeapon;
            Player player = Player.m_localPlayer;
            if (player == null) return Inactive.NoPlayer;
            if (player.IsDead()) return Inactive.PlayerDead;
            if (player.IsTeleporting()) return Inactive.PlayerAway;
            if (player.InInterior()) return Inactive.PlayerInside;
            return Inactive.None;
        }

        /// <summary>
        /// Several reasons share the generic text; NotReady, WrongState and NoPlayer end up there.
        /// </summary>
        private static string RefusalFor(Inactive why) {
            switch (why) {
                case Inactive.Ridden: return "can't take attack orders while you ride it";
                case Inactive.Summoning: return "still arriving";
                case Inactive.NoWeapon: return "no weapon (FlameBreath is switched off)";
                case Inactive.FeatureOff: return "companion AI is switched off";
                case Inactive.PlayerInside: return "can't follow you indoors";
                case Inactive.Show: return "is busy showing off";
                case Inactive.PlayerDead:
                case Inactive.PlayerAway: return "nobody to defend right now";
                default: return "can't fight right now";
            }
        }

        private void OnActivityChanged(Inactive why) {
            if (why == Inactive.None) {
                Log("guard active (AutoEngage=" + GuardEnabled + ", DefendWhileGrounded=" + DefendWhileGrounded + ", order=" + OrderName() + ")");
                return;
            }
            // Whatever the reason, the target and every output are dropped, but not blacklisted,
            // so the same creature may be taken again once the dragon is free.
            if (currentTarget != null || aimActive || phase != FirePhase.Idle) {
                if (currentTarget != null) {
                    EndTarget("guard paused: " + why, 0f);
                } else {
                    CleanOutputs();
                }
            }
            if (why == Inactive.NoWeapon) {
                Log("FlameBreath feature is off: the dragon has no weapon, so it will not engage and attack orders are refused");
                // The on-screen warning appears once per game session because the flag is static;
                // the log line repeats on each change.
                if (!warnedNoWeapon && Player.m_localPlayer != null) {
                    warnedNoWeapon = true;
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "DragonLord has no flame breath ([Features] FlameBreath is off): it will not fight on its own", 0, null, false);
                }
            } else {
                Log("guard paused: " + why);
            }
        }

        /// <summary>
        /// Only the Sky order always allows auto targets; Follow needs DefendWhileGrounded, and
        /// every other order, Stay included, refuses.
        /// </summary>
        private bool AutoAllowed(float now) {
            if (!GuardEnabled || now < suppressAutoUntil || brain == null) {
                return false;
            }
            // Read again on every call, so a new order takes effect on the next tick.
            DragonOrder order = brain.Order;
            if (order == DragonOrder.Sky) {
                return true;
            }
            if (order == DragonOrder.Follow) {
                return DefendWhileGrounded;
            }
            return false;
        }

        /// <summary>
        /// Under Sky close but quiet hostiles (tier 3) count as well; otherwise only attacking and
        /// alerted ones.
        /// </summary>
        private int MaxAutoTier() {
            return brain.Order == DragonOrder.Sky ? 3 : 2;
        }

        // ----------------------------- threat finding -----------------------------

        private void Scan(Player player, float now) {
            // Scan only looks for auto targets; commanded ones are never replaced here.
            if (!AutoAllowed(now)) {
                return;
            }
            if (currentTarget != null) {
                // An auto target is held for retargetHold seconds after it is acquired, so two
                // similar threats cannot make the dragon turn back and forth.
                if (commanded || now - acquiredTime < retargetHold) {
                    return;
                }
            }
            int tier;
            Character best = FindBestThreat(player, now, MaxAutoTier(), out tier);
            if (best == null) {
                return;
            }
            if (currentTarget == null) {
                Acquire(best, tier, false, now);
            } else if (best != currentTarget && tier < targetTier) {
                EndTargetKeepOutputs("a more dangerous threat appeared (tier " + tier + " < " + targetTier + ")", 0f);
                Acquire(best, tier, false, now);
            }
        }

        private void RefreshWorldFlags() {
            // Read on every search, since the world key can change while the game runs.
            worldPassiveMobs = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);
        }

        private Character FindBestThreat(Player player, float now, int maxTier, out int bestTier) {
            // The PassiveMobs flag must be fresh before Classify decides the Close tier.
            RefreshWorldFlags();
            // 99 means nothing was found; callers check for a null result rather than the tier.
            bestTier = 99;
            Character best = null;
            float bestDistSqr = float.MaxValue;
            List<Character> all = Character.GetAllCharacters();
            Vector3 playerPos = player.transform.position;
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i];
                float distSqr;
                int tier = TierOf(Classify(c, player, playerPos, out distSqr));
                // Tier 0 means the creature is ignored; higher tiers than the order allows are
                // skipped.
                if (tier == 0 || tier > maxTier) continue;
                if (IsBlacklisted(c, now)) continue;
                // Lowest tier first, then nearest to the player. Example: an alerted wolf at 10 m
                // (tier 2) loses to a creature attacking at 50 m (tier 1).
                if (tier < bestTier || (tier == bestTier && distSqr < bestDistSqr)) {
                    best = c;
                    bestTier = tier;
                    bestDistSqr = distSqr;
                }
            }
            return best;
        }

        /// <summary>
        /// Maps the three threat verdicts to their tiers; every other verdict gives 0.
        /// </summary>
        private static int TierOf(ThreatVerdict verdict) {
            switch (verdict) {
                case ThreatVerdict.AttackingUs: return 1;
                case ThreatVerdict.Alerted: return 2;
                case ThreatVerdict.Close: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Verdict for one creature: a threat tier (attacking, alerted, close) or the reason it is ignored, for the console report.
        /// </summary>
        internal ThreatVerdict Classify(Character c, Player player, Vector3 playerPos, out float distSqr) {
            // Stays at MaxValue for any verdict decided before the sleep check.
            distSqr = float.MaxValue;
            if (c == null || c == dragonChar || c == player) return ThreatVerdict.Self;
            if (c.IsPlayer()) return ThreatVerdict.Player;
            if (c.IsDead()) return ThreatVerdict.Dead;
            if (c.IsTamed()) return ThreatVerdict.Tamed;
            if (!BaseAI.IsEnemy(dragonChar, c)) return ThreatVerdict.Friendly;
            if (c.IsBoss() && !EngageBosses) return ThreatVerdict.Boss;
            BaseAI ai = c.GetBaseAI();
            if (ai == null) return ThreatVerdict.NoAi;
            if (ai.IsSleeping()) return ThreatVerdict.Asleep;
            // Distance to the player, not to the dragon.
            distSqr = (c.transform.position - playerPos).sqrMagnitude;
            // Checked before the range tests, so a creature on the other side of an indoor
            // boundary is never a threat.
            if (c.InInterior() != player.InInterior()) return ThreatVerdict.OtherSpace;
            Character attackTarget = ai.GetTargetCreature();
            if (attackTarget != null && (attackTarget == player || attackTarget == dragonChar)) {
                // a creature already after the player or the dragon counts out to 90 % of the auto leash
                float earlyRange = AutoLeash * TierOneAcquireFraction;
                return distSqr <= earlyRange * earlyRange ? ThreatVerdict.AttackingUs : ThreatVerdict.TooFar;
            }
            // Creatures not already after the player or the dragon must be inside the guard
            // radius, 40 m by default.
            if (distSqr > guardRadius * guardRadius) return ThreatVerdict.TooFar;
            // Hostiles whose AI is not a MonsterAI are never auto targets unless they are already
            // after the player or the dragon.
            if (!(ai is MonsterAI)) return ThreatVerdict.Passive;
            if (ai.IsAlerted()) return ThreatVerdict.Alerted;
            // In a world with the PassiveMobs key, closeness alone never makes a threat; a quiet
            // monster then needs to be alerted or attacking.
            if (closeThreatRadius > 0f && !worldPassiveMobs && distSqr <= closeThreatRadius * closeThreatRadius) return ThreatVerdict.Close;
            return ThreatVerdict.QuietHostile;
        }

        /// <summary>
        /// Text for the threat report only.
        /// </summary>
        private static string VerdictName(ThreatVerdict verdict) {
            switch (verdict) {
                case ThreatVerdict.AttackingUs: return "THREAT tier 1: attacking the player or the dragon";
                case ThreatVerdict.Alerted: return "THREAT tier 2: alerted hostile";
                case ThreatVerdict.Close: return "THREAT tier 3: hostile very close to the player";
                case ThreatVerdict.Self: return "the dragon / the player";
                case ThreatVerdict.Player: return "a player";
                case ThreatVerdict.Dead: return "dead";
                case ThreatVerdict.Tamed: return "tamed";
                case ThreatVerdict.Friendly: return "friendly (IsEnemy false)";
                case ThreatVerdict.Boss: return "boss (EngageBosses off)";
                case ThreatVerdict.NoAi: return "no AI";
                case ThreatVerdict.Asleep: return "asleep";
                case ThreatVerdict.OtherSpace: return "indoors/outdoors mismatch";
                case ThreatVerdict.TooFar: return "outside the guard radius";
                case ThreatVerdict.Passive: return "passive animal (AnimalAI)";
                case ThreatVerdict.QuietHostile: return "hostile but not alerted and not close";
                default: return "?";
            }
        }

        // ----------------------------- target lifecycle -----------------------------

        private void Acquire(Character target, int tier, bool byPlayer, float now) {
            // Resets every per-target timer and flag, so nothing from the previous target carries
            // over.
            currentTarget = target;
            commanded = byPlayer;
            targetTier = tier;
            targetLabel = LabelOf(target);
            acquiredTime = now;
            // The give-up timer starts now, even though there has been no chance to fire yet.
            lastCanFireTime = now;
            lastCanFire = false;
            firstInPositionTime = -1f;
            // First health sample for no-progress tracking; the first comparison is 0.5 s later.
            lowestTargetHealth = target.GetHealth();
            noProgressTime = 0f;
            nextHealthCheck = now + 0.5f;
            loggedSlowPosition = false;
            phase = FirePhase.Idle;
            phaseEnd = 0f;
            nextLosCheck = now;
            losClear = false;
            lostSince = -1f;
            wasManeuvering = false;
            nextManeuverRoll = now + 0.3f;
            Player player = Player.m_localPlayer;
            float distFromPlayer = player != null ? Vector3.Distance(target.transform.position, player.transform.position) : -1f;
            float distFromDragon = Vector3.Distance(target.transform.position, dragonTransform.position);
            // Give-up budget: 20 + distFromDragon / 8. Example: a target 80 m from the dragon gets
            // 30 s before Unreachable.
            unreachableLimit = giveUpSeconds + distFromDragon / AssumedTravelSpeed;
            brain.EngageTarget = target;
            string how = byPlayer ? (rampage ? "rampage prey" : "ordered by the player") : "tier " + tier + ": " + TierText(tier);
            Log("target acquired: " + targetLabel + " (" + how + ") dist player=" + distFromPlayer.ToString("F1") + "m dragon=" + distFromDragon.ToString("F1") + "m order=" + OrderName() + " state=" + mount.currentState + " giveUp=" + unreachableLimit.ToString("F0") + "s");
            // Roar and announcement are skipped when the last fight ended within RoarQuietTime, so
            // switching between targets does not spam them. Ordered targets and rampage prey get
            // no announcement.
            if (now - lastEngagementEnd > RoarQuietTime) {
                if (roarOnEngage) {
                    mount.Roar();
                }
                if (!byPlayer && announceFights && player != null) {
                    player.Message(MessageHud.MessageType.TopLeft, "DragonLord attacks " + targetLabel, 0, null, false);
                }
            }
        }

        private static string TierText(int tier) {
            switch (tier) {
                case 1: return "attacking the player or the dragon";
                case 2: return "alerted hostile";
                case 3: return "hostile very close to the player";
                default: return "";
            }
        }

        /// <summary>
        /// Forgets the target but leaves the fire outputs to the caller (a new target, a minimum burst or CleanOutputs).
        /// </summary>
        private void EndTargetKeepOutputs(string reason, float ignoreSeconds, bool escalate = false) {
            // The target and its label are kept for the log and the blacklist before the fields
            // are cleared.
            Character wasTarget = currentTarget;
            float now = Time.time;
            string label = targetLabel;
            Log("target dropped: " + label + " - " + reason + " (engaged " + (now - acquiredTime).ToString("F1") + "s" + (firstInPositionTime >= 0f ? ", reached firing position after " + (firstInPositionTime - acquiredTime).ToString("F1") + "s" : ", never reached firing position") + ")");
            // Returns early while a minimum burst or a strafing pass owns the breath.
            StopFire();
            // A zero ignore time, as for death or replacement, leaves the blacklist unchanged.
            if (wasTarget != null && ignoreSeconds > 0f) {
                AddBlacklist(wasTarget, now, ignoreSeconds, escalate);
            }
            currentTarget = null;
            commanded = false;
            targetLabel = null;
            lastEngagementEnd = now;
            phase = FirePhase.Idle;
            lostSince = -1f;
        }

        /// <summary>Drops the target and turns every output off.</summary>
        private void EndTarget(string reason, float ignoreSeconds) {
            // Never escalates the blacklist.
            EndTargetKeepOutputs(reason, ignoreSeconds, false);
            CleanOutputs();
        }

        /// <summary>
        /// Only repeated give-ups grow the ignore time; other drops keep the current strike count.
        /// </summary>
        private static bool EscalatesIgnore(DropReason reason) {
            return reason == DropReason.Unreachable || reason == DropReason.NoProgress;
        }

        /// <summary>Turns every fire output off (the dragon's aiming too, unless a minimum burst is still finishing on its own).</summary>
        private void CleanOutputs(bool keepSustain = false) {
            // With keepSustain false the minimum burst, maneuver fire and the brain's maneuver are
            // all stopped.
            if (!keepSustain) {
                sustain = false;
                maneuverFiring = false;
                if (brain != null) {
                    brain.AbortManeuver("the fight was called off");
                }
            }
            StopFire();
            // The aim stays on during a minimum burst, because SustainTick keeps pointing it at
            // the dead target's spot.
            if (aimActive && !sustain) {
                aimActive = false;
                if (mount != null) {
                    mount.SetAim(false, Vector3.zero);
                }
            }
            // Clearing EngageTarget tells the brain to stop flying at the target.
            if (brain != null && brain.EngageTarget != null) {
                brain.EngageTarget = null;
            }
            phase = FirePhase.Idle;
        }

        /// <summary>Stops the breath (the sustain window of a short burst keeps its own output).</summary>
        private void StopFire() {
            if (sustain) {
                return; // the breath outlives a dead target for the remains of the minimum burst
            }
            if (maneuverFiring && brain != null && brain.CurrentManeuver == DragonBrain.Maneuver.Strafe) {
                // the strafing breath is the brain's output while the pass runs
                return;
            }
            // Calls the breath only when this class's burst runs or the breath is already on.
            if (breath != null && (phase == FirePhase.Firing || breath.IsFiring)) {
                breath.SetFiring(false, Vector3.zero);
            }
        }

        /// <summary>Keeps the breath going at the last aim point until the minimum burst is over.</summary>
        private void BeginSustain(float now) {
            // Called only while a burst is Firing, so lastAimPoint is the last point this target
            // was burned at.
            sustain = true;
            // Measured from the start of the burst, not from the death.
            sustainUntil = burstStartTime + minBurstSeconds;
            sustainPoint = lastAimPoint;
            Log("burst goes on for " + (sustainUntil - now).ToString("F1") + "s on the spot (minimum burst " + minBurstSeconds.ToString("F1") + "s)");
        }

        private void SustainTick(float now) {
            // A new target's burst takes the breath over, and the sustain stops without turning
            // the breath off.
            if (phase == FirePhase.Firing) {
                sustain = false; // a new target is already burning: its own output controls the breath
                return;
            }
            // At the end of the window the breath is turned off; the aim is released only when no
            // new target has taken it.
            if (now >= sustainUntil || breath == null || mount == null) {
                sustain = false;
                if (breath != null) {
                    breath.SetFiring(false, Vector3.zero);
                }
                // With a new target still closing in, the aim stays on, since FireControl is
                // already steering it at the new target.
                if (currentTarget == null && aimActive && mount != null) {
                    aimActive = false;
                    mount.SetAim(false, Vector3.zero);
                }
                return;
            }
            // The origin moves with the dragon, so the direction is computed again every frame
            // toward the fixed spot.
            Vector3 to = sustainPoint - breath.Origin;
            float dist = to.magnitude;
            Vector3 dir = dist > 0.05f ? to / dist : dragonTransform.forward;
            mount.SetAim(true, dir);
            aimActive = true;
            breath.SetFiring(true, dir);
        }

        /// <summary>Player-side release: stop burning, leave the creature alone for a while and back to ordinary guard behaviour.</summary>
        private void ReleaseByPlayer(string why, float quietSeconds) {
            float now = Time.time;
            // A ridden rampage is not ended here: with the reins taken there is no current target
            // to release.
            if (rampage && !rampageRidden) {
                EndRampage(why);
            }
            // Cancel passes 0 and so sets no quiet period.
            if (quietSeconds > 0f) {
                suppressAutoUntil = now + quietSeconds;
            }
            if (currentTarget != null) {
                // Cancelled or stood-down targets are ignored for cancelIgnoreSeconds, 30 s by
                // default, without escalation.
                EndTarget(why, cancelIgnoreSeconds);
            } else {
                CleanOutputs();
            }
        }

        private void SafeCleanup() {
            // Output calls sit inside the try because the dragon's parts may already be destroyed;
            // the field resets below run either way.
            try {
                if (breath != null) {
                    breath.SetFiring(false, Vector3.zero);
                }
                if (aimActive && mount != null) {
                    mount.SetAim(false, Vector3.zero);
                }
                aimActive = false;
                if (brain != null && brain.EngageTarget != null) {
                    brain.EngageTarget = null;
                }
                // Reins taken in pilot-only mode are left as they are; only reins held without
                // that flag are given back.
                if (mount != null && mount.ReinsTaken && !mount.ReinsPilotOnly) {
                    mount.SetReins(false, false);
                }
            } catch (Exception) {
                // the dragon is being torn down: nothing left to switch off
            }
            // Ends any rampage without restoring the order or calling EndRampage.
            currentTarget = null;
            commanded = false;
            targetLabel = null;
            phase = FirePhase.Idle;
            sustain = false;
            maneuverFiring = false;
            wasManeuvering = false;
            rampage = false;
            rampageRidden = false;
            riddenTarget = null;
            riddenFiring = false;
            riddenSustainUntil = -1f;
        }

        /// <summary>
        /// Checks run from the plainest reason to the slowest, so a dead target is reported as Died
        /// even when it is also far away.
        /// </summary>
        private DropReason CheckTarget(Player player, float now) {
            Character target = currentTarget;
            if (target == null) return DropReason.Gone;
            if (target.IsDead()) return DropReason.Died;
            if (target.IsTamed()) return DropReason.Tamed;
            if (!BaseAI.IsEnemy(dragonChar, target)) return DropReason.NotEnemy;
            // The brain can release the target on its own; that is taken as a drop and blacklists
            // the creature for 10 s.
            if (brain.EngageTarget != target) return DropReason.BrainReleased;
            Vector3 playerPos = player.transform.position;
            // Commanded targets (player orders and rampage prey) use the 90 m command leash; auto
            // targets use AutoLeash.
            float leash = commanded ? commandMaxDistance : AutoLeash;
            if ((target.transform.position - playerPos).sqrMagnitude > leash * leash) return DropReason.Leash;
            if ((dragonTransform.position - playerPos).sqrMagnitude > maxDragonDistance * maxDragonDistance) return DropReason.DragonFar;
            // A change of order or guard setting drops only auto targets; commanded ones stay.
            if (!commanded && !AutoAllowed(now)) return DropReason.AutoNotAllowed;
            // lastCanFireTime is refreshed by firing opportunities and by maneuvers, so this only
            // runs out while the dragon can neither fire nor maneuver.
            if (now - lastCanFireTime > unreachableLimit) return DropReason.Unreachable;
            // A noProgressSeconds of 0 or less turns this check off.
            if (noProgressSeconds > 0f && noProgressTime > noProgressSeconds) return DropReason.NoProgress;
            return DropReason.None;
        }

        /// <summary>
        /// Called before the target fields are cleared, so the leash text can still read the
        /// target's position.
        /// </summary>
        private string DescribeDrop(DropReason reason, Player player, float now) {
            switch (reason) {
                case DropReason.Gone: return "target no longer exists";
                case DropReason.Died: return "target died";
                case DropReason.Tamed: return "target became tame";
                case DropReason.NotEnemy: return "target is no longer an enemy";
                case DropReason.BrainReleased: return "the brain released the target";
                case DropReason.Leash:
                    return "target left the leash (" + (currentTarget.transform.position - player.transform.position).magnitude.ToString("F0") + " m from the player, limit " + (commanded ? commandMaxDistance : AutoLeash).ToString("F0") + " m)";
                case DropReason.DragonFar:
                    return "dragon is " + (dragonTransform.position - player.transform.position).magnitude.ToString("F0") + " m from the player (limit " + maxDragonDistance.ToString("F0") + " m)";
                case DropReason.AutoNotAllowed:
                    return "auto-engage no longer allowed (order=" + OrderName() + ", guard=" + GuardEnabled + ")";
                case DropReason.Unreachable:
                    return "unreachable: no firing position or line of sight for " + (now - lastCanFireTime).ToString("F0") + "s";
                case DropReason.NoProgress:
                    return "no progress: no new health low after " + noProgressTime.ToString("F0") + "s of fire (fire-immune, healing or out of reach?)";
                default: return reason.ToString();
            }
        }

        /// <summary>
        /// The player hears only about give-ups; deaths, tamings, order changes and the like pass
        /// silently.
        /// </summary>
        private static void NotifyOrderDropped(DropReason reason, string label, Player player) {
            string why;
            switch (reason) {
                case DropReason.Unreachable: why = "can't reach it"; break;
                case DropReason.NoProgress: why = "the fire has no effect"; break;
                case DropReason.Leash: why = "it got too far from you"; break;
                case DropReason.DragonFar: why = "it is too far from you"; break;
                case DropReason.BrainReleased: why = "can't get to it"; break;
                default: return;
            }
            player.Message(MessageHud.MessageType.TopLeft, "DragonLord gave up on " + label + ": " + why, 0, null, false);
        }

        /// <summary>
        /// Seconds the dropped creature is ignored before any escalation; 0 means no blacklist
        /// entry.
        /// </summary>
        private static float IgnoreSecondsFor(DropReason reason) {
            switch (reason) {
                case DropReason.NoProgress: return 60f;
                case DropReason.Unreachable: return 20f;
                case DropReason.BrainReleased: return 10f;
                case DropReason.Leash:
                case DropReason.DragonFar: return 5f;
                default: return 0f;
            }
        }

        // ----------------------------- fire control -----------------------------

        private void FireControl(float now) {
            // Tick calls this only with a live target, checked by CheckTarget earlier in the same
            // frame.
            Character target = currentTarget;
            DragonBrain.Maneuver maneuver = brain.CurrentManeuver;
            // While the brain runs a maneuver it owns the approach, and the normal burst cycle is
            // paused.
            if (maneuver != DragonBrain.Maneuver.None) {
                ManeuverFireControl(now, maneuver, target);
                return;
            }
            // Ends any strafing fire that lasted past the end of its maneuver.
            if (maneuverFiring) {
                maneuverFiring = false;
                breath.SetFiring(false, Vector3.zero);
            }
            // First frame after a maneuver: the next roll is 3 to 6 s away with defaults, and a
            // 0.6 s rest comes before a burst.
            if (wasManeuvering) {
                wasManeuvering = false;
                nextManeuverRoll = now + UnityEngine.Random.Range(Mathf.Max(0.5f, maneuverPauseMin), Mathf.Max(maneuverPauseMin, maneuverPauseMax));
                phase = FirePhase.Resting;
                phaseEnd = now + 0.6f;
            }
            Vector3 origin = breath.Origin;
            Vector3 aimPoint = target.GetCenterPoint();
            Vector3 to = aimPoint - origin;
            float dist = to.magnitude;
            Vector3 dir = dist > 0.05f ? to / dist : dragonTransform.forward;
            mount.SetAim(true, dir);
            aimActive = true;
            lastAimPoint = aimPoint;
            // Line of sight is cast at most every LosInterval seconds; between casts the last
            // result is used.
            if (now >= nextLosCheck) {
                nextLosCheck = now + LosInterval;
                losClear = HasLineOfSight(origin, target);
            }
            // No-progress time only counts while the breath is burning, so approach time is never
            // blamed on the fire.
            if (phase == FirePhase.Firing) {
                noProgressTime += Time.deltaTime;
            }
            // Health is sampled four times a second, and any drop over 0.01 below the lowest value
            // resets the no-progress clock.
            if (now >= nextHealthCheck) {
                nextHealthCheck = now + 0.25f;
                float health = target.GetHealth();
                if (health < lowestTargetHealth - 0.01f) {
                    lowestTargetHealth = health;
                    noProgressTime = 0f;
                }
            }
            bool inPosition = brain.InFiringPosition;
            // Distance to the target's surface rather than its centre, so large creatures count as
            // in range sooner.
            float reach = Mathf.Max(0f, dist - target.GetRadius());
            // All three must hold in one frame: the brain reports a firing position, the last
            // line-of-sight cast was clear and the surface is within slack range.
            bool canFire = inPosition && losClear && reach <= breath.Range * rangeSlack;
            if (canFire) {
                lastCanFireTime = now;
                if (firstInPositionTime < 0f) {
                    firstInPositionTime = now;
                }
            }
            // lastCanFire changes only when a line is written, so a flip inside the throttle
            // window is logged on a later frame if it still holds.
            if (canFire != lastCanFire && now - lastFlipLogTime >= FlipLogInterval) {
                lastFlipLogTime = now;
                lastCanFire = canFire;
                Log(canFire
                    ? "firing opportunity: in position, line of sight clear, dist=" + dist.ToString("F1") + "m reach=" + reach.ToString("F1") + "m"
                    : "no firing opportunity: inPosition=" + inPosition + " lineOfSight=" + losClear + " dist=" + dist.ToString("F1") + "m reach=" + reach.ToString("F1") + "m range=" + breath.Range.ToString("F0") + "m");
            }
            // The slow-position diagnostic is written once per target.
            if (!loggedSlowPosition && firstInPositionTime < 0f && now - acquiredTime > SlowPositionLogDelay) {
                loggedSlowPosition = true;
                Log("still no firing position " + SlowPositionLogDelay.ToString("F0") + "s after acquiring " + targetLabel + ": brain='" + brain.StatusText + "' state=" + mount.currentState + " dist=" + dist.ToString("F1") + "m range=" + breath.Range.ToString("F0") + "m lineOfSight=" + losClear + " inPosition=" + inPosition);
            }
            // Maneuvers are rolled only between bursts and only in free flight, so a burst is
            // never cut short by one.
            if (phase != FirePhase.Firing && now >= nextManeuverRoll && mount.currentState == DragonLordMount.MountState.FreeFlight) {
                if (RollManeuver(now, target)) {
                    return;
                }
            }
            // Inside a burst the opportunity may flicker for up to FireLostTolerance without
            // ending it; the breath direction is refreshed every frame.
            if (phase == FirePhase.Firing) {
                if (canFire) {
                    lostSince = -1f;
                } else if (lostSince < 0f) {
                    lostSince = now;
                }
                // Time running out is checked before the lost opportunity, so the log shows the
                // elapsed burst when both happen together.
                if (now >= phaseEnd) {
                    EndBurst(now, "burst time elapsed");
                } else if (lostSince >= 0f && now - lostSince > FireLostTolerance) {
                    EndBurst(now, inPosition ? "line of sight or range lost" : "left the firing position");
                } else {
                    breath.SetFiring(true, dir);
                }
            } else if (canFire && now >= phaseEnd) {
                // A new burst needs both an opportunity and the end of the rest; the very first
                // burst starts as soon as canFire holds.
                StartBurst(now, dist, dir);
            }
        }

        /// <summary>
        /// Rampage bursts last longer and rest shorter than guard bursts.
        /// </summary>
        private void StartBurst(float now, float dist, Vector3 dir) {
            float duration = rampage ? rampageBurstDuration : burstDuration;
            phase = FirePhase.Firing;
            // A burst lasts at least LosInterval, so a zero duration cannot end it on the same
            // frame.
            phaseEnd = now + Mathf.Max(LosInterval, duration);
            lostSince = -1f;
            sustain = false;
            burstStartTime = now;
            breath.SetFiring(true, dir);
            RoarForBurst();
            Log("burst start on " + targetLabel + " dist=" + dist.ToString("F1") + "m for " + duration.ToString("F1") + "s");
        }

        /// <summary>
        /// Chooses a swoop, a strafe or nothing. A swoop needs melee enabled and able to strike;
        /// both need a grounded target.
        /// </summary>
        private bool RollManeuver(float now, Character target) {
            Vector3 flat = target.transform.position - dragonTransform.position;
            flat.y = 0f;
            // IsFlying rules out airborne targets for both maneuvers.
            bool canSwoop = allowSwoop && DragonMelee.Enabled && mount.melee != null && mount.melee.CanStrike && !target.IsFlying();
            bool canStrafe = allowStrafe && !target.IsFlying();
            float roll = UnityEngine.Random.value;
            DragonBrain.Maneuver pick = DragonBrain.Maneuver.None;
            // Within 11 m a swoopable target is swooped 80 % of the time and never strafed.
            // Farther out, with defaults: a roll below 0.3 swoops, 0.3 to 0.7 strafes, so a strafe
            // has 40 % either way and the rest pick nothing.
            if (canSwoop && flat.magnitude < 11f) {
                if (roll < 0.8f) {
                    pick = DragonBrain.Maneuver.Swoop;
                }
            } else if (canSwoop && roll < swoopChance) {
                pick = DragonBrain.Maneuver.Swoop;
            } else if (canStrafe && roll < (canSwoop ? swoopChance : 0f) + strafeChance) {
                pick = DragonBrain.Maneuver.Strafe;
            }
            // Nothing chosen: the next roll comes after the usual 3 to 6 s pause.
            if (pick == DragonBrain.Maneuver.None) {
                nextManeuverRoll = now + UnityEngine.Random.Range(Mathf.Max(0.5f, maneuverPauseMin), Mathf.Max(maneuverPauseMin, maneuverPauseMax));
                return false;
            }
            // When the brain refuses the maneuver the roll is tried again half a second later.
            if (!brain.StartManeuver(pick)) {
                nextManeuverRoll = now + 0.5f;
                return false;
            }
            wasManeuvering = true;
            Log("maneuver chosen: " + pick + " on " + targetLabel + " (" + flat.magnitude.ToString("F0") + " m away)");
            return true;
        }

        /// <summary>
        /// Drives outputs while the brain flies a maneuver. The burst phase goes to Idle, so a
        /// normal burst must start fresh afterwards.
        /// </summary>
        private void ManeuverFireControl(float now, DragonBrain.Maneuver maneuver, Character target) {
            wasManeuvering = true;
            // Maneuver time counts as having an opportunity, so the give-up timer does not run
            // during a swoop or strafe.
            lastCanFireTime = now;
            if (firstInPositionTime < 0f) {
                firstInPositionTime = now;
            }
            phase = FirePhase.Idle;
            sustain = false;
            // During a strafing run the brain decides aim and fire through StrafeAim and
            // StrafeFire; this only passes them on and logs the on and off edges.
            if (maneuver == DragonBrain.Maneuver.Strafe) {
                Vector3 aim = brain.StrafeAim;
                mount.SetAim(true, aim);
                aimActive = true;
                if (brain.StrafeFire) {
                    if (!maneuverFiring) {
                        maneuverFiring = true;
                        burstStartTime = now;
                        RoarForBurst();
                        Log("strafing run: fire on");
                    }
                    breath.SetFiring(true, aim);
                } else if (maneuverFiring) {
                    maneuverFiring = false;
                    breath.SetFiring(false, Vector3.zero);
                    Log("strafing run: fire off");
                }
                return;
            }
            // Other maneuvers, the swoop among them, fly without breath; the aim keeps tracking
            // the target when there is one.
            if (maneuverFiring || breath.IsFiring) {
                maneuverFiring = false;
                breath.SetFiring(false, Vector3.zero);
            }
            if (target != null) {
                Vector3 to = target.GetCenterPoint() - breath.Origin;
                float dist = to.magnitude;
                mount.SetAim(true, dist > 0.05f ? to / dist : dragonTransform.forward);
                aimActive = true;
            }
        }

        /// <summary>
        /// A chance of 1 or more always roars and skips the random draw; 0 or less never roars.
        /// </summary>
        private void RoarForBurst() {
            if (mount != null && burstRoarChance > 0f && (burstRoarChance >= 1f || UnityEngine.Random.value < burstRoarChance)) {
                mount.Roar();
            }
        }

        /// <summary>
        /// The rest between bursts is shorter during a rampage; a negative setting counts as no
        /// rest.
        /// </summary>
        private void EndBurst(float now, string reason) {
            breath.SetFiring(false, Vector3.zero);
            phase = FirePhase.Resting;
            // Example with defaults: a guard burst ending at t = 10 allows the next one from t =
            // 11; in a rampage from t = 10.4.
            phaseEnd = now + Mathf.Max(0f, rampage ? rampageBurstPause : burstPause);
            lostSince = -1f;
            Log("burst end: " + reason);
        }

        // ----------------------------- rampage ticks -----------------------------

        private Character FindRampageTarget(Player player, float now) {
            // Picks the valid, non-blacklisted creature nearest the dragon among those within
            // rampageRadius of the player and on the same side of an indoor boundary. Unlike
            // FindBestThreat, it needs no alert or threat.
            List<Character> all = Character.GetAllCharacters();
            Vector3 playerPos = player.transform.position;
            Vector3 dragonPos = dragonTransform.position;
            float radiusSqr = rampageRadius * rampageRadius;
            bool playerInside = player.InInterior();
            Character best = null;
            float bestDistSqr = float.MaxValue;
            string ignored;
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i];
                // IsValidAttackTarget already rejects players, the dead, tamed creatures and
                // non-enemies.
                if (c == null || !IsValidAttackTarget(c, out ignored)) continue;
                Vector3 pos = c.transform.position;
                if ((pos - playerPos).sqrMagnitude > radiusSqr || c.InInterior() != playerInside) continue;
                if (IsBlacklisted(c, now)) continue;
                // Ranked by distance to the dragon, so it burns what is closest to it, while the
                // radius is still measured from the player.
                float distSqr = (pos - dragonPos).sqrMagnitude;
                if (distSqr < bestDistSqr) {
                    best = c;
                    bestDistSqr = distSqr;
                }
            }
            return best;
        }

        private void RampageTick(Player player, float now) {
            // Prey is acquired as commanded, so while it is held this returns early; the pick
            // below runs only when there is no target or only an auto target.
            if (currentTarget != null && commanded) {
                rampageQuietSince = -1f;
                return;
            }
            // Every pick interval the current target is replaced by whatever creature is nearest
            // the dragon, even when the current one is still alive. When that creature is already
            // the target, it is kept and only becomes rampage prey.
            if (now >= rampageNextPick) {
                // Searches at most every RampagePickInterval seconds.
                rampageNextPick = now + RampagePickInterval;
                Character prey = FindRampageTarget(player, now);
                if (prey != null) {
                    // An auto target that is also the nearest prey is promoted to commanded in
                    // place, keeping its burst going.
                    if (prey == currentTarget) {
                        commanded = true;
                    } else {
                        if (currentTarget != null) {
                            EndTargetKeepOutputs("replaced by rampage prey", 0f);
                        }
                        Acquire(prey, 0, true, now);
                    }
                    rampageQuietSince = -1f;
                    return;
                }
            }
            // With no prey but an auto target still being fought, the quiet timer does not run.
            if (currentTarget != null) {
                rampageQuietSince = -1f;
            } else if (rampageQuietSince < 0f) {
                rampageQuietSince = now;
            } else if (now - rampageQuietSince >= rampageQuietSeconds) {
                EndRampage("nothing left to burn");
            }
        }

        /// <summary>
        /// Flies the dragon itself through SetPilot while the rider is aboard: closes in on the
        /// prey, keeps above it and burns it, with its own give-up and minimum-burst handling.
        /// </summary>
        private void RiddenRampageTick(float now) {
            Player player = Player.m_localPlayer;
            if (mount == null || breath == null || dragonChar == null || player == null) {
                EndRampage("the dragon or the player is gone");
                return;
            }
            // A rider getting off turns the rampage into an unridden one. The current order
            // becomes the one to restore, the order goes to Sky, and from the next tick the normal
            // Tick path runs it.
            if (!mount.HasRider) {
                StopRiddenOutputs();
                rampageRidden = false;
                // The ridden start never saved an order, so the one in force at the dismount is
                // taken.
                rampagePrevOrder = brain != null ? brain.Order : default(DragonOrder);
                if (brain != null && brain.Order != DragonOrder.Sky) {
                    brain.SetOrder(DragonOrder.Sky);
                }
                Log("RAMPAGE: the rider got off, carrying on unridden");
                return;
            }
            if (!DragonBrain.Enabled || !DragonBreath.Enabled) {
                EndRampage("a feature was switched off");
                return;
            }
            if (player.IsDead() || player.IsTeleporting() || player.InInterior()) {
                EndRampage("the rider cannot go on");
                return;
            }
            if (now >= rampageEnd) {
                EndRampage("time is up (" + rampageSeconds.ToString("F0") + " s)");
                return;
            }
            // Takes the reins back each tick when something else released them or switched them to
            // pilot-only.
            if (!mount.ReinsTaken || mount.ReinsPilotOnly) {
                mount.SetReins(true, false);
            }
            if (mount.currentState == DragonLordMount.MountState.Mounted) {
                mount.TakeOff();
            }
            // Nothing is steered or fired until the mount is in flight; the rampage timer keeps
            // running meanwhile.
            if (mount.currentState != DragonLordMount.MountState.Flying) {
                return;
            }

            // a destroyed prey still counts here, as dead
            if (!ReferenceEquals(riddenTarget, null)) {
                // A destroyed prey is null under Unity's == and is counted as a kill, like a dead
                // one.
                bool dead = riddenTarget == null || riddenTarget.IsDead();
                string ignored;
                // Prey is kept out to 1.3 times the rampage radius from the player, 65 m with
                // defaults, before it is given up.
                float reachLimit = rampageRadius * 1.3f;
                if (dead || !IsValidAttackTarget(riddenTarget, out ignored) || (riddenTarget.transform.position - player.transform.position).sqrMagnitude > reachLimit * reachLimit) {
                    if (dead) {
                        rampageBurned++;
                    }
                    Log("rampage prey done: " + riddenLabel + (dead ? " (dead)" : " (gone or out of reach)"));
                    riddenTarget = null;
                    // Same minimum burst as the unridden path: a prey dying 1 s into the fire
                    // keeps the breath on its last spot for 2 s more.
                    if (riddenFiring && minBurstSeconds > 0f && now - riddenFireStart < minBurstSeconds) {
                        riddenSustainUntil = riddenFireStart + minBurstSeconds;
                    } else {
                        StopRiddenFire();
                    }
                } else if (now - riddenLastShot > RiddenGiveUp) {
                    // The prey had no shot for RiddenGiveUp seconds; it is blacklisted for 20 s,
                    // growing with each later skip.
                    Log("rampage prey skipped: no shot at " + riddenLabel + " for " + RiddenGiveUp.ToString("F0") + "s");
                    AddBlacklist(riddenTarget, now, 20f, true);
                    riddenTarget = null;
                    StopRiddenFire();
                }
            }
            // A new prey is searched only when none is held and the pick interval has passed.
            if (riddenTarget == null && now >= rampageNextPick) {
                rampageNextPick = now + RampagePickInterval;
                riddenTarget = FindRampageTarget(player, now);
                if (riddenTarget != null) {
                    riddenLabel = LabelOf(riddenTarget);
                    // The give-up clock starts at the pick; line of sight is cast again at once
                    // and counts as blocked until then.
                    riddenLastShot = now;
                    riddenNextLos = now;
                    riddenLos = false;
                    Log("rampage prey: " + riddenLabel + " at " + Vector3.Distance(riddenTarget.transform.position, dragonTransform.position).ToString("F0") + " m");
                }
            }

            Vector3 dragonPos = dragonTransform.position;
            // Height above the ground, used for both the hold-altitude and the chase climb rules.
            float clearance = mount.GroundClearance;
            DragonPilotInput input = default(DragonPilotInput);
            input.speedScale = 1f;
            if (riddenTarget == null) {
                // With no prey the dragon only climbs when below RiddenMinClearance: at 4 m
                // clearance (6 - 4) / 2 = 1, full climb; at 5 m half.
                input.vertical = clearance < RiddenMinClearance ? Mathf.Clamp01((RiddenMinClearance - clearance) / 2f) : 0f;
                mount.SetPilot(input);
                if (!RiddenSustainFire(now)) {
                    StopRiddenFire();
                    if (aimActive) {
                        aimActive = false;
                        mount.SetAim(false, Vector3.zero);
                    }
                }
                if (rampageQuietSince < 0f) {
                    rampageQuietSince = now;
                } else if (now - rampageQuietSince >= rampageQuietSeconds) {
                    EndRampage("nothing left to burn");
                }
                return;
            }

            rampageQuietSince = -1f;
            Vector3 aimPoint = riddenTarget.GetCenterPoint();
            Vector3 flat = aimPoint - dragonPos;
            flat.y = 0f;
            float flatDist = flat.magnitude;
            float range = breath.Range;
            // Standoff distance on the ground plane; with a 20 m breath it is 11 m, and the dragon
            // thrusts only beyond 14 m.
            float standoff = range * RiddenStandoff;
            if (flatDist > 0.5f) {
                input.heading = flat / flatDist;
                input.hasHeading = true;
                input.faceHeading = true;
            }
            Vector3 forward = dragonTransform.forward;
            forward.y = 0f;
            // Thrust is given only while the dragon faces within 70 degrees of the prey, so it
            // turns on the spot instead of flying off in a wide arc.
            bool facing = !input.hasHeading || forward.sqrMagnitude < 0.0001f || Vector3.Angle(forward, input.heading) < 70f;
            // Inside the standoff, or while turning, it brakes rather than overshooting the prey.
            if (flatDist > standoff + 3f && facing) {
                input.thrust = true;
            } else {
                input.brake = true;
            }
            // Aims for RiddenHeight above the prey's centre, climbing or sinking at a rate
            // proportional to the height error / 4. Example: 20 m above the target centre gives (9
            // - 20) / 4 = -2.75, clamped to -1, full descent.
            float vertical = Mathf.Clamp((aimPoint.y + RiddenHeight - dragonPos.y) / 4f, -1f, 1f);
            // Too close to the ground always climbs, whatever the height error says.
            if (clearance < RiddenMinClearance) {
                vertical = Mathf.Max(vertical, Mathf.Clamp01((RiddenMinClearance - clearance) / 2f));
            } else if (vertical < 0f && clearance < RiddenHeight) {
                // Below RiddenHeight of clearance the dragon never sinks, even if the prey sits
                // lower.
                vertical = 0f;
            }
            input.vertical = vertical;
            mount.SetPilot(input);

            Vector3 origin = breath.Origin;
            Vector3 to = aimPoint - origin;
            float dist = to.magnitude;
            Vector3 dir = dist > 0.05f ? to / dist : dragonTransform.forward;
            mount.SetAim(true, dir);
            aimActive = true;
            if (now >= riddenNextLos) {
                riddenNextLos = now + LosInterval;
                riddenLos = HasLineOfSight(origin, riddenTarget);
            }
            float reach = Mathf.Max(0f, dist - riddenTarget.GetRadius());
            float offAxis = Vector3.Angle(dragonTransform.forward, dir);
            // Fires only with a clear line, the surface within the bare breath range and the
            // target within the breath's aim cone less 5 degrees, and never a cone under 10
            // degrees.
            bool canFire = riddenLos && reach <= range && offAxis <= Mathf.Max(10f, DragonBreath.aimLimitAngle - 5f);
            if (canFire) {
                breath.SetFiring(true, dir);
                riddenLastShot = now;
                riddenAimPoint = aimPoint;
                // A fresh shot cancels any running minimum-burst window from an earlier prey.
                riddenSustainUntil = -1f;
                if (!riddenFiring) {
                    riddenFiring = true;
                    riddenFireStart = now;
                    RoarForBurst();
                    Log("rampage fire on " + riddenLabel + " dist=" + dist.ToString("F1") + "m offAxis=" + offAxis.ToString("F0") + "deg");
                }
            } else if (!RiddenSustainFire(now)) {
                // No shot and no sustain window: the breath goes off until the next shot.
                StopRiddenFire();
            }
        }

        /// <summary>
        /// True while the ridden minimum burst is running; keeps the breath on the remembered aim
        /// point. It clears the window and returns false when the window is absent or past.
        /// </summary>
        private bool RiddenSustainFire(float now) {
            // Without an ongoing fire there is nothing to sustain, even if a window was set.
            if (!riddenFiring || riddenSustainUntil < 0f || now >= riddenSustainUntil || breath == null || mount == null) {
                riddenSustainUntil = -1f;
                return false;
            }
            Vector3 to = riddenAimPoint - breath.Origin;
            float dist = to.magnitude;
            Vector3 dir = dist > 0.05f ? to / dist : dragonTransform.forward;
            mount.SetAim(true, dir);
            aimActive = true;
            breath.SetFiring(true, dir);
            return true;
        }

        /// <summary>
        /// Always clears the sustain window; the breath is turned off only when the ridden fire
        /// turned it on.
        /// </summary>
        private void StopRiddenFire() {
            riddenSustainUntil = -1f;
            if (riddenFiring) {
                riddenFiring = false;
                if (breath != null) {
                    breath.SetFiring(false, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Ends every ridden output, the pilot input too, so the mount gets no steering left over
        /// from the rampage.
        /// </summary>
        private void StopRiddenOutputs() {
            StopRiddenFire();
            if (breath != null && breath.IsFiring) {
                breath.SetFiring(false, Vector3.zero);
            }
            if (mount != null) {
                if (aimActive) {
                    mount.SetAim(false, Vector3.zero);
                }
                // A default pilot input means no heading, thrust or climb.
                mount.SetPilot(default(DragonPilotInput));
            }
            aimActive = false;
            riddenTarget = null;
            riddenLabel = null;
        }

        // ----------------------------- line of sight -----------------------------

        private bool HasLineOfSight(Vector3 from, Character target) {
            // The mask is built once and kept in a static field; the log shows it so a wrong layer
            // set is visible.
            if (losMask == 0) {
                losMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "piece", "terrain", "vehicle", "viewblock" });
                Log("line-of-sight mask: 0x" + losMask.ToString("X") + " (a 0 here means a layer name is unknown to this game version)");
            }
            // Either a clear ray to the centre or one to the top is enough, so a target partly
            // behind low cover can still be burned.
            return SegmentClear(from, target.GetCenterPoint(), target) || SegmentClear(from, target.GetTopPoint(), target);
        }

        /// <summary>
        /// True when no collider other than the dragon's or the target's own lies on the segment;
        /// trigger colliders are ignored.
        /// </summary>
        private bool SegmentClear(Vector3 from, Vector3 to, Character target) {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Under 0.1 m there is nothing to cast, so the path counts as clear.
            if (length < 0.1f) {
                return true;
            }
            // Only up to 32 hits are recorded; any hit that is neither the dragon nor the target
            // blocks the view.
            int hits = Physics.RaycastNonAlloc(from, delta / length, losHits, length, losMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++) {
                Transform hit = losHits[i].collider.transform;
                // Hits on the dragon's own body or the target's colliders do not block.
                if (hit.IsChildOf(dragonTransform) || hit.IsChildOf(target.transform)) {
                    continue;
                }
                return false;
            }
            return true;
        }

        // ----------------------------- blacklist -----------------------------

        private void AddBlacklist(Character c, float now, float seconds, bool escalate) {
            // An existing entry gets a new end time, doubled per strike: Unreachable gives 20 s,
            // then 40, 80, 160 and at most 320 s on escalating drops. A non-escalating drop reuses
            // the current multiplier.
            for (int i = 0; i < BlacklistSize; i++) {
                if (blackChars[i] == c && blackChars[i] != null) {
                    if (escalate) {
                        blackStrikes[i] = Mathf.Min(blackStrikes[i] + 1, 4);
                    }
                    // The new end time replaces the old one even when it is shorter.
                    blackUntil[i] = now + seconds * (1 << blackStrikes[i]);
                    return;
                }
            }
            // A new entry starts with no strikes, whether or not the drop escalates, and takes the
            // oldest slot.
            blackChars[blackNext] = c;
            blackStrikes[blackNext] = 0;
            blackUntil[blackNext] = now + seconds;
            blackNext = (blackNext + 1) % BlacklistSize;
        }

        private bool IsBlacklisted(Character c, float now) {
            // The first slot holding the creature decides; an expired entry gives false but stays
            // in the ring with its strikes.
            for (int i = 0; i < BlacklistSize; i++) {
                if (blackChars[i] == c && blackChars[i] != null) {
                    return now < blackUntil[i];
                }
            }
            return false;
        }

        /// <summary>
        /// Empties every slot holding this creature, so its strike history is lost and a later drop
        /// starts again at the base ignore time.
        /// </summary>
        private void ClearBlacklist(Character c) {
            for (int i = 0; i < BlacklistSize; i++) {
                if (blackChars[i] == c) {
                    blackChars[i] = null;
                }
            }
        }

        // ----------------------------- reports -----------------------------

        public void LogThreatReport() {
            // Logs one line per creature near the player with its verdict, used to diagnose why
            // the guard does or doesn't engage.
            Player player = Player.m_localPlayer;
            if (player == null || dragonChar == null) {
                Log("threat report: no player or dragon");
                return;
            }
            Inactive why = GetInactiveReason();
            float now = Time.time;
            // Refreshed here because Classify reads the PassiveMobs flag and the report may run
            // while no scan does.
            RefreshWorldFlags();
            Log("threat report: guardActive=" + (why == Inactive.None ? "yes" : "no (" + why + ")") + " order=" + OrderName() + " passiveMobsWorld=" + worldPassiveMobs + " autoAllowed=" + AutoAllowed(now) + " maxTier=" + MaxAutoTier() + " guard=" + guardRadius.ToString("F0") + "m leash=" + AutoLeash.ToString("F0") + "m close=" + closeThreatRadius.ToString("F0") + "m");
            List<Character> all = Character.GetAllCharacters();
            Vector3 playerPos = player.transform.position;
            // Covers a quarter more than the widest radius, max(40, 65) * 1.25 = 81.25 m with
            // defaults, so creatures just outside it show as too far.
            float reportRadius = Mathf.Max(guardRadius, AutoLeash) * 1.25f;
            int count = 0;
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i];
                if (c == null || c == player || c == dragonChar) continue;
                float dist = Vector3.Distance(c.transform.position, playerPos);
                if (dist > reportRadius) continue;
                float distSqr;
                ThreatVerdict verdict = Classify(c, player, playerPos, out distSqr);
                BaseAI ai = c.GetBaseAI();
                Character aiTarget = ai != null ? ai.GetTargetCreature() : null;
                string targetName = aiTarget == null ? "-" : aiTarget == player ? "PLAYER" : aiTarget == dragonChar ? "DRAGON" : aiTarget.name;
                Log("  " + c.name + " dist=" + dist.ToString("F0") + "m target=" + targetName + " alerted=" + (ai != null && ai.IsAlerted()) + " -> " + VerdictName(verdict) + (IsBlacklisted(c, now) ? " [ignored for now]" : ""));
                count++;
            }
            Log("threat report: " + count + " creature(s) within " + reportRadius.ToString("F0") + "m of the player; current target=" + (currentTarget != null ? targetLabel : "none"));
        }

        /// <summary>
        /// Reports the rampage first, then the inactive reason, then the target and its burst
        /// phase; Idle reads as closing in.
        /// </summary>
        private string BuildReadout() {
            string status = brain != null ? brain.StatusText : "";
            if (rampage) {
                string prey = rampageRidden
                    ? (riddenTarget != null ? riddenLabel : "none")
                    : (currentTarget != null ? targetLabel : "none");
                return "  RAMPAGE " + RampageSecondsLeft.ToString("F0") + "s left" + (rampageRidden ? " (reins taken)" : "") + " | prey: " + prey + " | " + status;
            }
            Inactive why = GetInactiveReason();
            if (why != Inactive.None) {
                return "  Guard paused: " + why + ". " + status;
            }
            if (currentTarget == null) {
                return "  No target. " + status;
            }
            return "  " + (commanded ? "Ordered: " : "Guard: ") + targetLabel + " | " + (phase == FirePhase.Firing ? "burning" : phase == FirePhase.Resting ? "resting" : "closing in") + " | " + status;
        }

        /// <summary>
        /// "?" before the brain is set.
        /// </summary>
        private string OrderName() {
            return brain != null ? brain.Order.ToString() : "?";
        }

        /// <summary>
        /// Falls back to the object name when the creature has no hover name.
        /// </summary>
        private static string LabelOf(Character c) {
            string name = c.GetHoverName();
            return string.IsNullOrEmpty(name) ? c.name : name;
        }

        /// <summary>
        /// Every combat line carries the same prefix, so they can be found together in the log.
        /// </summary>
        private static void Log(string message) {
            Debug.Log("[DragonLord][Combat] " + message);
        }

        /// <summary>
        /// Shared by any caller through the static stamp: once an error is logged, every further
        /// one is dropped for 5 s of real time, which keeps a per-frame exception from flooding the
        /// log.
        /// </summary>
        internal static void ReportError(string area, string where, Exception ex) {
            float now = Time.realtimeSinceStartup;
            if (now - lastErrorTime < 5f) {
                return;
            }
            lastErrorTime = now;
            Debug.LogError("[DragonLord][" + area + "] " + where + " threw (further errors suppressed for 5 s): " + (ex != null ? ex.ToString() : null));
        }
    }
}
