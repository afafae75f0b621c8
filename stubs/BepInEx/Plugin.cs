// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: the plug-in
// base class, its attribute and info, the loaded plug-ins and the folders. The host sets the folders
// and creates each plug-in; the constructor does the rest, as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>Null when the text isn't a version number.</summary>
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>Reads the type's [BepInPlugin]; a plug-in without one can't be loaded.</summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string CachePath { get; set; }

        /// <summary>Sets every folder from the game's folder, as the loader does at start.</summary>
        public static void SetGameRoot(string gameFolder)
        {
            BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by its GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
