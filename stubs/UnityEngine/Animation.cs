// Stand-in for the Unity engine (UnityEngine): Animator and what it reads (RuntimeAnimatorController, AnimationClip,
// AnimationEvent, parameters, state and transition info). No clip is played: each frame the bones are put back in their rest pose. The animator keeps a parameter table
// (the controller's declared parameters, plus any set by name that it did not declare) and one layer's state: the
// current state, a cross-fade in progress and their times, advanced on the game clock (times speed) while the
// animator is enabled. A copied animator starts fresh from its controller, as in the engine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for the engine's animator with a lazily built runtime record per animator:
    /// parameter reads and writes go through Find, and each state query first calls Sync, which
    /// advances the current state and any cross-fade by the game time elapsed since the last query,
    /// scaled by speed. Cross-fades complete in Advance once their elapsed time reaches their
    /// duration. No transition graph is evaluated, so states change only through
    /// CrossFadeInFixedTime.
    /// </summary>
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    /// <summary>
    /// Holds only AlwaysAnimate, while the engine's enum also has culling modes; cullingMode is
    /// stored here and nothing in this stub reads it.
    /// </summary>
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public class AnimationClip : Object
    {
        private AnimationEvent[] m_events = new AnimationEvent[0];

        /// <summary>Seconds. Settable here so the game stand-in can describe its clips.</summary>
        public float length { get; set; } = 1f;

        public AnimationEvent[] events
        {
            get => (AnimationEvent[])m_events.Clone();
            set => m_events = value != null ? (AnimationEvent[])value.Clone() : new AnimationEvent[0];
        }
    }

    /// <summary>
    /// A controller as data. Besides the engine's animationClips it declares (stand-in extras, for the game stand-in)
    /// its parameters and its layer-0 state names; the first state is the default one. A state's length is the
    /// length of the clip of the same name, else one second.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public string[] states { get; set; } = new string[0];
    }

    /// <summary>
    /// Carries only the short name hash and the normalized time, whereas the engine's struct also
    /// reports the full path hash, length, speed, loop flag and tag.
    /// </summary>
    public struct AnimatorStateInfo
    {
        private int m_shortNameHash;
        private float m_normalizedTime;

        internal AnimatorStateInfo(int shortNameHash, float normalizedTime)
        {
            m_shortNameHash = shortNameHash;
            m_normalizedTime = normalizedTime;
        }

        public int shortNameHash => m_shortNameHash;
        /// <summary>Time in the state over its length; the whole part counts the loops.</summary>
        public float normalizedTime => m_normalizedTime;
    }

    public struct AnimatorTransitionInfo
    {
        private float m_duration;
        private float m_normalizedTime;

        internal AnimatorTransitionInfo(float duration, float normalizedTime)
        {
            m_duration = duration;
            m_normalizedTime = normalizedTime;
        }

        /// <summary>Seconds.</summary>
        public float duration => m_duration;
        public float normalizedTime => m_normalizedTime;
    }

    public class Animator : Behaviour
    {
        private const string LayerPrefix = "Base Layer.";

        private RuntimeAnimatorController m_controller;
        private float m_speed = 1f;

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                m_controller = value;
                s_runtimes.Remove(this);
            }
        }

        public float speed
        {
            get => m_speed;
            set
            {
                Sync();
                m_speed = value;
            }
        }

        // ---- runtime state, kept apart from the component's fields so that a copied animator starts fresh ----

        private sealed class Param
        {
            public AnimatorControllerParameter decl;
            public float value;
        }

        private sealed class Runtime
        {
            public readonly List<Param> order = new List<Param>();
            public readonly Dictionary<int, Param> byHash = new Dictionary<int, Param>();
            public int current;
            public float currentTime;
            public bool inTransition;
            public int next;
            public float nextTime;
            public float transitionDuration;
            public float transitionElapsed;
            public float syncedAt;
        }

        private static readonly ConditionalWeakTable<Animator, Runtime> s_runtimes = new ConditionalWeakTable<Animator, Runtime>();

        // The bones below the animator as they were the first frame it ran. Every frame the animator writes that
        // pose again before LateUpdate, as the engine's animation pass does, so what a script adds to a bone in
        // LateUpdate lasts one frame and does not pile up.
        private sealed class RestPose
        {
            public readonly List<Transform> bones = new List<Transform>();
            public readonly List<Vector3> positions = new List<Vector3>();
            public readonly List<Quaternion> rotations = new List<Quaternion>();
        }

        private static readonly ConditionalWeakTable<Animator, RestPose> s_restPoses = new ConditionalWeakTable<Animator, RestPose>();

        /// <summary>The animation pass of a frame (called by EngineLoop between Update and LateUpdate).</summary>
        internal static void PoseAll()
        {
            foreach (Animator animator in Resources.FindObjectsOfTypeAll<Animator>())
            {
                if (animator == null || !animator.isActiveAndEnabled)
                {
                    continue;
                }
                // The first frame an animator runs, its pose is only recorded and nothing is
                // reset; later frames restore that record, so a bone added after that frame is
                // never put back.
                if (!s_restPoses.TryGetValue(animator, out RestPose pose))
                {
                    pose = new RestPose();
                    foreach (Transform bone in animator.GetComponentsInChildren<Transform>(true))
                    {
                        if (bone != animator.transform)
                        {
                            pose.bones.Add(bone);
                            pose.positions.Add(bone.localPosition);
                            pose.rotations.Add(bone.localRotation);
                        }
                    }
                    s_restPoses.Add(animator, pose);
                    continue;
                }
                for (int i = 0; i < pose.bones.Count; i++)
                {
                    if (pose.bones[i] != null)
                    {
                        pose.bones[i].localPosition = pose.positions[i];
                        pose.bones[i].localRotation = pose.rotations[i];
                    }
                }
            }
        }

        private Runtime State
        {
            get
            {
                if (!s_runtimes.TryGetValue(this, out Runtime rt))
                {
                    rt = new Runtime();
                    rt.syncedAt = Time.time;
                    if (m_controller != null)
                    {
                        foreach (AnimatorControllerParameter p in m_controller.parameters ?? new AnimatorControllerParameter[0])
                        {
                            if (p == null || rt.byHash.ContainsKey(p.nameHash))
                            {
                                continue;
                            }
                            float v = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                                : p.type == AnimatorControllerParameterType.Int ? p.defaultInt
                                : (p.defaultBool ? 1f : 0f);
                            Param entry = new Param { decl = p, value = v };
                            rt.order.Add(entry);
                            rt.byHash[p.nameHash] = entry;
                        }
                        string[] states = m_controller.states;
                        if (states != null && states.Length > 0)
                        {
                            rt.current = StringToHash(states[0]);
                        }
                    }
                    s_runtimes.Add(this, rt);
                }
                return rt;
            }
        }

        // Advances the state machine to the game clock.
        private Runtime Sync()
        {
            Runtime rt = State;
            float now = Time.time;
            float dt = now - rt.syncedAt;
            rt.syncedAt = now;
            if (dt > 0f && enabled && gameObject != null && gameObject.activeInHierarchy)
            {
                Advance(rt, dt * m_speed);
            }
            return rt;
        }

        private static void Advance(Runtime rt, float dt)
        {
            rt.currentTime += dt;
            if (rt.inTransition)
            {
                rt.nextTime += dt;
                rt.transitionElapsed += dt;
                if (rt.transitionElapsed >= rt.transitionDuration)
                {
                    rt.current = rt.next;
                    rt.currentTime = rt.nextTime;
                    rt.inTransition = false;
                }
            }
        }

        // ---- parameters ----

        public int parameterCount => State.order.Count;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                Runtime rt = State;
                AnimatorControllerParameter[] result = new AnimatorControllerParameter[rt.order.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = rt.order[i].decl;
                }
                return result;
            }
        }

        /// <summary>
        /// Writing an undeclared parameter creates it here with the written type, whereas the
        /// engine logs a warning and ignores the write; reading an unknown one gives zero with no
        /// log.
        /// </summary>
        private Param Find(int hash, string name, AnimatorControllerParameterType typeIfNew, bool create)
        {
            Runtime rt = State;
            if (rt.byHash.TryGetValue(hash, out Param p))
            {
                return p;
            }
            if (!create)
            {
                return null;
            }
            p = new Param { decl = new AnimatorControllerParameter { name = name ?? ("#" + hash), type = typeIfNew } };
            rt.order.Add(p);
            rt.byHash[hash] = p;
            return p;
        }

        private float Read(int hash)
        {
            Param p = Find(hash, null, AnimatorControllerParameterType.Float, false);
            return p != null ? p.value : 0f;
        }

        private void Write(int hash, string name, AnimatorControllerParameterType type, float value)
        {
            Find(hash, name, type, true).value = value;
        }

        public void SetFloat(string name, float value) => Write(StringToHash(name), name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Write(id, null, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Read(StringToHash(name));
        public float GetFloat(int id) => Read(id);

        public void SetBool(string name, bool value) => Write(StringToHash(name), name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => Write(id, null, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Read(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Read(id) != 0f;

        public int GetInteger(string name) => (int)Read(StringToHash(name));
        public int GetInteger(int id) => (int)Read(id);

        /// <summary>Sets the trigger; it stays set (no transition graph consumes it here).</summary>
        public void SetTrigger(string name) => Write(StringToHash(name), name, AnimatorControllerParameterType.Trigger, 1f);

        // ---- states ----

        public int layerCount => m_controller != null ? 1 : 0;

        private static readonly uint[] s_crcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        /// <summary>A stable hash of the name (CRC-32 of its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc = s_crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }

        // The declared state that the hash names (short name or "Base Layer." path); null when none.
        private string StateName(int hash)
        {
            if (m_controller == null || m_controller.states == null)
            {
                return null;
            }
            foreach (string s in m_controller.states)
            {
                if (s != null && (StringToHash(s) == hash || StringToHash(LayerPrefix + s) == hash))
                {
                    return s;
                }
            }
            return null;
        }

        private float StateLength(int shortHash)
        {
            string name = StateName(shortHash);
            if (name != null && m_controller.animationClips != null)
            {
                foreach (AnimationClip clip in m_controller.animationClips)
                {
                    if (!ReferenceEquals(clip, null) && clip.name == name && clip.length > 0f)
                    {
                        return clip.length;
                    }
                }
            }
            return 1f;
        }

        private AnimatorStateInfo Info(int shortHash, float time)
        {
            if (shortHash == 0)
            {
                return default(AnimatorStateInfo);
            }
            return new AnimatorStateInfo(shortHash, time / StateLength(shortHash));
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && StateName(stateID) != null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Runtime rt = Sync();
            return layerIndex == 0 ? Info(rt.current, rt.currentTime) : default(AnimatorStateInfo);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            Runtime rt = Sync();
            return layerIndex == 0 && rt.inTransition ? Info(rt.next, rt.nextTime) : default(AnimatorStateInfo);
        }

        public bool IsInTransition(int layerIndex)
        {
            Runtime rt = Sync();
            return layerIndex == 0 && rt.inTransition;
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            Runtime rt = Sync();
            if (layerIndex != 0 || !rt.inTransition)
            {
                return default(AnimatorTransitionInfo);
            }
            float d = rt.transitionDuration;
            return new AnimatorTransitionInfo(d, d > 0f ? rt.transitionElapsed / d : 1f);
        }

        // Starts a cross-fade (seconds) to the state; 0 seconds switches at once.
        private void GoTo(int stateHash, float seconds, float startTime)
        {
            string name = StateName(stateHash);
            if (name == null)
            {
                Debug.LogWarning("Animator.GotoState: State could not be found");
                return;
            }
            Runtime rt = Sync();
            int shortHash = StringToHash(name);
            if (seconds <= 0f)
            {
                rt.current = shortHash;
                rt.currentTime = startTime;
                rt.inTransition = false;
                return;
            }
            rt.inTransition = true;
            rt.next = shortHash;
            rt.nextTime = startTime;
            rt.transitionDuration = seconds;
            rt.transitionElapsed = 0f;
        }

        /// <summary>
        /// layer is ignored here and the state is looked up on the one layer, whereas the engine
        /// cross-fades on the given layer, or at -1 on the first layer that has the state; a
        /// negative offset is raised to zero.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            GoTo(stateHashName, fixedTransitionDuration, Math.Max(0f, fixedTimeOffset));
        }
    }
}
