// Stand-in for the BepInEx mod loader (BepInEx.dll), which no registry serves: plugin attributes,
// the plugin base class, in-memory configuration, a log kept in memory, the BepInEx folders
// beside the host program, and a Chainloader that loads and starts the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>This stand-in starts a plugin whatever its dependencies, so that it can be run without them.</summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>The game's plugins sit beside the host program, which is the game here.</summary>
        public static string PluginPath => AppContext.BaseDirectory;
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public int Count => _entries.Count;

        /// <summary>Binding a key again returns the entry already bound, as BepInEx does.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!_entries.TryGetValue(id, out var entry)) _entries[id] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every line written by any log source, in order, as "[Level:Source] message".</summary>
        public static readonly List<string> Lines = new List<string>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Logger.Lines) Logger.Lines.Add($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads every assembly in the plugins folder, then starts each [BepInPlugin] class of those
        /// that reference BepInEx as a component of one manager object.
        /// </summary>
        public static void Start()
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            var plugins = new List<Type>();
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(file); }
                catch (Exception) { continue; }
                if (!assembly.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) continue;
                plugins.AddRange(assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            foreach (var type in plugins) ManagerObject.AddComponent(type);
        }
    }
}
