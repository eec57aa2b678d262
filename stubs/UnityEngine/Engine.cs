// Stand-in for the Unity engine's player loop: MonoBehaviour messages (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), a simulated clock, Instantiate with
// references inside the copy pointed at the copies, and Destroy with and without delay.
// Engine.Step is the stand-in-only call that advances the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        sealed class Messages { public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy; public int Order; }
        static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        static readonly List<(MonoBehaviour target, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        /// <summary>Exceptions thrown by messages; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Hooks the stand-in game adds to each fixed step (before and after the behaviours).</summary>
        public static event Action BeforeFixedUpdate, AfterFixedUpdate;

        static Messages Of(Type type)
        {
            if (messages.TryGetValue(type, out var m)) return m;
            m = new Messages();
            foreach (FieldInfo f in typeof(Messages).GetFields())
            {
                if (f.FieldType != typeof(MethodInfo)) continue;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(f.Name, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null) { f.SetValue(m, method); break; }
                }
            }
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
            m.Order = order?.order ?? 0;
            return messages[type] = m;
        }

        static void Call(MonoBehaviour b, MethodInfo method)
        {
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Errors.Add(e.InnerException); Debug.LogException(e.InnerException); }
        }

        static bool Runs(MonoBehaviour b) => b && b.isEnabled && b.gameObject.activeInHierarchy && b.gameObject.IsLive;

        static readonly List<Collider> colliders = new List<Collider>();
        internal static IEnumerable<Collider> Colliders() { colliders.RemoveAll(c => !c); return colliders.Where(c => c.gameObject.IsLive).ToList(); }

        internal static void Added(Component c)
        {
            if (c is Collider col) colliders.Add(col);
            if (c is ParticleSystem && !c.gameObject.GetComponent<ParticleSystemRenderer>()) c.gameObject.AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour b && c.gameObject.IsLive) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!live.Contains(b)) live.Add(b);
            if (!b.gameObject.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; Call(b, Of(b.GetType()).Awake); }
            if (b && b.isEnabled) Call(b, Of(b.GetType()).OnEnable);
        }

        internal static void EnabledChanged(Behaviour c)
        {
            if (!(c is MonoBehaviour b) || !b.gameObject.IsLive || !b.gameObject.activeInHierarchy) return;
            if (b.isEnabled) { if (!b.awoken) { Wake(b); return; } Call(b, Of(b.GetType()).OnEnable); }
            else Call(b, Of(b.GetType()).OnDisable);
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            if (!go.IsLive || wasActive == go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.transform.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!b.gameObject.activeInHierarchy && go.activeInHierarchy) continue;
                if (go.activeInHierarchy) Wake(b);
                else if (b.isEnabled && b.awoken) Call(b, Of(b.GetType()).OnDisable);
            }
        }

        internal static void Reparented(GameObject go, bool wasActive)
        {
            if (!go.IsLive) return;
            foreach (MonoBehaviour b in go.transform.GetComponentsInChildren<MonoBehaviour>(true))
                if (!b.awoken || !live.Contains(b)) Wake(b);
        }

        public static void Destroy(Object o, float delay)
        {
            if (!o) return;
            doomed.Add((o, Time.time + delay));
        }

        public static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                go.destroyed = true;
                return;
            }
            if (o is Transform t) { DestroyNow(t.gameObject); return; }
            if (o is MonoBehaviour b && b.awoken && b.gameObject.IsLive)
            {
                if (b.isEnabled && b.gameObject.activeInHierarchy) Call(b, Of(b.GetType()).OnDisable);
                Call(b, Of(b.GetType()).OnDestroy);
            }
            if (o is Component c2) c2.gameObject.components.Remove(c2);
            o.destroyed = true;
            if (o is MonoBehaviour m) live.Remove(m);
        }

        internal static void Schedule(MonoBehaviour b, string method, float delay) => invokes.Add((b, method, Time.time + delay));

        /// <summary>Stand-in only: advances the game by the given time in fixed frames of Time.fixedDeltaTime.</summary>
        public static void Step(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Tick();
        }

        static IEnumerable<MonoBehaviour> Ordered() => live.ToList().OrderBy(b => Of(b.GetType()).Order);

        static void Tick()
        {
            // Each tick is one fixed frame: deltaTime equals fixedDeltaTime and FixedUpdate runs
            // exactly once per Update. Unity runs FixedUpdate zero or more times per rendered
            // frame, depending on the elapsed time.
            Time.deltaTime = Time.fixedDeltaTime;
            Time.time += Time.fixedDeltaTime;
            foreach (MonoBehaviour b in Ordered()) if (Runs(b) && !b.started) { b.started = true; Call(b, Of(b.GetType()).Start); }
            BeforeFixedUpdate?.Invoke();
            foreach (MonoBehaviour b in Ordered()) if (Runs(b) && b.started) Call(b, Of(b.GetType()).FixedUpdate);
            AfterFixedUpdate?.Invoke();
            foreach (MonoBehaviour b in Ordered()) if (Runs(b) && b.started) Call(b, Of(b.GetType()).Update);
            foreach (var call in invokes.Where(x => x.at <= Time.time).ToList())
            {
                invokes.Remove(call);
                if (call.target) Call(call.target, call.target.GetType().GetMethod(call.method, Any));
            }
            foreach (MonoBehaviour b in Ordered()) if (Runs(b) && b.started) Call(b, Of(b.GetType()).LateUpdate);
            foreach (var d in doomed.Where(x => x.at <= Time.time + 1e-4f).ToList()) { doomed.Remove(d); DestroyNow(d.target); }
            Input.EndFrame();
        }

        /// <summary>Stand-in only: every live behaviour of a type (the game's own scene queries go through this).</summary>
        public static IEnumerable<T> Live<T>() where T : MonoBehaviour => live.OfType<T>().Where(b => b && b.gameObject.IsLive).ToList();

        static readonly HashSet<GameObject> persistent = new HashSet<GameObject>();
        /// <summary>Stand-in only: keeps a root object when the scene is cleared (Unity's DontDestroyOnLoad).</summary>
        public static void Persist(GameObject go) => persistent.Add(go);
        /// <summary>Stand-in only: ends the scene, as a stage change does: every live root object that is not kept is destroyed.</summary>
        public static void ClearScene()
        {
            var roots = live.Select(b => b ? b.transform.root.gameObject : null).Concat(colliders.Select(c => c ? c.transform.root.gameObject : null))
                .Where(g => g && g.IsLive && !persistent.Contains(g)).Distinct().ToList();
            foreach (GameObject g in roots) DestroyNow(g);
            doomed.Clear(); invokes.Clear();
        }

        /// <summary>Stand-in only: a prefab root, inert until instantiated.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { isPrefab = true };
        public static void MarkPrefab(GameObject go, bool prefab) => go.isPrefab = prefab;

        internal static GameObject Primitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Sphere gets a SphereCollider, Capsule a CapsuleCollider and every other shape a
            // BoxCollider. Unity gives Cylinder a CapsuleCollider and gives Plane and Quad a
            // MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>().radius = 0.5f;
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        // ---- Instantiate ----------------------------------------------------------------------

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is GameObject go) return CloneTree(go, parent, worldPositionStays, true);
            if (original is Component c)
            {
                var copy = CloneTree(c.gameObject, parent, worldPositionStays, true);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            return original.CloneAsset();
        }

        /// <summary>Stand-in only: copies a hierarchy; a live copy wakes its behaviours, a prefab copy stays inert.</summary>
        public static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, bool liveCopy)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyNode(original, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent != null)
            {
                Vector3 p = root.transform.localPosition; Quaternion r = root.transform.localRotation;
                root.transform.SetParent(parent, false);
                if (worldPositionStays) { root.transform.position = p; root.transform.rotation = r; }
            }
            root.isPrefab = parent == null && !liveCopy;
            if (root.IsLive)
                foreach (MonoBehaviour b in root.transform.GetComponentsInChildren<MonoBehaviour>(true)) Wake(b);
            return root;
        }

        static GameObject CopyNode(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            // The copy keeps the source's name, while Unity's Instantiate adds "(Clone)" to the
            // name of the copied root.
            var copy = new GameObject(source.name) { active = source.active, layer = source.layer, tag = source.tag, isPrefab = true };
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObject = copy;
                if (c is Behaviour b) ((Behaviour)made).isEnabled = b.isEnabled;
                copy.components.Add(made);
                if (made is Collider col) colliders.Add(col);
                map[c] = made; pairs.Add((c, made));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject sub = CopyNode(child.gameObject, map, pairs);
                sub.isPrefab = false;
                sub.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static bool Serialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Any | BindingFlags.DeclaredOnly)) yield return f;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (!Serialized(f)) continue;
                if (Value(f.GetValue(from), f.FieldType, map, out object v)) f.SetValue(to, v);
            }
        }

        /// <summary>Copies a serialized value as Unity does: references into the copied hierarchy point at the copies.</summary>
        static bool Value(object v, Type declared, Dictionary<object, object> map, out object result)
        {
            result = v;
            // A null field stays null in the copy. Unity's serializer has no null for fields of
            // its own serializable classes and gives the copy a new empty instance instead.
            if (v == null) return true;
            Type t = v.GetType();
            if (v is Object o) { result = map.TryGetValue(o, out object m) ? m : o; return true; }
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { Value(a.GetValue(i), t.GetElementType(), map, out object e); copy.SetValue(e, i); }
                result = copy; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) { Value(e, t.GetGenericArguments()[0], map, out object x); list.Add(x); }
                result = list; return true;
            }
            if (t.IsValueType)
            {
                object boxed = v;
                // Any struct is copied field by field, private and non-serialized fields included.
                // Unity copies only the serialized fields of structs marked Serializable.
                foreach (FieldInfo f in Fields(t)) if (!f.IsStatic && Value(f.GetValue(boxed), f.FieldType, map, out object x)) f.SetValue(boxed, x);
                result = boxed; return true;
            }
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t))
            {
                object copy = Activator.CreateInstance(t, true);
                CopyFields(v, copy, map);
                result = copy; return true;
            }
            return false;
        }

        /// <summary>A copy of a non-scene object (material, mesh, scriptable object): every field copied, arrays cloned.</summary>
        internal static Object CopyObject(Object source)
        {
            var copy = (Object)Activator.CreateInstance(source.GetType(), true);
            // Every instance field is copied, serialized or not, and reference fields other than
            // arrays keep pointing at the same objects. Unity's Instantiate of an asset copies
            // only its serialized data and adds "(Clone)" to the copy's name.
            foreach (FieldInfo f in Fields(source.GetType()).Concat(typeof(Object).GetFields(Any)))
            {
                if (f.IsStatic || f.IsInitOnly || (f.DeclaringType == typeof(Object) && f.Name == "id")) continue;
                object v = f.GetValue(source);
                if (v is Array a) v = a.Clone();
                f.SetValue(copy, v);
            }
            copy.destroyed = false;
            return copy;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
