// Stand-in for BepInEx (not the real loader): plug-in attributes, the base plug-in, the chainloader and the log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are discarded, and LoadPlugins never orders or checks dependencies.
        /// BepInEx's chainloader sorts plugins by them and skips one whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Logger = new ManualLogSource(meta.Name);
            // The path is relative to the working directory here, where BepInEx resolves it under
            // its own config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), false, meta);
            if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)) info.Instance = this;
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void LoadPlugins(params Type[] pluginTypes)
        {
            foreach (Type t in pluginTypes)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(t + " has no [BepInPlugin]");
                PluginInfos[meta.GUID] = new PluginInfo();
                new GameObject(meta.Name).AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Console.Out.Flush();
        }
    }
}
