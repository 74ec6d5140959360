/*
 * Draws the in-game tuning panel for the summoned dragon with Unity's immediate-mode GUI and
 * writes edited values straight back into the mount, breath, brain, combat, melee and spawner
 * settings it reads them from. Toggle opens and closes the panel. While it is open, Update keeps
 * the cursor free and closes on Escape, and OnGUI draws a draggable window whose DrawWindow runs
 * the sections top to bottom inside one scroll view. Numeric rows go through DrawRow, which
 * returns a clamped value that the caller assigns back on each GUI pass; breath rows also bump the
 * breath tuning version. SaveValues and ApplySavedValues carry a set of mount and saddle values
 * across summons in static fields.
 */
using BepInEx;
using UnityEngine;
using System;

namespace DragonLord
{
    /// <summary>
    /// Owns the panel's open state, its styles and its drawing; the static fields hold foldout
    /// choices and saved values that outlive any one panel instance or summoned dragon.
    /// </summary>
    public class DragonLordGUI : MonoBehaviour
    {
        // Which parts of the breath section are open. Static so the choice
        // survives a newly summoned dragon.
        private static bool breathShowPlacement;
        private static bool breathShowColors;
        private static bool breathShowEffects;
        private static bool breathShowGround;

        // Which sections are showing THIS frame, captured on OnGUI's layout pass.
        // BeginHorizontal/BeginVertical register their rectangle on the layout pass
        // and look it up on the later passes, so the same rows must be drawn, in the
        // same order, on every pass. A foldout clicked mid-frame changes the statics
        // above; these copies only change on the next layout pass.
        private bool breathLayoutPlacement;
        private bool breathLayoutColors;
        private bool breathLayoutEffects;
        /// <summary>
        /// Unlike the other copies, breathLayoutWorld and breathLayoutFocus mirror DragonBreath
        /// settings rather than foldouts of this panel, because a toggle drawn above them decides
        /// whether their extra rows appear.
        /// </summary>
        private bool breathLayoutWorld;
        private bool breathLayoutGround;
        private bool breathLayoutFocus;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at the component being
        /// destroyed, so a newer panel's registration survives an older one going away.
        /// </summary>
        public static DragonLordGUI Instance;
        /// <summary>
        /// The flame look foldout is the only breath foldout that starts open.
        /// </summary>
        private static bool breathShowVisual = true;

        /// <summary>
        /// Built once, when the class is first used, from the three visual sources DragonBreath
        /// describes; the button shows the entry at visualSource clamped to 0..2.
        /// </summary>
        private static readonly string[] BreathSourceLabels = new[]
        {
            "Source: " + DragonBreath.DescribeVisualSource(0),
            "Source: " + DragonBreath.DescribeVisualSource(1),
            "Source: " + DragonBreath.DescribeVisualSource(2),
        };
        /// <summary>
        /// Indexed by DragonBreath.axisMode, so the order must stay Auto, +X, -X, +Y, -Y, +Z, -Z to
        /// match the mode numbers the button cycles through with modulo 7.
        /// </summary>
        private static readonly string[] BreathAxisLabels = new[]
        {
            "Stream axis of the effect: Auto  (click to change)",
            "Stream axis of the effect: +X  (click to change)",
            "Stream axis of the effect: -X  (click to change)",
            "Stream axis of the effect: +Y  (click to change)",
            "Stream axis of the effect: -Y  (click to change)",
            "Stream axis of the effect: +Z  (click to change)",
            "Stream axis of the effect: -Z  (click to change)",
        };
        /// <summary>
        /// Label triples for BreathColorRows, which reads them as [0] red, [1] green, [2] blue;
        /// held in statics so no arrays are built on each GUI pass.
        /// </summary>
        private static readonly string[] BreathLabelsAStart = { "A start R", "A start G", "A start B" };
        private static readonly string[] BreathLabelsAEnd = { "A end R", "A end G", "A end B" };
        private static readonly string[] BreathLabelsBStart = { "B start R", "B start G", "B start B" };
        private static readonly string[] BreathLabelsBEnd = { "B end R", "B end G", "B end B" };
        private static readonly string[] BreathLabelsSpark = { "Spark R", "Spark G", "Spark B" };

        /// <summary>
        /// Scroll offset of the main view, returned by BeginScrollView on each pass and fed back on
        /// the next; it is per instance, so a new panel starts at the top.
        /// </summary>
        private Vector2 scrollPos;

        /// <summary>
        /// ApplySavedValues compares savedVersion against this, so raising the number makes a
        /// snapshot taken under the older number be dropped instead of applied.
        /// </summary>
        private const int CURRENT_SAVE_VERSION = 3; // matches current code

        /// <summary>
        /// Set only by SaveValues; ApplySavedValues does nothing while it is false and clears it
        /// when the stored version does not match.
        /// </summary>
        private static bool hasSavedValues = false;
        private static int savedVersion = 0;
        /// <summary>
        /// Saddle, seat and saddle-size snapshots, each written only when the spawner returns the
        /// matching transform, so a missing transform leaves the previous capture in place.
        /// </summary>
        private static float savedSaddleX, savedSaddleY, savedSaddleZ;
        private static float savedMountX, savedMountY, savedMountZ;
        private static float savedSaddleVisualScale;
        private static float savedThrust, savedSprint, savedTurnRate, savedPitchRate, savedBankRate;
        private static float savedAccel, savedDecel, savedMaxPitch, savedMaxBank, savedAnimSmooth;
        private static float savedCamDist, savedHoverAmp, savedHoverFreq;
        private static float savedFollowSpeed, savedHoverHeight;
        private static float savedFireDamage, savedFireSpeed, savedFireAOE;
        /// <summary>
        /// Static, so the checkbox keeps its state across panel instances; the animator, AI and
        /// rigidbody changes are made only on the pass where the checkbox flips.
        /// </summary>
        private static bool dragonFrozen = false;
        private static float savedHue;
        private static Color savedBodyTint = new Color(0.56f, 0f, 0f, 1f);
        private static float savedSat = -0.02f, savedVal = -0.17f;
        private static Vector3 savedFlameOffset = new Vector3(0f, 0.1f, 0.5f);
        private static float savedFlameScale = 1f, savedFlameEmberRate = 5f, savedFlameAttackRate = 40f;
        private static int savedFlameMode = 1;

        /// <summary>
        /// Copies the mount's tuning fields and the spawner's saddle transforms into the static
        /// snapshot and stamps it with CURRENT_SAVE_VERSION. A null mount returns at once and
        /// leaves any earlier snapshot untouched.
        /// </summary>
        public static void SaveValues(DragonLordMount mount)
        {
            if (mount == null) return;
            hasSavedValues = true;
            savedVersion = CURRENT_SAVE_VERSION;
            savedThrust = mount.thrustSpeed;
            savedSprint = mount.sprintMultiplier;
            savedTurnRate = mount.turnRate;
            savedPitchRate = mount.pitchRate;
            savedBankRate = mount.bankRate;
            savedAccel = mount.accelTime;
            savedDecel = mount.decelTime;
            savedMaxPitch = mount.maxPitchAngle;
            savedMaxBank = mount.maxBankAngle;
            savedAnimSmooth = mount.animSmoothTime;
            savedCamDist = mount.mountCameraDistance;
            savedHoverAmp = mount.hoverAmplitude;
            savedHoverFreq = mount.hoverFrequency;
            savedFollowSpeed = mount.followSpeed;
            savedHoverHeight = mount.hoverHeight;
            savedFireDamage = mount.fireballDamage;
            savedFireSpeed = mount.fireballSpeed;
            savedFireAOE = mount.fireballAOE;
            savedBodyTint = mount.bodyTintColor;
            savedHue = mount.hueShift;
            savedSat = mount.saturationShift;
            savedVal = mount.valueShift;
            savedFlameOffset = mount.flameOffset;
            savedFlameScale = mount.flameScale;
            savedFlameEmberRate = mount.flameEmberRate;
            savedFlameAttackRate = mount.flameAttackRate;
            savedFlameMode = mount.flameMode;

            // Saddle values come from the spawner singleton rather than from the mount; with no
            // spawner only the mount fields are captured.
            var spawner = DragonLordSpawner.Instance;
            if (spawner != null)
            {
                Transform saddleGO = spawner.GetSaddleGO();
                Transform mountPoint = spawner.GetMountPoint();
                Transform saddleVis = spawner.GetSaddleTransform();
                if (saddleGO != null)
                {
                    savedSaddleX = saddleGO.localPosition.x;
                    savedSaddleY = saddleGO.localPosition.y;
                    savedSaddleZ = saddleGO.localPosition.z;
                }
                if (mountPoint != null)
                {
                    savedMountX = mountPoint.localPosition.x;
                    savedMountY = mountPoint.localPosition.y;
                    savedMountZ = mountPoint.localPosition.z;
                }
                if (saddleVis != null)
                {
                    // Only the x component is kept, because the saddle scale is handled as uniform
                    // here: the Saddle Size row and ApplySavedValues both write Vector3.one times
                    // one number.
                    savedSaddleVisualScale = saddleVis.localScale.x;
                }
            }
        }

        /// <summary>
        /// Writes the snapshot from SaveValues back onto a mount and onto the spawner's saddle
        /// transforms. It returns early for a null mount or when nothing was saved. A version
        /// mismatch drops the snapshot for good, so later calls also return early until SaveValues
        /// runs again.
        /// </summary>
        public static void ApplySavedValues(DragonLordMount mount)
        {
            if (mount == null) return;
            if (!hasSavedValues) return;

            if (savedVersion != CURRENT_SAVE_VERSION)
            {
                Debug.Log("[DragonLord] Skipping stale saved values (old version)");
                hasSavedValues = false;
                return;
            }

            // The mount fields are restored first and do not depend on the spawner; the saddle
            // transforms follow only when a spawner exists.
            mount.thrustSpeed = savedThrust;
            mount.sprintMultiplier = savedSprint;
            mount.turnRate = savedTurnRate;
            mount.pitchRate = savedPitchRate;
            mount.bankRate = savedBankRate;
            mount.accelTime = savedAccel;
            mount.decelTime = savedDecel;
            mount.maxPitchAngle = savedMaxPitch;
            mount.maxBankAngle = savedMaxBank;
            mount.animSmoothTime = savedAnimSmooth;
            mount.mountCameraDistance = savedCamDist;
            mount.hoverAmplitude = savedHoverAmp;
            mount.hoverFrequency = savedHoverFreq;
            mount.followSpeed = savedFollowSpeed;
            mount.hoverHeight = savedHoverHeight;
            mount.fireballDamage = savedFireDamage;
            mount.fireballSpeed = savedFireSpeed;
            mount.fireballAOE = savedFireAOE;
            mount.bodyTintColor = savedBodyTint;
            mount.hueShift = savedHue;
            mount.saturationShift = savedSat;
            mount.valueShift = savedVal;
            mount.flameOffset = savedFlameOffset;
            mount.flameScale = savedFlameScale;
            mount.flameEmberRate = savedFlameEmberRate;
            mount.flameAttackRate = savedFlameAttackRate;
            mount.flameMode = savedFlameMode;

            // Transforms are fetched fresh here rather than kept from SaveValues, so the values
            // land on whatever saddle the spawner holds now.
            var spawner = DragonLordSpawner.Instance;
            if (spawner != null)
            {
                Transform saddleGO = spawner.GetSaddleGO();
                Transform mountPoint = spawner.GetMountPoint();
                Transform saddleVis = spawner.GetSaddleTransform();
                if (saddleGO != null)
                {
                    saddleGO.localPosition = new Vector3(savedSaddleX, savedSaddleY, savedSaddleZ);
                }
                if (mountPoint != null)
                {
                    mountPoint.localPosition = new Vector3(savedMountX, savedMountY, savedMountZ);
                }
                // A saved scale of zero is the field's default and means no saddle size was ever
                // captured; writing it would shrink the saddle to nothing, so only a positive size
                // is applied.
                if (saddleVis != null && savedSaddleVisualScale > 0f)
                {
                    saddleVis.localScale = Vector3.one * savedSaddleVisualScale;
                }
            }

            Debug.Log("[DragonLord] Applied saved GUI values from previous summon");
        }

