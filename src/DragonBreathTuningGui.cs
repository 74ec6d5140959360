/*
 * Builds the flame visual and keeps the flame tuning on disk. BuildVisual picks a prefab (the
 * Fader flames or Moder's cold breath, depending on visualSource and on which is found), clones it
 * at the mouth, strips and records it with the visual helpers, and applies the tuning; in Auto
 * mode it falls back to the cold breath when the Fader flames cannot be built or recolored.
 * BindTuning opens the tuning file once: every tunable is registered as a StoredValue pairing a
 * config entry with its static field, then loaded, migrated to the current defaults and saved.
 * SaveTuning writes back only changed values, and the diagnostic helpers format the clone's
 * hierarchy and particle settings for the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord
{
    // The flame tuning: the tuning file in the BepInEx config folder, the migration that brings it up to
    // the built-in defaults, building the visual, and the diagnostic dumps.
    public partial class DragonBreath
    {
        #region Visual rebuilding

        // Size, speed and lifetime defaults for the chosen visual.
        public static void ApplySourceDefaults(int source)
        {
            // The cold breath has its own size, speed and lifetime defaults; any other value
            // counts as the Fader flames.
            if (source == SourceCold)
            {
                flameSize = DefColdSize;
                flameSpeed = DefColdSpeed;
                flameLifetime = DefColdLifetime;
            }
            else
            {
                flameSize = DefFlameSize;
                flameSpeed = DefFlameSpeed;
                flameLifetime = DefFlameLifetime;
            }
            // Records which source these three values now belong to, so BuildVisual does not reset
            // them again.
            tunedForSource = source == SourceCold ? SourceCold : SourceFader;
            // Makes every live breath reapply the tuning on its next live tick.
            tuningVersion++;
        }

        public static string DescribeVisualSource(int setting)
        {
            // Text for the GUI; any unknown setting reads as Auto.
            switch (setting)
            {
                case SourceFader: return "Fader flames only";
                case SourceCold: return "Moder cold breath (recolored)";
            }
            return "Auto (Fader flames, else cold breath)";
        }

        // Throws the visual away and builds it again (after the visual source was changed).
        public void RebuildVisual()
        {
            // Stops the current stream visual and clears the failure state, so EnsureVisual builds
            // anew at once instead of waiting out the 30 s retry.
            if (!Enabled)
            {
                return;
            }
            try
            {
                StopVisualNow();
                visualFailed = false;
                noVisualWarned = false;
                nextFaderLookupTime = 0f;       // Deliberate retry, unlike the ticking lookups
                builtForSetting = -1;           // Never skipped, even when the same visual comes back
                EnsureReady();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("RebuildVisual", ex);
            }
        }

        /// <summary>
        /// The Fader flames come first, unless the cold breath is selected or allowFader is false
        /// (during the fallback build). The cold breath is tried unless the Fader flames alone are
        /// selected. When neither is found, it returns null with source Auto.
        /// </summary>
        private static GameObject ChooseVisualPrefab(bool allowFader, out int source, out string route)
        {
            source = SourceAuto;
            route = "none";
            if (allowFader && visualSource != SourceCold)
            {
                GameObject fader = ResolveFaderPrefab(out route);
                if (fader != null)
                {
                    source = SourceFader;
                    return fader;
                }
            }
            if (visualSource != SourceFader)
            {
                GameObject cold = DragonFx.FindPrefab(ColdBreathName);
                if (cold != null)
                {
                    source = SourceCold;
                    // The route text records whether the cold breath was selected or stands in as
                    // the fallback.
                    route = "ZNetScene.GetPrefab (" + (visualSource == SourceCold ? "selected" : "fallback") + ")";
                    return cold;
                }
            }
            return null;
        }

        /// <summary>
        /// Destroys any old clone, then builds a new one. If that fails, the clone is destroyed
        /// and, in Auto mode, one rebuild without the Fader flames is tried; otherwise the failure
        /// is recorded for EnsureVisual's 30 s retry.
        /// </summary>
        private void BuildVisual()
        {
            DestroyVisual();
            // Recorded before anything can fail, so a failed build is not retried on every tick.
            builtForSetting = visualSource;
            int source;
            string route;
            GameObject prefab = ChooseVisualPrefab(!skipFader, out source, out route);
            if (prefab == null)
            {
                if (ZNetScene.instance == null)
                {
                    // Too early: the next tick retries instead of claiming a missing visual.
                    builtForSetting = -1;
                    return;
                }
                visualFailed = true;
                visualFailedTime = Time.unscaledTime;
                WarnNoVisual();
                return;
            }

            // Declared outside the try, so the catch can destroy a half-built clone.
            GameObject clone = null;
            StringBuilder report = null;
            try
            {
                clone = DragonFx.SpawnLocal(prefab, ComputeBaseMouth(), Quaternion.identity, null);
                if (clone == null)
                {
                    throw new InvalidOperationException("SpawnLocal returned null for " + prefab.name);
                }
                clone.name = "DragonLordBreathFx";
                // The full dump is written once per session, and only with diagnostics on; a dump
                // that fails part-way keeps what it had written.
                if (!prefabDumpDone && DragonDiagnostics.Enabled)
                {
                    report = new StringBuilder(8192);
                    try
                    {
                        DumpClone(clone, prefab, source, route, report);
                    }
                    catch (Exception reportEx)
                    {
                        report.Append("\n  (dump failed part-way: ").Append(reportEx.Message).Append(")");
                    }
                }
                // Order matters: the clone is stripped before its systems are recorded, so splat
                // systems and unwanted components are gone when CollectSystems looks.
                StripClone(clone, report);
                CollectSystems(clone, source, report);

                int coldCount = 0;
                for (int i = 0; i < systems.Length; i++)
                {
                    if (systems[i].customColored)
                    {
                        coldCount++;
                    }
                }
                // A Fader clone without any recolorable system counts as a failed build, which
                // leads to the cold-breath fallback in Auto mode.
                if (source == SourceFader && coldCount == 0)
                {
                    throw new InvalidOperationException("none of the Fader effect's particle systems has Custom Data color streams, so it cannot be recolored and would stay green");
                }

                // Size, speed and lifetime follow the visual: the file's own values when they were tuned
                // for this source, else the built-in defaults for it.
                if (tunedForSource != source)
                {
                    ApplySourceDefaults(source);
                }

                // Only now does the clone become the live visual; the stream starts idle, and the
                // inherited speed is applied afresh.
                vfxRoot = clone;
                builtSource = source;
                builtRoute = route;
                visualOk = true;
                visualFailed = false;
                streamState = StreamState.Idle;
                inheritDirty = true;
                ApplyAllTuning();
                // Recording the applied version keeps LateTickInner from applying the same tuning
                // a second time.
                appliedTuningVersion = tuningVersion;

                if (report != null)
                {
                    report.Append("\n  placement: aligned axis ").Append(FormatVector(detectedAxis))
                        .Append(" (axisMode=").Append(axisMode).Append(") -> +Z; tune with the offset / rotation sliders if it points wrong");
                    Debug.Log(report.ToString());
                    prefabDumpDone = true;
                }
                Debug.Log(LogTag + "Visual ready: source=" + (source == SourceFader ? "Fader flames" : "Moder cold breath (recolored)")
                    + ", route=" + route + ", " + systems.Length + " particle systems ("
                    + coldCount + " recolored through Custom Data), stream axis (effect-local) " + FormatVector(detectedAxis)
                    + ", size/speed/lifetime x" + flameSize.ToString("F2") + "/" + flameSpeed.ToString("F2") + "/" + flameLifetime.ToString("F2")
                    + ", density x" + flameDensity.ToString("F2") + ", " + mouthWidth.ToString("F2") + " m wide at the mouth on " + CountJetSystems() + " jet system(s), mouth glow x" + mouthGlow.ToString("F2")
                    + ", " + DescribeHotCore());
            }
            catch (Exception ex)
            {
                // Undoes a partial build, so no half-configured clone stays in the scene.
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
                vfxRoot = null;
                systems = null;
                visualOk = false;
                if (report != null)
                {
                    Debug.Log(report.ToString());   // The source's own report: never lost to the fallback
                    prefabDumpDone = true;
                }
                // Falls back only when the Fader flames failed under Auto and this is not already
                // the fallback build.
                if (source == SourceFader && visualSource == SourceAuto && !skipFader)
                {
                    Debug.LogWarning(LogTag + "Building the Fader flames failed (" + ex.GetType().Name + ": "
                        + ex.Message + "); falling back to Moder's cold breath");
                    // skipFader makes ChooseVisualPrefab skip the Fader flames for the nested
                    // build; finally restores it, so a later rebuild tries them again.
                    skipFader = true;
                    try
                    {
                        BuildVisual();
                    }
                    finally
                    {
                        skipFader = false;
                    }
                    return;
                }
                // Reached when a cold-breath build fails, or when the Fader flames fail while they
                // alone are selected.
                visualFailed = true;
                visualFailedTime = Time.unscaledTime;
                LogErrorThrottled("BuildVisual", ex);
                WarnNoVisual();
            }
        }
        #endregion

        #region Diagnostics (status and debug dumps)

        /// <summary>
        /// One line of state for the GUI or the log: source, route, system count, stream state,
        /// firing, range, detected axis, and whether the breath is enabled.
        /// </summary>
        public string StatusSummary
        {
            get
            {
                string source = builtSource == SourceFader ? "Fader flames" : builtSource == SourceCold ? "Moder cold breath (recolored)" : "none";
                return "source=" + source + (builtRoute.Length > 0 ? " [" + builtRoute + "]" : "")
                    + " systems=" + (systems != null ? systems.Length : 0)
                    + " state=" + streamState + " firing=" + firing + " range=" + Range.ToString("F1")
                    + "m axis=" + FormatVector(detectedAxis) + " enabled=" + Enabled;
            }
        }

        /// <summary>
        /// Writes the status, every stored tuning value and, when a clone exists, its full
        /// hierarchy and particle settings as a single log entry.
        /// </summary>
        public void LogDiagnostics()
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.Append(LogTag).Append("=== BREATH STATUS === ").Append(StatusSummary);
            AppendTuning(sb);
            if (vfxRoot != null)
            {
                try
                {
                    DumpClone(vfxRoot, null, builtSource, builtRoute, sb);
                }
                catch (Exception ex)
                {
                    sb.Append("\n  (dump failed: ").Append(ex.Message).Append(")");
                }
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Three decimals; used in the log lines and the status summary.
        /// </summary>
        private static string FormatVector(Vector3 v)
        {
            return "(" + v.x.ToString("F3") + ", " + v.y.ToString("F3") + ", " + v.z.ToString("F3") + ")";
        }

        private static string FormatColor(Color c)
        {
            return "(" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2") + "," + c.a.ToString("F2") + ")";
        }

        /// <summary>
        /// Constants print with four significant digits; curve modes print only their multiplier.
        /// </summary>
        private static string FormatCurve(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return c.constant.ToString("G4");
                case ParticleSystemCurveMode.TwoConstants:
                    return c.constantMin.ToString("G4") + ".." + c.constantMax.ToString("G4");
                case ParticleSystemCurveMode.Curve:
                    return "curve x" + c.curveMultiplier.ToString("G4");
                default:
                    return "two curves x" + c.curveMultiplier.ToString("G4");
            }
        }

        private static string FormatGradient(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return "color " + FormatColor(g.color);
                case ParticleSystemGradientMode.TwoColors:
                    return "two colors " + FormatColor(g.colorMin) + " / " + FormatColor(g.colorMax);
            }
            // For gradient modes, the keys of the main gradient (the max gradient for two
            // gradients) are printed with their times; alpha keys are left out.
            Gradient gradient = g.mode == ParticleSystemGradientMode.TwoGradients ? g.gradientMax : g.gradient;
            if (gradient == null)
            {
                return g.mode.ToString();
            }
            GradientColorKey[] keys = gradient.colorKeys;
            StringBuilder sb = new StringBuilder(g.mode.ToString()).Append(" {");
            for (int i = 0; i < keys.Length; i++)
            {
                sb.Append(i > 0 ? " -> " : "").Append(FormatColor(keys[i].color)).Append("@").Append(keys[i].time.ToString("F2"));
            }
            return sb.Append("}").ToString();
        }

        /// <summary>
        /// Path from root down to t, joined with slashes; for a transform outside root, the path
        /// goes up to the scene root.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            if (t == root)
            {
                return t.name;
            }
            StringBuilder sb = new StringBuilder(t.name);
            // Walks up the parents and puts each name in front until root has been added.
            for (Transform parent = t.parent; parent != null; parent = parent.parent)
            {
                sb.Insert(0, parent.name + "/");
                if (parent == root)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        // Hierarchy, components and particle system settings of the effect clone.
        private static void DumpClone(GameObject clone, GameObject prefab, int source, string route, StringBuilder sb)
        {
            string sourceName;
            switch (source)
            {
                case SourceFader: sourceName = "Fader flames"; break;
                case SourceCold: sourceName = "Moder cold breath"; break;
                default: sourceName = "?"; break;
            }
            sb.Append(LogTag).Append("=== FLAME EFFECT DUMP (one per session) ===")
                .Append("\n  prefab: ").Append(prefab != null ? prefab.name : clone.name)
                .Append("   source: ").Append(sourceName).Append("   found via: ").Append(route);

            Transform root = clone.transform;
            // Lists every transform, inactive ones included, with its active flag, layer, local
            // transform and component types; a null component shows as a missing script.
            Transform[] transforms = clone.GetComponentsInChildren<Transform>(true);
            sb.Append("\n  hierarchy (").Append(transforms.Length).Append(" transforms):");
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                if (t == null)
                {
                    continue;
                }
                Component[] components = t.GetComponents<Component>();
                StringBuilder names = new StringBuilder();
                for (int j = 0; j < components.Length; j++)
                {
                    if (components[j] == null)
                    {
                        names.Append(names.Length > 0 ? ", " : "").Append("<missing script>");
                    }
                    else if (!(components[j] is Transform))
                    {
                        names.Append(names.Length > 0 ? ", " : "").Append(components[j].GetType().Name);
                    }
                }
                sb.Append("\n    ").Append(PathOf(t, root)).Append(" | active=").Append(t.gameObject.activeSelf)
                    .Append(" layer=").Append(t.gameObject.layer).Append(" localPos=").Append(FormatVector(t.localPosition))
                    .Append(" localEuler=").Append(FormatVector(t.localEulerAngles)).Append(" localScale=").Append(FormatVector(t.localScale))
                    .Append(" | ").Append(names.Length > 0 ? names.ToString() : "(transform only)");
            }

            // Then each particle system's main, emission, shape and custom data settings, which
            // optional modules are on, and the renderer with its material and active vertex
            // streams.
            ParticleSystem[] systemsFound = clone.GetComponentsInChildren<ParticleSystem>(true);
            sb.Append("\n  particle systems (").Append(systemsFound.Length).Append("):");
            for (int i = 0; i < systemsFound.Length; i++)
            {
                ParticleSystem ps = systemsFound[i];
                if (ps == null)
                {
                    continue;
                }
                ParticleSystem.MainModule main = ps.main;
                sb.Append("\n    [").Append(PathOf(ps.transform, root)).Append("]")
                    .Append("\n      main: duration=").Append(main.duration.ToString("G4")).Append(" loop=").Append(main.loop)
                    .Append(" prewarm=").Append(main.prewarm).Append(" playOnAwake=").Append(main.playOnAwake)
                    .Append(" startDelay=").Append(FormatCurve(main.startDelay)).Append(" space=").Append(main.simulationSpace)
                    .Append(" scaling=").Append(main.scalingMode).Append(" stopAction=").Append(main.stopAction)
                    .Append(" maxParticles=").Append(main.maxParticles)
                    .Append("\n      start: lifetime=").Append(FormatCurve(main.startLifetime)).Append(" speed=").Append(FormatCurve(main.startSpeed))
                    .Append(" size=").Append(FormatCurve(main.startSize)).Append(main.startSize3D ? " (3D)" : "")
                    .Append(" gravity=").Append(FormatCurve(main.gravityModifier)).Append(" color=").Append(FormatGradient(main.startColor));

                ParticleSystem.EmissionModule em = ps.emission;
                sb.Append("\n      emission: enabled=").Append(em.enabled).Append(" rate=").Append(FormatCurve(em.rateOverTime)).Append(" bursts=").Append(em.burstCount);

                ParticleSystem.ShapeModule shape = ps.shape;
                sb.Append("\n      shape: enabled=").Append(shape.enabled).Append(" type=").Append(shape.shapeType)
                    .Append(" angle=").Append(shape.angle.ToString("F1")).Append(" radius=").Append(shape.radius.ToString("G4"))
                    .Append(" rotation=").Append(FormatVector(shape.rotation)).Append(" scale=").Append(FormatVector(shape.scale));

                ParticleSystem.CustomDataModule customData = ps.customData;
                sb.Append("\n      custom data: enabled=").Append(customData.enabled);
                if (customData.enabled)
                {
                    sb.Append(" custom1=").Append(customData.GetMode(ParticleSystemCustomData.Custom1));
                    if (customData.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color)
                    {
                        sb.Append(" ").Append(FormatGradient(customData.GetColor(ParticleSystemCustomData.Custom1)));
                    }
                    sb.Append(" custom2=").Append(customData.GetMode(ParticleSystemCustomData.Custom2));
                    if (customData.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                    {
                        sb.Append(" ").Append(FormatGradient(customData.GetColor(ParticleSystemCustomData.Custom2)));
                    }
                }

                sb.Append("\n      modules on:");
                AppendIf(sb, ps.colorOverLifetime.enabled, " colorOverLifetime");
                AppendIf(sb, ps.sizeOverLifetime.enabled, " sizeOverLifetime");
                AppendIf(sb, ps.velocityOverLifetime.enabled, " velocityOverLifetime");
                AppendIf(sb, ps.limitVelocityOverLifetime.enabled, " limitVelocityOverLifetime(drag=" + FormatCurve(ps.limitVelocityOverLifetime.drag) + ")");
                AppendIf(sb, ps.forceOverLifetime.enabled, " forceOverLifetime");
                AppendIf(sb, ps.noise.enabled, " noise");
                AppendIf(sb, ps.textureSheetAnimation.enabled, " textureSheet");
                AppendIf(sb, ps.collision.enabled, " collision");
                AppendIf(sb, ps.subEmitters.enabled, " subEmitters");
                AppendIf(sb, ps.trails.enabled, " trails");
                AppendIf(sb, ps.lights.enabled, " lights");
                AppendIf(sb, ps.inheritVelocity.enabled, " inheritVelocity");

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    Material material = renderer.sharedMaterial;
                    sb.Append("\n      renderer: mode=").Append(renderer.renderMode).Append(" sortMode=").Append(renderer.sortMode)
                        .Append(" maxParticleSize=").Append(renderer.maxParticleSize.ToString("G3"))
                        .Append(" material=").Append(material != null ? material.name : "none")
                        .Append(" shader=").Append(material != null && material.shader != null ? material.shader.name : "none")
                        .Append(" queue=").Append(material != null ? material.renderQueue : 0);
                    List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>();
                    renderer.GetActiveVertexStreams(streams);
                    sb.Append("\n      vertex streams:");
                    for (int j = 0; j < streams.Count; j++)
                    {
                        sb.Append(j > 0 ? ", " : " ").Append(streams[j]);
                    }
                }
            }
        }

        private static void AppendIf(StringBuilder sb, bool condition, string text)
        {
            // Appends the text only when the condition holds; used for the list of enabled
            // modules.
            if (condition)
            {
                sb.Append(text);
            }
        }
        #endregion

        // --------------------------------------------------------------------------------------
        // Persistence: a config file of its own in the BepInEx config folder
        // --------------------------------------------------------------------------------------
        #region Tuning file and versioning

        private const string TuningFileName = "com.bellarex.dragonlord.flame.cfg";
        /// <summary>
        /// All entries go into this one section of the tuning file.
        /// </summary>
        private const string TuningSection = "Flame Tuning";

        // Every slider value with its bound config entry, so a save can test what changed.
        private abstract class StoredValue
        {
            /// <summary>
            /// Key is the entry's name. Load copies the file's value into the field; Store copies
            /// the field into the entry and reports whether it changed; Describe formats key=value
            /// for the log.
            /// </summary>
            public string Key;
            public abstract void Load();
            public abstract bool Store();
            public abstract string Describe();
        }

        private sealed class StoredValue<T> : StoredValue
        {
            public ConfigEntry<T> Entry;
            public Func<T> Get;
            public Action<T> Set;
            public override void Load() { Set(Entry.Value); }
            /// <summary>
            /// Store compares with the type's default equality, so a value that did not change is
            /// not written.
            /// </summary>
            public override bool Store() { T v = Get(); if (EqualityComparer<T>.Default.Equals(Entry.Value, v)) { return false; } Entry.Value = v; return true; }
            /// <summary>
            /// Invariant culture, so decimals always print with a point.
            /// </summary>
            public override string Describe() { return Key + "=" + Convert.ToString(Get(), CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Null when the file could not be opened; SaveTuning then does nothing, and the tuning
        /// lasts for the session only.
        /// </summary>
        private static ConfigFile tuningFile;
        private static readonly List<StoredValue> storedValues = new List<StoredValue>();

        // Version of the built-in defaults the file on disk has been brought up to. MigrateTuning moves
        // values still at an older default to the current one, once.
        private const int CurrentTuningVersion = 8;
        /// <summary>
        /// The defaults version written in the file; MigrateTuning sets it to CurrentTuningVersion
        /// after migrating.
        /// </summary>
        private static ConfigEntry<int> tuningVersionEntry;

        // Which visual source FlameSize / FlameSpeed / FlameLifetime were tuned for.
        private static int tunedForSource = SourceFader;

        /// <summary>
        /// Opens the file, registers and loads every tunable, migrates old defaults, then saves,
        /// which also writes any entries new to the file. If anything throws, the tunables keep
        /// their in-memory values and no file stands behind them.
        /// </summary>
        private static void BindTuning()
        {
            try
            {
                tuningFile = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, TuningFileName), true);
                // Nothing is written on each set; SaveTuning and this method decide when the file
                // is saved.
                tuningFile.SaveOnConfigSet = false;
                storedValues.Clear();
                RegisterTunables();
                for (int i = 0; i < storedValues.Count; i++)
                {
                    storedValues[i].Load();
                }
                MigrateTuning();
                // Live breaths reapply the loaded tuning on their next live tick.
                tuningVersion++;
                tuningFile.Save();
                Debug.Log(LogTag + "flame tuning read from " + TuningFileName + " (" + storedValues.Count + " values; delete the file to restore the defaults)");
            }
            catch (Exception ex)
            {
                tuningFile = null;
                storedValues.Clear();
                Debug.LogWarning(LogTag + "flame tuning file unavailable, the tuning lasts for this session only: " + ex.Message);
            }
        }

        /// <summary>
        /// Brings a file up to the current defaults once. Each step handles files older than its
        /// version and changes a value only when it still equals that older default, within 0.001,
        /// so values a player set are kept. Afterwards the file records the current version and the
        /// fields are stored into their entries.
        /// </summary>
        private static void MigrateTuning()
        {
            // A file without this entry reads as version 0, so every step runs for it.
            tuningVersionEntry = tuningFile.Bind<int>(TuningSection, "TuningVersion", 0, "Written by the mod: the set of built-in defaults this file was last brought up to.");
            int fileVersion = tuningVersionEntry.Value;
            // Files already at or above the current version are left alone.
            if (fileVersion >= CurrentTuningVersion)
            {
                return;
            }
            int changed = 0;
            if (fileVersion < 2)
            {
                // Only the Fader size is checked here, and only when the size values belong to the
                // Fader flames.
                if (tunedForSource == SourceFader && Mathf.Abs(flameSize - 0.6f) < 0.001f)
                {
                    flameSize = DefFlameSize;
                    changed++;
                }
                if (Mathf.Abs(flameDensity - 1f) < 0.001f)
                {
                    flameDensity = DefFlameDensity;
                    changed++;
                }
                if (Mathf.Abs(worldDamagePerSecond - 150f) < 0.001f)
                {
                    worldDamagePerSecond = DefWorldDamagePerSecond;
                    changed++;
                }
                // Files older than version 2 get world damage switched back on, whatever they
                // held.
                if (!damageWorldObjects)
                {
                    damageWorldObjects = true;
                    changed++;
                }
            }
            if (fileVersion < 3)
            {
                // The mouth position moves only when both of its values are still at the old
                // defaults, as a pair.
                if (Mathf.Abs(mouthDistance - OldMouthDistance) < 0.001f && Mathf.Abs(mouthUp - OldMouthUp) < 0.001f)
                {
                    mouthDistance = DefMouthDistance;
                    mouthUp = DefMouthUp;
                    changed += 2;
                }
            }
            if (fileVersion < 4)
            {
                if (Mathf.Abs(flameDensity - OldFlameDensity) < 0.001f)
                {
                    flameDensity = DefFlameDensity;
                    changed++;
                }
                if (Mathf.Abs(groundFireSeconds - OldGroundFireSeconds) < 0.001f)
                {
                    groundFireSeconds = DefGroundFireSeconds;
                    changed++;
                }
                if (Mathf.Abs(groundFireMax - OldGroundFireMax) < 0.001f)
                {
                    groundFireMax = DefGroundFireMax;
                    changed++;
                }
                if (Mathf.Abs(groundSmoke - OldGroundSmoke) < 0.001f)
                {
                    groundSmoke = DefGroundSmoke;
                    changed++;
                }
            }
            if (fileVersion < 5)
            {
                if (Mathf.Abs(fireDamagePerSecond - OldFireDamagePerSecond) < 0.001f)
                {
                    fireDamagePerSecond = DefFireDamagePerSecond;
                    changed++;
                }
                if (Mathf.Abs(blastDamagePerSecond - OldBlastDamagePerSecond) < 0.001f)
                {
                    blastDamagePerSecond = DefBlastDamagePerSecond;
                    changed++;
                }
                if (Mathf.Abs(baseRange - OldBaseRange) < 0.001f)
                {
                    baseRange = DefBaseRange;
                    changed++;
                }
                if (Mathf.Abs(coneHalfAngle - OldConeHalfAngle) < 0.001f)
                {
                    coneHalfAngle = DefConeHalfAngle;
                    changed++;
                }
                if (Mathf.Abs(aimLimitAngle - OldAimLimitAngle) < 0.001f)
                {
                    aimLimitAngle = DefAimLimitAngle;
                    changed++;
                }
                // Size, speed and lifetime are migrated only when they were tuned for the Fader
                // flames; cold-breath values have their own scale.
                if (tunedForSource == SourceFader)
                {
                    if (Mathf.Abs(flameSize - OldFlameSize) < 0.001f)
                    {
                        flameSize = DefFlameSize;
                        changed++;
                    }
                    if (Mathf.Abs(flameSpeed - OldFlameSpeed) < 0.001f)
                    {
                        flameSpeed = DefFlameSpeed;
                        changed++;
                    }
                    if (Mathf.Abs(flameLifetime - OldFlameLifetime) < 0.001f)
                    {
                        flameLifetime = DefFlameLifetime;
                        changed++;
                    }
                }
                if (Mathf.Abs(inheritFlightSpeed - OldInheritFlightSpeed) < 0.001f)
                {
                    inheritFlightSpeed = DefInheritFlightSpeed;
                    changed++;
                }
            }
            // This step concerns only files written at exactly version 6.
            if (fileVersion == 6)
            {
                if (jetFocus)
                {
                    jetFocus = false;
                    changed++;
                }
                if (Mathf.Abs(jetSwell - JetSwellOfVersion6) < 0.001f)
                {
                    jetSwell = DefJetSwell;
                    changed++;
                }
            }
            tuningVersionEntry.Value = CurrentTuningVersion;
            // Stores the migrated values into their config entries; BindTuning writes the file
            // itself.
            for (int i = 0; i < storedValues.Count; i++)
            {
                storedValues[i].Store();
            }
            Debug.Log(LogTag + "flame tuning file brought up to defaults version " + CurrentTuningVersion + " (was " + fileVersion + "): "
                + changed + " value(s) that were still at an old default were updated");
        }

        /// <summary>
        /// Writes back only the values whose field differs from its entry, and touches the disk
        /// only when at least one did; errors are logged as warnings.
        /// </summary>
        public static void SaveTuning()
        {
            if (tuningFile == null)
            {
                return;
            }
            try
            {
                int changed = 0;
                for (int i = 0; i < storedValues.Count; i++)
                {
                    if (storedValues[i].Store())
                    {
                        changed++;
                    }
                }
                if (changed > 0)
                {
                    tuningFile.Save();
                    Debug.Log(LogTag + "flame tuning saved to " + TuningFileName + " (" + changed + " value(s) changed)");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning(LogTag + "could not save the flame tuning: " + ex.Message);
            }
        }

        private static void AppendTuning(StringBuilder sb)
        {
            sb.Append("\n  tuning:");
            if (storedValues.Count == 0)
            {
                sb.Append(" (not available)");
                return;
            }
            for (int i = 0; i < storedValues.Count; i++)
            {
                // Six values per log line.
                sb.Append(i % 6 == 0 ? "\n    " : "  ").Append(storedValues[i].Describe());
            }
        }

        /// <summary>
        /// Rejects NaN and infinities read from the file or the GUI, leaving the current value in
        /// place.
        /// </summary>
        private static bool Usable(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Binds an entry in the tuning section, with the given default as its initial value, and
        /// registers the field's getter and setter with it.
        /// </summary>
        private static void Bind<T>(string key, T defaultValue, string description, Func<T> get, Action<T> set)
        {
            StoredValue<T> stored = new StoredValue<T>();
            stored.Key = key;
            stored.Entry = tuningFile.Bind<T>(TuningSection, key, defaultValue, description);
            stored.Get = get;
            stored.Set = set;
            storedValues.Add(stored);
        }

        // A color as three entries (R, G, B).
        private static void BindColor(string key, Color defaultValue, string description, Func<Color> get, Action<Color> set)
        {
            // Each channel is its own entry. A setter reads the current color and replaces one
            // channel, so the three can load in any order. Alpha is not stored and keeps its
            // current value.
            Bind<float>(key + "R", defaultValue.r, description + " (red; above 1 glows)", () => get().r, v =>
            {
                if (Usable(v))
                {
                    Color c = get();
                    c.r = v;
                    set(c);
                }
            });
            Bind<float>(key + "G", defaultValue.g, description + " (green)", () => get().g, v =>
            {
                if (Usable(v))
                {
                    Color c = get();
                    c.g = v;
                    set(c);
                }
            });
            Bind<float>(key + "B", defaultValue.b, description + " (blue)", () => get().b, v =>
            {
                if (Usable(v))
                {
                    Color c = get();
                    c.b = v;
                    set(c);
                }
            });
        }

        /// <summary>
        /// The order here is the order in which values are loaded, stored and listed in the log.
        /// Float setters drop unusable values.
        /// </summary>
        private static void RegisterTunables()
        {
            Bind<float>("FireDamagePerSecond", DefFireDamagePerSecond, "Burning damage per second to every enemy in the cone.",
                () => fireDamagePerSecond, v => { if (Usable(v)) fireDamagePerSecond = v; });
            Bind<float>("BlastDamagePerSecond", DefBlastDamagePerSecond, "Extra instant (blunt) damage per second. 0 = burning only.",
                () => blastDamagePerSecond, v => { if (Usable(v)) blastDamagePerSecond = v; });
            Bind<float>("Range", DefBaseRange, "Length of the damage cone in meters (at dragon scale 1).",
                () => baseRange, v => { if (Usable(v)) baseRange = v; });
            Bind<float>("ConeHalfAngle", DefConeHalfAngle, "Half angle of the damage cone, degrees.",
                () => coneHalfAngle, v => { if (Usable(v)) coneHalfAngle = v; });
            Bind<float>("AimLimitAngle", DefAimLimitAngle, "The stream can point at most this far (degrees) to either side of the body's forward direction, and upward.",
                () => aimLimitAngle, v => { if (Usable(v)) aimLimitAngle = v; });
            Bind<float>("AimDownLimit", DefAimDownLimit, "... and this far downward (degrees): what stands almost straight below the head can still be burned.",
                () => aimDownLimit, v => { if (Usable(v)) aimDownLimit = v; });
            Bind<bool>("AimAtCrosshair", true, "Rider: bend the stream from the mouth onto the point under the crosshair.",
                () => aimAtCrosshair, v => aimAtCrosshair = v);
            Bind<bool>("DamageWorldObjects", true, "The breath wrecks the world: trees come down, rock and ore break, the world's own buildings burn.",
                () => damageWorldObjects, v => damageWorldObjects = v);
            Bind<float>("WorldDamagePerSecond", DefWorldDamagePerSecond, "Damage per second against world objects when DamageWorldObjects is on.",
                () => worldDamagePerSecond, v => { if (Usable(v)) worldDamagePerSecond = v; });
            Bind<bool>("BurnPlayerBuildings", false, "Also burn what players have built, your own base included. Off = pieces placed by a player are never damaged.",
                () => burnPlayerBuildings, v => burnPlayerBuildings = v);
            Bind<bool>("AiDestroysWorld", true, "The dragon wrecks the world when it fires on its own too (it still spares the surroundings of a player base unless BurnPlayerBuildings is on).",
                () => aiDestroysWorld, v => aiDestroysWorld = v);
            Bind<bool>("GroundFire", true, "The ground burns for a while where the stream reached it.",
                () => groundFire, v => groundFire = v);
            Bind<float>("GroundFireSeconds", DefGroundFireSeconds, "Seconds a patch of ground keeps burning after the stream moved on.",
                () => groundFireSeconds, v => { if (Usable(v)) groundFireSeconds = v; });
            Bind<float>("GroundFireSize", DefGroundFireSize, "Size of a patch, as a multiple of the game's own burning-house fire.",
                () => groundFireSize, v => { if (Usable(v)) groundFireSize = v; });
            Bind<float>("GroundFireMax", DefGroundFireMax, "Most patches burning at once (the oldest goes out first).",
                () => groundFireMax, v => { if (Usable(v)) groundFireMax = v; });
            Bind<float>("GroundFireDamagePerSecond", DefGroundFireDamage, "Burning damage per second to enemies standing in a patch.",
                () => groundFireDamagePerSecond, v => { if (Usable(v)) groundFireDamagePerSecond = v; });
            Bind<float>("GroundSmoke", DefGroundSmoke, "Smoke over the burning ground and a last puff as a patch goes out. 0 = none.",
                () => groundSmoke, v => { if (Usable(v)) groundSmoke = v; });
            // Clamped to 0..2 when loaded.
            Bind<int>("VisualSource", SourceAuto, "0 = automatic (Fader flames, else Moder's cold breath), 1 = Fader flames only, 2 = Moder's cold breath recolored.",
                () => visualSource, v => visualSource = Mathf.Clamp(v, 0, 2));
            // Any value other than 2 reads as the Fader flames.
            Bind<int>("SizeSpeedLifeAreFor", SourceFader, "Which source FlameSize / FlameSpeed / FlameLifetime were tuned for (1 = Fader flames, 2 = cold breath). Written by the mod.",
                () => tunedForSource, v => tunedForSource = v == SourceCold ? SourceCold : SourceFader);
            Bind<float>("FlameSize", DefFlameSize, "Particle size, as a multiple of the vanilla effect.",
                () => flameSize, v => { if (Usable(v)) flameSize = v; });
            Bind<float>("FlameSpeed", DefFlameSpeed, "Particle speed, as a multiple of the vanilla effect (with FlameLifetime this sets the visible length).",
                () => flameSpeed, v => { if (Usable(v)) flameSpeed = v; });
            Bind<float>("FlameLifetime", DefFlameLifetime, "Particle lifetime, as a multiple of the vanilla effect.",
                () => flameLifetime, v => { if (Usable(v)) flameLifetime = v; });
            Bind<float>("FlameDensity", DefFlameDensity, "Emission rate, as a multiple of the vanilla effect.",
                () => flameDensity, v => { if (Usable(v)) flameDensity = v; });
            Bind<float>("MouthWidth", DefMouthWidth, "Width of the jet where it leaves the mouth, in meters (it grows to the full flame size along the stream).",
                () => mouthWidth, v => { if (Usable(v)) mouthWidth = v; });
            Bind<float>("JetSwell", DefJetSwell, "Width of the jet 5 m from the mouth, in meters: it opens like a cone to this width and a little beyond. 0 = the vanilla growth (thin for the first 10 to 20 m).",
                () => jetSwell, v => { if (Usable(v)) jetSwell = v; });
            Bind<float>("PlumeThickness", DefFlameThickness, "The plume: how many times as wide its flames are, at the same length. 1 = the plume of 2.0.0 (the uploaded build).",
                () => flameThickness, v => { if (Usable(v)) flameThickness = v; });
            Bind<bool>("JetFocus", DefJetFocus, "A focused jet in place of the plume: thick from the mouth, narrowing toward its end, and ending where it is aimed (the ground, a rock, a wall, the water; at most Range away).",
                () => jetFocus, v => jetFocus = v);
            Bind<float>("JetTip", DefJetTip, "Focused jet: its width at the end, as a part of the body's width (1 = no narrowing).",
                () => jetTip, v => { if (Usable(v)) jetTip = v; });
            Bind<float>("MouthGlow", DefMouthGlow, "The fire inside the mouth itself, as a multiple of the mouth width. 0 = none.",
                () => mouthGlow, v => { if (Usable(v)) mouthGlow = v; });
            Bind<float>("MouthHeat", DefMouthHeat, "White-hot at the mouth: the fire leaves the mouth brighter and whiter and cools to the plume's own colour about 15 m out. 0 = the flame of 2.0.0; above 1 the hot stretch reaches that many times as far.",
                () => mouthHeat, v => { if (Usable(v)) mouthHeat = v; });
            Bind<float>("CoreStrength", DefCoreStrength, "The pressure core: a thick tongue of fire that drives out of the mouth in front of the plume. 0 = none (the flame of 2.0.0).",
                () => coreStrength, v => { if (Usable(v)) coreStrength = v; });
            Bind<float>("CoreLength", DefCoreLength, "Length of the pressure core in meters.",
                () => coreLength, v => { if (Usable(v)) coreLength = v; });
            Bind<float>("InheritFlightSpeed", DefInheritFlightSpeed, "How much of the dragon's flight speed along the stream is added to the flames' speed.",
                () => inheritFlightSpeed, v => { if (Usable(v)) inheritFlightSpeed = v; });
            BindColor("FlameAStart", DefFlameAStart, "Flame gradient A, start of the particle's life", () => flameAStart, v => flameAStart = v);
            BindColor("FlameAEnd", DefFlameAEnd, "Flame gradient A, end of the particle's life", () => flameAEnd, v => flameAEnd = v);
            BindColor("FlameBStart", DefFlameBStart, "Flame gradient B, start of the particle's life", () => flameBStart, v => flameBStart = v);
            BindColor("FlameBEnd", DefFlameBEnd, "Flame gradient B, end of the particle's life", () => flameBEnd, v => flameBEnd = v);
            Bind<float>("ColorBrightness", 1f, "Multiplies the flame colors.",
                () => colorBrightness, v => { if (Usable(v)) colorBrightness = v; });
            BindColor("Spark", DefSparkColor, "Spark color", () => sparkColor, v => sparkColor = v);
            Bind<float>("MouthDistance", DefMouthDistance, "Meters from the head bone to the mouth, along the snout.",
                () => mouthDistance, v => { if (Usable(v)) mouthDistance = v; });
            Bind<float>("MouthUp", DefMouthUp, "Meters toward the top of the skull (negative = toward the chin).",
                () => mouthUp, v => { if (Usable(v)) mouthUp = v; });
            Bind<float>("OffsetRight", 0f, "Fine offset to the right of the stream direction, meters.",
                () => offsetRight, v => { if (Usable(v)) offsetRight = v; });
            Bind<float>("OffsetUp", 0f, "Fine offset above the stream direction, meters.",
                () => offsetUp, v => { if (Usable(v)) offsetUp = v; });
            Bind<float>("OffsetForward", 0f, "Fine offset along the stream direction, meters.",
                () => offsetForward, v => { if (Usable(v)) offsetForward = v; });
            Bind<float>("RotationPitch", 0f, "Extra pitch of the effect, degrees (up positive).",
                () => rotationPitch, v => { if (Usable(v)) rotationPitch = v; });
            Bind<float>("RotationYaw", 0f, "Extra yaw of the effect, degrees (right positive).",
                () => rotationYaw, v => { if (Usable(v)) rotationYaw = v; });
            Bind<float>("RotationRoll", 0f, "Extra roll of the effect about the stream, degrees.",
                () => rotationRoll, v => { if (Usable(v)) rotationRoll = v; });
            // Clamped to 0..6 when loaded.
            Bind<int>("AxisMode", 0, "Which local axis of the vanilla effect is the stream: 0 = detect, 1..6 = +X, -X, +Y, -Y, +Z, -Z.",
                () => axisMode, v => axisMode = Mathf.Clamp(v, 0, 6));
            Bind<bool>("LightEnabled", true, "Warm light at the mouth while breathing fire.",
                () => lightEnabled, v => lightEnabled = v);
            Bind<float>("LightIntensity", DefLightIntensity, "Brightness of that light.",
                () => lightIntensity, v => { if (Usable(v)) lightIntensity = v; });
            Bind<float>("LightRange", DefLightRange, "Range of that light, meters.",
                () => lightRange, v => { if (Usable(v)) lightRange = v; });
            Bind<bool>("SoundEnabled", true, "Breath sounds.",
                () => soundEnabled, v => soundEnabled = v);
            Bind<float>("SoundVolume", DefSoundVolume, "Volume of the breath sounds.",
                () => soundVolume, v => { if (Usable(v)) soundVolume = v; });
        }
        #endregion
    }
}
