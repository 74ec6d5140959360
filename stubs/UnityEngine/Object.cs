// Stand-in for the Unity engine (UnityEngine): plain object model. Object (ids, "== null" once destroyed,
// Destroy/Instantiate), GameObject (components, layer, active state), Component/Behaviour/MonoBehaviour
// (message methods and coroutines are driven by EngineLoop) and Transform (hierarchy, local and world space).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a Unity-style object tree in plain C#. Equality treats a destroyed object as null.
    /// Each GameObject lists its components with its Transform among them, and world position,
    /// rotation and scale are worked out on each read by walking up the parent links. Instantiate
    /// copies a whole tree with MemberwiseClone, then repoints references that lead into the source
    /// tree at their copies through an identity map. Registration, attachment and activity changes
    /// are passed on to EngineLoop.
    /// </summary>
    public class Object
    {
        private static int s_nextId;

        internal int m_instanceId;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = NewId();
            EngineLoop.RegisterObject(this);
        }

        internal static int NewId()
        {
            return ++s_nextId;
        }

        public string name
        {
            get
            {
                Component c = this as Component;
                if (c != null && !ReferenceEquals(c.m_gameObject, null))
                {
                    return c.m_gameObject.m_name;
                }
                return m_name;
            }
            set
            {
                Component c = this as Component;
                if (c != null && !ReferenceEquals(c.m_gameObject, null))
                {
                    c.m_gameObject.m_name = value;
                    return;
                }
                m_name = value;
            }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        private static bool IsNullOrDestroyed(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNullOrDestroyed(x);
            bool yNull = IsNullOrDestroyed(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        internal Object CloneShallow()
        {
            return (Object)MemberwiseClone();
        }

        // ---- destruction ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (ReferenceEquals(go, null) && target is Component)
            {
                go = ((Component)target).m_gameObject;
            }
            if (IsNullOrDestroyed(go))
            {
                return;
            }
            go.transform.root.gameObject.m_scene = Scene.DontDestroyOnLoadScene;
        }

        // ---- instantiation ----

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Instantiate(original, parent, true, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Instantiate(original, null, false, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Instantiate(original, parent, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal Scene m_scene = Scene.MainScene;

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        // A GameObject shell without a Transform, filled by the cloner.
        internal GameObject(bool bare)
        {
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public int layer
        {
            get { return m_layer; }
            // Unity rejects a layer outside 0 to 31 with an error and keeps the old layer, but
            // this stub stores any int as given.
            set { m_layer = value; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                GameObject go = this;
                while (!ReferenceEquals(go, null))
                {
                    if (!go.m_activeSelf)
                    {
                        return false;
                    }
                    Transform p = go.m_transform != null ? go.m_transform.m_parent : null;
                    go = ReferenceEquals(p, null) ? null : p.m_gameObject;
                }
                return true;
            }
        }

        public Scene scene
        {
            get
            {
                Transform t = m_transform;
                if (ReferenceEquals(t, null))
                {
                    return m_scene;
                }
                return t.root.m_gameObject.m_scene;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed)
            {
                return;
            }
            m_activeSelf = value;
            EngineLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            EngineLoop.Attach(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                EngineLoop.UpdateState(mb);
            }
            return c;
        }

        // ---- component lookup ----

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return FindInChildren<T>(this, includeInactive);
        }

        private static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return default(T);
            }
            T own = go.GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                T found = FindInChildren<T>(child.m_gameObject, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                CollectInChildren(child.m_gameObject, includeInactive, list);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Transform t = m_transform;
            while (!ReferenceEquals(t, null))
            {
                GameObject go = t.m_gameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
                t = t.m_parent;
            }
            return default(T);
        }

    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return ReferenceEquals(m_gameObject, null) ? null : m_gameObject.m_transform; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_gameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>(false);
        }

        // Called when the component joins a GameObject (AddComponent or a clone) and when it is destroyed.
        internal virtual void OnAttached()
        {
        }

        internal virtual void OnDetached()
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb != null && !m_destroyed)
                {
                    EngineLoop.UpdateState(mb);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && !ReferenceEquals(m_gameObject, null) && m_gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enabledState;    // OnEnable was called and OnDisable not yet
        internal Delegate[] m_messages;  // per-instance bound message methods, built lazily

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (ReferenceEquals(m_gameObject, null) || m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_owner, this))
            {
                routine.m_done = true;
            }
        }

        // Nothing here schedules Invoke calls, so there is never one to cancel.
        public void CancelInvoke()
        {
        }

    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!ReferenceEquals(t.m_parent, null))
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            // An index out of range throws the List's ArgumentOutOfRangeException here, whereas
            // Unity throws a UnityException saying the transform child is out of bounds.
            return m_children[index];
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent))
            {
                return;
            }
            if (!ReferenceEquals(p, null) && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: '" + p.name + "' is a child of '" + name + "'; the parent was not changed");
                return;
            }
            bool wasActive = m_gameObject.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            if (!ReferenceEquals(m_parent, null))
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = p;
            if (!ReferenceEquals(p, null))
            {
                p.m_children.Add(this);
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (ReferenceEquals(p, null))
                {
                    m_localScale = ws;
                }
                else
                {
                    Vector3 ps = p.lossyScale;
                    m_localScale = new Vector3(SafeDiv(ws.x, ps.x), SafeDiv(ws.y, ps.y), SafeDiv(ws.z, ps.z));
                }
            }
            if (wasActive != m_gameObject.activeInHierarchy)
            {
                EngineLoop.RefreshTree(m_gameObject);
            }
        }

        public bool IsChildOf(Transform p)
        {
            Transform t = this;
            while (!ReferenceEquals(t, null))
            {
                if (ReferenceEquals(t, p))
                {
                    return true;
                }
                t = t.m_parent;
            }
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in cur.m_children)
                {
                    if (child.m_gameObject.m_name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                cur = next;
            }
            return cur;
        }

        public IEnumerator GetEnumerator()
        {
            // This loops over a snapshot of the children. Unity's enumerator reads the live child
            // list by index, so children added, removed or reparented during a foreach change what
            // Unity visits but not what this stub visits.
            return new List<Transform>(m_children).GetEnumerator();
        }

        // ---- local space ----

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set
            {
                if (CheckPosition(value, "localPosition"))
                {
                    m_localPosition = value;
                }
            }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { SetLocalRotation(value); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { SetLocalRotation(Quaternion.Euler(value)); }
        }

        // ---- world space ----

        public Vector3 position
        {
            get { return ReferenceEquals(m_parent, null) ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set
            {
                if (CheckPosition(value, "position"))
                {
                    m_localPosition = ReferenceEquals(m_parent, null) ? value : m_parent.InverseTransformPoint(value);
                }
            }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(m_parent, null) ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { SetLocalRotation(ReferenceEquals(m_parent, null) ? value : Quaternion.Inverse(m_parent.rotation) * value); }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get { return ReferenceEquals(m_parent, null) ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return ReferenceEquals(m_parent, null) ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = ReferenceEquals(m_parent, null) ? p : m_parent.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition), m_localScale);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = ReferenceEquals(m_parent, null) ? v : m_parent.InverseTransformVector(v);
            return InvScale(Quaternion.Inverse(m_localRotation) * inParent, m_localScale);
        }

        public Vector3 TransformDirection(Vector3 d)
        {
            return rotation * d;
        }

        public Vector3 InverseTransformDirection(Vector3 d)
        {
            return Quaternion.Inverse(rotation) * d;
        }

        // A position with NaN/infinity is refused with the engine's error; it would spoil every world value below it.
        private bool CheckPosition(Vector3 v, string what)
        {
            if (float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z))
            {
                return true;
            }
            Debug.LogError("transform." + what + " assign attempt for '" + name + "' is not valid. Input position is { "
                + v.x + ", " + v.y + ", " + v.z + " }.");
            return false;
        }

        // Rotations are kept unit length; a zero or NaN quaternion is refused with the engine's error.
        private void SetLocalRotation(Quaternion q)
        {
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (!(n > 1e-6f) || !float.IsFinite(n))
            {
                Debug.LogError("Invalid input rotation, Rotation quaternions must be unit length.");
                return;
            }
            m_localRotation = Math.Abs(n - 1f) < 1e-5f ? q : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        private static float SafeDiv(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        private static Vector3 InvScale(Vector3 v, Vector3 s)
        {
            return new Vector3(SafeDiv(v.x, s.x), SafeDiv(v.y, s.y), SafeDiv(v.z, s.z));
        }
    }

    // Instantiate: deep copy of a GameObject tree with references inside the tree pointed at the copies.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_plainStruct = new Dictionary<Type, bool>();
        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Transform SourceTransform(Object original)
        {
            if (original is GameObject)
            {
                return ((GameObject)original).m_transform;
            }
            if (original is Component)
            {
                return ((Component)original).transform;
            }
            return null;
        }

        internal static Object Instantiate(Object original, Transform parent, bool useParent, bool place,
            Vector3 position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            Transform srcRoot = SourceTransform(original);
            if (srcRoot == null)
            {
                Object copy = original.CloneShallow();
                Dictionary<object, object> empty = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                InitCopy(copy);
                RemapFields(copy, empty, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0);
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<Component> copies = new List<Component>();
            GameObject rootCopy = CopyTree(srcRoot.m_gameObject, null, map, copies);
            Dictionary<object, object> visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (Component c in copies)
            {
                RemapFields(c, map, visited, 0);
            }
            rootCopy.m_name = srcRoot.m_gameObject.m_name + "(Clone)";

            Transform rt = rootCopy.m_transform;
            if (useParent && !ReferenceEquals(parent, null))
            {
                // Local values copied from the original are now relative to the new parent.
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            else
            {
                rt.m_localPosition = srcRoot.position;
                rt.m_localRotation = srcRoot.rotation;
            }
            if (place)
            {
                rt.position = position;
                rt.rotation = rotation;
            }

            foreach (Component c in copies)
            {
                EngineLoop.Attach(c);
            }
            EngineLoop.RefreshTree(rootCopy);
            return (Object)map[original];
        }

        private static void InitCopy(Object copy)
        {
            copy.m_destroyed = false;
            copy.m_instanceId = Object.NewId();
            EngineLoop.RegisterObject(copy);
        }

        private static GameObject CopyTree(GameObject src, Transform parentCopy, Dictionary<object, object> map,
            List<Component> copies)
        {
            GameObject g = new GameObject(true);
            g.m_name = src.m_name;
            g.m_layer = src.m_layer;
            g.m_activeSelf = src.m_activeSelf;
            g.m_scene = Scene.MainScene;
            map[src] = g;
            foreach (Component comp in src.m_components)
            {
                // MemberwiseClone copies every field, private and [NonSerialized] ones included.
                // Unity's Instantiate carries over only serialized fields, so a field that Unity
                // would not serialize keeps the original's value in this stub's copy.
                Component c = (Component)comp.CloneShallow();
                InitCopy(c);
                c.m_gameObject = g;
                Transform t = c as Transform;
                if (t != null)
                {
                    t.m_children = new List<Transform>();
                    t.m_parent = parentCopy;
                    if (!ReferenceEquals(parentCopy, null))
                    {
                        parentCopy.m_children.Add(t);
                    }
                    g.m_transform = t;
                }
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null)
                {
                    mb.m_awoken = false;
                    mb.m_started = false;
                    mb.m_enabledState = false;
                    mb.m_messages = null;
                }
                g.m_components.Add(c);
                map[comp] = c;
                copies.Add(c);
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                CopyTree(child.m_gameObject, g.m_transform, map, copies);
            }
            return g;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] result;
            if (s_fields.TryGetValue(type, out result))
            {
                return result;
            }
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                    || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly))
                {
                    if (!IsPlain(f.FieldType))
                    {
                        list.Add(f);
                    }
                }
            }
            result = list.ToArray();
            s_fields[type] = result;
            return result;
        }

        private static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsValueType && !t.IsGenericTypeDefinition)
            {
                bool plain;
                if (!s_plainStruct.TryGetValue(t, out plain))
                {
                    s_plainStruct[t] = true; // guards recursive struct definitions
                    plain = true;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!IsPlain(f.FieldType))
                        {
                            plain = false;
                            break;
                        }
                    }
                    s_plainStruct[t] = plain;
                }
                return plain;
            }
            return false;
        }

        private static void RemapFields(object target, Dictionary<object, object> map, Dictionary<object, object> visited, int depth)
        {
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                object v = f.GetValue(target);
                object r = Remap(v, map, visited, depth + 1);
                if (!ReferenceEquals(v, r) || (v != null && v.GetType().IsValueType))
                {
                    f.SetValue(target, r);
                }
            }
        }

        private static object Remap(object v, Dictionary<object, object> map, Dictionary<object, object> visited, int depth)
        {
            if (v == null)
            {
                return null;
            }
            if (v is Object)
            {
                object mapped;
                return map.TryGetValue(v, out mapped) ? mapped : v;
            }
            Type t = v.GetType();
            if (IsPlain(t) || depth > 24)
            {
                return v;
            }
            if (t.IsValueType)
            {
                // v is a fresh box: fill it and hand it back.
                RemapFields(v, map, visited, depth);
                return v;
            }
            object done;
            if (visited.TryGetValue(v, out done))
            {
                return done;
            }
            if (t.IsArray)
            {
                Array arr = (Array)v;
                Array copy = (Array)arr.Clone();
                visited[v] = copy;
                if (arr.Rank == 1 && !IsPlain(t.GetElementType()))
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        copy.SetValue(Remap(arr.GetValue(i), map, visited, depth + 1), i);
                    }
                }
                return copy;
            }
            // Dictionary and HashSet fields are deep-copied below. Unity does not serialize these
            // collection types, so its Instantiate does not carry their contents into the copy.
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    IList src = (IList)v;
                    IList copy = (IList)Activator.CreateInstance(t, src.Count);
                    visited[v] = copy;
                    foreach (object item in src)
                    {
                        copy.Add(Remap(item, map, visited, depth + 1));
                    }
                    return copy;
                }
                if (def == typeof(Dictionary<,>))
                {
                    IDictionary src = (IDictionary)v;
                    object comparer = t.GetProperty("Comparer").GetValue(v);
                    IDictionary copy = (IDictionary)Activator.CreateInstance(t, comparer);
                    visited[v] = copy;
                    foreach (DictionaryEntry e in src)
                    {
                        copy[Remap(e.Key, map, visited, depth + 1)] = Remap(e.Value, map, visited, depth + 1);
                    }
                    return copy;
                }
                if (def == typeof(HashSet<>))
                {
                    object comparer = t.GetProperty("Comparer").GetValue(v);
                    object copy = Activator.CreateInstance(t, comparer);
                    visited[v] = copy;
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object item in (IEnumerable)v)
                    {
                        add.Invoke(copy, new object[] { Remap(item, map, visited, depth + 1) });
                    }
                    return copy;
                }
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !t.IsGenericType)
            {
                // A [Serializable] plain class is part of the serialized data: each copy owns its own.
                object copy = s_memberwiseClone.Invoke(v, null);
                visited[v] = copy;
                RemapFields(copy, map, visited, depth);
                return copy;
            }
            // An instance of a class without [Serializable] is shared between the original and the
            // copy. Unity does not serialize fields of such a class type, so its copy does not get
            // the original's object.
            return v;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_handle;

        internal static readonly Scene MainScene = new Scene { m_handle = 1 };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { m_handle = 2 };

        public bool IsValid()
        {
            return m_handle != 0;
        }
    }
}
