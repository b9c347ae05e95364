// Stand-in for Unity's Instantiate: a copy of a game object copies its whole tree (every child and
// component); references inside the tree point at the copies, references to other Unity objects
// stay as they are. A copy of any other object (a preset, an asset) copies its fields. As Unity
// copies what it serialises, collections, events and plain data objects held in fields are copied
// too, so the copy can be changed without touching the original.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A collection of this stand-in that copies itself, mapping each element.</summary>
    internal interface ICopyable
    {
        object CopyWith(Func<object, object> map);
    }

    internal static class Cloning
    {
        // Fields the copy sets up itself: the object's identity, its place in the tree, its life.
        private static readonly HashSet<Type> Own = new()
        {
            typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase), typeof(Il2CppSystem.Object),
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(GameObject), typeof(Transform),
        };

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The object to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object result;
            if (original is GameObject || original is Component)
            {
                var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
                var copy = Tree(source, map);
                foreach (var made in map.Values.ToList()) Remap(made, map);
                copy.name = source.name + "(Clone)";
                if (parent != null) copy.transform.SetParent(parent, false);
                Lifecycle.Sync(copy);
                result = (Object)map[original];
            }
            else
            {
                result = original.ShallowCopy();
                result.Register();
                map[original] = result;
                Remap(result, map);
                result.name = original.name + "(Clone)";
            }
            return (T)result;
        }

        private static GameObject Tree(GameObject source, Dictionary<object, object> map)
        {
            var g = (GameObject)source.ShallowCopy();
            g.Register();
            g.components = new List<Component>();
            map[source] = g;
            foreach (var c in source.components)
            {
                var copy = (Component)c.ShallowCopy();
                copy.Register();
                copy._gameObject = g;
                if (copy is Transform t)
                {
                    t._parent = null;
                    t.children = new List<Transform>();
                    g.transform = t;
                }
                if (copy is Behaviour b) b.awoken = b.running = b.started = false;
                g.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var copy = Tree(child.gameObject, map);
                copy.transform._parent = g.transform;
                g.transform.children.Add(copy.transform);
            }
            return g;
        }

        private static void Remap(object made, Dictionary<object, object> map)
        {
            for (var t = made.GetType(); t != null && t != typeof(object) && !Own.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                    var value = f.GetValue(made);
                    var copy = Copy(value, map);
                    if (!ReferenceEquals(value, copy)) f.SetValue(made, copy);
                }
        }

        /// <summary>
        /// A field's value in the copy: a Unity object inside the copied tree becomes its copy, any
        /// other Unity object stays; collections, events and plain data objects are copied, as
        /// Unity copies what it serialises.
        /// </summary>
        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value is Type || value is MemberInfo ||
                value is Il2CppSystem.Type || value.GetType().IsValueType)
                return value;
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Object) return value;
            object copy;
            switch (value)
            {
                case Events.UnityEventBase e:
                    copy = e.Copy();
                    break;
                case ICopyable c:
                    copy = c.CopyWith(v => Copy(v, map));
                    break;
                case Array a:
                    var array = (Array)a.Clone();
                    map[value] = array;
                    for (int i = 0; i < array.Length; i++) array.SetValue(Copy(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    map[value] = l;
                    foreach (var v in list) l.Add(Copy(v, map));
                    return l;
                case IDictionary dict when value.GetType().IsGenericType:
                    var d = (IDictionary)Activator.CreateInstance(value.GetType());
                    map[value] = d;
                    foreach (DictionaryEntry kv in dict) d[Copy(kv.Key, map)] = Copy(kv.Value, map);
                    return d;
                default:
                    var type = value.GetType();
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
                    {
                        var set = Activator.CreateInstance(type);
                        map[value] = set;
                        var add = type.GetMethod("Add");
                        foreach (var v in (IEnumerable)value) add.Invoke(set, new[] { Copy(v, map) });
                        return set;
                    }
                    // Other library objects are shared; the game's own plain data is copied.
                    if (type.Namespace != null && type.Namespace.StartsWith("System")) return value;
                    copy = MemberwiseClone.Invoke(value, null);
                    if (copy is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o) o.Repoint();
                    map[value] = copy;
                    Remap(copy, map);
                    return copy;
            }
            map[value] = copy;
            return copy;
        }

        private static readonly MethodInfo MemberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
