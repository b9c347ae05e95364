// Stand-in for SOD.Common's plug-in detection: looks the plug-ins up in BepInEx's chainloader by GUID.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SOD.Common.Lib
{
    public static class PluginDetection
    {
        public static bool IsPluginLoaded(string guid) => IL2CPPChainloader.Instance.Plugins.ContainsKey(guid);

        public static bool TryGetPluginInfo(string guid, out PluginInfo info)
            => IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out info);

        /// <summary>The value of a plug-in's setting; throws when the plug-in or the setting is not there.</summary>
        public static T GetPluginConfigEntryValue<T>(string guid, string section, string key)
        {
            if (!TryGetPluginInfo(guid, out var info)) throw new InvalidOperationException($"Plugin {guid} is not loaded.");
            ConfigFile config = (info.Instance as BasePlugin)?.Config
                                ?? throw new InvalidOperationException($"Plugin {guid} has no config.");
            if (!InFile(config.ConfigFilePath, section, key))
                throw new InvalidOperationException($"Plugin {guid} has no setting {section}.{key}.");
            // The setting is there, so binding it hands back its entry (or binds the stored value).
            return config.Bind(section, key, default(T)).Value;
        }

        /// <summary>Whether the config file holds the key under the section (bound settings are saved there).</summary>
        private static bool InFile(string path, string section, string key)
        {
            if (!File.Exists(path)) return false;
            string at = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) at = line.Substring(1, line.Length - 2).Trim();
                else if (at == section && !line.StartsWith("#") && line.IndexOf('=') is > 0 and var eq
                         && line.Substring(0, eq).Trim() == key) return true;
            }
            return false;
        }
    }
}
