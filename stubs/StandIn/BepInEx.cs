// Stand-in for BepInEx 6 (IL2CPP): only what the plugin calls and the host needs. Not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID => guid;
        public string Name => name;
        public string Version => version;
    }

    /// <summary>Set by the host: the game's process name, and BepInEx/config under the game's root folder.</summary>
    public static class Paths
    {
        /// <summary>
        /// Both paths can be set here, unlike BepInEx, where the loader fixes them at startup.
        /// </summary>
        public static string ProcessName { get; set; } = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>
        /// Each call makes a new GameObject named after the type and registers nothing with IL2CPP,
        /// unlike BepInEx, which injects the type and adds it to its own shared manager object.
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour => new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads [Section] and Key = Value lines; each Bind takes the value found or the default and writes every bound entry back.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = [];
        private readonly List<ConfigEntryBase> _entries = [];
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0)
                    _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new(section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or OverflowException) { } // an unreadable value keeps the default
            }
            // A key bound twice gets a second entry and a second line in the file, whereas BepInEx
            // hands back the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            // Only bound entries are written, so a key that was read but never bound is dropped,
            // and no setting-type or default-value lines appear; BepInEx keeps both.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using StreamWriter writer = new(_path);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    foreach (string line in entry.Description.Description.Split('\n'))
                        writer.WriteLine("## " + line);
                    if (entry.Description.AcceptableValues != null)
                        writer.WriteLine("# " + entry.Description.AcceptableValues);
                    writer.WriteLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section => section;
        public string Key => key;
        public ConfigDescription Description => description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) => Value = defaultValue;

        /// <summary>Clamped to the entry's acceptable values.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => Value;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description => description;
        public AcceptableValueBase AcceptableValues => acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;

        public override string ToString() => $"Acceptable value range: From {minValue} to {maxValue}";
    }
}
