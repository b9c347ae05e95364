// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject and Transform. Components live on game objects; the host
// (Unity.Frames) calls Update on every live behaviour each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        public static void Destroy(Object obj) { if (obj != null) obj.OnDestroyed(); }
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void OnDestroyed() { destroyed = true; }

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
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            Attach(t);
            transform = t;
        }

        public Transform transform { get; private set; }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            if (c.name == "") c.name = name;
            components.Add(c);
        }
    }

    public class Transform : Component
    {
        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }
    }
}
