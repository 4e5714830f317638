/*
 * Stand-in for BepInEx's settings file. A ConfigFile reads and writes a .cfg of [Section]
 * headers, "## description" comments and "Key = value" lines. Binding a setting takes its value
 * from the file when there is one, and saves the file; setting a value clamps it to its range and
 * saves. Reload reads the file again. Values the plugin did not bind are kept as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped in this stub, while BepInEx keeps them in the description's
            // Tags property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // A minimum above the maximum is taken here without complaint, whereas BepInEx's range
            // throws an ArgumentException for it.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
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
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Takes the value written in the file, when it reads as this setting's type.</summary>
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public override Type SettingType => typeof(T);

        T Clamped(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (Equals(_value, value)) return;
                _value = value;
                // No SettingChanged event is raised in this stub, where BepInEx raises one on the
                // entry and on its file whenever the value changes.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text)
        {
            if (ConfigFile.TryRead(text, typeof(T), out var value)) _value = Clamped((T)value);
        }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Every value in the file by section and key, bound or not.
        readonly Dictionary<(string, string), string> _file = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type gets a second entry in this stub, while
            // BepInEx casts the existing entry and so throws.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_file.TryGetValue((section, key), out var text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _file.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    var eq = line.IndexOf('=');
                    _file[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (var entry in _entries)
            {
                if (_file.TryGetValue((entry.Section, entry.Key), out var text)) entry.Load(text);
            }
        }

        public void Save()
        {
            foreach (var entry in _entries) _file[(entry.Section, entry.Key)] = Write(entry.BoxedValue);
            var text = new StringBuilder();
            foreach (var section in _file.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var key in _file.Keys.Where(k => k.Item1 == section).Select(k => k.Item2).OrderBy(k => k, StringComparer.Ordinal))
                {
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    text.Append('\n');
                    if (entry != null)
                    {
                        text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null)
                            text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(key).Append(" = ").Append(_file[(section, key)]).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }
}
