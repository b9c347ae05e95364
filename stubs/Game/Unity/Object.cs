// Stand-in for UnityEngine's object model: Object (with Unity's null check, Destroy, Instantiate
// and the object finders), ScriptableObject, Component, Behaviour, MonoBehaviour, GameObject and
// Transform. Every live object sits in one registry; components live on game objects, which form a
// tree through their transforms. The host (UnityEngine.Frames) calls Awake/Start/Update.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        // Every live object, in the order made; destroyed ones are dropped now and then.
        internal static readonly List<Object> live = new();
        private static int _dead;

        public Object() { live.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { live.Add(this); }

        private string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        /// <summary>Objects of type T that are still alive, in the order they were made.</summary>
        internal static IEnumerable<T> Live<T>() => live.Where(o => !o.destroyed).OfType<T>();

        // Destroy takes effect at once here (Unity waits for the end of the frame), as
        // DestroyImmediate does.
        public static void Destroy(Object obj) { if (obj != null) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.DestroyNow(); }

        internal virtual void DestroyNow() => Forget();

        internal void Forget()
        {
            if (destroyed) return;
            destroyed = true;
            if (++_dead > 64 && _dead > live.Count / 2)
            {
                live.RemoveAll(o => o.destroyed);
                _dead = 0;
            }
        }

        // There are no scene loads here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => Cloning.Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Cloning.Instantiate(original, parent);

        /// <summary>Live game objects and components of type T on active game objects.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => new(Live<T>().Where(o => o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => false,
            }).ToArray());

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>A copy made by Instantiate is a new object: a pointer of its own, registered.</summary>
        internal void Register()
        {
            Repoint();
            destroyed = false;
            live.Add(this);
        }

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    // Kept on the object; nothing here unloads or saves objects, so they change nothing.
    public enum HideFlags { None, DontUnloadUnusedAsset, HideAndDontSave }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal GameObject _gameObject;

        /// <summary>
        /// The game object this sits on. A component made with new and never added anywhere gets a
        /// game object of its own the first time it is asked, as every Unity component has one.
        /// </summary>
        public GameObject gameObject => _gameObject ??= GameObject.Around(this);
        public Transform transform => gameObject.transform;

        // A component's name is its game object's.
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
            => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) Lifecycle.Stop(b);
            _gameObject?.components.Remove(this);
            Forget();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null) Lifecycle.Sync(this);
            }
        }

        // Where the behaviour is in its life: Awake called, OnEnable called (and no OnDisable
        // since), Start called.
        internal bool awoken, running, started;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>The game object of a component that was made on its own.</summary>
        internal static GameObject Around(Component bare)
        {
            var go = bare is Transform t ? new GameObject(bare.GetType().Name, t) : new GameObject(bare.GetType().Name);
            if (!(bare is Transform)) go.Attach(bare);
            return go;
        }

        private GameObject(string name, Transform own)
        {
            this.name = name;
            transform = own;
            Attach(own);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy
            => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Lifecycle.Sync(this);
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Makes the component through its (IntPtr) constructor when it has one, as an injected
        /// class is made, else through its parameterless one. A transform replaces the one there.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var withPointer = type.GetConstructor(new[] { typeof(IntPtr) });
            var c = withPointer != null
                ? (Component)withPointer.Invoke(new object[] { Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer() })
                : (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                var old = transform;
                t.TakeOver(old);
                components[components.IndexOf(old)] = t;
                t._gameObject = this;
                transform = t;
                old.Forget();
            }
            else Attach(c);
            Lifecycle.Sync(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponents<T>() => new(components.OfType<T>().ToArray());

        public T GetComponentInChildren<T>(bool includeInactive = false)
            => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
            => new(Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray());

        /// <summary>This object and everything under it, depth first; inactive ones only if asked.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var b in components.OfType<Behaviour>().ToList()) Lifecycle.Stop(b);
            transform.parent?.children.Remove(transform);
            transform._parent = null;
            foreach (var c in components.ToList()) c.Forget();
            Forget();
        }
    }

    public class Transform : Component
    {
        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        internal Transform _parent;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            // A transform cannot go under itself or anything under it.
            for (var p = parent; p != null; p = p._parent)
                if (ReferenceEquals(p, this)) return;
            var at = position;
            var turned = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = at;
                rotation = turned;
            }
            Lifecycle.Sync(gameObject);
        }

        /// <summary>A transform added in place of another takes its place in the tree.</summary>
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            _parent = old._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children = old.children;
            foreach (var c in children) c._parent = this;
            old._parent = null;
            old.children = new();
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>A descendant by path of names ("A/B/C"), inactive ones included; null if none.</summary>
        public Transform Find(string path)
        {
            var at = this;
            foreach (var step in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == step);
                if (at == null) return null;
            }
            return at;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var s = lossyScale;
            var p = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(s.x == 0 ? 0 : p.x / s.x, s.y == 0 ? 0 : p.y / s.y, s.z == 0 ? 0 : p.z / s.z);
        }
    }
}
