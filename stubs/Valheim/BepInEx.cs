/*
 * Stand-in for the plug-in loader (BepInEx) that starts the add-on inside the game, and for the
 * one member of its Harmony fork (UnpatchSelf) that the add-on calls, handed on to Lib.Harmony.
 * Plug-ins are loaded in the order given, the settings file is read, never written, and log lines
 * are printed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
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
        /// <summary>
        /// The dependency is ignored here: plug-ins load in the order handed to Chainloader.Start.
        /// BepInEx instead sorts them by their declared dependencies and skips a plug-in whose
        /// required dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(metadata.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the given plug-in types, in order, onto one new manager object.</summary>
        public static void Start(params Type[] plugins)
        {
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var type in plugins)
            {
                var instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = instance };
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public sealed class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it and writes it into the
        /// settings file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
    }

    public sealed class ConfigEntry<T>
    {
        private T value;
        public ConfigDescription Description { get; internal set; }
        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, unlike BepInEx's ConfigEntry, which raises
            // it when a set changes the value.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    /// <summary>Reads "[Section]" and "Key = Value" lines; a key the file lacks keeps its default.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> text = new();
        private readonly Dictionary<string, object> entries = new();

        public ConfigFile(string path)
        {
            // A missing file stays missing here, whereas BepInEx creates it and saves the bound
            // entries with their defaults.
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at and > 0) text[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = section + "\n" + key;
            if (entries.TryGetValue(id, out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Description = configDescription };
            entry.Value = text.TryGetValue(id, out var value) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value) : defaultValue;
            entries[id] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    /// <summary>The Harmony fork that ships with the loader has UnpatchSelf; Lib.Harmony's UnpatchAll(Id) does that work.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
