/*
 * Holds the configuration and runtime state of the DragonLordMount component, plus one routine
 * that plays the landing impact. Instance fields track one mount's state: its mode, aiming,
 * breath, dive, roll, tail sweep, ground probe and camera values. Public static fields are
 * tunables shared by every mount instance, so changing one affects all mounts at once. Static
 * arrays, lists and sets are allocated once and reused as scratch buffers. PlayThud first loads
 * the footstep data if needed. It then spawns the thud effects at each foot, or at the body when
 * no feet are known, and shakes the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DragonLord {
    public partial class DragonLordMount : MonoBehaviour {
        /// <summary>
        /// A new mount starts in the Summoning state, the first MountState value.
        /// </summary>
        public DragonLordMount.MountState currentState = DragonLordMount.MountState.Summoning;
        public float followSpeed = 15f;
        public float hoverHeight = 8f;
        private float followStopDist = 8f;
        private float rotSpeed = 3f;
        public float thrustSpeed = 10f;
        public float sprintMultiplier = 1f;
        public float turnRate = 48.89f;
        public float pitchRate = 60f;
        public float bankRate = 80f;
        public float hoverAmplitude = 0.44f;
        public float hoverFrequency = 1.8f;
        public float accelTime = 0.38f;
        public float decelTime = 0.82f;
        public float brakeTime = 0.22f;
        public float maxPitchAngle = 45f;
        public float maxBankAngle = 35f;
        public float animSmoothTime = 0.12f;
        public float animSmoothForward = 0.12f;
        public float animSmoothBank = 0.2f;
        public float animSmoothPitch = 0.09f;
        public float mountCameraDistance = 20f;
        private float aimBlendWeight = 0f;
        private float aimBlendRef = 0f;
        public bool isAiming = false;
        public float verticalForce = 6.95f;
        private Vector3 lastFlatVelDir = Vector3.forward;
        private float hoverPhase = 0f;
        public bool summonFinished = false;
        private bool reinsTaken = false;
        private bool reinsPilotOnly = false;
        /// <summary>
        /// Starting at -10 puts the previous tap ten seconds before game time zero, far outside
        /// short tap windows such as LandDoubleTapWindow (0.35).
        /// </summary>
        private float lastSpaceTapTime = -10f;
        private bool riderAutoDescend = false;
        private bool aiAimActive = false;
        private Vector3 aiAimDir = Vector3.forward;
        private float lastRoarTime = -10f;
        private bool isLanding = false;
        private bool landingKeepsRider = false;
        /// <summary>
        /// Opaque dark red tint. The hue, saturation and value shifts that follow are kept beside
        /// it as separate adjustments.
        /// </summary>
        public Color bodyTintColor = new Color(0.56f, 0f, 0f, 1f);
        public float hueShift = 0f;
        public float saturationShift = -0.02f;
        public float valueShift = -0.17f;
        public float fireballDamage = 132.46f;
        public float fireballSpeed = 15f;
        public float fireballAOE = 7.87f;
        public float fireballCooldown = 0.05f;
        private float fireballTimer = 0f;
        private float breathRoarTimer = 0f;
        public float breathRoarCooldown = 5.5f;
        private bool wasBreathing = false;
        private float breathStartTimer = 0f;
        public Vector3 flameOffset = new Vector3(0f, 0.1f, 0.5f);
        public float flameScale = 2.88f;
        public float flameEmberRate = 5f;
        public float flameAttackRate = 40f;
        public int flameMode = 2;
        private bool groundStompConfigured = false;
        private bool groundStompActive = false;
        public bool flightTelemetry = false;
        private bool cameraWasModified = false;
        private bool hasFlightTargetRot = false;
        public float jawOpenAngle = 55f;
        private bool isBreathing = false;
        private bool forceJawOpen = false;
        private float lastSmoothErrorTime = -100f;
        /// <summary>
        /// Everything from here marked static is one value shared by all DragonLordMount instances,
        /// not one per dragon.
        /// </summary>
        public static bool DiveCrater = true;
        public static float DiveCraterSize = 5f;
        public static float DiveCraterDepth = 1f;
        /// <summary>
        /// The capacities are starting sizes only, so these buffers can still grow past them. Being
        /// static, one copy is shared by every mount.
        /// </summary>
        private static readonly List<Heightmap> CraterMaps = new List<Heightmap>(4);
        private static readonly List<Piece> CraterPieces = new List<Piece>(32);
        private static readonly List<ZDO> CraterZdos = new List<ZDO>(512);
        private static readonly List<Vector2s> CraterZones = new List<Vector2s>(9);
        private static readonly Dictionary<int, byte> CraterKinds = new Dictionary<int, byte>();
        public static float LandDoubleTapWindow = 0.35f;
        public static float SprintBoost = 0.1f;
        public static float SprintBoostTime = 4f;
        public static bool CameraPitchFlight = true;
        public static float LevelBandUp = 5f;
        public static float LevelBandDown = 10f;
        public static float ShownMaxPitch = 75f;
        public static float DiveSkimHeight = 6f;
        public static float TurnEaseTime = 0.1f;
        public static float PitchReferenceSpeed = 4f;
        /// <summary>
        /// Timestamp fields set to -1 or -100 begin before any possible game time, so they read as
        /// already elapsed at startup.
        /// </summary>
        public static float RiderGraceUntil = -1f;
        public static bool OwnerSafeguards = true;
        private static float treeGuardUntil = -1f;
        public static bool DiveBomb = true;
        public static float DiveHeight = 82.5f;
        public static float DiveFireFrom = 150f;
        public static float DiveSpeed = 50f;
        public static float DiveClimbSpeed = 28f;
        public static float DiveCruiseSpeed = 32f;
        public static float DiveBlastRadius = 12f;
        public static float DiveBlastDamage = 900f;
        public static float DiveBlastKnockback = 500f;
        public static bool DiveBlastWorld = true;
        public static float DiveBlastLook = 1.85f;
        public static float DiveFlash = 0.6f;
        public static float DiveShake = 1f;
        public static float DiveFireSweeps = 2f;
        public static float DiveSweepSeconds = 1.3f;
        public static float DiveSweepPitch = 8f;
        public static bool DiveRoar = true;
        public static bool DiveRoarFirst = false;
        public static float DiveWingFold = 0.85f;
        public static float DiveCooldown = 5f;
        public static float DiveMaxDistance = 70f;
        public static bool CodeRed = true;
        public static float CodeRedHeight = 2f;
        public static float CodeRedDamage = 20f;
        public static float CodeRedBlast = 30f;
        public static float CodeRedCraterSize = 13f;
        public static float CodeRedCraterDepth = 5f;
        public static bool CodeRedAsk = false;
        /// <summary>
        /// The dive starts in None (value 0). The other DiveStage values follow in declaration
        /// order, 1 through 4.
        /// </summary>
        private DiveStage diveStage = DiveStage.None;
        private float craterSettleAt = -1f;
        private float craterSettleUntil = -1f;
        private float craterTryUntil = -1f;
        /// <summary>
        /// -100 places the last dive end far earlier than the 5-second DiveCooldown at start.
        /// </summary>
        private float lastDiveEnd = -100f;
        private string diveWhy = "";
        private Vector3 diveSweepFront = Vector3.forward;
        private readonly HashSet<int> diveSeen = new HashSet<int>();
        /// <summary>
        /// One reusable 24-slot hit array shared by all mounts for dive aiming.
        /// </summary>
        private static readonly RaycastHit[] DiveAimHits = new RaycastHit[24];
        /// <summary>
        /// Bone names for the wing joints. Entry i pairs with entry i of DiveWingFolded below, and
        /// both arrays hold six entries.
        /// </summary>
        private static readonly string[] DiveWingNames = new string[] { "Arm", "Arm.001", "ForeArm", "ForeArm.001", "ForeArm.002", "ForeArm.003" };
        private static readonly Vector3[] DiveWingFolded = new Vector3[] {
            new Vector3(0.8f, 0.55f, -0.2f), new Vector3(0.97f, 0.22f, -0.1f),
            new Vector3(0.95f, 0.28f, -0.1f), new Vector3(0.985f, 0.06f, -0.05f),
            new Vector3(0.98f, 0.14f, 0f), new Vector3(0.97f, 0.22f, 0.05f)
        };
        private enum DiveStage {
            None = 0,
            Rise,
            Over,
            Plunge,
            Recover
        }
        public enum GroundFloor {
            None = 0,
            Terrain,
            Object,
            Building,
            Water
        }
        /// <summary>
        /// Bundles one frame's ground-riding input. The heading vector is meaningful only when
        /// hasHeading is true.
        /// </summary>
        private struct GroundRideInput {
            public bool forward;
            public bool back;
            public bool left;
            public bool right;
            public bool run;
            public bool hasHeading;
            public Vector3 heading;
        }
        public enum MountState {
            Summoning = 0,
            Grounded,
            Following,
            Staying,
            Mounted,
            Flying,
            Landing,
            FreeFlight
        }
        /// <summary>
        /// Cached results of the last ground probe. Clearances begin at FarClearance and the kind
        /// at None, so before any probe runs the mount reads as far from the ground. probeFrame and
        /// probeFixedTime start at -1 so no real frame or fixed time matches them.
        /// </summary>
        private float probeClearance = FarClearance;
        private float probeHoverClearance = FarClearance;
        private float probeWaterY = -10000f;
        private Vector3 probeNormal = Vector3.up;
        private GroundFloor probeKind = GroundFloor.None;
        private int probeFrame = -1;
        private float probeFixedTime = -1f;
        public static float TouchdownClearance = 0.3f;
        public static float TouchdownHold = 0.25f;
        public static float TouchdownMaxSpeed = 2.5f;
        public static float TouchdownMaxSlope = 55f;
        public static float LandingAssistHeight = 6f;
        public static float LandingMinDescent = 2f;
        public static float SettleHeight = 0.75f;
        public static float SettleDelay = 0.5f;
        public static float SettleSpeed = 1.5f;
        public static float TakeoffBoostHeight = 5f;
        public static float TakeoffBoostSpeed = 10f;
        public static float TakeoffBoostTime = 2f;
        public static float TakeoffGrace = 0.8f;
        public static float DeepWaterDepth = 1f;
        public static float WaterHoverMargin = 2f;
        private float takeoffTime = -100f;
        public static float DismountMaxClearance = 4f;
        private float lastWaterMessageTime = -100f;
        private float lastDismountRefusalTime = -100f;
        private float lastWaterWarningTime = -100f;
        public static float GroundWalkSpeed = -1f;
        public static float GroundRunSpeed = -1f;
        public static float GroundBackSpeed = -1f;
        public static float GroundTurnSpeed = -1f;
        public static float GroundRunTurnSpeed = -1f;
        public static float GroundSteerAngle = 60f;
        public static float GroundFullSpeedAngle = 25f;
        public static float GroundTurnInPlaceAngle = 100f;
        /// <summary>
        /// Shared 24-slot hit buffer for ground probes. The layer values stay at -1 until they are
        /// filled in.
        /// </summary>
        private static readonly RaycastHit[] ProbeHits = new RaycastHit[24];
        private static int terrainLayer = -1;
        private static int pieceLayer = -1;
        private static readonly RaycastHit[] DismountHits = new RaycastHit[16];
        /// <summary>
        /// Candidate bearings for dismounting. They list the two sides first, then the rear
        /// diagonals, straight back, the front diagonals, and straight ahead (0) last.
        /// </summary>
        private static readonly float[] DismountBearings = new float[] { 90f, -90f, 135f, -135f, 180f, 45f, -45f, 0f };
        public static bool BarrelRolls = true;
        public static bool RollOnDoubleTap = true;
        public static float RollDoubleTapWindow = 0.3f;
        public static float RollTime = 1.25f;
        public static float RollTurnAngle = 100f;
        public static float RollMinSpeed = 14f;
        public static float RollMinClearance = 14f;
        public static float RollCooldown = 4f;
        private float rollStart = -100f;
        private float rollDuration = 1.25f;
        /// <summary>
        /// The roll pivot sits on the body's vertical axis, at RollBodyHeight above the origin.
        /// </summary>
        private Vector3 rollPivot = new Vector3(0f, RollBodyHeight, 0f);
        private float lastRollEnd = -100f;
        private float lastLeftTap = -10f;
        private float lastRightTap = -10f;
        public static float LandBlendTime = 1f;
        private float landBlendEndsAt = -100f;
        private float landBlendOnce = -1f;
        private float cameraDistanceBeforeMount = -1f;
        private float cameraLastWritten = -1f;
        public static bool RiderFrameSync = true;
        public static bool SmoothAttitude = true;
        public static float CameraEaseTime = 0f;
        private float poseStart = -100f;
        private float tailDuration = 0.8f;
        private Quaternion tailBaseRot = Quaternion.identity;
        private float lastTailEnd = -100f;
        private string tailWhy = "";
        private readonly HashSet<int> tailStruck = new HashSet<int>();
        private readonly HashSet<int> tailSeen = new HashSet<int>();
        private readonly List<TailWorldTarget> tailWorldTargets = new List<TailWorldTarget>(64);
        /// <summary>
        /// GroundStateHash and StateGround hash the same state name, so they always hold equal
        /// values.
        /// </summary>
        private static readonly int GroundStateHash = Animator.StringToHash("Movement_Ground");
        private static readonly int StateFlying = Animator.StringToHash("Movement_Flying");
        private static readonly int StateGround = Animator.StringToHash("Movement_Ground");
        private static readonly int StateLand = Animator.StringToHash("Land");
        private static readonly int StateTakeoff = Animator.StringToHash("Takeoff");
        public static bool AirStreams = true;
        public static bool StreamsOnlyGliding = true;
        public static float StreamStartSpeed = 15f;
        public static float StreamFullSpeed = 30f;
        public static float StreamWidth = 0.4f;
        public static float StreamSeconds = 0.9f;
        /// <summary>
        /// StreamBones, StreamTips and StreamWidths are parallel five-entry arrays indexed
        /// together. The first two and the next two entries are left/right pairs that share a tip
        /// offset and a width, and the last entry is a single hip bone.
        /// </summary>
        private static readonly string[] StreamBones = new string[] { "LeftForeArm.003", "RightForeArm.003", "LeftForeArm.002", "RightForeArm.002", "Hips.005" };
        private static readonly Vector3[] StreamTips = new Vector3[] {
            new Vector3(0f, 0.0313f, 0f), new Vector3(0f, 0.0313f, 0f),
            new Vector3(0f, 0.0252f, 0f), new Vector3(0f, 0.0252f, 0f),
            new Vector3(0f, 0.0069f, 0f)
        };
        private static readonly float[] StreamWidths = new float[] { 1f, 1f, 0.55f, 0.55f, 0.5f };
        private float thudAt = -1f;
        public static bool TailSweep = true;
        public static bool TailSweepBySelf = true;
        public static bool TailSweepWorld = true;
        public static float TailSweepDamage = 600f;
        public static float TailSweepKnockback = 400f;
        public static float TailSweepReach = 10f;
        public static float TailSweepTime = 0.8f;
        public static float TailSweepCooldown = 2.5f;
        /// <summary>
        /// One world object found for a tail sweep. It keeps the collider, an optional
        /// IDestructible or MonoBehaviour, the nearest point, bearing and delta values, flags for
        /// tree or rock, and a done flag.
        /// </summary>
        private struct TailWorldTarget {
            public Collider collider;
            public IDestructible destructible;
            public MonoBehaviour behaviour;
            public Vector3 near;
            public float bearing;
            public float delta;
            public bool tree;
            public bool rock;
            public bool done;
        }
        /// <summary>
        /// Runtime record for one air-stream trail. It ties a bone and a local tip offset to its
        /// spawned holder and TrailRenderer, and keeps the last position.
        /// </summary>
        private sealed class StreamPoint {
            public Transform bone;
            public Vector3 localTip;
            public float widthScale = 1f;
            public GameObject holder;
            public TrailRenderer trail;
            public Vector3 lastPos;
        }
        /// <summary>
        /// Effect and projectile names listed as sources for the stream trails' additive look and
        /// materials.
        /// </summary>
        private static readonly string[] StreamAdditiveSources = new string[] { "vfx_corpse_destruction_small", "vfx_corpse_destruction_medium", "vfx_corpse_destruction_large" };
        private static readonly string[] StreamMaterialSources = new string[] { "bow_projectile_needle", "bow_projectile_carapace", "Catapult_projectile", "siegebomb_projectile", "Catapult_Ammo_Projectile" };
        public static bool HeavySteps = true;
        public static float LandingShake = 2.5f;
        /// <summary>
        /// Plays the landing impact. It spawns every thud effect at every foot position, then adds
        /// a camera shake centred on the body. Failures are contained in the method.
        /// </summary>
        private void PlayThud() {
            try {
                // Footstep lookup runs lazily, only while weightLooked is still false.
                if (!this.weightLooked)
                    this.FindFootsteps();
                Vector3 fallback = base.transform.position;
                if (this.thudEffects != null) {
                    int feet = (this.thudFeet != null) ? this.thudFeet.Length : 0;
                    // With no feet found there is still one spot, at the body. Example: 4 feet and
                    // 2 effects give 8 spawns, while 0 feet and 2 effects give 2.
                    int spots = Mathf.Max(feet, 1);
                    for (int spot = 0; spot < spots; spot++) {
                        // A missing foot transform falls back to the body position instead of
                        // skipping that spot.
                        Vector3 pos = (feet > 0 && this.thudFeet[spot] != null)
                            ? this.thudFeet[spot].position : fallback;
                        // A NaN coordinate from a foot bone would place the effect at an invalid
                        // position, so the body position is used instead.
                        if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z))
                            pos = fallback;
                        for (int i = 0; i < this.thudEffects.Length; i++) {
                            if (this.thudEffects[i] != null) {
                                GameObject thud = DragonFx.SpawnLocal(
                                    this.thudEffects[i], pos, base.transform.rotation, null);
                                // Each spawned effect is destroyed after 12 seconds, so repeated
                                // landings do not pile up effect objects.
                                if (thud != null)
                                    UnityEngine.Object.Destroy(thud, 12f);
                            }
                        }
                    }
                }
                GameCamera cam = GameCamera.instance;
                // Shake values of 0.01 or less skip the shake. Larger values are clamped to 0–8,
                // so the default 2.5 passes unchanged and 12 becomes 8.
                if (cam != null && DragonLordMount.LandingShake > 0.01f) {
                    cam.AddShake(
                        fallback,
                        LandingShakeRange,
                        Mathf.Clamp(DragonLordMount.LandingShake, 0f, 8f),
                        false
                    );
                }
            } catch (Exception ex) {
                // Any exception while spawning effects or shaking the camera is logged as a
                // warning and not rethrown, so a failed thud does not interrupt the calling code.
                Debug.LogWarning("[DragonLord][Ground] Landing thud failed: " + ex.Message);
            }
        }
        /// <summary>
        /// The field initializers above run as part of this constructor. Static fields are set only
        /// once, for all instances.
        /// </summary>
        public DragonLordMount() {
        }
    }
}