        /// <summary>
        /// Static so other code can ask whether the panel is open without a reference to it; only
        /// Toggle changes it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Flips IsOpen. Opening frees the cursor at once instead of waiting for the next Update.
        /// Both the X button and Escape close through here, so either way of closing runs the flame
        /// tuning save.
        /// </summary>
        public void Toggle()
        {
            IsOpen = !IsOpen;
            if (IsOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // Flame tuning done through the panel is saved when it closes.
                DragonBreath.SaveTuning();
            }
        }

        /// <summary>
        /// While open, re-frees the cursor every frame, so the panel stays usable even if the
        /// cursor gets locked between frames.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Escape closes the panel; ResetInputAxes then makes Unity report buttons and axes as
            // released for the rest of the frame, so the same press does not also act elsewhere.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Toggle();
                Input.ResetInputAxes();
            }
        }

        /// <summary>
        /// Built once by InitStyles; all of these stay null until the first open draw.
        /// </summary>
        private GUIStyle windowStyle;
        private GUIStyle headerStyle;
        private GUIStyle labelStyle;
        private GUIStyle valueStyle;
        private GUIStyle buttonStyle;
        private GUIStyle closeBtnStyle;
        private Texture2D bgTexture;
        private string breathStatusText = "";
        /// <summary>
        /// Time the cached breath status was fetched; starting at -10 puts it outside the 0.5 s
        /// refresh window, so the first draw fetches at once.
        /// </summary>
        private float breathStatusTime = -10f;
        /// <summary>
        /// Per-instance layout copy of breathShowVisual; it starts true so it agrees with that
        /// foldout's default before the first layout capture.
        /// </summary>
        private bool breathLayoutVisual = true;

        /// <summary>
        /// Default saddle size, written as a uniform scale by the reset button. The default
        /// positions below all lie inside the ±0.02 range of the position rows, and this size
        /// inside the 0.001..0.05 size range, so the sliders can reach the reset values.
        /// </summary>
        private const float DEF_SADDLE_VIS_SCALE = 0.002f;
        private static readonly Vector3 DEF_SADDLE_POS = new Vector3(0.0004f, 0.0075f, -0.0038f);
        private static readonly Vector3 DEF_SADDLE_ROT = new Vector3(161.25f, 0f, 181.05f);
        private static readonly Vector3 DEF_SEAT_POS = new Vector3(0f, -0.0008f, 0.0007f);
        private static readonly Vector3 DEF_SEAT_ROT = new Vector3(231.53f, 0f, 177f);
        /// <summary>
        /// The saddle and seat angles live in these statics rather than in the transforms.
        /// DrawWindow edits the Euler triples and rebuilds the rotation from them on each pass, so
        /// the sliders show the triple last set instead of one read back from a quaternion.
        /// </summary>
        private static Vector3 saddleRot = DEF_SADDLE_ROT;
        private static Vector3 seatRot = DEF_SEAT_ROT;
        private GUIStyle toggleStyle;
        /// <summary>
        /// Starting window position and size; GUI.Window returns the rectangle after any drag, and
        /// OnGUI stores it so the window stays where it was dropped while this instance lives.
        /// </summary>
        private Rect windowRect = new Rect(20, 20, 520, 1000);
        /// <summary>
        /// Guards InitStyles. GUI.skin can only be used inside OnGUI, so the styles are built on
        /// the first open draw rather than in Awake.
        /// </summary>
        private bool stylesReady = false;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Also frees the background texture, which InitStyles made with new Texture2D; Unity does
        /// not release such runtime textures along with the component.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (bgTexture != null) Destroy(bgTexture);
        }

        /// <summary>
        /// Draws the flame breath section and writes straight into DragonBreath's static tunables.
        /// Rows that shape the stream go through BreathRow, so a change bumps tuningVersion, while
        /// the damage, placement and light and sound rows use DrawRow and leave it alone. Foldouts
        /// choose their rows from the layout-pass copies taken below.
        /// </summary>
        private void DrawBreathSection(DragonLordMount mount)
        {
            GUILayout.Label("Flame Breath", headerStyle);

            // With the breath disabled the section collapses to one line and returns before the
            // layout copies are taken; nothing below depends on them in that case.
            if (!DragonBreath.Enabled)
            {
                GUILayout.Label("  Off ([Features] FlameBreath = false): LMB fires the old fireballs.", labelStyle);
                GUILayout.Space(6);
                return;
            }

            DragonBreath breath = mount != null ? mount.breath : null;
            // A missing breath component also returns before the capture, so the layout copies
            // keep their last values until a later layout pass reaches it.
            if (breath == null)
            {
                GUILayout.Label("  The flame breath component is missing.", labelStyle);
                GUILayout.Space(6);
                return;
            }

            // Only the Layout event refreshes the copies. For example, clicking "[+] Flame colors"
            // flips breathShowColors during a mouse event, but the color rows first appear on the
            // next frame's Layout pass, and then on every pass after it.
            if (Event.current.type == EventType.Layout)
            {
                breathLayoutVisual = breathShowVisual;
                breathLayoutPlacement = breathShowPlacement;
                breathLayoutColors = breathShowColors;
                breathLayoutEffects = breathShowEffects;
                breathLayoutWorld = DragonBreath.damageWorldObjects;
                breathLayoutGround = breathShowGround;
                breathLayoutFocus = DragonBreath.jetFocus;
            }
            DragonBreath.testStream = GUILayout.Toggle(DragonBreath.testStream, "  Hold test stream (visual only, no damage)", toggleStyle);

            GUILayout.Label("  Palette (the game's own fire colors for this effect):", labelStyle);
            GUILayout.BeginHorizontal();
            // One button per palette name, all in one row; the count comes from PaletteNames, so a
            // longer list widens the row.
            for (int i = 0; i < DragonBreath.PaletteNames.Length; i++)
            {
                if (GUILayout.Button(DragonBreath.PaletteNames[i], buttonStyle, GUILayout.Height(24)))
                {
                    DragonBreath.ApplyPalette(i);
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Label("  Damage", labelStyle);
            // Each DrawRow call both draws and returns. With fire damage at 100, one "++" click
            // adds 5 × 20 = 100 for 200, and the result is written back to the static on the same
            // pass.
            DragonBreath.fireDamagePerSecond = DrawRow("Fire dmg / s", DragonBreath.fireDamagePerSecond, 20f, 3000f, 20f, "F0");
            DragonBreath.blastDamagePerSecond = DrawRow("Blast dmg / s", DragonBreath.blastDamagePerSecond, 0f, 600f, 10f, "F0");
            DragonBreath.baseRange = DrawRow("Range (m)", DragonBreath.baseRange, 5f, 100f, 1f, "F0");
            DragonBreath.coneHalfAngle = DrawRow("Cone half-angle", DragonBreath.coneHalfAngle, 3f, 45f, 1f, "F0");
            DragonBreath.aimLimitAngle = DrawRow("Aim limit side/up", DragonBreath.aimLimitAngle, 20f, 120f, 5f, "F0");
            DragonBreath.aimDownLimit = DrawRow("Aim limit down", DragonBreath.aimDownLimit, 20f, 89f, 1f, "F0");
            DragonBreath.aimAtCrosshair = GUILayout.Toggle(DragonBreath.aimAtCrosshair, "  Rider: stream converges on the crosshair", toggleStyle);
            DragonBreath.damageWorldObjects = GUILayout.Toggle(DragonBreath.damageWorldObjects, "  Wreck the world: trees, rock and ore, the world's buildings", toggleStyle);
            // The world-damage rows follow breathLayoutWorld, the layout copy, so ticking the box
            // above shows them from the next frame rather than partway through this one.
            if (breathLayoutWorld)
            {
                DragonBreath.worldDamagePerSecond = DrawRow("World dmg / s", DragonBreath.worldDamagePerSecond, 10f, 2000f, 10f, "F0");
                DragonBreath.aiDestroysWorld = GUILayout.Toggle(DragonBreath.aiDestroysWorld, "  ... also when the dragon fires on its own (never around a player base)", toggleStyle);
                DragonBreath.burnPlayerBuildings = GUILayout.Toggle(DragonBreath.burnPlayerBuildings, "  ... and what players built, YOUR BASE included", toggleStyle);
            }

            // BreathFoldout draws the header button and returns the layout-pass state; the ref
            // flag it flips is the static that the next Layout pass copies.
            if (BreathFoldout("[-]  Ground fire and smoke", "[+]  Ground fire and smoke", ref breathShowGround, breathLayoutGround))
            {
                DragonBreath.groundFire = GUILayout.Toggle(DragonBreath.groundFire, "  The ground burns where the stream reached it", toggleStyle);
                DragonBreath.groundFireSeconds = DrawRow("Burns for (s)", DragonBreath.groundFireSeconds, 1f, 30f, 0.5f, "F1");
                DragonBreath.groundFireSize = DrawRow("Fire size", DragonBreath.groundFireSize, 0.5f, 4f, 0.1f, "F1");
                DragonBreath.groundFireMax = DrawRow("Most fires", DragonBreath.groundFireMax, 1f, 40f, 1f, "F0");
                DragonBreath.groundFireDamagePerSecond = DrawRow("Fire dmg / s", DragonBreath.groundFireDamagePerSecond, 0f, 400f, 5f, "F0");
                DragonBreath.groundSmoke = DrawRow("Smoke", DragonBreath.groundSmoke, 0f, 3f, 0.1f, "F1");
            }

            if (BreathFoldout("[-]  Flame look", "[+]  Flame look", ref breathShowVisual, breathLayoutVisual))
            {
                // visualSource is clamped only to pick the label, so a stored value outside 0..2
                // shows the nearest end label. The click wraps with modulo 3: 2 becomes (2 + 1) %
                // 3 = 0.
                if (GUILayout.Button(BreathSourceLabels[Mathf.Clamp(DragonBreath.visualSource, 0, 2)], buttonStyle, GUILayout.Height(24)))
                {
                    DragonBreath.visualSource = (DragonBreath.visualSource + 1) % 3;
                    // A new source rebuilds the visual at once instead of bumping tuningVersion.
                    breath.RebuildVisual();
                }
                // StatusSummary is sampled at most twice a second of unscaled time, so the line
                // still updates while the game is paused or slowed, and the several GUI passes of
                // a frame share one cached string.
                if (Time.unscaledTime - breathStatusTime > 0.5f)
                {
                    breathStatusTime = Time.unscaledTime;
                    breathStatusText = "  " + breath.StatusSummary;
                }
                GUILayout.Label(breathStatusText, labelStyle);
                DragonBreath.flameSize = BreathRow("Flame size", DragonBreath.flameSize, 0.1f, 4f, 0.05f);
                DragonBreath.mouthWidth = BreathRow("Width at mouth (m)", DragonBreath.mouthWidth, 0.3f, 4f, 0.05f);
                DragonBreath.jetSwell = BreathRow("Width 5 m out (m)", DragonBreath.jetSwell, 0f, 8f, 0.1f, "F1");
                // The toggle goes through a local first, so tuningVersion is bumped only on the
                // pass where jetFocus really changes, not on every pass.
                bool focusJet = GUILayout.Toggle(DragonBreath.jetFocus, "  Focused jet in place of the plume: narrows onto where it is aimed and ends there", toggleStyle);
                if (focusJet != DragonBreath.jetFocus)
                {
                    DragonBreath.jetFocus = focusJet;
                    DragonBreath.tuningVersion++;
                }
                // The width rows follow the layout copy of jetFocus: a focused jet shows only the
                // tip width, and the plume shows the four thickness, heat and core rows instead.
                if (breathLayoutFocus)
                {
                    DragonBreath.jetTip = BreathRow("Width at the end (part)", DragonBreath.jetTip, 0.15f, 1f, 0.05f);
                }
                else
                {
                    DragonBreath.flameThickness = BreathRow("Thickness", DragonBreath.flameThickness, 0.5f, 2.5f, 0.05f);
                    DragonBreath.mouthHeat = BreathRow("Mouth heat", DragonBreath.mouthHeat, 0f, 2f, 0.05f);
                    DragonBreath.coreStrength = BreathRow("Pressure core", DragonBreath.coreStrength, 0f, 2f, 0.05f);
                    DragonBreath.coreLength = BreathRow("Core length (m)", DragonBreath.coreLength, 5f, 30f, 0.5f, "F1");
                }
                DragonBreath.mouthGlow = BreathRow("Fire in the mouth", DragonBreath.mouthGlow, 0f, 3f, 0.1f, "F1");
                DragonBreath.flameSpeed = BreathRow("Flame speed", DragonBreath.flameSpeed, 0.1f, 3f, 0.05f);
                DragonBreath.flameLifetime = BreathRow("Flame lifetime", DragonBreath.flameLifetime, 0.2f, 3f, 0.05f);
                DragonBreath.flameDensity = BreathRow("Flame density", DragonBreath.flameDensity, 0.3f, 4f, 0.1f);
                DragonBreath.inheritFlightSpeed = BreathRow("Flight boost", DragonBreath.inheritFlightSpeed, 0f, 1.5f, 0.1f);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Rebuild visual", buttonStyle, GUILayout.Height(24)))
                {
                    breath.RebuildVisual();
                }
                if (GUILayout.Button("Log diagnostics", buttonStyle, GUILayout.Height(24)))
                {
                    breath.LogDiagnostics();
                }
                GUILayout.EndHorizontal();
            }
            if (BreathFoldout("[-]  Mouth placement", "[+]  Mouth placement", ref breathShowPlacement, breathLayoutPlacement))
            {
                DragonBreath.mouthDistance = DrawRow("Mouth dist (m)", DragonBreath.mouthDistance, 0f, 4f, 0.05f);
                DragonBreath.mouthUp = DrawRow("Mouth up (m)", DragonBreath.mouthUp, -3f, 3f, 0.05f);
                DragonBreath.offsetRight = DrawRow("Offset right", DragonBreath.offsetRight, -5f, 5f, 0.1f);
                DragonBreath.offsetUp = DrawRow("Offset up", DragonBreath.offsetUp, -5f, 5f, 0.1f);
                DragonBreath.offsetForward = DrawRow("Offset forward", DragonBreath.offsetForward, -5f, 5f, 0.1f);
                DragonBreath.rotationPitch = DrawRow("Pitch (up +)", DragonBreath.rotationPitch, -60f, 60f, 1f, "F0");
                DragonBreath.rotationYaw = DrawRow("Yaw (right +)", DragonBreath.rotationYaw, -60f, 60f, 1f, "F0");
                DragonBreath.rotationRoll = DrawRow("Roll", DragonBreath.rotationRoll, -180f, 180f, 5f, "F0");
                // axisMode cycles through 0..6 and wraps, so 6 becomes (6 + 1) % 7 = 0, which is
                // Auto. The clamp guards only the label lookup, and a change bumps tuningVersion
                // just as a BreathRow would.
                if (GUILayout.Button(BreathAxisLabels[Mathf.Clamp(DragonBreath.axisMode, 0, 6)], buttonStyle, GUILayout.Height(24)))
                {
                    DragonBreath.axisMode = (DragonBreath.axisMode + 1) % 7;
                    DragonBreath.tuningVersion++;
                }
            }
            if (BreathFoldout("[-]  Flame colors", "[+]  Flame colors", ref breathShowColors, breathLayoutColors))
            {
                GUILayout.Label("  Colors are HDR (above 1 glows). A and B are the flame's two color gradients (start and end of a particle's life).", labelStyle);
                // Each color goes through three BreathRow calls, so editing any one component
                // bumps tuningVersion.
                DragonBreath.flameAStart = BreathColorRows(BreathLabelsAStart, DragonBreath.flameAStart);
                DragonBreath.flameAEnd = BreathColorRows(BreathLabelsAEnd, DragonBreath.flameAEnd);
                DragonBreath.flameBStart = BreathColorRows(BreathLabelsBStart, DragonBreath.flameBStart);
                DragonBreath.flameBEnd = BreathColorRows(BreathLabelsBEnd, DragonBreath.flameBEnd);
                DragonBreath.colorBrightness = BreathRow("Brightness", DragonBreath.colorBrightness, 0.2f, 3f, 0.05f);
                DragonBreath.sparkColor = BreathColorRows(BreathLabelsSpark, DragonBreath.sparkColor);
            }
            if (BreathFoldout("[-]  Light and sound", "[+]  Light and sound", ref breathShowEffects, breathLayoutEffects))
            {
                DragonBreath.lightEnabled = GUILayout.Toggle(DragonBreath.lightEnabled, "  Warm light at the mouth", toggleStyle);
                DragonBreath.lightIntensity = DrawRow("Light power", DragonBreath.lightIntensity, 0f, 8f, 0.25f, "F2");
                DragonBreath.lightRange = DrawRow("Light range", DragonBreath.lightRange, 3f, 60f, 1f, "F0");
                DragonBreath.soundEnabled = GUILayout.Toggle(DragonBreath.soundEnabled, "  Breath sounds", toggleStyle);
                DragonBreath.soundVolume = DrawRow("Sound volume", DragonBreath.soundVolume, 0f, 2f, 0.05f, "F2");
            }
            // The foldout flags are private to this panel, so they stay open or closed as they
            // were. Settings such as jetFocus that ResetTunables may change are picked up by the
            // next layout pass.
            if (GUILayout.Button("Reset flame tuning", buttonStyle, GUILayout.Height(24)))
            {
                DragonBreath.ResetTunables();
            }
            GUILayout.Space(6);
        }

        /// <summary>
        /// A foldout button that flips the open state, but answers with the state captured on the
        /// layout pass, so the rows below it are the same on every pass of a frame.
        /// </summary>
        private bool BreathFoldout(string openTitle, string closedTitle, ref bool open, bool layoutOpen)
        {
            // The title also comes from layoutOpen, so after a click the button text and the rows
            // beneath it keep agreeing until the next Layout pass switches both.
            if (GUILayout.Button(layoutOpen ? openTitle : closedTitle, buttonStyle, GUILayout.Height(24)))
            {
                open = !open;
            }
            return layoutOpen;
        }

        /// <summary>
        /// A row for a breath value that bumps the tuning version when the value changed,
        /// so the stream is re-shaped.
        /// </summary>
        private float BreathRow(string label, float value, float min, float max, float step, string fmt = "F2")
        {
            float next = DrawRow(label, value, min, max, step, fmt);
            // Any difference counts, including the clamp inside DrawRow: a stored value outside
            // [min, max] comes back clamped and bumps the version once, on the first pass that
            // draws it.
            if (next != value)
            {
                DragonBreath.tuningVersion++;
            }
            return next;
        }

        /// <summary>Three rows for one HDR RGB color, each component from 0 to 8.</summary>
        private Color BreathColorRows(string[] labels, Color color)
        {
            // Color is a struct, so these edits change the local copy and reach DragonBreath only
            // when the caller assigns the returned value; alpha passes through untouched.
            color.r = BreathRow(labels[0], color.r, 0f, 8f, 0.05f);
            color.g = BreathRow(labels[1], color.g, 0f, 8f, 0.05f);
            color.b = BreathRow(labels[2], color.b, 0f, 8f, 0.05f);
            return color;
        }

        /// <summary>
        /// Draws the companion combat tuning. Most rows write a static on DragonCombat,
        /// DragonBrain, DragonMelee or DragonLordMount directly. Only the readout line and the two
        /// buttons need the live DragonCombat instance, and the rows stay editable while it is
        /// null.
        /// </summary>
        private void DrawCombatSection(DragonLordMount mount)
        {
            GUILayout.Label("Companion Combat", headerStyle);

            // With the companion AI off, the whole section is hidden, including the tail sweep,
            // dive bomb and Code Red settings that belong to DragonLordMount.
            if (!DragonBrain.Enabled)
            {
                GUILayout.Label("  Companion AI is switched off ([Features] CompanionAI).", labelStyle);
                GUILayout.Space(6);
                return;
            }

            // The breath is the weapon. With it off the dragon will never engage, which is worth
            // saying in plain words rather than leaving someone to work out why no fights start.
            if (!DragonBreath.Enabled)
            {
                GUILayout.Label("  Flame breath is switched off ([Features] FlameBreath): the dragon has no weapon and will not engage.", labelStyle);
            }
            GUILayout.Label(DragonCommands.KeyHint, labelStyle);
            // The combat instance may be absent; the readout is then skipped, but the settings
            // rows still draw, since they only write statics.
            DragonCombat combat = DragonCombat.Instance;
            if (combat != null)
            {
                GUILayout.Label(combat.Readout, labelStyle);
            }

            DragonCombat.GuardEnabled = GUILayout.Toggle(DragonCombat.GuardEnabled, "  Guard: attack threats on its own", toggleStyle);
            DragonCombat.DefendWhileGrounded = GUILayout.Toggle(DragonCombat.DefendWhileGrounded, "  Defend while grounded (Follow order)", toggleStyle);
            DragonCombat.EngageBosses = GUILayout.Toggle(DragonCombat.EngageBosses, "  Engage bosses", toggleStyle);

            DragonCombat.roarOnEngage = GUILayout.Toggle(DragonCombat.roarOnEngage, "  Roar when a fight starts", toggleStyle);
            DragonCombat.announceFights = GUILayout.Toggle(DragonCombat.announceFights, "  Message when a fight starts", toggleStyle);
            DragonCommands.ShowStatusLine = GUILayout.Toggle(DragonCommands.ShowStatusLine, "  Status line on screen", toggleStyle);
            GUILayout.Label("  Threat detection (distances from you)", labelStyle);
            DragonCombat.guardRadius = DrawRow("Guard Radius", DragonCombat.guardRadius, 10f, 120f, 5f, "F0");
            DragonCombat.leashRadius = DrawRow("Leash Radius", DragonCombat.leashRadius, 20f, 150f, 5f, "F0");
            DragonCombat.closeThreatRadius = DrawRow("Close Threat", DragonCombat.closeThreatRadius, 0f, 40f, 1f, "F0");
            DragonCombat.maxDragonDistance = DrawRow("Dragon Max Dist", DragonCombat.maxDragonDistance, 40f, 200f, 5f, "F0");
            DragonCombat.scanInterval = DrawRow("Scan Interval", DragonCombat.scanInterval, 0.2f, 2f, 0.1f, "F1");
            GUILayout.Label("  Fire control", labelStyle);
            DragonCombat.burstDuration = DrawRow("Burst Length", DragonCombat.burstDuration, 0.5f, 10f, 0.5f, "F1");
            DragonCombat.minBurstSeconds = DrawRow("Shortest Burst", DragonCombat.minBurstSeconds, 0f, 8f, 0.5f, "F1");
            DragonCombat.burstRoarChance = DrawRow("Roar With Burst", DragonCombat.burstRoarChance, 0f, 1f, 0.05f, "F2");
            DragonCombat.burstPause = DrawRow("Burst Pause", DragonCombat.burstPause, 0f, 5f, 0.25f, "F2");
            DragonCombat.rangeSlack = DrawRow("Range Slack", DragonCombat.rangeSlack, 1f, 3f, 0.05f, "F2");
            DragonCombat.giveUpSeconds = DrawRow("Give Up After", DragonCombat.giveUpSeconds, 5f, 60f, 1f, "F0");
            DragonCombat.noProgressSeconds = DrawRow("Give Up If Unhurt", DragonCombat.noProgressSeconds, 0f, 40f, 1f, "F0");
            DragonCombat.retargetHold = DrawRow("Retarget Hold", DragonCombat.retargetHold, 0f, 10f, 0.5f, "F1");
            DragonCombat.cancelIgnoreSeconds = DrawRow("Ignore After Cancel", DragonCombat.cancelIgnoreSeconds, 0f, 120f, 5f, "F0");
            DragonCombat.quietAfterRecall = DrawRow("Quiet After Recall", DragonCombat.quietAfterRecall, 0f, 30f, 1f, "F0");

            GUILayout.Label("  Attack runs and claws", labelStyle);
            DragonCombat.allowStrafe = GUILayout.Toggle(DragonCombat.allowStrafe, "  Strafing runs (glides past, flame along the ground)", toggleStyle);
            DragonCombat.strafeChance = DrawRow("Strafe Chance", DragonCombat.strafeChance, 0f, 1f, 0.05f, "F2");
            DragonBrain.StrafeSpeed = DrawRow("Strafe Speed", DragonBrain.StrafeSpeed, 6f, 30f, 1f, "F0");
            DragonBrain.StrafeHeight = DrawRow("Strafe Height", DragonBrain.StrafeHeight, 6f, 25f, 1f, "F0");
            DragonBrain.StrafeLookDown = DrawRow("Strafe Aim Down", DragonBrain.StrafeLookDown, 15f, 75f, 1f, "F0");
            DragonCombat.allowSwoop = GUILayout.Toggle(DragonCombat.allowSwoop, "  Swoops (dives, strikes with its claws)", toggleStyle);
            DragonCombat.swoopChance = DrawRow("Swoop Chance", DragonCombat.swoopChance, 0f, 1f, 0.05f, "F2");
            DragonBrain.SwoopSpeed = DrawRow("Swoop Speed", DragonBrain.SwoopSpeed, 10f, 45f, 1f, "F0");
            DragonMelee.Enabled = GUILayout.Toggle(DragonMelee.Enabled, "  Claws and bite (riding: Shift + quick left click)", toggleStyle);
            DragonMelee.clawDamage = DrawRow("Claw Damage", DragonMelee.clawDamage, 20f, 3000f, 10f, "F0");
            DragonMelee.clawKnockback = DrawRow("Claw Push", DragonMelee.clawKnockback, 0f, 500f, 10f, "F0");
            DragonMelee.clawReach = DrawRow("Claw Reach", DragonMelee.clawReach, 3f, 14f, 0.5f, "F1");
            DragonMelee.grabEnabled = GUILayout.Toggle(DragonMelee.grabEnabled, "  Carries small prey up and drops it", toggleStyle);
            DragonMelee.grabChance = DrawRow("Grab Chance", DragonMelee.grabChance, 0f, 1f, 0.05f, "F2");
            DragonMelee.dropHeight = DrawRow("Drop Height", DragonMelee.dropHeight, 10f, 60f, 1f, "F0");
            DragonMelee.dropDamagePerMeter = DrawRow("Drop Dmg / m", DragonMelee.dropDamagePerMeter, 0f, 300f, 5f, "F0");
            GUILayout.Label("  Tail sweep (riding: the middle mouse button; shout: tail, sweep; on the ground and in the air)", labelStyle);
            DragonLordMount.TailSweep = GUILayout.Toggle(DragonLordMount.TailSweep, "  Tail sweep", toggleStyle);
            DragonLordMount.TailSweepBySelf = GUILayout.Toggle(DragonLordMount.TailSweepBySelf, "  ... by itself, on the ground, when an enemy comes inside its reach", toggleStyle);
            DragonLordMount.TailSweepWorld = GUILayout.Toggle(DragonLordMount.TailSweepWorld, "  ... fells trees, breaks rock and enemy buildings (only when you ask, never near your base)", toggleStyle);
            DragonLordMount.TailSweepDamage = DrawRow("Tail Damage", DragonLordMount.TailSweepDamage, 50f, 5000f, 50f, "F0");
            DragonLordMount.TailSweepKnockback = DrawRow("Tail Push", DragonLordMount.TailSweepKnockback, 0f, 1000f, 25f, "F0");
            DragonLordMount.TailSweepReach = DrawRow("Tail Reach (m)", DragonLordMount.TailSweepReach, 4f, 20f, 0.5f, "F1");
            DragonLordMount.TailSweepTime = DrawRow("Spin Time (s)", DragonLordMount.TailSweepTime, 0.4f, 2f, 0.05f, "F2");
            DragonLordMount.TailSweepCooldown = DrawRow("Tail Pause (s)", DragonLordMount.TailSweepCooldown, 0.5f, 15f, 0.5f, "F1");
            GUILayout.Label("  Dive bomb (riding: Shift + the middle mouse button; shout: dive; the spot you look at)", labelStyle);
            DragonLordMount.DiveBomb = GUILayout.Toggle(DragonLordMount.DiveBomb, "  Dive bomb", toggleStyle);
            DragonLordMount.DiveBlastWorld = GUILayout.Toggle(DragonLordMount.DiveBlastWorld, "  ... the blast fells trees, breaks rock and enemy buildings (never near your base)", toggleStyle);
            DragonLordMount.DiveCrater = GUILayout.Toggle(DragonLordMount.DiveCrater, "  ... it leaves a crater (for good: the world is saved with it; never near anything you built)", toggleStyle);
            DragonLordMount.DiveRoar = GUILayout.Toggle(DragonLordMount.DiveRoar, "  ... on the ground it rears up and roars", toggleStyle);
            DragonLordMount.DiveRoarFirst = GUILayout.Toggle(DragonLordMount.DiveRoarFirst, "  ... the roar comes before the passes of fire, not after", toggleStyle);
            DragonLordMount.DiveHeight = DrawRow("Dive From (m)", DragonLordMount.DiveHeight, 20f, 150f, 2.5f, "F0");
            DragonLordMount.DiveFireFrom = DrawRow("Fire From (m up)", DragonLordMount.DiveFireFrom, 0f, 150f, 5f, "F0");
            DragonLordMount.DiveSpeed = DrawRow("Fall Speed", DragonLordMount.DiveSpeed, 20f, 90f, 1f, "F0");
            DragonLordMount.DiveClimbSpeed = DrawRow("Climb Speed", DragonLordMount.DiveClimbSpeed, 10f, 60f, 1f, "F0");
            DragonLordMount.DiveBlastRadius = DrawRow("Blast Radius (m)", DragonLordMount.DiveBlastRadius, 5f, 40f, 1f, "F0");
            DragonLordMount.DiveBlastDamage = DrawRow("Blast Damage", DragonLordMount.DiveBlastDamage, 50f, 5000f, 50f, "F0");
            DragonLordMount.DiveBlastKnockback = DrawRow("Blast Push", DragonLordMount.DiveBlastKnockback, 0f, 1500f, 25f, "F0");
            DragonLordMount.DiveBlastLook = DrawRow("Explosion Size", DragonLordMount.DiveBlastLook, 0.5f, 4f, 0.05f, "F2");
            DragonLordMount.DiveCraterSize = DrawRow("Crater Size (m)", DragonLordMount.DiveCraterSize, 2f, 10f, 0.5f, "F1");
            DragonLordMount.DiveCraterDepth = DrawRow("Crater Depth (m)", DragonLordMount.DiveCraterDepth, 0f, 3f, 0.5f, "F1");
            DragonLordMount.DiveFlash = DrawRow("Screen Flash", DragonLordMount.DiveFlash, 0f, 1.5f, 0.1f, "F1");
            DragonLordMount.DiveShake = DrawRow("Blast Shake", DragonLordMount.DiveShake, 0f, 2f, 0.1f, "F1");
            // Counts such as this one and Burn Passes are edited as floats; a step of 1 moves them
            // by whole numbers, and "F0" shows them rounded.
            DragonLordMount.DiveFireSweeps = DrawRow("Fire Passes After", DragonLordMount.DiveFireSweeps, 0f, 4f, 1f, "F0");
            DragonLordMount.DiveSweepSeconds = DrawRow("Fire Pass (s)", DragonLordMount.DiveSweepSeconds, 0.6f, 3f, 0.1f, "F1");
            DragonLordMount.DiveSweepPitch = DrawRow("Fire Pass Head (deg up)", DragonLordMount.DiveSweepPitch, -15f, 30f, 1f, "F0");
            DragonLordMount.DiveWingFold = DrawRow("Wing Fold", DragonLordMount.DiveWingFold, 0f, 1f, 0.05f, "F2");
            DragonLordMount.DiveCooldown = DrawRow("Dive Pause (s)", DragonLordMount.DiveCooldown, 1f, 60f, 1f, "F0");
            GUILayout.Label("  Code Red (on foot only; shout: code red; the spot you look at, never nearer than its blast)", labelStyle);
            DragonLordMount.CodeRed = GUILayout.Toggle(DragonLordMount.CodeRed, "  Code Red", toggleStyle);
            DragonLordMount.CodeRedAsk = GUILayout.Toggle(DragonLordMount.CodeRedAsk, "  ... it asks \"are you sure?\" first, and waits for a shouted yes", toggleStyle);
            DragonLordMount.CodeRedHeight = DrawRow("Red: Height (x dive)", DragonLordMount.CodeRedHeight, 1f, 3f, 0.25f, "F2");
            DragonLordMount.CodeRedDamage = DrawRow("Red: Damage (x dive)", DragonLordMount.CodeRedDamage, 1f, 100f, 1f, "F0");
            DragonLordMount.CodeRedBlast = DrawRow("Red: Blast Radius (m)", DragonLordMount.CodeRedBlast, 15f, 50f, 1f, "F0");
            DragonLordMount.CodeRedCraterSize = DrawRow("Red: Crater Size (m)", DragonLordMount.CodeRedCraterSize, 5f, 16f, 0.5f, "F1");
            DragonLordMount.CodeRedCraterDepth = DrawRow("Red: Crater Depth (m)", DragonLordMount.CodeRedCraterDepth, 0f, 6f, 0.5f, "F1");
            GUILayout.Label("  Attack order (attack key)", labelStyle);
            DragonCombat.commandMaxDistance = DrawRow("Order Max Dist", DragonCombat.commandMaxDistance, 20f, 200f, 5f, "F0");
            DragonCombat.attackRayRange = DrawRow("Ray Range", DragonCombat.attackRayRange, 50f, 400f, 10f, "F0");
            DragonCombat.aimAssistRadius = DrawRow("Aim Assist", DragonCombat.aimAssistRadius, 0f, 3f, 0.25f, "F2");

            GUILayout.BeginHorizontal();
            // The button is evaluated first, so it is drawn on every pass whether or not a combat
            // instance exists; with the operands swapped it would drop out of the layout whenever
            // combat is null.
            if (GUILayout.Button("Cancel Attack", buttonStyle, GUILayout.Height(26)) && combat != null)
            {
                combat.CancelAttack();
            }
            if (GUILayout.Button("Threat Report (log)", buttonStyle, GUILayout.Height(26)) && combat != null)
            {
                combat.LogThreatReport();
            }
            GUILayout.EndHorizontal();

            // The suffix only marks that shout commands are off; the rows below still edit the
            // values.
            GUILayout.Label("  The show (shout /s dracarys, end it with /s lykiri)" + (DragonShouts.Enabled ? "" : "  [ShoutCommands is off]"), labelStyle);
            DragonBrain.ShowSeconds = DrawRow("Show Time", DragonBrain.ShowSeconds, 15f, 180f, 5f, "F0");
            DragonBrain.ShowSpeed = DrawRow("Pass Speed", DragonBrain.ShowSpeed, 12f, 38f, 1f, "F0");
            DragonBrain.ShowHeight = DrawRow("Pass Height", DragonBrain.ShowHeight, 7f, 25f, 1f, "F0");
            DragonBrain.ShowFireLine = DrawRow("Fire Line (m)", DragonBrain.ShowFireLine, 30f, 70f, 2f, "F0");
            DragonBrain.ShowDiveHeight = DrawRow("Dive From", DragonBrain.ShowDiveHeight, 15f, 60f, 1f, "F0");
            DragonBrain.ShowDiveSpeed = DrawRow("Dive Speed", DragonBrain.ShowDiveSpeed, 15f, 45f, 1f, "F0");
            DragonBrain.ShowHoverChance = DrawRow("Hover Burn Chance", DragonBrain.ShowHoverChance, 0f, 1f, 0.05f, "F2");
            DragonBrain.ShowRingChance = DrawRow("Ring Of Fire Chance", DragonBrain.ShowRingChance, 0f, 1f, 0.05f, "F2");
            DragonBrain.ShowRingRadius = DrawRow("Ring Radius", DragonBrain.ShowRingRadius, 16f, 40f, 1f, "F0");
            DragonBrain.ShowRolls = GUILayout.Toggle(DragonBrain.ShowRolls, "  A barrel roll between some of the passes", toggleStyle);
            DragonBrain.ShowSkyFireSeconds = DrawRow("Sky Fire (s)", DragonBrain.ShowSkyFireSeconds, 0f, 8f, 0.2f, "F1");
            GUILayout.Label("  Burn run (shout /s burn while pointing at a spot)" + (DragonShouts.Enabled ? "" : "  [ShoutCommands is off]"), labelStyle);
            DragonBrain.BurnMaxDistance = DrawRow("Burn Reach (m)", DragonBrain.BurnMaxDistance, 20f, 77f, 1f, "F0");
            DragonBrain.BurnMaxPasses = DrawRow("Burn Passes", DragonBrain.BurnMaxPasses, 1f, 6f, 1f, "F0");
            GUILayout.Label("  Rampage (shout /s rampage, calm it with /s lykiri)" + (DragonShouts.Enabled ? "" : "  [ShoutCommands is off]"), labelStyle);
            DragonCombat.rampageSeconds = DrawRow("Rampage Time", DragonCombat.rampageSeconds, 5f, 120f, 5f, "F0");
            DragonCombat.rampageRadius = DrawRow("Rampage Radius", DragonCombat.rampageRadius, 15f, 85f, 5f, "F0");
            DragonCombat.rampageQuietSeconds = DrawRow("End When Quiet", DragonCombat.rampageQuietSeconds, 1f, 15f, 1f, "F0");
            DragonCombat.rampageBurstDuration = DrawRow("Rampage Burst", DragonCombat.rampageBurstDuration, 1f, 15f, 0.5f, "F1");
            DragonCombat.rampageBurstPause = DrawRow("Rampage Pause", DragonCombat.rampageBurstPause, 0f, 3f, 0.1f, "F1");
            GUILayout.Space(6);
        }

        /// <summary>
        /// Draws the companion behaviour controls: live order buttons for the mount's brain when it
        /// has one, the auto-resummon config switch, and DragonBrain's static distance, flight,
        /// circling, landing and engaging values.
        /// </summary>
        private void DrawCompanionSection(DragonLordMount mount)
        {
            GUILayout.Label("Companion", headerStyle);

            if (!DragonBrain.Enabled)
            {
                GUILayout.Label("  Companion AI is off ([Features] CompanionAI = false)", labelStyle);
                GUILayout.Space(6);
                return;
            }

            DragonBrain brain = mount != null ? mount.brain : null;
            if (brain != null)
            {
                // The order buttons act at once through the brain. They are drawn only when the
                // mount has a brain, and the rows below stay usable without one.
                GUILayout.Label("  " + brain.StatusText + "    order: " + brain.Order, labelStyle);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Follow", buttonStyle, GUILayout.Height(26))) brain.SetOrder(DragonOrder.Follow);
                if (GUILayout.Button("Sky", buttonStyle, GUILayout.Height(26))) brain.SetOrder(DragonOrder.Sky);
                if (GUILayout.Button("Stay", buttonStyle, GUILayout.Height(26))) brain.SetOrder(DragonOrder.Stay);
                if (GUILayout.Button("Land by me", buttonStyle, GUILayout.Height(26))) brain.LandNearPlayer();
                GUILayout.EndHorizontal();
            }
            // Null until the plugin binds the config entry.
            if (DragonBrain.AutoResummonEnabled != null)
            {
                // The toggle edits the config entry's Value directly, so this choice lives in the
                // bound config entry rather than in a field of this panel.
                DragonBrain.AutoResummonEnabled.Value = GUILayout.Toggle(DragonBrain.AutoResummonEnabled.Value, "  Auto-resummon after a portal / dungeon / getting lost", toggleStyle);
            }

            GUILayout.Label("  Follow on foot (m)", labelStyle);
            // Each row clamps only to its own range, and the rows are not checked against one
            // another: Walk Until can be set to 40 while Walk After At is 15.
            DragonBrain.FollowStartDistance = DrawRow("Walk After At", DragonBrain.FollowStartDistance, 15f, 80f, 1f, "F0");
            DragonBrain.FollowStopDistance = DrawRow("Walk Until", DragonBrain.FollowStopDistance, 6f, 40f, 1f, "F0");
            DragonBrain.WalkRunDistance = DrawRow("Run Beyond", DragonBrain.WalkRunDistance, 15f, 100f, 1f, "F0");
            DragonBrain.FlyDistance = DrawRow("Fly Beyond", DragonBrain.FlyDistance, 30f, 110f, 1f, "F0");

            GUILayout.Label("  Flight (m/s, m)", labelStyle);
            DragonBrain.CruiseSpeed = DrawRow("Cruise Speed", DragonBrain.CruiseSpeed, 8f, 60f, 1f, "F0");
            DragonBrain.CatchUpSpeed = DrawRow("Catch-up Speed", DragonBrain.CatchUpSpeed, 15f, 80f, 1f, "F0");
            DragonBrain.SprintDistance = DrawRow("Catch-up Beyond", DragonBrain.SprintDistance, 20f, 100f, 1f, "F0");
            DragonBrain.CruiseAltitude = DrawRow("Cruise Altitude", DragonBrain.CruiseAltitude, 15f, 90f, 1f, "F0");
            DragonBrain.MinClearance = DrawRow("Min Clearance", DragonBrain.MinClearance, 8f, 60f, 1f, "F0");

            GUILayout.Label("  Circling (Sky order)", labelStyle);
            DragonBrain.CircleRadius = DrawRow("Circle Radius", DragonBrain.CircleRadius, 15f, 80f, 1f, "F0");
            DragonBrain.CircleAltitude = DrawRow("Circle Altitude", DragonBrain.CircleAltitude, 15f, 90f, 1f, "F0");
            DragonBrain.CircleSpeed = DrawRow("Circle Speed", DragonBrain.CircleSpeed, 6f, 35f, 1f, "F0");

            GUILayout.Label("  Landing", labelStyle);
            DragonBrain.LandMinDistance = DrawRow("Land Min Dist", DragonBrain.LandMinDistance, 6f, 30f, 1f, "F0");
            DragonBrain.LandSearchRadius = DrawRow("Search Radius", DragonBrain.LandSearchRadius, 15f, 70f, 1f, "F0");
            DragonBrain.LandMaxSlope = DrawRow("Max Slope", DragonBrain.LandMaxSlope, 5f, 40f, 1f, "F0");
            DragonBrain.LandClearRadius = DrawRow("Clear Radius", DragonBrain.LandClearRadius, 2f, 10f, 0.5f, "F1");
            DragonBrain.LandApproachHeight = DrawRow("Approach Height", DragonBrain.LandApproachHeight, 6f, 40f, 1f, "F0");
            DragonBrain.LandDescentSpeed = DrawRow("Descent Speed", DragonBrain.LandDescentSpeed, 3f, 14f, 0.5f, "F1");

            GUILayout.Label("  Engaging", labelStyle);
            DragonBrain.EngageStandoff = DrawRow("Standoff x Range", DragonBrain.EngageStandoff, 0.4f, 1f, 0.05f, "F2");
            DragonBrain.EngageHeight = DrawRow("Engage Height", DragonBrain.EngageHeight, 3f, 30f, 1f, "F0");
            DragonBrain.EngageFaceAngle = DrawRow("Face Angle", DragonBrain.EngageFaceAngle, 8f, 45f, 1f, "F0");

            GUILayout.Space(6);
        }

        /// <summary>
        /// Unity calls this several times a frame, once per event such as Layout, Repaint or mouse
        /// input. While the panel is closed it draws nothing and lets every event through.
        /// </summary>
        void OnGUI()
        {
            if (!IsOpen) return;
            // Styles are built on the first open draw and reused afterwards.
            InitStyles();

            // These writes change the active GUI.skin itself rather than the panel's own styles,
            // and they are repeated on every call. Styles copied earlier in InitStyles keep the
            // values they had when they were copied.
            GUI.depth = 0;
            GUI.skin.label.fontSize = 14;
            GUI.skin.button.fontSize = 14;
            GUI.skin.horizontalSlider.fixedHeight = 16f;
            GUI.skin.horizontalSliderThumb.fixedHeight = 20f;
            GUI.skin.horizontalSliderThumb.fixedWidth = 14f;
            GUI.skin.toggle.fontSize = 14;

            // 94701 is the window id handed to DrawWindow. The returned rectangle carries any
            // drag, and storing it keeps the window where it was dropped.
            windowRect = GUI.Window(94701, windowRect, DrawWindow, "", windowStyle);

            // Swallow mouse events outside the window so they don't reach the game
            if (Event.current.isMouse && !windowRect.Contains(Event.current.mousePosition))
            {
                Event.current.Use();
            }
        }

        /// <summary>
        /// Builds every GUIStyle the panel uses as a copy of the active skin's style with the
        /// panel's colors and sizes. stylesReady stops it from running again, so the background
        /// texture is created only once per instance.
        /// </summary>
        private void InitStyles()
        {
            if (stylesReady) return;

            // A 1×1 texture stretched as the window background; an alpha of 0.92 leaves the game
            // faintly visible behind the panel. SetPixel takes effect only after Apply uploads it.
            bgTexture = new Texture2D(1, 1);
            bgTexture.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.08f, 0.92f));
            bgTexture.Apply();

            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.normal.background = bgTexture;
            windowStyle.onNormal.background = bgTexture;
            windowStyle.padding = new RectOffset(12, 12, 8, 8);

            headerStyle = new GUIStyle(GUI.skin.label);
            headerStyle.fontStyle = FontStyle.Bold;
            headerStyle.fontSize = 16;
            headerStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            headerStyle.margin = new RectOffset(4, 4, 12, 4);

            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 14;
            labelStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);

            valueStyle = new GUIStyle(GUI.skin.label);
            valueStyle.alignment = TextAnchor.MiddleCenter;
            valueStyle.fontStyle = FontStyle.Bold;
            valueStyle.fontSize = 14;
            // The fixed 75 px width lines up the number at the end of each DrawRow in one column;
            // valueStyleWide clears it for the diagnostics label.
            valueStyle.fixedWidth = 75;
            valueStyle.normal.textColor = new Color(0.5f, 1f, 0.5f);

            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.fontSize = 14;
            buttonStyle.fontStyle = FontStyle.Bold;

            closeBtnStyle = new GUIStyle(GUI.skin.button);
            closeBtnStyle.fontStyle = FontStyle.Bold;
            closeBtnStyle.fontSize = 16;
            closeBtnStyle.normal.textColor = Color.red;

            toggleStyle = new GUIStyle(GUI.skin.toggle);
            toggleStyle.fontSize = 14;
            toggleStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);

            stylesReady = true;
        }

        /// <summary>
        /// Window callback that draws the title bar, then either a "no dragon" note or the full
        /// scroll view of sections in a fixed order. The calls must come in the same order on every
        /// pass of a frame, and each Begin call is matched by an End on the same path.
        /// </summary>
        private void DrawWindow(int id)
        {
            // Header
            GUILayout.BeginHorizontal();
            GUIStyle titleStyle = new GUIStyle(headerStyle);
            titleStyle.fontSize = 18;
            titleStyle.normal.textColor = new Color(1f, 0.7f, 0.1f);
            GUILayout.Label("DragonLord Adjustments", titleStyle);
            GUILayout.FlexibleSpace();
            // The close button goes through Toggle, so closing here also saves the flame tuning.
            if (GUILayout.Button("X", closeBtnStyle, GUILayout.Width(36), GUILayout.Height(28)))
            {
                Toggle();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            DragonLordMount m = DragonLordMount.Instance;
            // Without a dragon the window shows a note and returns before BeginScrollView, so no
            // scroll view is left open; DragWindow without a rectangle makes the whole window a
            // drag handle in this state.
            if (m == null)
            {
                GUILayout.Space(20);
                GUILayout.Label("No dragon summoned. " + DragonShouts.HowToSummon() + " to summon it first.", labelStyle);
                GUI.DragWindow();
                return;
            }

            // Scroll view for all content
            scrollPos = GUILayout.BeginScrollView(scrollPos);

            // ── DRAGON SCALE ──
            GUILayout.Label("Dragon", headerStyle);
            // The scale row edits the child named "Visual" under DragonLordPlugin.currentMount and
            // is not drawn when that child is missing. Only the x scale is read, and the result is
            // written back as a uniform scale, so (1.2, 1, 1) becomes (1.2, 1.2, 1.2) on the first
            // pass.
            Transform gfxTransform = (DragonLordPlugin.currentMount != null) ? DragonLordPlugin.currentMount.transform.Find("Visual") : null;
            if (gfxTransform != null)
            {
                float scl = gfxTransform.localScale.x;
                scl = DrawRow("Scale", scl, 0.3f, 5f, 0.05f);
                gfxTransform.localScale = Vector3.one * scl;
            }
            // ── FREEZE DRAGON ──
            bool wasFrozen = dragonFrozen;
            dragonFrozen = GUILayout.Toggle(dragonFrozen, "  Freeze Dragon (for saddle placement)", toggleStyle);
            // Components are changed only on the pass where the checkbox flips. An animator speed
            // of 0 holds the pose, a kinematic rigidbody stops physics from moving the body, and
            // the follow target is cleared both when freezing and when thawing.
            if (dragonFrozen != wasFrozen && DragonLordPlugin.currentMount != null)
            {
                var anim = DragonLordPlugin.currentMount.GetComponentInChildren<Animator>();
                var monsterAI = DragonLordPlugin.currentMount.GetComponent<MonsterAI>();
                var rb = DragonLordPlugin.currentMount.GetComponent<Rigidbody>();
                if (anim != null) anim.speed = dragonFrozen ? 0f : 1f;
                if (monsterAI != null) monsterAI.SetFollowTarget(null);
                if (rb != null) rb.isKinematic = dragonFrozen;
            }

            GUILayout.Space(6);

            // ── DRAGON COLOR ──
            GUILayout.Label("Dragon Color", headerStyle);
            // The tint and the HSV shifts are written to the mount on every pass, but they are
            // pushed onto the dragon only through ApplyDragonColors, which only the two buttons
            // below call.
            Color tint = m.bodyTintColor;
            tint.r = DrawRow("Tint Red", tint.r, 0f, 1f, 0.01f);
            tint.g = DrawRow("Tint Green", tint.g, 0f, 1f, 0.01f);
            tint.b = DrawRow("Tint Blue", tint.b, 0f, 1f, 0.01f);
            m.bodyTintColor = tint;
            m.hueShift = DrawRow("Hue Shift", m.hueShift, -0.5f, 0.5f, 0.01f);
            m.saturationShift = DrawRow("Saturation", m.saturationShift, -1f, 1f, 0.05f);
            m.valueShift = DrawRow("Brightness", m.valueShift, -1f, 0.5f, 0.05f);

            if (GUILayout.Button("Apply Color", buttonStyle, GUILayout.Height(28)))
            {
                DragonLordSpawner.ApplyDragonColors(DragonLordPlugin.currentMount);
            }
            // Reset writes neutral values, a white tint and zero shifts, and applies them at once.
            if (GUILayout.Button("Reset to White", buttonStyle, GUILayout.Height(24)))
            {
                m.bodyTintColor = Color.white;
                m.hueShift = 0f;
                m.saturationShift = 0f;
                m.valueShift = 0f;
                DragonLordSpawner.ApplyDragonColors(DragonLordPlugin.currentMount);
            }
            GUILayout.Space(6);

            // ── SADDLE & SEAT ──
            GUILayout.Label("Saddle Position (bone-local)", headerStyle);
            // The saddle transforms come from the spawner on each pass, and each group of rows
            // appears only when its transform exists.
            var spawner = DragonLordSpawner.Instance;
            if (spawner != null)
            {
                Transform saddleGO = spawner.GetSaddleGO();
                Transform mountPt = spawner.GetMountPoint();
                Transform saddleVis = spawner.GetSaddleTransform();
                if (saddleGO != null)
                {
                    Vector3 pos = saddleGO.localPosition;
                    // Bone-local offsets are tiny, so these rows use four decimals and a 0.0005
                    // step. One "--" click moves 5 × 0.0005 = 0.0025, an eighth of the distance
                    // from zero to either end of the ±0.02 range.
                    pos.x = DrawRow("Saddle X", pos.x, -0.02f, 0.02f, 0.0005f, "F4");
                    pos.y = DrawRow("Saddle Y", pos.y, -0.02f, 0.02f, 0.0005f, "F4");
                    pos.z = DrawRow("Saddle Z", pos.z, -0.02f, 0.02f, 0.0005f, "F4");
                    saddleGO.localPosition = pos;
                    // The angles are clamped, not wrapped: each stays in 0..360, so "-" at 0
                    // leaves it at 0 rather than taking it to 355.
                    saddleRot.x = DrawRow("Saddle Pitch", saddleRot.x, 0f, 360f, 5f);
                    saddleRot.y = DrawRow("Saddle Yaw", saddleRot.y, 0f, 360f, 5f);
                    saddleRot.z = DrawRow("Saddle Roll", saddleRot.z, 0f, 360f, 5f);
                    // The rotation is rebuilt from saddleRot on every pass, so while this section
                    // draws it replaces any rotation set on the saddle elsewhere.
                    saddleGO.localRotation = Quaternion.Euler(saddleRot);
                }
                if (mountPt != null)
                {
                    Vector3 seatPos = mountPt.localPosition;
                    seatPos.x = DrawRow("Seat X", seatPos.x, -0.02f, 0.02f, 0.0005f, "F4");
                    seatPos.y = DrawRow("Seat Y", seatPos.y, -0.02f, 0.02f, 0.0005f, "F4");
                    seatPos.z = DrawRow("Seat Z", seatPos.z, -0.02f, 0.02f, 0.0005f, "F4");
                    mountPt.localPosition = seatPos;
                    seatRot.x = DrawRow("Seat Pitch", seatRot.x, 0f, 360f, 5f);
                    seatRot.y = DrawRow("Seat Yaw", seatRot.y, 0f, 360f, 5f);
                    seatRot.z = DrawRow("Seat Roll", seatRot.z, 0f, 360f, 5f);
                    mountPt.localRotation = Quaternion.Euler(seatRot);
                }
                if (saddleVis != null)
                {
                    float scale = saddleVis.localScale.x;
                    // The saddle size is a uniform scale read from x; its 0.001..0.05 range holds
                    // the 0.002 default.
                    scale = DrawRow("Saddle Size", scale, 0.001f, 0.05f, 0.001f, "F3");
                    saddleVis.localScale = Vector3.one * scale;
                }

                GUILayout.Space(4);
                // The reset also rewrites saddleRot and seatRot. Without that, the next pass would
                // rebuild the old angles from the statics and undo the rotation part of the reset.
                if (GUILayout.Button("Reset Saddle to Default", buttonStyle, GUILayout.Height(28)))
                {
                    if (saddleGO != null) { saddleGO.localPosition = DEF_SADDLE_POS; saddleGO.localRotation = Quaternion.Euler(DEF_SADDLE_ROT); }
                    saddleRot = DEF_SADDLE_ROT;
                    seatRot = DEF_SEAT_ROT;
                    if (mountPt != null) { mountPt.localPosition = DEF_SEAT_POS; mountPt.localRotation = Quaternion.Euler(DEF_SEAT_ROT); }
                    if (saddleVis != null) { saddleVis.localScale = Vector3.one * DEF_SADDLE_VIS_SCALE; }
                }
            }
            else
            {
                GUILayout.Label("  Saddle not found", labelStyle);
            }

            GUILayout.Space(6);

            // ── FLIGHT ──
            GUILayout.Label("Flight", headerStyle);
            // These rows edit the live mount. Instance fields such as thrustSpeed are among those
            // SaveValues copies, while statics on DragonLordMount, such as SprintBoost, keep their
            // values across summons on their own.
            m.thrustSpeed = DrawRow("Flight Speed", m.thrustSpeed, 10f, 80f, 1f);
            m.sprintMultiplier = DrawRow("Sprint Multi", m.sprintMultiplier, 1f, 3f, 0.1f);
            DragonLordMount.SprintBoost = DrawRow("Shift Wind-up", DragonLordMount.SprintBoost, 0f, 0.5f, 0.01f);
            DragonLordMount.SprintBoostTime = DrawRow("Wind-up Time", DragonLordMount.SprintBoostTime, 0.5f, 10f, 0.5f, "F1");
            m.turnRate = DrawRow("Turn Rate", m.turnRate, 30f, 180f, 5f);
            m.verticalForce = DrawRow("Vertical Force", m.verticalForce, 5f, 30f, 1f);
            DragonLordMount.CameraPitchFlight = GUILayout.Toggle(DragonLordMount.CameraPitchFlight, "  W flies where the camera looks: up and down too", toggleStyle);
            DragonLordMount.LevelBandUp = DrawRow("Level Band Up", DragonLordMount.LevelBandUp, 0f, 30f, 1f, "F0");
            DragonLordMount.LevelBandDown = DrawRow("Level Band Down", DragonLordMount.LevelBandDown, 0f, 30f, 1f, "F0");
            DragonLordMount.ShownMaxPitch = DrawRow("Shown Pitch", DragonLordMount.ShownMaxPitch, 30f, 85f, 5f, "F0");
            DragonLordMount.DiveSkimHeight = DrawRow("Dive Floor (m)", DragonLordMount.DiveSkimHeight, 0f, 12f, 0.5f, "F1");

            GUILayout.Space(6);

            // ── SMOOTHNESS ──
            GUILayout.Label("Smoothness", headerStyle);
            DragonLordMount.SmoothAttitude = GUILayout.Toggle(DragonLordMount.SmoothAttitude, "  Turning, pitch and bank shown on every frame (not 50 a second)", toggleStyle);
            DragonLordMount.RiderFrameSync = GUILayout.Toggle(DragonLordMount.RiderFrameSync, "  Rider follows the saddle every frame (steadier camera)", toggleStyle);
            DragonLordMount.TurnEaseTime = DrawRow("Turn Ease (s)", DragonLordMount.TurnEaseTime, 0f, 0.5f, 0.02f);

            GUILayout.Space(6);

            // ── FLIGHT FEEL ──
            GUILayout.Label("Flight Feel", headerStyle);
            m.accelTime = DrawRow("Accel Time", m.accelTime, 0.1f, 2f, 0.1f);
            m.decelTime = DrawRow("Decel Time", m.decelTime, 0.5f, 5f, 0.1f);
            m.brakeTime = DrawRow("Brake Time", m.brakeTime, 0.1f, 1.5f, 0.05f);
            m.maxPitchAngle = DrawRow("Max Pitch", m.maxPitchAngle, 10f, 60f, 5f);
            m.maxBankAngle = DrawRow("Max Bank", m.maxBankAngle, 10f, 60f, 5f);
            m.animSmoothForward = DrawRow("Anim Fwd", m.animSmoothForward, 0.01f, 0.5f, 0.01f);
            m.animSmoothBank = DrawRow("Anim Bank", m.animSmoothBank, 0.01f, 0.5f, 0.01f);
            m.animSmoothPitch = DrawRow("Anim Pitch", m.animSmoothPitch, 0.01f, 0.5f, 0.01f);
            DragonLordMount.PitchReferenceSpeed = DrawRow("Pitch Ref Speed", DragonLordMount.PitchReferenceSpeed, 0.1f, 12f, 0.5f, "F1");
            m.mountCameraDistance = DrawRow("Camera Dist", m.mountCameraDistance, 6f, 40f, 1f);
            // The camera's maximum distance is pushed live only while mounted; otherwise the new
            // distance is only stored on the mount.
            if (DragonLordMount.IsMounted() && GameCamera.instance != null) GameCamera.instance.m_maxDistance = m.mountCameraDistance;

            GUILayout.Space(6);

            // ── FLOURISHES ──
            GUILayout.Label("Flourishes (looks only: the flight itself is the same)", headerStyle);
            DragonLordMount.BarrelRolls = GUILayout.Toggle(DragonLordMount.BarrelRolls, "  Barrel rolls", toggleStyle);
            DragonLordMount.RollOnDoubleTap = GUILayout.Toggle(DragonLordMount.RollOnDoubleTap, "  ... when A or D is pressed twice quickly (a roll to that side)", toggleStyle);
            DragonLordMount.RollTurnAngle = DrawRow("Roll At Turn", DragonLordMount.RollTurnAngle, 60f, 175f, 5f, "F0");
            DragonLordMount.RollTime = DrawRow("Roll Time", DragonLordMount.RollTime, 0.5f, 3f, 0.05f);
            DragonLordMount.RollCooldown = DrawRow("Roll Pause", DragonLordMount.RollCooldown, 1f, 30f, 1f, "F0");
            DragonLordMount.AirStreams = GUILayout.Toggle(DragonLordMount.AirStreams, "  Air streams off the wing tips and tail at speed", toggleStyle);
            DragonLordMount.StreamsOnlyGliding = GUILayout.Toggle(DragonLordMount.StreamsOnlyGliding, "  ... only in a glide or a dive (wings held straight), not while flapping", toggleStyle);
            DragonLordMount.StreamStartSpeed = DrawRow("Streams From", DragonLordMount.StreamStartSpeed, 5f, 40f, 1f, "F0");
            DragonLordMount.StreamWidth = DrawRow("Stream Width", DragonLordMount.StreamWidth, 0.05f, 1.5f, 0.05f);
            DragonLordMount.StreamSeconds = DrawRow("Stream Length (s)", DragonLordMount.StreamSeconds, 0.2f, 3f, 0.1f, "F1");

            GUILayout.Space(6);

            // ── HOVER ──
            GUILayout.Label("Hover", headerStyle);
            m.hoverAmplitude = DrawRow("Bob Height", m.hoverAmplitude, 0f, 2f, 0.05f);
            m.hoverFrequency = DrawRow("Bob Speed", m.hoverFrequency, 0.1f, 3f, 0.1f);

            GUILayout.Space(6);

            // ── FOLLOW ──
            GUILayout.Label("Follow Behavior", headerStyle);
            m.followSpeed = DrawRow("Follow Speed", m.followSpeed, 5f, 50f, 1f);
            m.hoverHeight = DrawRow("Hover Height", m.hoverHeight, 2f, 30f, 0.5f);

            GUILayout.Space(6);

            // ── GROUND & LANDING ──
            DrawGroundSection(m);

            // ── FLAME BREATH ──

            DrawBreathSection(m);

            // ── FIREBALL (legacy projectile, only while the breath is off) ──
            if (!DragonBreath.Enabled)
            {
                GUILayout.Label("Fireballs (legacy)", headerStyle);
                m.fireballDamage = DrawRow("Damage", m.fireballDamage, 10f, 500f, 10f);
                m.fireballSpeed = DrawRow("Speed", m.fireballSpeed, 10f, 80f, 1f);
                m.fireballAOE = DrawRow("AOE Radius", m.fireballAOE, 1f, 10f, 0.5f);
                m.fireballCooldown = DrawRow("Fire Rate", m.fireballCooldown, 0.01f, 1f, 0.01f);
                GUILayout.Space(6);
                GUILayout.Label("  LMB = Fireballs  |  RMB = Roar + Jaw Open", labelStyle);
                GUILayout.Space(6);
            }

            // ── COMPANION ──
            DrawCompanionSection(m);

            // ── COMPANION COMBAT ──
            DrawCombatSection(m);

            // ── DIAGNOSTICS ──
            GUILayout.Label("Diagnostics", headerStyle);
            m.flightTelemetry = GUILayout.Toggle(m.flightTelemetry, "  Flight Telemetry (logs to BepInEx)", toggleStyle);
            DrawDiagnosticsSection(m);

            GUILayout.Space(12);

            // ── LOG VALUES ──
            if (GUILayout.Button("Log All Values to Console", buttonStyle, GUILayout.Height(32)))
            {
                LogAllValues(m);
            }
            GUILayout.Space(6);

            GUILayout.EndScrollView();
            // Only the top strip, 30 px high, starts a drag; 10000 is wider than any window, so
            // the strip spans the full width. The sliders and buttons below keep their mouse
            // input.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        /// <summary>
        /// Draws one labelled row of --, -, slider, +, ++ and the formatted value, and returns the
        /// edited value clamped to [min, max]. The buttons change the value before the slider is
        /// drawn, and the final clamp bounds a step past either end. With min 0.1, step 0.05 and
        /// value 0.2, "--" gives 0.2 − 0.25 = −0.05, which returns as 0.1. A value passed in out of
        /// range also comes back clamped, so the caller's field is corrected on the first pass that
        /// draws it.
        /// </summary>
        private float DrawRow(string label, float value, float min, float max, float step, string fmt = "F2")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, labelStyle, GUILayout.Width(130));
            if (GUILayout.Button("--", buttonStyle, GUILayout.Width(32), GUILayout.Height(24)))
                value -= step * 5;
            if (GUILayout.Button("-", buttonStyle, GUILayout.Width(26), GUILayout.Height(24)))
                value -= step;
            value = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(130));
            if (GUILayout.Button("+", buttonStyle, GUILayout.Width(26), GUILayout.Height(24)))
                value += step;
            if (GUILayout.Button("++", buttonStyle, GUILayout.Width(32), GUILayout.Height(24)))
                value += step * 5;
            GUILayout.Label(value.ToString(fmt), valueStyle);
            GUILayout.EndHorizontal();
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Writes a short snapshot of the mount's flight, feel, hover and follow values to the
        /// Unity log and, when a local player exists, says so on screen; the breath, ground and
        /// combat settings are not part of it.
        /// </summary>
        private void LogAllValues(DragonLordMount mount)
        {
            Debug.Log("[DragonLord] ═══ CURRENT VALUES ═══");
            Debug.Log($"[DragonLord] Flight: thrust={mount.thrustSpeed:F0} sprint={mount.sprintMultiplier:F1}x turn={mount.turnRate:F0} pitch={mount.pitchRate:F0} bank={mount.bankRate:F0}");
            Debug.Log($"[DragonLord] Feel: accel={mount.accelTime:F1} decel={mount.decelTime:F1} maxPitch={mount.maxPitchAngle:F0} maxBank={mount.maxBankAngle:F0} animSmooth={mount.animSmoothTime:F2} camDist={mount.mountCameraDistance:F0}");
            Debug.Log($"[DragonLord] Hover: amplitude={mount.hoverAmplitude:F2} frequency={mount.hoverFrequency:F2}");
            Debug.Log($"[DragonLord] Follow: speed={mount.followSpeed:F0} height={mount.hoverHeight:F1}");
            Debug.Log("[DragonLord] ═══════════════════════");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Values logged to BepInEx console");
        }

        // ═══ DIAGNOSTICS ═══
        // The dumps themselves live in DragonDiagnostics.cs; this is only the buttons.
        // Everything goes to the log - the panel is too small to read a list out of.
        private static int diagPrefabIndex = 0;
        /// <summary>
        /// Built lazily by valueStyleWide from valueStyle; it stays null until valueStyle exists.
        /// </summary>
        private GUIStyle diagWideValueStyle;

        /// <summary>
        /// Draws buttons that each run one DragonDiagnostics dump and then show a short top-left
        /// notice to the local player; the prefab picker keeps its position in a static index.
        /// </summary>
        private void DrawDiagnosticsSection(DragonLordMount mount)
        {
            GUILayout.Label("  All output goes to LogOutput.log, lines start with [DragonLord][Diag]", labelStyle);

            if (GUILayout.Button("Dump Dragon State", buttonStyle, GUILayout.Height(28)))
            {
                DragonDiagnostics.DumpState(mount);
                ToastDiag("Dragon state written to the log");
            }

            if (GUILayout.Button("Dump Flame Prefabs (fx_fader_firebreath, AOE, coldbreath, sfx)", buttonStyle, GUILayout.Height(28)))
            {
                DragonDiagnostics.DumpPrefabs(DragonDiagnostics.FlamePrefabNames);
                ToastDiag("Flame prefabs written to the log");
            }

            // One prefab at a time, with <- and -> to step through the rest of the list.
            string[] names = DragonDiagnostics.PresetPrefabNames;
            // The index is static, while the list is fetched from DragonDiagnostics on each pass,
            // so the index is set back to 0 whenever it no longer fits, for example after the list
            // shrinks.
            if (diagPrefabIndex < 0 || diagPrefabIndex >= names.Length)
            {
                diagPrefabIndex = 0;
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", buttonStyle, GUILayout.Width(32), GUILayout.Height(26)))
            {
                // Adding names.Length before subtracting keeps the modulo non-negative: with 5
                // names, index 0 steps back to (0 + 5 − 1) % 5 = 4.
                diagPrefabIndex = (diagPrefabIndex + names.Length - 1) % names.Length;
            }
            GUILayout.Label(names[diagPrefabIndex], valueStyleWide(), GUILayout.Width(270));
            if (GUILayout.Button(">", buttonStyle, GUILayout.Width(32), GUILayout.Height(26)))
            {
                // Forward wraps the same way, so with 5 names the last index, 4, goes to 0.
                diagPrefabIndex = (diagPrefabIndex + 1) % names.Length;
            }
            if (GUILayout.Button("Dump Prefab", buttonStyle, GUILayout.Height(26)))
            {
                DragonDiagnostics.DumpPrefab(names[diagPrefabIndex]);
                ToastDiag("Prefab " + names[diagPrefabIndex] + " written to the log");
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Dump Environment + Prefab Check", buttonStyle, GUILayout.Height(26)))
            {
                DragonDiagnostics.DumpEnvironment();
                ToastDiag("Environment written to the log");
            }
            if (GUILayout.Button("Re-arm Quaternion Watch", buttonStyle, GUILayout.Height(26)))
            {
                DragonDiagnostics.RearmQuatWatch();
                ToastDiag("Quaternion watch re-armed");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Returns a copy of valueStyle without its 75 px fixed width, so the GUILayout.Width(270)
        /// option decides the label's width. Falls back to the skin's label style when valueStyle
        /// has not been built yet.
        /// </summary>
        private GUIStyle valueStyleWide()
        {
            if (diagWideValueStyle == null && valueStyle != null)
            {
                diagWideValueStyle = new GUIStyle(valueStyle);
                diagWideValueStyle.fixedWidth = 0f;
                diagWideValueStyle.alignment = TextAnchor.MiddleCenter;
            }
            return diagWideValueStyle != null ? diagWideValueStyle : GUI.skin.label;
        }

        /// <summary>
        /// Shows the text in the top-left message area only when a local player exists; without one
        /// the dump has still run and only the notice is skipped.
        /// </summary>
        private static void ToastDiag(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                p.Message(MessageHud.MessageType.TopLeft, text);
            }
        }

        // ── Ground & Landing ──
        private string groundStatusText = "";
        /// <summary>
        /// Time of the last ground description; starting at -10 forces a fetch on the first draw.
        /// </summary>
        private float groundStatusStamp = -10f;

        /// <summary>
        /// Draws the ground-riding, touchdown, take-off and water settings, all statics on
        /// DragonLordMount, beneath a live ground status line. The reset button hands the mount to
        /// ResetGroundTunables.
        /// </summary>
        private void DrawGroundSection(DragonLordMount mount)
        {
            GUILayout.Label("Ground & Landing", headerStyle);

            // DescribeGround is sampled at most four times a second of unscaled time; between
            // samples, each GUI pass reuses the cached text.
            if (Time.unscaledTime - groundStatusStamp > 0.25f)
            {
                groundStatusStamp = Time.unscaledTime;
                groundStatusText = mount.DescribeGround();
            }
            GUILayout.Label(groundStatusText, labelStyle);

            GUILayout.Label("  Ground riding (W walk, A/D steer, Shift run, S back up)", labelStyle);
            DragonLordMount.GroundWalkSpeed = DrawRow("Walk Speed", DragonLordMount.GroundWalkSpeed, 0.5f, 40f, 0.5f);
            DragonLordMount.GroundRunSpeed = DrawRow("Run Speed", DragonLordMount.GroundRunSpeed, 1f, 60f, 0.5f);
            DragonLordMount.GroundBackSpeed = DrawRow("Back-up Speed", DragonLordMount.GroundBackSpeed, 0.5f, 20f, 0.5f);
            DragonLordMount.GroundTurnSpeed = DrawRow("Turn Speed", DragonLordMount.GroundTurnSpeed, 10f, 720f, 5f, "F0");
            DragonLordMount.GroundRunTurnSpeed = DrawRow("Run Turn Speed", DragonLordMount.GroundRunTurnSpeed, 10f, 720f, 5f, "F0");
            DragonLordMount.GroundSteerAngle = DrawRow("Steer Angle", DragonLordMount.GroundSteerAngle, 10f, 90f, 5f, "F0");
            DragonLordMount.GroundFullSpeedAngle = DrawRow("Full Speed Angle", DragonLordMount.GroundFullSpeedAngle, 0f, 90f, 5f, "F0");
            DragonLordMount.GroundTurnInPlaceAngle = DrawRow("Turn In Place", DragonLordMount.GroundTurnInPlaceAngle, 30f, 180f, 5f, "F0");

            GUILayout.Label("  Touchdown (Ctrl lands, hands off low settles)", labelStyle);
            DragonLordMount.TouchdownClearance = DrawRow("Touch Height", DragonLordMount.TouchdownClearance, 0.05f, 1.5f, 0.05f);
            DragonLordMount.TouchdownHold = DrawRow("Touch Hold", DragonLordMount.TouchdownHold, 0.05f, 1.5f, 0.05f);
            DragonLordMount.TouchdownMaxSpeed = DrawRow("Touch Max Speed", DragonLordMount.TouchdownMaxSpeed, 0.5f, 12f, 0.5f);
            DragonLordMount.TouchdownMaxSlope = DrawRow("Max Slope", DragonLordMount.TouchdownMaxSlope, 10f, 85f, 5f, "F0");
            DragonLordMount.LandingAssistHeight = DrawRow("Flare Height", DragonLordMount.LandingAssistHeight, 1f, 20f, 0.5f);
            DragonLordMount.LandingMinDescent = DrawRow("Final Descent", DragonLordMount.LandingMinDescent, 0.5f, 10f, 0.5f);
            DragonLordMount.SettleHeight = DrawRow("Settle Height", DragonLordMount.SettleHeight, 0.2f, 3f, 0.05f);
            DragonLordMount.SettleDelay = DrawRow("Settle Delay", DragonLordMount.SettleDelay, 0f, 3f, 0.1f);
            DragonLordMount.SettleSpeed = DrawRow("Settle Speed", DragonLordMount.SettleSpeed, 0.5f, 6f, 0.25f);
            DragonLordMount.LandBlendTime = DrawRow("Landing Blend", DragonLordMount.LandBlendTime, 0f, 3f, 0.1f, "F1");

            DragonLordMount.HeavySteps = GUILayout.Toggle(DragonLordMount.HeavySteps, "  Heavy footsteps, and a thud when it lands", toggleStyle);
            DragonLordMount.LandingShake = DrawRow("Landing Shake", DragonLordMount.LandingShake, 0f, 6f, 0.25f);

            GUILayout.Label("  Camera while riding", labelStyle);
            DragonLordMount.CameraEaseTime = DrawRow("Camera Ease", DragonLordMount.CameraEaseTime, 0f, 2f, 0.1f, "F1");

            GUILayout.Label("  Take-off (Space on the ground)", labelStyle);
            DragonLordMount.TakeoffBoostHeight = DrawRow("Boost Height", DragonLordMount.TakeoffBoostHeight, 0f, 20f, 0.5f);
            DragonLordMount.TakeoffBoostSpeed = DrawRow("Boost Speed", DragonLordMount.TakeoffBoostSpeed, 1f, 30f, 1f);
            DragonLordMount.TakeoffBoostTime = DrawRow("Boost Time", DragonLordMount.TakeoffBoostTime, 0.5f, 6f, 0.25f);
            DragonLordMount.TakeoffGrace = DrawRow("No-Land Grace", DragonLordMount.TakeoffGrace, 0.2f, 4f, 0.1f);

            GUILayout.Label("  Water and dismount", labelStyle);
            DragonLordMount.DeepWaterDepth = DrawRow("Deep Water Depth", DragonLordMount.DeepWaterDepth, 0.3f, 4f, 0.1f);
            DragonLordMount.WaterHoverMargin = DrawRow("Water Hover", DragonLordMount.WaterHoverMargin, 0.5f, 8f, 0.25f);
            DragonLordMount.DismountMaxClearance = DrawRow("Dismount Height", DragonLordMount.DismountMaxClearance, 0.5f, 15f, 0.5f);
            DragonLordMount.OwnerSafeguards = GUILayout.Toggle(DragonLordMount.OwnerSafeguards, "  Keep me safe: trees the dragon fells cannot hurt me, getting off over deep water asks twice", toggleStyle);

            GUILayout.Space(4);
            if (GUILayout.Button("Reset Ground & Landing to Defaults", buttonStyle, GUILayout.Height(28)))
            {
                DragonLordMount.ResetGroundTunables(mount);
            }
            GUILayout.Space(6);
        }
    }
}
