// Stand-in for BepInEx's plug-in model: the BepInPlugin/BepInDependency attributes, PluginInfo,
// Paths, BasePlugin (BepInEx.Unity.IL2CPP) and the IL2CPPChainloader that holds the installed
// plug-ins by GUID.
//
// The host loads plug-ins with IL2CPPChainloader.Instance.LoadPlugin(type): it reads the type's
// [BepInPlugin], makes the instance (a BasePlugin gets its Log and Config), lists it in
// Instance.Plugins under its GUID, then calls Load(). AddPlugin lists an installed plug-in that
// has no plug-in class of its own to make. Config files go under Paths.ConfigPath, which the
// host may set first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                           ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin].");
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();

        /// <summary>The installed plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Makes the plug-in of this type, lists it by GUID, and calls Load on a BasePlugin.</summary>
        public PluginInfo LoadPlugin(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                           ?? throw new ArgumentException($"{pluginType.Name} has no [BepInPlugin].");
            var instance = Activator.CreateInstance(pluginType, true);
            var info = AddPlugin(metadata, instance, pluginType.Assembly.Location);
            if (instance is BasePlugin plugin) plugin.Load();
            return info;
        }

        /// <summary>Lists an installed plug-in by its GUID.</summary>
        public PluginInfo AddPlugin(BepInPlugin metadata, object instance, string location)
        {
            var info = new PluginInfo { Metadata = metadata, Instance = instance, Location = location };
            Plugins[metadata.GUID] = info;
            return info;
        }
    }
}
