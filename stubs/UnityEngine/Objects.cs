// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines, cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only one member here, and it is not a bit-flag set, whereas Unity's HideFlags is a flags
    /// enum with several members.
    /// </summary>
    public enum HideFlags { DontUnloadUnusedAsset }
    /// <summary>
    /// Only None here; Unity's FindObjectsSortMode also offers sorting by instance ID.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly List<Object> s_all = new();
        static int s_nextId;
        [NonSerialized] internal int m_id;
        [NonSerialized] internal bool m_dead;
        [NonSerialized] internal string m_name = "";
        /// <summary>
        /// Kept as a plain field here and given no effect, while in Unity these flags decide
        /// whether an object shows in the hierarchy, is saved, or is unloaded.
        /// </summary>
        public HideFlags hideFlags;

        public Object() { m_id = ++s_nextId; s_all.Add(this); }
        public string name
        {
            get => this is Component c ? c.m_go?.m_name : m_name;
            set { if (this is Component c) { if (c.m_go != null) c.m_go.m_name = value; } else m_name = value; }
        }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        internal static bool Alive(Object o) => !(o is null) && !o.m_dead;
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject || obj is Component) Engine.s_destroyQueue.Add((obj, Time.timeAsDouble + t)); // double: a float time can round past the frame and put off the end-of-frame destroy
            else obj.m_dead = true;
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here; Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyGO();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_dead = true;
        }
        /// <summary>
        /// Empty body, so nothing is kept across scene loads in this stub, while Unity moves the
        /// target's root object into a scene that survives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- finding
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var r = new List<T>();
            foreach (var o in All())
                if (o is T t && (inactive == FindObjectsInactive.Include || (o is GameObject g ? g.activeInHierarchy : o is Component c && c.m_go != null && c.m_go.activeInHierarchy))) r.Add(t);
            return r.ToArray();
        }

        internal static List<Object> All()
        {
            s_all.RemoveAll(o => o.m_dead);
            return new List<Object>(s_all);
        }

        // ---- cloning
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_go;
            if (src == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId; s_all.Add(copy);
                foreach (var f in Fields(copy.GetType()))
                    if (f.FieldType.IsArray && f.GetValue(copy) is Array a) f.SetValue(copy, a.Clone());
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(src, map);
            root.m_name = src.m_name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            if (parent != null) rt.SetParentRaw(parent);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            foreach (var kv in map)
                if (kv.Key is Component c)
                    foreach (var f in Fields(c.GetType())) f.SetValue(kv.Value, CopyValue(f.GetValue(c), map, 0));
            if (root.activeInHierarchy) root.Activate(true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_name) { layer = src.layer, m_tag = src.m_tag, m_active = src.m_active, hideFlags = src.hideFlags };
            map[src] = go;
            Transform s = src.transform, t = s.GetType() == typeof(Transform) ? go.transform : go.ReplaceTransform(s.GetType());
            map[s] = t;
            t.m_lp = s.m_lp; t.m_lr = s.m_lr; t.m_ls = s.m_ls;
            foreach (var c in src.m_comps)
            {
                if (c is Transform || c.m_dead) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_go = go; go.m_comps.Add(n); map[c] = n;
            }
            foreach (var ch in s.m_children) CloneTree(ch.m_go, map).transform.SetParentRaw(t);
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new();
        internal static List<FieldInfo> Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var l)) return l;
            l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (((int)f.Attributes & 0x80) == 0 && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType)) l.Add(f);
            return s_fields[t] = l;
        }

        // Unity's rules: references into the cloned hierarchy are remapped, other engine objects shared,
        // arrays/lists and [Serializable] classes copied; other reference data keeps the new object's own.
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || depth > 8) return v;
            if (v is Array a)
            {
                var r = (Array)a.Clone();
                if (!t.GetElementType().IsValueType) for (int i = 0; i < r.Length; i++) r.SetValue(CopyValue(r.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var r = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) r.Add(CopyValue(e, map, depth + 1));
                return r;
            }
            if (((int)t.Attributes & 0x2000) != 0 && !(v is IEnumerable) && t.Assembly != typeof(object).Assembly && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var r = Activator.CreateInstance(t);
                foreach (var f in Fields(t)) f.SetValue(r, CopyValue(f.GetValue(v), map, depth + 1));
                return r;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_comps = new();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] internal string m_tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { m_go = this };
            m_comps.Add(t);
        }

        public Transform transform => (Transform)m_comps[0];
        public string tag { get => m_tag; set => m_tag = value; }
        public bool CompareTag(string t) => m_tag == t;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_dead && (transform.m_parent == null || transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_active || m_dead) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (activeInHierarchy != was) Activate(!was);
        }

        // Sends Awake/OnEnable (or OnDisable) through the subtree whose activeInHierarchy just changed.
        internal void Activate(bool on)
        {
            foreach (var c in m_comps.ToArray())
            {
                if (activeInHierarchy != on) return;
                if (c.m_dead || c.m_go != this) continue;
                if (c is MonoBehaviour mb)
                {
                    if (on) { mb.DoAwake(); if (mb.enabled && activeInHierarchy) mb.Message("OnEnable"); }
                    else { if (mb.enabled && mb.m_awoken) mb.Message("OnDisable"); mb.StopAllCoroutines(); }
                }
            }
            foreach (var ch in transform.m_children.ToArray()) if (ch.m_go.m_active && ch.m_parent == transform) ch.m_go.Activate(on);
        }

        internal void DestroyGO()
        {
            if (m_dead) return;
            SetActive(false);
            DestroyTree();
            transform.SetParentRaw(null);
        }
        void DestroyTree()
        {
            foreach (var ch in transform.m_children.ToArray()) ch.m_go.DestroyTree();
            foreach (var c in m_comps.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_dead) { mb.StopAllCoroutines(); mb.Message("OnDestroy"); }
            foreach (var c in m_comps) c.m_dead = true;
            m_dead = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(transform) ? transform : ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_comps.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.DoAwake(); if (mb.enabled && activeInHierarchy && !mb.m_dead) mb.Message("OnEnable"); }
            return c;
        }

        // Turns the Transform into a subclass (RectTransform), keeping pose, parent and children.
        internal Transform ReplaceTransform(Type type)
        {
            Transform o = transform, n = (Transform)Activator.CreateInstance(type, true);
            n.m_go = this; n.m_lp = o.m_lp; n.m_lr = o.m_lr; n.m_ls = o.m_ls; n.m_parent = o.m_parent;
            if (o.m_parent != null) o.m_parent.m_children[o.m_parent.m_children.IndexOf(o)] = n;
            foreach (var ch in o.m_children) { ch.m_parent = n; n.m_children.Add(ch); }
            o.m_children.Clear(); o.m_dead = true; m_comps[0] = n;
            return n;
        }

        public T GetComponent<T>() { foreach (var c in m_comps) if (!c.m_dead && c is T t) return t; return default; }
        public Component[] GetComponents(Type type) => m_comps.FindAll(c => !c.m_dead && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_comps) if (!c.m_dead && c is T t) results.Add(t); }
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray(); }
        internal bool Collect<T>(List<T> l, bool inactive, bool first)
        {
            if (!inactive && !activeInHierarchy) return false;
            foreach (var c in m_comps) if (!c.m_dead && c is T t) { l.Add(t); if (first) return true; }
            foreach (var ch in transform.m_children) if (ch.m_go.Collect(l, inactive, first) && first) return true;
            return false;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) { var r = t.m_go.GetComponent<T>(); if (r != null) return r; }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public bool CompareTag(string t) => m_go.CompareTag(t);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);

        internal void DestroyComponent()
        {
            if (m_dead) return;
            if (this is Transform) { m_go.DestroyGO(); return; }
            if (this is MonoBehaviour mb && mb.m_awoken)
            {
                if (mb.enabled && m_go.activeInHierarchy) mb.Message("OnDisable");
                mb.StopAllCoroutines();
                mb.Message("OnDestroy");
            }
            m_dead = true;
            m_go.m_comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_dead && m_go != null && m_go.activeInHierarchy && mb.m_awoken) mb.Message(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_dead && m_go != null && m_go.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float m_s; public WaitForSeconds(float seconds) { m_s = seconds; } }
    public class WaitForSecondsRealtime : YieldInstruction { internal float m_s; public WaitForSecondsRealtime(float time) { m_s = time; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal object m_wait;          // what the top enumerator yielded
        internal double m_until;         // resume time for WaitForSeconds(Realtime)
        internal int m_frame, m_fixed;   // frame / fixed step of the yield
        internal bool m_done;

        // Runs until the next yield that must wait; false when finished.
        internal void Run()
        {
            while (!m_done)
            {
                var e = m_stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); m_done = true; break; }
                if (!more) { m_stack.Pop(); if (m_stack.Count == 0) m_done = true; continue; }
                object y = e.Current;
                if (y is IEnumerator inner && !(y is CustomYieldInstruction)) { m_stack.Push(inner); continue; }
                m_wait = y; m_frame = Time.frameCount; m_fixed = Engine.s_fixedSteps;
                if (y is WaitForSeconds ws) m_until = Time.timeAsDouble + ws.m_s;
                else if (y is WaitForSecondsRealtime wr) m_until = Time.s_unscaled + wr.m_s;
                return;
            }
            Engine.s_coroutines.Remove(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started;

        internal void DoAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Engine.s_behaviours.Add(this);
            Message("Awake");
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        internal static MethodInfo FindMethod(Type t, string name, bool arg = false)
        {
            if (s_methods.TryGetValue((t, name + arg), out var m)) return m;
            for (int n = arg ? 1 : 0; m == null && n >= 0; n--)
                for (var b = t; m == null && b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                    foreach (var x in b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (x.Name == name && x.GetParameters().Length == n && !x.IsGenericMethodDefinition) { m = x; break; }
            return s_methods[(t, name + arg)] = m;
        }

        // Calls a Unity message by name if the script has it; exceptions are logged.
        internal object Message(string name, object arg = null)
        {
            var m = FindMethod(GetType(), name, arg != null);
            if (m == null) return null;
            try { var r = m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null); if (r is IEnumerator e && name == "Start") StartCoroutine(e); return r; }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { m_owner = this };
            if (m_go == null || !m_go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return c; }
            c.m_stack.Push(routine);
            Engine.s_coroutines.Add(c);
            c.Run();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; Engine.s_coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in Engine.s_coroutines.ToArray()) if (c.m_owner == (object)this) StopCoroutine(c); }

        public void Invoke(string methodName, float time) => Engine.s_invokes.Add(new Engine.Invocation { owner = this, method = methodName, at = Time.timeAsDouble + time, repeat = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.s_invokes.Add(new Engine.Invocation { owner = this, method = methodName, at = Time.timeAsDouble + time, repeat = repeatRate });
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { var l = new List<T>(); foreach (var o in Object.All()) if (o is T t) l.Add(t); return l.ToArray(); }
    }
}
