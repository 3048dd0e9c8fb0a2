// Small working replacement of the mod loader's plugin API (BepInEx 5): the plugin attributes,
// BaseUnityPlugin with its logger and configuration file, ConfigEntry and ManualLogSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Reads the plugin's BepInPlugin: the logger is named after the plugin and the
        /// configuration lives at BepInEx/config/&lt;GUID&gt;.cfg under the working directory.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            // The path here starts from the working directory, whereas BepInEx builds it from
            // Paths.ConfigPath under the game folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        internal ConfigEntry(string section, string key, T value, string description)
        {
            Section = section;
            Key = key;
            Value = value;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        /// <summary>
        /// Setting Value here writes nothing, whereas in BepInEx the setter raises SettingChanged
        /// and saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }

        string IConfigEntry.Serialized
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// An INI-style file: [Section], "## description" lines and "Key = Value" lines. Values found in
    /// the file when it was opened win over the defaults; every Bind writes the bound entries back.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(configPath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var separator = line.IndexOf('=');
                if (line.StartsWith("#") || separator <= 0)
                {
                    continue;
                }
                _fileValues[section + "." + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            string raw;
            if (_fileValues.TryGetValue(section + "." + key, out raw))
            {
                // A value that does not parse as T keeps the default.
                try { value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(section, key, value, description);
            // A second Bind of the same section and key adds a second entry here, and both are
            // saved. BepInEx returns the entry that is already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var output = new StringBuilder();
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                output.Append("[").Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    output.Append("## ").Append(entry.Description).Append("\n");
                    // Only the description and the value are written here. BepInEx also writes
                    // setting-type and default-value comment lines.
                    output.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, output.ToString());
        }
    }
}
