// Stand-in for the BepInEx loader (BepInEx, BepInEx.Bootstrap): plug-in base class, attributes, paths and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = new System.Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public System.Version MinimumVersion { get; }
    }

    /// <summary>A loaded (or, set by the host, merely installed) plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As the loader does: the plug-in is wired up when constructed, so Awake already sees Logger, Config and Info.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            }
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads one plug-in: adds it to the loader's object, so its Awake runs.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
            }
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        /// <summary>Destroys the loaded plug-ins (their OnDestroy runs) and forgets every plug-in.</summary>
        public static void Unload()
        {
            if (manager != null)
            {
                UnityEngine.Object.DestroyImmediate(manager);
            }
            manager = null;
            PluginInfos.Clear();
        }
    }
}
