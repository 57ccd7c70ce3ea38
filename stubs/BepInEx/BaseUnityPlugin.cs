// Stand-in for BepInEx's BaseUnityPlugin, BepInPlugin, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in class: its GUID, its name and its version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    /// <summary>What is known about a loaded plug-in: its attribute and the path of its assembly.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public string Location { get; }

        public PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }
    }

    /// <summary>The folders of the game's BepInEx install. The host sets ConfigPath.</summary>
    public static class Paths
    {
        /// <summary>
        /// The setter is public here, while in BepInEx only BepInEx itself sets ConfigPath.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plug-in's behaviour. On creation it reads its [BepInPlugin] and gets a logger named after
    /// the plug-in and a config file at Paths.ConfigPath/GUID.cfg.</summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(metadata, GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}
