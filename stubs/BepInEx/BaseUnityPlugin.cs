// Stand-in for the plug-in loader (BepInEx): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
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
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string TypeName { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    // Folders the loader works with; Chainloader.Start sets them.
    public static partial class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // A plug-in: a MonoBehaviour with its loader info, a log source named after it and its config file
    // (<config folder>/<GUID>.cfg). All three are ready before the plug-in's Awake runs.
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info;
        ManualLogSource logger;
        ConfigFile config;

        /// <summary>
        /// Each of these three is built on first use in this stub. BepInEx sets Info, Logger and
        /// Config in the plug-in's constructor, and it registers the log source with its global
        /// logger, which this stub does not do.
        /// </summary>
        public PluginInfo Info => info ??= Chainloader.StubInfoFor(this);
        public ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
        public ConfigFile Config => config ??= ConfigFile.StubOpen(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), Info.Metadata);
    }
}
