/*
 * Builds a one-off giant explosion at a world point by cloning the game's own explosion effects
 * under one root object and handing their timing to a rig component. Detonate checks its inputs,
 * works out how large the blast is drawn for the local viewer, and builds the root while it is
 * inactive. It then adds the particle layers through AddLayer, followed by the smoke column,
 * ground ring, halo, two lights and sound, and packs every timing into a DragonBlastRig.Plan
 * before activating the root. A static list of recent blasts, shared by every call, keeps the
 * total particle count within a budget over a short window. Any failure destroys whatever was
 * already built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonLord
{
    // A very large blast built from the game's own explosion effects. Each effect scene is
    // cloned into one rig at the impact point, stripped down to its particles, scaled up to the
    // blast's size and dressed. A rising fireball with its own lights, a ground smoke column,
    // a ground ring, a white halo, sound and camera shake are added on top.
    public static class DragonBlast
    {
        // The effect scenes, in firing order, with how big each one is drawn relative to the
        // blast: scale = look size × SizePerRadius.
        private readonly struct Layer
        {
            /// <summary>
            /// Name of the effect scene to look up and clone.
            /// </summary>
            public readonly string Prefab;
            /// <summary>
            /// Multiplied by the drawn blast size to give the clone's scale; with a look size of
            /// 40, a factor of 0.1 gives a scale of 4.
            /// </summary>
            public readonly float SizePerRadius;

            public Layer(string prefab, float sizePerRadius)
            {
                Prefab = prefab;
                SizePerRadius = sizePerRadius;
            }
        }

        /// <summary>
        /// Only the first layer that loads is exempt from the particle budget, so the order here
        /// decides which effect is sure to show.
        /// </summary>
        private static readonly Layer[] Layers =
        {
            new Layer("fx_siegebomb_explosion", 0.10f),
            new Layer("fx_fireball_staff_explosion", 0.10f),
            new Layer("fx_unstablelavarock_explosion", 0.055f),
        };
        private const float ViewerRoom = 1.3f;      // a viewer close by keeps the blast within this many times their distance
        private const float MaxLook = 320f;         // nothing is drawn larger than this

        // Smoke seen by far viewers fades out near the camera, more so for larger blasts.
        private const float NearFadePerLook = 0.1f;
        private const float NearFadeMax = 20f;
        private const float NearFadeFrom = 60f;

        /// <summary>
        /// Components above 1 make the halo tint brighter than plain white.
        /// </summary>
        private static readonly Color HaloColor = new Color(2f, 1.8f, 1.5f, 1f);

        // Shock front speed in m/s; 30 is used when it is below 1.
        public struct Look
        {
            public float Size;
            public float Height;
            public float Flash;
            public float Shake;
            public float ShockSpeed;
        }

        /// <summary>
        /// Counters that only feed the summary log line.
        /// </summary>
        private struct Tidy
        {
            public int SmokeCopies;
            public int FireCopies;
            public int OtherCopies;
            public int StreaksTamed;
            public int BlobsOff;     // systems drawn with a blood material, silenced
            public int DomesOff;     // shockwave systems, silenced
        }

        /// <summary>
        /// At most this many particles may be alive across every blast fired within the last
        /// BudgetWindow seconds.
        /// </summary>
        private const int ParticleBudget = 1500;
        private const float BudgetWindow = 8f;

        /// <summary>
        /// Upper bound on the slow-down factor AddLayer passes with the scale.
        /// </summary>
        private const float MaxSlow = 4f;
        private const float DistortionMaxPerRadius = 1f;
        private const float SparkMinSize = 0.6f;
        private const float SparkMaxBoost = 5f;
        internal const float BigBillboard = 1f;

        /// <summary>
        /// Start height of the fireball, as a fraction of the look size; 0.12 × 160 m puts it 19.2
        /// m above the impact point.
        /// </summary>
        private const float FireballStart = 0.12f;
        /// <summary>
        /// The rise is further multiplied by the look size and the ExplosionHeight setting.
        /// </summary>
        private const float RiseHeight = 2.28f;
        private const float RiseSeconds = 8f;
        private const float RiseDelay = 0.6f;

        /// <summary>
        /// Added to the source material's render queue so that fire, then sparks, then haze draw
        /// after the smoke.
        /// </summary>
        private const int FireQueueStep = 2;
        private const int SparkQueueStep = 4;
        private const int HazeQueueStep = 10;

        /// <summary>
        /// FlashPeak and GlowPeak go to the rig as light intensities; with reduced flashing the
        /// glow is scaled by GentleLights.
        /// </summary>
        private const float FlashPeak = 6f;
        private const float FlashRangePerRadius = 8f;
        private const float FlashRangeMax = 400f;
        private const float LightAboveFireball = 0.18f;
        private const float GlowPeak = 2.6f;
        private const float GlowRangePerRadius = 4f;
        private const float GlowSeconds = 4.5f;
        private const float GentleLights = 0.6f;

        private const string HaloPrefab = "lightningAOE";
        private const string HaloChild = "glow";
        private const float HaloFromRadii = 6f;
        private const float HaloToRadii = 10f;
        private const float HaloAlpha = 0.07f;
        private const float HaloSeconds = 2.5f;
        private const int HaloQueue = 3900;

        /// <summary>
        /// Shake levels, each multiplied by the per-viewer shake scale; ShakeRangeRadii is how many
        /// blast radii away a listener still feels any shake.
        /// </summary>
        private const float ShakeTremor = 0.7f;
        private const float ShakeJolt = 2f;
        private const float ShakeRumble = 0.86f;
        private const float ShakeRumbleFade = 0.065f;
        private const float ShakeCarrierMin = 0.6f;
        private const float ShakeRangeRadii = 12f;

        /// <summary>
        /// Never throws. Bad or missing inputs either end the call early with a log line or fall
        /// back to defaults, and any failure during the build tears down what was made.
        /// </summary>
        public static void Detonate(Vector3 point, float blastRadius, Look how)
        {
            GameObject groupRoot = null;
            DragonBlastRig rig = null;
            try
            {
                if (!DragonBlastFx.IsFinite(point))
                {
                    Debug.LogWarning("[DragonLord][Blast] ignored: the impact point is not a position");
                    return;
                }
                // A missing, NaN or non-positive radius becomes 40, and any other radius is held
                // between 5 and 200, so 2 becomes 5 and 300 becomes 200.
                float radius = DragonBlastFx.IsFinite(blastRadius) && blastRadius > 0f
                    ? Mathf.Clamp(blastRadius, 5f, 200f) : 40f;
                // No display (a dedicated server): nothing to draw.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    Debug.Log("[DragonLord][Blast] at " + DragonBlastFx.Vec(point) + " radius="
                        + DragonBlastFx.Num(radius, 1) + ": no display on this peer, nothing shown");
                    return;
                }
                // Never build the blast when no world is loaded.
                if (ZNetScene.instance == null)
                {
                    Debug.Log("[DragonLord][Blast] at " + DragonBlastFx.Vec(point) + " radius="
                        + DragonBlastFx.Num(radius, 1) + ": no world is loaded (or it is closing), nothing shown");
                    return;
                }
                // The one timestamp used both to age the budget entries and to record this blast
                // in them.
                float now = Time.time;
                bool gentle = Settings.ReduceFlashingLights;
                // A viewer close by gets the blast held back to a size in proportion to their
                // distance; far viewers see its full size.
                bool hasListener = DragonBlastFx.TryGetListener(out Vector3 listener);
                // With no listener the distance is 0, so the shock front is timed as if it arrives
                // at once.
                float listenerDist = hasListener ? Vector3.Distance(listener, point) : 0f;
                float shockSpeed = DragonBlastFx.IsFinite(how.ShockSpeed) && how.ShockSpeed >= 1f
                    ? how.ShockSpeed : 30f;
                float shockArrival = DragonBlastFront.Arrival(listenerDist, radius, shockSpeed);
                // Size and height settings fall back to 1 when they are unusable, then are
                // clamped.
                float sizeSetting = Usable(how.Size, 1f, 0.25f, 6f);
                float heightSetting = Usable(how.Height, 1f, 0.25f, 4f);
                float lookSize = radius * sizeSetting;
                bool heldBack = false;
                // Only an enlarged blast is held back, and never below its true radius. Example:
                // radius 40, size 3 gives 120; a listener 50 m away caps it at max(40, 1.3 × 50) =
                // 65; a listener 20 m away caps it at 40.
                if (hasListener && lookSize > radius)
                {
                    float viewerCap = Mathf.Max(radius, ViewerRoom * listenerDist);
                    if (lookSize > viewerCap)
                    {
                        lookSize = viewerCap;
                        heldBack = true;
                    }
                }
                // The final clamp still applies after the viewer cap, so the look size always lies
                // between 5 and 320.
                lookSize = Mathf.Clamp(lookSize, 5f, MaxLook);
                // Time scale for the drawn effects: a look size of 160 gives sqrt(4) = 2, so its
                // timings run twice as long as at 40. tauGround does the same from the true radius
                // for ground-bound effects.
                float tau = Mathf.Sqrt(lookSize / 40f);
                float tauGround = Mathf.Sqrt(radius / 40f);
                // Equals 2 when a radius 40 blast is drawn at 160.
                float ringScale = Mathf.Sqrt(lookSize / radius);   // how much wider the ground ring is drawn
                groupRoot = new GameObject("DragonLordBlast");
                // The root stays inactive while it is filled, so the cloned systems do not begin
                // playing before the rig is set up.
                groupRoot.SetActive(false);
                groupRoot.transform.SetPositionAndRotation(point, Quaternion.identity);
                rig = groupRoot.AddComponent<DragonBlastRig>();
                GameObject fireball = new GameObject("DragonLordBlastFireball");
                fireball.transform.SetParent(groupRoot.transform, false);
                // The effect layers, halo and lights are all parented to this object, so they move
                // together when the rig lifts it.
                fireball.transform.localPosition = Vector3.up * (FireballStart * lookSize);
                var notes = new System.Text.StringBuilder(256);
                // Maps each source material to its copy, so a material shared by several systems
                // is copied only once per blast.
                var materials = new Dictionary<Material, Material>();
                var tidy = default(Tidy);
                // Particles still counted for earlier blasts inside the window reduce what this
                // one may use; room can be negative.
                int room = ParticleBudget - ParticlesInUse(now);
                int peak = 0;
                int layers = 0;
                bool hazeKept = false;        // only the first distortion layer is kept
                float longest = 4f;
                for (int i = 0; i < Layers.Length; i++)
                {
                    // The first layer that loads gets unlimited room, so at least one effect shows
                    // even when the budget is spent. Later layers get what remains after the
                    // layers already kept, and a layer returning -1 is skipped without counting.
                    int used = AddLayer(fireball.transform, rig, Layers[i], lookSize, layers == 0 ? int.MaxValue : room - peak,
                        materials, ref tidy, ref hazeKept, ref longest, notes);
                    if (used < 0) continue;
                    peak += used;
                    layers++;
                }
                ParticleSystem ground = null;
                ParticleSystem ring = null;
                string groundNote = "left out (particle budget)";
                string ringNote = "left out (particle budget)";
                try
                {
                    // The column needs at least 50 spare particles and the ring 150. Each is built
                    // in its own try block so that a failure leaves the rest of the blast standing
                    // and only changes its log note.
                    if (room - peak >= 50)
                    {
                        ground = DragonBlastSmoke.AddColumn(groupRoot.transform, rig, point, lookSize, tau, heightSetting, out int gp, out groundNote);
                        peak += gp;
                    }
                }
                catch (Exception e)
                {
                    ground = null;
                    groundNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }
                try
                {
                    if (room - peak >= 150)
                    {
                        ring = DragonBlastSmoke.AddRing(groupRoot.transform, rig, point, radius, tauGround, ringScale, out int rp, out ringNote);
                        peak += rp;
                    }
                }
                catch (Exception e)
                {
                    ring = null;
                    ringNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }
                string haloNote;
                float flashSetting = how.Flash;
                // A NaN or infinite flash setting becomes 1; zero or a negative value is kept, and
                // the halo treats it as off.
                if (!DragonBlastFx.IsFinite(flashSetting))
                    flashSetting = 1f;
                try
                {
                    haloNote = AddHalo(fireball.transform, rig, lookSize, flashSetting, gentle);
                }
                catch (Exception e)
                {
                    haloNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }
                // A halo that is on uses exactly one particle, since AddHalo sets maxParticles to
                // 1.
                if (haloNote.StartsWith("on", StringComparison.Ordinal)) peak++;

                // Example: a look size of 40 gives a flash range of 320 m and a glow range of 160
                // m; a look size of 60 would give 480 m, clamped to 400.
                float flashRange = Mathf.Clamp(FlashRangePerRadius * lookSize, 30f, FlashRangeMax);
                float glowRange = Mathf.Clamp(GlowRangePerRadius * lookSize, 20f, 400f);
                Light flashLight = AddLight(fireball.transform, "DragonLordBlastFlashLight", lookSize, flashRange);
                Light glowLight = AddLight(fireball.transform, "DragonLordBlastGlow", lookSize, glowRange);

                // Recorded as (time, peak particles) for ParticlesInUse to read in later calls.
                // This happens before the sound is built, so a failure after this point still
                // leaves the entry counted.
                recent.Add(new Vector2(now, peak));
                var sound = new System.Text.StringBuilder(160);
                int sounds = 0;
                float soundTail = 0f;   // how long the sound runs on
                try
                {
                    sounds = DragonBlastSound.Add(groupRoot.transform, point, radius, shockArrival, sound, out soundTail);
                }
                catch (Exception e)
                {
                    sound.Append(" failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
                }
                float shake = how.Shake;
                // Full strength within half a radius, falling off with the square root of
                // distance. Example: radius 40 and a listener 160 m away gives sqrt(40 / 160) =
                // 0.5. Beyond 12 radii (480 m here), or with no listener, it is 0.
                float proximityMul = hasListener && listenerDist <= ShakeRangeRadii * radius
                    ? Mathf.Min(1f, Mathf.Sqrt(radius / Mathf.Max(listenerDist, 0.5f * radius)))
                    : 0f;
                // The setting enters through its cube root, so a setting of 8 gives 2 and, at 0.5
                // proximity, a shake scale of 1. Settings at or below 0.001, or non-finite ones,
                // give 0.
                float shakeScale = shake > 0.001f && DragonBlastFx.IsFinite(shake)
                    ? proximityMul * Mathf.Pow(shake, 1f / 3f)
                    : 0f;

                float rumbleFor = 13.23077f * tauGround;

                // With no column its duration is 0, so it cannot lengthen the lifetime.
                float columnDur = ground != null ? DragonBlastSmoke.ColumnGone * tau : 0f;
                // Everything the rig needs to animate and later remove the blast. The lifetime is
                // the longest of the particle tail, column, sound and shock-plus-rumble, plus 1 s,
                // held between 6 and 90 s.
                var plan = new DragonBlastRig.Plan
                {
                    Point = point,
                    Radius = radius,
                    Tau = tau,
                    GroundTau = tauGround,
                    Gentle = gentle,
                    Lifetime = Mathf.Clamp(Mathf.Max(Mathf.Max(longest, columnDur), Mathf.Max(soundTail, shockArrival + rumbleFor)) + 1f, 6f, 90f),
                    Fireball = fireball.transform,
                    RiseFrom = FireballStart * lookSize,
                    RiseHeight = RiseHeight * lookSize * heightSetting,
                    RiseSeconds = RiseSeconds,
                    RiseDelay = RiseDelay,
                    Flash = flashLight,
                    FlashPeak = FlashPeak * (gentle ? 2.1428573f : 1f),
                    Glow = glowLight,
                    GlowPeak = GlowPeak * (gentle ? GentleLights : 1f),
                    GlowSeconds = GlowSeconds * tau,
                    Column = ground,
                    ColumnFrom = DragonBlastSmoke.ColumnFrom * tau,
                    ColumnUntil = DragonBlastSmoke.ColumnUntil * tau,
                    Ring = ring,
                    ShockSpeed = shockSpeed,
                    RingEnd = DragonBlastSmoke.RingEndRadii * radius,
                    RingPerSquareMetre = DragonBlastSmoke.RingPerSquareMetre(radius),
                    RingWidth = DragonBlastSmoke.RingWidthPerRadius * radius * ringScale,
                    RingLife = DragonBlastSmoke.RingLife * tauGround * ringScale,
                    RingDrift = DragonBlastSmoke.RingDrift * tauGround,
                    WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
                    Arrival = shockArrival,
                    ShakeScale = shakeScale,
                    Tremor = ShakeTremor,
                    Jolt = ShakeJolt,
                    RumbleFrom = ShakeRumble,
                    RumbleFadePerSecond = ShakeRumbleFade,
                    ShakeCarrier = Mathf.Max(ShakeCarrierMin, ShakeRumble * shakeScale)
                };
                // The rig must be set up before the root is activated.
                rig.Setup(plan);
                DragonBlastFx.Activate(groupRoot);
                // The screen flash is started after activation; its returned strength is used only
                // in the log.
                float flashStrength = DragonBlastFlash.Show(point, lookSize, flashSetting, gentle);

                var player = Player.m_localPlayer;
                // The single summary line for the blast: sizes, budget use, tidy counters, notes
                // from each part, shake levels and lifetime.
                Debug.Log("[DragonLord][Blast] at " + DragonBlastFx.Vec(point) + " radius=" + DragonBlastFx.Num(radius, 1)
                    + ": looks like a blast of " + DragonBlastFx.Num(lookSize, 1) + " m (x" + DragonBlastFx.Num(lookSize / radius, 2)
                    + "; ExplosionSize " + DragonBlastFx.Num(sizeSetting, 2)
                    + (heldBack ? ", held back for a viewer " + DragonBlastFx.Num(listenerDist, 1) + " m away" : "")
                    + "; ExplosionHeight " + DragonBlastFx.Num(heightSetting, 2)
                    + "), effects " + layers + "/" + Layers.Length
                    + " [" + notes.ToString() + "], " + peak + " particles of " + ParticleBudget
                    + ", tidied [" + tidy.BlobsOff + " blob system(s) off, " + tidy.StreaksTamed
                    + " streak system(s) tamed, " + tidy.DomesOff + " dome(s) off], materials copied ["
                    + tidy.SmokeCopies + " smoke seen from afar, " + tidy.FireCopies + " fire and " + tidy.OtherCopies
                    + " other drawn after the smoke], fireball rises " + DragonBlastFx.Num(DragonBlastRig.Lift(3f * tau, plan.RiseHeight, RiseSeconds, RiseDelay, tau), 1)
                    + " m in " + DragonBlastFx.Num(3f * tau, 1) + " s, column=" + groundNote
                    + ", ring=" + ringNote + ", halo=" + haloNote
                    + ", white-out " + DragonBlastFx.Num(flashStrength, 2) + " (FlashStrength " + DragonBlastFx.Num(flashSetting, 2)
                    + "), lights " + DragonBlastFx.Num(flashRange, 0) + " / " + DragonBlastFx.Num(glowRange, 0) + " m"
                    + (gentle ? " (reduced flashing: one soft pulse)" : "")
                    + ", shock front reaches the listener (" + (hasListener ? DragonBlastFx.Num(listenerDist, 1) + " m" : "none found") + ") after " + DragonBlastFx.Num(shockArrival, 2)
                    + " s at " + DragonBlastFx.Num(shockSpeed, 0) + " m/s, sounds " + sounds + "/" + DragonBlastSound.LayerCount
                    + " [" + sound.ToString() + "], shake tremor " + DragonBlastFx.Num(ShakeTremor * shakeScale, 2)
                    + " then jolt " + DragonBlastFx.Num(ShakeJolt * shakeScale, 2)
                    + " then rumble " + DragonBlastFx.Num(ShakeRumble * shakeScale, 2) + " for "
                    + DragonBlastFx.Num(rumbleFor, 0) + " s (setting " + DragonBlastFx.Num(shake, 2) + ")"
                    + ", player " + (player != null ? DragonBlastFx.Num(Vector3.Distance(player.transform.position, point), 1) + " m away" : "none")
                    + ", gone in " + DragonBlastFx.Num(plan.Lifetime, 0) + " s");
            }
            catch (Exception e)
            {
                Debug.LogError("[DragonLord][Blast] failed at " + DragonBlastFx.Vec(point) + ": " + e);
                // Materials and other objects owned by the rig are destroyed first, then the root.
                // Errors during cleanup are swallowed so the original error stays the one that was
                // logged.
                try
                {
                    if (rig != null) rig.DestroyOwned();
                    if (groupRoot != null) UnityEngine.Object.Destroy(groupRoot);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Clones one effect scene under the fireball, scales and tidies its particle systems, and
        /// returns their summed peak particle count. It returns -1 when the scene is missing, will
        /// not clone, exceeds the room given, or throws, and a clone that is left out is destroyed.
        /// The radius parameter receives the drawn look size.
        /// </summary>
        private static int AddLayer(Transform fireball, DragonBlastRig owner, Layer layer, float radius,
            int room, Dictionary<Material, Material> materials, ref Tidy tidy, ref bool hazeKept,
            ref float longest, System.Text.StringBuilder note)
        {
            // Each layer appends one entry to the shared note, separated by "; ".
            if (note.Length > 0) note.Append("; ");
            GameObject prefab = DragonFx.FindPrefab(layer.Prefab);
            if (prefab == null)
            {
                note.Append(layer.Prefab).Append(" MISSING");
                return -1;
            }
            GameObject clone = DragonFx.SpawnLocal(prefab, fireball.position, Quaternion.identity, fireball);
            if (clone == null)
            {
                note.Append(layer.Prefab).Append(" could not be cloned");
                return -1;
            }
            try
            {
                DragonBlastFx.Strip(clone, DragonBlastFx.Keep.Nothing);
                // How much bigger than the game draws this effect, and how much slower it runs
                // so that the larger cloud keeps its pace.
                float scale = Mathf.Max(0.1f, layer.SizePerRadius * radius);
                float amp = Mathf.Clamp(Mathf.Sqrt(scale), 1f, MaxSlow);
                DragonBlastScale.ApplyAll(clone, scale, amp);
                ParticleSystem[] systems = clone.GetComponentsInChildren<ParticleSystem>(true);
                // Snapshots that let an over-budget layer undo its change to the shared haze flag
                // and the tidy counters.
                bool hazeWasKept = hazeKept;
                Tidy tidyBefore = tidy;
                int peak = 0;
                float tail = 0f;
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    // Systems disabled in the scene's own hierarchy are skipped entirely, so they
                    // neither count toward the budget nor get dressed.
                    if (system == null || !WillPlay(system.transform, clone.transform)) continue;

                    ParticleSystem.MainModule main = system.main;
                    // Kept simulating when off screen, so the blast's timeline stays the same when
                    // the camera looks away.
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

                    ParticleSystemRenderer shown = system.GetComponent<ParticleSystemRenderer>();
                    Material material = shown != null ? shown.sharedMaterial : null;
                    string name = system.gameObject.name;
                    string matName = material != null ? material.name : "";

                    if (name.IndexOf("distortion", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The heat shimmer: only one is kept, and its sheet never grows past
                        // the blast.
                        if (hazeKept)
                        {
                            Silence(system);
                            continue;
                        }
                        hazeKept = true;
                        float startMax = DragonBlastScale.MaxStartSize(system);
                        // The cap is one look size: a sheet starting at 200 m under a look size of
                        // 80 is scaled by 0.4.
                        float hazeCap = DistortionMaxPerRadius * radius;
                        if (startMax > hazeCap && startMax > 0f)
                            DragonBlastScale.ScaleSize(system, hazeCap / startMax);
                    }
                    else
                    {
                        if (name.IndexOf("shockwave", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The grey dome on the ground is dropped.
                            Silence(system);
                            tidy.DomesOff++;
                            continue;
                        }
                        if (matName.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Silence(system);
                            tidy.BlobsOff++;
                            continue;
                        }
                        if (shown != null && shown.renderMode == ParticleSystemRenderMode.Stretch
                            && shown.velocityScale > 0.3f && IsSmoke(material))
                        {
                            // Stretched smoke would be drawn as long wisps at this size.
                            shown.velocityScale = 0f;
                            shown.lengthScale = 1f;
                            shown.renderMode = ParticleSystemRenderMode.Billboard;
                            tidy.StreaksTamed++;
                        }
                        // Sparks too small to see at this size are enlarged.
                        float small = DragonBlastScale.MaxStartSize(system);
                        if (small > 0f && small < SparkMinSize)
                            DragonBlastScale.ScaleSize(system, Mathf.Min(SparkMaxBoost, SparkMinSize / small));
                    }

                    // A near-fade distance is passed only for look sizes above 60: 120 gives 12,
                    // 250 gives the cap of 20, and smaller blasts pass -1.
                    Dress(shown, owner, materials, ref tidy,
                        radius > NearFadeFrom ? Mathf.Min(NearFadeMax, NearFadePerLook * radius) : -1f);

                    peak += DragonBlastScale.PeakCount(system);
                    // How long the system runs: its longest delay plus its longest lifetime,
                    // stretched by slow simulation. Example: 0.5 + 3 / 0.5 = 6.5 s; the speed is
                    // floored at 0.05 to avoid dividing by zero.
                    tail = Mathf.Max(tail, DragonBlastScale.Max(main.startDelay)
                        + DragonBlastScale.Max(main.startLifetime) / Mathf.Max(0.05f, main.simulationSpeed));
                }
                if (peak > room)
                {
                    // Only the haze flag and the silenced and tamed counts are restored before the
                    // clone goes.
                    hazeKept = hazeWasKept;
                    tidy.StreaksTamed = tidyBefore.StreaksTamed;
                    tidy.BlobsOff = tidyBefore.BlobsOff;
                    tidy.DomesOff = tidyBefore.DomesOff;
                    UnityEngine.Object.DestroyImmediate(clone);
                    note.Append(layer.Prefab).Append(" left out (particle budget)");
                    return -1;
                }
                // Only a layer that is kept can extend the blast's lifetime.
                longest = Mathf.Max(longest, tail);
                note.Append(layer.Prefab).Append(" x").Append(DragonBlastFx.Num(scale, 1)).Append(" slowed x")
                    .Append(DragonBlastFx.Num(amp, 1));
                return peak;
            }
            catch (Exception e)
            {
                UnityEngine.Object.DestroyImmediate(clone);
                note.Append(layer.Prefab).Append(" failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
                return -1;
            }
        }

        /// <summary>
        /// Matches smoke by its shader name prefix, the same test Dress uses to pick the far-smoke
        /// copy.
        /// </summary>
        private static bool IsSmoke(Material material)
            => material != null && material.shader != null && material.shader.name.StartsWith("Lux Lit Particles", StringComparison.Ordinal);

        /// <summary>
        /// Gives a renderer this blast's own copy of its material, with the copy chosen by shader
        /// family. Materials of other shaders are stored with no copy, so the renderer keeps its
        /// original and later lookups of the same material end at once.
        /// </summary>
        private static void Dress(ParticleSystemRenderer renderer, DragonBlastRig owner,
            Dictionary<Material, Material> materials, ref Tidy tidy, float smokeNearFade)
        {
            if (renderer == null) return;
            // The scenes cap particles at a fraction of the screen; the blast's are far larger.
            renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, BigBillboard);
            Material material = renderer.sharedMaterial;
            if (material == null || material.shader == null) return;
            if (!materials.TryGetValue(material, out Material copy))
            {
                string shader = material.shader.name;
                if (shader.StartsWith("Lux Lit Particles", StringComparison.Ordinal))
                {
                    copy = DragonBlastFx.FarSmoke(material, smokeNearFade, -1f);
                    tidy.SmokeCopies++;
                }
                else if (shader.StartsWith("Custom/Gradient Mapped Particle", StringComparison.Ordinal))
                {
                    copy = new Material(material);
                    copy.renderQueue = material.renderQueue + FireQueueStep;
                    tidy.FireCopies++;
                }
                else if (shader.StartsWith("Particles/Standard Unlit", StringComparison.Ordinal))
                {
                    // The haze draws last, after the sparks.
                    bool haze = material.name.IndexOf("distortion", StringComparison.OrdinalIgnoreCase) >= 0;
                    copy = new Material(material);
                    copy.renderQueue = material.renderQueue + (haze ? HazeQueueStep : SparkQueueStep);
                    tidy.OtherCopies++;
                }
                materials[material] = copy;
                // The rig takes each copy so that the copies are destroyed along with the blast.
                owner.Own(copy);
            }
            if (copy != null)
                renderer.sharedMaterial = copy;
        }

        /// <summary>
        /// Adds a single-particle warm glow that grows and fades with the screen flash. It returns
        /// a note whose leading "on" tells Detonate one particle is in use; every other outcome
        /// returns a reason.
        /// </summary>
        private static string AddHalo(Transform fireball, DragonBlastRig owner, float radius, float flashSetting, bool gentle)
        {
            // Written as a negated test so that zero, negative and NaN settings all turn the halo
            // off.
            if (!(flashSetting > 0.001f)) return "off (FlashStrength 0)";
            GameObject prefab = DragonBlastFx.FindChild(HaloPrefab, HaloChild);
            if (prefab == null) return "none ('" + HaloPrefab + "/" + HaloChild + "' is not in this game)";
            GameObject clone = DragonFx.SpawnLocal(prefab, fireball.position, Quaternion.identity, fireball);
            if (clone == null) return "none (it could not be cloned)";
            try
            {
                clone.name = "DragonLordBlastHalo";
                clone.SetActive(true);
                DragonBlastFx.Strip(clone, DragonBlastFx.Keep.Nothing);
                ParticleSystem system = clone.GetComponent<ParticleSystem>();
                ParticleSystemRenderer shown = clone.GetComponent<ParticleSystemRenderer>();
                if (system == null || shown == null || shown.sharedMaterial == null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    return "none (no particle system on it)";
                }
                // Its own copy, drawn late and tinted warm.
                Material haloMaterial = new Material(shown.sharedMaterial);
                owner.Own(haloMaterial);
                haloMaterial.renderQueue = HaloQueue;
                if (haloMaterial.HasProperty("_Color"))
                    haloMaterial.SetColor("_Color", HaloColor);
                shown.sharedMaterial = haloMaterial;
                shown.maxParticleSize = Mathf.Max(shown.maxParticleSize, 100f);
                ParticleSystem.MainModule main = system.main;
                main.loop = false;
                main.playOnAwake = true;
                main.startDelay = 0f;
                main.simulationSpeed = 1f;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = HaloSeconds;
                main.startSpeed = 0f;
                main.startSize = HaloToRadii * radius;
                main.maxParticles = 1;
                // The flash setting counts up to 1.5. Example: setting 1 gives alpha 0.07, reduced
                // flashing gives 0.042, and setting 3 is capped to 0.105.
                float level = Mathf.Min(1.5f, flashSetting) * (gentle ? GentleLights : 1f);
                main.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(HaloAlpha * level));
                ParticleSystem.NoiseModule noise = system.noise;
                noise.enabled = false;
                // It grows from 0.6 to its full size over its life.
                AnimationCurve size = AnimationCurve.Linear(0f, 0.6f, 1f, 1f);
                ParticleSystem.SizeOverLifetimeModule grows = system.sizeOverLifetime;
                grows.enabled = true;
                grows.separateAxes = false;
                grows.size = new ParticleSystem.MinMaxCurve(1f, size);
                // The alpha keys sample the flash curve at these seconds and are placed at second
                // ÷ 2.5 of the particle's life: 0.45 s falls at 0.18. The gentle curve runs
                // longer, with 1.6 s at 0.64.
                float[] keyTimes = gentle
                    ? new[] { 0f, 0.1f, 0.28f, 0.6f, 1f, 1.6f }
                    : new[] { 0f, 0.03f, 0.07f, 0.17f, 0.45f, 1f };
                GradientAlphaKey[] alpha = new GradientAlphaKey[keyTimes.Length + 1];
                // The gentle flash values are divided by 0.28, so that curve fills the full 0 to 1
                // alpha range.
                float cap = gentle ? 0.28f : 1f;
                for (int i = 0; i < keyTimes.Length; i++)
                    alpha[i] = new GradientAlphaKey(Mathf.Clamp01(DragonBlastFlash.Level(keyTimes[i], gentle) / cap), keyTimes[i] / HaloSeconds);
                // The extra last key fades the halo to nothing at the end of its life.
                alpha[keyTimes.Length] = new GradientAlphaKey(0f, 1f);
                Gradient glow = new Gradient();
                glow.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
                ParticleSystem.ColorOverLifetimeModule fades = system.colorOverLifetime;
                fades.enabled = true;
                fades.color = new ParticleSystem.MinMaxGradient(glow);
                return "on (" + HaloPrefab + "/" + HaloChild + ", " + DragonBlastFx.Num(HaloFromRadii * radius, 0) + " to "
                    + DragonBlastFx.Num(HaloToRadii * radius, 0) + " m wide)";
            }
            catch (Exception e)
            {
                UnityEngine.Object.DestroyImmediate(clone);
                return "none (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// The light starts at intensity 0 and is handed to the rig through the plan together with
        /// its peak. It is placed above the fireball at LightAboveFireball times the look size, so
        /// it follows the fireball as it rises.
        /// </summary>
        private static Light AddLight(Transform fireball, string name, float radius, float range)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(fireball, false);
            holder.transform.localPosition = Vector3.up * (LightAboveFireball * radius);
            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.range = range;
            light.intensity = 0f;
            return light;
        }

        /// <summary>
        /// Non-finite or non-positive values take the fallback; every result is clamped. Example:
        /// with bounds 0.25 to 6, NaN gives 1, 0.1 gives 0.25 and 9 gives 6.
        /// </summary>
        private static float Usable(float value, float fallback, float least, float most)
            => Mathf.Clamp(DragonBlastFx.IsFinite(value) && value > 0f ? value : fallback, least, most);

        /// <summary>
        /// Stops new particles and hides the renderer while leaving the system in place, so the
        /// scene's structure is unchanged.
        /// </summary>
        private static void Silence(ParticleSystem system)
        {
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// Walks from the part up to the clone's root; any inactive object on the way means the
        /// system will not play. A part that is not under the root at all counts as playing.
        /// </summary>
        private static bool WillPlay(Transform part, Transform top)
        {
            while (part != null)
            {
                if (!part.gameObject.activeSelf) return false;
                if (part == top) return true;
                part = part.parent;
            }
            return true;
        }

        /// <summary>
        /// Sums the particle counts of blasts still inside the window and drops the others. An
        /// entry stamped later than now is dropped as well, which clears the list if the clock goes
        /// backwards.
        /// </summary>
        private static int ParticlesInUse(float now)
        {
            int used = 0;
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                if (now - recent[i].x > BudgetWindow || now < recent[i].x)
                    recent.RemoveAt(i);
                else
                    used += Mathf.RoundToInt(recent[i].y);
            }
            return used;
        }

        /// <summary>
        /// Shared by every call: x holds the time a blast fired and y its peak particle count.
        /// </summary>
        private static readonly List<Vector2> recent = new List<Vector2>();
    }
}
