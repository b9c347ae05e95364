// Stand-in for SOD.Common's extensions: a game (Il2Cpp) list copied into a System list, so it can be
// walked while the game's list changes.
using System.Collections.Generic;

namespace SOD.Common.Extensions
{
    public static class Il2CppExtensions
    {
        public static List<T> ToList<T>(this Il2CppSystem.Collections.Generic.List<T> list)
        {
            var copy = new List<T>();
            if (list == null) return copy;
            foreach (var item in list) copy.Add(item);
            return copy;
        }
    }
}
