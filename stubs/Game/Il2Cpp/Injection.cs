// Stand-in for Il2CppInterop's class injection and attributes: a managed class needs no
// registering here, so RegisterTypeInIl2Cpp only notes the type; HideFromIl2Cpp marks members
// kept out of the injected class and changes nothing.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field |
                    AttributeTargets.Event | AttributeTargets.Constructor)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
