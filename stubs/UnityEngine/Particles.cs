// Stand-in for the Unity engine (UnityEngine): ParticleSystem with its module structs, MinMaxCurve/MinMaxGradient,
// bursts and EmitParams, the particle enums, and ParticleSystemRenderer. Nothing is drawn. The settings are held in
// the system (a module struct reads and writes its owner, so `var m = ps.main; m.loop = false;` changes the system).
// Playing is followed on the game clock: while a system plays it emits by its rate and bursts, each particle lives
// its start lifetime, and particleCount counts the particles alive now. A system whose main.playOnAwake is set
// starts playing when its GameObject becomes active (its OnEnable message).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    public enum ParticleSystemStopAction
    {
        None = 0
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        ConeShell = 7,
        ConeVolume = 8,
        ConeVolumeShell = 9,
        Circle = 10
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public enum ParticleSystemRenderSpace
    {
        View = 0
    }

    public enum ParticleSystemSortMode
    {
        None = 0
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemEmitterVelocityMode
    {
        Transform = 0,
        Rigidbody = 1
    }

    public enum ParticleSystemCustomData
    {
        Custom1 = 0,
        Custom2 = 1
    }

    public enum ParticleSystemCustomDataMode
    {
        Disabled = 0,
        Color = 2
    }

    public enum ParticleSystemVertexStream
    {
        Position = 0,
        Normal,
        Color = 3,
        UV = 4
    }

    public class ParticleSystemRenderer : Renderer
    {
        private ParticleSystemVertexStream[] m_streams =
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV
        };

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }

        /// <summary>Fills 'streams' with the vertex streams the renderer sends to its shader.</summary>
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            if (streams == null)
            {
                throw new ArgumentNullException(nameof(streams));
            }
            streams.Clear();
            // The list is always these four streams, as nothing in this stub changes them; in
            // Unity it holds whatever was last set with SetActiveVertexStreams.
            streams.AddRange(m_streams);
        }
    }

    public class ParticleSystem : Component
    {
        // ---- value types ----

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
                : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
                : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
                : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
                : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            /// <summary>The single constant (the same value as constantMax).</summary>
            public float constant
            {
                get => constantMax;
                set => constantMax = value;
            }

            /// <summary>The single curve (the same curve as curveMax).</summary>
            public AnimationCurve curve
            {
                get => curveMax;
                set => curveMax = value;
            }

            /// <summary>The value at 'time' (0..1 of the cycle); lerpFactor picks between the two bounds of the random modes.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        // A null curve gives 0 here and in the two-curve case below, while Unity's
                        // Evaluate would throw a NullReferenceException on the missing curve.
                        return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float lo = curveMin != null ? curveMin.Evaluate(time) : 0f;
                        float hi = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(lo, hi, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
                : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
                : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
                : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            /// <summary>The single colour (the same value as colorMax).</summary>
            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            /// <summary>The single gradient (the same gradient as gradientMax).</summary>
            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public Burst(float _time, short _count)
                : this(_time, new MinMaxCurve(_count), 1, 0.01f)
            {
            }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
                : this()
            {
                time = _time;
                count = _count;
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            /// <summary>How often the burst fires in a cycle; 0 means for as long as the system emits.</summary>
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
        }

        public struct EmitParams
        {
            private Vector3 m_position;
            private Vector3 m_velocity;
            private float m_startSize;
            private float m_startLifetime;
            private Color32 m_startColor;

            internal bool m_positionSet;
            internal bool m_velocitySet;
            internal bool m_startSizeSet;
            internal bool m_startLifetimeSet;
            internal bool m_startColorSet;

            public Vector3 position
            {
                get => m_position;
                set
                {
                    m_position = value;
                    m_positionSet = true;
                }
            }

            public Vector3 velocity
            {
                get => m_velocity;
                set
                {
                    m_velocity = value;
                    m_velocitySet = true;
                }
            }

            public float startSize
            {
                get => m_startSize;
                set
                {
                    m_startSize = value;
                    m_startSizeSet = true;
                }
            }

            public float startLifetime
            {
                get => m_startLifetime;
                set
                {
                    m_startLifetime = value;
                    m_startLifetimeSet = true;
                }
            }

            public Color32 startColor
            {
                get => m_startColor;
                set
                {
                    m_startColor = value;
                    m_startColorSet = true;
                }
            }
        }

        // ---- settings held by the system (plain value fields, so a copied system carries its own) ----

        internal struct MainData
        {
            public float duration;
            public bool loop;
            public bool prewarm;
            public MinMaxCurve startDelay;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public bool startSize3D;
            public MinMaxCurve startSizeX;
            public MinMaxCurve startSizeY;
            public MinMaxCurve startSizeZ;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public float simulationSpeed;
            public ParticleSystemScalingMode scalingMode;
            public bool playOnAwake;
            public int maxParticles;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
        }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float angle;
            public float radius;
            public float arc;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
        }

        internal struct NoiseData
        {
            public bool enabled;
            public bool separateAxes;
            public float frequency;
            public MinMaxCurve strength;
            public MinMaxCurve strengthY;
            public MinMaxCurve strengthZ;
        }

        internal struct LimitVelocityData
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve limit;
            public MinMaxCurve limitY;
            public MinMaxCurve limitZ;
            public float dampen;
            public MinMaxCurve drag;
            public bool multiplyDragByParticleSize;
            public bool multiplyDragByParticleVelocity;
        }

        internal struct VelocityData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public MinMaxCurve orbitalOffsetX;
            public MinMaxCurve orbitalOffsetY;
            public MinMaxCurve orbitalOffsetZ;
            public MinMaxCurve radial;
            public MinMaxCurve speedModifier;
        }

        internal struct TrailData
        {
            public bool enabled;
            public float minVertexDistance;
            public bool sizeAffectsWidth;
            public MinMaxCurve widthOverTrail;
        }

        /// <summary>
        /// Of all the settings held here, playback reads only duration, loop, prewarm, startDelay,
        /// startLifetime, simulationSpeed, playOnAwake and maxParticles, plus emission's enabled
        /// flag, rateOverTime and bursts. The shape, noise, velocity, force, colour, size,
        /// rotation, trail, light and other module values are only stored and read back, whereas
        /// Unity applies them to each particle.
        /// </summary>
        internal MainData m_main = new MainData
        {
            duration = 5f,
            loop = true,
            startDelay = 0f,
            startLifetime = 5f,
            startSpeed = 5f,
            startSize = 1f,
            startSizeX = 1f,
            startSizeY = 1f,
            startSizeZ = 1f,
            startColor = Color.white,
            gravityModifier = 0f,
            simulationSpace = ParticleSystemSimulationSpace.Local,
            simulationSpeed = 1f,
            scalingMode = ParticleSystemScalingMode.Local,
            playOnAwake = true,
            maxParticles = 1000,
            stopAction = ParticleSystemStopAction.None,
            cullingMode = ParticleSystemCullingMode.Automatic,
            emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody
        };

        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = 10f;
        internal MinMaxCurve m_rateOverDistance = 0f;
        internal Burst[] m_bursts = new Burst[0];

        internal ShapeData m_shape = new ShapeData
        {
            enabled = true,
            shapeType = ParticleSystemShapeType.Cone,
            angle = 25f,
            radius = 1f,
            arc = 360f,
            scale = Vector3.one
        };

        internal NoiseData m_noise = new NoiseData { frequency = 0.5f, strength = 1f, strengthY = 1f, strengthZ = 1f };

        internal LimitVelocityData m_limitVelocity = new LimitVelocityData
        {
            limit = 1f,
            limitY = 1f,
            limitZ = 1f,
            drag = 0f,
            multiplyDragByParticleSize = true,
            multiplyDragByParticleVelocity = true
        };

        internal VelocityData m_velocity = new VelocityData
        {
            x = 0f,
            y = 0f,
            z = 0f,
            orbitalOffsetX = 0f,
            orbitalOffsetY = 0f,
            orbitalOffsetZ = 0f,
            radial = 0f,
            speedModifier = 1f
        };

        internal TrailData m_trails = new TrailData { minVertexDistance = 0.2f, sizeAffectsWidth = true, widthOverTrail = 1f };

        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetime = Color.white;
        internal bool m_sizeOverLifetimeEnabled;
        internal bool m_sizeOverLifetimeSeparateAxes;
        internal MinMaxCurve m_sizeOverLifetime = 1f;
        internal bool m_forceOverLifetimeEnabled;
        internal MinMaxCurve m_forceX = 0f;
        internal MinMaxCurve m_forceY = 0f;
        internal MinMaxCurve m_forceZ = 0f;
        internal bool m_colorBySpeedEnabled;
        internal Vector2 m_colorBySpeedRange = new Vector2(0f, 1f);
        internal bool m_sizeBySpeedEnabled;
        internal Vector2 m_sizeBySpeedRange = new Vector2(0f, 1f);
        internal bool m_rotationBySpeedEnabled;
        internal Vector2 m_rotationBySpeedRange = new Vector2(0f, 1f);
        internal bool m_rotationOverLifetimeEnabled;
        internal bool m_lightsEnabled;
        internal float m_lightsRangeMultiplier = 1f;
        internal bool m_lightsSizeAffectsRange = true;
        internal bool m_customDataEnabled;
        internal ParticleSystemCustomDataMode m_custom1Mode;
        internal ParticleSystemCustomDataMode m_custom2Mode;
        internal MinMaxGradient m_custom1Color = Color.white;
        internal MinMaxGradient m_custom2Color = Color.white;
        internal bool m_collisionEnabled;
        internal bool m_subEmittersEnabled;
        internal bool m_textureSheetAnimationEnabled;
        internal bool m_triggerEnabled;
        internal bool m_inheritVelocityEnabled;
        internal bool m_externalForcesEnabled;

        // ---- modules ----

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LightsModule lights => new LightsModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;

            internal MainModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            /// <summary>
            /// This stub accepts a new duration at any time, while Unity refuses to change it while
            /// the system is playing and logs an error instead.
            /// </summary>
            public float duration { get => m_ps.m_main.duration; set => m_ps.m_main.duration = value; }
            public bool loop { get => m_ps.m_main.loop; set => m_ps.m_main.loop = value; }
            public bool prewarm { get => m_ps.m_main.prewarm; set => m_ps.m_main.prewarm = value; }
            public MinMaxCurve startDelay { get => m_ps.m_main.startDelay; set => m_ps.m_main.startDelay = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_main.startLifetime; set => m_ps.m_main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_main.startSpeed; set => m_ps.m_main.startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_main.startSize; set => m_ps.m_main.startSize = value; }
            public bool startSize3D { get => m_ps.m_main.startSize3D; set => m_ps.m_main.startSize3D = value; }
            public MinMaxCurve startSizeX { get => m_ps.m_main.startSizeX; set => m_ps.m_main.startSizeX = value; }
            public MinMaxCurve startSizeY { get => m_ps.m_main.startSizeY; set => m_ps.m_main.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => m_ps.m_main.startSizeZ; set => m_ps.m_main.startSizeZ = value; }
            public MinMaxGradient startColor { get => m_ps.m_main.startColor; set => m_ps.m_main.startColor = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_main.gravityModifier; set => m_ps.m_main.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_main.simulationSpace; set => m_ps.m_main.simulationSpace = value; }
            public float simulationSpeed { get => m_ps.m_main.simulationSpeed; set => m_ps.m_main.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_main.scalingMode; set => m_ps.m_main.scalingMode = value; }
            public bool playOnAwake { get => m_ps.m_main.playOnAwake; set => m_ps.m_main.playOnAwake = value; }
            public int maxParticles { get => m_ps.m_main.maxParticles; set => m_ps.m_main.maxParticles = Math.Max(0, value); }
            public ParticleSystemStopAction stopAction { get => m_ps.m_main.stopAction; set => m_ps.m_main.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => m_ps.m_main.cullingMode; set => m_ps.m_main.cullingMode = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => m_ps.m_main.emitterVelocityMode; set => m_ps.m_main.emitterVelocityMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            /// <summary>
            /// rateOverDistance is stored but never causes an emission in this stub, since it
            /// follows no movement of the system; Unity emits by the distance the system travels.
            /// </summary>
            public MinMaxCurve rateOverDistance { get => m_ps.m_rateOverDistance; set => m_ps.m_rateOverDistance = value; }

            /// <summary>Setting it keeps the first bursts and adds default ones (time 0, count 30) up to the count.</summary>
            public int burstCount
            {
                get => m_ps.m_bursts.Length;
                set
                {
                    Burst[] bursts = new Burst[Math.Max(0, value)];
                    for (int i = 0; i < bursts.Length; i++)
                    {
                        bursts[i] = i < m_ps.m_bursts.Length ? m_ps.m_bursts[i] : new Burst(0f, 30);
                    }
                    m_ps.m_bursts = bursts;
                }
            }

            public Burst GetBurst(int index) => m_ps.m_bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                Burst[] bursts = (Burst[])m_ps.m_bursts.Clone();
                bursts[index] = burst;
                m_ps.m_bursts = bursts;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_shape.enabled; set => m_ps.m_shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => m_ps.m_shape.shapeType; set => m_ps.m_shape.shapeType = value; }
            public float angle { get => m_ps.m_shape.angle; set => m_ps.m_shape.angle = value; }
            public float radius { get => m_ps.m_shape.radius; set => m_ps.m_shape.radius = value; }
            public float arc { get => m_ps.m_shape.arc; set => m_ps.m_shape.arc = value; }
            public Vector3 position { get => m_ps.m_shape.position; set => m_ps.m_shape.position = value; }
            public Vector3 rotation { get => m_ps.m_shape.rotation; set => m_ps.m_shape.rotation = value; }
            public Vector3 scale { get => m_ps.m_shape.scale; set => m_ps.m_shape.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_colorOverLifetimeEnabled; set => m_ps.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_sizeOverLifetimeEnabled; set => m_ps.m_sizeOverLifetimeEnabled = value; }
            public bool separateAxes { get => m_ps.m_sizeOverLifetimeSeparateAxes; set => m_ps.m_sizeOverLifetimeSeparateAxes = value; }
            public MinMaxCurve size { get => m_ps.m_sizeOverLifetime; set => m_ps.m_sizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_velocity.enabled; set => m_ps.m_velocity.enabled = value; }
            public MinMaxCurve x { get => m_ps.m_velocity.x; set => m_ps.m_velocity.x = value; }
            public MinMaxCurve y { get => m_ps.m_velocity.y; set => m_ps.m_velocity.y = value; }
            public MinMaxCurve z { get => m_ps.m_velocity.z; set => m_ps.m_velocity.z = value; }
            public MinMaxCurve orbitalOffsetX { get => m_ps.m_velocity.orbitalOffsetX; set => m_ps.m_velocity.orbitalOffsetX = value; }
            public MinMaxCurve orbitalOffsetY { get => m_ps.m_velocity.orbitalOffsetY; set => m_ps.m_velocity.orbitalOffsetY = value; }
            public MinMaxCurve orbitalOffsetZ { get => m_ps.m_velocity.orbitalOffsetZ; set => m_ps.m_velocity.orbitalOffsetZ = value; }
            public MinMaxCurve radial { get => m_ps.m_velocity.radial; set => m_ps.m_velocity.radial = value; }
            public MinMaxCurve speedModifier { get => m_ps.m_velocity.speedModifier; set => m_ps.m_velocity.speedModifier = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal LimitVelocityOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_limitVelocity.enabled; set => m_ps.m_limitVelocity.enabled = value; }
            public bool separateAxes { get => m_ps.m_limitVelocity.separateAxes; set => m_ps.m_limitVelocity.separateAxes = value; }
            /// <summary>The limit (the same curve as limitX).</summary>
            public MinMaxCurve limit { get => m_ps.m_limitVelocity.limit; set => m_ps.m_limitVelocity.limit = value; }
            public MinMaxCurve limitX { get => m_ps.m_limitVelocity.limit; set => m_ps.m_limitVelocity.limit = value; }
            public MinMaxCurve limitY { get => m_ps.m_limitVelocity.limitY; set => m_ps.m_limitVelocity.limitY = value; }
            public MinMaxCurve limitZ { get => m_ps.m_limitVelocity.limitZ; set => m_ps.m_limitVelocity.limitZ = value; }
            public float dampen { get => m_ps.m_limitVelocity.dampen; set => m_ps.m_limitVelocity.dampen = value; }
            public MinMaxCurve drag { get => m_ps.m_limitVelocity.drag; set => m_ps.m_limitVelocity.drag = value; }
            public bool multiplyDragByParticleSize { get => m_ps.m_limitVelocity.multiplyDragByParticleSize; set => m_ps.m_limitVelocity.multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => m_ps.m_limitVelocity.multiplyDragByParticleVelocity; set => m_ps.m_limitVelocity.multiplyDragByParticleVelocity = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal ForceOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_forceOverLifetimeEnabled; set => m_ps.m_forceOverLifetimeEnabled = value; }
            public MinMaxCurve x { get => m_ps.m_forceX; set => m_ps.m_forceX = value; }
            public MinMaxCurve y { get => m_ps.m_forceY; set => m_ps.m_forceY = value; }
            public MinMaxCurve z { get => m_ps.m_forceZ; set => m_ps.m_forceZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ps;

            internal NoiseModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_noise.enabled; set => m_ps.m_noise.enabled = value; }
            public bool separateAxes { get => m_ps.m_noise.separateAxes; set => m_ps.m_noise.separateAxes = value; }
            public float frequency { get => m_ps.m_noise.frequency; set => m_ps.m_noise.frequency = value; }
            /// <summary>The strength (the same curve as strengthX).</summary>
            public MinMaxCurve strength { get => m_ps.m_noise.strength; set => m_ps.m_noise.strength = value; }
            public MinMaxCurve strengthX { get => m_ps.m_noise.strength; set => m_ps.m_noise.strength = value; }
            public MinMaxCurve strengthY { get => m_ps.m_noise.strengthY; set => m_ps.m_noise.strengthY = value; }
            public MinMaxCurve strengthZ { get => m_ps.m_noise.strengthZ; set => m_ps.m_noise.strengthZ = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_ps;

            internal TrailModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_trails.enabled; set => m_ps.m_trails.enabled = value; }
            public float minVertexDistance { get => m_ps.m_trails.minVertexDistance; set => m_ps.m_trails.minVertexDistance = value; }
            public bool sizeAffectsWidth { get => m_ps.m_trails.sizeAffectsWidth; set => m_ps.m_trails.sizeAffectsWidth = value; }
            public MinMaxCurve widthOverTrail { get => m_ps.m_trails.widthOverTrail; set => m_ps.m_trails.widthOverTrail = value; }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem m_ps;

            internal CustomDataModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_customDataEnabled; set => m_ps.m_customDataEnabled = value; }

            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream)
            {
                return stream == ParticleSystemCustomData.Custom1 ? m_ps.m_custom1Mode : m_ps.m_custom2Mode;
            }

            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode)
            {
                if (stream == ParticleSystemCustomData.Custom1)
                {
                    m_ps.m_custom1Mode = mode;
                }
                else
                {
                    m_ps.m_custom2Mode = mode;
                }
            }

            public MinMaxGradient GetColor(ParticleSystemCustomData stream)
            {
                return stream == ParticleSystemCustomData.Custom1 ? m_ps.m_custom1Color : m_ps.m_custom2Color;
            }

            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient)
            {
                if (stream == ParticleSystemCustomData.Custom1)
                {
                    m_ps.m_custom1Color = gradient;
                }
                else
                {
                    m_ps.m_custom2Color = gradient;
                }
            }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem m_ps;

            internal ColorBySpeedModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_colorBySpeedEnabled; set => m_ps.m_colorBySpeedEnabled = value; }
            public Vector2 range { get => m_ps.m_colorBySpeedRange; set => m_ps.m_colorBySpeedRange = value; }
        }

        public struct SizeBySpeedModule
        {
            private readonly ParticleSystem m_ps;

            internal SizeBySpeedModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_sizeBySpeedEnabled; set => m_ps.m_sizeBySpeedEnabled = value; }
            public Vector2 range { get => m_ps.m_sizeBySpeedRange; set => m_ps.m_sizeBySpeedRange = value; }
        }

        public struct RotationBySpeedModule
        {
            private readonly ParticleSystem m_ps;

            internal RotationBySpeedModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_rotationBySpeedEnabled; set => m_ps.m_rotationBySpeedEnabled = value; }
            public Vector2 range { get => m_ps.m_rotationBySpeedRange; set => m_ps.m_rotationBySpeedRange = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal RotationOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_rotationOverLifetimeEnabled; set => m_ps.m_rotationOverLifetimeEnabled = value; }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem m_ps;

            internal LightsModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_lightsEnabled; set => m_ps.m_lightsEnabled = value; }
            public float rangeMultiplier { get => m_ps.m_lightsRangeMultiplier; set => m_ps.m_lightsRangeMultiplier = value; }
            public bool sizeAffectsRange { get => m_ps.m_lightsSizeAffectsRange; set => m_ps.m_lightsSizeAffectsRange = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_ps;

            internal CollisionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_collisionEnabled; set => m_ps.m_collisionEnabled = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_ps;

            internal SubEmittersModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_subEmittersEnabled; set => m_ps.m_subEmittersEnabled = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_textureSheetAnimationEnabled; set => m_ps.m_textureSheetAnimationEnabled = value; }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem m_ps;

            internal TriggerModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_triggerEnabled; set => m_ps.m_triggerEnabled = value; }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem m_ps;

            internal InheritVelocityModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_inheritVelocityEnabled; set => m_ps.m_inheritVelocityEnabled = value; }
        }

        public struct ExternalForcesModule
        {
            private readonly ParticleSystem m_ps;

            internal ExternalForcesModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_externalForcesEnabled; set => m_ps.m_externalForcesEnabled = value; }
        }

        // ---- playback, followed on the game clock ----

        private bool m_playing;
        private bool m_emitting;
        private float m_systemTime;      // seconds of system time since Play (scaled by simulationSpeed)
        private float m_syncedAt;        // Time.time of the last catch-up
        private float m_rateCarry;       // fraction of a particle owed by rateOverTime
        private List<float> m_deaths = new List<float>(); // system time at which each live particle dies

        public bool isPlaying
        {
            get
            {
                Sync();
                return m_playing;
            }
        }

        public bool isEmitting
        {
            get
            {
                Sync();
                return m_playing && m_emitting;
            }
        }

        /// <summary>The particles alive now.</summary>
        public int particleCount
        {
            get
            {
                Sync();
                return m_deaths.Count;
            }
        }

        // True between OnEnable and OnDisable: the system's GameObject is active.
        private bool m_live;

        // The engine stand-in tells engine components when they join a GameObject (AddComponent, a copy)
        // and when they are destroyed; activation changes after that are picked up by Sync (RefreshLive).
        internal override void OnAttached()
        {
            Awake();
            RefreshLive();
        }

        internal override void OnDetached()
        {
            m_deaths.Clear();
            m_playing = false;
            m_emitting = false;
            m_live = false;
        }

        private void RefreshLive()
        {
            bool active = !ReferenceEquals(gameObject, null) && gameObject.activeInHierarchy && !m_destroyed;
            if (active && !m_live)
            {
                OnEnable();
            }
            else if (!active && m_live)
            {
                OnDisable();
            }
        }

        private void Awake()
        {
            // A copied system starts from rest, with the settings it was copied with.
            m_deaths = new List<float>();
            m_playing = false;
            m_emitting = false;
            m_live = false;
            m_systemTime = 0f;
            m_rateCarry = 0f;
            m_syncedAt = Time.time;
        }

        private void OnEnable()
        {
            m_live = true;
            if (m_main.playOnAwake)
            {
                Play(false);
            }
        }

        private void OnDisable()
        {
            m_live = false;
            Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private List<ParticleSystem> Family(bool withChildren)
        {
            List<ParticleSystem> all = new List<ParticleSystem>();
            if (withChildren && gameObject != null)
            {
                all.AddRange(GetComponentsInChildren<ParticleSystem>());
            }
            if (!all.Contains(this))
            {
                all.Insert(0, this);
            }
            return all;
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.PlaySelf();
            }
        }

        private void PlaySelf()
        {
            Sync();
            if (!m_live)
            {
                // An inactive system does not play.
                return;
            }
            if (m_playing && m_emitting)
            {
                return;
            }
            // Particles still alive from an earlier run keep their remaining lives on the new clock.
            for (int i = 0; i < m_deaths.Count; i++)
            {
                m_deaths[i] -= m_systemTime;
            }
            m_playing = true;
            m_emitting = true;
            m_systemTime = 0f;
            m_rateCarry = 0f;
            m_syncedAt = Time.time;
            if (m_main.prewarm && m_main.loop)
            {
                Advance(Math.Max(0f, m_main.duration));
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.Sync();
                ps.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_deaths.Clear();
                    ps.m_playing = false;
                }
                else if (ps.m_deaths.Count == 0)
                {
                    ps.m_playing = false;
                }
            }
        }

        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count; i++)
            {
                Spawn(m_systemTime, Lifetime(m_systemTime));
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            // Only startLifetime is taken from the parameters. Position, velocity, size and colour
            // are dropped, because this stub keeps nothing but each particle's death time, while
            // Unity gives the new particle every value that was set.
            float life = emitParams.m_startLifetimeSet ? emitParams.startLifetime : Lifetime(m_systemTime);
            for (int i = 0; i < count; i++)
            {
                Spawn(m_systemTime, life);
            }
        }

        // The middle of the start lifetime at that system time.
        private float Lifetime(float at)
        {
            // The random modes use their midpoint (lerpFactor 0.5) rather than a fresh random pick
            // for each particle as in Unity, and startDelay, rateOverTime and burst counts below
            // are treated the same way. For example, a startLifetime between 2 and 4 gives every
            // particle exactly 3 seconds.
            float d = Math.Max(1e-4f, m_main.duration);
            return m_main.startLifetime.Evaluate(Mathf.Repeat(at, d) / d, 0.5f);
        }

        private void Spawn(float bornAt, float life)
        {
            if (m_deaths.Count >= m_main.maxParticles)
            {
                return;
            }
            m_deaths.Add(bornAt + Math.Max(0f, life));
        }

        // Catches the system up with the game clock.
        private void Sync()
        {
            if (m_deaths == null)
            {
                m_deaths = new List<float>();
            }
            RefreshLive();
            // This stub advances only when one of its members reads or changes the playback state,
            // and then covers all game time since the last catch-up in one step; Unity steps the
            // simulation every frame. The simulationSpeed read here therefore applies to the whole
            // elapsed span, even if it was changed partway through that span.
            float now = Time.time;
            float dt = now - m_syncedAt;
            m_syncedAt = now;
            if (dt <= 0f)
            {
                return;
            }
            Advance(dt * Math.Max(0f, m_main.simulationSpeed));
        }

        private void Advance(float dt)
        {
            float t0 = m_systemTime;
            float t1 = t0 + dt;
            if (m_playing && m_emitting && m_emissionEnabled)
            {
                EmitBetween(t0, t1);
            }
            m_systemTime = t1;
            m_deaths.RemoveAll(death => death <= t1);
            float delay = m_main.startDelay.Evaluate(0f, 0.5f);
            if (m_emitting && !m_main.loop && t1 >= delay + m_main.duration)
            {
                m_emitting = false;
            }
            if (m_playing && !m_emitting && m_deaths.Count == 0)
            {
                m_playing = false;
            }
        }

        // Births by rate and bursts over system time [t0, t1), each at its own moment so that it dies on time.
        private void EmitBetween(float t0, float t1)
        {
            float delay = m_main.startDelay.Evaluate(0f, 0.5f);
            float duration = Math.Max(1e-4f, m_main.duration);
            float a = Math.Max(t0, delay);
            float b = m_main.loop ? t1 : Math.Min(t1, delay + duration);
            if (b <= a)
            {
                return;
            }
            float rate = m_rateOverTime.Evaluate(Mathf.Repeat(a - delay, duration) / duration, 0.5f);
            if (rate > 0f)
            {
                float owed = m_rateCarry + rate * (b - a);
                int whole = (int)Math.Floor(owed);
                for (int k = 1; k <= whole; k++)
                {
                    float born = a + (k - m_rateCarry) / rate;
                    Spawn(born, Lifetime(born - delay));
                }
                m_rateCarry = owed - whole;
            }
            for (int i = 0; i < m_bursts.Length; i++)
            {
                Burst burst = m_bursts[i];
                int count = (int)Math.Round(burst.count.Evaluate(0f, 0.5f));
                int cycles = burst.cycleCount;
                float interval = Math.Max(1e-3f, burst.repeatInterval);
                // Each cycle of the system fires the burst at time, time + interval, ... (cycleCount times; 0 = unbounded).
                int firstCycle = (int)Math.Floor((a - delay) / duration);
                int lastCycle = (int)Math.Floor((b - delay) / duration);
                for (int c = Math.Max(0, firstCycle); c <= lastCycle; c++)
                {
                    float cycleStart = delay + c * duration;
                    for (int r = 0; cycles <= 0 || r < cycles; r++)
                    {
                        float at = cycleStart + burst.time + r * interval;
                        if (at >= cycleStart + duration || at >= b)
                        {
                            break;
                        }
                        if (at >= a)
                        {
                            for (int n = 0; n < count; n++)
                            {
                                Spawn(at, Lifetime(at - delay));
                            }
                        }
                    }
                }
            }
        }
    }
}
