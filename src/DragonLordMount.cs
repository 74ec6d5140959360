/*
 * Digs a crater where the dragon comes down from a dive, using the game's own TerrainOp machinery.
 * TryDigCrater runs a chain of refusals covering settings, floor kind, world readiness, terrain
 * under the feet, the local player, zone loading, lava, no-dig places, liquid level, bases, built
 * pieces, wards and terrain ownership. If every check passes, it spawns one smoothing press and
 * then a series of shrinking sink operations. Its helpers survey heights and ground paint, make
 * sure nearby zones and their objects are loaded, and sort prefabs into a cached bit mask. The two
 * TerrainOp templates are static and shared, and each crater rewrites their settings, so crater
 * digs must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    public partial class DragonLordMount : MonoBehaviour
    {
        /// <summary>
        /// The requested size is used as a radius and clamped to this range, so a crater spans 4 to
        /// 32 m across.
        /// </summary>
        private const float CraterMinSize = 2f;
        private const float CraterMaxSize = 16f;
        private const float CraterMaxDepth = 6f;
        /// <summary>
        /// The first smoothing press lowers the ground by at most this much. Any further requested
        /// depth is left to sink steps.
        /// </summary>
        private const float CraterPressMax = 1f;
        private const float CraterPressPower = 6f;
        /// <summary>
        /// The bare-earth paint ring reaches 15% past the radius. For example, a radius of 10
        /// paints out to 11.5 m.
        /// </summary>
        private const float CraterPaintReach = 1.15f;
        /// <summary>
        /// Each sink step lowers the ground by CraterSinkStep. Step i uses a radius of radius minus
        /// CraterSinkLip minus i times CraterSinkIn. Steps are dropped once that radius would fall
        /// below CraterSinkMin.
        /// </summary>
        private const float CraterSinkStep = 0.5f;
        private const float CraterSinkLip = 2f;
        private const float CraterSinkIn = 1f;
        private const float CraterSinkMin = 1.5f;
        /// <summary>
        /// Sink operations are spawned this far above the crater centre.
        /// </summary>
        private const float CraterSinkUp = 500f;
        private const float CraterSinkDown = 500f;
        /// <summary>
        /// Spacing in metres of the grid that CraterSurvey samples.
        /// </summary>
        private const float CraterSurveyStep = 2f;
        /// <summary>
        /// The lowest surveyed ground must sit at least CraterLiquidMargin plus CraterMinRoom, 0.8
        /// m in all, above the highest liquid level. Otherwise the crater is refused.
        /// </summary>
        private const float CraterLiquidMargin = 0.5f;
        private const float CraterMinRoom = 0.3f;
        /// <summary>
        /// Each margin is added to the paint radius to give the distance within which a base,
        /// piece, built object, terrain edit or location blocks or delays the crater.
        /// </summary>
        private const float CraterBaseMargin = 12f;
        private const float CraterPieceMargin = 8f;
        private const float CraterOwnerMargin = 2f;
        private const float CraterBuiltMargin = 45f;
        private const float CraterEditMargin = 10f;
        private const float CraterLocationMargin = 45f;
        /// <summary>
        /// Bit flags that CraterKind ORs together per prefab, so one prefab can be several kinds at
        /// once.
        /// </summary>
        private const byte KindTerrainRecord = 1;
        private const byte KindBuilt = 2;
        private const byte KindTerrainEdit = 4;
        private const byte KindLocation = 8;
        private const float CraterSettle = 0.3f;
        private const float CraterWaitSeconds = 3f;
        private const float CraterWaitStep = 0.1f;
        private const float CraterWaitDrift = 3f;
        /// <summary>
        /// Both names are hashed with GetStableHashCode to register the templates in ObjectDB's
        /// terrain-op table.
        /// </summary>
        private const string CraterPressName = "DragonLord_crater_press";
        private const string CraterSinkName = "DragonLord_crater_sink";
        /// <summary>
        /// Built once by EnsureCraterOps and kept for the whole session. Their settings are
        /// overwritten for every crater.
        /// </summary>
        private static TerrainOp craterPress;
        private static TerrainOp craterSink;
        /// <summary>
        /// The scene the CraterKinds cache was filled for. A different scene empties the cache
        /// before the next lookup.
        /// </summary>
        private static ZNetScene craterKindsScene;

        public static DragonLordMount Instance;
        public Animator animator;
        public Transform neckBone;
        public Transform neck2Bone;
        public Transform neck3Bone;
        public Transform headBone;
        public Transform jawBone;
        private Vector3 velocitySmoothRef;
        private float currentYaw;
        private float currentPitch;
        private float currentBank;
        private float pitchSmoothRef;
        private float bankSmoothRef;
        private float animForwardSpeed;
        private float animSideSpeed;
        private float animTurnSpeed;
        private float animForwardRef;
        private float animSideRef;
        private float animTurnRef;
        private Vector3 flightDesiredDir;
        private DragonPilotInput pilot;
        public DragonBreath breath;
        public DragonBrain brain;
        public DragonCombat combat;
        public DragonCommands commands;
        public DragonMelee melee;
        private const float ShiftClickWindow = 0.22f;
        private bool shiftClick;
        private float shiftClickTime;
        private float riderAutoDescendStart;
        private float origDrag;
        private float origAngularDrag;
        private bool origUseGravity;
        private RigidbodyInterpolation origInterp;
        private CollisionDetectionMode origCollisionMode;
        private bool preFlightIsKinematic;
        private GameObject breathInSfxPrefab;
        private GameObject breathOutSfxPrefab;
        private GameObject breathSfxInstance;
        private GameObject[] breathRoarPrefabs;
        private GameObject mouthFlameGO;
        private ParticleSystem[] mouthPS;
        private Sadle cachedSadle;
        private MonsterAI cachedMonsterAI;
        private Character cachedCharacter;
        private Rigidbody cachedRigidbody;
        private FootStep[] cachedFootSteps;
        private CharacterAnimEvent[] cachedAnimEvents;
        private AudioSource[] cachedStompAudio;
        private bool[] cachedStompOrigMute;
        private float[] cachedStompOrigVol;
        private float telemetryTimer;
        private float savedCameraDistance;
        private Quaternion flightTargetRot;
        private Vector3 flightVel;
        private float landBlendUsed;
        private const float AnimGlide = 25f;
        private const float AnimPathStart = 6f;
        private const float AnimPathFull = 16f;
        private float sprintRamp;
        private const float TurnEaseDamping = 0.444f;
        private float yawRateEased;
        private float yawRateEaseRef;
        private float shownPitch;
        private float shownPitchRef;
        public static int BadRotationCount;
        public const float DismountGrace = 3f;
        public const float TreeGuardSeconds = 30f;
        public const float LostMountGrace = 15f;
        private const float PlungeHoming = 1.6f;
        private const float PlungeMaxDrift = 14f;
        private const float PlungeAccelTime = 0.2f;
        private const float PlungeTouch = 0.6f;
        private const float PlungePullSeconds = 0.45f;
        private const float PlungePullMin = 12f;
        private const float PlungeNose = 86f;
        private const float DiveOverRadius = 5f;
        private const float DiveOverSpeed = 10f;
        private const float DiveLowClearance = 14f;
        private const float DiveKeepOff = 10f;
        private const float DiveLandBlend = 0.35f;
        private const float DiveShockSpeed = 60f;
        private const float DiveBlastTall = 1.1f;
        private const int DiveGroundFires = 8;
        private const float DiveSweepDelay = 0.55f;
        private const float DiveSweepArc = 55f;
        private const float DiveRoarHold = 3f;
        private const float DiveRoarKeyGrace = 0.4f;
        private const float DiveSweepLead = 0.45f;
        private const float DiveTuckTime = 0.22f;
        private const float DiveKeyGrace = 0.5f;
        private const float DiveRiseTimeout = 14f;
        private const float DiveOverTimeout = 11f;
        private const float DiveWorldDamage = 400f;
        private const float DiveBaseMargin = 8f;
        private const int DiveMaxWorld = 260;
        private const float CodeRedKeepOff = 15f;
        private const float CodeRedCallOff = 3f;
        private const float CodeRedLook = 1.5f;
        private const int CodeRedGroundFires = 20;
        private const int CodeRedMaxWorld = 1500;
        private float diveStart;
        private float diveStageStart;
        private Vector3 diveTarget;
        private float diveTopY;
        private float diveFellFrom;
        private bool diveTookReins;
        private bool diveFiring;
        private bool diveAiming;
        private bool diveRoared;
        private bool diveGroundRoared;
        private bool diveRoarMissed;
        private bool diveBig;
        private Vector3 craterCentre;
        private float craterReach;
        private float craterFireRadius;
        private int craterFireCount;
        private float craterTryNext;
        private float craterTryFrom;
        private Vector3 craterTryPoint;
        private float craterTrySize;
        private float craterTryDepth;
        private float diveTuck;
        private HitData diveHit;
        private bool diveWingsLooked;
        private Transform[] diveWingBones;
        private static Collider[] diveOverlap;
        private static Collider[] diveOverlapBig;
        private static int diveAimMask;
        public const float FlightSpeedGain = 2f;
        public const float FarClearance = 1000f;
        private const float ProbeMaxDistance = 120f;
        private const float ProbeLift = 0.1f;
        private const float ProbeRadiusShrink = 0.06f;
        private const float WaterProbeBand = 10f;
        private const float FloorSkin = 0.04f;
        private const float MinDefaultTurnSpeed = 180f;
        private const float MinDefaultRunSpeed = 9f;
        private const float ContactClearanceMax = 1.5f;
        private const float TakeoffBoostSlack = 0.3f;
        private const float FlareTime = 0.45f;
        private const float WaterLiftOutSpeed = 4f;
        private const float WaterLiftGain = 1f;
        private const float NoWater = -9000f;
        private static int floorMask;
        private CapsuleCollider ownCapsule;
        private float probeFeetY;
        private bool probeCheckLogged;
        private bool groundParamsCaptured;
        private bool groundParamsApplied;
        private float origSpeed;
        private float origRunSpeed;
        private float origWalkSpeed;
        private float origTurnSpeed;
        private float origRunTurnSpeed;
        private static FieldInfo currentVelField;
        private bool boostActive;
        private bool settleSinking;
        private float settleTimer;
        private float touchTimer;
        private bool waterRefusalLogged;
        private bool slopeRefusalLogged;
        private string landReason;
        private bool groundRideActive;
        private GroundRideInput groundIn;
        private float groundTelemetryTimer;
        private const float WaterConfirmSeconds = 4f;
        private const float DismountSideDistance = 4.5f;
        private static FieldInfo maxAirAltitudeField;
        private static int dismountMask;
        private const float DismountMaxWade = 1f;
        private const float DismountLavaMask = 0.05f;
        private const float RollBodyHeight = 4.4f;
        private const float SharpTurnHold = 0.15f;
        private const float RollAfterTakeoff = 2.5f;
        private const float AskedRollPause = 1f;
        private Transform rollVisual;
        private bool rollVisualLooked;
        private Vector3 visualRestPos;
        private int rollDir;
        private float sharpTurnTime;
        private Vector3 attitudePrev;
        private Vector3 attitudeNow;
        private float attitudeStamp;
        private int attitudeSteps;
        private bool visualPosed;
        private Player syncRider;
        private Rigidbody syncRiderBody;
        private static AccessTools.FieldRef<GameCamera, float> cameraDistanceRef;
        private static bool cameraDistanceLooked;
        private bool cameraEasing;
        private float cameraEaseTarget;
        private float cameraEaseVelocity;
        private bool cameraEaseRestoresMax;
        private const float PoseSeriesSeconds = 2.4f;
        private const float PoseSeriesInterval = 0.2f;
        private bool flightStatsOn;
        private float statsStart;
        private int statsFrames;
        private float statsStepMin;
        private float statsStepMax;
        private int statsStepSamples;
        private int statsRotChanging;
        private int statsRotMoved;
        private float statsRiderErrSum;
        private float statsRiderErrMax;
        private int statsRiderSamples;
        private float statsSeatMin;
        private float statsSeatMax;
        private Vector3 statsLastPos;
        private Quaternion statsLastRot;
        private bool statsHaveLast;
        private string poseLabel;
        private float poseNext;
        private const float StreamWingsFrom = 16f;
        private const float StreamWingsFull = 20f;
        private const float StreamOnAt = 0.12f;
        private const float StreamOffAt = 0.03f;
        private static Material streamMaterial;
        private static float streamMaterialNextLook;
        private static bool streamMaterialMissLogged;
        private StreamPoint[] streamPoints;
        private bool streamsBuilt;
        private bool streamsEmitting;
        private float streamStrength;
        private const int TailStream = 4;
        private const float TailArcWidth = 1.3f;
        private const float TailArcSeconds = 0.4f;
        private Transform tailTipBone;
        private bool tailTipLooked;
        private const float TailSelfPause = 8f;
        private const float TailSelfCheck = 0.35f;
        private const float TailSelfRange = 0.7f;
        private const float TailWorldDamage = 400f;
        private const float TailLaunchSpeed = 8f;
        private const float TailLaunchMaxRadius = 1.6f;
        private const float TailBandBelow = 3f;
        private const float TailBandAbove = 6f;
        private const float TailBandBelowAir = 6f;
        private const float TailBaseMargin = 8f;
        private const int TailMaxSparks = 6;
        private const int TailMaxWorld = 160;
        private const string TailRingName = "fx_dragon_land";
        private int tailDir;
        private float tailStart;
        private float tailReach;
        private float tailSwept;
        private float tailStartBearing;
        private Vector3 tailPivot;
        private bool tailWorld;
        private bool tailAir;
        private bool tailNextLeft;
        private float nextTailSelfCheck;
        private int tailHits;
        private int tailWorldHits;
        private int tailSparks;
        private HitData tailHit;
        private static Collider[] tailOverlap;
        private static int tailWorldMask;
        private static GameObject tailRingFx;
        private static GameObject tailSparkFx;
        private static GameObject tailHitSfx;
        private static GameObject tailStartSfx;
        private static float tailFxNextLook;
        private const float LandingThudDelay = 0.3f;
        private const float LandingShakeRange = 60f;
        private FootStep[] weightSteps;
        private bool weightLooked;
        private bool weightStepsOn;
        private GameObject[] thudEffects;
        private Transform[] thudFeet;

        /// <summary>
        /// Tries to dig a crater under point, using size as the radius before clamping and deep as
        /// the wanted depth. On success it returns true, with centre set to the rounded ground
        /// point and reach set to the paint radius. On failure reach stays 0, note says why, and
        /// wait is true only when zones or their objects are still loading, so a later retry may
        /// succeed.
        /// </summary>
        private bool TryDigCrater(Vector3 point, float size, float deep, out Vector3 centre, out float reach,
                                  out string note, out bool wait)
        {
            // Every out value is set first, so each early return leaves defined results. centre
            // falls back to the unrounded point.
            note = "";
            centre = point;
            reach = 0f;
            wait = false;

            if (!DiveCrater)
            {
                note = "switched off";
                return false;
            }
            // A game-wide switch that stops all terrain operations.
            if (TerrainOp.m_forceDisableTerrainOps)
            {
                note = "terrain changes are switched off in the game";
                return false;
            }
            // The crater is only dug when probeKind reports plain terrain, not a building or other
            // floor.
            if (probeKind != GroundFloor.Terrain)
            {
                note = "it did not land on the ground itself (" + FloorName(probeKind) + ")";
                return false;
            }

            var objectDb = ObjectDB.instance;
            var zones = ZoneSystem.instance;
            // Every one of these is used further down, so a half-loaded world is refused up front.
            if (objectDb == null || zones == null || ZNetScene.instance == null || ZDOMan.instance == null
                || objectDb.m_terrainOpsByHash == null)
            {
                note = "the world is not ready";
                return false;
            }

            // The centre is the nearest whole metre: that is what the ground there
            // describes, and 16 m meets 17 m at nothing.
            if (!Heightmap.GetHeight(point, out float pointHeight) || Mathf.Abs(pointHeight - point.y) > 1.5f)
            {
                note = "no terrain right under its feet";
                return false;
            }
            // x and z are rounded half up. For example, 12.5 becomes 13 and 12.49 becomes 12,
            // while y keeps the feet height for the next check.
            var at = new Vector3(Mathf.Floor(point.x + 0.5f), point.y, Mathf.Floor(point.z + 0.5f));
            // The rounded point may differ in height from the feet by up to 2.5 m, which is
            // looser than the 1.5 m allowed at the feet.
            if (!Heightmap.GetHeight(at, out float atHeight) || Mathf.Abs(atHeight - point.y) > 2.5f)
            {
                note = "no terrain right under its feet";
                return false;
            }
            // The centre takes the ground height at the rounded point, not the feet height.
            centre = new Vector3(at.x, atHeight, at.z);

            // Example: a size of 20 clamps to a radius of 16, which gives a paint radius of 18.4
            // m.
            float radius = Mathf.Clamp(size, CraterMinSize, CraterMaxSize);
            float paint = radius * CraterPaintReach;
            var player = Player.m_localPlayer;
            // The local player is checked only when the dragon has no rider, and only on the
            // horizontal plane. With a radius of 10, that player must be at least 13.5 m away.
            if (player != null && !HasRider)
            {
                Vector3 apart = player.transform.position - centre;
                apart.y = 0f;
                if (apart.magnitude < paint + 2f)
                {
                    note = "you are standing there";
                    return false;
                }
            }
            // The terrain of the ground round it can live in the zone next door:
            // every test below reads heights, so every zone the crater reaches into
            // has to be loaded and still there, or "the ground is level" was read on
            // ground that is nothing like it.
            if (!CraterZonesReady(centre, paint, paint + CraterBuiltMargin, out note))
            {
                wait = true;
                return false;
            }

            Heightmap map = Heightmap.FindHeightmap(centre);
            if (map == null)
            {
                note = "no terrain there";
                return false;
            }
            // Any lava weight above 0.05 at the centre refuses the crater.
            if (map.GetLava(centre) > 0.05f)
            {
                note = "lava";
                return false;
            }
            // Ground paint is checked out to one metre inside the radius. For example, a radius of
            // 10 checks within 9 m.
            float areaMargin = radius - 2f;
            if (!CraterSurvey(centre, radius, paint, areaMargin + 1f, out float lowest, out bool shaped,
                              out bool noDig))
            {
                note = "the ground around it could not be read";
                return false;
            }
            if (noDig)
            {
                note = "a place where the game lets nobody dig";
                return false;
            }

            // The effective liquid level is the higher of the world water level and the liquid
            // levels sampled around the crater.
            float liquid = Mathf.Max(zones.m_waterLevel, CraterLiquidLevel(centre, radius));
            // Worked example: lowest 32 and liquid 30 give 1.5 m of room. A depth of 4 is then cut
            // to pressSink 1.5, pressFirst 1, and the remaining 0.5 m makes one sink step.
            float roomAbove = lowest - (liquid + CraterLiquidMargin);
            if (roomAbove < CraterMinRoom)
            {
                note = "too close to water or tar";
                return false;
            }
            float pressSink = Mathf.Min(Mathf.Clamp(deep, 0f, CraterMaxDepth), roomAbove);
            float pressFirst = Mathf.Min(pressSink, CraterPressMax);
            int steps = CraterSinkCount(radius, pressSink - pressFirst);
            string sinkSays = "";
            // When the sinks cannot be trusted, the crater is still dug as a flat press, and the
            // reason is appended to the note.
            if (steps > 0 && !CraterSinksKnown(out string sinkWhy))
            {
                steps = 0;
                sinkSays = "; pressed flat only: " + sinkWhy;
            }
            // Ground that the survey found already shaped also gets only the flat press.
            if (steps > 0 && shaped)
            {
                steps = 0;
                sinkSays = "; pressed flat only: the ground there has been dug or shaped before";
            }

            if (EffectArea.IsPointInsideArea(centre, EffectArea.Type.PlayerBase, paint + CraterBaseMargin) != null)
            {
                note = "a player base is near";
                return false;
            }
            if (PlayerBuiltNear(centre, paint + CraterPieceMargin))
            {
                note = "something a player built is near";
                return false;
            }
            if (!PrivateArea.CheckAccess(centre, paint, false, false))
            {
                note = "a ward is in the way";
                return false;
            }
            // CraterMaps is a shared list, so it is cleared before filling and on every exit from
            // this block.
            List<Heightmap> maps = CraterMaps;
            maps.Clear();
            Heightmap.FindHeightmap(centre, paint, maps);
            if (maps.Count == 0)
            {
                note = "no terrain there";
                return false;
            }
            // Every terrain record the paint area touches must be owned here. Unowned records are
            // claimed, and a record owned by someone else refuses the whole crater. Heightmaps
            // without a terrain record are skipped.
            for (int i = 0; i < maps.Count; i++)
            {
                TerrainComp comp = maps[i] != null ? TerrainComp.FindTerrainCompiler(maps[i].transform.position) : null;
                if (comp == null) continue;
                var netView = comp.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid())
                {
                    maps.Clear();
                    note = "the terrain record there is not valid";
                    return false;
                }
                if (!netView.HasOwner())
                {
                    netView.ClaimOwnership();
                }
                if (!netView.IsOwner())
                {
                    maps.Clear();
                    note = "the ground there is another player's to change";
                    return false;
                }
            }
            // Counted before clearing, so the note can report how many heightmaps were touched.
            int zoneCount = maps.Count;
            maps.Clear();

            // Creates the templates on first use, and retries creation on later calls if it failed
            // before.
            if (!EnsureCraterOps())
            {
                note = "the terrain operation could not be set up";
                return false;
            }
            // The templates are registered under their names' stable hashes on every dig, so the
            // game can look them up by name.
            objectDb.m_terrainOpsByHash[StringExtensionMethods.GetStableHashCode(CraterPressName)] = craterPress;
            objectDb.m_terrainOpsByHash[StringExtensionMethods.GetStableHashCode(CraterSinkName)] = craterSink;

            // The press is written with this crater's depth and radii just before it is spawned.
            TerrainOp.Settings pSettings = craterPress.m_settings;
            pSettings.m_levelOffset = -pressFirst;
            pSettings.m_smoothRadius = radius;
            pSettings.m_paintRadius = paint;
            SpawnCraterOp(craterPress, centre);

            TerrainOp.Settings sSettings = craterSink.m_settings;
            // The sink template gets a fixed raise step per operation.
            sSettings.m_levelOffset = -1000f;
            sSettings.m_raiseDelta = CraterSinkStep;
            int done = 0;
            // Each pass spawns one sink with a smaller radius, and done counts how many were
            // spawned.
            for (int i = 0; i < steps && sSettings.m_raiseDelta > 0.01f; i++)
            {
                // Example with radius 10: step 0 has floorR 8, and sqrt(64 + 0.5) gives about
                // 8.03. Step 1 has floorR 7, and sqrt(49.5) gives about 7.04.
                float floorR = radius - CraterSinkLip - i * CraterSinkIn;
                float sinkR = Mathf.Sqrt(Mathf.Floor(floorR * floorR) + 0.5f);
                sSettings.m_raiseRadius = sinkR;
                sSettings.m_smoothRadius = sinkR;
                // Sinks are spawned CraterSinkUp above the centre rather than on it.
                SpawnCraterOp(craterSink, centre + Vector3.up * CraterSinkUp);
                done++;
            }
            reach = paint;
            // The reported depth is the press plus half a metre per sink step. For example, 1 + 2
            // × 0.5 = 2.0 m.
            float depth = pressFirst + done * CraterSinkStep;
            // The floor width reported is that of the last step. For example, radius 10 with 2
            // steps gives (10 − 2 − 1) × 2 = 14 m.
            note = (radius * 2f).ToString("F0") + " m across, "
                 + (depth > 0.05f ? "pressed " + depth.ToString("F1") + " m into the ground"
                                             : "made flat")
                 + (done > 0 ? " (a bowl of " + done + " steps, its floor "
                               + ((radius - CraterSinkLip - (done - 1) * CraterSinkIn) * 2f).ToString("F0")
                               + " m across)" : "")
                 + ", bare earth out to " + paint.ToString("F0") + " m, in " + zoneCount + " zone(s)" + sinkSays;
            return true;
        }

        /// <summary>
        /// Turns extra depth into a number of 0.5 m steps, then drops steps whose radius would be
        /// under CraterSinkMin. For example, radius 4 and extra 3 start at 6 and are cut to 1,
        /// because step 1 would have a radius of 1.
        /// </summary>
        private static int CraterSinkCount(float radius, float extra)
        {
            int n = Mathf.RoundToInt(Mathf.Max(0f, extra) / CraterSinkStep);
            while (n > 0 && radius - CraterSinkLip - (n - 1) * CraterSinkIn < CraterSinkMin) n--;
            return n;
        }

        /// <summary>
        /// The sinks are allowed only when the game version matches the one named in the message
        /// exactly and none of four TerrainComp methods carries a Harmony patch. The first failure
        /// found is given in why.
        /// </summary>
        private static bool CraterSinksKnown(out string why)
        {
            why = null;
            var version = Version.CurrentVersion;
            if (version.m_major != 1 || version.m_minor != 0 || version.m_patch != 16)
            {
                why = "its deep middle is written for Valheim 1.0.16 and this is "
                    + version.ToString();
                return false;
            }
            string changed = TerrainCodeChanged(AccessTools.Method(typeof(TerrainComp), "RaiseTerrain"), "RaiseTerrain")
                ?? TerrainCodeChanged(AccessTools.Method(typeof(TerrainComp), "SmoothTerrain"), "SmoothTerrain")
                ?? TerrainCodeChanged(AccessTools.Method(typeof(TerrainComp), "InternalDoOperation"), "InternalDoOperation")
                ?? TerrainCodeChanged(AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap"), "ApplyToHeightmap");
            if (changed != null)
            {
                why = "its deep middle needs the game's own terrain code, and " + changed;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the method exists and has no patch of any kind from any owner.
        /// Otherwise it returns a sentence for the note.
        /// </summary>
        private static string TerrainCodeChanged(MethodInfo method, string name)
        {
            if (method == null) return "TerrainComp." + name + " is not there";
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return null;
            int n = info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count;
            return n > 0 ? "another mod has patched TerrainComp." + name : null;
        }

        /// <summary>
        /// Samples a 3 by 3 grid at offsets of plus or minus reach around the centre, giving up to
        /// nine distinct zones. Zones that the paint area overlaps must be loaded. Objects in every
        /// listed zone that have data but no spawned instance then count as blockers if their kind
        /// and distance matter.
        /// </summary>
        private static bool CraterZonesReady(Vector3 centre, float paint, float reach, out string note)
        {
            note = "";
            var zones = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            var objects = ZDOMan.instance;
            CraterZones.Clear();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    Vector2s zone = ZoneSystem.GetZone(new Vector3(centre.x + dx * reach, centre.y, centre.z + dz * reach));
                    if (!CraterZones.Contains(zone)) CraterZones.Add(zone);
                }
            var distance = new SimulationDistance(0, 0, false);
            int blockers = 0;
            string firstBlocker = null;
            for (int i = 0; i < CraterZones.Count; i++)
            {
                Vector2s zone = CraterZones[i];
                Vector3 pos = ZoneSystem.GetZonePos(zone);
                // A zone counts as overlapped when both axis distances, less 32 m, are within
                // paint plus 1. For example, with paint 11.5 a zone position up to 44.5 m away on
                // each axis counts.
                bool over = Mathf.Abs(centre.x - pos.x) - 32f <= paint + 1f
                         && Mathf.Abs(centre.z - pos.z) - 32f <= paint + 1f;
                if (over && !zones.IsZoneLoaded(zone))
                {
                    // Both shared lists are emptied on every return path.
                    CraterZones.Clear();
                    CraterZdos.Clear();
                    note = "the ground around it is still being loaded";
                    return false;
                }
                CraterZdos.Clear();
                objects.FindSectorObjects(zone, distance, CraterZdos, null);
                for (int k = 0; k < CraterZdos.Count; k++)
                {
                    var zdo = CraterZdos[k];
                    // Objects already spawned in the scene are skipped. Only ones whose data
                    // exists but which have not appeared yet can hold the crater back.
                    if (zdo == null || !zdo.IsValid() || scene.HaveInstance(zdo)) continue;
                    int prefab = zdo.GetPrefab();
                    byte kind = CraterKind(scene, prefab);
                    if (kind == 0) continue;
                    Vector3 apart = zdo.GetPosition() - centre;
                    apart.y = 0f;
                    float distanceTo = apart.magnitude;
                    // A terrain record holds the crater only in an overlapped zone. Built objects
                    // count only if they have a non-zero creator and lie within 45 m of the paint
                    // edge. Terrain edits count within 10 m, and locations within 45 m.
                    bool holds = ((kind & KindTerrainRecord) != 0 && over)
                              || ((kind & KindBuilt) != 0 && distanceTo <= paint + CraterBuiltMargin
                                  && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                              || ((kind & KindTerrainEdit) != 0 && distanceTo <= paint + CraterEditMargin)
                              || ((kind & KindLocation) != 0 && distanceTo <= paint + CraterLocationMargin);
                    if (!holds) continue;
                    blockers++;
                    if (firstBlocker == null)
                    {
                        var p = scene.GetPrefab(prefab);
                        firstBlocker = p != null ? p.name : "?";
                    }
                }
            }
            CraterZdos.Clear();
            CraterZones.Clear();
            if (blockers > 0)
            {
                note = blockers + " thing(s) a crater has to see are not there yet (the first: " + firstBlocker + ")";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a prefab hash to its kind bits and caches the answer, including 0. A hash of 0 or
        /// an unknown prefab yields 0.
        /// </summary>
        private static byte CraterKind(ZNetScene scene, int prefabHash)
        {
            if (!ReferenceEquals(craterKindsScene, scene))
            {
                CraterKinds.Clear();
                craterKindsScene = scene;
            }
            byte kind;
            if (CraterKinds.TryGetValue(prefabHash, out kind)) return kind;
            kind = 0;
            var prefab = prefabHash != 0 ? scene.GetPrefab(prefabHash) : null;
            if (prefab != null)
            {
                if (prefab.GetComponent<TerrainComp>() != null) kind |= KindTerrainRecord;
                if (prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null) kind |= KindBuilt;
                if (prefab.GetComponentInChildren<TerrainModifier>(true) != null) kind |= KindTerrainEdit;
                if (prefab.GetComponent<LocationProxy>() != null) kind |= KindLocation;
            }
            CraterKinds[prefabHash] = kind;
            return kind;
        }

        /// <summary>
        /// Walks a square grid 2 m apart out to ceil(reach / 2) cells each way. Points up to reach
        /// plus one step are tested for no-build places, and points within radius have their
        /// heights read. Points within paintWithin are tested for shaped ground. One unreadable
        /// height inside the radius fails the whole survey. lowest starts at the centre's own
        /// height.
        /// </summary>
        private static bool CraterSurvey(Vector3 centre, float radius, float reach, float paintWithin,
                                         out float lowest, out bool painted, out bool noDig)
        {
            lowest = centre.y;
            painted = GroundShaped(centre);
            noDig = Location.IsInsideNoBuildLocation(centre);
            // Example: a reach of 11.5 gives half = 6, which is a 13 by 13 grid.
            int half = Mathf.CeilToInt(reach / CraterSurveyStep);
            for (int i = -half; i <= half && !noDig; i++)
                for (int j = -half; j <= half && !noDig; j++)
                {
                    float dx = i * CraterSurveyStep, dz = j * CraterSurveyStep;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > reach + CraterSurveyStep) continue;
                    Vector3 point = new Vector3(centre.x + dx, centre.y, centre.z + dz);
                    noDig = Location.IsInsideNoBuildLocation(point);
                    if (d > radius) continue;
                    if (!Heightmap.GetHeight(point, out float h)) return false;
                    lowest = Mathf.Min(lowest, h);
                    if (!painted && d <= paintWithin) painted = GroundShaped(point);
                }
            return true;
        }

        /// <summary>
        /// Reports ground as shaped when its paint mask's r or b channel is over 0.5, or its g
        /// channel is over 0.5 outside the deep north. A point with no heightmap counts as shaped.
        /// The mask is read half a metre back on x and z.
        /// </summary>
        private static bool GroundShaped(Vector3 p)
        {
            Heightmap map = Heightmap.FindHeightmap(p);
            if (map == null) return true;
            Color paint = map.GetPaintMask(new Vector3(p.x - 0.5f, p.y, p.z - 0.5f));
            bool deepnorth = WorldGenerator.IsDeepnorth(p.x, p.z);
            return paint.r > 0.5f || paint.b > 0.5f || (!deepnorth && paint.g > 0.5f);
        }

        /// <summary>
        /// Takes the highest liquid level from the centre and eight points 45° apart. Even-numbered
        /// points sit at the full radius and odd-numbered ones at half of it.
        /// </summary>
        private static float CraterLiquidLevel(Vector3 centre, float radius)
        {
            float level = Floating.GetLiquidLevel(centre, 0f, LiquidType.All);
            for (int k = 0; k < 8; k++)
            {
                float a = k * 45f * Mathf.Deg2Rad;
                Vector3 o = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (k % 2 == 0 ? radius : radius * 0.5f);
                level = Mathf.Max(level, Floating.GetLiquidLevel(o, 0f, LiquidType.All));
            }
            return level;
        }

        /// <summary>
        /// True when any piece in the radius reports being placed by a player. The shared list is
        /// emptied before and after the scan.
        /// </summary>
        private static bool PlayerBuiltNear(Vector3 centre, float radius)
        {
            CraterPieces.Clear();
            Piece.GetAllPiecesInRadius(centre, radius, CraterPieces);
            bool found = false;
            for (int k = 0; k < CraterPieces.Count && !found; k++)
                found = CraterPieces[k] != null && CraterPieces[k].IsPlacedByPlayer();
            CraterPieces.Clear();
            return found;
        }

        /// <summary>
        /// Each template is built only while its field is null. The press smooths and paints
        /// cleared ground as dirt. The sink raises with a raise power of 0 and also smooths. The
        /// method returns true only when both templates exist.
        /// </summary>
        private static bool EnsureCraterOps()
        {
            if (craterPress == null)
            {
                craterPress = MakeCraterTemplate(CraterPressName);
                if (craterPress != null)
                {
                    TerrainOp.Settings s = craterPress.m_settings;
                    s.m_smooth = true; s.m_smoothPower = CraterPressPower;
                    s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Dirt;
                    s.m_paintHeightCheck = false;
                }
            }
            if (craterSink == null)
            {
                craterSink = MakeCraterTemplate(CraterSinkName);
                if (craterSink != null)
                {
                    TerrainOp.Settings s = craterSink.m_settings;
                    s.m_raise = true; s.m_raisePower = 0f; s.m_raiseDelta = CraterSinkStep;
                    s.m_smooth = true; s.m_smoothPower = CraterPressPower;
                }
            }
            return craterPress != null && craterSink != null;
        }

        /// <summary>
        /// Builds an inactive object that survives scene loads, carrying a TerrainOp with every
        /// option off, an empty effect list and nothing to spawn. Any exception is logged and null
        /// is returned, so the field stays empty and the next call tries again.
        /// </summary>
        private static TerrainOp MakeCraterTemplate(string name)
        {
            try
            {
                GameObject go = new GameObject(name);
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                TerrainOp op = go.AddComponent<TerrainOp>();
                TerrainOp.Settings settings = new TerrainOp.Settings();
                settings.m_levelOffset = 0f; settings.m_level = false; settings.m_square = false;
                settings.m_raise = false; settings.m_smooth = false; settings.m_paintCleared = false;
                settings.m_rotation = false;
                op.m_settings = settings;
                op.m_onPlacedEffect = new EffectList();
                op.m_spawnOnPlaced = null;
                return op;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DragonLord][Dive] the crater's terrain operation could not be made: " + ex.Message);
                return null;
            }
        }
    }
}
