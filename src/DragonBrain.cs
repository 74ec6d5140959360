/*
 * Drives the companion dragon without player input. Each frame Update measures the body's velocity
 * and syncs with the mount's state. A Think step limited to every 0.25 s picks an Activity: Idle
 * or Walk on the ground, or TakeOff, Circle, Engage, Land, Hold or Show in the air. The matching
 * Do method then issues ground drive calls or fills a fresh DragonPilotInput that is sent to the
 * mount. The flight methods share state through fields: the look-ahead samplers publish a floor,
 * an obstacle top and a speed cap, which PlanAltitude and the speed choices read, and SetActivity
 * runs exit then entry actions so each activity starts with fresh look-ahead and altitude
 * smoothing. Rider landings and ridden shows skip Think and fly the body directly, exceptions
 * pause everything for 5 s through OnFault, and static members keep an auto-resummon watcher alive
 * while no dragon exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// The autonomous brain of the dragon: follows the player on the ground and
    /// in the air, lands near them, engages targets, lands for its rider, plays
    /// the fire show and the burn run, and brings the dragon back when it is lost.
    /// </summary>
    public class DragonBrain : MonoBehaviour
    {
        /// <summary>
        /// Bound by BindConfig; until then it is null and AutoResummonOn treats the feature as off.
        /// </summary>
        public static ConfigEntry<bool> AutoResummonEnabled;

        /// <summary>
        /// Prefix on every log line from the brain, so its messages can be picked out of the game
        /// log.
        /// </summary>
        private const string Tag = "[DragonLord][Brain] ";

        // ======================================================================
        //  Tunables
        // ======================================================================

        // When the player is closer than this the dragon settles and waits.
        // Between this and FollowStopDistance it does nothing (arrival hysteresis).
        public static float FollowStartDistance = 30f;
        /// <summary>
        /// ThinkGround stops at the smaller of this and FollowStartDistance minus 5 m, so the stop
        /// distance always lies at least 5 m inside the start distance; with the defaults a walk
        /// starts beyond 30 m and ends at 12 m of effective distance.
        /// </summary>
        public static float FollowStopDistance = 12f;

        // Beyond this distance while walking it runs.
        public static float WalkRunDistance = 45f;

        // Beyond this distance on the ground it takes off.
        public static float FlyDistance = 65f;

        /// <summary>
        /// CruiseSpeed is the normal airspeed target in m/s; CatchUpSpeed replaces it whenever the
        /// sprint band (sprintFar) is set, in the orbit, the engage approach and the landing
        /// approach.
        /// </summary>
        public static float CruiseSpeed = 22f;
        public static float CatchUpSpeed = 38f;
        /// <summary>
        /// CruiseAltitude only caps the height of the landing approach profile above the spot;
        /// MinClearance is the floor clearance kept while circling and the height added over the
        /// floor for an emergency drop.
        /// </summary>
        public static float CruiseAltitude = 40f;
        public static float MinClearance = 26f;
        /// <summary>
        /// FlyOrbit clamps the radius to at least 12 m and flies CircleAltitude above the player's
        /// height, at CircleSpeed or slower when the turn rate cannot hold that speed on the
        /// circle.
        /// </summary>
        public static float CircleRadius = 32f;
        public static float CircleAltitude = 36f;
        public static float CircleSpeed = 15f;
        /// <summary>
        /// LandMinDistance is the innermost search ring around the player (never under 7 m);
        /// LandSearchRadius is the outer ring before expansion and before MaxSearchRadius clamps it
        /// to the keep-alive bubble.
        /// </summary>
        public static float LandMinDistance = 10f;
        public static float LandSearchRadius = 36f;
        /// <summary>
        /// Slope limit in degrees for ValidateSpot, measured over a cross of four heightmap
        /// samples.
        /// </summary>
        public static float LandMaxSlope = 20f;
        /// <summary>
        /// Radius of the capsule ColumnBlocked sweeps over a spot; ValidateSpot also uses 70
        /// percent of it, but no less than 2.5 m, as the arm of its slope cross.
        /// </summary>
        public static float LandClearRadius = 4.5f;
        /// <summary>
        /// Upper end of the lower bound on the approach profile above the spot, reached 38 m or
        /// more out; that bound shrinks to 5 m at 8 m out. LandDescentSpeed is the sink rate above
        /// the flare height.
        /// </summary>
        public static float LandApproachHeight = 16f;
        public static float LandDescentSpeed = 6.5f;     // positive, metres per second
        /// <summary>
        /// EngageStandoff is clamped to 0.3..1 and the result capped at EngageMaxStandoff; with a
        /// 20 m breath the standoff slant range is 16 m.
        /// </summary>
        public static float EngageStandoff = 0.8f;       // fraction of the max breath range
        public static float EngageMaxStandoff = 28f;
        /// <summary>
        /// EngageHeight is the hover height above the target's feet; EngageFaceAngle is the nose
        /// error allowed to enter a firing position, and 1.8 times that to stay in it.
        /// </summary>
        public static float EngageHeight = 8f;
        public static float EngageFaceAngle = 20f;
        /// <summary>
        /// The sprint band starts at the smaller of this and 45 percent of the keep-alive radius,
        /// and ends below 80 percent of that.
        /// </summary>
        public static float SprintDistance = 55f;

        // Combat maneuvers
        public static float StrafeSpeed = 13f;
        /// <summary>
        /// StrafeHeight is the pass height above the prey; StrafeLookDown is the breath pitch in
        /// degrees, clamped to 15..75 in DoStrafe.
        /// </summary>
        public static float StrafeHeight = 11f;
        public static float StrafeLookDown = 40f;
        /// <summary>
        /// StrafeLead and StrafeTrail bound the fire window along the run: the breath fires while
        /// its predicted point at the prey's height lies from 14 m before the prey to 24 m past it.
        /// </summary>
        public static float StrafeLead = 14f;
        public static float StrafeTrail = 24f;
        /// <summary>
        /// The run ends once the body is StrafeOvershoot past the prey along the run; StrafeRunIn
        /// is how far behind the prey phase 0 backs off before the run starts.
        /// </summary>
        public static float StrafeOvershoot = 34f;
        public static float StrafeRunIn = 30f;
        /// <summary>
        /// SwoopSpeed is the dive speed (at least 8 m/s in use), SwoopStartHeight the climb above
        /// the prey before the dive, SwoopRunIn the flat distance held from it while climbing, and
        /// SwoopPassHeight the lowest line above the floor during the dive.
        /// </summary>
        public static float SwoopSpeed = 26f;
        public static float SwoopStartHeight = 14f;
        public static float SwoopRunIn = 28f;
        public static float SwoopPassHeight = 3f;

        // The show and the burn run
        public static float ShowSeconds = 60f;
        /// <summary>
        /// ShowSeconds is clamped to 10..300 s and only starts counting once the dragon is
        /// airborne; ShowSpeed is the normal pass speed, ShowHeight the pass height over the ground
        /// under the line.
        /// </summary>
        public static float ShowSpeed = 24f;
        public static float ShowHeight = 11f;
        /// <summary>
        /// Length of burned ground per pass, clamped to 20..90 m; half of it plus ShowAimAhead
        /// gives how far before the line's centre the fire starts (49 m with the defaults).
        /// </summary>
        public static float ShowFireLine = 54f;
        /// <summary>
        /// Height over the anchor held in the wind-up circle and, through ShowTopAbovePass, the
        /// height before the first pass (the dive); ShowDiveSpeed replaces ShowSpeed on that pass.
        /// </summary>
        public static float ShowDiveHeight = 34f;
        public static float ShowDiveSpeed = 30f;
        /// <summary>
        /// The ring radius is clamped to 16..40 m in ShowRing; the ring and hover chances are
        /// rolled once per show in BeginShow.
        /// </summary>
        public static float ShowRingRadius = 24f;
        public static float ShowRingChance = 0.8f;
        public static float ShowHoverChance = 0.5f;
        /// <summary>
        /// When false, the barrel roll that NextAfterShowRun asks for after odd passes is never
        /// requested from the mount.
        /// </summary>
        public static bool ShowRolls = true;
        /// <summary>
        /// Length of the opening plume into the sky, clamped to 0..8 s; at 0.05 s or less the plume
        /// is skipped and the take-off delay is only the opening roar.
        /// </summary>
        public static float ShowSkyFireSeconds = 3.6f;
        /// <summary>
        /// BurnMaxDistance caps how far from the player the burn spot may be, also limited to 60
        /// percent of the keep-alive radius; BurnMaxPasses is rounded and clamped to 1..8.
        /// </summary>
        public static float BurnMaxDistance = 70f;
        public static float BurnMaxPasses = 3f;

        // Rate limit: stop re-evaluating a decision that was just re-evaluated.
        private const float ThinkInterval = 0.25f;

        // Keep-up rules, in multiples of the keep-alive radius.
        private const float KeepUpFraction = 0.72f;
        /// <summary>
        /// The emergency teleport triggers beyond 93 percent of the keep-alive radius and drops the
        /// dragon EmergencyDropDistance from the player, on the side it was on.
        /// </summary>
        private const float EmergencyFraction = 0.93f;
        private const float EmergencyDropDistance = 30f;

        // Take-off: climb until there is space under it.
        private const float TakeoffHeight = 9f;
        /// <summary>
        /// TakeOffCooldown blocks a take-off that does not bypass it for 4 s after a landing or a
        /// dismount; TakeoffClimbSpeed is the climb rate in m/s during the take-off.
        /// </summary>
        private const float TakeoffClimbSpeed = 8f;
        private const float TakeOffCooldown = 4f;
        /// <summary>
        /// A target must have been present this long, measured across Think calls, before it
        /// launches a grounded dragon.
        /// </summary>
        private const float EngageDebounce = 0.4f;

        // Obstacle look-ahead.
        private const float LookaheadSeconds = 3.2f;
        // A spherecast along the path, in addition to the ground samples, because
        // a cliff or a ruin is not seen by the heightmap samples.
        private const float ObstacleProbeRadius = 2.5f;
        /// <summary>
        /// A follow order keeps circling instead of landing for this many seconds after a fight
        /// ended.
        /// </summary>
        private const float PostEngageLinger = 6f;

        // Landing.
        private const float LandPathClearance = 12f;
        /// <summary>
        /// Floor clearance the engage hover and its look-ahead keep, far lower than MinClearance,
        /// so the dragon can fight close to the ground.
        /// </summary>
        private const float EngageMinClearance = 5f;
        /// <summary>
        /// Backing off starts when the flat distance falls under 65 percent of the flat standoff,
        /// at up to EngageBackOffSpeed m/s.
        /// </summary>
        private const float EngageBackOffFraction = 0.65f;
        private const float EngageBackOffSpeed = 9f;
        /// <summary>
        /// Steer's thrust hysteresis: thrust stops above 80 degrees of heading error and comes back
        /// only below 45.
        /// </summary>
        private const float ThrustCutAngle = 80f;
        private const float ThrustResumeAngle = 45f;
        /// <summary>
        /// The approach switches to the vertical descent inside this radius of the spot, once flat
        /// speed is under 5 m/s; MinApproachSpeed is the slowest approach speed outside it.
        /// </summary>
        private const float DescendStartRadius = 7f;
        private const float MinApproachSpeed = 1.6f;
        /// <summary>
        /// Below FlareHeight of clearance the sink rate eases from LandDescentSpeed down to
        /// MinTouchdownSpeed; MinDescendCommand is the upper bound of the smallest downward
        /// command.
        /// </summary>
        private const float FlareHeight = 8f;
        private const float MinTouchdownSpeed = 1.5f;
        private const float MinDescendCommand = 0.15f;
        /// <summary>
        /// Fallback touchdown: clearance under LandedClearance with little flat speed over land for
        /// LandFallbackSeconds calls CompleteLanding.
        /// </summary>
        private const float LandedClearance = 2f;
        private const float LandFallbackSeconds = 2.2f;
        /// <summary>
        /// Top of the column ColumnBlocked sweeps above a spot, in metres over the ground.
        /// </summary>
        private const float LandColumnHeight = 28f;
        /// <summary>
        /// Candidates closer than LandMinPlayerDistance to the player, or less than
        /// LandMinAboveWater over the water level, are refused.
        /// </summary>
        private const float LandMinPlayerDistance = 6f;
        private const float LandMinAboveWater = 0.2f;
        /// <summary>
        /// A failed search pass waits LandRetryInterval and adds 6 m to the outer ring next time,
        /// up to LandExpandMax.
        /// </summary>
        private const float LandRetryInterval = 1.5f;
        private const float LandExpandMax = 12f;
        /// <summary>
        /// StepSearch validates at most three candidates per frame; 4 rings of 12 bearings give 48
        /// candidates, so a full pass round the player takes 16 frames.
        /// </summary>
        private const int SpotsPerFrame = 3;
        private const int RingCount = 4;
        private const int AnglesPerRing = 12;

        // Come here / stuck handling.
        private const float ComeHereFlyDistance = 25f;
        /// <summary>
        /// Walking counts as stuck while flat speed is under 0.8 m/s; after 3 s of that, walking is
        /// disabled for 20 s and the dragon takes off instead.
        /// </summary>
        private const float StuckSpeed = 0.8f;
        private const float StuckSeconds = 3f;
        private const float WalkGiveUpSeconds = 20f;

        // ---- Private state -----------------------------------------------------

        // Host
        private DragonLordMount mount;
        /// <summary>
        /// Set by Init from the owner; Update does nothing until mount and tf are set.
        /// </summary>
        private Character character;
        private Rigidbody body;
        private Transform tf;

        // Order
        private DragonOrder order = DragonOrder.Follow;
        private bool comeHere;                    // single: "fly down near the player"
        /// <summary>
        /// engageTarget is set from outside through EngageTarget; engageLabel caches the status
        /// text for it and is cleared whenever the target changes.
        /// </summary>
        private Character engageTarget;
        private string engageLabel;
        /// <summary>
        /// Written by UpdateFiringState every brain frame and cleared on leaving Engage, on going
        /// Off and on landing.
        /// </summary>
        private bool inFiring;

        // Activity
        private Activity activity = Activity.Off;
        /// <summary>
        /// offStatus is the status shown while the brain is Off; pauseReason explains the last
        /// failed check in RefreshPlayer.
        /// </summary>
        private string offStatus = "Arriving";
        private string pauseReason = "no player";
        /// <summary>
        /// activityStart feeds MinDwell and the per-activity timers; forceThink makes the next
        /// frame run Think whatever thinkTimer says.
        /// </summary>
        private float activityStart;
        private bool forceThink;
        private float thinkTimer;
        private float faultUntil;                 // Update() pauses after an exception

        // Player
        private bool playerOk;
        /// <summary>
        /// playerPos is refreshed every frame in UpdateInner; dFlat, dVert and dEff only in
        /// RefreshPlayer, during Think.
        /// </summary>
        private Vector3 playerPos;
        private float dFlat;                      // horizontal distance dragon -> player
        private float dVert;                      // dragon.y - player.y
        /// <summary>
        /// A metre of height difference weighs 2.5 times a metre of flat distance.
        /// For example, 10 m flat and 20 m below gives dEff =
        /// max(10, 50) = 50.
        /// </summary>
        private float dEff;                       // max(dFlat, |dVert| * 2.5)

        // Keep-up hysteresis for the simulation bubble.
        private float keepRadius = 120f;
        /// <summary>
        /// tooFar and sprintFar are hysteresis flags maintained by UpdateKeepUp and cleared when
        /// the player is unusable.
        /// </summary>
        private bool tooFar;
        private bool sprintFar;

        // Measured velocity
        private Vector3 lastPos;
        /// <summary>
        /// lastPos is only valid while hasLastPos; it is cleared wherever something else moves the
        /// body, so the next sample does not read a jump as speed.
        /// </summary>
        private bool hasLastPos;
        /// <summary>
        /// velMeasured is the smoothed world velocity from position changes; speedFlat is its
        /// horizontal length.
        /// </summary>
        private Vector3 velMeasured;
        private float speedFlat;
        /// <summary>
        /// takeoffCooldownUntil holds off take-offs that do not bypass it; takeoffBlockedUntil
        /// holds off every take-off after TakeOff() refused or a take-off failed.
        /// </summary>
        private float takeoffCooldownUntil;
        private float takeoffBlockedUntil;
        /// <summary>
        /// lastFwd is the last flat forward FwdFlat could compute; fwdFlat is the per-frame cache
        /// used by all steering.
        /// </summary>
        private Vector3 lastFwd = Vector3.forward;
        private Vector3 fwdFlat = Vector3.forward;
        /// <summary>
        /// lastEngageEnd starts far in the past so the post-fight linger cannot apply before a
        /// first fight; targetSince is -1 while there is no target.
        /// </summary>
        private float lastEngageEnd = -100f;
        private float targetSince = -1f;

        // Idle
        private bool idleTurning;
        /// <summary>
        /// Counts down to the next periodic StopGround while idle.
        /// </summary>
        private float stopRefresh;

        // Walk
        private float walkGiveUpUntil;
        /// <summary>
        /// walkGiveUpUntil disables walking after a stuck walk; stuckTimer accumulates slow time in
        /// DoWalk.
        /// </summary>
        private float stuckTimer;

        // Airborne
        private bool takeoffDone;
        /// <summary>
        /// speedRatio is measured over commanded flight speed, kept within 0.6..3.5 once learned;
        /// throttle and vertical commands divide by it. pilot is rebuilt every flying frame.
        /// </summary>
        private float speedRatio = 2f;
        private DragonPilotInput pilot;
        /// <summary>
        /// Steer's thrust hysteresis flag; set back to true on every activity entry, maneuver phase
        /// change and show phase change.
        /// </summary>
        private bool thrustOk = true;

        // Altitude smoothing
        private float altSmooth;
        /// <summary>
        /// altSmooth (above) is the smoothed altitude target PlanAltitude tracks and altVel its
        /// SmoothDamp velocity; ResetAlt restarts both from the current height.
        /// </summary>
        private float altVel;

        // Obstacle look-ahead
        private float clearance;
        /// <summary>
        /// clearance caches mount.GroundClearance; clearanceTime of -10 forces a fresh read on the
        /// next use.
        /// </summary>
        private float clearanceTime = -10f;
        /// <summary>
        /// laNext limits look-ahead sampling to once every 0.2 s.
        /// </summary>
        private float laNext;
        private bool laValid;
        /// <summary>
        /// float.MinValue means no floor sample and no obstacle seen; a laSpeedCap of 999 means no
        /// cap.
        /// </summary>
        private float laFloorMax = float.MinValue;
        private float laSpeedCap = 999f;
        private float laObstacleTopY = float.MinValue;

        // Circle
        private float orbitDir = 1f;
        /// <summary>
        /// The centre is kept flat (y = 0) and trails the player in FlyOrbit; orbitDir is +1 when
        /// the dragon travels with increasing atan2(z, x) angle round it, -1 otherwise.
        /// </summary>
        private Vector3 circleCenter;
        private Vector3 circleCenterVel;

        // Land
        private LandPhase landPhase = LandPhase.Approach;
        /// <summary>
        /// landCenterIsPlayer decides whether the search rings go round the player or round the
        /// dragon's own projected position.
        /// </summary>
        private bool landCenterIsPlayer = true;
        private bool landNeedsReaim;
        /// <summary>
        /// landSearching with landSearchIdx is an incremental search pass; its centre, base
        /// direction and player position are frozen when the pass starts.
        /// </summary>
        private bool landSearching;
        private int landSearchIdx;
        private Vector3 landSearchCenter;
        private Vector3 landSearchBaseDir = Vector3.forward;
        private Vector3 landSearchPlayerPos;
        /// <summary>
        /// landNextSearch is the earliest time of the next pass after one ended; landExpand widens
        /// the outer ring after failed passes.
        /// </summary>
        private float landNextSearch;
        private float landExpand;
        private bool landSpotValid;
        private Vector3 landSpot;
        /// <summary>
        /// Where the player was when the committed spot was found, for LandSpotNeedsRefresh.
        /// </summary>
        private Vector3 landSpotPlayerPos;
        /// <summary>
        /// landSpotCheckAt spaces ValidateWhileApproaching to every 0.7 s; restTimer times the
        /// fallback touchdown; descendStart times a stalled descent.
        /// </summary>
        private float landSpotCheckAt;
        private float restTimer;
        private float descendStart;

        // Physics layers, resolved once.
        private static bool masksReady;
        /// <summary>
        /// Static and filled once by EnsureMasks, so every brain instance shares the same masks.
        /// </summary>
        private static int solidMask;    // Default | static_solid | Default_small | piece | terrain
        private static int blockMask;    // Default | static_solid | piece  (no terrain)
        private static int terrainLayer;
        /// <summary>
        /// Shared scratch buffers for the non-allocating physics queries; a query that fills a
        /// buffer may have dropped further hits.
        /// </summary>
        private static readonly Collider[] colBuf = new Collider[24];
        private static readonly RaycastHit[] rayBuf = new RaycastHit[16];

        // ---- States ------------------------------------------------------------

        private enum Activity { Off, Idle, Walk, TakeOff, Circle, Engage, Land, Hold, Show }

        /// <summary>
        /// Land has two phases: Approach flies to above the spot, Descend sinks onto it.
        /// </summary>
        private enum LandPhase { Approach, Descend }

        // ---- Maneuvers (combat) ------------------------------------------------

        public enum Maneuver { None, Strafe, Swoop }

        /// <summary>
        /// Maneuver time limits in seconds: the whole strafe, the swoop climb, the dive, the
        /// pull-up and the carry.
        /// </summary>
        private const float StrafeTimeout = 14f;
        private const float SwoopClimbTimeout = 4.5f;
        private const float SwoopDiveTimeout = 6f;
        private const float SwoopPullUpTime = 1.6f;
        private const float CarryTimeout = 9f;

        /// <summary>
        /// manPhase for a strafe is 0 back off and 1 run; for a swoop 0 climb, 1 dive, 2 pull up
        /// and 3 carry. manDir is the run or exit direction, fixed when a phase starts.
        /// </summary>
        private Maneuver maneuver = Maneuver.None;
        private int manPhase;
        private float manStart;
        private float manPhaseStart;
        private Vector3 manDir = Vector3.forward;
        /// <summary>
        /// strafeAnchor follows strafeTarget while it lives and stays put once it is gone;
        /// strafeAnchored keeps HasTarget true for the rest of the run.
        /// </summary>
        private Character strafeTarget;
        private Vector3 strafeAnchor;
        private bool strafeAnchored;
        /// <summary>
        /// strafeFire and strafeAim are read from outside through StrafeFire and StrafeAim.
        /// </summary>
        private bool strafeFire;
        private Vector3 strafeAim = Vector3.forward;

        // ---- Rider landing -----------------------------------------------------

        private const float RiderLandingKeyGrace = 0.4f;
        /// <summary>
        /// A rider landing ignores flight keys for its first 0.4 s, gives up after 90 s or after
        /// three search passes without a spot, and may sink at 11 m/s while over 20 m of clearance.
        /// </summary>
        private const float RiderLandingTimeout = 90f;
        private const int RiderLandingMaxFailedPasses = 3;
        private const float RiderLandingFastDescent = 11f;

        /// <summary>
        /// riderLanding means the brain flies a ridden body through UpdateRiderLanding;
        /// landFailedPasses counts consecutive search passes that found nothing.
        /// </summary>
        private bool riderLanding;
        private float riderLandingStart;
        private int landFailedPasses;

        // ---- Look-ahead sample accumulation ------------------------------------

        private float sampFloorMax;
        /// <summary>
        /// Accumulators between BeginSamples and FinishSamples; sampAny records whether any sample
        /// hit terrain.
        /// </summary>
        private float sampCap;
        private bool sampAny;

        // ---- Auto resummon -------------------------------------------------------

        private static bool wantDragon;
        /// <summary>
        /// Static so the watcher survives the dragon being destroyed and rebuilt. wantDragon arms
        /// it; lostAt and readySince are -1 while not timing.
        /// </summary>
        private static float lostAt = -1f;
        private static float readySince = -1f;
        /// <summary>
        /// nextCheck, nextAttempt, windowStart and attemptsInWindow carry the rate limits of
        /// AutoResummonTickInner.
        /// </summary>
        private static float nextCheck;
        private static float nextAttempt;
        private static float windowStart;
        private static int attemptsInWindow;
        /// <summary>
        /// True only during the spawner call made by the watcher, so TryGetAutoSummonPoint and
        /// CancelPendingResummon can tell the automatic return from a key press.
        /// </summary>
        private static bool autoSummonInProgress;
        /// <summary>
        /// After an exception the tick pauses until this time, 10 s later.
        /// </summary>
        private static float tickFaultUntil;
        private const float ResummonDelay = 3f;
        private const int MaxResummonsPerMinute = 3;
        private const float ResummonClearRadius = 9f;
        private const float ResummonTellAfter = 12f;
        private const string WaitIndoors = "the player is under a roof";
        private const string WaitNoGround = "no open ground around the player (buildings or water in every direction)";
        /// <summary>
        /// Bearings in degrees from the player's facing, tried in order: ahead, then widening to
        /// either side, then behind.
        /// </summary>
        private static readonly float[] ResummonBearings = new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        private static Vector3 autoSummonPoint;
        private static bool autoSummonPointSet;
        /// <summary>
        /// resummonWait holds the current wait reason so it is logged once per change;
        /// resummonWaitTold limits the on-screen note to once per loss.
        /// </summary>
        private static string resummonWait;
        private static bool resummonWaitTold;
        /// <summary>
        /// Piece layer mask resolved on first use; 0 means not yet resolved.
        /// </summary>
        private static int buildMask;

        // ---- The show ------------------------------------------------------------

        private enum ShowPhase
        {
            Open,      // takeoff, the plume lifts into the sky
            Circle,    // holding above a spot, wind-up
            FlyOut,    // flying out to the start of the next line
            TurnIn,    // turning onto the line
            Run,       // the line of fire
            HoverGo,   // flying out to the hover point
            HoverBurn, // hovering and firing down
            Ring,      // ring of fire
            Return     // burn run over: back to the player
        }

        /// <summary>
        /// showRidden routes frames to UpdateRiddenShow; showClockRunning stays false until
        /// ShowOnAirborne sets the real end time.
        /// </summary>
        private bool showActive;
        private bool showRidden;
        private float showStart;
        private float showEnd;
        private bool showClockRunning;
        /// <summary>
        /// When a show that started on the ground asks the mount to take off (ridden) or is allowed
        /// to (unridden, through the hold-still).
        /// </summary>
        private float showTakeoffAt;
        private ShowPhase showPhase = ShowPhase.Open;
        private float showPhaseStart;
        private Vector3 showAnchor;        // the player's spot or the ground below the ridden dragon
        private Vector3 showFront = Vector3.forward;
        /// <summary>
        /// showWantHover and showWantRing are rolled at the start; the Done flags keep each from
        /// playing twice.
        /// </summary>
        private bool showWantHover;
        private bool showWantRing;
        private bool showHoverDone;
        private bool showRingDone;

        // The line of fire
        private int showPasses;
        /// <summary>
        /// showCenter is the ground point at the middle of the line and showDir its flat direction;
        /// along-line positions are measured from showCenter along showDir and are negative before
        /// it.
        /// </summary>
        private Vector3 showCenter;
        private Vector3 showDir = Vector3.forward;
        /// <summary>
        /// showFireSeconds totals breath time for the end log; showFiring and showAiming remember
        /// what ShowFire last turned on, so each off call is sent once.
        /// </summary>
        private float showFireSeconds;
        private bool showFiring;
        private bool showAiming;
        /// <summary>
        /// showRollPending asks for a barrel roll on the next fly-out; showDive marks the first,
        /// higher pass.
        /// </summary>
        private bool showRollPending;
        private bool showDive;
        /// <summary>
        /// Distances before and past showCenter where a pass starts and ends; these starting values
        /// are replaced by PickShowLine and ShowTurnIn.
        /// </summary>
        private float showRunIn = 60f;
        /// <summary>
        /// The previous pass direction, so PickShowLine can prefer a new angle.
        /// </summary>
        private Vector3 showLastDir;
        private bool showHasLastDir;
        private float showOvershoot = 13f;
        /// <summary>
        /// showLineFrom and showLineTo are the extreme along-line aim positions fired at during a
        /// pass; their difference is logged as ground burned.
        /// </summary>
        private float showLineBurned;
        private float showLineFrom;
        private float showLineTo;

        // The prey: a hostile, living enemy of the player
        private Character showPrey;
        /// <summary>
        /// showLastPrey is left out of the next pick when there is more than one enemy; showEnemies
        /// is a reused scratch list.
        /// </summary>
        private Character showLastPrey;
        private bool showPreyPass;
        private readonly List<Character> showEnemies = new List<Character>();

        // Orbits
        private float showSwept;
        /// <summary>
        /// showSwept (above) counts orbit degrees flown in the orbit direction; showTheta is the
        /// last measured angle, valid while showHasTheta.
        /// </summary>
        private float showTheta;
        private bool showHasTheta;
        /// <summary>
        /// Flat direction from the anchor toward the hover point.
        /// </summary>
        private Vector3 showBearing = Vector3.forward;

        // The hover burn
        private float showHoverFire;

        // The ring of fire
        private Vector3 showRingCenter;

        // The sky fire
        private float showSkyStart;
        /// <summary>
        /// showSkyStart is when the plume begins, ShowSkyFireDelay after the show starts;
        /// showSkyDone ends it for good.
        /// </summary>
        private bool showSkyDone;

        // The burn run (a ground spot the player pointed at)
        private bool showBurn;
        /// <summary>
        /// Whether the burn run's first airborne frame has already restarted the phase timer.
        /// </summary>
        private bool showBurnAirborne;
        private Vector3 showBurnSpot;

        /// <summary>
        /// Take-off delay in seconds when there is no sky fire.
        /// </summary>
        private const float ShowOpeningRoar = 2.8f;
        /// <summary>
        /// Until this time ThinkGround idles and DoIdle does not turn; it starts in the past.
        /// </summary>
        private float holdStillUntil = -100f;

        /// <summary>
        /// Flight keys pressed within this long after a ridden show starts do not end it.
        /// </summary>
        private const float ShowKeyGrace = 0.4f;

        // ======================================================================
        //  Public surface
        // ======================================================================

        public static bool Enabled
        {
            // Reads the companion switch from the plugin config; an unbound entry counts as off.
            get { return DragonLordPlugin.CompanionEnabled != null && DragonLordPlugin.CompanionEnabled.Value; }
        }

        public DragonOrder Order { get { return order; } }

        /// <summary>
        /// Any show ends first, even when the order is unchanged; a real change drops a pending
        /// come-here and makes the next frame think at once.
        /// </summary>
        public void SetOrder(DragonOrder newOrder)
        {
            if (showActive)
            {
                EndShow("a new order: " + newOrder);
            }
            if (newOrder == order)
            {
                return;
            }
            DragonOrder previous = order;
            order = newOrder;
            comeHere = false;
            forceThink = true;
            Debug.Log(Tag + string.Format("order {0} -> {1} (activity {2})", previous, newOrder, activity));
        }

        /// <summary>
        /// Forces a follow order and sets comeHere, so the ground logic walks or flies to within
        /// FollowStopDistance; landNeedsReaim makes a landing in progress restart its search round
        /// the player. OnLanded or arriving on foot clears comeHere.
        /// </summary>
        public void LandNearPlayer()
        {
            if (showActive)
            {
                EndShow("called to the player");
            }
            DragonOrder previous = order;
            order = DragonOrder.Follow;
            comeHere = true;
            forceThink = true;
            landNeedsReaim = true;
            Debug.Log(Tag + string.Format("come here: order {0} -> Follow (activity {1})", previous, activity));
        }

        /// <summary>
        /// Assigning the same target does nothing; a new one clears the cached label and makes the
        /// next frame think, so a grounded dragon takes off once EngageDebounce has passed.
        /// </summary>
        public Character EngageTarget
        {
            get { return engageTarget; }
            set
            {
                if (engageTarget == value)
                {
                    return;
                }
                engageTarget = value;
                engageLabel = null;
                forceThink = true;
            }
        }

        /// <summary>True while the brain holds the body in a firing position: airborne,
        /// engaged, within breath range and aimed at the engage target.</summary>
        public bool InFiringPosition { get { return inFiring; } }

        /// <summary>
        /// Readable state for the HUD; the engage label is built on first read and kept until the
        /// target changes.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (activity)
                {
                    case Activity.Off: return offStatus;
                    case Activity.Idle: return playerOk ? (order == DragonOrder.Stay ? "Staying" : "Following") : "Waiting";
                    case Activity.Walk: return "Following";
                    case Activity.TakeOff: return "Taking off";
                    case Activity.Circle: return "Circling";
                    case Activity.Engage:
                        if (maneuver == Maneuver.Strafe)
                        {
                            return "Strafing run";
                        }
                        if (maneuver == Maneuver.Swoop)
                        {
                            // Swoop phase 0 reads as climbing, 1 and 2 as diving, 3 and up as
                            // carrying.
                            return manPhase >= 3 ? "Carrying its prey" : (manPhase == 0 ? "Climbing to dive" : "Diving");
                        }
                        if (engageLabel == null)
                        {
                            engageLabel = "Engaging " + TargetName(engageTarget);
                        }
                        return engageLabel;
                    case Activity.Land:
                        if (!landSpotValid)
                        {
                            return landCenterIsPlayer ? "Circling" : "Hovering";
                        }
                        // While still approaching and more than 45 m from the player it reads as
                        // flying to you.
                        return landPhase == LandPhase.Approach && dFlat > 45f ? "Flying to you" : "Landing";
                    case Activity.Hold: return "Waiting";
                    case Activity.Show: return ShowStatus();
                    default: return order.ToString();
                }
            }
        }

        /// <summary>
        /// Must run before Update does anything: caches transform, character and body, resolves the
        /// physics masks and starts Off with a follow order; the first frame with an active brain
        /// then switches to Idle or Hold.
        /// </summary>
        public void Init(DragonLordMount owner)
        {
            mount = owner;
            tf = transform;
            character = owner != null ? owner.DragonCharacter : null;
            body = owner != null ? owner.Body : null;
            EnsureMasks();
            activity = Activity.Off;
            offStatus = "Arriving";
            order = DragonOrder.Follow;
            comeHere = false;
            thinkTimer = 0f;
            Debug.Log(Tag + string.Format("ready: order {0}, keep-alive radius {1:F0} m, auto-resummon {2}",
                order, KeepRadius(), AutoResummonOn() ? "on" : "off"));
        }

        /// <summary>
        /// Ends any show, drops a rider landing and puts the brain Off with the Ridden status;
        /// exceptions go to OnFault.
        /// </summary>
        public void OnRiderMounted()
        {
            try
            {
                if (showActive)
                {
                    EndShow("the player took the saddle");
                }
                riderLanding = false;
                GoOff("rider took the saddle", "Ridden");
            }
            catch (Exception ex)
            {
                OnFault("OnRiderMounted", ex);
            }
        }

        /// <summary>
        /// Resets the landing search and firing flag and holds off take-offs for 4 s. In the air
        /// the brain holds and thinks on the next frame; on the ground it idles and first thinks
        /// after 1 s.
        /// </summary>
        public void OnRiderDismounted(bool airborne)
        {
            try
            {
                float t = Time.time;
                riderLanding = false;
                showRidden = false;
                landSpotValid = false;
                landSearching = false;
                inFiring = false;
                takeoffCooldownUntil = Mathf.Max(takeoffCooldownUntil, t + TakeOffCooldown);
                SetActivity(airborne ? Activity.Hold : Activity.Idle,
                            "rider dismounted (" + (airborne ? "in the air" : "on the ground") + ")");
                thinkTimer = airborne ? 0f : 1f;
                forceThink = airborne;
            }
            catch (Exception ex)
            {
                OnFault("OnRiderDismounted", ex);
            }
        }

        /// <summary>
        /// Clears come-here and the landing search, holds off take-offs for 4 s and lets the body
        /// settle 0.8 s before the next decision.
        /// </summary>
        public void OnLanded()
        {
            try
            {
                float t = Time.time;
                takeoffCooldownUntil = Mathf.Max(takeoffCooldownUntil, t + TakeOffCooldown);
                bool hadCome = comeHere;
                comeHere = false;           // come here has been done
                landSpotValid = false;
                landSearching = false;
                restTimer = 0f;
                inFiring = false;
                // A brain that is Off stays Off; SyncWithMount decides when it comes back.
                if (activity != Activity.Off)
                {
                    SetActivity(Activity.Idle, hadCome ? "touched down (come here done)" : "touched down");
                }
                thinkTimer = 0.8f;
            }
            catch (Exception ex)
            {
                OnFault("OnLanded", ex);
            }
        }

        // ======================================================================
        //  Update: sample, think (rate limited), act every frame
        // ======================================================================

        private void Update()
        {
            if (mount == null || tf == null)
            {
                return;
            }
            // After an exception the brain stays away for a few seconds instead
            // of logging one every frame.
            if (Time.time < faultUntil)
            {
                return;
            }
            try
            {
                UpdateInner();
            }
            catch (Exception ex)
            {
                OnFault("Update", ex);
            }
        }

        /// <summary>
        /// Logs an exception, pauses the brain for 5 s and lets go of everything
        /// the brain may have left set.
        /// </summary>
        private void OnFault(string where, Exception ex)
        {
            // faultUntil makes Update return early for 5 s; the clean-up below runs in its own try
            // so a second failure is only logged.
            faultUntil = Time.time + 5f;
            Debug.LogError(Tag + "EXCEPTION in " + where + " (activity " + activity
                           + "); the brain pauses for 5 s: " + ex);
            try
            {
                riderLanding = false;
                // Reins taken only for piloting, as during a rider landing, go back to the rider.
                if (mount != null && mount.ReinsPilotOnly)
                {
                    mount.SetReins(false, false);
                }
                // Whatever show an exception left holding the breath or an aim
                ShowFaultReset();
                // A fresh DragonPilotInput clears every flight command; on the ground StopGround
                // ends any drive.
                if (mount != null && mount.currentState == DragonLordMount.MountState.FreeFlight)
                {
                    mount.SetPilot(new DragonPilotInput());
                }
                else if (mount != null && mount.currentState == DragonLordMount.MountState.Grounded)
                {
                    mount.StopGround();
                }
                idleTurning = false;
                landSpotValid = false;
                landSearching = false;
                inFiring = false;
                maneuver = Maneuver.None;
                strafeFire = false;
                strafeAnchored = false;
                if (mount != null && mount.melee != null && mount.melee.IsCarrying)
                {
                    mount.melee.Release("the brain faulted");
                }
                // Set directly, skipping SetActivity's exit and entry actions; once the pause ends
                // SyncWithMount brings the brain back as Idle or Hold.
                activity = Activity.Off;
                offStatus = "Standby";
            }
            catch (Exception inner)
            {
                Debug.LogError(Tag + "  and while recovering: " + inner.Message);
            }
        }

        /// <summary>
        /// Each frame: rider cases first, then the dive bomb and BrainActive switches, then
        /// kinematics, state sync, the rate-limited Think, movement for the mount's state and last
        /// the firing state. Early returns that leave the body to something else clear hasLastPos
        /// so the next velocity sample ignores that stretch.
        /// </summary>
        private void UpdateInner()
        {
            if (mount.HasRider)
            {
                // A ridden show and a rider landing drive the body themselves and skip Think
                // entirely.
                if (showActive && showRidden)
                {
                    UpdateRiddenShow();
                    return;
                }
                // Any other show on this body ends with its rider
                if (showActive)
                {
                    EndShow("the player is in the saddle");
                }
                if (riderLanding)
                {
                    UpdateRiderLanding();
                    return;
                }
                hasLastPos = false;
                if (activity != Activity.Off)
                {
                    GoOff("rider aboard", "Ridden");
                }
                else
                {
                    offStatus = "Ridden";
                }
                return;
            }
            // No rider: leftover rider-landing and ridden-show flags are dropped.
            riderLanding = false;
            showRidden = false;

            // The dive bomb owns the body while it falls
            if (mount.DiveBombActive)
            {
                hasLastPos = false;
                if (activity != Activity.Off)
                {
                    GoOff("a dive bomb", "Dive bomb");
                }
                else
                {
                    offStatus = "Dive bomb";
                }
                return;
            }

            if (!mount.BrainActive)
            {
                hasLastPos = false;
                if (activity != Activity.Off)
                {
                    // Called here only so an active brain goes Off with the right status.
                    SyncWithMount(Time.time);
                }
                return;
            }

            float dt = Time.deltaTime;
            // A paused game gives near-zero dt; frames longer than 0.1 s count as 0.1 s so rates
            // and timers do not jump.
            if (dt < 0.0001f)
            {
                return;
            }
            if (dt > 0.1f)
            {
                dt = 0.1f;
            }
            float now = Time.time;

            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                // playerPos is refreshed every frame for steering, while the distances are only
                // recomputed in Think.
                playerPos = lp.transform.position;
            }

            UpdateKinematics(dt);
            // False when the mount is not under brain control or the grounded body is kinematic;
            // nothing else runs this frame.
            if (!SyncWithMount(now))
            {
                return;
            }

            thinkTimer -= dt;
            // Think runs every ThinkInterval (0.25 s), or at once after forceThink.
            if (thinkTimer <= 0f || forceThink)
            {
                forceThink = false;
                thinkTimer = ThinkInterval;
                Think(now);
            }

            // Cached once per frame for all steering below.
            fwdFlat = FwdFlat();

            if (mount.currentState == DragonLordMount.MountState.FreeFlight)
            {
                UpdateAirborne(dt, now);
            }
            else
            {
                UpdateGrounded(dt, now);
                ShowOnGround(dt, now);    // the intro sky fire plays standing where it was called
            }
            // Evaluated after movement so the firing flag reflects this frame's activity.
            UpdateFiringState();
        }

        /// <summary>
        /// Measures the velocity from the body's movement (smoothed, with
        /// implausible jumps ignored) and, in flight, the ratio between the
        /// actual and the commanded flight speed.
        /// </summary>
        private void UpdateKinematics(float dt)
        {
            // Velocity smoothing uses a 0.25 s time constant: at 60 frames per second each frame
            // moves about 6.5 percent of the way to the raw value.
            Vector3 pos = tf.position;
            if (hasLastPos)
            {
                Vector3 raw = (pos - lastPos) / dt;
                // More than 120 m/s from movement is a correction, not a speed
                if (raw.sqrMagnitude < 14400f)
                {
                    velMeasured = Vector3.Lerp(velMeasured, raw, 1f - Mathf.Exp(-dt / 0.25f));
                    // speedRatio is only learned while the flight model drives the body: free
                    // flight, a rider landing or a ridden show.
                    if ((mount.currentState == DragonLordMount.MountState.FreeFlight || riderLanding) ||
                        (showActive && showRidden))
                    {
                        // proj is the raw velocity along the commanded flight velocity divided by
                        // its length: 30 m/s measured along a 20 m/s command gives 1.5. Commands
                        // under 4 m/s and projections outside 0.3..4 are ignored, and the ratio
                        // follows with a 1.5 s time constant.
                        Vector3 assumed = mount.FlightVelocity;
                        float aMag2 = assumed.sqrMagnitude;
                        if (aMag2 > 16f)
                        {
                            float proj = Vector3.Dot(raw, assumed) / aMag2;
                            if (proj > 0.3f && proj < 4f)
                            {
                                speedRatio = Mathf.Clamp(Mathf.Lerp(speedRatio, proj, 1f - Mathf.Exp(-dt / 1.5f)), 0.6f, 3.5f);
                            }
                        }
                    }
                }
            }
            lastPos = pos;
            hasLastPos = true;

            // speedFlat ignores vertical speed.
            Vector3 vel = velMeasured;
            vel.y = 0f;
            speedFlat = vel.magnitude;
        }

        /// <summary>Tracks external changes of the host state (dive bomb, summon, rider).</summary>
        private bool SyncWithMount(float now)
        {
            // Only Grounded and FreeFlight count as brain-controlled; any other state, or
            // BrainActive false, puts the brain Off with a status from the rider and summon flags
            // and returns false.
            DragonLordMount.MountState state = mount.currentState;
            bool controlled = state == DragonLordMount.MountState.Grounded || state == DragonLordMount.MountState.FreeFlight;
            if (!mount.BrainActive || !controlled)
            {
                if (activity != Activity.Off)
                {
                    string status = mount.HasRider ? "Ridden" : (mount.summonFinished ? "Standby" : "Arriving");
                    GoOff("brain inactive (state " + state + ", feature " + (Enabled ? "on" : "off") + ")", status);
                }
                else
                {
                    offStatus = mount.HasRider ? "Ridden" : (mount.summonFinished ? "Standby" : "Arriving");
                }
                return false;
            }
            // A kinematic grounded body cannot be driven: it returns false and goes Off as Frozen;
            // when already Off the status is left as it was.
            if (state == DragonLordMount.MountState.Grounded && body != null && body.isKinematic)
            {
                if (activity != Activity.Off)
                {
                    GoOff("body is kinematic (frozen from the tuning window)", "Frozen");
                }
                return false;
            }
            // Coming online, or finding the mount's state at odds with the activity's ground or
            // air kind, resets the activity to Idle on the ground or Hold in the air and thinks on
            // the next frame.
            if (activity == Activity.Off)
            {
                SetActivity(state == DragonLordMount.MountState.FreeFlight ? Activity.Hold : Activity.Idle, "brain online");
                forceThink = true;
            }
            else if (state == DragonLordMount.MountState.Grounded && IsAirActivity(activity))
            {
                SetActivity(Activity.Idle, "state is Grounded");
                forceThink = true;
            }
            else if (state == DragonLordMount.MountState.FreeFlight && !IsAirActivity(activity))
            {
                SetActivity(Activity.Hold, "state is FreeFlight");
                forceThink = true;
            }
            return true;
        }

        /// <summary>
        /// Activities that need FreeFlight; Idle and Walk are the ground ones and Off belongs to
        /// neither.
        /// </summary>
        private static bool IsAirActivity(Activity a)
        {
            return a == Activity.TakeOff || a == Activity.Circle || a == Activity.Engage || a == Activity.Land || a == Activity.Hold || a == Activity.Show;
        }

        // ======================================================================
        //  Decisions
        // ======================================================================

        private void Think(float now)
        {
            // The keep-alive radius is re-read at every decision, since it follows the synced
            // simulation distance.
            bool airborne = mount.currentState == DragonLordMount.MountState.FreeFlight;
            RefreshPlayer();
            keepRadius = KeepRadius();

            // Without a usable player the keep-up flags clear, any show ends and the dragon idles
            // or holds by force, ignoring minimum dwell.
            if (!playerOk)
            {
                tooFar = false;
                sprintFar = false;
                if (showActive)
                {
                    EndShow(pauseReason);
                }
                Request(airborne ? Activity.Hold : Activity.Idle, pauseReason, true);
                return;
            }

            UpdateKeepUp(airborne, now);
            // Re-read after UpdateKeepUp, because an emergency reposition may have just launched a
            // grounded dragon.
            airborne = mount.currentState == DragonLordMount.MountState.FreeFlight;

            // targetSince marks when the current unbroken run of thinks with a target began, for
            // EngageDebounce.
            bool hasTarget = HasTarget();
            if (!hasTarget)
            {
                targetSince = -1f;
            }
            else if (targetSince < 0f)
            {
                targetSince = now;
            }

            if (airborne)
            {
                ThinkAir(now, hasTarget);
            }
            else
            {
                ThinkGround(now, hasTarget);
            }
        }

        private void RefreshPlayer()
        {
            // Checks in order: present, alive, not teleporting, not in an interior. The first
            // failure leaves playerOk false with a pause reason, and dFlat, dVert and dEff keep
            // their last values.
            Player p = Player.m_localPlayer;
            playerOk = false;
            if (p == null)
            {
                pauseReason = "waiting: no local player (respawning)";
                return;
            }
            if (p.IsDead())
            {
                pauseReason = "waiting: player is dead";
                return;
            }
            if (p.IsTeleporting())
            {
                pauseReason = "waiting: player is teleporting";
                return;
            }
            playerPos = p.transform.position;
            if (Character.InInterior(playerPos))
            {
                pauseReason = "waiting: player is inside a dungeon";
                return;
            }
            playerOk = true;
            // dVert is positive when the dragon is above the player.
            Vector3 rel = tf.position - playerPos;
            dVert = rel.y;
            rel.y = 0f;
            dFlat = rel.magnitude;
            // Uses 2.5 as the vertical weight. With dFlat 10 m and dVert -20 m, dEff is max(10,
            // 20 * 2.5) = 50 m, so the dragon takes off (FlyDistance 65 m) only once that passes
            // 65.
            dEff = Mathf.Max(dFlat, Mathf.Abs(dVert) * 2.5f);
        }

        /// <summary>
        /// Keeps the dragon inside the keep-alive radius: a rejoin limit with
        /// hysteresis, a sprint band, and an emergency reposition just before
        /// the radius is reached.
        /// </summary>
        private void UpdateKeepUp(bool airborne, float now)
        {
            // Rejoin hysteresis: with a 120 m radius tooFar sets beyond 86.4 m and clears below
            // 60.5 m.
            float radius = keepRadius;
            float rejoin = radius * KeepUpFraction;
            if (!tooFar)
            {
                if (dFlat > rejoin)
                {
                    tooFar = true;
                    Debug.Log(Tag + string.Format("keep-up: {0:F0} m from the player, rejoin limit {1:F0} m (keep-alive radius {2:F0} m)", dFlat, rejoin, radius));
                }
            }
            else if (dFlat < rejoin * 0.7f)
            {
                tooFar = false;
                Debug.Log(Tag + string.Format("keep-up: back within {0:F0} m of the player", dFlat));
            }
            // Sprint band: with 120 m, min(55, 54) = 54 m sets sprintFar and it clears below 43.2
            // m.
            float sprintAt = Mathf.Min(SprintDistance, radius * 0.45f);
            if (!sprintFar)
            {
                if (dFlat > sprintAt)
                {
                    sprintFar = true;
                }
            }
            else if (dFlat < sprintAt * 0.8f)
            {
                sprintFar = false;
            }
            // Beyond 93 percent (111.6 m at 120 m) the emergency reposition runs on each Think
            // while the dragon stays out there.
            if (dFlat > radius * EmergencyFraction)
            {
                EmergencyReposition(airborne, now);
            }
        }

        // ======================================================================
        //  Ground behaviour
        // ======================================================================

        private void ThinkGround(float now, bool hasTarget)
        {
            // Priorities in order: hold still, the show, keep-up, a target, the sky order, the
            // stay order, then following. Forced requests ignore minimum dwell.
            if (now < holdStillUntil)
            {
                Request(Activity.Idle, "holding still", true);
                return;
            }
            // A show not yet airborne by showEnd is dropped; until then every think retries the
            // take-off.
            if (showActive)
            {
                if (now > showEnd)
                {
                    EndShow("it did not get into the air");
                }
                else
                {
                    TryTakeOff("the show", true);
                    return;
                }
            }
            if (tooFar)
            {
                // Keep-up and targets bypass the post-landing cooldown; TryTakeOff still refuses
                // while takeoffBlockedUntil holds.
                TryTakeOff("player is beyond the rejoin distance", true);
            }
            else if (hasTarget && now - targetSince >= EngageDebounce)
            {
                // The target must have been present for at least EngageDebounce (0.4 s).
                TryTakeOff("engage target", true);
            }
            else if (order == DragonOrder.Sky)
            {
                TryTakeOff("sky order", true);
            }
            else if (order == DragonOrder.Stay)
            {
                Request(Activity.Idle, "stay order", false);
            }
            else
            {
                if (comeHere && dEff > ComeHereFlyDistance)
                {
                    // Landing next to someone 25 m away is a long walk: fly
                    if (TryTakeOff("come here", true))
                    {
                        return;
                    }
                }
                // The plain distance take-off respects the post-landing cooldown; when refused the
                // dragon falls back to walking below.
                if (dEff > FlyDistance && TryTakeOff("player is far (fly distance)", false))
                {
                    return;
                }
                // Come-here is fulfilled on foot once within the stop distance.
                if (comeHere && dEff <= FollowStopDistance)
                {
                    comeHere = false;
                }
                // After a stuck walk the dragon only idles until walkGiveUpUntil, unless one of
                // the take-off rules above launched it.
                if (now < walkGiveUpUntil)
                {
                    Request(Activity.Idle, "walking is disabled after being blocked", false);
                    return;
                }
                // Arrival hysteresis: never start to creep, stop well before contact
                float startDist = FollowStartDistance;
                // With the defaults stopDist is min(12, 25) = 12 m.
                float stopDist = Mathf.Min(FollowStopDistance, startDist - 5f);
                // While walking it stops on arrival or when WaterAhead sees deep water on the line
                // and otherwise keeps walking; from rest a walk starts beyond startDist, or beyond
                // stopDist for come-here, and anything closer idles.
                if (activity == Activity.Walk)
                {
                    if (dEff <= stopDist)
                    {
                        Request(Activity.Idle, "arrived", false);
                    }
                    else if (WaterAhead(FlatDir(playerPos - tf.position)))
                    {
                        Request(Activity.Idle, "deep water between the dragon and the player", false);
                    }
                }
                else if (dEff > startDist || (comeHere && dEff > stopDist))
                {
                    if (WaterAhead(FlatDir(playerPos - tf.position)))
                    {
                        Request(Activity.Idle, "deep water between the dragon and the player", false);
                    }
                    else
                    {
                        Request(Activity.Walk, comeHere && dEff <= startDist ? "come here" : "player is away", false);
                    }
                }
                else
                {
                    Request(Activity.Idle, "close enough", false);
                }
            }
        }

        // ======================================================================
        //  Air behaviour
        // ======================================================================

        private void ThinkAir(float now, bool hasTarget)
        {
            // The take-off must play out before anything else decides
            if (activity == Activity.TakeOff && !takeoffDone)
            {
                return;
            }

            // A stay order is dropped once the player is beyond the rejoin limit, with an
            // on-screen note, and the rest of this decision runs under follow.
            if (tooFar && order == DragonOrder.Stay)
            {
                order = DragonOrder.Follow;
                Debug.Log(Tag + string.Format("stay order dropped: the player is {0:F0} m away, beyond the rejoin limit", dFlat));
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "DragonLord follows you (too far to stay)");
                }
            }

            if (showActive)
            {
                // A burn run may keep going beyond the rejoin limit; a normal show ends there.
                if (tooFar && !showBurn)
                {
                    EndShow("the player moved too far away");
                }
                else
                {
                    Request(Activity.Show, "the show", true);
                    return;
                }
            }

            // Targets are not chased while tooFar; the keep-up rules come first.
            if (hasTarget && !tooFar)
            {
                Request(Activity.Engage, "engage target", true);
                return;
            }
            if (order == DragonOrder.Sky)
            {
                Request(Activity.Circle, "sky order", true);
                return;
            }
            // After a fight a follow order keeps circling for PostEngageLinger (6 s) before
            // landing; the switch from Engage is not forced, so Engage's 1 s dwell still applies.
            bool alert = order == DragonOrder.Follow &&
                         (activity == Activity.Engage || (activity == Activity.Circle && now - lastEngageEnd < PostEngageLinger));
            if (alert)
            {
                Request(Activity.Circle, "alert after the fight", false);
                return;
            }
            if (activity == Activity.Land)
            {
                return;                                       // let the landing finish
            }
            // InitLand reads the order on entry: stay lands below the dragon itself, follow lands
            // near the player.
            Request(Activity.Land, order == DragonOrder.Stay ? "stay order: landing below" : "follow order: landing near the player", false);
        }

        // ======================================================================
        //  Transitions
        // ======================================================================

        private void Request(Activity next, string reason, bool force)
        {
            // Unforced requests wait until the current activity has lasted its minimum dwell, so
            // decisions 0.25 s apart cannot flip the activity back and forth faster than that.
            if (next == activity)
            {
                return;
            }
            if (!force && Time.time - activityStart < MinDwell(activity))
            {
                return;
            }
            SetActivity(next, reason);
        }

        /// <summary>
        /// Minimum seconds in an activity before an unforced Request may leave it; TakeOff, Show
        /// and Off have none.
        /// </summary>
        private static float MinDwell(Activity a)
        {
            switch (a)
            {
                case Activity.Idle: return 0.5f;
                case Activity.Walk: return 0.8f;
                case Activity.Circle: return 2f;
                case Activity.Engage: return 1f;
                case Activity.Land: return 1f;
                case Activity.Hold: return 0.5f;
                default: return 0f;
            }
        }

        /// <summary>
        /// A strafe run keeps counting as a target after engageTarget is cleared or dies, until the
        /// maneuver ends.
        /// </summary>
        private bool HasTarget()
        {
            if (maneuver == Maneuver.Strafe && strafeAnchored)
            {
                return true;
            }
            Character c = engageTarget;
            if (c == null)
            {
                return false;
            }
            return !c.IsDead();
        }

        /// <summary>
        /// Exit actions of the old activity run before the switch; entry actions of the new one run
        /// after activityStart is set.
        /// </summary>
        private void SetActivity(Activity next, string reason)
        {
            if (next == activity)
            {
                return;
            }
            Activity previous = activity;
            ExitActions(previous);
            activity = next;
            activityStart = Time.time;
            EntryActions(next);
            LogTransition(previous, next, reason);
        }

        /// <summary>
        /// Leaving Engage records the end time for the post-fight linger and ends any maneuver;
        /// leaving Show stops breath and aim; leaving Walk, or Idle while turning in place, stops
        /// the ground drive.
        /// </summary>
        private void ExitActions(Activity previous)
        {
            if (previous == Activity.Engage)
            {
                lastEngageEnd = Time.time;
                inFiring = false;
                EndManeuver("the fight is over");
            }
            if (previous == Activity.Show)
            {
                ShowStopOutputs();
            }
            // && binds tighter than ||, so this is Walk, or Idle with idleTurning set.
            if (previous == Activity.Walk || previous == Activity.Idle && idleTurning)
            {
                if (mount.currentState == DragonLordMount.MountState.Grounded)
                {
                    mount.StopGround();
                }
                idleTurning = false;
            }
        }

        /// <summary>
        /// Every entry forgets the look-ahead results and re-arms thrust; air activities also
        /// restart altitude smoothing from the current height, and Circle and Land pick a fresh
        /// orbit direction round the player.
        /// </summary>
        private void EntryActions(Activity next)
        {
            laNext = 0f;
            laValid = false;
            laObstacleTopY = float.MinValue;
            thrustOk = true;

            switch (next)
            {
                case Activity.Idle:
                    stopRefresh = 0f;
                    break;
                case Activity.Walk:
                    stuckTimer = 0f;
                    break;
                case Activity.Circle:
                    ResetAlt();
                    InitCircle();
                    break;
                case Activity.Engage:
                    ResetAlt();
                    break;
                case Activity.Land:
                    ResetAlt();
                    InitCircle();
                    InitLand();
                    break;
                case Activity.Hold:
                    ResetAlt();
                    break;
                case Activity.Show:
                    ResetAlt();
                    // Restarts the open phase timer only when the show is still in its opening.
                    if (showPhase == ShowPhase.Open)
                    {
                        showPhaseStart = Time.time;
                    }
                    break;
            }
        }

        /// <summary>
        /// Goes Off without entry actions: ends any show first, and when already Off only updates
        /// the status.
        /// </summary>
        private void GoOff(string reason, string status)
        {
            if (showActive)
            {
                EndShow("the brain stands down (" + reason + ")");
            }
            if (activity == Activity.Off)
            {
                offStatus = status;
                return;
            }
            Activity previous = activity;
            // Never stop the body out from under a rider's own control.
            if (mount.currentState == DragonLordMount.MountState.Grounded && !mount.HasRider)
            {
                mount.StopGround();
            }
            if (previous == Activity.Engage)
            {
                lastEngageEnd = Time.time;
                EndManeuver("the brain stands down");
            }
            activity = Activity.Off;
            activityStart = Time.time;
            offStatus = status;
            idleTurning = false;
            inFiring = false;
            landSpotValid = false;
            landSearching = false;
            LogTransition(previous, Activity.Off, reason);
        }

        private void LogTransition(Activity previous, Activity next, string reason)
        {
            Debug.Log(Tag + string.Format("{0} -> {1}: {2} | order={3} dist={4:F0}m dy={5:F0} y={6:F0} speed={7:F1} ratio={8:F2}",
                previous, next, reason, order, dFlat, dVert, tf != null ? tf.position.y : 0f, speedFlat, speedRatio));
        }

        /// <summary>
        /// Restarts altitude smoothing from the present height so PlanAltitude does not carry a
        /// target over from an earlier activity.
        /// </summary>
        private void ResetAlt()
        {
            altSmooth = tf.position.y;
            altVel = 0f;
        }

        // ======================================================================
        //  Movement
        // ======================================================================

        private void UpdateGrounded(float dt, float now)
        {
            // Only Idle and Walk move the body on the ground; other activities do nothing here.
            switch (activity)
            {
                case Activity.Idle:
                    DoIdle(dt, now);
                    break;
                case Activity.Walk:
                    DoWalk(dt, now);
                    break;
            }
        }

        private void DoIdle(float dt, float now)
        {
            // A periodic stop holds the body in place while idle.
            stopRefresh -= dt;
            // Every 2 s while not turning, StopGround is sent again to keep the body planted.
            if (stopRefresh <= 0f && !idleTurning)
            {
                stopRefresh = 2f;
                mount.StopGround();
            }
            // Only a follow order with a usable player turns toward it; a stay order or a
            // hold-still ends any turn in place.
            if (!playerOk || order != DragonOrder.Follow || now < holdStillUntil)
            {
                if (idleTurning)
                {
                    idleTurning = false;
                    mount.StopGround();
                }
                return;
            }
            // Face the player. Turn while standing once the body is more than 70 deg off.
            Vector3 toPlayer = FlatDir(playerPos - tf.position);
            if (toPlayer.sqrMagnitude < 0.01f)
            {
                return;
            }
            // Turning starts beyond 70 degrees of error when more than 8 m away and stops below 20
            // degrees, a 50 degree band so small errors never start a turn.
            float error = Vector3.Angle(fwdFlat, toPlayer);
            if (!idleTurning && error > 70f && dFlat > 8f)
            {
                idleTurning = true;
            }
            else if (idleTurning && error < 20f)
            {
                idleTurning = false;
                mount.StopGround();
                stopRefresh = 2f;
            }
            if (idleTurning)
            {
                // Zero speed with a direction turns the body on the spot.
                mount.DriveGround(toPlayer, 0f, false);
            }
        }

        private void DoWalk(float dt, float now)
        {
            if (!playerOk)
            {
                return;
            }
            Vector3 dir = FlatDir(playerPos - tf.position);
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            // Runs instead of walks beyond WalkRunDistance (45 m) of effective distance.
            mount.DriveGround(dir, 1f, dEff > WalkRunDistance);
            // Blocked: barely moving for a while, so fly instead.
            if (now - activityStart > 1.5f)
            {
                // The first 1.5 s of a walk are left for speeding up. Slow frames add to
                // stuckTimer and good frames take it off twice as fast, so 3 s of net slowness
                // gives up walking for 20 s.
                if (speedFlat < StuckSpeed)
                {
                    stuckTimer += dt;
                }
                else
                {
                    stuckTimer = Mathf.Max(0f, stuckTimer - dt * 2f);
                }
                if (stuckTimer > StuckSeconds)
                {
                    walkGiveUpUntil = now + WalkGiveUpSeconds;
                    BeginTakeOff("blocked while walking");
                }
            }
        }

        /// <summary>
        /// Checks the straight line to the player along the heightmap for deep water.
        /// </summary>
        private bool WaterAhead(Vector3 dirFlat)
        {
            // Samples at 8, 16 and 24 m toward the player, stopping 2 m short of them; nearer than
            // 10 m nothing is sampled and the result is false. Ground more than 0.4 m below the
            // water level counts as deep water.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            Vector3 o = tf.position;
            float maxDist = Mathf.Min(24f, dFlat - 2f);
            for (float d = 8f; d <= maxDist; d += 8f)
            {
                float h;
                if (zs.GetGroundHeight(o + dirFlat * d, out h) && h < zs.m_waterLevel - 0.4f)
                {
                    return true;
                }
            }
            return false;
        }

        // ======================================================================
        //  Flight
        // ======================================================================

        private bool TryTakeOff(string reason, bool bypassCooldown)
        {
            // takeoffBlockedUntil applies to every take-off, the cooldown only when not bypassed.
            float now = Time.time;
            if (now < takeoffBlockedUntil)
            {
                return false;
            }
            if (!bypassCooldown && now < takeoffCooldownUntil)
            {
                return false;
            }
            return BeginTakeOff(reason);
        }

        private bool BeginTakeOff(string reason)
        {
            // Only from Grounded; the ground drive stops before the mount is asked. A refusal
            // blocks take-offs for 5 s so Think does not retry it every 0.25 s.
            float now = Time.time;
            if (mount.currentState != DragonLordMount.MountState.Grounded)
            {
                return false;
            }
            mount.StopGround();
            idleTurning = false;
            if (!mount.TakeOff())
            {
                takeoffBlockedUntil = now + 5f;
                Debug.LogWarning(Tag + "TakeOff() refused (state " + mount.currentState + "); retrying in 5 s");
                return false;
            }
            takeoffDone = false;
            ResetAlt();
            SetActivity(Activity.TakeOff, reason);
            return true;
        }

        private void DoTakeOff(float dt, float now)
        {
            // The climb is a constant 8 m/s as a fraction of a full vertical command, at least
            // 0.2: with UnitVertical 5 m/s, 8 / 5 = 1.6 clamps to a full command.
            float c = Clearance(now, true);
            // Climb at a constant rate until there is clearance under the body
            pilot.vertical = Mathf.Clamp(TakeoffClimbSpeed / UnitVertical(), 0.2f, 1f);
            // Face the target or the player on launch
            Vector3 face = TakeoffFacing();
            if (face.sqrMagnitude > 0.01f)
            {
                pilot.hasHeading = true;
                pilot.heading = face;
                pilot.faceHeading = true;
            }
            // Once done, the climb and heading still apply this frame; the forced Think on the
            // next frame picks the next activity.
            if (takeoffDone)
            {
                return;
            }
            if (c >= TakeoffHeight)
            {
                takeoffDone = true;
                forceThink = true;
                return;
            }
            // After 6 s, under 3 m of clearance counts as a failed take-off: the mount lands and
            // take-offs wait 15 s. With at least 3 m it is accepted as done.
            if (now - activityStart > 6f)
            {
                if (c < 3f)
                {
                    Debug.LogWarning(Tag + string.Format("take-off failed: clearance {0:F1} m after 6 s; landing again and waiting 15 s", c));
                    takeoffBlockedUntil = now + 15f;
                    mount.CompleteLanding();
                    return;
                }
                takeoffDone = true;
                forceThink = true;
            }
        }

        /// <summary>
        /// Faces the engage target, or the player when over 6 m away; zero keeps the current
        /// heading.
        /// </summary>
        private Vector3 TakeoffFacing()
        {
            if (HasTarget())
            {
                return FlatDir(engageTarget.transform.position - tf.position);
            }
            if (playerOk && dFlat > 6f)
            {
                return FlatDir(playerPos - tf.position);
            }
            return Vector3.zero;
        }

        private void UpdateAirborne(float dt, float now)
        {
            // A fresh input each frame: anything a Do method does not set stays at its default, so
            // no command carries over between frames.
            pilot = new DragonPilotInput();
            switch (activity)
            {
                case Activity.TakeOff:
                    DoTakeOff(dt, now);
                    break;
                case Activity.Circle:
                    FlyOrbit(dt, now);
                    break;
                case Activity.Engage:
                    DoEngage(dt, now);
                    break;
                case Activity.Land:
                    DoLand(dt, now);
                    break;
                case Activity.Show:
                    DoShow(dt, now);
                    break;
                // Hold, and any other activity reaching here, holds station.
                default:
                    DoHold(dt, now);
                    break;
            }
            // Only while still airborne: a landing may have ended the flight this frame
            if (mount.currentState == DragonLordMount.MountState.FreeFlight)
            {
                mount.SetPilot(pilot);
            }
        }

        // Hold station: brake, and climb a little when too close to the ground.
        private void DoHold(float dt, float now)
        {
            // Altitude smoothing restarts every frame so the next activity begins from wherever
            // the hold left the body.
            ResetAlt();
            // Brakes above 4 m/s of flat speed.
            pilot.brake = speedFlat > 4f;
            if (Clearance(now, false) < 2.5f)
            {
                pilot.vertical = Mathf.Clamp(3f / UnitVertical(), 0.2f, 1f);
            }
        }

        private void InitCircle()
        {
            // Centre at the player's flat position; the sign of the 2D cross product of offset and
            // heading gives the orbit direction, so the orbit starts the way the dragon already
            // flies.
            circleCenter = new Vector3(playerPos.x, 0f, playerPos.z);
            circleCenterVel = Vector3.zero;
            // Orbit in the direction the dragon is already heading
            Vector3 offset = new Vector3(tf.position.x - circleCenter.x, 0f, tf.position.z - circleCenter.z);
            Vector3 fwd = FwdFlat();
            float cross = offset.x * fwd.z - offset.z * fwd.x;
            orbitDir = cross >= 0f ? 1f : -1f;
        }

        private void FlyOrbit(float dt, float now)
        {
            Vector3 pos = tf.position;
            Vector3 pp = new Vector3(playerPos.x, 0f, playerPos.z);
            // The centre trails the player with a 1.4 s smoothing time, moving at most
            // CatchUpSpeed, so a walking player drags the orbit along smoothly.
            circleCenter = Vector3.SmoothDamp(circleCenter, pp, ref circleCenterVel, 1.4f, CatchUpSpeed, dt);

            float radius = Mathf.Max(CircleRadius, 12f);
            // speedNeeded is the speed at which 80 percent of the mount's turn rate can follow the
            // circle, capped at CircleSpeed and at least 5 m/s. With 60 deg/s and 32 m, 32 * 0.84
            // = 26.8 is capped to 15 m/s.
            float maxAHeading = mount.turnRate * Mathf.Deg2Rad * 0.8f;
            float speedNeeded = Mathf.Max(5f, Mathf.Min(CircleSpeed, radius * maxAHeading));

            Vector3 off = new Vector3(pos.x - circleCenter.x, 0f, pos.z - circleCenter.z);
            float rho = off.magnitude;
            Vector3 toGoal;
            // Near the centre the angle is undefined, so the dragon flies straight on until it is
            // 2 m out.
            if (rho < 2f)
            {
                toGoal = fwdFlat;
            }
            else
            {
                float theta = Mathf.Atan2(off.z, off.x);
                // Aim at a point ahead on the circle, corrected for the turn lag
                float gainA = Mathf.Clamp(speedNeeded * 1.2f / radius, 0.3f, 0.9f);
                float arc = Mathf.Clamp(speedNeeded / radius * mount.accelTime, 0f, 0.6f);
                float radiusBring = radius * Mathf.Cos(arc) / Mathf.Cos(gainA - arc);
                float bearing = theta + orbitDir * gainA;
                Vector3 goal = circleCenter + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radiusBring;
                toGoal = FlatDir(goal - pos);
                if (toGoal.sqrMagnitude < 0.01f)
                {
                    toGoal = fwdFlat;
                }
            }

            float cruise = sprintFar ? CatchUpSpeed : CruiseSpeed;
            // Far from the circle it flies at cruise speed: rhoFrac is 0 inside 1.4 radii (44.8 m)
            // and 1 beyond 2.6 radii (83.2 m).
            float rhoFrac = Mathf.Clamp01((rho - radius * 1.4f) / (radius * 1.2f));
            float vTarget = Mathf.Lerp(speedNeeded, cruise, rhoFrac);

            // Speed is capped by the look-ahead so the climb over terrain stays achievable; the
            // altitude goal is CircleAltitude over the player, raised by floor samples and
            // obstacles.
            UpdateLookaheadOrbit(now, radius, toGoal, MinClearance);
            vTarget = Mathf.Min(vTarget, laSpeedCap);
            PlanAltitude(playerPos.y + CircleAltitude, MinClearance, dt);
            // Sprint only when catching up and more than halfway to cruise speed.
            Steer(toGoal, vTarget, sprintFar && rhoFrac > 0.5f);
        }

        /// <summary>
        /// Fly at the target, stand off where the fire reaches and keep the body
        /// facing the target; back off when too close, and never chase it beyond
        /// the leash from the player.
        /// </summary>
        private void DoEngage(float dt, float now)
        {
            Character target = engageTarget;
            bool haveTarget = target != null && !target.IsDead();
            // A strafe keeps flying toward its last anchor even without a live target; with no
            // target any other maneuver ends and the dragon holds.
            if (maneuver == Maneuver.Strafe)
            {
                DoStrafe(dt, now, haveTarget ? target : null);
                return;
            }
            if (!haveTarget)
            {
                if (maneuver != Maneuver.None)
                {
                    EndManeuver("the prey is gone");
                }
                DoHold(dt, now);
                return;
            }
            if (maneuver == Maneuver.Swoop)
            {
                DoSwoop(dt, now, target);
                return;
            }
            Vector3 pos = tf.position;
            Vector3 tp = target.transform.position;
            Vector3 toTarget = tp - pos;
            toTarget.y = 0f;
            float dist = toTarget.magnitude;
            Vector3 toGoal = dist > 0.5f ? toTarget / dist : fwdFlat;

            float breathRange = BreathRange();
            // Standoff slant range: with a 20 m breath, min(20 * 0.8, 28) = 16 m.
            float standoff = Mathf.Min(breathRange * Mathf.Clamp(EngageStandoff, 0.3f, 1f),
                                       Mathf.Max(EngageMaxStandoff, 10f));
            float h = EngageHeight;
            // Horizontal distance at which the slant range equals the standoff
            float standoffFlat = Mathf.Sqrt(Mathf.Max(standoff * standoff - h * h, 0.25f * standoff * standoff));
            float dGoal = dist - standoffFlat;

            bool back = false;
            // Leash from the player: min(85, 0.66 of the keep-alive radius), 79.2 m at 120 m.
            // Beyond it the dragon stops closing whenever the target lies further from the player.
            float leash = Mathf.Min(85f, keepRadius * 0.66f);
            if (dFlat > leash)
            {
                // Do not follow the target further away from the player
                Vector3 away = FlatDir(pos - playerPos);
                if (Vector3.Dot(toGoal, away) > 0f)
                {
                    back = true;
                }
            }

            float cruise = sprintFar ? CatchUpSpeed : CruiseSpeed;
            float vTarget = 0f;
            // Closing speed is proportional to the gap, at least MinApproachSpeed and at most
            // cruise; it does not close within 1 m of the standoff.
            if (dGoal > 1f && !back)
            {
                vTarget = Mathf.Min(cruise, Mathf.Max(ArriveGain() * dGoal, MinApproachSpeed));
            }

            UpdateLookahead(now, toGoal, dist, EngageMinClearance);
            vTarget = Mathf.Min(vTarget, laSpeedCap);
            // Height follows the target's feet plus EngageHeight, with the low engage clearance.
            PlanAltitude(tp.y + h, EngageMinClearance, dt);

            // Under 0.8 m/s it turns in place instead of steering, so the nose stays on the target
            // while it backs off or brakes.
            if (vTarget > 0.8f)
            {
                Steer(toGoal, vTarget, sprintFar && dGoal > 25f);
            }
            else
            {
                Face(toGoal);
                // Back away if too close, otherwise hold a fire position facing the target
                float deficit = standoffFlat * EngageBackOffFraction - dist;
                if (deficit > 0f)
                {
                    float vBack = Mathf.Clamp(deficit * 1.2f + 2f, 2f, EngageBackOffSpeed);
                    pilot.reverse = 1f;
                    pilot.speedScale = ScaleFor(vBack, false);
                }
                else
                {
                    pilot.brake = speedFlat > 4f;
                }
            }
        }

        // ======================================================================
        //  Engage support: firing state, target lookup
        // ======================================================================

        /// <summary>
        /// Is the breath within its range and pointed at the target (with hysteresis).
        /// </summary>
        private void UpdateFiringState()
        {
            // Only Engage in free flight with a live target can be in position.
            bool inPosition = false;
            if (activity == Activity.Engage && mount.currentState == DragonLordMount.MountState.FreeFlight)
            {
                Character target = engageTarget;
                if (target != null && !target.IsDead())
                {
                    // Distance runs from the breath origin to the target's centre; the angle only
                    // uses the flat heading.
                    Vector3 origin = mount.breath != null ? mount.breath.Origin : tf.position + Vector3.up * 4f;
                    Vector3 tp = TargetPoint(target);
                    float range = BreathRange();
                    float dist = Vector3.Distance(origin, tp);
                    Vector3 toFlat = FlatDir(tp - tf.position);
                    float error = toFlat.sqrMagnitude > 0.01f ? Vector3.Angle(fwdFlat, toFlat) : 0f;
                    // Entering needs 95 percent of range and 20 degrees; staying allows 108
                    // percent and 36 degrees, so the flag does not flicker at the edge.
                    if (inFiring)
                    {
                        inPosition = dist <= range * 1.08f && error <= EngageFaceAngle * 1.8f;
                    }
                    else
                    {
                        inPosition = dist <= range * 0.95f && error <= EngageFaceAngle;
                    }
                }
            }
            inFiring = inPosition;
        }

        /// <summary>
        /// 20 m without a breath component, and never under 8 m.
        /// </summary>
        private float BreathRange()
        {
            float r = mount.breath != null ? mount.breath.Range : 20f;
            return Mathf.Max(8f, r);
        }

        private static Vector3 TargetPoint(Character target)
        {
            return target.GetCenterPoint();
        }

        /// <summary>
        /// m_name goes through the game's localisation when it exists.
        /// </summary>
        private static string TargetName(Character target)
        {
            if (target == null)
            {
                return "target";
            }
            string raw = target.m_name;
            if (string.IsNullOrEmpty(raw))
            {
                return "target";
            }
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        // ======================================================================
        //  Landing
        // ======================================================================

        private void InitLand()
        {
            // Rider landings and stay orders search round the dragon, follow round the player; a
            // fresh pass starts at once.
            landCenterIsPlayer = !riderLanding && order != DragonOrder.Stay;
            landNeedsReaim = false;
            landSpotValid = false;
            landSearching = false;
            landNextSearch = 0f;
            landExpand = 0f;
            landFailedPasses = 0;
            landPhase = LandPhase.Approach;
            restTimer = 0f;
            StartSearchPass();
        }

        private void DoLand(float dt, float now)
        {
            // Without a usable player the landing holds station.
            if (!playerOk)
            {
                DoHold(dt, now);
                return;
            }

            // wantPlayer changes mid-landing when the order or the rider flag changes, and the
            // search then restarts round the new centre.
            bool wantPlayer = !riderLanding && order != DragonOrder.Stay;
            // Never drop a spot the dragon is already descending onto close to the ground
            if ((landNeedsReaim || wantPlayer != landCenterIsPlayer) && !(landSpotValid && landPhase == LandPhase.Descend && Clearance(now, true) < 12f))
            {
                landNeedsReaim = false;
                landCenterIsPlayer = wantPlayer;
                landSpotValid = false;
                StartSearchPass();
            }

            // A pass in progress advances three candidates per frame; otherwise a new pass starts
            // after the retry interval when there is no spot or the player has moved over 24 m.
            if (landSearching)
            {
                StepSearch(now);
            }
            else if (now >= landNextSearch && (!landSpotValid || LandSpotNeedsRefresh(now)))
            {
                StartSearchPass();
            }

            if (!landSpotValid)
            {
                // Nowhere safe yet: keep circling (over the player) or hold station
                if (landCenterIsPlayer)
                {
                    FlyOrbit(dt, now);
                }
                else
                {
                    DoHold(dt, now);
                }
                return;
            }

            Vector3 pos = tf.position;
            Vector3 toSpot = landSpot - pos;
            toSpot.y = 0f;
            float dSpot = toSpot.magnitude;

            // Approach flies to the spot at a speed proportional to its distance, reaching zero 2
            // m from it, and switches to Descend within 7 m once flat speed is under 5 m/s.
            if (landPhase == LandPhase.Approach)
            {
                // A spot that failed its periodic re-check has already started a new search, and
                // this frame's approach is skipped.
                if (!ValidateWhileApproaching(now, dSpot))
                {
                    return;
                }
                Vector3 toGoal = dSpot > 0.5f ? toSpot / dSpot : fwdFlat;
                float cruise = sprintFar ? CatchUpSpeed : CruiseSpeed;
                float vTarget = Mathf.Clamp(ArriveGain() * (dSpot - 2f), 0f, cruise);
                // Outside the descend radius speed never drops below MinApproachSpeed, so the
                // dragon keeps creeping in.
                if (dSpot > DescendStartRadius)
                {
                    vTarget = Mathf.Max(vTarget, MinApproachSpeed);
                }

                // The approach glides down as it nears: 0.7 of the flat distance above the spot,
                // kept between a floor shrinking from 16 m to 5 m inside 38 m and a 40 m cap. At
                // 100 m out that is 40 m, at 30 m out 21 m, at 10 m out 7 m.
                float nearness = Mathf.Clamp01((dSpot - 8f) / 30f);
                float altFloor = Mathf.Lerp(5f, LandApproachHeight, nearness);
                float lookH = Mathf.Lerp(4f, 12f, nearness);
                UpdateLookahead(now, toGoal, dSpot, lookH);
                vTarget = Mathf.Min(vTarget, laSpeedCap);
                float profileFloor = landSpot.y + Mathf.Clamp(0.7f * dSpot, altFloor, Mathf.Max(CruiseAltitude, LandApproachHeight));
                PlanAltitude(profileFloor, lookH, dt);
                if (vTarget > 0.8f)
                {
                    Steer(toGoal, vTarget, sprintFar && dSpot > 40f);
                }
                else
                {
                    Face(toGoal);
                    pilot.brake = speedFlat > 4f;
                }

                if (dSpot < DescendStartRadius && speedFlat < 5f)
                {
                    landPhase = LandPhase.Descend;
                    descendStart = now;
                    restTimer = 0f;
                    Debug.Log(Tag + string.Format("descending onto ({0:F0},{1:F0},{2:F0}); {3:F1} m off the spot, clearance {4:F1} m",
                        landSpot.x, landSpot.y, landSpot.z, dSpot, Clearance(now, true)));
                }
                return;
            }

            // Descend runs once the phase has switched.
            DoDescend(dt, now, dSpot, toSpot);
        }

        private void DoDescend(float dt, float now, float dSpot, Vector3 toSpot)
        {
            float c = Clearance(now, true);
            Vector3 pos = tf.position;

            // Drifting more than 14 m off the spot returns to Approach with fresh altitude
            // smoothing.
            if (dSpot > 14f)
            {
                // Drifted off centre: climb back out and retry
                landPhase = LandPhase.Approach;
                ResetAlt();
                Debug.Log(Tag + string.Format("descent aborted: {0:F1} m off the spot", dSpot));
                return;
            }

            // Touch down facing the player
            Vector3 face = riderLanding ? Vector3.zero : FlatDir(playerPos - landSpot);
            if (face.sqrMagnitude > 0.01f)
            {
                pilot.hasHeading = true;
                pilot.heading = face;
                pilot.faceHeading = true;
            }

            // Above FlareHeight and more than 3 m off centre it creeps toward the spot at half the
            // offset, at most 4 m/s; otherwise it brakes to stay over it.
            if (dSpot > 3f && c > FlareHeight)
            {
                // Creep onto the centre
                Vector3 toGoal = toSpot / dSpot;
                pilot.hasHeading = true;
                pilot.heading = toGoal;
                pilot.faceHeading = true;
                pilot.thrust = true;
                pilot.speedScale = ScaleFor(Mathf.Min(4f, dSpot * 0.5f), false);
            }
            else
            {
                pilot.brake = speedFlat > 1.5f;
            }

            // Sink rate: 6.5 m/s above FlareHeight, 11 m/s for a rider landing while over 20 m up,
            // then easing toward MinTouchdownSpeed near the ground; at 4 m clearance lerp(1.5,
            // 6.5, 0.5) = 4 m/s.
            float maxDown = riderLanding && c > 20f ? Mathf.Max(LandDescentSpeed, RiderLandingFastDescent) : LandDescentSpeed;
            float downSpeed = c > FlareHeight ? maxDown : Mathf.Lerp(MinTouchdownSpeed, LandDescentSpeed, Mathf.Clamp01(c / FlareHeight));
            // The smallest downward command is the one for 4 m/s, capped at 0.15 and at least
            // 0.05, so the body always keeps some downward command.
            float minCommand = Mathf.Min(MinDescendCommand, Mathf.Max(0.05f, 4f / UnitVertical()));
            pilot.vertical = -Mathf.Clamp(downSpeed / UnitVertical(), minCommand, 1f);

            // Fallback touchdown: near ground and nearly still over land
            if (c < LandedClearance && speedFlat < 3f && OverLand(pos))
            {
                restTimer += dt;
                if (restTimer >= LandFallbackSeconds)
                {
                    Debug.Log(Tag + string.Format("fallback touchdown: clearance {0:F1} m for {1:F1} s -> CompleteLanding()", c, restTimer));
                    mount.CompleteLanding();
                    return;
                }
            }
            else
            {
                restTimer = 0f;
            }

            // After 25 s in Descend the spot is dropped and a new search starts.
            if (now - descendStart > 25f)
            {
                // Descending without progress: pick another spot
                Debug.LogWarning(Tag + string.Format("descent stalled for 25 s (clearance {0:F1} m); choosing a new spot", c));
                landSpotValid = false;
                landPhase = LandPhase.Approach;
                ResetAlt();
                StartSearchPass();
            }
        }

        /// <summary>Re-checks the chosen spot periodically; returns false if it has to be dropped.</summary>
        private bool ValidateWhileApproaching(float now, float dSpot)
        {
            // Re-checks at most every 0.7 s, and not at all within 16.5 m of the spot
            // (LandClearRadius plus 12).
            if (now < landSpotCheckAt)
            {
                return true;
            }
            landSpotCheckAt = now + 0.7f;
            if (dSpot < LandClearRadius + 12f)
            {
                return true;
            }
            Vector3 checkedSpot;
            if (!ValidateSpot(landSpot, landCenterIsPlayer, out checkedSpot))
            {
                Debug.Log(Tag + "landing spot became invalid; searching again");
                landSpotValid = false;
                StartSearchPass();
                return false;
            }
            return true;
        }

        // The player moved away: a fresh spot beats sliding after them
        private bool LandSpotNeedsRefresh(float now)
        {
            // Only spots round the player and only while approaching; a descent never changes spot
            // this way.
            if (!landCenterIsPlayer || landPhase != LandPhase.Approach)
            {
                return false;
            }
            Vector3 move = playerPos - landSpotPlayerPos;
            move.y = 0f;
            return move.magnitude > 24f;
        }

        private void StartSearchPass()
        {
            // Round the player the rings start from the bearing back toward the dragon, so the
            // first candidates lie on its side. Round the dragon the centre is 0.8 s ahead along
            // its flat velocity and the base bearing its heading.
            landSearching = true;
            landSearchIdx = 0;
            landSearchPlayerPos = playerPos;
            if (landCenterIsPlayer)
            {
                landSearchCenter = playerPos;
                Vector3 away = FlatDir(tf.position - playerPos);
                landSearchBaseDir = away.sqrMagnitude > 0.01f ? away : FwdFlat();
            }
            else
            {
                Vector3 v = velMeasured;
                v.y = 0f;
                landSearchCenter = tf.position + v * 0.8f;
                landSearchBaseDir = FwdFlat();
            }
        }

        /// <summary>
        /// 48 candidates round the player, 49 round the dragon.
        /// </summary>
        private int CandidateCount()
        {
            // Without the player as centre, candidate 0 is the search centre itself
            return RingCount * AnglesPerRing + (landCenterIsPlayer ? 0 : 1);
        }

        private void StepSearch(float now)
        {
            // The first valid candidate wins, so order matters: inner ring first, bearing 0 then
            // alternating 30 degree steps. ValidateSpot's player checks apply to every search
            // except a rider landing's.
            int total = CandidateCount();
            for (int n = 0; n < SpotsPerFrame && landSearchIdx < total; n++, landSearchIdx++)
            {
                Vector3 flatPos = CandidatePoint(landSearchIdx);
                Vector3 spot;
                if (ValidateSpot(flatPos, !riderLanding, out spot))
                {
                    landSpot = spot;
                    landSpotValid = true;
                    landFailedPasses = 0;
                    landSpotPlayerPos = landSearchPlayerPos;
                    landSearching = false;
                    landPhase = LandPhase.Approach;
                    landSpotCheckAt = now + 0.7f;
                    restTimer = 0f;
                    landExpand = 0f;
                    Debug.Log(Tag + string.Format("landing spot ({0:F0},{1:F0},{2:F0}) after {3} candidates: {4:F0} m from the {5}, dragon {6:F0} m away",
                        spot.x, spot.y, spot.z, landSearchIdx + 1,
                        Vector3.Distance(new Vector3(spot.x, 0f, spot.z), new Vector3(landSearchCenter.x, 0f, landSearchCenter.z)),
                        landCenterIsPlayer ? "player" : "dragon",
                        Vector3.Distance(new Vector3(spot.x, 0f, spot.z), new Vector3(tf.position.x, 0f, tf.position.z))));
                    return;
                }
            }
            // A pass that ran through every candidate ends; a failure counts toward a rider
            // landing's give-up and widens the next pass by 6 m, up to 12 m.
            if (landSearchIdx >= total)
            {
                landSearching = false;
                landNextSearch = now + LandRetryInterval;
                if (landSpotValid)
                {
                    // The committed spot stays: note where the player was so the
                    // refresh does not re-fire every pass
                    landSpotPlayerPos = landSearchPlayerPos;
                }
                else
                {
                    landFailedPasses++;
                    Debug.Log(Tag + string.Format("no landing spot within {0:F0} m of the {1}; {2} (retry in {3:F1} s, radius +{4:F0} m next time)",
                        MaxSearchRadius(), landCenterIsPlayer ? "player" : "dragon",
                        landCenterIsPlayer ? "circling" : "hovering", LandRetryInterval,
                        Mathf.Min(landExpand + 6f, LandExpandMax)));
                    landExpand = Mathf.Min(landExpand + 6f, LandExpandMax);
                }
            }
        }

        /// <summary>
        /// 10 m round the player with the defaults, 8 m round the dragon.
        /// </summary>
        private float MinSearchRadius()
        {
            return landCenterIsPlayer ? Mathf.Max(LandMinDistance, 7f) : 8f;
        }

        /// <summary>The outer ring keeps landing near the player.</summary>
        private float MaxSearchRadius()
        {
            // At least 4 m beyond the inner ring. Round the player the outer ring is also capped
            // at min(FlyDistance * 0.75, 0.6 of the keep-alive radius), 48.75 m at 120 m, so 36 m,
            // or 48 m after full expansion.
            float minR = MinSearchRadius();
            float maxR = Mathf.Max(minR + 4f, LandSearchRadius + landExpand);
            if (landCenterIsPlayer)
            {
                float bubble = Mathf.Min(FlyDistance * 0.75f, keepRadius * 0.6f);
                maxR = Mathf.Min(maxR, Mathf.Max(minR + 4f, bubble));
            }
            return maxR;
        }

        private Vector3 CandidatePoint(int index)
        {
            // Without the player as centre, candidate 0 is the search centre;
            // the rings go out from the minimum to the maximum radius
            if (!landCenterIsPlayer)
            {
                if (index == 0)
                {
                    return landSearchCenter;
                }
                index--;
            }
            // Ring radii are spread evenly from the inner to the outer ring: with 10 and 36 m they
            // are 10, 18.7, 27.3 and 36 m.
            int ring = index / AnglesPerRing;
            int slot = index % AnglesPerRing;
            float minR = MinSearchRadius();
            float maxR = MaxSearchRadius();
            float r = Mathf.Lerp(minR, maxR, ring / (float)(RingCount - 1));
            // 0, +30, -30, +60, -60 ... around the base direction
            float angle = slot == 0 ? 0f : ((slot + 1) / 2 * 30f) * ((slot % 2 == 1) ? 1f : -1f);
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * landSearchBaseDir;
            return landSearchCenter + dir * r;
        }

        /// <summary>
        /// A spot is only valid if the ground there is dry, not indoors, not lava,
        /// not too steep (measured over a cross on the heightmap), not ringed by
        /// water, not on top of the player, and has nothing standing on it.
        /// </summary>
        private bool ValidateSpot(Vector3 flatPos, bool checkPlayerDistance, out Vector3 spot)
        {
            // spot keeps the flat input on failure; on success it is the point on the ground.
            spot = flatPos;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            float ground;
            if (!zs.GetGroundHeight(flatPos, out ground))
            {
                return false;                       // no terrain sample at all
            }
            float water = zs.m_waterLevel;
            if (ground < water + LandMinAboveWater)
            {
                return false;                       // under water
            }
            Vector3 p = new Vector3(flatPos.x, ground, flatPos.z);
            if (Character.InInterior(p))
            {
                return false;
            }
            // With checkPlayerDistance, spots within 6 m of the player are refused, and when
            // searching round the player so are spots more than 19.5 m above or below them (2.5
            // times the height difference against 0.75 of FlyDistance).
            if (checkPlayerDistance && playerOk)
            {
                float hx = p.x - playerPos.x;
                float hz = p.z - playerPos.z;
                if (hx * hx + hz * hz < LandMinPlayerDistance * LandMinPlayerDistance)
                {
                    return false;                   // on top of the player
                }
                // Not far above or below the player's own height
                if (landCenterIsPlayer && Mathf.Abs(ground - playerPos.y) * 2.5f > FlyDistance * 0.75f)
                {
                    return false;
                }
            }
            // Cross arm R = max(2.5, 3.15) = 3.15 m; the slope is the steeper axis over 6.3 m, so
            // 20 degrees allows about 2.3 m of height difference.
            float R = Mathf.Max(2.5f, LandClearRadius * 0.7f);
            float gE, gW, gN, gS;
            if (!zs.GetGroundHeight(p + new Vector3(R, 0f, 0f), out gE) ||
                !zs.GetGroundHeight(p + new Vector3(-R, 0f, 0f), out gW) ||
                !zs.GetGroundHeight(p + new Vector3(0f, 0f, R), out gN) ||
                !zs.GetGroundHeight(p + new Vector3(0f, 0f, -R), out gS))
            {
                return false;
            }
            float slopeDeg = Mathf.Atan(Mathf.Max(Mathf.Abs(gE - gW), Mathf.Abs(gN - gS)) / (2f * R)) * Mathf.Rad2Deg;
            if (slopeDeg > LandMaxSlope)
            {
                return false;
            }
            // Any cross sample below the water level refuses the spot even when the centre is dry.
            if (Mathf.Min(Mathf.Min(gE, gW), Mathf.Min(gN, gS)) < water)
            {
                return false;                       // ringed by water
            }
            if (zs.IsLava(p, false))
            {
                return false;
            }
            // Nothing standing on top of the ground here
            if (ColumnBlocked(p))
            {
                return false;
            }
            spot = p;
            return true;
        }

        /// <summary>Capsule sweep from just above the ground up to where the dragon hovers.</summary>
        private bool ColumnBlocked(Vector3 p)
        {
            // Capsule of radius 4.5 m from 5.3 m to 28 m above the ground, so its bottom clears
            // the spot by 0.8 m; terrain is not in blockMask, so slopes never block it, and the
            // dragon's own colliders are skipped.
            float r = Mathf.Max(LandClearRadius, 1f);
            Vector3 a = p + Vector3.up * (0.8f + r);
            Vector3 b = p + Vector3.up * Mathf.Max(LandColumnHeight, 0.8f + r + 1f);
            int count = Physics.OverlapCapsuleNonAlloc(a, b, r, colBuf, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = colBuf[i];
                if (c == null || c.isTrigger)
                {
                    continue;
                }
                if (c.transform.IsChildOf(tf))
                {
                    continue;
                }
                return true;
            }
            return count >= colBuf.Length;   // full buffer means an unknown number of blockers: refuse the spot
        }

        /// <summary>Not over water: used by the landing fallback touchdown.</summary>
        private static bool OverLand(Vector3 p)
        {
            // Needs the ground 0.1 m above water; without a sample it counts as not land, which
            // holds off the fallback touchdown.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            float g;
            return zs.GetGroundHeight(p, out g) && g >= zs.m_waterLevel + 0.1f;
        }

        // ======================================================================
        //  Combat maneuvers
        // ======================================================================

        /// <summary>What the brain is doing in combat right now.</summary>
        public Maneuver CurrentManeuver
        {
            // Reports None outside Engage even when the maneuver field is still set.
            get { return activity == Activity.Engage ? maneuver : Maneuver.None; }
        }

        /// <summary>True while the breath is to be fired this frame (the run has lined up).</summary>
        public bool StrafeFire
        {
            get { return CurrentManeuver == Maneuver.Strafe && strafeFire; }
        }

        /// <summary>Direction the breath is aimed along during the strafing run.</summary>
        public Vector3 StrafeAim
        {
            get { return strafeAim; }
        }

        /// <summary>
        /// Starts a combat maneuver on the current engage target. Only legal while
        /// airborne, engaged and with no maneuver running; a swoop needs claws
        /// that can strike.
        /// </summary>
        public bool StartManeuver(Maneuver wanted)
        {
            // Refused unless engaged in free flight with no maneuver running and a live target; a
            // swoop also needs melee enabled and able to strike.
            if (wanted == Maneuver.None || maneuver != Maneuver.None || activity != Activity.Engage || mount == null)
            {
                return false;
            }
            if (mount.currentState != DragonLordMount.MountState.FreeFlight)
            {
                return false;
            }
            Character target = engageTarget;
            if (target == null || target.IsDead())
            {
                return false;
            }
            if (wanted == Maneuver.Swoop && (mount.melee == null || !DragonMelee.Enabled || !mount.melee.CanStrike))
            {
                return false;
            }
            // manDir freezes the direction toward the target at the start; the anchor then follows
            // the target while it stays the strafe target.
            Vector3 d = FlatDir(target.transform.position - tf.position);
            manDir = d.sqrMagnitude > 0.01f ? d : fwdFlat;
            maneuver = wanted;
            manPhase = 0;
            manStart = Time.time;
            manPhaseStart = manStart;
            strafeFire = false;
            strafeTarget = target;
            strafeAnchor = target.transform.position;
            // Only the strafe anchors HasTarget, so its run can finish after the target dies.
            strafeAnchored = wanted == Maneuver.Strafe;
            thrustOk = true;
            Debug.Log(Tag + string.Format("maneuver {0} on {1}: {2:F0} m away, dragon {3:F0} m above it",
                wanted, TargetName(target), Vector3.Distance(new Vector3(tf.position.x, 0f, tf.position.z),
                new Vector3(strafeAnchor.x, 0f, strafeAnchor.z)), tf.position.y - strafeAnchor.y));
            return true;
        }

        /// <summary>Aborts the current maneuver from outside.</summary>
        public void AbortManeuver(string why)
        {
            try
            {
                EndManeuver(why);
            }
            catch (Exception ex)
            {
                OnFault("AbortManeuver", ex);
            }
        }

        private void EndManeuver(string why)
        {
            // Ending releases any carried prey, restarts altitude smoothing and forces a Think so
            // the next activity is chosen on the next frame.
            if (maneuver == Maneuver.None)
            {
                return;
            }
            Debug.Log(Tag + string.Format("maneuver {0} over after {1:F1} s: {2}", maneuver, Time.time - manStart, why));
            maneuver = Maneuver.None;
            manPhase = 0;
            strafeFire = false;
            strafeAnchored = false;
            strafeTarget = null;
            if (mount != null && mount.melee != null && mount.melee.IsCarrying)
            {
                mount.melee.Release(why);
            }
            if (tf != null)
            {
                ResetAlt();
            }
            forceThink = true;
        }

        /// <summary>
        /// A flying pass over the prey: back off behind it until lined up, then
        /// fly over it along the run direction, firing while the breath line
        /// lands between the lead and trail marks.
        /// </summary>
        private void DoStrafe(float dt, float now, Character target)
        {
            // The anchor follows the target only while it is the one the run started on.
            if (target != null && target == strafeTarget)
            {
                strafeAnchor = target.transform.position;
            }
            Vector3 pos = tf.position;
            // along is the body's position along manDir from the anchor, negative behind the prey;
            // side is its distance off the run line.
            Vector3 from = pos - strafeAnchor;
            from.y = 0f;
            float along = Vector3.Dot(from, manDir);
            float side = (from - manDir * along).magnitude;
            strafeFire = false;

            // The run ends after 14 s overall or once 34 m past the prey.
            if (now - manStart > StrafeTimeout)
            {
                EndManeuver("the run took too long");
                return;
            }
            if (along > StrafeOvershoot)
            {
                EndManeuver("the run is complete");
                return;
            }

            if (manPhase == 0)
            {
                // Back off behind the anchor until far enough, then go
                bool aligned = Vector3.Angle(fwdFlat, manDir) < 60f;
                // Phase 0 reverses at 9 m/s facing along the run while roughly lined up (under 60
                // degrees), until 30 m behind the prey or 3 s have passed; then the run starts.
                if (aligned && along > -StrafeRunIn && now - manPhaseStart < 3f)
                {
                    PlanAltitude(strafeAnchor.y + StrafeHeight, 6f, dt);
                    Face(manDir);
                    pilot.reverse = 1f;
                    pilot.speedScale = ScaleFor(9f, false);
                    return;
                }
                manPhase = 1;
                manPhaseStart = now;
                thrustOk = true;
                Debug.Log(Tag + string.Format("strafing run: starting {0:F0} m before the prey", -along));
            }

            // Fly along the run, aiming at a point ahead on the line
            Vector3 mid = strafeAnchor + manDir * (along + 14f);
            Vector3 toMid = FlatDir(mid - pos);
            if (toMid.sqrMagnitude < 0.01f)
            {
                toMid = manDir;
            }
            UpdateLookahead(now, toMid, 40f, 6f);
            // At least 5 m/s even when the look-ahead cap is lower.
            float vTarget = Mathf.Min(Mathf.Max(StrafeSpeed, 5f), Mathf.Max(laSpeedCap, 5f));
            PlanAltitude(strafeAnchor.y + StrafeHeight, 6f, dt);
            Steer(toMid, vTarget, true);
            pilot.attackRun = true;

            // Where the breath line, pitched down by StrafeLookDown, meets the
            // prey's height, measured along the run from the prey
            float lookDownRad = Mathf.Clamp(StrafeLookDown, 15f, 75f) * Mathf.Deg2Rad;
            Vector3 breathOrigin = mount.breath != null ? mount.breath.Origin : pos + Vector3.up * 4f;
            float heightDelta = Mathf.Max(1f, breathOrigin.y - strafeAnchor.y);
            Vector3 toOrigin = breathOrigin - strafeAnchor;
            toOrigin.y = 0f;
            // predictedMid is the along position where a breath pitched down by StrafeLookDown
            // reaches the prey's height: the origin's along position plus heightDelta /
            // tan(pitch). With 12 m of height at 40 degrees that is 14.3 m ahead of the origin.
            float predictedMid = Vector3.Dot(toOrigin, manDir) + heightDelta / Mathf.Tan(lookDownRad);
            strafeAim = (fwdFlat * Mathf.Cos(lookDownRad) + Vector3.down * Mathf.Sin(lookDownRad)).normalized;
            // Fires only within 8 m of the line, with the nose within 25 degrees of the run, and
            // while that point lies inside the lead and trail window.
            bool aimed = side < 8f && Vector3.Angle(fwdFlat, manDir) < 25f;
            strafeFire = aimed && predictedMid >= -StrafeLead && predictedMid <= StrafeTrail;
        }

        /// <summary>
        /// The swoop: climb into position, dive onto the prey, claw it (strike,
        /// or seize and carry it up and drop it). Every phase has a timeout.
        /// </summary>
        private void DoSwoop(float dt, float now, Character target)
        {
            // Without claws the swoop ends at once.
            DragonMelee melee = mount.melee;
            if (melee == null || !DragonMelee.Enabled)
            {
                EndManeuver("no claws");
                return;
            }
            Vector3 pos = tf.position;
            Vector3 tp = target.transform.position;
            Vector3 toTarget = tp - pos;
            toTarget.y = 0f;
            float dist = toTarget.magnitude;
            Vector3 toGoal = dist > 0.5f ? toTarget / dist : fwdFlat;
            float c = Clearance(now, true);

            switch (manPhase)
            {
                case 0:   // climb above the prey at the run-in distance, then dive
                {
                    // Phase 0 climbs to 14 m over the prey, backing away when closer than
                    // SwoopRunIn and braking otherwise. The dive begins within 2.5 m of that
                    // height, lined up within 20 degrees and at least 25 m out, or after 4.5 s
                    // regardless.
                    float startY = tp.y + SwoopStartHeight;
                    UpdateLookahead(now, toGoal, dist, 5f);
                    PlanAltitude(startY, 5f, dt);
                    Face(toGoal);
                    if (dist < SwoopRunIn)
                    {
                        pilot.reverse = 1f;
                        pilot.speedScale = ScaleFor(10f, false);
                    }
                    else
                    {
                        pilot.brake = speedFlat > 4f;
                    }
                    bool overTop = pos.y >= startY - 2.5f;
                    bool lined = Vector3.Angle(fwdFlat, toGoal) < 20f;
                    if ((overTop && lined && dist >= SwoopRunIn - 3f) || now - manPhaseStart > SwoopClimbTimeout)
                    {
                        manPhase = 1;
                        manPhaseStart = now;
                        manDir = toGoal;
                        thrustOk = true;
                        Debug.Log(Tag + string.Format("swoop: diving from {0:F0} m above, {1:F0} m out", pos.y - tp.y, dist));
                    }
                    return;
                }
                case 1: // the dive: gather speed, steer through the target
                {
                    if (now - manPhaseStart > SwoopDiveTimeout)
                    {
                        EndManeuver("the dive never reached the prey");
                        return;
                    }
                    // floorH is the floor height under the body; lineY is the pass height, the
                    // higher of 1 m over the prey's top and 3 m over that floor, raised to 2 m
                    // over any obstacle top seen ahead.
                    float floorH = pos.y - c;
                    float lineY = Mathf.Max(target.GetTopPoint().y + 1f, floorH + Mathf.Max(SwoopPassHeight, 1.5f));
                    UpdateLookahead(now, toGoal, Mathf.Min(dist, 45f), SwoopPassHeight);
                    if (laObstacleTopY > float.MinValue)
                    {
                        lineY = Mathf.Max(lineY, laObstacleTopY + 2f);
                    }
                    pilot.hasHeading = true;
                    pilot.heading = toGoal;
                    pilot.faceHeading = true;
                    pilot.thrust = true;
                    pilot.sprint = true;
                    pilot.speedScale = ScaleFor(Mathf.Max(SwoopSpeed, 8f), true);
                    // fall is the time left to reach the prey at dive speed, and the vertical
                    // command covers the height error in that time: 14 m to lose over 26 m at 26
                    // m/s asks for 14 m/s of sink.
                    float fall = Mathf.Max(0.3f, dist / Mathf.Max(SwoopSpeed, 8f));
                    pilot.vertical = Mathf.Clamp((lineY - pos.y) / fall / UnitVertical(), -1f, 1f);
                    pilot.attackRun = true;
                    float reach = Mathf.Max(2f, DragonMelee.clawReach);
                    float above = pos.y - target.GetTopPoint().y;
                    // Close enough to strike: within 4.5 m plus the target's radius flat, and no
                    // more than claw reach plus 1.5 m above its top. SwoopHit reports through
                    // carry whether it seized the prey.
                    bool close = dist <= 4.5f + target.GetRadius() && above <= reach + 1.5f;
                    if (close)
                    {
                        bool carry;
                        // The measured velocity when over 2 m/s, else the flat direction to the
                        // prey.
                        Vector3 vel = velMeasured.sqrMagnitude > 4f ? velMeasured : toGoal;
                        bool struck = melee.SwoopHit(target, vel, out carry);
                        manPhase = carry ? 3 : 2;
                        manPhaseStart = now;
                        manDir = fwdFlat;
                        Debug.Log(Tag + string.Format("swoop: {0} at {1:F0} m/s, feet {2:F1} m above the floor",
                            carry ? "seized the prey" : struck ? "claws struck" : "passed over (claws not ready)", speedFlat, c));
                    }
                    else if (Vector3.Dot(pos - tp, manDir) > 8f)
                    {
                        // Passed more than 8 m beyond the prey along the dive without a strike: a
                        // miss.
                        manPhase = 2;
                        manPhaseStart = now;
                        manDir = fwdFlat;
                        Debug.Log(Tag + "swoop: missed, pulling up");
                    }
                    return;
                }
                case 2: // pulling out of the dive, keep speed
                {
                    pilot.hasHeading = true;
                    pilot.heading = manDir;
                    pilot.faceHeading = true;
                    pilot.thrust = true;
                    pilot.sprint = true;
                    pilot.speedScale = ScaleFor(Mathf.Max(SwoopSpeed * 0.7f, 8f), true);
                    pilot.vertical = 1f;
                    pilot.attackRun = true;
                    // The pull-up lasts 1.6 s or until clearance exceeds EngageHeight plus 6 m (14
                    // m).
                    if (now - manPhaseStart > SwoopPullUpTime || c > EngageHeight + 6f)
                    {
                        EndManeuver("the swoop is complete");
                    }
                    return;
                }
                default: // carrying its prey up and away
                {
                    // Phase 3 flies on at 6 m/s at full climb and drops the prey once at least 8 m
                    // above where it was seized, or after 9 s.
                    if (!melee.IsCarrying)
                    {
                        EndManeuver("the prey is no longer in the claws");
                        return;
                    }
                    pilot.hasHeading = true;
                    pilot.heading = manDir;
                    pilot.faceHeading = true;
                    pilot.thrust = true;
                    pilot.speedScale = ScaleFor(6f, false);
                    pilot.vertical = 1f;
                    pilot.attackRun = true;
                    float risen = melee.CarriedFromY + Mathf.Max(8f, DragonMelee.dropHeight);
                    if (pos.y >= risen || now - manPhaseStart > CarryTimeout)
                    {
                        melee.Release("dropped from the top of the climb");
                        EndManeuver("the prey was dropped");
                    }
                    return;
                }
            }
        }

        // ======================================================================
        //  Rider landing
        // ======================================================================

        public bool RiderLandingActive
        {
            // True from BeginRiderLanding until CancelRiderLanding or a fault.
            get { return riderLanding; }
        }

        /// <summary>
        /// Lands the ridden dragon on a safe spot below it. Returns false with a
        /// refusal message when the landing cannot start.
        /// </summary>
        public bool BeginRiderLanding(string trigger, out string refusal)
        {
            refusal = null;
            // A landing in progress counts as success; a new one needs a rider, the Flying state
            // and no fault pause.
            if (riderLanding)
            {
                return true;
            }
            if (mount == null || tf == null || !mount.HasRider ||
                mount.currentState != DragonLordMount.MountState.Flying || Time.time < faultUntil)
            {
                refusal = "can't land right now";
                return false;
            }
            try
            {
                RefreshPlayer();
                if (!playerOk)
                {
                    refusal = "can't land right now";
                    return false;
                }
                riderLanding = true;
                riderLandingStart = Time.time;
                tooFar = false;
                sprintFar = false;
                comeHere = false;
                // Measurement restarts from the body's current velocity and the clearance cache is
                // invalidated, since the brain was not sampling while ridden.
                hasLastPos = false;
                velMeasured = body != null ? body.linearVelocity : Vector3.zero;
                Vector3 v = velMeasured;
                v.y = 0f;
                speedFlat = v.magnitude;
                fwdFlat = FwdFlat();
                clearanceTime = -10f;
                // Reins for piloting only; UpdateRiderLanding checks ReinsPilotOnly every frame.
                mount.SetReins(true, true);
                // Entering Land with riderLanding set makes InitLand search round the dragon.
                SetActivity(Activity.Land, "rider landing (" + trigger + ")");
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, DragonShouts.DisplayName + ": landing");
                }
                return true;
            }
            catch (Exception ex)
            {
                OnFault("BeginRiderLanding", ex);
                refusal = "can't land right now";
                return false;
            }
        }

        public void CancelRiderLanding(string why, string tellPlayer)
        {
            if (!riderLanding)
            {
                return;
            }
            // Cleared before anything else, so a failure below cannot leave the landing running.
            riderLanding = false;
            try
            {
                if (mount != null && mount.ReinsPilotOnly)
                {
                    mount.SetReins(false, false);
                }
                // Goes Off with the Ridden status; a null tellPlayer shows no message.
                GoOff("rider landing over: " + why, "Ridden");
                if (tellPlayer != null)
                {
                    Player p = Player.m_localPlayer;
                    if (p != null)
                    {
                        p.Message(MessageHud.MessageType.Center, tellPlayer);
                    }
                }
            }
            catch (Exception ex)
            {
                OnFault("CancelRiderLanding", ex);
            }
        }

        /// <summary>
        /// Drives the body while a rider-initiated landing is in progress; the
        /// rider's own flight keys cancel it.
        /// </summary>
        private void UpdateRiderLanding()
        {
            // Mounted means the body touched down with its rider.
            float now = Time.time;
            DragonLordMount.MountState state = mount.currentState;
            if (state == DragonLordMount.MountState.Mounted)
            {
                CancelRiderLanding("touched down", null);
                return;
            }
            // Any other state than Flying, reins no longer held for piloting, or the feature
            // switched off ends the landing.
            if (state != DragonLordMount.MountState.Flying || !mount.ReinsPilotOnly || !Enabled)
            {
                CancelRiderLanding("state " + state + (mount.ReinsPilotOnly ? "" : ", reins no longer ours"), null);
                return;
            }
            if (now - riderLandingStart > RiderLandingKeyGrace && DragonLordMount.RiderFlightKeyDown())
            {
                CancelRiderLanding("the rider took the controls", DragonShouts.DisplayName + ": landing cancelled");
                return;
            }
            if (now - riderLandingStart > RiderLandingTimeout)
            {
                CancelRiderLanding("timeout", DragonShouts.DisplayName + ": could not land here");
                return;
            }
            // Same dt clamp as UpdateInner; the landing shares DoLand with the unridden brain.
            float dt = Time.deltaTime;
            if (dt < 0.0001f)
            {
                return;
            }
            if (dt > 0.1f)
            {
                dt = 0.1f;
            }
            RefreshPlayer();
            if (!playerOk)
            {
                CancelRiderLanding(pauseReason, null);
                return;
            }
            UpdateKinematics(dt);
            fwdFlat = FwdFlat();
            pilot = new DragonPilotInput();
            DoLand(dt, now);
            // DoLand may complete the landing this frame; then no pilot input is sent.
            if (mount.currentState != DragonLordMount.MountState.Flying)
            {
                return;                                       // touched down
            }
            // Nowhere to land: give the controls back to the rider
            if (!landSpotValid && !landSearching && landFailedPasses >= RiderLandingMaxFailedPasses)
            {
                // Three passes without a spot in a row hand the controls back; finding a spot
                // resets the count.
                CancelRiderLanding("no landing spot within " + MaxSearchRadius().ToString("F0") + " m", DragonShouts.DisplayName + ": no dry, open ground to land on here");
                return;
            }
            mount.SetPilot(pilot);
        }

        // ======================================================================
        //  Speed and altitude policy
        // ======================================================================

        private float ArriveGain()
        {
            // Proportional gain of 0.25 per acceleration time, capped at 0.55 /s.
            // With accelTime 1 s a 20 m gap asks for 5 m/s.
            return Mathf.Min(0.55f, 0.25f / Mathf.Max(mount.accelTime, 0.1f));
        }

        /// <summary>
        /// Same gain as ArriveGain applied to height error: with accelTime 1 s, 10 m under the
        /// target asks for 2.5 m/s of climb.
        /// </summary>
        private float AltitudeGain()
        {
            return Mathf.Min(0.55f, 0.25f / Mathf.Max(mount.accelTime, 0.1f));
        }

        /// <summary>
        /// Vertical speed produced by a full vertical pilot command.
        /// </summary>
        private float UnitVertical()
        {
            // verticalForce scaled by the learned speedRatio, at least 0.5 m/s so every division
            // by it stays bounded.
            return Mathf.Max(0.5f, mount.verticalForce * speedRatio);
        }

        /// <summary>The climb rate the planner may count on.</summary>
        private float ClimbPlan()
        {
            // Planning counts on 90 percent of that, at most 9 m/s.
            return Mathf.Min(9f, UnitVertical() * 0.9f);
        }

        /// <summary>
        /// Throttle for a given ground speed: the wanted speed divided by the speed
        /// a full throttle actually produces.
        /// </summary>
        private float ScaleFor(float speedMps, bool sprint)
        {
            // With thrustSpeed 10 and speedRatio 2 a full throttle gives 20 m/s, so 15 m/s asks
            // for 0.75. Sprint also multiplies by the sprint multiplier; the result is clamped to
            // 0.03..8.
            float baseSpd = mount.thrustSpeed * (sprint ? Mathf.Max(mount.sprintMultiplier, 0.05f) : 1f);
            float sent = Mathf.Max(baseSpd * speedRatio, 0.1f);
            return Mathf.Clamp(speedMps / sent, 0.03f, 8f);
        }

        /// <summary>
        /// Thrust toward a horizontal direction, scaled down with the heading
        /// error; thrust is cut while far off the heading and resumes once the
        /// nose is back within the resume angle.
        /// </summary>
        private void Steer(Vector3 dirFlat, float vTarget, bool sprint)
        {
            // Without a direction it only brakes above 3 m/s.
            if (dirFlat.sqrMagnitude < 0.0001f)
            {
                pilot.brake = speedFlat > 3f;
                return;
            }
            pilot.hasHeading = true;
            pilot.heading = dirFlat;
            pilot.faceHeading = true;
            float err = Vector3.Angle(fwdFlat, dirFlat);
            // Once thrust is cut past 80 degrees it stays cut until the error is under 45.
            if (thrustOk)
            {
                if (err > ThrustCutAngle)
                {
                    thrustOk = false;
                }
            }
            else if (err < ThrustResumeAngle)
            {
                thrustOk = true;
            }
            // Speed falls off with heading error: full up to 30 degrees, half at 60, the 0.15
            // floor from 81 on. At 60 degrees a 20 m/s target becomes 10 m/s.
            float s = Mathf.Max(0.15f, 1f - Mathf.Clamp01((err - 30f) / 60f));
            float vEff = vTarget * s;
            // Under 0.8 m/s no thrust; it brakes only when thrust was cut and flat speed is over 6
            // m/s.
            if (!thrustOk || vEff < 0.8f)
            {
                pilot.thrust = false;
                pilot.brake = speedFlat > 6f && !thrustOk;
                return;
            }
            pilot.thrust = true;
            pilot.sprint = sprint;
            pilot.speedScale = ScaleFor(vEff, sprint);
        }

        /// <summary>Turn towards a direction without adding horizontal speed.</summary>
        private void Face(Vector3 dirFlat)
        {
            if (dirFlat.sqrMagnitude < 0.0001f)
            {
                return;
            }
            pilot.hasHeading = true;
            pilot.heading = dirFlat;
            pilot.faceHeading = true;
        }

        /// <summary>
        /// Tracks a wanted altitude, raised to clear the floor and the obstacles
        /// seen ahead. The target is smoothed (quickly upwards, slower downwards),
        /// and the vertical rate is limited by the achievable climb and the
        /// allowed descent.
        /// </summary>
        private void PlanAltitude(float modeY, float clearanceNeeded, float dt, float maxDescent = 0f, float fallTime = 1.4f)
        {
            // The mode height is raised to the look-ahead floor plus the wanted clearance, and to
            // 6 m over any obstacle top seen ahead.
            float required = modeY;
            if (laValid && laFloorMax > float.MinValue)
            {
                required = Mathf.Max(required, laFloorMax + clearanceNeeded);
            }
            if (laObstacleTopY > float.MinValue)
            {
                required = Mathf.Max(required, laObstacleTopY + 6f);
            }
            // Rising targets smooth over 0.4 s and falling ones over fallTime (1.4 s by default,
            // 0.5 s in the fast show descents), so it climbs promptly and sinks gently.
            float smoothTime = required > altSmooth ? 0.4f : fallTime;
            altSmooth = Mathf.SmoothDamp(altSmooth, required, ref altVel, smoothTime, float.PositiveInfinity, dt);
            float error = altSmooth - tf.position.y;
            float climbMax = ClimbPlan();
            float descentMax = maxDescent > 0f ? maxDescent : Mathf.Max(LandDescentSpeed, 6f);
            // Gain times error, clamped to the allowed descent (maxDescent, or 6.5 m/s) and the
            // planned climb; errors of 0.8 m or more get at least 0.8 m/s, and within 0.4 m the
            // command is zero.
            float rate = Mathf.Clamp(AltitudeGain() * error, -descentMax, climbMax);
            if (Mathf.Abs(error) >= 0.8f && Mathf.Abs(rate) < 0.8f)
            {
                rate = Mathf.Sign(error) * 0.8f;
            }
            pilot.vertical = Mathf.Abs(error) < 0.4f ? 0f : Mathf.Clamp(rate / UnitVertical(), -1f, 1f);
        }

        // ======================================================================
        //  Terrain, clearance, look-ahead, keep-alive geometry
        // ======================================================================

        /// <summary>
        /// Floor under a point. Water level counts as the floor, so the dragon
        /// climbs over water like any other ground.
        /// </summary>
        private static float FloorAt(Vector3 p, out bool ok)
        {
            // ok is false without ZoneSystem or without a sample; the returned 0 must then be
            // ignored.
            ZoneSystem zs = ZoneSystem.instance;
            float g;
            if (zs != null && zs.GetGroundHeight(p, out g))
            {
                ok = true;
                return Mathf.Max(g, zs.m_waterLevel);
            }
            ok = false;
            return 0f;
        }

        /// <summary>Ground clearance from the mount (cached for 50 ms, or 200 ms when not fast).</summary>
        private float Clearance(float now, bool fast)
        {
            // clearanceTime -10 from a reset always forces a fresh read.
            if (now - clearanceTime >= (fast ? 0.05f : 0.2f))
            {
                clearance = mount.GroundClearance;
                clearanceTime = now;
            }
            return clearance;
        }

        private void BeginSamples()
        {
            // Starts a new set: no floor yet and no cap.
            sampFloorMax = float.MinValue;
            sampCap = 999f;
            sampAny = false;
        }

        /// <summary>
        /// Folds one sample into the look-ahead results: the floor (water counts)
        /// and a speed cap that keeps the climb achievable.
        /// </summary>
        private void AddSample(Vector3 p, float s, float clearanceNeeded)
        {
            bool ok;
            float floor = FloorAt(p, out ok);
            if (!ok)
            {
                return;
            }
            sampAny = true;
            if (floor > sampFloorMax)
            {
                sampFloorMax = floor;
            }
            // need is how far the body must rise to clear this sample. Over 3 m at more than 2 m
            // ahead, speed is capped so 75 percent of the planned climb covers it in the time to
            // get there: 28 m ahead, 12 m to climb at 6 m/s gives 28 * 6 * 0.75 / 12 = 10.5 m/s.
            float need = floor + clearanceNeeded - tf.position.y;
            if (need > 3f && s > 2f)
            {
                sampCap = Mathf.Min(sampCap, Mathf.Max(0.5f, s * ClimbPlan() * 0.75f / need));
            }
        }

        private void FinishSamples()
        {
            // Publishes the set; laValid stays false when no sample hit terrain.
            laValid = sampAny;
            laFloorMax = sampFloorMax;
            laSpeedCap = sampCap;
        }

        /// <summary>Samples the floor along a straight line ahead.</summary>
        private void UpdateLookahead(float now, Vector3 dirFlat, float maxDistance, float clearanceNeeded)
        {
            // Runs at most every 0.2 s; in between the last results stand.
            if (now < laNext)
            {
                return;
            }
            laNext = now + 0.2f;
            Vector3 pos = tf.position;
            if (dirFlat.sqrMagnitude < 0.01f)
            {
                dirFlat = fwdFlat;
            }
            // Range ahead: 3.2 s at current speed (8 m/s minimum), within 40..120 m, but no
            // further than 6 m past the goal (12 m minimum). At 22 m/s toward a goal 100 m off
            // that is 70.4 m, sampled every 14.1 m from 0.
            float d = Mathf.Clamp(Mathf.Max(speedFlat, 8f) * LookaheadSeconds, 40f, 120f);
            d = Mathf.Min(d, Mathf.Max(maxDistance + 6f, 12f));
            BeginSamples();
            for (int i = 0; i < 6; i++)
            {
                float s = d * (i / 5f);
                AddSample(pos + dirFlat * s, s, clearanceNeeded);
            }
            FinishSamples();
            // The obstacle probe reaches at most 70 m.
            ProbeObstacles(dirFlat, Mathf.Min(d, 70f));
        }

        /// <summary>Samples the floor under the dragon and ahead along the circle.</summary>
        private void UpdateLookaheadOrbit(float now, float radius, Vector3 probeDir, float clearanceNeeded)
        {
            if (now < laNext)
            {
                return;
            }
            laNext = now + 0.2f;
            Vector3 pos = tf.position;
            BeginSamples();
            // Samples under the body and at five points on the circle, 0.4 rad apart in the orbit
            // direction; the arc length to each point is its distance for the speed cap.
            AddSample(pos, 0f, clearanceNeeded);
            float theta = Mathf.Atan2(pos.z - circleCenter.z, pos.x - circleCenter.x);
            for (int i = 1; i <= 5; i++)
            {
                float bearing = theta + orbitDir * (i * 0.4f);
                Vector3 s = circleCenter + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radius;
                AddSample(s, radius * i * 0.4f, clearanceNeeded);
            }
            FinishSamples();
            // The probe looks along the steering direction, up to 1.6 radii or 70 m.
            ProbeObstacles(probeDir, Mathf.Min(70f, radius * 1.6f));
        }

        /// <summary>
        /// Sphere cast along the path: the top of the highest non-terrain
        /// obstacle ahead, and a lower speed cap when something is close.
        /// </summary>
        private void ProbeObstacles(Vector3 dirFlat, float distance)
        {
            laObstacleTopY = float.MinValue;
            if (dirFlat.sqrMagnitude < 0.01f)
            {
                dirFlat = fwdFlat;
            }
            // Cast from the character's centre point, or 3 m above the pivot without a character.
            Vector3 o = character != null ? character.GetCenterPoint() : tf.position + Vector3.up * 3f;
            int count = Physics.SphereCastNonAlloc(o, ObstacleProbeRadius, dirFlat, rayBuf, distance, solidMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = rayBuf[i];
                Collider col = hit.collider;
                // Hits at almost no distance, already overlapping at the start, and the dragon's
                // own colliders are ignored.
                if (col == null || hit.distance < 0.05f || col.transform.IsChildOf(tf))
                {
                    continue;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
                // Terrain hits only slow the dragon down; other colliders also raise the altitude
                // goal through laObstacleTopY.
                if (col.gameObject.layer != terrainLayer)
                {
                    float top = col.bounds.max.y;
                    if (top > laObstacleTopY)
                    {
                        laObstacleTopY = top;
                    }
                }
            }
            if (nearest < float.MaxValue)
            {
                // A nearest hit 20 m away caps speed at 12 m/s; this only ever lowers the cap from
                // the floor samples.
                laSpeedCap = Mathf.Min(laSpeedCap, Mathf.Max(0.5f, nearest * 0.6f));
            }
        }

        /// <summary>
        /// Keep-alive radius derived from the synced simulation distance
        /// (120 m when unavailable, never below 45 m).
        /// </summary>
        private static float KeepRadius()
        {
            try
            {
                ZNet zNet = ZNet.instance;
                if (zNet == null)
                {
                    return 120f;
                }
                SimulationDistance sim = zNet.GetSyncedSimulationDistance();
                float near = sim.NearSimulationDistance;
                // NearSimulationDistance times 64 m, less 58.5 m when not classic: with 2, that is
                // 128 m classic and 69.5 m otherwise.
                float radius = sim.IsClassic ? 64f * near : 64f * near - 58.5f;
                return Mathf.Max(radius, 45f);
            }
            catch (Exception)
            {
                // Any failure reading the setting falls back to 120 m.
                return 120f;
            }
        }

        private void EmergencyReposition(bool airborne, float now)
        {
            // On the ground a take-off must succeed first; while take-offs are blocked nothing
            // happens.
            if (now < takeoffBlockedUntil && !airborne)
            {
                return;
            }
            if (!airborne && !BeginTakeOff("emergency: about to be unloaded"))
            {
                return;
            }
            Vector3 pos = tf.position;
            // The drop point is 30 m from the player on the dragon's side, or behind the player
            // when the two overlap.
            Vector3 away = FlatDir(pos - playerPos);
            if (away.sqrMagnitude < 0.01f)
            {
                away = -FlatDir(Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward);
            }
            Vector3 target = playerPos + away * EmergencyDropDistance;
            float floor;
            bool ok;
            floor = FloorAt(target, out ok);
            // Height is the higher of CircleAltitude over the player and MinClearance over the
            // floor there.
            target.y = Mathf.Max(playerPos.y + CircleAltitude, (ok ? floor : playerPos.y) + MinClearance);
            Debug.LogWarning(Tag + string.Format("EMERGENCY reposition: dragon {0:F0} m from the player (keep-alive radius {1:F0} m) -> teleported to ({2:F0},{3:F0},{4:F0}), {5:F0} m from the player",
                dFlat, keepRadius, target.x, target.y, target.z, EmergencyDropDistance));
            tf.position = target;
            if (body != null)
            {
                body.position = target;
                body.linearVelocity = Vector3.zero;
            }
            // SyncTransforms lets physics queries see the moved colliders in the same frame; the
            // velocity history is cleared so the jump is not measured as speed.
            Physics.SyncTransforms();
            hasLastPos = false;
            velMeasured = Vector3.zero;
            ResetAlt();
            Vector3 d = target - playerPos;
            d.y = 0f;
            // dFlat and tooFar are updated at once, so the rest of this Think sees the new
            // position.
            dFlat = d.magnitude;
            tooFar = false;
        }

        // ======================================================================
        //  Physics layers (resolved once)
        // ======================================================================

        private static void EnsureMasks()
        {
            // Resolved by the first Init and shared by every brain.
            if (masksReady)
            {
                return;
            }
            solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            blockMask = LayerMask.GetMask("Default", "static_solid", "piece");
            terrainLayer = LayerMask.NameToLayer("terrain");
            masksReady = true;
        }

        // ======================================================================
        //  Small helpers
        // ======================================================================

        private static Vector3 FlatDir(Vector3 v)
        {
            // Returns zero for a vertical or zero input, which callers test through sqrMagnitude.
            v.y = 0f;
            float m = v.magnitude;
            return m > 0.0001f ? v / m : Vector3.zero;
        }

        private Vector3 FwdFlat()
        {
            // Falls back to the last good flat forward when the body points straight up or down.
            Vector3 f = tf.forward;
            f.y = 0f;
            float m = f.magnitude;
            if (m < 0.0001f)
            {
                return lastFwd;
            }
            f /= m;
            lastFwd = f;
            return f;
        }

        // ======================================================================
        //  Auto resummon: static so it survives the dragon being rebuilt
        // ======================================================================

        private static bool AutoResummonOn()
        {
            // Null before BindConfig counts as off.
            return AutoResummonEnabled != null && AutoResummonEnabled.Value;
        }

        /// <summary>Bind the auto-resummon setting into the plugin's main config.</summary>
        public static void BindConfig(ConfigFile config)
        {
            // Section Companion, key AutoResummon, on by default.
            AutoResummonEnabled = config.Bind("Companion", "AutoResummon", true,
                "When the dragon is lost to the world (portal, dungeon, travelling too far) " +
                "bring it back automatically once you are outdoors and alive again. " +
                "Sending it away (/s dragon leave, or the backup summon key) cancels the return.");
        }

        /// <summary>The dragon was summoned: arm the watcher.</summary>
        public static void NoteSummoned()
        {
            // Armed only when the companion and auto-resummon settings are both on at summon time;
            // clears any loss timing and wait note.
            wantDragon = Enabled && AutoResummonOn();
            lostAt = -1f;
            readySince = -1f;
            resummonWait = null;
            resummonWaitTold = false;
        }

        /// <summary>True while the watcher is waiting to call the dragon back.</summary>
        public static bool ReturnPending
        {
            // True only while armed, both settings still on and no mount present.
            get { return wantDragon && Enabled && AutoResummonOn() && DragonLordPlugin.currentMount == null; }
        }

        /// <summary>True, with the point, while the current summon is the automatic return.</summary>
        public static bool TryGetAutoSummonPoint(out Vector3 point)
        {
            // The point is valid only inside the spawner call made by AutoResummonTickInner; both
            // flags clear in its finally.
            point = autoSummonPoint;
            return autoSummonInProgress && autoSummonPointSet;
        }

        /// <summary>Sent away: stop watching.</summary>
        public static void NoteDismissed()
        {
            // Logs only when it was armed.
            if (wantDragon)
            {
                Debug.Log(Tag + "dragon dismissed: auto-resummon disarmed");
            }
            wantDragon = false;
            lostAt = -1f;
            readySince = -1f;
            resummonWait = null;
            resummonWaitTold = false;
        }

        /// <summary>
        /// The summon key pressed while a return is pending cancels the return.
        /// </summary>
        public static bool CancelPendingResummon()
        {
            // The automatic return itself goes through the summon path
            if (autoSummonInProgress)
            {
                // Returns false during the automatic summon so that call is not taken for the
                // player's key.
                return false;
            }
            // Disarms and clears the loss timing; the wait note is left as it was.
            if (wantDragon && Enabled && AutoResummonOn() && DragonLordPlugin.currentMount == null)
            {
                wantDragon = false;
                lostAt = -1f;
                readySince = -1f;
                Debug.Log(Tag + "pending auto-resummon cancelled by the summon key");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called from the spawner while no dragon exists. Rate limited: a check
        /// every 0.5 s, an attempt at most every 6 s and three per minute, after
        /// the player has been ready for a few seconds.
        /// </summary>
        public static void AutoResummonTick(DragonLordSpawner spawner)
        {
            // Cheap checks first, then the inner logic under a try, so an exception pauses the
            // watcher instead of escaping into the spawner.
            if (!wantDragon || spawner == null)
            {
                return;
            }
            if (Time.time < tickFaultUntil)
            {
                return;
            }
            try
            {
                AutoResummonTickInner(spawner);
            }
            catch (Exception ex)
            {
                // Pauses the watcher 10 s and clears autoSummonInProgress here too.
                tickFaultUntil = Time.time + 10f;
                autoSummonInProgress = false;
                Debug.LogError("[DragonLord][Brain] EXCEPTION in the auto-resummon tick; paused for 10 s: " + ex);
            }
        }

        private static void AutoResummonTickInner(DragonLordSpawner spawner)
        {
            if (!Enabled || !AutoResummonOn())
            {
                return;
            }
            // A mount exists: the loss timing resets but the watcher stays armed for the next
            // loss.
            if (DragonLordPlugin.currentMount != null)
            {
                // Back with us: nothing to do
                lostAt = -1f;
                readySince = -1f;
                resummonWait = null;
                resummonWaitTold = false;
                return;
            }
            float now = Time.time;
            // The first tick without a dragon starts the loss clock.
            if (lostAt < 0f)
            {
                lostAt = now;
                Debug.Log(Tag + "the dragon was destroyed by the world (portal, dungeon, distance or respawn); it will return when you are outdoors on land");
            }
            // Checks run every 0.5 s, and not within 6 s after an attempt.
            if (now < nextCheck || now < nextAttempt)
            {
                return;
            }
            nextCheck = now + 0.5f;
            Vector3 spot;
            string wait;
            if (!PlayerReadyForResummon(out spot, out wait))
            {
                readySince = -1f;
                NoteResummonWait(wait, now);
                return;
            }
            NoteResummonWait(null, now);
            // Let the player be ready for a moment before flying back in
            if (readySince < 0f)
            {
                // readySince resets whenever a check fails, so the player must stay ready
                // ResummonDelay (3 s) in a row.
                readySince = now;
            }
            if (now - readySince < ResummonDelay)
            {
                return;
            }
            // A 60 s window starts at the first attempt after the last window expired; once three
            // attempts were made in it the watcher disarms with a message instead of trying again.
            if (now - windowStart > 60f)
            {
                windowStart = now;
                attemptsInWindow = 0;
            }
            if (attemptsInWindow >= MaxResummonsPerMinute)
            {
                Debug.LogWarning(Tag + "auto-resummon paused: the dragon was lost " + MaxResummonsPerMinute +
                                 " times within a minute. Shout its name (/s dragon) to call it.");
                wantDragon = false;
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "DragonLord keeps getting lost: shout its name to call it");
                }
                return;
            }
            attemptsInWindow++;
            nextAttempt = now + 6f;
            Debug.Log(Tag + string.Format("auto-resummon ({0}/{1} this minute), lost for {2:F1} s",
                                          attemptsInWindow, MaxResummonsPerMinute, now - lostAt));
            Player pl = Player.m_localPlayer;
            if (pl != null)
            {
                pl.Message(MessageHud.MessageType.Center, "DragonLord returns");
            }
            // The spot from PlayerReadyForResummon is published for the spawner during the call;
            // finally clears it even if the call throws.
            autoSummonInProgress = true;
            autoSummonPoint = spot;
            autoSummonPointSet = true;
            try
            {
                spawner.SummonOrRecall();
            }
            finally
            {
                autoSummonInProgress = false;
                autoSummonPointSet = false;
            }
        }

        private static void NoteResummonWait(string why, float now)
        {
            // Logs each change of reason; a null reason clears it silently.
            if (why != resummonWait)
            {
                resummonWait = why;
                if (why != null)
                {
                    Debug.Log(Tag + "auto-resummon waits: " + why);
                }
            }
            // Stuck waiting for the player to come out: say so once
            if (why != null && !resummonWaitTold && lostAt >= 0f && now - lostAt > ResummonTellAfter
                && (why == WaitIndoors || why == WaitNoGround))
            {
                // Shown once per loss, only after 12 s and only for the indoors and no-open-ground
                // reasons.
                resummonWaitTold = true;
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "DragonLord waits for you in the open");
                }
            }
        }

        /// <summary>Is the player outdoors on land, with open ground nearby for the dragon?</summary>
        private static bool PlayerReadyForResummon(out Vector3 spot, out string wait)
        {
            // Checks in order: alive and not teleporting, not in an interior, area loaded, not
            // swimming or on a ship, not sheltered, world ready; each failure gives its wait
            // reason.
            spot = Vector3.zero;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting())
            {
                wait = "the player is dead, respawning or teleporting";
                return false;
            }
            Vector3 pos = p.transform.position;
            if (Character.InInterior(pos))
            {
                wait = "the player is inside a dungeon";
                return false;
            }
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(pos))
            {
                wait = "the area around the player is still loading";
                return false;
            }
            if (p.IsSwimming() || p.GetControlledShip() != null || p.GetStandingOnShip() != null || p.IsAttachedToShip())
            {
                wait = "the player is swimming or on a ship";
                return false;
            }
            if (p.InShelter())
            {
                wait = WaitIndoors;
                return false;
            }
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                wait = "the world is not ready";
                return false;
            }
            if (buildMask == 0)
            {
                buildMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // The first bearing is the direction the player is facing; the rest
            // go round the compass. Spots under water or under buildings are skipped.
            Vector3 forward = p.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // Candidates lie at the configured spawn distance along each bearing; the first with
            // ground 0.5 m over water and no building piece in a 9 m radius capsule from 4.5 to 18
            // m above it wins.
            float dist = DragonLordPlugin.SpawnDistance.Value;
            for (int i = 0; i < ResummonBearings.Length; i++)
            {
                Vector3 flat = pos + Quaternion.Euler(0f, ResummonBearings[i], 0f) * forward * dist;
                float h;
                if (!zs.GetGroundHeight(flat, out h) || h < zs.m_waterLevel + 0.5f)
                {
                    continue;
                }
                Vector3 a = new Vector3(flat.x, h + 4.5f, flat.z);
                Vector3 b = new Vector3(flat.x, h + 18f, flat.z);
                if (buildMask != 0 && Physics.CheckCapsule(a, b, ResummonClearRadius, buildMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                spot = new Vector3(flat.x, h, flat.z);
                wait = null;
                return true;
            }
            wait = WaitNoGround;
            return false;
        }

        // ======================================================================
        //  The show
        //
        //  A flight owned by the brain: ridden, the dragon takes the reins for
        //  the whole show; unridden, the companion brain flies it. Up, a
        //  wind-up circle, lines of fire, an optional hover burn and an
        //  optional ring of fire. Every phase has a timeout.
        // ======================================================================

        // ---- Playing field -----------------------------------------------------

        private const float ShowFrontDistance = 34f;     // the line is this far from the player
        /// <summary>
        /// Each line's centre scatters up to this many metres round its front point.
        /// </summary>
        private const float ShowFrontJitter = 6f;        // per-line scatter
        /// <summary>
        /// Random tilt of a line across the front, in degrees each way.
        /// </summary>
        private const float ShowTiltMax = 45f;           // random tilt of the line
        private const float ShowAimAhead = 22f;          // fire goes this far ahead of the body
        private const float ShowRunSettle = 12f;         // run-in beyond the fire start
        private const float ShowRunOut = 8f;             // the pass ends this much past the fire
        private const float ShowMinLeg = 30f;
        private const float ShowFireKeepOut = 16f;       // never fire this close to the player
        private const float ShowPreyKeepOut = 5f;        // on a pass over an enemy
        private const float ShowPreyRadius = 42f;        // enemies this near may be the target
        private const float ShowPreyTiltMax = 60f;
        private const float ShowClimb = 17f;             // height above a pass between passes
        /// <summary>
        /// Distances over which the extra height before the fire start fades to zero, normal and
        /// for the dive.
        /// </summary>
        private const float ShowDescentLead = 45f;
        private const float ShowDiveLead = 56f;
        /// <summary>
        /// Largest sink rate in m/s for the fast show descents.
        /// </summary>
        private const float ShowFastDescent = 13f;
        private const float ShowWeave = 3.5f;            // the line shifts side to side along its length
        private const float ShowWeaveHz = 0.7f;
        /// <summary>
        /// Radius and degrees flown round the wind-up circle before the first line.
        /// </summary>
        private const float ShowCircleRadius = 46f;      // the wind-up circle
        private const float ShowCircleSweep = 150f;      // and its turn before the first pass
        private const float ShowStartLimit = 66f;        // a line may start no further out
        private const float ShowTurnBack = 58f;          // the dragon stays inside this of the player
        /// <summary>
        /// Number of random line candidates PickShowLine scores; each is tried in both directions
        /// except on a burn run.
        /// </summary>
        private const int ShowCandidates = 6;

        // ---- The clock ---------------------------------------------------------

        private const float ShowFlyOutTimeout = 9f;
        /// <summary>
        /// Phase time limits in seconds; ShowRingBudget is the time reserved for the ring when
        /// deciding to start it.
        /// </summary>
        private const float ShowTurnInTimeout = 6f;
        private const float ShowRunTimeout = 12f;
        private const float ShowRingBudget = 15f;
        private const float ShowRingTimeout = 18f;
        private const float ShowRingSweep = 380f;        // a little over one circle

        // ---- The hover burn and the sky fire -----------------------------------

        private const float ShowHoverDistance = 34f;
        /// <summary>
        /// The hover point lies 34 m from the anchor; the hover burn aims 16 m from it, for 4 s of
        /// fire.
        /// </summary>
        private const float ShowHoverShort = 16f;
        private const float ShowHoverSeconds = 4f;
        /// <summary>
        /// The sky plume starts 1.3 s in, points 80 degrees up and swings 38 degrees each way with
        /// a period of about 1.8 s.
        /// </summary>
        private const float ShowSkyFireDelay = 1.3f;
        private const float ShowSkyFireElevation = 80f;  // nearly straight up
        private const float ShowSkyFireSweep = 38f;      // degrees, each way across the zenith
        private const float ShowSkyFireHz = 0.556f;

        // ---- The burn run ------------------------------------------------------

        private const float BurnEnemyRadius = 20f;
        private const float BurnTimeout = 55f;
        private const float BurnReturnDistance = 50f;

        public bool ShowActive { get { return showActive; } }

        /// <summary>Keep the body still on the ground for a while.</summary>
        public void HoldStill(float seconds)
        {
            // Extends, never shortens, the hold, by at most 10 s per call.
            holdStillUntil = Mathf.Max(holdStillUntil, Time.time + Mathf.Clamp(seconds, 0f, 10f));
            forceThink = true;
        }

        /// <summary>
        /// Starts the show, ridden or unridden. Returns false with a refusal
        /// message when it cannot start.
        /// </summary>
        public bool BeginShow(out string refusal)
        {
            // A normal show, with the sky fire and the grand roar.
            return BeginShow(out refusal, false);
        }

        private bool BeginShow(out string refusal, bool burnRun)
        {
            refusal = null;
            // A show already running counts as started. Refusals in order: feature off, still
            // arriving, in a dive bomb, fault pause, no breath.
            if (showActive)
            {
                return true;
            }
            if (!Enabled)
            {
                refusal = "the companion AI is switched off";
                return false;
            }
            if (mount == null || tf == null || !mount.summonFinished ||
                mount.currentState == DragonLordMount.MountState.Summoning)
            {
                refusal = "still arriving";
                return false;
            }
            if (mount.DiveBombActive)
            {
                refusal = "is in the middle of a dive";
                return false;
            }
            if (Time.time < faultUntil)
            {
                refusal = "can't right now";
                return false;
            }
            if (!DragonBreath.Enabled || mount.breath == null)
            {
                refusal = "has no flame ([Features] FlameBreath is switched off)";
                return false;
            }
            try
            {
                RefreshPlayer();
                if (!playerOk)
                {
                    refusal = "can't right now";
                    return false;
                }
                float now = Time.time;
                bool ridden = mount.HasRider;
                if (ridden)
                {
                    // A rider landing gives the reins back first
                    if (riderLanding)
                    {
                        // A rider landing hands its reins back before the show takes them.
                        CancelRiderLanding("the show begins", null);
                    }
                    // The dragon takes the reins for the whole ride
                    mount.SetReins(true, false);
                    // The show needs the full reins, not the piloting-only kind a rider landing
                    // uses; otherwise it refuses.
                    if (!mount.ReinsTaken || mount.ReinsPilotOnly)
                    {
                        refusal = "can't right now";
                        return false;
                    }
                    // Measurement restarts from the body's velocity, since the brain was not
                    // sampling while ridden.
                    hasLastPos = false;
                    velMeasured = body != null ? body.linearVelocity : Vector3.zero;
                    Vector3 v = velMeasured;
                    v.y = 0f;
                    speedFlat = v.magnitude;
                    fwdFlat = FwdFlat();
                    clearanceTime = -10f;
                }
                DragonLordMount.MountState state = mount.currentState;
                // Grounded and Mounted start on the ground, where the sky fire plays before
                // take-off.
                bool groundCast = state == DragonLordMount.MountState.Grounded ||
                                  state == DragonLordMount.MountState.Mounted;
                showActive = true;
                showRidden = ridden;
                showStart = now;
                showEnd = now + ShowOpeningRoar + 20f;          // rewritten once it is really in the air
                showClockRunning = false;
                // Take-off delay on the ground: the sky fire delay plus its length plus 0.3 s, 5.2
                // s with the defaults, or just the opening roar without sky fire. The end gets 20
                // s more until ShowOnAirborne sets the real clock.
                float extra = ShowSkyFireSeconds > 0.05f ? ShowSkyFireDelay + Mathf.Clamp(ShowSkyFireSeconds, 0f, 8f) + 0.3f : ShowOpeningRoar;
                showEnd = now + extra + 20f;
                showTakeoffAt = groundCast ? now + extra : now;
                showSkyStart = now + ShowSkyFireDelay;
                showSkyDone = ShowSkyFireSeconds <= 0.05f;
                showBurn = false;
                showPhase = ShowPhase.Open;
                showPhaseStart = now;
                // Hover and ring are rolled once here.
                showWantHover = UnityEngine.Random.value < ShowHoverChance;
                showWantRing = UnityEngine.Random.value < ShowRingChance;
                showHoverDone = false;
                showRingDone = false;
                showPasses = 0;
                showFireSeconds = 0f;
                showFiring = false;
                showAiming = false;
                showRollPending = false;
                showDive = false;
                showHasLastDir = false;
                showPrey = null;
                showLastPrey = null;
                showPreyPass = false;
                // Ridden, the anchor is the ground under the dragon; unridden it is the player,
                // and DoShow keeps it on the player.
                showAnchor = ridden ? ShowGroundBelow(tf.position) : playerPos;
                showFront = ShowLookDirection();
                // ShowBoost stays on until EndShow or a fault reset.
                if (mount.breath != null)
                {
                    mount.breath.ShowBoost = true;
                    mount.breath.SuppressWorldDamage = false;
                }
                // A burn run opens with a plain roar; a show with the grand roar, and an unridden
                // dragon on the ground holds still for the sky fire.
                if (burnRun)
                {
                    mount.Roar();
                }
                else
                {
                    mount.GrandRoar();
                    if (!ridden && groundCast)
                    {
                        HoldStill(extra);
                    }
                }
                forceThink = true;
                Debug.Log(Tag + string.Format(
                    "SHOW start ({0}, {1}): {2:F0} s, line of fire {3:F0} m, hover burn {4}, ring of fire {5}, keep-alive radius {6:F0} m",
                    ridden ? "rider aboard: the dragon takes the reins" : "unridden, order " + order,
                    groundCast ? "from the ground" : "in the air",
                    Mathf.Clamp(ShowSeconds, 10f, 300f), ShowFireHalf() * 2f, showWantHover ? "yes" : "no",
                    showWantRing ? "yes" : "no", KeepRadius()));
                return true;
            }
            catch (Exception ex)
            {
                OnFault("BeginShow", ex);
                refusal = "can't right now";
                return false;
            }
        }

        /// <summary>
        /// Ends the show. A ridden dragon gives the reins back to its rider;
        /// unridden, the brain picks its next activity.
        /// </summary>
        public void EndShow(string why)
        {
            // showActive is cleared before any output is touched, so GoOff, which ends an active
            // show, does not call back into EndShow.
            if (!showActive)
            {
                return;
            }
            bool ridden = showRidden;
            bool wasBurn = showBurn;
            showActive = false;
            showRidden = false;
            showBurn = false;
            try
            {
                ShowStopOutputs();
                if (mount != null && mount.breath != null)
                {
                    mount.breath.ShowBoost = false;
                    mount.breath.SuppressWorldDamage = false;
                }
                // Ridden: full reins go back and the brain goes Off as Ridden. Unridden: altitude
                // smoothing restarts and the next frame thinks.
                if (ridden)
                {
                    if (mount != null && mount.ReinsTaken && !mount.ReinsPilotOnly)
                    {
                        mount.SetReins(false, false);
                    }
                    GoOff("the show is over: " + why, "Ridden");
                }
                else
                {
                    if (tf != null)
                    {
                        ResetAlt();
                    }
                    forceThink = true;
                }
                Debug.Log(Tag + string.Format("SHOW end: {0} ({1} pass(es), {2:F1} s of fire in {3:F0} s{4})",
                    why, showPasses, showFireSeconds, Time.time - showStart,
                    ridden ? ", reins back to the rider" : ", order " + order));
                // DragonShouts learns whether the show was ridden and whether it was a burn run.
                DragonShouts.OnShowEnded(ridden, wasBurn);
            }
            catch (Exception ex)
            {
                OnFault("EndShow", ex);
            }
        }

        private string ShowStatus()
        {
            // Burn runs report their own phases.
            if (showBurn)
            {
                return showPhase == ShowPhase.Run ? "Burning it" : showPhase == ShowPhase.Return ? "Coming back" : "Burn run";
            }
            switch (showPhase)
            {
                case ShowPhase.Ring: return "Dracarys: ring of fire";
                case ShowPhase.Run:
                case ShowPhase.HoverBurn: return "Dracarys: burning";
                default: return "Dracarys";
            }
        }

        /// <summary>Drops the show after a fault without calling back into the show logic.</summary>
        private void ShowFaultReset()
        {
            // Flags go first; outputs are released only when a show was active, directly on the
            // breath and mount rather than through ShowFire.
            bool wasActive = showActive;
            bool wasRidden = showRidden;
            showActive = false;
            showRidden = false;
            showFiring = false;
            showAiming = false;
            if (!wasActive || mount == null)
            {
                return;
            }
            if (mount.breath != null)
            {
                mount.breath.SetFiring(false, Vector3.zero);
                mount.breath.ShowBoost = false;
                mount.breath.SuppressWorldDamage = false;
            }
            mount.SetAim(false, Vector3.zero);
            if (wasRidden && mount.ReinsTaken && !mount.ReinsPilotOnly)
            {
                mount.SetReins(false, false);
            }
        }

        // ======================================================================
        //  Show: ridden
        // ======================================================================

        /// <summary>Frame update while a show owns a rider's body.</summary>
        private void UpdateRiddenShow()
        {
            float now = Time.time;
            // Ends when the reins were lost or became pilot-only, or the feature is off; flight
            // keys end it after the first 0.4 s.
            if (!Enabled || !mount.ReinsTaken || mount.ReinsPilotOnly)
            {
                EndShow("the reins are no longer the dragon's");
                return;
            }
            if (now - showStart > ShowKeyGrace && DragonLordMount.RiderFlightKeyDown())
            {
                EndShow("the rider took the controls");
                return;
            }
            DragonLordMount.MountState state = mount.currentState;
            if (state == DragonLordMount.MountState.Mounted)
            {
                // Still on the ground: the sky fire plays, then the takeoff
                ShowSkyFire(Time.deltaTime, now);
                // From showTakeoffAt each grounded frame asks the mount to take off; a refusal
                // ends the show.
                if (now >= showTakeoffAt && !mount.TakeOff())
                {
                    EndShow("it could not take off");
                }
                return;
            }
            // Any state other than Mounted or Flying ends it.
            if (state != DragonLordMount.MountState.Flying)
            {
                EndShow("state " + state);
                return;
            }
            float dt = Time.deltaTime;
            if (dt < 0.0001f)
            {
                return;
            }
            if (dt > 0.1f)
            {
                dt = 0.1f;
            }
            RefreshPlayer();
            if (!playerOk)
            {
                EndShow(pauseReason);
                return;
            }
            UpdateKinematics(dt);
            fwdFlat = FwdFlat();
            // The ridden show still runs as the Show activity so DoShow, the status text and the
            // exit actions apply.
            if (activity != Activity.Show)
            {
                SetActivity(Activity.Show, "the show (rider aboard)");
            }
            pilot = new DragonPilotInput();
            DoShow(dt, now);
            // Pilot input goes out only while the show is on and the body still flies.
            if (showActive && mount.currentState == DragonLordMount.MountState.Flying)
            {
                mount.SetPilot(pilot);
            }
        }

        // ======================================================================
        //  Show: flight
        // ======================================================================

        private void ShowOnAirborne(float now)
        {
            // Runs once per show, on the first airborne DoShow frame: the real ShowSeconds clock
            // starts then, so time on the ground does not count.
            if (!showActive || showClockRunning)
            {
                return;
            }
            showClockRunning = true;
            showEnd = now + Mathf.Clamp(ShowSeconds, 10f, 300f);
            if (showPhase == ShowPhase.Open)
            {
                showPhaseStart = now;
            }
        }

        private void SetShowPhase(ShowPhase next, float now)
        {
            // Each change restarts the phase timer and re-arms thrust. Breath world damage is
            // suppressed in the hover burn and the ring, and the breath stops for every phase that
            // does not fire.
            Debug.Log(Tag + string.Format("show: {0} -> {1} at {2:F0} s ({3:F0} m from the player, {4:F0} m/s, clearance {5:F0} m)",
                showPhase, next, now - showStart, FlatDistance(tf.position, showAnchor), speedFlat, Clearance(now, false)));
            showPhase = next;
            showPhaseStart = now;
            thrustOk = true;
            // The hover burn and the ring fire close around the player: no world damage there
            if (mount.breath != null)
            {
                mount.breath.SuppressWorldDamage = next == ShowPhase.HoverBurn || next == ShowPhase.Ring;
            }
            if (next != ShowPhase.Run && next != ShowPhase.HoverBurn && next != ShowPhase.Ring)
            {
                ShowFire(false, Vector3.zero, false);
            }
        }

        private void DoShow(float dt, float now)
        {
            // Holds station if the show ended but the activity has not changed yet.
            if (!showActive)
            {
                DoHold(dt, now);
                return;
            }
            ShowOnAirborne(now);
            // A burn run restarts its phase timer on its first airborne frame, so the fly-out
            // timeout does not run during the take-off.
            if (showBurn && !showBurnAirborne)
            {
                showBurnAirborne = true;
                showPhaseStart = now;
            }
            if (!showRidden)
            {
                showAnchor = playerPos;
            }
            float left = showEnd - now;
            // Hard stop 25 s past the end time, whatever the phase.
            if (left < -25f)
            {
                FinishShow("it ran over its time");
                return;
            }
            switch (showPhase)
            {
                case ShowPhase.Open:
                    ShowOpen(dt, now);
                    break;
                case ShowPhase.Circle:
                    ShowCircle(dt, now);
                    break;
                case ShowPhase.FlyOut:
                    // Time runs out only at the start of a fly-out: a pending ring still plays,
                    // otherwise the show closes.
                    if (left <= 0f)
                    {
                        if (showBurn)
                        {
                            FinishShow("the burn run ran out of time");
                        }
                        else if (showWantRing && !showRingDone)
                        {
                            StartShowRing(now);
                        }
                        else
                        {
                            FinishShow("the time is up");
                        }
                    }
                    else
                    {
                        ShowFlyOut(dt, now);
                    }
                    break;
                case ShowPhase.TurnIn:
                    ShowTurnIn(dt, now);
                    break;
                case ShowPhase.Run:
                    ShowRun(dt, now);
                    break;
                case ShowPhase.HoverGo:
                    ShowHoverGo(dt, now);
                    break;
                case ShowPhase.HoverBurn:
                    ShowHoverBurn(dt, now);
                    break;
                case ShowPhase.Return:
                    ShowReturn(dt, now);
                    break;
                default:
                    ShowRing(dt, now);
                    break;
            }
        }

        /// <summary>
        /// A closing roar, then EndShow.
        /// </summary>
        private void FinishShow(string why)
        {
            if (mount != null)
            {
                mount.Roar();                 // one roar to close the show
            }
            EndShow(why);
        }

        private void ShowOnGround(float dt, float now)
        {
            if (!showActive || showBurn)
            {
                return;                        // the burn run has no sky fire
            }
            ShowSkyFire(dt, now);
        }

        /// <summary>
        /// The intro plume pointed into the sky, swept left and right across the
        /// zenith. Returns true while the plume is still wanted.
        /// </summary>
        private bool ShowSkyFire(float dt, float now)
        {
            if (showSkyDone)
            {
                return false;
            }
            // Over once its length has passed, or at once without breath; the plume stays off
            // until showSkyStart.
            float len = Mathf.Clamp(ShowSkyFireSeconds, 0f, 8f);
            float t = now - showSkyStart;
            if (len <= 0.05f || t > len || mount.breath == null || !DragonBreath.Enabled)
            {
                showSkyDone = true;
                ShowFire(false, Vector3.zero, false);
                if (len > 0.05f)
                {
                    Debug.Log(Tag + string.Format("show: the fire into the sky is over ({0:F1} s)", Mathf.Max(0f, Mathf.Min(t, len))));
                }
                return false;
            }
            // Sideways swing of 38 sin(2 pi 0.556 t) degrees, a period of about 1.8 s.
            float sweep = t > 0f ? ShowSkyFireSweep * Mathf.Sin(t * 2f * Mathf.PI * ShowSkyFireHz) : 0f;
            Vector3 front = FwdFlat();
            // right is the flat right of the heading; the aim tilts 80 degrees up from the heading
            // and swings in the plane of up and right.
            Vector3 right = new Vector3(front.z, 0f, -front.x);
            float elev = ShowSkyFireElevation * Mathf.Deg2Rad;
            float swRad = sweep * Mathf.Deg2Rad;
            Vector3 aim = front * Mathf.Cos(elev) + (Vector3.up * Mathf.Cos(swRad) + right * Mathf.Sin(swRad)) * Mathf.Sin(elev);
            // Paused during a barrel roll; world damage is always suppressed for the plume.
            bool want = t > 0f && !mount.IsRolling;
            if (mount.breath != null)
            {
                mount.breath.SuppressWorldDamage = true;
            }
            ShowFire(want, aim, true);
            if (want)
            {
                showFireSeconds += dt;
            }
            return true;
        }

        // ======================================================================
        //  Show: phases
        // ======================================================================

        /// <summary>Up over the anchor first, then into the wind-up circle.</summary>
        private void ShowOpen(float dt, float now)
        {
            UpdateLookahead(now, fwdFlat, 20f, 8f);
            // Climbs to 17 m over the anchor (ShowHeight plus 6) while braking; once the plume is
            // over, the circle starts after 1 s with 6 m of clearance, or after 4 s.
            PlanAltitude(showAnchor.y + ShowHeight + 6f, 8f, dt);
            pilot.brake = speedFlat > 4f;
            float t = now - showPhaseStart;
            bool fired = ShowSkyFire(dt, now);
            if (!fired && ((t > 1f && Clearance(now, true) > 6f) || t > 4f))
            {
                ShowBeginOrbit(showAnchor);
                SetShowPhase(ShowPhase.Circle, now);
            }
        }

        /// <summary>Circling above the anchor before the first pass.</summary>
        private void ShowCircle(float dt, float now)
        {
            // Radius min(46, 0.36 of the keep-alive radius), 43.2 m at 120 m; height is the dive
            // height, 34 m over the anchor.
            float radius = ShowLimit(ShowCircleRadius, 0.36f);
            Vector3 toGoal;
            float v, rho, theta;
            ShowOrbit(radius, ShowSpeed * 0.85f, out toGoal, out v, out rho, out theta);
            UpdateLookaheadOrbit(now, radius, toGoal, 8f);
            PlanAltitude(showAnchor.y + Mathf.Max(ShowDiveHeight, ShowHeight + 4f), 8f, dt);
            ShowSteer(toGoal, Mathf.Min(v, Mathf.Max(laSpeedCap, 6f)));
            pilot.attackRun = true;
            if (rho >= 2f)
            {
                // Only progress in the orbit direction counts, and DeltaAngle handles the wrap at
                // 180 degrees; the first line, the dive, is picked after 150 degrees or 10 s.
                if (showHasTheta)
                {
                    float dth = Mathf.DeltaAngle(showTheta * Mathf.Rad2Deg, theta * Mathf.Rad2Deg);
                    if (dth * orbitDir > 0f)
                    {
                        showSwept += Mathf.Abs(dth);
                    }
                }
                showTheta = theta;
                showHasTheta = true;
            }
            if (showSwept >= ShowCircleSweep || now - showPhaseStart > 10f)
            {
                PickShowLine(true);
                SetShowPhase(ShowPhase.FlyOut, now);
            }
        }

        /// <summary>Flying out to the start of the line of fire.</summary>
        private void ShowFlyOut(float dt, float now)
        {
            Vector3 pos = tf.position;
            // The line re-centres on a living prey every frame.
            ShowTrackPrey();
            // The start point lies showRunIn before the centre along the line.
            Vector3 from = showCenter - showDir * showRunIn;
            float dist = FlatDistance(pos, from);
            Vector3 toGoal = FlatDir(from - pos);
            if (toGoal.sqrMagnitude < 0.01f)
            {
                toGoal = fwdFlat;
            }
            Vector3 course = ShowKeepClose(toGoal, pos);
            UpdateLookahead(now, course, Mathf.Max(dist, 20f), 8f);
            PlanAltitude(showCenter.y + ShowHeight + ShowTopAbovePass(), 8f, dt);
            float v = ShowSpeed * 0.85f;
            float home = FlatDistance(pos, showAnchor);
            // Beyond the turn-back distance and flying away from the anchor, speed drops to 55
            // percent.
            if (home > ShowTurnBackDistance() && Vector3.Dot(fwdFlat, FlatDir(pos - showAnchor)) > 0.2f)
            {
                v *= 0.55f;       // slow down while heading out beyond the turn-back distance
            }
            ShowSteer(course, Mathf.Min(v, Mathf.Max(laSpeedCap, 6f)));
            pilot.attackRun = true;
            // The pending roll is asked for after 0.5 s above 14 m/s; if the mount keeps refusing
            // it is dropped after 2.5 s.
            if (showRollPending && ShowRolls && now - showPhaseStart > 0.5f && speedFlat > 14f)
            {
                if (mount.RequestBarrelRoll(UnityEngine.Random.value < 0.5f ? 1 : -1, "the show"))
                {
                    showRollPending = false;
                }
                else if (now - showPhaseStart > 2.5f)
                {
                    showRollPending = false;
                }
            }
            bool timeout = now - showPhaseStart > ShowFlyOutTimeout;
            // Within 16 m of the start, or after 9 s, the turn-in begins from wherever the dragon
            // is.
            if (dist < 16f || timeout)
            {
                if (timeout)
                {
                    Debug.Log(Tag + string.Format("show: the start of the line was not reached in {0:F0} s ({1:F0} m off): turning in from here",
                        ShowFlyOutTimeout, dist));
                }
                showRollPending = false;
                SetShowPhase(ShowPhase.TurnIn, now);
            }
        }

        /// <summary>Turning onto the line; the run starts once the nose is on it.</summary>
        private void ShowTurnIn(float dt, float now)
        {
            Vector3 pos = tf.position;
            ShowTrackPrey();
            Vector3 toGoal = FlatDir(showCenter - pos);
            if (toGoal.sqrMagnitude < 0.01f)
            {
                toGoal = fwdFlat;
            }
            float angle = Vector3.Angle(fwdFlat, toGoal);
            float dist = FlatDistance(pos, showCenter);
            UpdateLookahead(now, toGoal, Mathf.Max(dist, 20f), 6f);
            // Roughly facing the centre, the height falls toward the pass height as the distance
            // to the fire start shrinks, with the fast descent; otherwise it keeps the top height.
            if (angle < 90f)
            {
                float offset = ShowHeightAbovePass(Mathf.Max(0f, dist - ShowFireStart()));
                PlanAltitude(showCenter.y + ShowHeight + offset, 6f, dt, ShowFastDescent, 0.5f);
            }
            else
            {
                PlanAltitude(showCenter.y + ShowHeight + ShowTopAbovePass(), 8f, dt);
            }
            ShowSteer(ShowKeepClose(toGoal, pos), Mathf.Min(ShowSpeed * 0.5f, Mathf.Max(laSpeedCap, 6f)));
            pilot.attackRun = true;
            bool timeout = now - showPhaseStart > ShowTurnInTimeout;
            // The run begins with the nose within 20 degrees of the centre or after 6 s; the run
            // direction becomes the actual line from here to the centre, and showRunIn its actual
            // length.
            if (angle < 20f || timeout)
            {
                if (timeout)
                {
                    Debug.Log(Tag + string.Format("show: the turn was not finished in {0:F0} s (nose {1:F0} deg off the spot): running from here",
                        ShowTurnInTimeout, angle));
                }
                showDir = toGoal;
                showRunIn = dist;
                showLastDir = showDir;
                showHasLastDir = true;
                showLineBurned = 0f;
                showLineFrom = float.MaxValue;
                showLineTo = float.MinValue;
                Debug.Log(Tag + string.Format("show: pass {0}{1}: {2:F0} m to the spot, from {3:F0} m up, the spot {4:F0} m from the player",
                    showPasses + 1, showDive ? " (the dive)" : "", dist, pos.y - showCenter.y,
                    FlatDistance(showCenter, showAnchor)));
                SetShowPhase(ShowPhase.Run, now);
            }
        }

        /// <summary>
        /// The line of fire: the breath aimed at the ground ahead along the line,
        /// weaving side to side. The pass is over once past the overshoot.
        /// </summary>
        private void ShowRun(float dt, float now)
        {
            Vector3 pos = tf.position;
            // Before any fire and while farther than the fire start from the centre, a living prey
            // moves the centre and the run direction; after that the line is fixed.
            if (showLineFrom == float.MaxValue && FlatDistance(pos, showCenter) > ShowFireStart() && ShowTrackPrey())
            {
                Vector3 d = FlatDir(showCenter - pos);
                if (d.sqrMagnitude > 0.01f)
                {
                    showDir = d;        // follow a moving prey until the fire starts
                }
            }
            float along;
            float across;
            ShowAlongAcross(pos, out along, out across);
            bool timeout = now - showPhaseStart > ShowRunTimeout;
            // The pass ends 13 m past the centre (half the fire line, less the aim-ahead, plus the
            // run-out) or after 12 s.
            if (along > showOvershoot || timeout)
            {
                if (timeout)
                {
                    Debug.Log(Tag + string.Format("show: the run was not finished in {0:F0} s (along {1:F0} m, {2:F0} m off the line)",
                        ShowRunTimeout, along, across));
                }
                NextAfterShowRun(now);
                return;
            }
            Vector3 goal = showCenter + showDir * (along + 30f);
            Vector3 toGoal = FlatDir(goal - pos);
            if (toGoal.sqrMagnitude < 0.01f)
            {
                toGoal = showDir;
            }
            UpdateLookahead(now, toGoal, 45f, 6f);
            float floorY = showCenter.y + ShowHeight;
            // remaining is the distance to where the fire starts, 49 m before the centre by
            // default, and the extra height fades to zero 6 m before it; 100 m before the centre,
            // remaining is 51 m and the full 17 m applies.
            float remaining = Mathf.Max(0f, -ShowFireStart() - along);
            float offset = ShowHeightAbovePass(remaining);
            PlanAltitude(floorY + offset, 6f, dt, ShowFastDescent, 0.5f);
            float v = showDive ? Mathf.Max(ShowDiveSpeed, 10f) : Mathf.Max(ShowSpeed, 8f);
            Steer(toGoal, Mathf.Min(v, Mathf.Max(laSpeedCap, 6f)), true);
            pilot.attackRun = true;
            Vector3 side = new Vector3(-showDir.z, 0f, showDir.x);
            float weave = Mathf.Sin((now - showPhaseStart) * 2f * Mathf.PI * ShowWeaveHz) * ShowWeave;
            Vector3 origin = mount.breath != null ? mount.breath.Origin : pos + Vector3.up * 4f;
            float range = BreathRange() * 0.98f;
            // aheadW is the along position aimed at, 22 m ahead of the body; fire is allowed while
            // it lies within half the fire line of the centre, so the body is between 49 m before
            // the centre and 5 m past it.
            float aheadW = along + ShowAimAhead;
            Vector3 aimPoint = showCenter;
            Vector3 aim = fwdFlat;
            float aimDist = float.MaxValue;
            float aimAlong = aheadW;
            // An aim point out of breath range is pulled 5.5 m back toward the body, at most
            // twice.
            for (int i = 0; i < 3 && aimDist > range; i++)
            {
                aimAlong = aheadW - i * 5.5f;
                aimPoint = ShowGroundBelow(showCenter + showDir * aimAlong + side * weave);
                Vector3 toAim = aimPoint - origin;
                aimDist = toAim.magnitude;
                aim = aimDist > 0.1f ? toAim / aimDist : fwdFlat;
            }
            float fireHalf = ShowFireHalf();
            // An aim point still out of reach stops the fire unless the obstacle probe saw
            // something ahead.
            bool blocked = aimDist > range && laObstacleTopY == float.MinValue;
            // Also required: within 10 m of the line, nose within 25 degrees of it, the aim point
            // at least 16 m from the anchor (5 m on a pass over prey), and no barrel roll.
            bool want = across < 10f &&
                        Vector3.Angle(fwdFlat, showDir) < 25f &&
                        aheadW >= -fireHalf && aheadW <= fireHalf &&
                        !blocked &&
                        FlatDistance(aimPoint, showAnchor) >= (showPreyPass ? ShowPreyKeepOut : ShowFireKeepOut) &&
                        !mount.IsRolling;
            if (mount.breath != null)
            {
                // A pass over an enemy near the player does no world damage close to the player
                mount.breath.SuppressWorldDamage = showPreyPass && FlatDistance(aimPoint, showAnchor) < ShowFireKeepOut;
            }
            ShowFire(want, aim, true);
            if (want)
            {
                showFireSeconds += dt;
                // The burned stretch is tracked in along positions of the aim point.
                showLineFrom = Mathf.Min(showLineFrom, aimAlong);
                showLineTo = Mathf.Max(showLineTo, aimAlong);
                showLineBurned = showLineTo - showLineFrom;
            }
        }

        /// <summary>One pass done; pick what is left of the show.</summary>
        private void NextAfterShowRun(float now)
        {
            showPasses++;
            Debug.Log(Tag + string.Format("show: pass {0} done: {1:F0} m of ground burned{2}{3}", showPasses,
                showLineBurned, showDive ? " (the dive)" : "",
                showPreyPass ? (showPrey != null && !showPrey.IsDead() ? ", the enemy lives" : ", the enemy is dead or gone") : ""));
            showDive = false;
            ShowFire(false, Vector3.zero, false);
            // Even passes roar; odd passes ask for a barrel roll on the next fly-out.
            if (showPasses % 2 == 0)
            {
                mount.Roar();
            }
            else
            {
                // Every other pass a barrel roll on the way out
                showRollPending = true;
            }
            if (showBurn)
            {
                // More passes while enemies remain at the spot, within the pass limit and the time
                int unused;
                // A burn run goes on while under the pass limit, with more than 8 s left and an
                // enemy still within 20 m of the spot; otherwise it flies back.
                bool more = showPasses < Mathf.Clamp(Mathf.RoundToInt(BurnMaxPasses), 1, 8) &&
                            showEnd - now > 8f && PickShowPrey(showBurnSpot, BurnEnemyRadius, out unused) != null;
                if (!more)
                {
                    SetShowPhase(ShowPhase.Return, now);
                }
                else
                {
                    PickShowLine(false);
                    SetShowPhase(ShowPhase.FlyOut, now);
                }
                return;
            }
            float left = showEnd - now;
            // Ring cost: its budget plus the time to fly from the current radius to the ring,
            // ignoring the first 12 m. 60 m from the anchor at 24 m/s adds (36 - 12) / 24 = 1 s,
            // so 16 s.
            float ringCost = ShowRingBudget +
                             Mathf.Max(0f, Mathf.Abs(FlatDistance(tf.position, showAnchor) - ShowRingRadius) - 12f)
                             / Mathf.Max(ShowSpeed, 8f);
            if (showWantRing && !showRingDone && left <= ringCost)
            {
                StartShowRing(now);
                return;
            }
            // The hover burn starts when 29 s or less are left, or 24 s if no ring follows.
            if (showWantHover && !showHoverDone && left <= (showWantRing ? 29f : 24f))
            {
                showBearing = FlatDir(tf.position - showAnchor);
                if (showBearing.sqrMagnitude < 0.01f)
                {
                    showBearing = -fwdFlat;
                }
                showHoverFire = 0f;
                SetShowPhase(ShowPhase.HoverGo, now);
                return;
            }
            // With 2 s or less left no new line starts.
            if (left <= 2f)
            {
                FinishShow("the time is up");
                return;
            }
            PickShowLine(false);
            SetShowPhase(ShowPhase.FlyOut, now);
        }

        /// <summary>The burn run is over: fly back to the player.</summary>
        private void ShowReturn(float dt, float now)
        {
            // Flies home at the top height, slowing while still facing away; done within 50 m of
            // the anchor or after 9 s.
            Vector3 pos = tf.position;
            float dist = FlatDistance(pos, showAnchor);
            Vector3 toGoal = FlatDir(showAnchor - pos);
            if (toGoal.sqrMagnitude < 0.01f)
            {
                toGoal = fwdFlat;
            }
            UpdateLookahead(now, toGoal, Mathf.Max(dist, 20f), 8f);
            PlanAltitude(showAnchor.y + ShowHeight + ShowClimb, 8f, dt);
            float v = ShowSpeed * 0.85f;
            if (Vector3.Dot(fwdFlat, toGoal) < -0.2f)
            {
                v *= 0.55f;
            }
            ShowSteer(toGoal, Mathf.Min(v, Mathf.Max(laSpeedCap, 6f)));
            pilot.attackRun = true;
            if (dist < BurnReturnDistance || now - showPhaseStart > 9f)
            {
                FinishShow(showPasses > 1 ? "the burn run is done (" + showPasses + " passes)" : "the burn run is done");
            }
        }

        /// <summary>Out from the anchor to the hover point.</summary>
        private void ShowHoverGo(float dt, float now)
        {
            Vector3 pos = tf.position;
            // The hover point is 34 m from the anchor on the side the dragon was; it slows as it
            // nears and faces the anchor inside 6 m.
            Vector3 goal = showAnchor + showBearing * ShowHoverDistance;
            Vector3 toGoal = FlatDir(goal - pos);
            float dist = FlatDistance(pos, goal);
            Vector3 toSpot = FlatDir(showAnchor - pos);
            UpdateLookahead(now, toGoal.sqrMagnitude > 0.01f ? toGoal : fwdFlat, Mathf.Max(dist, 12f), 6f);
            PlanAltitude(showAnchor.y + ShowHeight, 6f, dt);
            if (dist > 6f)
            {
                float vArrive = Mathf.Clamp(ArriveGain() * (dist - 2f), MinApproachSpeed, ShowSpeed);
                Steer(toGoal, Mathf.Min(vArrive, Mathf.Max(laSpeedCap, 2f)), false);
            }
            else
            {
                Face(toSpot);
                pilot.brake = speedFlat > 4f;
            }
            float off = toSpot.sqrMagnitude > 0.01f ? Vector3.Angle(fwdFlat, toSpot) : 0f;
            bool timeout = now - showPhaseStart > 8f;
            // The burn starts once near, slow and facing the anchor within 30 degrees, or after 8
            // s; timing out more than 15 m off skips the hover.
            if ((dist < 6f && speedFlat < 5f && off < 30f) || timeout)
            {
                if (timeout && dist > 15f)
                {
                    showHoverDone = true;
                    Debug.Log(Tag + string.Format("show: the hover point was not reached ({0:F0} m off): skipped", dist));
                    ShowAfterHover(now);
                    return;
                }
                SetShowPhase(ShowPhase.HoverBurn, now);
            }
        }

        /// <summary>Hovering and firing down at the ground around the anchor.</summary>
        private void ShowHoverBurn(float dt, float now)
        {
            Vector3 pos = tf.position;
            Vector3 toSpot = FlatDir(showAnchor - pos);
            UpdateLookahead(now, toSpot.sqrMagnitude > 0.01f ? toSpot : fwdFlat, 12f, 6f);
            PlanAltitude(showAnchor.y + ShowHeight, 6f, dt);
            Face(toSpot);
            pilot.brake = speedFlat > 4f;
            // The aim sweeps 20 degrees each way at 0.25 Hz round the outward bearing, on the
            // ground 16 m from the anchor.
            float sweep = 20f * Mathf.Sin((now - showPhaseStart) * 2f * Mathf.PI * 0.25f);
            Vector3 outward = FlatDir(pos - showAnchor);
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = showBearing;
            }
            Vector3 aimPoint = ShowGroundBelow(showAnchor + Quaternion.AngleAxis(sweep, Vector3.up) * outward * ShowHoverShort);
            Vector3 origin = mount.breath != null ? mount.breath.Origin : pos + Vector3.up * 4f;
            Vector3 toAim = aimPoint - origin;
            float aimDist = toAim.magnitude;
            Vector3 aim = aimDist > 0.1f ? toAim / aimDist : fwdFlat;
            bool facing = toSpot.sqrMagnitude < 0.01f || Vector3.Angle(fwdFlat, toSpot) < 30f;
            // Fires only while facing the anchor within 30 degrees and with the aim in breath
            // range; the burn ends after 4 s of fire or 7 s.
            bool want = facing && aimDist <= BreathRange() * 0.98f && !mount.IsRolling;
            ShowFire(want, aim, true);
            if (want)
            {
                showHoverFire += dt;
                showFireSeconds += dt;
            }
            if (showHoverFire >= ShowHoverSeconds || now - showPhaseStart > 7f)
            {
                showHoverDone = true;
                ShowAfterHover(now);
            }
        }

        private void ShowAfterHover(float now)
        {
            // Ring if it fits in its budget, else finish with 2 s or less left, else another line.
            float left = showEnd - now;
            if (showWantRing && !showRingDone && left <= ShowRingBudget)
            {
                StartShowRing(now);
            }
            else if (left <= 2f)
            {
                FinishShow("the time is up");
            }
            else
            {
                PickShowLine(false);
                SetShowPhase(ShowPhase.FlyOut, now);
            }
        }

        // ======================================================================
        //  Show: the ring of fire
        // ======================================================================

        private void StartShowRing(float now)
        {
            // The ring is centred on the anchor at this moment and keeps that centre; the orbit
            // direction follows the heading.
            showRingCenter = showAnchor;
            ShowBeginOrbit(showRingCenter);
            ResetAlt();
            mount.Roar();
            SetShowPhase(ShowPhase.Ring, now);
        }

        /// <summary>
        /// Circles the anchor, aiming the breath at the ground just outside the
        /// circle ahead, so the fire walks round as the dragon turns. Only the
        /// part flown on the circle and facing along it fires and counts as swept.
        /// </summary>
        private void ShowRing(float dt, float now)
        {
            Vector3 pos = tf.position;
            // Radius clamped to 16..40 m; height is ShowHeight over the ring centre, with the fast
            // descent.
            float radius = Mathf.Clamp(ShowRingRadius, 16f, 40f);
            Vector3 toGoal;
            float v, rho, theta;
            ShowOrbit(radius, ShowSpeed, out toGoal, out v, out rho, out theta);
            UpdateLookaheadOrbit(now, radius, toGoal, 6f);
            v = Mathf.Min(v, Mathf.Max(laSpeedCap, 4f));
            PlanAltitude(showRingCenter.y + ShowHeight, 6f, dt, ShowFastDescent, 0.5f);
            Steer(toGoal, v, true);
            pilot.attackRun = true;
            // On the circle means at least 2 m from the centre and within 8 m of the radius.
            bool onCircle = rho >= 2f && Mathf.Abs(rho - radius) < 8f;
            Vector3 lookDir = new Vector3(-Mathf.Sin(theta) * orbitDir, 0f, Mathf.Cos(theta) * orbitDir);
            bool facing = Vector3.Angle(fwdFlat, lookDir) < 40f;
            // The aim point is ShowAimAhead of arc ahead, just outside the circle: at 24 m, 22 /
            // 24 = 0.92 rad, about 52 degrees ahead, on the ground 27 m from the centre.
            float aheadRad = theta + orbitDir * (ShowAimAhead / radius);
            Vector3 target = ShowGroundBelow(showRingCenter + new Vector3(
                Mathf.Cos(aheadRad), 0f, Mathf.Sin(aheadRad)) * (radius + 3f));
            Vector3 origin = mount.breath != null ? mount.breath.Origin : pos + Vector3.up * 4f;
            Vector3 beam = target - origin;
            float beamDist = beam.magnitude;
            Vector3 aim = beamDist > 0.1f ? beam / beamDist : fwdFlat;
            bool want = onCircle && facing &&
                        beamDist <= BreathRange() * 0.98f && !mount.IsRolling;
            ShowFire(want, aim, true);
            // Only degrees flown on the circle and facing along it count; leaving the circle
            // forgets the last angle so the gap is not counted.
            if (onCircle && facing)
            {
                if (showHasTheta)
                {
                    float dth = Mathf.DeltaAngle(showTheta * Mathf.Rad2Deg, theta * Mathf.Rad2Deg);
                    if (dth * orbitDir > 0f)
                    {
                        showSwept += Mathf.Abs(dth);
                    }
                }
                showTheta = theta;
                showHasTheta = true;
                if (want)
                {
                    showFireSeconds += dt;
                }
            }
            else
            {
                showHasTheta = false;
            }
            bool timeout = now - showPhaseStart > ShowRingTimeout;
            // 380 degrees closes the ring and 18 s cuts it short; either way the show finishes.
            if (showSwept >= ShowRingSweep || timeout)
            {
                showRingDone = true;
                Debug.Log(Tag + string.Format("show: ring of fire {0} ({1:F0} degrees in {2:F1} s)",
                    timeout ? "cut short" : "closed", showSwept, now - showPhaseStart));
                FinishShow(timeout ? "the ring took too long" : "the ring of fire is closed");
            }
        }

        // ======================================================================
        //  Show: line geometry, picking and the firing outputs
        // ======================================================================

        private static float ShowFireHalf()
        {
            // 27 m with the default 54 m line.
            return Mathf.Clamp(ShowFireLine, 20f, 90f) * 0.5f;
        }

        /// <summary>How far before the line's centre the fire starts.</summary>
        private static float ShowFireStart()
        {
            // 22 + 27 = 49 m with the defaults.
            return ShowAimAhead + ShowFireHalf();
        }

        /// <summary>Height above a pass between passes: higher before the dive.</summary>
        private float ShowTopAbovePass()
        {
            // Dive: 34 - 11 = 23 m; otherwise 17 m.
            return showDive ? Mathf.Max(ShowDiveHeight - ShowHeight, 4f) : ShowClimb;
        }

        /// <summary>
        /// Extra height while the fire start is still far off; falls to zero as
        /// it nears.
        /// </summary>
        private float ShowHeightAbovePass(float remaining)
        {
            // Fades linearly between 6 m and 6 m plus the lead (45 m, or 56 m for the dive).
            return ShowTopAbovePass() * Mathf.Clamp01((remaining - 6f) / (showDive ? ShowDiveLead : ShowDescentLead));
        }

        /// <summary>How far the dragon may wander from the player on a pass.</summary>
        private float ShowTurnBackDistance()
        {
            // min(58, 0.45 of the keep-alive radius) = 54 m at 120 m. A burn run stretches it to
            // the spot's distance plus the aim-ahead, but no further than 0.84 of the radius
            // (100.8 m).
            float limit = ShowLimit(ShowTurnBack, 0.45f);
            if (showBurn)
            {
                // Far enough to reach the burn spot, but inside the keep-alive radius
                float keep = keepRadius > 1f ? keepRadius : 120f;
                limit = Mathf.Min(Mathf.Max(limit, FlatDistance(showCenter, showAnchor) + ShowAimAhead), keep * 0.84f);
            }
            return limit;
        }

        /// <summary>True while a burn run is in progress.</summary>
        public bool BurnRunActive
        {
            get { return showActive && showBurn; }
        }

        /// <summary>
        /// Starts a burn run on the spot the player is pointing at: no sky fire,
        /// no hover or ring, straight into passes over the spot.
        /// </summary>
        public bool BeginBurnRun(out string refusal, out float distance)
        {
            distance = 0f;
            // Any show ends first, then the spot is looked up.
            if (showActive)
            {
                EndShow("a burn run was ordered");
            }
            Vector3 spot;
            if (!BurnSpotUnderCrosshair(out spot))
            {
                refusal = "sees nothing there to burn";
                return false;
            }
            // A burn run has no sky fire
            float skyFireWas = ShowSkyFireSeconds;
            bool begun;
            try
            {
                ShowSkyFireSeconds = 0f;
                begun = BeginShow(out refusal, true);
            }
            finally
            {
                ShowSkyFireSeconds = skyFireWas;
            }
            if (!begun)
            {
                return false;
            }
            float now = Time.time;
            // Overrides BeginShow's opening: no sky fire, hover or ring, immediate take-off, no
            // hold-still, its own 55 s clock, and straight into a fly-out to the first line over
            // the spot.
            showBurn = true;
            showBurnAirborne = false;
            showBurnSpot = spot;
            showSkyDone = true;
            showWantHover = false;
            showWantRing = false;
            showTakeoffAt = now;
            holdStillUntil = -100f;
            showClockRunning = true;               // the run's own clock
            showEnd = now + BurnTimeout;
            showCenter = spot;
            PickShowLine(false);
            showPhase = ShowPhase.FlyOut;
            showPhaseStart = now;
            distance = FlatDistance(spot, showAnchor);
            forceThink = true;
            Debug.Log(Tag + string.Format("BURN RUN ({0}): the spot is {1:F0} m from the player, up to {2} pass(es)",
                showRidden ? "rider aboard" : "unridden", distance, Mathf.Clamp(Mathf.RoundToInt(BurnMaxPasses), 1, 8)));
            return true;
        }

        /// <summary>
        /// Where the player is aiming: the first surface under the crosshair, or
        /// a point along its bearing, pulled back to the burn range and put on
        /// the ground.
        /// </summary>
        private bool BurnSpotUnderCrosshair(out Vector3 spot)
        {
            spot = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            Player lp = Player.m_localPlayer;
            if (cam == null || lp == null)
            {
                return false;
            }
            Vector3 from = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            Vector3 reference = lp.transform.position;
            float keep = keepRadius > 1f ? keepRadius : 120f;
            // BurnMaxDistance clamped to 20 m up to 0.6 of the keep-alive radius: 70 m at 120 m.
            float maxRange = Mathf.Clamp(BurnMaxDistance, 20f, keep * 0.6f);
            Vector3 point;
            RaycastHit hit;
            // A 400 m ray from the camera; a hit on the dragon itself counts as no hit.
            if (Physics.Raycast(from, dir, out hit, 400f, solidMask, QueryTriggerInteraction.Ignore) &&
                !hit.collider.transform.IsChildOf(tf))
            {
                point = hit.point;
            }
            else
            {
                // Nothing under the crosshair: a spot along its bearing at the burn range
                Vector3 flat = FlatDir(dir);
                if (flat.sqrMagnitude < 0.01f)
                {
                    return false;
                }
                point = reference + flat * maxRange;
            }
            Vector3 flatOffset = point - reference;
            flatOffset.y = 0f;
            // A far point is pulled back along the flat bearing to maxRange from the player.
            if (flatOffset.magnitude > maxRange)
            {
                point = reference + flatOffset.normalized * maxRange;
            }
            spot = ShowGroundBelow(point);
            return true;
        }

        /// <summary>
        /// Caps a distance at a fraction of the keep-alive radius, taken as 120 m when unknown.
        /// </summary>
        private float ShowLimit(float meters, float fraction)
        {
            float keep = keepRadius > 1f ? keepRadius : 120f;
            return Mathf.Min(meters, keep * fraction);
        }

        /// <summary>The player's look direction, flat.</summary>
        private Vector3 ShowLookDirection()
        {
            // Camera forward, then the player's forward, then the last front, then world forward.
            Vector3 f = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            if (cam != null)
            {
                f = FlatDir(cam.transform.forward);
            }
            if (f.sqrMagnitude < 0.01f)
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    f = FlatDir(lp.transform.forward);
                }
            }
            return f.sqrMagnitude > 0.01f ? f : (showFront.sqrMagnitude > 0.01f ? showFront : Vector3.forward);
        }

        /// <summary>
        /// The next line of fire: over an enemy (or the burn spot) when there is
        /// one, else in front of the player with a random tilt and scatter. Of a
        /// few candidates the one cheapest to reach is taken.
        /// </summary>
        private void PickShowLine(bool first)
        {
            // A ridden show keeps the front from its start; an unridden one follows where the
            // player looks now.
            Vector3 front = showRidden ? showFront : ShowLookDirection();
            if (!showRidden)
            {
                showFront = front;
            }
            Vector3 rightOfFront = new Vector3(-front.z, 0f, front.x);
            Vector3 pos = tf.position;
            float turn = Mathf.Max(mount.turnRate, 10f);
            float frontDistance = ShowLimit(ShowFrontDistance, 0.27f);
            float fireStart = ShowFireStart();
            float settle = fireStart + ShowRunSettle;
            float startMax = ShowLimit(ShowStartLimit, 0.52f);
            int nearby;
            // A burn run looks for prey only near the spot; a normal show near the anchor.
            Character prey = showBurn ? PickShowPrey(showBurnSpot, BurnEnemyRadius, out nearby) : PickShowPrey(out nearby);
            Vector3 preyGround = Vector3.zero;
            Vector3 preyDir = rightOfFront;
            // Over prey the line crosses the anchor-to-prey bearing at right angles, while a burn
            // run flies along that bearing away from the player; without prey the line runs across
            // the front, 32.4 m out at 120 m.
            bool prefer = prey != null || showBurn;
            if (prefer)
            {
                preyGround = ShowGroundBelow(prey != null ? prey.transform.position : showBurnSpot);
                Vector3 away = FlatDir(preyGround - showAnchor);
                if (away.sqrMagnitude > 0.01f)
                {
                    preyDir = showBurn ? away : new Vector3(-away.z, 0f, away.x);
                }
            }
            showPrey = prey;
            showPreyPass = prefer;
            float bestScore = float.MaxValue;
            Vector3 bestCenter = prefer ? preyGround : ShowGroundBelow(showAnchor + front * frontDistance);
            Vector3 bestDir = prefer ? preyDir : rightOfFront;
            float bestRunIn = settle;
            for (int c = 0; c < ShowCandidates; c++)
            {
                Vector3 center;
                Vector3 wantDir;
                if (prefer)
                {
                    center = preyGround;
                    // Prey lines tilt up to 60 degrees; front lines up to 45, with the centre
                    // scattered by up to 6 m.
                    wantDir = Quaternion.AngleAxis(UnityEngine.Random.Range(-ShowPreyTiltMax, ShowPreyTiltMax), Vector3.up) * preyDir;
                }
                else
                {
                    Vector3 jitter = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) *
                                     Vector3.forward * UnityEngine.Random.Range(0f, ShowFrontJitter);
                    center = ShowGroundBelow(showAnchor + front * frontDistance + jitter);
                    wantDir = Quaternion.AngleAxis(UnityEngine.Random.Range(-ShowTiltMax, ShowTiltMax), Vector3.up) * rightOfFront;
                }
                for (int side = 0; side < (showBurn ? 1 : 2); side++)
                {
                    Vector3 dir = side == 0 ? wantDir : -wantDir;
                    float runIn = settle;
                    // The run-in shortens 3 m at a time while its start lies beyond startMax of
                    // the anchor, down to 12 m less than the fire start; burn runs keep the full
                    // run-in.
                    while (!showBurn && runIn > fireStart - 12f && FlatDistance(center - dir * runIn, showAnchor) > startMax)
                    {
                        runIn -= 3f;
                    }
                    Vector3 from = center - dir * runIn;
                    float d = FlatDistance(pos, from);
                    Vector3 toFrom = d > 1f ? FlatDir(from - pos) : dir;
                    // Score in seconds: time to the start at 85 percent of ShowSpeed plus the turn
                    // to face it. A start closer than 30 m adds up to 9, each metre of shortened
                    // run-in 0.25, and a direction within 40 degrees of the last 3.
                    float score = d / Mathf.Max(ShowSpeed * 0.85f, 4f) + Vector3.Angle(fwdFlat, toFrom) / turn;
                    if (d < 30f)
                    {
                        score += (30f - d) * 0.3f;        // too close to line up
                    }
                    score += (settle - runIn) * 0.25f;    // a shortened run-in
                    if (showHasLastDir && Vector3.Angle(dir, showLastDir) < 40f)
                    {
                        score += 3f;                       // prefer a new angle
                    }
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestCenter = center;
                        bestDir = dir;
                        bestRunIn = runIn;
                    }
                }
            }
            showCenter = bestCenter;
            showDir = bestDir;
            showRunIn = bestRunIn;
            // 27 - 22 + 8 = 13 m with the defaults.
            showOvershoot = ShowFireHalf() - ShowAimAhead + ShowRunOut;
            // The first line of a show is the dive.
            showDive = first;
            Debug.Log(Tag + string.Format("show: next line{0}: {1} {2:F0} m from the player, start {3:F0} m from the dragon, {4:F0} m from the player",
                first ? " (the dive)" : "",
                prey != null ? "over " + ShowPreyName(prey) + " (" + nearby + " enemies near)," : (showBurn ? "the spot the player pointed at," : "the spot in front,"),
                FlatDistance(bestCenter, showAnchor), FlatDistance(pos, bestCenter - bestDir * bestRunIn),
                FlatDistance(bestCenter - bestDir * bestRunIn, showAnchor)));
        }

        /// <summary>A hostile, living enemy of the player near the anchor.</summary>
        private Character PickShowPrey(out int count)
        {
            // Radius min(42, 0.33 of the keep-alive radius), 39.6 m at 120 m.
            return PickShowPrey(showAnchor, ShowLimit(ShowPreyRadius, 0.33f), out count);
        }

        /// <summary>A hostile, living enemy of the player within a radius of a spot (not the last one, if there is a choice).</summary>
        private Character PickShowPrey(Vector3 around, float radius, out int count)
        {
            count = 0;
            showEnemies.Clear();
            // Candidates must also be within 0.6 of the keep-alive radius of the anchor.
            float keep = (keepRadius > 1f ? keepRadius : 120f) * 0.6f;
            DragonCombat combat = mount.combat;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == character)
                {
                    continue;
                }
                if (FlatDistance(c.transform.position, around) > radius)
                {
                    continue;
                }
                if (FlatDistance(c.transform.position, showAnchor) > keep)
                {
                    continue;               // too far from the player
                }
                bool enemy;
                // With a combat component its target rules decide; otherwise a living, untamed
                // non-player that BaseAI.IsEnemy reports hostile to the dragon's character.
                if (combat != null)
                {
                    string why;
                    enemy = combat.IsValidAttackTarget(c, out why);
                }
                else
                {
                    enemy = !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && character != null && BaseAI.IsEnemy(character, c);
                }
                if (enemy)
                {
                    showEnemies.Add(c);
                }
            }
            count = showEnemies.Count;
            if (count == 0)
            {
                showLastPrey = null;
                return null;
            }
            // With more than one enemy the last prey is left out, so successive passes switch
            // enemies; the pick among the rest is random.
            if (count > 1 && showLastPrey != null)
            {
                showEnemies.Remove(showLastPrey);
            }
            Character chosen = showEnemies[UnityEngine.Random.Range(0, showEnemies.Count)];
            showLastPrey = chosen;
            showEnemies.Clear();
            return chosen;
        }

        private static string ShowPreyName(Character c)
        {
            if (c == null)
            {
                return "an enemy";
            }
            // Strips Unity's clone suffix from the object name.
            string raw = c.gameObject.name;
            int clone = raw.IndexOf("(Clone)", StringComparison.Ordinal);
            return "a " + (clone > 0 ? raw.Substring(0, clone) : raw);
        }

        /// <summary>The line follows the chosen prey while it lives.</summary>
        private bool ShowTrackPrey()
        {
            // ReferenceEquals tests for no prey at all; Unity's == also treats a destroyed prey as
            // null, and that case, like a dead prey, is cleared below.
            if (ReferenceEquals(showPrey, null))
            {
                return false;
            }
            if (showPrey == null || showPrey.IsDead())
            {
                showPrey = null;
                return false;
            }
            showCenter = ShowGroundBelow(showPrey.transform.position);
            return true;
        }

        /// <summary>Distance along the line of fire, and across it, to a point.</summary>
        private void ShowAlongAcross(Vector3 pos, out float along, out float across)
        {
            // along is negative before the centre.
            Vector3 rel = pos - showCenter;
            rel.y = 0f;
            along = Vector3.Dot(rel, showDir);
            across = (rel - showDir * along).magnitude;
        }

        /// <summary>Starts an orbit around a centre in the direction the dragon is heading.</summary>
        private void ShowBeginOrbit(Vector3 center)
        {
            // Same orbit direction rule as InitCircle; the sweep count restarts at zero.
            circleCenter = new Vector3(center.x, 0f, center.z);
            circleCenterVel = Vector3.zero;
            Vector3 offset = new Vector3(tf.position.x - circleCenter.x, 0f, tf.position.z - circleCenter.z);
            Vector3 fwd = FwdFlat();
            float cross = offset.x * fwd.z - offset.z * fwd.x;
            orbitDir = cross >= 0f ? 1f : -1f;
            showSwept = 0f;
            showHasTheta = false;
        }

        /// <summary>Orbit guidance around circleCenter: direction, speed, current radius and angle.</summary>
        private void ShowOrbit(float radius, float vMax, out Vector3 toGoal, out float v, out float rho, out float theta)
        {
            Vector3 pos = tf.position;
            // Same lead-point guidance as FlyOrbit, with vMax in place of CircleSpeed and the
            // centre left where it is.
            float maxAHeading = mount.turnRate * Mathf.Deg2Rad * 0.8f;
            float speedNeeded = Mathf.Max(5f, Mathf.Min(vMax, radius * maxAHeading));
            Vector3 off = new Vector3(pos.x - circleCenter.x, 0f, pos.z - circleCenter.z);
            rho = off.magnitude;
            theta = 0f;
            if (rho < 2f)
            {
                toGoal = fwdFlat;
                v = speedNeeded;
                return;
            }
            theta = Mathf.Atan2(off.z, off.x);
            float gainA = Mathf.Clamp(speedNeeded * 1.2f / radius, 0.3f, 0.9f);
            float arc = Mathf.Clamp(speedNeeded / radius * mount.accelTime, 0f, 0.6f);
            float radiusBring = radius * Mathf.Cos(arc) / Mathf.Cos(gainA - arc);
            float bearing = theta + orbitDir * gainA;
            Vector3 goal = circleCenter + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radiusBring;
            toGoal = FlatDir(goal - pos);
            if (toGoal.sqrMagnitude < 0.01f)
            {
                toGoal = fwdFlat;
            }
            float rhoFrac = Mathf.Clamp01((rho - radius * 1.4f) / (radius * 1.2f));
            // Speed rises from speedNeeded to vMax between 1.4 and 2.6 radii out.
            v = Mathf.Lerp(speedNeeded, Mathf.Max(vMax, speedNeeded), rhoFrac);
        }

        /// <summary>Sprint thrust toward a flat direction, halved at most while turning.</summary>
        private void ShowSteer(Vector3 dirFlat, float vTarget)
        {
            if (dirFlat.sqrMagnitude < 0.0001f)
            {
                dirFlat = fwdFlat;
            }
            pilot.hasHeading = true;
            pilot.heading = dirFlat;
            pilot.faceHeading = true;
            float err = Vector3.Angle(fwdFlat, dirFlat);
            // Always sprinting; speed falls linearly to half between 30 and 120 degrees of error,
            // and never below 2 m/s.
            float s = 1f - 0.5f * Mathf.Clamp01((err - 30f) / 90f);
            pilot.thrust = true;
            pilot.sprint = true;
            pilot.speedScale = ScaleFor(Mathf.Max(vTarget * s, 2f), true);
        }

        /// <summary>
        /// Beyond the turn-back distance a course leading further away from the
        /// anchor is bent back toward it.
        /// </summary>
        private Vector3 ShowKeepClose(Vector3 dirFlat, Vector3 pos)
        {
            // Within the turn-back distance, or when the course already points back toward the
            // anchor, the course is kept as it is.
            float limit = ShowTurnBackDistance();
            float dist = FlatDistance(pos, showAnchor);
            if (dist <= limit)
            {
                return dirFlat;
            }
            Vector3 back = FlatDir(pos - showAnchor);
            if (Vector3.Dot(dirFlat, back) <= 0f)
            {
                return dirFlat;
            }
            // Subtracting the outward direction one to two times turns the course inward, fully
            // doubled 8 m past the limit; a course straight outward becomes straight back.
            float t = Mathf.Clamp01((dist - limit) / 8f);
            Vector3 fold = dirFlat - back * (1f + t);
            fold.y = 0f;
            return fold.sqrMagnitude > 0.0001f ? fold.normalized : -back;
        }

        /// <summary>Breath on/off and the aim.</summary>
        private void ShowFire(bool on, Vector3 aim, bool keepAim)
        {
            DragonBreath breath = mount.breath;
            // Firing also sets the aim. When not firing the breath is stopped once, and the aim is
            // either kept on the given direction or released once.
            if (on && breath != null && DragonBreath.Enabled)
            {
                mount.SetAim(true, aim);
                showAiming = true;
                breath.SetFiring(true, aim);
                showFiring = true;
            }
            else
            {
                if (showFiring)
                {
                    showFiring = false;
                    if (breath != null)
                    {
                        breath.SetFiring(false, Vector3.zero);
                    }
                }
                if (keepAim && aim.sqrMagnitude > 0.01f)
                {
                    mount.SetAim(true, aim);
                    showAiming = true;
                }
                else if (showAiming)
                {
                    showAiming = false;
                    mount.SetAim(false, Vector3.zero);
                }
            }
        }

        /// <summary>Stops the breath and releases the aim.</summary>
        private void ShowStopOutputs()
        {
            // Without a mount only the flags are cleared.
            if (mount == null)
            {
                showFiring = false;
                showAiming = false;
                return;
            }
            ShowFire(false, Vector3.zero, false);
        }

        /// <summary>The floor under a point (or the point itself if no sample is there).</summary>
        private static Vector3 ShowGroundBelow(Vector3 p)
        {
            // Water level counts as the floor, as in FloorAt.
            bool ok;
            float g = FloorAt(p, out ok);
            return ok ? new Vector3(p.x, g, p.z) : p;
        }

        /// <summary>Horizontal distance between two points.</summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
