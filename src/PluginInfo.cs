/*
 * Compile-time constants identifying the plugin: a unique identifier, a display name and a version
 * string.
 */
namespace DetectiveRoutine
{
    public static class PluginInfo
    {
        public const string Guid = "melvaro.detectiveroutine";
        public const string Name = "Detective Routine";
        public const string Version = "1.4.0";
    }
}
