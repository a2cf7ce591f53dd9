/*
 * Stand-in for the mod loader's API (the BepInEx namespaces): the plug-in attribute and base class,
 * a config file that is really read and written as "[Section]" and "Key = Value" lines under
 * BepInEx/config/<GUID>.cfg, and a log source that writes "[Level:Name] message" lines to the
 * console and BepInEx/LogOutput.log. No loader runs: the host program creates the plug-in.
 */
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + sourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory("BepInEx");
            File.AppendAllText(Path.Combine("BepInEx", "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Serialized { get; }

        /// <summary>Takes the value from the file's text without saving; true when it changed.</summary>
        internal abstract bool Load(string text);

        internal abstract void RaiseSettingChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue,
                             ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        /// <summary>Setting the value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // This setter saves and raises SettingChanged even when the new value equals the
                // old one; in BepInEx 5 the setter returns without doing either when the value is
                // unchanged.
                file.Save();
                RaiseSettingChanged();
            }
        }

        internal override string Serialized
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        internal override bool Load(string text)
        {
            T parsed = Parse(text);
            if (EqualityComparer<T>.Default.Equals(parsed, value)) return false;
            value = parsed;
            return true;
        }

        internal override void RaiseSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A value that does not parse falls back to the default.</summary>
        private T Parse(string text)
        {
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
                                      ConfigDescription configDescription = null)
        {
            // Binding the same section and key twice here adds a second, separate entry; BepInEx 5
            // instead returns the entry already bound for that definition.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (ReadFile().TryGetValue((section, key), out text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Reads the file again and raises SettingChanged for each entry that changed.</summary>
        public void Reload()
        {
            Dictionary<(string, string), string> values = ReadFile();
            var changed = new List<ConfigEntryBase>();
            foreach (ConfigEntryBase entry in entries)
            {
                string text;
                if (values.TryGetValue((entry.Section, entry.Key), out text) && entry.Load(text))
                    changed.Add(entry);
            }
            foreach (ConfigEntryBase entry in changed) entry.RaiseSettingChanged();
        }

        /// <summary>Writes the bound values, keeping the file's lines that are not bound yet.</summary>
        internal void Save()
        {
            Dictionary<(string, string), string> values = ReadFile();
            foreach (ConfigEntryBase entry in entries) values[(entry.Section, entry.Key)] = entry.Serialized;
            var text = new StringBuilder();
            foreach (var section in values.GroupBy(pair => pair.Key.Item1))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var pair in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section.Key && e.Key == pair.Key.Item2);
                    text.AppendLine();
                    // Only a "## description" line is written above each key; BepInEx also writes
                    // comment lines such as the setting type and the default value.
                    if (entry?.Description != null) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
