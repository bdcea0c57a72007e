// Replacement for BepInEx (not BepInEx itself): the plug-in attribute and base class, the config file
// and the log source, written from this plug-in's calls. It loads no plug-ins: the host adds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is accepted and dropped here, while the real attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Both log methods only write a line to the console, whereas the real log source hands
        /// messages to BepInEx's log listeners.
        /// </summary>
        public void LogError(object data) { Console.WriteLine("[Error  :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// An ini-like file: [section], "## description" comments and "key = value" lines, in UTF-8.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The file's value when it has one; else the default, and the file is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            string raw;
            // BepInEx returns the existing entry when a section and key are bound twice, and saves
            // after every Bind when SaveOnConfigSet is on. This stub adds a second entry each time
            // and saves only when the file had no value, whatever SaveOnConfigSet says.
            if (stored.TryGetValue((section, key), out raw)) entry.SetSerialized(raw);
            else Save();
            return entry;
        }

        /// <summary>Sets the bound entries from the file; each that changes raises SettingChanged.</summary>
        public void Reload()
        {
            Read();
            string raw;
            foreach (ConfigEntryBase entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out raw) && raw != entry.Serialized)
                {
                    entry.SetSerialized(raw);
                    SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
                }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void Changed(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private void Read()
        {
            stored = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0) stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? "";
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string raw);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            value = defaultValue;
        }
        /// <summary>A new value raises SettingChanged, and saves when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Changed(this);
            }
        }
        /// <summary>
        /// Values go through Convert with the invariant culture, so a bool is written as True and
        /// an enum cannot be read back. BepInEx's own converters write true and handle enums.
        /// </summary>
        internal override string Serialized { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }
        internal override void SetSerialized(string raw) { value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}
