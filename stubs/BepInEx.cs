// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin, the .cfg settings
// file and the log.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // BepInEx/config under the game's folder, here the working directory.
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        // The value brought within what is acceptable; 'otherwise' where nothing near it is.
        internal abstract object Clamp(object value, object otherwise);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value, object otherwise) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        /// <summary>
        /// A value not in the list becomes the setting's default in this stub; BepInEx's
        /// AcceptableValueList gives its first acceptable value instead.
        /// </summary>
        internal override object Clamp(object value, object otherwise) => AcceptableValues.Contains((T)value) ? value : otherwise;
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        // Text from the file, read as the setting's type; text that does not parse leaves the value as it is.
        internal void Read(string text)
        {
            // Convert.ChangeType reads numbers and True/False but cannot make an enum from text,
            // so enum settings keep their value here, and bools are written as True/False;
            // BepInEx's own converter handles enums and writes lowercase true/false.
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal T Default;
        public override Type SettingType => typeof(T);
        public override object DefaultValue => Default;
        public override object BoxedValue { get => value; set => Value = (T)value; }

        public T Value
        {
            get => value;
            set
            {
                T next = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, Default);
                if (Equals(next, this.value)) return;
                this.value = next;
                ConfigFile.Changed(this);
            }
        }

        internal void Set(T start) => value = start;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> onDisk = new Dictionary<(string, string), string>();
        private bool reloading;

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) onDisk = Parse();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value in the file, or the default; the file is written back with every setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call adds a new entry, so binding the same section and key twice leaves two
            // entries that are both saved; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { ConfigFile = this, Definition = new ConfigDefinition(section, key), Description = configDescription, Default = defaultValue };
            entry.Set(defaultValue);
            entries.Add(entry);
            reloading = true;
            if (onDisk.TryGetValue((section, key), out string text)) entry.Read(text);
            reloading = false;
            Save();
            return entry;
        }

        // Reads the file again; the settings take its values and ConfigReloaded is raised once.
        public void Reload()
        {
            onDisk = Parse();
            reloading = true;
            foreach (ConfigEntryBase entry in entries)
                if (onDisk.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text)) entry.Read(text);
            reloading = false;
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (reloading) return;
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        /// <summary>
        /// Only bound settings are written, so a key in the file that nothing has bound is dropped
        /// at the next save; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.Describe());
                    text.AppendLine(entry.Definition.Key + " = " + entry.Serialized).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> Parse()
        {
            var found = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    found[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            return found;
        }
    }
}
