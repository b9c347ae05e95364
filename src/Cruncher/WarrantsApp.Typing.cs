using Il2CppInterop.Runtime.Attributes;

namespace DetectiveRoutine.Cruncher
{
    public partial class WarrantsApp
    {
        /// <summary>
        /// Keys are read only while the player types here; the search field's own focus is
        /// checked by the caller.
        /// </summary>
        [HideFromIl2Cpp]
        private bool Typing() => CruncherTyping.Typing(this);
    }
}
