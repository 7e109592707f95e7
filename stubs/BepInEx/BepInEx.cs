/*
 * Stand-in for the BepInEx mod loader, not the loader itself: only the members that the plug-in,
 * the example host and the tests call. A plug-in's constructor reads its BepInPlugin attribute
 * and gets a console logger and a settings file, BepInEx/config/<GUID>.cfg under the working
 * directory. Values written there are read back on the next start, and each setting is saved
 * when it is bound or changed; a value out of its acceptable range is clamped into it.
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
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
            Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        /// <summary>
        /// The values read from the file, as text, by section and key.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = Path.GetFullPath(configPath);
            if (!File.Exists(_path))
            {
                return;
            }
            string section = "";
            foreach (string text in File.ReadAllLines(_path))
            {
                string line = text.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _saved[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public int Count { get { return _entries.Count; } }

        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries.First(entry => entry.Section == section && entry.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            T value = defaultValue;
            string text;
            if (_saved.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // A value that does not parse falls back to the default.
                }
            }
            // Each call adds a new entry, whereas BepInEx returns the entry already bound for the
            // same section and key. Binding a key twice here leaves two entries: the indexer finds
            // the first, and Save writes both.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            entry.Value = value;
            return entry;
        }

        internal void Save()
        {
            // This stub writes only the description, default and value lines. BepInEx also writes
            // a header naming the plug-in, plus each setting's type and acceptable range.
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                file.AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    file.AppendLine();
                    file.AppendLine("## " + (entry.Description == null ? "" : entry.Description.Description));
                    file.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    file.AppendLine(entry.Key + " = " + Format(entry.BoxedValue));
                }
                file.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>
        /// Setting it clamps the value into the acceptable range, if any, and saves the file.
        /// </summary>
        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                AcceptableValueBase range = Description == null ? null : Description.AcceptableValues;
                // This stub clamps and saves on every set, even when the value does not change.
                // BepInEx returns early for an equal value and raises SettingChanged before
                // saving.
                _value = range == null ? value : (T)range.Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return _value; } }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds go unchecked here. BepInEx throws ArgumentException when the minimum is not
        /// below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
