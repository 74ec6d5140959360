/*
 * The flame visual and the mouth light. A prefab is resolved (the Fader flames through three
 * lookup routes, or the cold breath), cloned and stripped down to its particle systems, and each
 * system's vanilla values are recorded in a PsInfo, so every tuning is applied as a multiple of
 * them. ApplyAllTuning maps the effect's stream axis onto +Z and sets sizes, rates, lifetimes,
 * speeds, jet shapes and colors. During a stream, UpdateVisual keeps the clone at the mouth and
 * keeps the flight-speed boost, the focused jet's length and the pressure core's life in step. On
 * release the tail plays out faster before the visual goes idle; the light fades in and out with
 * the stream and flickers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord
{
    // The flame visual: a local copy of the Fader's fire breath ("fx_fader_firebreath") or of Moder's
    // cold breath ("vfx_dragon_coldbreath"), stripped down to its particle systems, tuned and recolored,
    // plus the warm light at the mouth.
    public partial class DragonBreath
    {
        #region Visual source

        private const string FaderFxName = "fx_fader_firebreath";
        private const string ColdBreathName = "vfx_dragon_coldbreath";

        // Which visual to use.
        private const int SourceAuto = 0;
        private const int SourceFader = 1;
        private const int SourceCold = 2;

        /// <summary>
        /// Static, so once found the Fader prefab serves every dragon; faderFxRoute remembers how
        /// it was found.
        /// </summary>
        private static GameObject faderFxPrefab;
        /// <summary>
        /// Unscaled time before which ResolveFaderPrefab does not look again; RebuildVisual resets
        /// it.
        /// </summary>
        private static float nextFaderLookupTime;
        private static string faderFxRoute = "not found";
        /// <summary>
        /// The resource scan walks every loaded object, so it runs at most once per session.
        /// </summary>
        private static bool resourcesScanned;
        private static bool faderMissLogged;
        /// <summary>
        /// The once-per-session dump has been written.
        /// </summary>
        private static bool prefabDumpDone;

        /// <summary>
        /// Fixed length scale given to stretched jet particles once their speed-based stretch is
        /// switched off.
        /// </summary>
        private const float JetLengthScale = 1.6f;
        private const float TailPlaybackSpeed = 2.5f;     // The flames still in the air play out this much faster after a stop

        /// <summary>
        /// The live clone, or null; systems lists its recorded particle systems, pressure core
        /// included.
        /// </summary>
        private GameObject vfxRoot;
        private PsInfo[] systems;
        /// <summary>
        /// builtSource is the source actually built (Fader or cold breath); builtForSetting is the
        /// visualSource value the build was for, or -1 when a rebuild is due.
        /// </summary>
        private int builtSource;
        private string builtRoute = "";
        private int builtForSetting = -1;
        /// <summary>
        /// visualOk is set only after a successful build. visualFailed and its time make
        /// EnsureVisual wait 30 s before trying again.
        /// </summary>
        private bool visualOk;
        private bool visualFailed;
        private float visualFailedTime;
        private bool noVisualWarned;
        private StreamState streamState = StreamState.Idle;
        /// <summary>
        /// Game time at which the tail ends and the clone is cleared.
        /// </summary>
        private float tailEndTime;
        /// <summary>
        /// The longest vanilla particle lifetime, at least 1 s; the tail lasts long enough for it
        /// to play out.
        /// </summary>
        private float maxLifetimeVanilla = 1f;
        /// <summary>
        /// The clone's stream axis in its own space, and the rotation that turns the chosen axis
        /// onto +Z.
        /// </summary>
        private Vector3 detectedAxis = Vector3.forward;
        private Quaternion axisAlign = Quaternion.identity;
        /// <summary>
        /// Forces UpdateInheritedSpeed to reapply the speeds even when the flight speed changed
        /// little.
        /// </summary>
        private bool inheritDirty = true;
        private float appliedInheritedSpeed;
        private GameObject lightObject;
        private Light ownLight;
        /// <summary>
        /// 0 to 1: how far the mouth light has faded in.
        /// </summary>
        private float lightWeight;
        /// <summary>
        /// True only during the fallback build, when the Fader flames must be skipped.
        /// </summary>
        private bool skipFader;

        // The focused jet.
        private const float FocusEndSpeed = 0.4f;
        private const float FocusCone = 0.25f;
        private const float FocusHold = 0.45f;
        private const float FocusFadeFrom = 0.8f;
        private const float FocusRate = 1.5f;
        private const float FocusMinLength = 10f;
        private const float FocusLengthRate = 110f;
        private const float FocusPastHit = 3f;
        /// <summary>
        /// The focused jet's current length in meters; -1 until the first update of a stream, which
        /// then jumps straight to the target length.
        /// </summary>
        private float focusLength = -1f;
        /// <summary>
        /// Widths from the last focused shaping: at the mouth, 5 m out, and the body. FocusWidth
        /// and JetRockRadius read them.
        /// </summary>
        private float focusMouth = 0.9f;
        private float focusSwell = 4f;
        private float focusBody = 6f;

        // The pressure core.
        private const float CoreSwell = 2.4f;
        private const float CoreTip = 0.7f;
        private const float CoreRate = 220f;
        private const float CoreStretch = 2.75f;
        /// <summary>
        /// The core's length as last set by ShapeCore; UpdateCore keeps the particle life in step
        /// with it.
        /// </summary>
        private float coreLengthNow = 13f;

        // The white-hot stretch at the mouth (parts of the particle's life).
        private const float HotFullUntil = 0.012f;
        private const float HotMidAt = 0.03f;
        private const float HotGoneAt = 0.071f;
        private const float HotMidLevel = 0.4f;
        private const float HotColorUntil = 0.03f;

        /// <summary>
        /// The jet reaches its swell width 5 m out and may grow to 1.5 times that width after.
        /// </summary>
        private const float JetSwellDistance = 5f;
        private const float JetSwellCap = 1.5f;

        /// <summary>
        /// Reused key list for the taper curves, shared by all instances.
        /// </summary>
        private static readonly List<Keyframe> focusKeys = new List<Keyframe>(12);
        /// <summary>
        /// Life times at which the plume's size curve is sampled, densest near the mouth, where the
        /// width changes fastest.
        /// </summary>
        private static readonly float[] JetCurveTimes = new float[] { 0f, 0.015f, 0.04f, 0.08f, 0.15f, 0.25f, 0.4f, 0.6f, 0.8f, 1f };

        /// <summary>
        /// Idle: nothing plays. Playing: emitting. Tail: emission is off and the remaining
        /// particles play out faster until tailEndTime.
        /// </summary>
        private enum StreamState
        {
            Idle,
            Playing,
            Tail
        }

        /// <summary>
        /// One particle system of the clone together with its vanilla values, recorded once when
        /// the clone is built. Every tuning scales from these, so applying a tuning twice gives the
        /// same result.
        /// </summary>
        private sealed class PsInfo
        {
            public ParticleSystem ps;
            /// <summary>
            /// World-simulated systems leave their particles behind as the mouth moves; only they
            /// receive the inherited flight speed.
            /// </summary>
            public bool worldSpace;
            /// <summary>
            /// True when Custom Data stream 1 carries a color, which is how the flame gradients are
            /// applied.
            /// </summary>
            public bool customColored;
            public bool hasShape;
            public ParticleSystemShapeType shapeType;
            public float shapeRadius;
            public ParticleSystem.MinMaxCurve size;
            public ParticleSystem.MinMaxCurve speed;
            public ParticleSystem.MinMaxCurve life;
            public ParticleSystem.MinMaxCurve rate;
            public bool size3D;
            public ParticleSystem.MinMaxCurve sizeX;
            public ParticleSystem.MinMaxCurve sizeY;
            public ParticleSystem.MinMaxCurve sizeZ;
            public ParticleSystem.MinMaxGradient startColor;
            /// <summary>
            /// grows: the vanilla size over lifetime is a single curve with at least two keys.
            /// growStart and growEnd are its values at the start and end of life.
            /// </summary>
            public bool grows;
            public ParticleSystem.MinMaxCurve growCurve;
            public float growStart;
            public float growEnd;
            public ParticleSystemRenderer renderer;
            /// <summary>
            /// Stretched particles; velocityScale and lengthScale keep the vanilla stretch values.
            /// </summary>
            public bool stretched;
            public float velocityScale;
            /// <summary>
            /// Whether the vanilla color over lifetime was on; only such systems get the fade
            /// gradients.
            /// </summary>
            public bool fades;
            public ParticleSystem.MinMaxGradient fadeVanilla;
            public float shapeAngle;
            public bool dragEnabled;
            public ParticleSystem.MinMaxCurve drag;
            public bool velocityEnabled;
            public ParticleSystem.MinMaxCurve velocityX;
            public ParticleSystem.MinMaxCurve velocityY;
            public ParticleSystem.MinMaxCurve velocityZ;
            public ParticleSystem.MinMaxCurve speedModifier;
            /// <summary>
            /// The pressure core copy. It never counts as a jet, and ShapeCore shapes it.
            /// </summary>
            public bool isCore;
            /// <summary>
            /// The emission state restored at each start and after a clear; the core sets it from
            /// its strength.
            /// </summary>
            public bool emissionEnabled = true;
            /// <summary>
            /// Spark alphas for the two spark colors. They keep these values unless the vanilla
            /// start color has two colors, whose alphas then replace them.
            /// </summary>
            public float alphaA = 0.18f;
            public float alphaB = 0.49f;
            /// <summary>
            /// Largest vanilla lifetime and start speed; their product ranks the systems when the
            /// stream axis is detected.
            /// </summary>
            public float maxLife = 1f;
            public float maxSpeed = 0f;
            public float simulationSpeed = 1f;
            /// <summary>
            /// Averages of the vanilla size, speed and life, floored at 0.001, 0 and 0.05.
            /// </summary>
            public float avgSize = 1f;
            public float avgSpeed = 1f;
            public float avgLife = 1f;
            public float lengthScale = 1f;
            /// <summary>
            /// The last focused life, and the length the focus curve was built for; -1 when there
            /// is none.
            /// </summary>
            public float focusLife = -1f;
            public float focusCurveLength = -1f;

            // The growing, world-simulated, recolorable flame.
            public bool IsJet
            {
                // A jet must grow over its life (growEnd above growStart), simulate in world space
                // and take the flame colors.
                get { return !isCore && grows && worldSpace && customColored && growEnd > growStart; }
            }

            // The glow ball that sits in the mouth.
            public bool IsMouthBall
            {
                // Local-space and recolorable: it stays at the mouth, so it is sized from the
                // mouth width rather than the flame size.
                get { return !worldSpace && customColored; }
            }

            public PsInfo Copy()
            {
                // A shallow copy: the core starts from the jet's recorded vanilla values.
                return (PsInfo)MemberwiseClone();
            }
        }

        /// <summary>
        /// Busy while playing and during the tail; LateTickInner keeps ticking until the visual is
        /// idle.
        /// </summary>
        private bool VisualActive
        {
            get { return streamState != StreamState.Idle; }
        }

        /// <summary>
        /// The light counts as busy until its fade is close to zero.
        /// </summary>
        private bool LightActive
        {
            get { return lightWeight > 0.001f; }
        }

        /// <summary>
        /// Builds on the first live tick, and whenever visualSource differs from the setting the
        /// clone was built for. After a failed build with the same setting, it retries only once 30
        /// s of unscaled time have passed.
        /// </summary>
        private void EnsureVisual()
        {
            if (builtForSetting == visualSource)
            {
                if (visualOk)
                {
                    return;
                }
                if (visualFailed && Time.unscaledTime - visualFailedTime < 30f)
                {
                    return;
                }
            }
            BuildVisual();
        }

        // The Fader flame prefab: from ZNetScene, else through the Fader's animation events, else a single
        // scan of the loaded resources.
        private static GameObject ResolveFaderPrefab(out string route)
        {
            // A prefab already found is returned with the route that found it.
            if (faderFxPrefab != null)
            {
                route = faderFxRoute;
                return faderFxPrefab;
            }
            route = "not found";
            // The lookup is skipped before the network scene exists, and within 30 s after a miss.
            if (ZNetScene.instance == null || Time.unscaledTime < nextFaderLookupTime)
            {
                return null;
            }
            GameObject found = DragonFx.FindPrefab(FaderFxName);
            string via = "ZNetScene.GetPrefab";
            string eventDetail = "not needed";
            string resourceDetail = "not needed";
            // Second route: an animation event on the Fader creature that references an object
            // with the flame's name.
            if (found == null)
            {
                found = FindFaderFxViaAnimationEvents(out eventDetail);
                via = "Fader prefab animation event (Attack Flamebreath / Attach)";
            }
            if (found == null)
            {
                // Third route: a scan of every loaded object for a prefab with that name, at most
                // once per session.
                if (!resourcesScanned)
                {
                    resourcesScanned = true;
                    found = FindFaderFxViaResources(out resourceDetail);
                    via = "Resources.FindObjectsOfTypeAll";
                }
                else
                {
                    resourceDetail = "skipped, an earlier scan this session found nothing";
                }
            }
            if (found != null)
            {
                faderFxPrefab = found;
                faderFxRoute = via;
                route = via;
                Debug.Log(LogTag + "Flame prefab '" + FaderFxName + "' found via " + via);
            }
            else
            {
                // After a miss, the next try waits 30 s, and the warning listing all three routes
                // is logged once.
                nextFaderLookupTime = Time.unscaledTime + 30f;
                if (!faderMissLogged)
                {
                    faderMissLogged = true;
                    Debug.LogWarning(LogTag + "Flame prefab '" + FaderFxName + "' NOT found, using the cold-breath fallback. Route 1 ZNetScene.GetPrefab: not registered. Route 2 Fader animation events: "
                        + eventDetail + ". Route 3 Resources scan: " + resourceDetail + ".");
                }
            }
            return found;
        }

        /// <summary>
        /// Looks through every clip of every animator on the Fader prefab for an event whose object
        /// parameter is a GameObject with the flame's name. When nothing matches, detail reports
        /// what was scanned.
        /// </summary>
        private static GameObject FindFaderFxViaAnimationEvents(out string detail)
        {
            detail = "the Fader prefab is not in ZNetScene";
            try
            {
                GameObject fader = DragonFx.FindPrefab("Fader");
                if (fader == null)
                {
                    return null;
                }
                int controllers = 0;
                int clipCount = 0;
                int eventCount = 0;
                Animator[] animators = fader.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length; i++)
                {
                    RuntimeAnimatorController controller = animators[i] != null ? animators[i].runtimeAnimatorController : null;
                    if (controller == null)
                    {
                        continue;
                    }
                    controllers++;
                    AnimationClip[] clips = controller.animationClips;
                    for (int j = 0; j < clips.Length; j++)
                    {
                        if (clips[j] == null)
                        {
                            continue;
                        }
                        clipCount++;
                        AnimationEvent[] events = clips[j].events;
                        for (int k = 0; k < events.Length; k++)
                        {
                            eventCount++;
                            GameObject referenced = events[k].objectReferenceParameter as GameObject;
                            if (referenced != null && referenced.name == FaderFxName)
                            {
                                return referenced;
                            }
                        }
                    }
                }
                detail = "the Fader prefab was found but no event references it (" + controllers + " animator controller(s), " + clipCount + " clips, " + eventCount + " events scanned)";
            }
            catch (Exception ex)
            {
                detail = "threw " + ex.GetType().Name + ": " + ex.Message;
            }
            return null;
        }

        private static GameObject FindFaderFxViaResources(out string detail)
        {
            detail = "no match";
            try
            {
                GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = 0; i < all.Length; i++)
                {
                    GameObject go = all[i];
                    // Objects that belong to no valid scene are prefabs or assets, not live
                    // copies.
                    if (go != null && go.name == FaderFxName && !go.scene.IsValid())
                    {
                        return go;
                    }
                }
                detail = "scanned " + all.Length + " GameObjects, none is a prefab named '" + FaderFxName + "'";
            }
            catch (Exception ex)
            {
                detail = "threw " + ex.GetType().Name + ": " + ex.Message;
            }
            return null;
        }

        #endregion

        #region Cloning

        // Strips the prefab clone down to its particle systems: no behaviours, colliders, rigidbodies,
        // lights, audio, non-particle renderers or ground splats.
        private static void StripClone(GameObject root, StringBuilder report)
        {
            // Counts of what was removed or switched off, for the report.
            int scripts = 0;
            int colliders = 0;
            int bodies = 0;
            int audio = 0;
            int lights = 0;
            int rends = 0;
            int splats = 0;

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] == null)
                {
                    continue;
                }
                // Behaviours are stopped from invoking and disabled before the deferred Destroy,
                // so none of their code runs in the meantime.
                behaviours[i].CancelInvoke();
                behaviours[i].enabled = false;
                UnityEngine.Object.Destroy(behaviours[i]);
                scripts++;
            }

            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    UnityEngine.Object.Destroy(cols[i]);
                    colliders++;
                }
            }

            Rigidbody[] bodiesArr = root.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodiesArr.Length; i++)
            {
                if (bodiesArr[i] != null)
                {
                    UnityEngine.Object.Destroy(bodiesArr[i]);
                    bodies++;
                }
            }

            // Audio sources and lights are silenced and disabled rather than destroyed; the breath
            // plays its own sounds and light.
            AudioSource[] audios = root.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audios.Length; i++)
            {
                if (audios[i] != null)
                {
                    audios[i].Stop();
                    audios[i].mute = true;
                    audios[i].enabled = false;
                    audio++;
                }
            }

            Light[] lightsArr = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lightsArr.Length; i++)
            {
                if (lightsArr[i] != null)
                {
                    lightsArr[i].enabled = false;
                    lights++;
                }
            }

            // Every non-particle renderer; the recolorable ParticleSystemRenderers stay.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Only the particle renderers stay enabled.
                if (renderers[i] != null && !(renderers[i] is ParticleSystemRenderer))
                {
                    renderers[i].enabled = false;
                    rends++;
                }
            }

            ParticleSystem[] psArr = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < psArr.Length; i++)
            {
                if (psArr[i] == null)
                {
                    continue;
                }
                // Systems whose object name contains "splat", in any letter case, are removed
                // along with their object.
                if (psArr[i].gameObject.name.IndexOf("splat", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    UnityEngine.Object.Destroy(psArr[i].gameObject);
                    splats++;
                }
            }

            if (report != null)
            {
                report.Append("\n  stripped: ").Append(scripts).Append(" scripts, ").Append(colliders).Append(" colliders, ").Append(bodies)
                    .Append(" rigidbodies, ").Append(audio).Append(" audio sources, ").Append(lights).Append(" lights, ")
                    .Append(rends).Append(" non-particle renderers, ").Append(splats).Append(" splat systems");
            }
        }

        // Records each particle system's vanilla values (every tuning scales from them), adds the pressure
        // core for the Fader flames, and detects which local axis of the effect the stream runs along.
        private void CollectSystems(GameObject root, int source, StringBuilder report)
        {
            // Each system is cleared and recorded. Splat systems, still waiting for their deferred
            // destruction, are skipped.
            ParticleSystem[] all = root.GetComponentsInChildren<ParticleSystem>(true);
            List<PsInfo> list = new List<PsInfo>(all.Length);

            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystem ps = all[i];
                if (ps == null || ps.gameObject.name.IndexOf("splat", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                // Cleared before recording, so nothing the clone emitted on spawn stays visible.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

                PsInfo info = new PsInfo();
                info.ps = ps;
                ParticleSystem.MainModule main = ps.main;
                // Anything other than local simulation counts as world space, custom simulation
                // space included.
                info.worldSpace = main.simulationSpace != ParticleSystemSimulationSpace.Local;
                info.size = main.startSize;
                info.speed = main.startSpeed;
                info.life = main.startLifetime;
                info.size3D = main.startSize3D;
                if (info.size3D)
                {
                    info.sizeX = main.startSizeX;
                    info.sizeY = main.startSizeY;
                    info.sizeZ = main.startSizeZ;
                }
                info.rate = ps.emission.rateOverTime;
                info.emissionEnabled = ps.emission.enabled;
                info.startColor = main.startColor;
                // Only a two-color start color supplies its own alphas.
                if (info.startColor.mode == ParticleSystemGradientMode.TwoColors)
                {
                    info.alphaA = info.startColor.colorMin.a;
                    info.alphaB = info.startColor.colorMax.a;
                }

                ParticleSystem.ShapeModule shape = ps.shape;
                info.hasShape = shape.enabled;
                info.shapeType = shape.shapeType;
                info.shapeRadius = shape.radius;
                info.shapeAngle = shape.angle;
                info.dragEnabled = ps.limitVelocityOverLifetime.enabled;
                info.drag = ps.limitVelocityOverLifetime.drag;
                info.velocityEnabled = ps.velocityOverLifetime.enabled;
                info.velocityX = ps.velocityOverLifetime.x;
                info.velocityY = ps.velocityOverLifetime.y;
                info.velocityZ = ps.velocityOverLifetime.z;
                info.speedModifier = ps.velocityOverLifetime.speedModifier;

                ParticleSystem.CustomDataModule customData = ps.customData;
                info.customColored = customData.enabled && customData.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color;

                // Each system's life is at least 0.1 s.
                info.maxLife = Mathf.Max(0.1f, MaxOf(info.life));
                info.maxSpeed = MaxOf(info.speed);
                info.simulationSpeed = main.simulationSpeed;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                // Growth is recorded only for a single curve, without separate axes, with at least
                // two keys; other size modes are not reshaped as jets.
                if (sol.enabled && !sol.separateAxes && sol.size.mode == ParticleSystemCurveMode.Curve && sol.size.curve != null && sol.size.curve.length >= 2)
                {
                    info.grows = true;
                    info.growCurve = sol.size;
                    info.growStart = sol.size.curve.Evaluate(0f);
                    info.growEnd = sol.size.curve.Evaluate(1f);
                }

                info.avgSize = Mathf.Max(0.001f, AvgOf(info.size));
                info.avgSpeed = Mathf.Max(0f, AvgOf(info.speed));
                info.avgLife = Mathf.Max(0.05f, AvgOf(info.life));

                info.renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (info.renderer != null)
                {
                    info.stretched = info.renderer.renderMode == ParticleSystemRenderMode.Stretch;
                    info.lengthScale = info.renderer.lengthScale;
                    info.velocityScale = info.renderer.velocityScale;
                }

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                info.fades = col.enabled;
                info.fadeVanilla = col.color;

                // The clone plays on request, loops while playing, and has room for the longer flame.
                if (main.maxParticles < 4000)
                {
                    // At least 4000 particles, so the vanilla limit does not cut off longer and
                    // denser flames.
                    main.maxParticles = 4000;
                }
                main.playOnAwake = false;
                main.loop = true;
                main.startDelay = 0f;
                main.prewarm = false;
                main.stopAction = ParticleSystemStopAction.None;
                list.Add(info);
            }

            // Only the Fader flames get a pressure core, copied from their first jet system;
            // without a jet there is none.
            if (source == SourceFader)
            {
                PsInfo core = MakeCore(list);
                if (core != null)
                {
                    list.Add(core);
                }
                if (report != null)
                {
                    report.Append("\n  pressure core: ").Append(core != null
                        ? "a copy of '" + core.ps.transform.parent.name + "/WorldFlames' as '" + core.ps.gameObject.name + "'"
                        : "none (no jet to copy)");
                }
            }
            // The core, when there is one, is the last entry.
            systems = list.ToArray();
            maxLifetimeVanilla = 1f;
            for (int i = 0; i < systems.Length; i++)
            {
                maxLifetimeVanilla = Mathf.Max(maxLifetimeVanilla, systems[i].maxLife);
            }

            // Stream axis: the cone-shaped system that reaches farthest, else any shaped system that
            // reaches farthest, else the effect's +Z.
            PsInfo chosen = null;
            float best = -1f;
            // Two passes: the first considers only cone-shaped systems, the second any system with
            // a shape. The system with the largest max speed times max life wins.
            for (int pass = 0; pass < 2 && chosen == null; pass++)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    PsInfo p = systems[i];
                    if (!p.hasShape || pass == 0 && !IsConeShape(p.shapeType))
                    {
                        continue;
                    }
                    float reach = p.maxSpeed * p.maxLife;
                    if (reach > best)
                    {
                        best = reach;
                        chosen = p;
                    }
                }
            }
            if (chosen != null)
            {
                // The shape's forward axis after the shape's own rotation and the system's
                // transform, expressed in the clone's local space.
                Vector3 worldDirection = chosen.ps.transform.rotation * (Quaternion.Euler(chosen.ps.shape.rotation) * Vector3.forward);
                detectedAxis = root.transform.InverseTransformDirection(worldDirection).normalized;
            }
            else
            {
                // No shaped system: the clone's +Z counts as the stream axis.
                detectedAxis = Vector3.forward;
            }

            if (report != null)
            {
                report.Append("\n  detected stream axis (effect-local): ").Append(FormatVector(detectedAxis))
                    .Append(" from system '").Append(chosen != null ? chosen.ps.gameObject.name : "none (default +Z)")
                    .Append("'; longest vanilla particle life ").Append(maxLifetimeVanilla.ToString("F1")).Append(" s");
            }
        }

        private static bool IsConeShape(ParticleSystemShapeType type)
        {
            return type == ParticleSystemShapeType.Cone || type == ParticleSystemShapeType.ConeShell
                || type == ParticleSystemShapeType.ConeVolume || type == ParticleSystemShapeType.ConeVolumeShell;
        }
        #endregion

        // --------------------------------------------------------------------------------------
        // Tuning the clone
        // --------------------------------------------------------------------------------------
        #region Detection and tuning

        // Everything the tuning sliders drive, applied at once: the axis mapping, the per-system size,
        // rate and speed, and the recolor.
        private void ApplyAllTuning()
        {
            // Nothing to tune until a clone has been built successfully.
            if (!visualOk || systems == null)
            {
                return;
            }
            // Applies the axis mapping, then sizes and rates (which end by applying the speeds),
            // then colors; the inherited speed is marked for a fresh apply.
            ApplyAxisMode();
            inheritDirty = true;
            ApplySizesAndRates();
            ApplyColors();
        }

        // axisMode picks which local axis of the clone is the stream direction; the clone is turned so
        // that axis points along +Z.
        private void ApplyAxisMode()
        {
            // axisMode 0 keeps the detected axis and 1..6 force one of the six local axes; any
            // other value also keeps the detected axis.
            Vector3 axis = detectedAxis;
            switch (axisMode)
            {
                case 1: axis = Vector3.right; break;
                case 2: axis = -Vector3.right; break;
                case 3: axis = Vector3.up; break;
                case 4: axis = -Vector3.up; break;
                case 5: axis = Vector3.forward; break;
                case 6: axis = -Vector3.forward; break;
            }
            // The rotation that carries the chosen axis onto +Z; PlaceVisual applies it last.
            axisAlign = Quaternion.FromToRotation(axis, Vector3.forward);
        }

        // Size/rate changes only touch the particle modules; applying them again is safe at any time.
        private void ApplySizesAndRates()
        {
            // The dragon scale enters the flame size, the mouth width and the speeds, so a bigger
            // dragon breathes a bigger flame.
            float dragonScale = DragonScale();
            float size = Mathf.Max(0.01f, flameSize * dragonScale);
            float life = Mathf.Max(0.05f, flameLifetime);
            float density = Mathf.Max(0.01f, flameDensity);
            // The mouth width is clamped to 0.2..8 m before scaling.
            float mouth = Mathf.Clamp(mouthWidth, 0.2f, 8f) * dragonScale;
            float glow = Mathf.Clamp(mouthGlow, 0f, 4f);
            float heat = Mathf.Clamp(mouthHeat, 0f, 3f);
            for (int i = 0; i < systems.Length; i++)
            {
                PsInfo p = systems[i];
                ParticleSystem.MainModule main = p.ps.main;
                ParticleSystem.EmissionModule em = p.ps.emission;

                // The mouth ball takes a path of its own: its size and shape radius follow the
                // mouth width and the glow, not the flame size.
                if (p.IsMouthBall)
                {
                    // The glow ball: sized from the mouth width, whitened by the mouth heat.
                    main.startColor = LiftStart(p, Mathf.Clamp01(heat));
                    // Scale factor that makes the ball's largest vanilla particle 0.75 times the
                    // mouth width times the glow. Example: a 0.9 m mouth, glow 1 and a largest
                    // vanilla size of 3 give a factor of 0.225, a 0.675 m ball.
                    float follow = mouth * 0.75f * Mathf.Max(glow, 0.001f) / Mathf.Max(MaxOf(p.size), 0.01f);
                    main.startSize = ScaleAdd(p.size, follow, 0f);
                    // The ball's lifetime multiplier stays within 0.3..1, whatever flameLifetime
                    // is.
                    main.startLifetime = ScaleAdd(p.life, Mathf.Clamp(life, 0.3f, 1f), 0f);
                    if (p.hasShape)
                    {
                        ParticleSystem.ShapeModule shape = p.ps.shape;
                        shape.radius = mouth * 0.22f * Mathf.Max(glow, 0.001f);
                    }
                    // A glow of 0.01 or less stops the ball's emission; otherwise its rate follows
                    // the density clamped to 0.5..1.5.
                    em.rateOverTime = ScaleAdd(p.rate, glow > 0.01f ? Mathf.Clamp(density, 0.5f, 1.5f) : 0f, 0f);
                    continue;
                }

                if (p.size3D)
                {
                    main.startSizeX = ScaleAdd(p.sizeX, size, 0f);
                    main.startSizeY = ScaleAdd(p.sizeY, size, 0f);
                    main.startSizeZ = ScaleAdd(p.sizeZ, size, 0f);
                }
                else
                {
                    main.startSize = ScaleAdd(p.size, size, 0f);
                }
                main.startLifetime = ScaleAdd(p.life, life, 0f);

                if (p.hasShape)
                {
                    ParticleSystem.ShapeModule shape = p.ps.shape;
                    // A Fader world-space system leaves from inside the mouth: its emitter radius
                    // is capped at 30% of the mouth width. Example: a 0.9 m mouth caps it at 0.27
                    // m.
                    shape.radius = p.worldSpace && builtSource == SourceFader
                        ? Mathf.Min(p.shapeRadius * size, mouth * 0.3f)
                        : p.shapeRadius * size;
                }

                // The rate scales with the density; the jet and core shaping below may overwrite
                // it.
                em.rateOverTime = ScaleAdd(p.rate, density, 0f);

                if (p.isCore)
                {
                    ShapeCore(p, mouth, dragonScale, heat);
                }
                else if (p.IsJet)
                {
                    // Each jet is either focused or the plume. UnfocusJet restores the vanilla
                    // modules before the plume is shaped, so switching works in both directions.
                    if (jetFocus)
                    {
                        main.startColor = p.startColor;
                        // The focused jet keeps the vanilla start color and emits 1.5 times as
                        // many particles.
                        em.rateOverTime = ScaleAdd(p.rate, density * FocusRate, 0f);
                        ShapeFocusedJet(p, mouth, dragonScale);
                    }
                    else
                    {
                        float thickness = Mathf.Clamp(flameThickness, 0.3f, 4f);
                        UnfocusJet(p);
                        main.startSize = ScaleAdd(p.size, size * thickness, 0f);
                        ParticleSystem.LimitVelocityOverLifetimeModule limit = p.ps.limitVelocityOverLifetime;
                        // A thicker plume gets less drag, by the square of its thickness, so its
                        // flames reach the same length. Example: thickness 2 cuts the vanilla drag
                        // to a quarter.
                        limit.drag = ScaleAdd(p.drag, 1f / (thickness * thickness), 0f);
                        // With mouth heat, the start color is lifted to full level; the hot fade
                        // keys in ShapeJet then bring it back to the vanilla level along the
                        // flame.
                        main.startColor = heat > 0.001f ? LiftStart(p, 1f) : p.startColor;
                        ShapeJet(p, mouth, size * thickness, life, dragonScale, thickness, heat);
                    }
                }
            }
            // Speeds are set after the shapes, since the focused jet and the core take a different
            // speed form.
            ApplySpeeds(appliedInheritedSpeed);
        }

        // Average speed over a focused particle's life, as a part of its start speed.
        private static float FocusMeanSpeed
        {
            // With the speed falling linearly from 1 to FocusEndSpeed, the mean is 0.7 of the
            // start speed.
            get { return (1f + FocusEndSpeed) * 0.5f; }
        }

        // The part of its life a focused particle needs to cover the given part of the jet's length.
        private static float FocusLifeAt(float distancePart)
        {
            // Inverts the distance covered under a linearly falling speed. At life part t, a
            // particle has covered t - 0.3t² of its start speed times its life, so the life part
            // for distance part d solves that equation for t. Example: half the length is reached
            // at about 40% of the life, the whole length at 100%.
            float slowdown = 1f - FocusEndSpeed;
            float covered = Mathf.Clamp01(distancePart) * FocusMeanSpeed;
            if (slowdown < 0.0001f)
            {
                // Without a slowdown, distance is covered linearly.
                return Mathf.Clamp01(covered);
            }
            return Mathf.Clamp01((1f - Mathf.Sqrt(Mathf.Max(0f, 1f - 2f * slowdown * covered))) / slowdown);
        }

        private float FocusWidth(float distance, float length)
        {
            return TaperWidth(distance, length, focusMouth, focusSwell, focusBody, jetTip);
        }

        // Width of a tapered jet at a distance from the mouth: it opens from the mouth width, holds the
        // body width, and narrows toward the tip over the last part of its length.
        private static float TaperWidth(float distance, float length, float mouthWidth, float swellWidth, float bodyWidth, float tipPart)
        {
            // swellEnd is where the linear opening from the mouth width (reaching swellWidth at 5
            // m) meets the body width. Example: mouth 0.9, swell 3 and body 4.5 give 5 × 3.6 /
            // 2.1, about 8.6 m.
            float swellEnd = JetSwellDistance * (bodyWidth - mouthWidth) / Mathf.Max(0.05f, swellWidth - mouthWidth);
            float width = distance <= swellEnd
                ? Mathf.Min(bodyWidth, mouthWidth + (swellWidth - mouthWidth) * distance / JetSwellDistance)
                : bodyWidth;
            // The body width holds until the later of swellEnd and 45% of the length, then narrows
            // along a smooth step to tipPart times the body width at the end. Example: a 60 m jet
            // holds to 27 m and ends 1.8 m wide with tip 0.4.
            float holdEnd = Mathf.Max(swellEnd, FocusHold * length);
            if (distance > holdEnd)
            {
                float tip = Mathf.Clamp(tipPart, 0.1f, 1f);
                float narrowed = bodyWidth * Mathf.Lerp(1f, tip, Mathf.SmoothStep(0f, 1f, (distance - holdEnd) / Mathf.Max(0.01f, length - holdEnd)));
                width = Mathf.Min(width, narrowed);
            }
            return width;
        }

        // The focused jet: slows down over its life, tapers, fades near its end and ends where it is aimed.
        private void ShapeFocusedJet(PsInfo p, float mouth, float dragonScale)
        {
            // flameSize 2 is the neutral value for the focused width: it gives a factor of 1,
            // clamped to 0.1..4.
            float sizePart = Mathf.Clamp(flameSize / 2f, 0.1f, 4f);
            focusMouth = mouth;
            // The width 5 m out is at least 1.25 times the mouth width, so the jet always opens.
            // Example: jetSwell 3 with the defaults gives 3 m and a 4.5 m body.
            focusSwell = Mathf.Max(mouth * 1.25f, Mathf.Clamp(jetSwell, 0f, 12f) * sizePart * dragonScale);
            focusBody = focusSwell * JetSwellCap;
            ParticleSystem.MainModule main = p.ps.main;
            // The start size is set so the average vanilla particle is the body width; the size
            // curve below then narrows it at the mouth and at the tip.
            main.startSize = ScaleAdd(p.size, focusBody / Mathf.Max(0.01f, p.avgSize), 0f);
            if (p.hasShape)
            {
                ParticleSystem.ShapeModule shape = p.ps.shape;
                shape.angle = p.shapeAngle * FocusCone;
            }
            ParticleSystem.LimitVelocityOverLifetimeModule limit = p.ps.limitVelocityOverLifetime;
            limit.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = p.ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
            // Speed multiplier falling linearly to FocusEndSpeed over the life, which FocusLifeAt
            // assumes.
            velocity.speedModifier = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, FocusEndSpeed));
            if (p.renderer != null && p.stretched)
            {
                // The stretch stops following speed, so slowing particles keep their look.
                p.renderer.velocityScale = 0f;
                p.renderer.lengthScale = JetLengthScale;
            }
            if (p.fades)
            {
                float speed = Mathf.Max(1f, p.avgSpeed * Mathf.Max(0.01f, flameSpeed * dragonScale));
                // Alpha rises over the first part of the life, stays full until 80% and fades to 0
                // at the end. The rise point is 0.8 mouth widths divided by the speed, clamped to
                // 0.002..0.06. Example: a 0.9 m mouth at 30 m/s gives 0.024.
                float fadeIn = Mathf.Clamp(0.8f * mouth / speed, 0.002f, 0.06f);
                Gradient fade = new Gradient();
                fade.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(1f, FocusFadeFrom), new GradientAlphaKey(0f, 1f) });
                ParticleSystem.ColorOverLifetimeModule col = p.ps.colorOverLifetime;
                col.color = new ParticleSystem.MinMaxGradient(fade);
            }
            // Before UpdateFocusedJet has measured a length, the full range is used.
            float length = focusLength > 0f ? focusLength : Range;
            BuildFocusCurve(p, length);
            ApplyFocusLife(p, length, true);
        }

        // Puts back what ShapeFocusedJet changed.
        private static void UnfocusJet(PsInfo p)
        {
            // Restores the shape angle, drag and velocity modules from the recorded vanilla values
            // and forgets the focus state, so the next focused shaping starts afresh.
            if (p.hasShape)
            {
                ParticleSystem.ShapeModule shape = p.ps.shape;
                shape.angle = p.shapeAngle;
            }
            ParticleSystem.LimitVelocityOverLifetimeModule limit = p.ps.limitVelocityOverLifetime;
            limit.enabled = p.dragEnabled;
            ParticleSystem.VelocityOverLifetimeModule velocity = p.ps.velocityOverLifetime;
            // The vanilla velocity curves and speed modifier come back. ShapeJet writes the size
            // curve and the renderer's length scale afresh.
            velocity.x = p.velocityX;
            velocity.y = p.velocityY;
            velocity.z = p.velocityZ;
            velocity.speedModifier = p.speedModifier;
            velocity.enabled = p.velocityEnabled;
            p.focusLife = -1f;
            p.focusCurveLength = -1f;
        }

        private void BuildFocusCurve(PsInfo p, float length)
        {
            // The curve is built for at least 5 m.
            BuildTaperCurve(p, Mathf.Max(5f, length), focusMouth, focusSwell, focusBody, jetTip);
        }

        // Size over lifetime that follows TaperWidth along a jet of the given length.
        private static void BuildTaperCurve(PsInfo p, float length, float mouthWidth, float swellWidth, float bodyWidth, float tipPart)
        {
            length = Mathf.Max(1f, length);
            // The same swell and hold points as in TaperWidth, used to place keys where the width
            // changes.
            float swellEnd = JetSwellDistance * (bodyWidth - mouthWidth) / Mathf.Max(0.05f, swellWidth - mouthWidth);
            float holdEnd = Mathf.Max(swellEnd, FocusHold * length);
            // Sample distances: the mouth, 2.5 m, the swell distance, the end of the swell, the
            // end of the hold, three points along the narrowing, and the end.
            float[] distances = new float[]
            {
                0f, 2.5f, JetSwellDistance, swellEnd, holdEnd,
                Mathf.Lerp(holdEnd, length, 0.25f), Mathf.Lerp(holdEnd, length, 0.5f), Mathf.Lerp(holdEnd, length, 0.75f), length
            };
            List<Keyframe> keys = focusKeys;
            keys.Clear();
            float lastTime = -1f;
            for (int i = 0; i < distances.Length; i++)
            {
                float distance = Mathf.Clamp(distances[i], 0f, length);
                // Distances become life parts through the slowing speed; the last key is forced to
                // 1.
                float time = i == distances.Length - 1 ? 1f : FocusLifeAt(distance / length);
                // A key closer than 0.004 in time to the previous one is dropped, which also drops
                // keys that would fall out of order.
                if (time - lastTime < 0.004f)
                {
                    continue;
                }
                lastTime = time;
                // Width as a part of the body width, clamped to 0..1, since the start size already
                // equals the body width.
                keys.Add(new Keyframe(time, Mathf.Clamp01(TaperWidth(distance, length, mouthWidth, swellWidth, bodyWidth, tipPart) / Mathf.Max(0.01f, bodyWidth))));
            }
            // With fewer than two keys left, a straight line from the mouth part to the tip part
            // is used instead.
            if (keys.Count < 2)
            {
                keys.Clear();
                keys.Add(new Keyframe(0f, Mathf.Clamp01(mouthWidth / Mathf.Max(0.01f, bodyWidth))));
                keys.Add(new Keyframe(1f, Mathf.Clamp(tipPart, 0.1f, 1f)));
            }
            for (int i = 0; i < keys.Count; i++)
            {
                Keyframe key = keys[i];
                // Each tangent is the slope to the neighbouring key, so the curve runs linearly
                // between keys without overshoot; the end tangents are 0.
                key.inTangent = i > 0 ? (key.value - keys[i - 1].value) / Mathf.Max(0.0001f, key.time - keys[i - 1].time) : 0f;
                key.outTangent = i < keys.Count - 1 ? (keys[i + 1].value - key.value) / Mathf.Max(0.0001f, keys[i + 1].time - key.time) : 0f;
                keys[i] = key;
            }
            ParticleSystem.SizeOverLifetimeModule sol = p.ps.sizeOverLifetime;
            // Multiplier 1: the curve's values are the width fractions themselves.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(keys.ToArray()));
            p.focusCurveLength = length;
        }

        // The particle life that carries a focused particle the given length.
        private void ApplyFocusLife(PsInfo p, float length, bool force)
        {
            // The speed includes the inherited flight speed and is at least 1 m/s.
            float speed = Mathf.Max(1f, p.avgSpeed * Mathf.Max(0.01f, flameSpeed * DragonScale()) + appliedInheritedSpeed);
            // Life that carries a particle the given length at the mean speed, clamped to 0.08..6
            // s. Example: 60 m at 30 m/s gives 60 / 21, about 2.9 s.
            float life = Mathf.Clamp(length / (speed * FocusMeanSpeed), 0.08f, 6f);
            // Unless forced, a change under 3% is skipped, so the module is not rewritten every
            // frame.
            if (!force && p.focusLife > 0f && Mathf.Abs(life - p.focusLife) < 0.03f * p.focusLife)
            {
                return;
            }
            p.focusLife = life;
            ParticleSystem.MainModule main = p.ps.main;
            // The start lifetime spreads 5% to either side, so the particles do not all die at the
            // same moment.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.95f, life * 1.05f);
        }

        // Keeps the focused jet's length in step with the distance to what the stream hits.
        private void UpdateFocusedJet()
        {
            if (!jetFocus || systems == null)
            {
                return;
            }
            // The jet reaches 3 m past whatever the stream hits, kept between 10 m and the range
            // (or exactly 10 m when the range is shorter).
            float limit = Mathf.Max(FocusMinLength, Range);
            float aim = Mathf.Clamp(StreamReach(limit) + FocusPastHit, FocusMinLength, limit);
            // The first update of a stream jumps to the target; later ones move toward it at 110
            // m/s of game time. Example: at 60 fps the length changes by at most about 1.8 m per
            // frame.
            focusLength = focusLength < 0f ? aim : Mathf.MoveTowards(focusLength, aim, FocusLengthRate * Time.deltaTime);
            float length = focusLength;
            for (int i = 0; i < systems.Length; i++)
            {
                PsInfo p = systems[i];
                if (p.ps == null || !p.IsJet)
                {
                    continue;
                }
                ApplyFocusLife(p, length, false);
                // The size curve is rebuilt only when the length drifts more than 12.5% from the
                // length it was built for.
                if (p.focusCurveLength <= 0f || Mathf.Abs(length - p.focusCurveLength) > 0.125f * p.focusCurveLength)
                {
                    BuildFocusCurve(p, length);
                }
            }
        }

        private static float ColorLevel(Color c)
        {
            // The brightest channel, clamped to 0..1.
            return Mathf.Clamp01(Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
        }

        private static float StartLevel(PsInfo p)
        {
            // The level of the vanilla start color; gradient modes count as full level, so they
            // are not lifted.
            switch (p.startColor.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return ColorLevel(p.startColor.color);
                case ParticleSystemGradientMode.TwoColors:
                    return (ColorLevel(p.startColor.colorMin) + ColorLevel(p.startColor.colorMax)) * 0.5f;
            }
            return 1f;
        }

        /// <summary>
        /// Scales a color so its brightest channel moves toward 1, by the amount toWhite. Example:
        /// a color at level 0.5 is doubled with toWhite 1 and multiplied by 1.5 with toWhite 0.5.
        /// </summary>
        private static Color LiftColor(Color c, float toWhite)
        {
            float level = ColorLevel(c);
            if (level < 0.001f)
            {
                return c;
            }
            float factor = Mathf.Lerp(1f, 1f / level, toWhite);
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        // Brightens the vanilla start color toward full level.
        private static ParticleSystem.MinMaxGradient LiftStart(PsInfo p, float toWhite)
        {
            // Only constant and two-color start colors are lifted; other modes come back
            // unchanged.
            if (toWhite <= 0.001f)
            {
                return p.startColor;
            }
            switch (p.startColor.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(LiftColor(p.startColor.color, toWhite));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(LiftColor(p.startColor.colorMin, toWhite), LiftColor(p.startColor.colorMax, toWhite));
            }
            return p.startColor;
        }

        // Color over lifetime keys for the white-hot stretch at the mouth; null when there is none.
        private static GradientColorKey[] HotFadeKeys(PsInfo p, float heat, float metersPerLife, float dragonScale)
        {
            // Grey multipliers for color over lifetime: white-hot at birth, back to the vanilla
            // level from the "gone" key on. Combined with a start color lifted to full level, the
            // particle ends at its vanilla brightness. Returns null when there is no heat, or when
            // the color is already close to full level.
            float level = StartLevel(p);
            if (heat <= 0.001f || level >= 0.98f)
            {
                return null;
            }
            // Rough vanilla reach of the system in meters; used to map the hot stretch's distance
            // onto this flame's life.
            float vanillaReach = Mathf.Max(1f, p.avgSpeed * 1.5f * p.avgLife * 1.5f);
            // stretch spreads the key times for more heat, a bigger dragon, or a flame that
            // travels fewer meters per life. Example: heat 1, scale 1, a 20 m vanilla reach and 40
            // m per life give 0.5, so full white lasts until 0.6% of the life.
            float stretch = Mathf.Max(1f, heat) * Mathf.Max(0.1f, dragonScale) * vanillaReach / Mathf.Max(1f, metersPerLife);
            float full = Mathf.Clamp(HotFullUntil * stretch, 0.001f, 0.3f);
            float mid = Mathf.Clamp(HotMidAt * stretch, full + 0.001f, 0.5f);
            float gone = Mathf.Clamp(HotGoneAt * stretch, mid + 0.001f, 0.8f);
            float amount = Mathf.Clamp01(heat);
            // hot and warm blend from the vanilla level toward white by the heat, clamped to 0..1.
            // Example: level 0.5 and heat 1 give 1 at birth and 0.7 at the mid key.
            float hot = Mathf.Lerp(level, 1f, amount);
            float warm = Mathf.Lerp(level, Mathf.Lerp(level, 1f, HotMidLevel), amount);
            return new GradientColorKey[]
            {
                new GradientColorKey(new Color(hot, hot, hot, 1f), 0f),
                new GradientColorKey(new Color(hot, hot, hot, 1f), full),
                new GradientColorKey(new Color(warm, warm, warm, 1f), mid),
                new GradientColorKey(new Color(level, level, level, 1f), gone),
                new GradientColorKey(new Color(level, level, level, 1f), 1f)
            };
        }

        // --------------------------------------------------------------------------------------
        // Pressure core: a copy of the jet system, shaped as a thick tongue of fire out of the mouth.
        // --------------------------------------------------------------------------------------
        #region Pressure core

        private static PsInfo MakeCore(List<PsInfo> list)
        {
            // Copies the first jet system under the same parent. The copy's children are removed,
            // and the copy is stopped and cleared before it is recorded.
            PsInfo jet = null;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsJet)
                {
                    jet = list[i];
                    break;
                }
            }
            if (jet == null || jet.ps == null)
            {
                return null;
            }
            GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(jet.ps.gameObject, jet.ps.transform.parent);
                copy.name = "DragonLordBreathCore";
                // The children go, so sub-systems of the jet are not doubled; since Destroy is
                // deferred, they vanish at the end of the frame.
                for (int i = copy.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(copy.transform.GetChild(i).gameObject);
                }
                ParticleSystem ps = copy.GetComponent<ParticleSystem>();
                if (ps == null)
                {
                    UnityEngine.Object.Destroy(copy);
                    return null;
                }
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                PsInfo core = jet.Copy();
                core.ps = ps;
                core.renderer = ps.GetComponent<ParticleSystemRenderer>();
                core.isCore = true;
                core.focusLife = -1f;
                core.focusCurveLength = -1f;
                return core;
            }
            catch (Exception ex)
            {
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
                // A failure costs only the core; the plume is built without it.
                Debug.LogWarning(LogTag + "the pressure core could not be made (the flame is the plume alone): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shapes the core like a short focused jet: a narrow cone, no drag, speed falling to
        /// FocusEndSpeed, a taper curve, and a life that carries it coreLength meters.
        /// </summary>
        private void ShapeCore(PsInfo p, float mouth, float dragonScale, float heat)
        {
            ParticleSystem.MainModule main = p.ps.main;
            ParticleSystem.EmissionModule em = p.ps.emission;
            // The focused jet replaces the core, so the strength is 0 while jetFocus is on.
            float strength = jetFocus ? 0f : Mathf.Clamp(coreStrength, 0f, 3f);
            bool on = strength > 0.01f;
            p.emissionEnabled = on;
            // Emission is switched on here only while a stream plays; when idle, StartStream
            // enables it later from emissionEnabled.
            if (!on || streamState == StreamState.Playing)
            {
                em.enabled = on;
            }
            // The core's rate is set outright, not scaled from the vanilla rate. Example: strength
            // 1 gives 220 particles per second.
            em.rateOverTime = CoreRate * strength;
            // The length is clamped to 3..40 m before scaling, and the swell is at least 1.25
            // mouth widths. Example: at scale 1 the body is 2.4 × 1.5 = 3.6 m wide.
            float length = Mathf.Clamp(coreLength, 3f, 40f) * dragonScale;
            float swell = Mathf.Max(mouth * 1.25f, CoreSwell * dragonScale);
            float body = swell * JetSwellCap;
            coreLengthNow = length;
            main.startSize = ScaleAdd(p.size, body / Mathf.Max(0.01f, p.avgSize), 0f);
            main.startColor = LiftStart(p, Mathf.Clamp01(heat));
            if (p.hasShape)
            {
                ParticleSystem.ShapeModule shape = p.ps.shape;
                shape.angle = p.shapeAngle * FocusCone;
            }
            ParticleSystem.LimitVelocityOverLifetimeModule limit = p.ps.limitVelocityOverLifetime;
            limit.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = p.ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
            velocity.speedModifier = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, FocusEndSpeed));
            if (p.renderer != null && p.stretched)
            {
                p.renderer.velocityScale = 0f;
                p.renderer.lengthScale = CoreStretch;
            }
            if (p.fades)
            {
                float speed = Mathf.Max(1f, p.avgSpeed * Mathf.Max(0.01f, flameSpeed * dragonScale));
                float fadeIn = Mathf.Clamp(0.8f * mouth / speed, 0.002f, 0.06f);
                Gradient fade = new Gradient();
                fade.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(1f, FocusFadeFrom), new GradientAlphaKey(0f, 1f) });
                ParticleSystem.ColorOverLifetimeModule col = p.ps.colorOverLifetime;
                col.color = new ParticleSystem.MinMaxGradient(fade);
            }
            BuildTaperCurve(p, length, mouth, swell, body, CoreTip);
            p.focusCurveLength = length;
            // Forced, so the core's life matches its new length at once.
            ApplyFocusLife(p, length, true);
        }

        /// <summary>
        /// Keeps the core's life in step with the inherited speed while playing, so the core stays
        /// coreLength meters long.
        /// </summary>
        private void UpdateCore()
        {
            if (systems == null || jetFocus)
            {
                return;
            }
            for (int i = 0; i < systems.Length; i++)
            {
                PsInfo p = systems[i];
                if (p.isCore && p.ps != null && p.emissionEnabled)
                {
                    ApplyFocusLife(p, coreLengthNow, false);
                }
            }
        }

        /// <summary>
        /// For the ready log line: the mouth heat, and whether a pressure core exists.
        /// </summary>
        private string DescribeHotCore()
        {
            bool hasCore = false;
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    hasCore |= systems[i].isCore;
                }
            }
            return "mouth heat x" + mouthHeat.ToString("F2") + ", pressure core "
                + (hasCore ? "x" + coreStrength.ToString("F2") + " (" + coreLength.ToString("F0") + " m)" : "not there (no jet to copy)");
        }
        #endregion

        private int CountJetSystems()
        {
            int count = 0;
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    if (systems[i].IsJet)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        // The plume: starts at the mouth width, opens to jetSwell 5 m out, then follows the vanilla growth.
        private static void ShapeJet(PsInfo p, float mouth, float size, float life, float dragonScale, float thickness, float heat)
        {
            // fullWidth is the vanilla width at the end of growth, times the size; mouthPart is
            // the mouth width as a part of it.
            float fullWidth = Mathf.Max(0.05f, p.avgSize * size * Mathf.Max(p.growEnd, 0.01f));
            float mouthPart = Mathf.Clamp(mouth / fullWidth, 0.01f, 1f);
            AnimationCurve grow = p.growCurve.curve;
            float growSpan = Mathf.Max(0.0001f, p.growEnd - p.growStart);
            // Width 5 m out: jetSwell (0..12) times the scale and the thickness; 0 leaves the
            // vanilla growth.
            float swell = Mathf.Clamp(jetSwell, 0f, 12f) * dragonScale * thickness;
            // Meters a particle travels over its life at its start speed, at least 1; life parts
            // convert to distances through it, ignoring drag. Example: 30 m/s over 1.5 s gives 45
            // m, so 5 m out is at life part 0.11.
            float metersPerLife = Mathf.Max(1f, p.avgSpeed * Mathf.Max(0.01f, flameSpeed * dragonScale)) * Mathf.Max(0.1f, p.avgLife * life);
            // The swell applies only when both it and the full width exceed the mouth width by
            // more than 5 cm.
            bool swells = swell > mouth + 0.05f && fullWidth > mouth + 0.05f;
            float swellCap = Mathf.Min(swell * JetSwellCap, fullWidth);
            // Distance at which the linear swell reaches its cap: 1.5 times the swell width, or
            // the full width when that is smaller.
            float swellEnd = swells ? JetSwellDistance * (swellCap - mouth) / (swell - mouth) : 0f;
            float[] times = JetCurveTimes;
            if (swells)
            {
                // Extra keys at 2.5 m, 5 m and the end of the swell, except near the start or end
                // of life or within 0.002 of an existing key.
                float[] extra = new float[] { 2.5f / metersPerLife, JetSwellDistance / metersPerLife, swellEnd / metersPerLife };
                List<float> merged = new List<float>(JetCurveTimes);
                for (int i = 0; i < extra.Length; i++)
                {
                    float t = extra[i];
                    if (t <= 0.002f || t >= 0.98f)
                    {
                        continue;
                    }
                    bool near = false;
                    for (int j = 0; j < merged.Count; j++)
                    {
                        if (Mathf.Abs(merged[j] - t) < 0.002f)
                        {
                            near = true;
                            break;
                        }
                    }
                    if (!near)
                    {
                        merged.Add(t);
                    }
                }
                merged.Sort();
                times = merged.ToArray();
            }
            Keyframe[] keys = new Keyframe[times.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                float t = times[i];
                // The vanilla growth, remapped so it starts at the mouth width instead of the
                // vanilla start.
                float grown = Mathf.Clamp01((grow.Evaluate(t) - p.growStart) / growSpan);
                float width = mouthPart + (1f - mouthPart) * grown;
                if (swells)
                {
                    float swollen = mouth + (swell - mouth) * (t * metersPerLife) / JetSwellDistance;
                    // The swell widens the jet but never narrows it below the remapped growth.
                    width = Mathf.Max(width, Mathf.Clamp01(Mathf.Min(swollen, swellCap) / fullWidth));
                }
                // Values are multiplied back by growEnd, so with the vanilla multiplier the jet
                // ends at its full vanilla width times the size.
                keys[i] = new Keyframe(t, width * p.growEnd);
            }
            AnimationCurve curve = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++)
            {
                // Smooth tangents with no weight bias between the keys.
                curve.SmoothTangents(i, 0f);
            }
            ParticleSystem.SizeOverLifetimeModule sol = p.ps.sizeOverLifetime;
            sol.size = new ParticleSystem.MinMaxCurve(p.growCurve.curveMultiplier, curve);
            if (p.renderer != null && p.stretched)
            {
                p.renderer.velocityScale = 0f;
                p.renderer.lengthScale = JetLengthScale;
            }
            if (p.fades)
            {
                float speed = Mathf.Max(1f, p.avgSpeed * Mathf.Max(0.01f, flameSpeed * dragonScale));
                float lifeSeconds = Mathf.Max(0.1f, p.avgLife * life);
                // Alpha rises over the time it takes to travel 0.8 mouth widths, as a part of the
                // life, clamped to 0.0006..0.044, then falls linearly to 0 at the end. Example:
                // 0.9 m at 30 m/s over a 1.5 s life gives 0.016.
                float fadeIn = Mathf.Clamp(0.8f * mouth / speed / lifeSeconds, 0.0006f, 0.044f);
                // The hot fade keys when there is mouth heat, otherwise plain white.
                GradientColorKey[] colors = HotFadeKeys(p, heat, metersPerLife, dragonScale)
                    ?? new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
                Gradient fade = new Gradient();
                fade.SetKeys(colors, new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(0f, 1f) });
                ParticleSystem.ColorOverLifetimeModule col = p.ps.colorOverLifetime;
                col.color = new ParticleSystem.MinMaxGradient(fade);
            }
        }

        private static float AvgOf(ParticleSystem.MinMaxCurve c)
        {
            // Curve modes have no single average, so the size of their multiplier stands in.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return c.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return (c.constantMin + c.constantMax) * 0.5f;
            }
            return Mathf.Abs(c.curveMultiplier);
        }

        /// <summary>
        /// Focused jets and the core get a plain ±8% range around the scaled vanilla average plus
        /// the inherited speed. The other systems keep their vanilla form, scaled, with the
        /// inherited speed added only to world-space constants.
        /// </summary>
        private void ApplySpeeds(float inherited)
        {
            float speedScale = Mathf.Max(0.01f, flameSpeed * DragonScale());
            for (int i = 0; i < systems.Length; i++)
            {
                PsInfo p = systems[i];
                ParticleSystem.MainModule main = p.ps.main;
                if ((jetFocus && p.IsJet) || p.isCore)
                {
                    float speed = Mathf.Max(1f, p.avgSpeed * speedScale + inherited);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.92f, speed * 1.08f);
                }
                else
                {
                    main.startSpeed = ScaleAdd(p.speed, speedScale, p.worldSpace ? inherited : 0f);
                }
            }
        }

        // Adds the dragon's flight speed along the stream to the flames.
        private void UpdateInheritedSpeed()
        {
            float inherited = 0f;
            if (inheritFlightSpeed > 0.001f && mount != null)
            {
                // Only flight along the stream counts, times 2 and times inheritFlightSpeed;
                // flying away from the stream adds nothing. Example: 10 m/s straight along the
                // stream with the default 1.33 adds 26.6 m/s.
                inherited = Mathf.Max(0f, Vector3.Dot(mount.FlightVelocity * 2f, streamDir)) * inheritFlightSpeed;
            }
            // The speeds are rewritten only when the boost has changed by 0.75 m/s or more, or
            // when a reapply is due.
            if (!inheritDirty && Mathf.Abs(inherited - appliedInheritedSpeed) < 0.75f)
            {
                return;
            }
            inheritDirty = false;
            appliedInheritedSpeed = inherited;
            ApplySpeeds(inherited);
        }

        private static ParticleSystem.MinMaxCurve ScaleAdd(ParticleSystem.MinMaxCurve c, float mul, float add)
        {
            // Constants are multiplied and offset; for curve modes only the multiplier is scaled
            // and the offset is dropped.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(c.constant * mul + add);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(c.constantMin * mul + add, c.constantMax * mul + add);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * mul, c.curve);
                default:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * mul, c.curveMin, c.curveMax);
            }
        }

        private static float MaxOf(ParticleSystem.MinMaxCurve c)
        {
            // Curve modes return the size of their multiplier.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return c.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return Mathf.Max(c.constantMin, c.constantMax);
            }
            return Mathf.Abs(c.curveMultiplier);
        }
        #endregion

        #region Colors

        // Custom Data systems get the flame gradients; the Fader's other systems get the spark color;
        // the cold breath's other systems are recolored toward the spark color by brightness.
        private void ApplyColors()
        {
            // The gradients are built once per call and shared by every system.
            float brightness = Mathf.Max(0f, colorBrightness);
            Gradient gradientA = BuildGradient(flameAStart, flameAEnd, brightness);
            Gradient gradientB = BuildGradient(flameBStart, flameBEnd, brightness);
            float heat = Mathf.Clamp01(mouthHeat);
            // The hot gradient applies when mouthHeat is above 0.001 (clamped to 1 here), to every
            // custom-colored system except focused jets.
            Gradient hotA = heat > 0.001f ? BuildHotGradient(flameAStart, flameAEnd, brightness, heat) : gradientA;
            for (int i = 0; i < systems.Length; i++)
            {
                PsInfo p = systems[i];
                if (p.customColored)
                {
                    ParticleSystem.CustomDataModule customData = p.ps.customData;
                    customData.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(jetFocus && p.IsJet ? gradientA : hotA));
                    if (customData.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                    {
                        customData.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(gradientB));
                    }
                }
                else if (builtSource == SourceFader)
                {
                    // Fader systems without Custom Data become sparks: the spark color at
                    // brightness capped at 1, with a redder first color at the first alpha and the
                    // plain spark color at the second.
                    Color spark = ScaleRgb(sparkColor, Mathf.Min(1f, brightness));
                    ParticleSystem.MainModule main = p.ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(spark.r, spark.g * 0.55f, spark.b * 0.5f, p.alphaA),
                        new Color(spark.r, spark.g, spark.b, p.alphaB));
                }
                else
                {
                    ParticleSystem.MainModule main = p.ps.main;
                    // The cold breath's other systems keep the shape of their gradient, with the
                    // colors moved onto the spark hue by ToFire.
                    main.startColor = RecolorGradient(p.startColor, Mathf.Min(1f, brightness));
                }
            }
        }

        private static Color ScaleRgb(Color c, float f)
        {
            return new Color(c.r * f, c.g * f, c.b * f, c.a);
        }

        private static Gradient BuildGradient(Color start, Color end, float brightness)
        {
            // Two color keys scaled by brightness, fully opaque.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(ScaleRgb(start, brightness), 0f), new GradientColorKey(ScaleRgb(end, brightness), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return gradient;
        }

        // Like BuildGradient, with a whiter start that cools to the start color early in the life.
        private static Gradient BuildHotGradient(Color start, Color end, float brightness, float heat)
        {
            // The whiter start adds 0.735 of the brightest channel to 0.6 of each channel.
            // Example: the default A start (2, 1.22, 0) becomes about (2.67, 2.20, 1.47) at full
            // heat.
            float peak = Mathf.Max(start.r, Mathf.Max(start.g, start.b));
            Color white = new Color(start.r * 0.6f + peak * 0.735f, start.g * 0.6f + peak * 0.735f, start.b * 0.6f + peak * 0.735f, start.a);
            Color hot = Color.LerpUnclamped(start, white, Mathf.Clamp01(heat));
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(ScaleRgb(hot, brightness), 0f),
                    new GradientColorKey(ScaleRgb(start, brightness), HotColorUntil),
                    new GradientColorKey(ScaleRgb(end, brightness), 1f)
                },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return gradient;
        }

        // Maps a color onto the spark color, keeping its luminance.
        private static Color ToFire(Color c, float brightness)
        {
            // Luminance from the usual weights for red, green and blue.
            float luminance = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            Color spark = sparkColor;
            float peak = Mathf.Max(spark.r, Mathf.Max(spark.g, spark.b));
            if (peak < 0.001f)
            {
                peak = 1f;
            }
            // The level is 1.4 times the luminance, kept in 0.2..1, times the brightness; the
            // spark hue is normalised so its brightest channel is 1. Example: a grey of 0.5 gives
            // level 0.7, so the default spark becomes (0.7, 0.385, 0.07).
            float level = Mathf.Clamp(luminance * 1.4f, 0.2f, 1f) * brightness;
            return new Color(Mathf.Clamp01(spark.r / peak * level), Mathf.Clamp01(spark.g / peak * level), Mathf.Clamp01(spark.b / peak * level), c.a);
        }

        private static ParticleSystem.MinMaxGradient RecolorGradient(ParticleSystem.MinMaxGradient g, float brightness)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ToFire(g.color, brightness));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ToFire(g.colorMin, brightness), ToFire(g.colorMax, brightness));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(RecolorGradientKeys(g.gradient, brightness));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(RecolorGradientKeys(g.gradientMin, brightness), RecolorGradientKeys(g.gradientMax, brightness));
                default:
                    // Random color mode keeps its gradient, recolored, with the mode set back
                    // afterwards.
                    return new ParticleSystem.MinMaxGradient(RecolorGradientKeys(g.gradient, brightness)) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }

        private static Gradient RecolorGradientKeys(Gradient source, float brightness)
        {
            // Same times and alpha keys; only the colors move onto the spark hue.
            Gradient gradient = new Gradient();
            GradientColorKey[] keys = source.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = ToFire(keys[i].color, brightness);
            }
            gradient.SetKeys(keys, source.alphaKeys);
            gradient.mode = source.mode;
            return gradient;
        }
        #endregion

        #region Stream playback

        private void UpdateVisual(bool wantFire)
        {
            // Starts the stream on the first tick that wants fire and starts the tail on the first
            // that does not. It ends the tail on time and, while busy, keeps the clone at the
            // mouth; while playing, it also keeps the live tuning in step.
            if (!visualOk || systems == null || vfxRoot == null)
            {
                return;
            }
            if (wantFire)
            {
                if (streamState != StreamState.Playing)
                {
                    StartStream();
                }
            }
            else if (streamState == StreamState.Playing)
            {
                StopStream();
            }
            if (streamState == StreamState.Tail && Time.time >= tailEndTime)
            {
                FinishTail();
            }
            if (streamState != StreamState.Idle)
            {
                PlaceVisual();
                if (streamState == StreamState.Playing)
                {
                    UpdateInheritedSpeed();
                    UpdateFocusedJet();
                    UpdateCore();
                }
            }
        }

        private void StartStream()
        {
            // Placed before playing, so the first particles are born at the mouth and not where
            // the clone was left.
            PlaceVisual();
            inheritDirty = true;
            // A new stream measures its focused length afresh, and restores normal playback speed
            // after a tail that was cut short.
            focusLength = -1f;
            SetPlaybackSpeed(false);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i].ps;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = systems[i].emissionEnabled;
                // A system still playing its tail carries on without being cleared.
                if (!ps.isPlaying)
                {
                    ps.Play(false);
                }
            }
            streamState = StreamState.Playing;
        }

        // Stops emitting; the flames in the air play out faster.
        private void StopStream()
        {
            SetEmission(false);
            SetPlaybackSpeed(true);
            streamState = StreamState.Tail;
            // The tail lasts as long as the longest vanilla life at the flame's lifetime, played
            // faster, plus 0.35 s. Example: 2 s × 1.5 / 2.5 + 0.35 = 1.55 s.
            tailEndTime = Time.time + maxLifetimeVanilla * Mathf.Max(0.05f, flameLifetime) / TailPlaybackSpeed + 0.35f;
        }

        private void SetPlaybackSpeed(bool tail)
        {
            // Tail playback runs at the recorded simulation speed times 2.5; otherwise at the
            // recorded speed.
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i].ps != null)
                {
                    ParticleSystem.MainModule main = systems[i].ps.main;
                    main.simulationSpeed = tail ? systems[i].simulationSpeed * TailPlaybackSpeed : systems[i].simulationSpeed;
                }
            }
        }

        private void FinishTail()
        {
            StopAndClearAll();
            streamState = StreamState.Idle;
        }

        private void StopVisualNow()
        {
            if (visualOk && systems != null)
            {
                StopAndClearAll();
            }
            streamState = StreamState.Idle;
        }

        private void SetEmission(bool on)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i].ps != null)
                {
                    ParticleSystem.EmissionModule em = systems[i].ps.emission;
                    em.enabled = on;
                }
            }
        }

        private void StopAndClearAll()
        {
            // Clears every particle and restores the emission flag and simulation speed, so the
            // next StartStream finds the vanilla state.
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i].ps;
                if (ps != null)
                {
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = systems[i].emissionEnabled;
                    ParticleSystem.MainModule main = ps.main;
                    main.simulationSpeed = systems[i].simulationSpeed;
                }
            }
        }

        private void PlaceVisual()
        {
            // The clone faces along streamDir with the body's up; the extra rotation follows, then
            // axisAlign, so the effect's own stream axis ends up on streamDir.
            Quaternion look = Quaternion.LookRotation(streamDir, transform.up);
            // Pitch is negated because a positive Euler x turns forward downward, while
            // rotationPitch counts up as positive.
            Quaternion extra = Quaternion.Euler(-rotationPitch, rotationYaw, rotationRoll);
            vfxRoot.transform.SetPositionAndRotation(streamOrigin, look * extra * axisAlign);
        }

        private void DestroyVisual()
        {
            // Also resets the state flags, so EnsureVisual sees no clone.
            if (vfxRoot != null)
            {
                UnityEngine.Object.Destroy(vfxRoot);
            }
            vfxRoot = null;
            systems = null;
            visualOk = false;
            visualFailed = false;
            streamState = StreamState.Idle;
        }

        private void WarnNoVisual()
        {
            // Warns once per instance; RebuildVisual allows one more warning.
            if (noVisualWarned)
            {
                return;
            }
            noVisualWarned = true;
            Debug.LogWarning(LogTag + "No flame visual is available (neither '" + FaderFxName + "' nor '" + ColdBreathName + "' could be found, or building it failed). The breath still deals damage and plays its sounds.");
        }
        #endregion

        #region Light

        private void UpdateLight(bool wantFire)
        {
            // lightWeight ramps up to 1 over 0.12 s and back to 0 over 0.35 s. The light sits 3 m
            // out along the stream (scaled), flickers between 0.85 and 1.15 times lightIntensity,
            // and its range scales with the dragon.
            bool want = wantFire && lightEnabled;
            // Idle and faded: the light stays off and no work is done.
            if (!want && lightWeight <= 0.001f)
            {
                if (ownLight != null && ownLight.enabled)
                {
                    ownLight.enabled = false;
                }
                lightWeight = 0f;
                return;
            }
            // The light object is created on first use, not once per stream.
            if (ownLight == null)
            {
                CreateLight();
            }
            lightWeight = Mathf.MoveTowards(lightWeight, want ? 1f : 0f, Time.deltaTime / (want ? 0.12f : 0.35f));
            if (ownLight == null || lightWeight <= 0.001f)
            {
                if (ownLight != null)
                {
                    ownLight.enabled = false;
                }
                return;
            }
            float scale = DragonScale();
            float flicker = 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 14f, 0.37f);
            ownLight.enabled = true;
            ownLight.intensity = lightIntensity * flicker * lightWeight;
            ownLight.range = Mathf.Max(1f, lightRange * scale);
            // Example: at scale 2 the light sits 6 m out along the stream, with twice the light
            // range.
            lightObject.transform.position = streamOrigin + streamDir * (3f * scale);
        }

        private void CreateLight()
        {
            // An orange point light without shadows, off until UpdateLight turns it on; it is not
            // parented to the dragon.
            lightObject = new GameObject("DragonLordBreathLight");
            ownLight = lightObject.AddComponent<Light>();
            ownLight.type = LightType.Point;
            ownLight.color = new Color(1f, 0.5f, 0.15f, 1f);
            ownLight.shadows = LightShadows.None;
            ownLight.enabled = false;
        }

        private void StopLightNow()
        {
            // Cuts the light at once, with no fade.
            lightWeight = 0f;
            if (ownLight != null)
            {
                ownLight.enabled = false;
            }
        }

        private void DestroyLight()
        {
            if (lightObject != null)
            {
                UnityEngine.Object.Destroy(lightObject);
            }
            lightObject = null;
            ownLight = null;
            lightWeight = 0f;
        }
        #endregion
    }
}
