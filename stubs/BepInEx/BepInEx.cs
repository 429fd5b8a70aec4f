// Stand-in for the mod loader (BepInEx): the plugin base class with its config file and log, the
// plugin attributes, the list of loaded plugins and the config folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class PluginInfo {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>A plugin is listed under its GUID as the loader creates it.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
            Bootstrap.Chainloader.PluginInfos[info.GUID] = new PluginInfo { Instance = this };
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}
