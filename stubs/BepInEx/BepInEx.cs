// Stand-in for the BepInEx plugin loader: plugin attributes and base class, Paths, the
// Chainloader's plugin list and loading, a .cfg config file and log sources that print to stdout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Creates the plugin, lists it under its GUID and calls its Awake, as the loader does.
        /// The caller loads a plugin's dependencies before it.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            plugin.name = meta.Name;
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
            plugin.SendMessage("Awake");
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here changes only this object and writes nothing, unlike BepInEx, whose
        /// entries save the file when set by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>One .cfg file: "[Section]" headers and "Key = value" lines. A bound key missing
    /// from the file is written with its default.</summary>
    public class ConfigFile
    {
        readonly string _path;

        public ConfigFile(string path) { _path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            string current = null;
            int sectionAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("[")) { current = l.Trim('[', ']'); if (current == section) sectionAt = i; continue; }
                int eq = l.IndexOf('=');
                if (current != section || l.StartsWith("#") || eq < 0 || l.Substring(0, eq).Trim() != key) continue;
                try { return new ConfigEntry<T> { Value = (T)Convert.ChangeType(l.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture) }; }
                catch (FormatException) { return new ConfigEntry<T> { Value = defaultValue }; }
            }

            // Every default is written lowercased, strings included; BepInEx keeps the case of
            // string values.
            string[] entry = { "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture).ToLowerInvariant(), "" };
            if (sectionAt < 0) { lines.Add("[" + section + "]"); lines.Add(""); sectionAt = lines.Count - 1; }
            lines.InsertRange(sectionAt + 1, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data) { System.Console.WriteLine("[" + level + ": " + _name + "] " + data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }
    }
}
