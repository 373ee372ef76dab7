// Stand-in for the mod loader BepInEx 5 (BepInEx.dll): the plug-in base class and attributes, the
// log source, the chainloader that loads a plug-in type the way the loader does, and Paths.
// Plain working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }

    /// <summary>The loader's folders; the host sets ConfigPath to a folder of its choosing.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>
        /// Loads a plug-in type as the loader does: on the manager object, so Awake runs, with its
        /// GUID and metadata entered in PluginInfos.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(type + " has no BepInPlugin attribute");
            if (!manager) { manager = new GameObject("BepInEx_Manager"); PluginInfos.Clear(); }
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>Writes "[Level: Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + (level + ":").PadRight(8) + SourceName + "] " + data);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
