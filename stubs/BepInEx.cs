// Stand-in of the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin base class with its info, logger and config file, and the loader's paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is dropped here, while the BepInEx loader uses it to load the dependency first
        /// and to skip the plugin when the dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the game's BepInEx/config folder.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Where the loader loads the next plugin from.</summary>
        internal static string location = "";
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>()!;
            Info = new PluginInfo { Location = location };
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged, for the host to read.</summary>
        public static readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>An INI-style file: "[Section]" headers, then "Key = Value" lines.</summary>
    public sealed class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string path) => ConfigFilePath = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Reads the entry from the file when it is there, else writes the default to it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind rereads the file and returns a new entry, so two binds of one key give
            // separate entries, while BepInEx keeps one entry per section and key and returns that
            // same entry again.
            List<string> lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).ToList() : new List<string>();
            int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                string[] parts = lines[i].Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim() == key)
                    return new ConfigEntry<T>(configDescription, Parse<T>(parts[1].Trim()));
            }
            if (header < 0)
            {
                lines.Add("[" + section + "]");
                header = lines.Count - 1;
            }
            lines.InsertRange(header + 1, new[] { "## " + configDescription.Description, key + " = " + Write(defaultValue) });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllLines(ConfigFilePath, lines);
            return new ConfigEntry<T>(configDescription, defaultValue);
        }

        private static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text))
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private static string Write(object? value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public sealed class ConfigEntry<T>
    {
        private T value = default!;
        public ConfigDescription Description { get; }

        public T Value
        {
            get => value;
            // Setting Value here only clamps, while the BepInEx entry also raises its
            // SettingChanged event.
            set => this.value = Description.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value!);
        }

        internal ConfigEntry(ConfigDescription description, T value)
        {
            Description = description;
            Value = value;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>Written and read as its key's name; down in the frame its key goes down.</summary>
    public readonly struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        /// <summary>
        /// Only the main key is checked, while the BepInEx KeyboardShortcut also requires its
        /// modifier keys to be held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
