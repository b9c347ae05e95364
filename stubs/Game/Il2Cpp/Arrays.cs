// Stand-in for Il2CppInterop's arrays (Il2CppInterop.Runtime.InteropTypes.Arrays): what Unity and
// the game hand back as arrays (FindObjectsOfTypeAll, GetComponentsInChildren, List.ToArray).
// They index, count and enumerate, so LINQ runs on them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] items;

        /// <summary>
        /// Unlike Il2CppInterop, which copies elements into a native array, this stub keeps the
        /// passed array itself, so writes through the indexer reach the caller's array.
        /// </summary>
        public Il2CppArrayBase(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] items) : base(items) { }

        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new(items);
    }
}
