// Stand-in for UnityEngine (engine): objects, game objects, components and the scene they live in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects here get none of the engine's messages: adding a component runs only its Attached
    /// hook, and SetActive, Destroy and Instantiate call nothing like Awake, OnEnable or OnDestroy,
    /// while pending destroys wait until the host calls EndFrame rather than running on their own
    /// after each frame as in Unity.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object : Il2CppSystem.Object
    {
        static int _nextId;
        int _id = System.Threading.Interlocked.Increment(ref _nextId);
        string _name = "";
        internal bool Destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        // A copy is a new object with its own id.
        internal void Renumber() => _id = System.Threading.Interlocked.Increment(ref _nextId);
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Destroyed;
        public override int GetHashCode() => _id;

        // Destruction happens at the end of the frame, as in the engine.
        static readonly List<(Object obj, float at)> _pending = new List<(Object, float)>();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Gone(obj)) _pending.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { if (!Gone(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { Destroyed = true; }

        // Called by the host after each frame.
        internal static void EndFrame()
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                var (o, at) = _pending[i];
                if (at > Time.time) continue;
                _pending.RemoveAt(i--);
                if (!Gone(o)) o.DestroyNow();
            }
        }

        /// <summary>
        /// Given an object below the root, this stub sets KeepOnLoad on the whole root hierarchy,
        /// where Unity only warns and keeps nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.KeepOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.Components)
                    if (c is T t && !c.Destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(null);
            // This returns the clone's first live component of that type, so with two of one type
            // on an object it can be the copy of the other one, unlike Unity, which returns the
            // copy of the given component.
            if (original is Component c) return c.gameObject.Clone(null).GetComponent(c.GetType()) as T;
            // Objects other than game objects and components are copied field by field, so their
            // lists and arrays stay shared with the original, unlike Unity, which gives the copy
            // its own serialized ones.
            var copy = (T)original.MemberwiseClone();
            copy.Renumber();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => (ScriptableObject)Activator.CreateInstance(type.Managed);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        Component Attach(Component c)
        {
            c.Go = this;
            Components.Add(c);
            c.Attached();
            return c;
        }

        internal static Component Make(Type type)
        {
            var ctor = type.GetConstructor(Type.EmptyTypes);
            return (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, IntPtr.Zero));
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach(Make(type));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in Components) if (!c.Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.Managed);
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in Tree(includeInactive)) { var c = go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
            => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // This object and every object below it, depth first.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (Destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in Components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            All.Remove(this);
            base.DestroyNow();
        }

        // References to objects inside the copied hierarchy point to their copies, as Instantiate does.
        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = Clone(parent, map);
            // A list or array gets a new instance only when it holds objects of the copied
            // hierarchy; other lists, and references nested inside other values, stay shared with
            // the original, where Unity gives each copy its own serialized data.
            foreach (var made in map.Values)
                if (made is Component cc && made is not Transform)
                    for (var type = cc.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                            if (Remapped(f.GetValue(cc), map, out var to)) f.SetValue(cc, to);
            return copy;
        }

        static bool Remapped(object value, Dictionary<Object, Object> map, out object to)
        {
            to = value;
            if (value is Object o) return map.TryGetValue(o, out var m) && (to = m) != null;
            if (value is not System.Collections.IList list || list.Count == 0 || !list.Cast<object>().Any(x => x is Object xo && map.ContainsKey(xo))) return false;
            var fresh = value is Array a ? (System.Collections.IList)a.Clone() : (System.Collections.IList)Activator.CreateInstance(value.GetType(), list);
            for (int i = 0; i < fresh.Count; i++) if (fresh[i] is Object xo && map.TryGetValue(xo, out var xm)) fresh[i] = xm;
            to = fresh;
            return true;
        }

        GameObject Clone(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name + (parent == null ? "(Clone)" : ""));
            copy.layer = layer; copy._active = _active;
            copy.transform.SetParent(parent, false);
            var t = transform; var ct = copy.transform;
            if (parent == null) ct.SetPositionAndRotation(t.position, t.rotation); else { ct.localPosition = t.localPosition; ct.localRotation = t.localRotation; }
            ct.localScale = t.localScale;
            map[this] = copy;
            map[t] = ct;
            foreach (var c in Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var cc = (Component)c.CopyForClone();
                cc.Renumber();
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in t.Children.ToArray()) child.gameObject.Clone(ct, map);
            return copy;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject Go;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Go;
        public Transform transform => Go?.transform;
        public override string name { get => Go?.name; set { if (Go != null) Go.name = value; } }

        public T GetComponent<T>() => Go.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => Go.GetComponent(type);
        public T[] GetComponents<T>() => Go.GetComponents<T>();
        public T GetComponentInChildren<T>() => Go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Go.GetComponentInChildren<T>(includeInactive);
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>() => Go.GetComponentsInChildren<T>();
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => Go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Go.GetComponentInParent<T>();

        internal virtual object CopyForClone() => MemberwiseClone();
        internal virtual void Attached() { }

        internal override void DestroyNow()
        {
            if (this is Transform && !Go.Destroyed) return;
            Go.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && Go != null && Go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
