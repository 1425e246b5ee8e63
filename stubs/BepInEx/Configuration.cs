// Stand-in for BepInEx 5's configuration (not served by any registry here): a real config file of
// [Section] headers, ## description lines and Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; private set; }
        public string Key { get; private set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        // The value to keep for a value that may not be set.
        internal abstract object Clamp(object value, object defaultValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        internal override object Clamp(object value, object defaultValue)
        {
            return _values.Contains((T)value) ? value : defaultValue;
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override object Clamp(object value, object defaultValue)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; private set; }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private object _value;

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            _file = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }

        // Setting a different value saves the file and raises SettingChanged.
        public object BoxedValue
        {
            get { return _value; }
            set
            {
                AcceptableValueBase acceptable = Description.AcceptableValues;
                object v = acceptable != null ? acceptable.Clamp(value, DefaultValue) : value;
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
                _file.OnSettingChanged(this);
            }
        }

        public string GetSerializedValue()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        // A value that does not parse leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            object v;
            try
            {
                v = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { return; }
            BoxedValue = v;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { }

        public T Value { get { return (T)BoxedValue; } set { BoxedValue = value; } }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _fileValues;
        private bool _loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = Read();
        }

        public string ConfigFilePath { get; private set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public IList<ConfigDefinition> Keys { get { return _entries.Select(e => e.Definition).ToList(); } }
        /// <summary>
        /// Definitions are matched by reference here, so only the very object handed out by Keys
        /// finds its entry, whereas BepInEx compares section and key and throws
        /// KeyNotFoundException on a miss.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries.First(e => e.Definition == key); } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key a second time adds a separate entry in this stub,
            // whereas BepInEx hands back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            _loading = true;
            Load(entry);
            _loading = false;
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each value that changed raises SettingChanged.</summary>
        public void Reload()
        {
            _fileValues = Read();
            foreach (ConfigEntryBase e in _entries) Load(e);
        }

        // Sets the entry from the value read from the file, if the file has one.
        private void Load(ConfigEntryBase entry)
        {
            string v;
            if (_fileValues.TryGetValue(entry.Definition.Section + "." + entry.Definition.Key, out v)) entry.SetSerializedValue(v);
        }

        public void Save()
        {
            StringBuilder b = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section))
            {
                b.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    foreach (string line in e.Description.Description.Split('\n')) b.AppendLine("## " + line);
                    b.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, b.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (!_loading && handler != null) handler(this, new SettingChangedEventArgs(entry));
        }

        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
