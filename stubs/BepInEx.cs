// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, the config file
// (BepInEx/config/<GUID>.cfg under the working folder) and the console log. The loader itself is not
// rebuilt: a host adds the plug-in to a GameObject, as the loader does.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here only stores it; in BepInEx it raises SettingChanged and, with
        /// SaveOnConfigSet on by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads "[Section]" headers and "Key = value" lines from the file when it exists; a setting the
    /// file lacks gets its default, and the file is then written with every bound setting.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly List<(string Section, string Key, string Description, string Type, string Default, Func<string> Value)> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry, which Save writes twice;
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            bool found = _read.TryGetValue((section, key), out string? text);
            // Text that does not convert makes this throw, where BepInEx logs a warning and keeps
            // the default.
            T value = found ? (T)Convert.ChangeType(text!, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            ConfigEntry<T> entry = new(value);
            _bound.Add((section, key, description, typeof(T).Name, Format(defaultValue), () => Format(entry.Value)));
            if (!found)
            {
                Save();
            }

            return entry;
        }

        private static string Format(object? value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        /// <summary>
        /// Keys that were read but never bound are left out of the rewrite, where BepInEx keeps
        /// them as orphaned entries.
        /// </summary>
        private void Save()
        {
            List<string> lines = new();
            foreach (var group in _bound.GroupBy(entry => entry.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add(string.Empty);
                foreach (var entry in group)
                {
                    lines.Add($"## {entry.Description}");
                    lines.Add($"# Setting type: {entry.Type}");
                    lines.Add($"# Default value: {entry.Default}");
                    lines.Add($"{entry.Key} = {entry.Value()}");
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console in the loader's "[Level : Source] message" form.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
