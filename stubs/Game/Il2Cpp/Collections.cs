// Stand-in for the game's Il2Cpp collections (Il2CppSystem.Collections.Generic List, Dictionary,
// HashSet, KeyValuePair): plain collections underneath, enumerated by foreach or an explicit
// Enumerator (MoveNext/Current) as Il2Cpp code does.
using System;
using SysGeneric = System.Collections.Generic;

namespace Il2CppSystem
{
    /// <summary>Il2Cpp's view of a type, as GetIl2CppType returns it.</summary>
    public class Type : Object
    {
        private readonly System.Type _type;
        public Type(System.Type type) { _type = type; }
        public string Name => _type.Name;
        public string FullName => _type.FullName;
        public override string ToString() => _type.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, UnityEngine.ICopyable
    {
        internal readonly SysGeneric.List<T> items;

        public List() { items = new SysGeneric.List<T>(); }

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public int RemoveAll(Predicate<T> match) => items.RemoveAll(match);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public T Find(Predicate<T> match) => items.Find(match);
        public bool Exists(Predicate<T> match) => items.Exists(match);
        public void Sort(Comparison<T> comparison) => items.Sort(comparison);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> ToArray() => new(items.ToArray());

        object UnityEngine.ICopyable.CopyWith(Func<object, object> map)
        {
            var copy = new List<T>();
            foreach (var item in items) copy.items.Add((T)map(item));
            return copy;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public class Enumerator : Object
        {
            private readonly SysGeneric.List<T> _items;
            private int _index = -1;

            public Enumerator(List<T> list) { _items = list.items; }

            public T Current => _index >= 0 && _index < _items.Count ? _items[_index] : default;
            /// <summary>
            /// The enumerator reads the live list and has no version check, so adding to or
            /// removing from the list inside a foreach does not throw here; the .NET List&lt;T&gt;
            /// enumerator, which the Il2CppSystem one mirrors, throws InvalidOperationException on
            /// the next MoveNext.
            /// </summary>
            public bool MoveNext() => ++_index < _items.Count;
        }
    }

    /// <summary>
    /// This is a class here, so a pair can be null. The .NET KeyValuePair, which the Il2CppSystem
    /// one mirrors, is a struct.
    /// </summary>
    public class KeyValuePair<TKey, TValue> : Object
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object, UnityEngine.ICopyable
    {
        internal readonly SysGeneric.Dictionary<TKey, TValue> items = new();

        public int Count => items.Count;

        public TValue this[TKey key]
        {
            get => items[key];
            set => items[key] = value;
        }

        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public void Clear() => items.Clear();
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);

        object UnityEngine.ICopyable.CopyWith(Func<object, object> map)
        {
            var copy = new Dictionary<TKey, TValue>();
            foreach (var pair in items) copy.items[(TKey)map(pair.Key)] = (TValue)map(pair.Value);
            return copy;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public class Enumerator : Object
        {
            private readonly SysGeneric.List<SysGeneric.KeyValuePair<TKey, TValue>> _pairs;
            private int _index = -1;

            /// <summary>
            /// The pairs are copied when enumeration starts, so adding entries inside a foreach
            /// neither throws nor shows up in the loop; the .NET Dictionary enumerator throws
            /// InvalidOperationException after an add.
            /// </summary>
            public Enumerator(Dictionary<TKey, TValue> dictionary) { _pairs = new(dictionary.items); }

            /// <summary>
            /// Outside the pairs this gives null, where the struct version gives a default pair.
            /// </summary>
            public KeyValuePair<TKey, TValue> Current =>
                _index >= 0 && _index < _pairs.Count ? new(_pairs[_index].Key, _pairs[_index].Value) : null;
            public bool MoveNext() => ++_index < _pairs.Count;
        }
    }

    public class HashSet<T> : Object, UnityEngine.ICopyable
    {
        internal readonly SysGeneric.HashSet<T> items = new();

        public int Count => items.Count;

        public bool Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);

        object UnityEngine.ICopyable.CopyWith(Func<object, object> map)
        {
            var copy = new HashSet<T>();
            foreach (var item in items) copy.items.Add((T)map(item));
            return copy;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public class Enumerator : Object
        {
            private readonly SysGeneric.List<T> _items;
            private int _index = -1;

            /// <summary>
            /// The items are copied when enumeration starts, so changing the set inside a foreach
            /// does not throw, unlike the .NET HashSet enumerator.
            /// </summary>
            public Enumerator(HashSet<T> set) { _items = new(set.items); }

            public T Current => _index >= 0 && _index < _items.Count ? _items[_index] : default;
            public bool MoveNext() => ++_index < _items.Count;
        }
    }
}
