/*
 * Stand-in for the BepInEx mod loader, not the loader: BaseUnityPlugin with its Config and Logger,
 * the BepInPlugin attribute, Paths.BepInExRootPath (set by the host), and the config entries of
 * BepInEx.Configuration, which hold their values in memory.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable with a default of "." in this stub; in BepInEx the loader sets it and plugins
        /// only read it.
        /// </summary>
        public static string BepInExRootPath { get; set; } = ".";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // When the type has no BepInPlugin attribute, this stub names the logger after the
            // type, where BepInEx throws.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    // Prints each line to the standard output, as BepInEx's console does.
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { System.Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { System.Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // Binding the same key again returns the entry already made.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object e;
            if (!entries.TryGetValue(section + "." + key, out e)) { e = new ConfigEntry<T>(defaultValue, configDescription); entries[section + "." + key] = e; }
            return (ConfigEntry<T>)e;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value, ConfigDescription description) { Value = value; Description = description; }
        /// <summary>
        /// This stub stores the value as given, while BepInEx clamps it to AcceptableValues, raises
        /// SettingChanged and can save it to the .cfg file.
        /// </summary>
        public T Value { get; set; }
        public ConfigDescription Description { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
    }
}
