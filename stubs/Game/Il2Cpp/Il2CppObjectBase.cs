// Stand-in for Il2CppInterop's wrapper base: every game and Unity object has a stable Pointer
// (a number given out once per object) and casts with TryCast/Cast.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;

        public IntPtr Pointer { get; private set; }

        public Il2CppObjectBase() { Pointer = NewPointer(); }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        }

        /// <summary>A fresh pointer, for objects made through their (IntPtr) constructor.</summary>
        public static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 8));

        /// <summary>A copy (Unity's Instantiate) is another object, so it gets a pointer of its own.</summary>
        internal void Repoint() => Pointer = NewPointer();

        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new Type(GetType());
    }
}
