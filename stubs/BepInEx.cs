/*
 * Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its logger and
 * config file, and the chainloader, which loads the plug-in classes it is given, each after those
 * it depends on, by adding it to a GameObject of its own (which runs its Awake). Config files are
 * written as <config folder>/<GUID>.cfg in sections of "Key = Value" lines, each under its
 * description as a comment, and read back from there when they exist, so a user sets a value by
 * editing the file. The log goes to the console as "[Level: Source] message" lines.
 */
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
    /// <summary>
    /// Loads plug-in classes the way BepInEx does, each after the plug-ins it depends on, gives
    /// each plug-in a console logger and a config file named after its GUID in the config folder,
    /// and writes that file again whenever an entry is bound or changed.
    /// </summary>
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
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; } = null!;
    }

    /// <summary>Where the config files go; the host sets it before loading.</summary>
    public static class Paths
    {
        /// <summary>
        /// This stub lets the host set the folder and starts it at "config"; in BepInEx the setter
        /// is private and the loader sets the folder itself.
        /// </summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>Loads the plug-in classes, each after the ones it depends on; one whose hard dependency is missing is skipped.</summary>
        public static void Load(params Type[] plugins)
        {
            // The plug-ins here are only the types handed in, whereas BepInEx finds them by
            // scanning the assemblies in its plugins folder.
            var byGuid = plugins.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>()!.GUID);
            void Visit(Type type)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>()!;
                if (PluginInfos.ContainsKey(metadata.GUID)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var first)) Visit(first);
                    else if (dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                             && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                    {
                        Log.LogError($"{metadata.Name} needs {dependency.DependencyGUID}, which is missing, so it isn't loaded");
                        return;
                    }
                }
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
            foreach (var type in plugins) Visit(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This stub prints straight to the console; in BepInEx a source's messages go to the
        /// registered log listeners instead.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string section, string key), string> _read = new();
        readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var cut and > 0)
                    _read[(section, line[..cut].Trim())] = line[(cut + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> bound)) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(each => each.Section == section && each.Key == key)!;
            return entry != null;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            using var file = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(each => each.Section))
            {
                file.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    file.WriteLine();
                    // Only the description goes above each key here; BepInEx also writes comment
                    // lines with the setting's type, its default value and any acceptable range.
                    file.WriteLine($"## {entry.Description.Description}");
                    file.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                file.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription? description)
        {
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription? description)
            : base(section, key, description)
        {
            _file = file;
            _value = Clamp(defaultValue);
        }

        public event EventHandler? SettingChanged;

        /// <summary>Kept within its acceptable values; a change is saved and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value!) : value;

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        public override void SetSerializedValue(string value)
        {
            // An unreadable value is dropped silently here, while BepInEx logs a warning for it;
            // the text is parsed with Convert.ChangeType, not BepInEx's TOML converter.
            try
            {
                Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true)
                    : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                // As BepInEx does, a value that can't be read leaves the default.
            }
        }
    }

    public class ConfigDescription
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check here that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException when it isn't.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
