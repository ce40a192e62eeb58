// Stand-in for BepInEx so the plug-in can run here: config entries bound to a .cfg file that is saved and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Leading and trailing spaces are trimmed here, while BepInEx throws an
            // ArgumentException for them and for characters such as '=' or square brackets in a
            // section or key.
            Section = section?.Trim() ?? throw new ArgumentNullException(nameof(section));
            Key = key?.Trim() ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }

        public string Description { get; }

        internal static readonly ConfigDescription Empty = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigFile.Deserialize(value, SettingType);
            }
            catch (Exception ex)
            {
                // Written straight to the console, where BepInEx logs this as a warning through
                // its own logging.
                Console.Out.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // No acceptable-value clamp runs first, as this stub's ConfigDescription has none;
                // BepInEx clamps the value through the description's AcceptableValues before this
                // comparison.
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here, while BepInEx throws an ArgumentException when its TOML type
            // converter cannot handle T.
            var definition = new ConfigDefinition(section, key);
            lock (_entries)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name + ".");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string saved))
                {
                    _orphans.Remove(definition);
                    _loading = true;
                    try
                    {
                        entry.SetSerializedValue(saved);
                    }
                    finally
                    {
                        _loading = false;
                    }
                }
                // Saves on every new binding, where BepInEx saves only when SaveOnConfigSet is
                // true.
                Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_entries)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, eq));
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        _loading = true;
                        try
                        {
                            entry.SetSerializedValue(value);
                        }
                        finally
                        {
                            _loading = false;
                        }
                    }
                    else
                    {
                        _orphans[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    text.AppendLine("## Plugin GUID: " + _owner.GUID);
                    text.AppendLine();
                }
                var all = _entries.Keys.Concat(_orphans.Keys).OrderBy(d => d.Section, StringComparer.Ordinal);
                foreach (IGrouping<string, ConfigDefinition> group in all.GroupBy(d => d.Section))
                {
                    text.AppendLine("[" + group.Key + "]");
                    text.AppendLine();
                    foreach (ConfigDefinition definition in group)
                    {
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            WriteEntry(text, entry);
                        }
                        else
                        {
                            text.AppendLine(definition.Key + " = " + _orphans[definition]);
                            text.AppendLine();
                        }
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
            {
                foreach (string line in entry.Description.Description.Split('\n'))
                {
                    text.AppendLine("## " + line.TrimEnd('\r'));
                }
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + Serialize(entry.DefaultValue, entry.SettingType));
            if (entry.SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
            text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            text.AppendLine();
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_loading)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal static string Serialize(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(string))
            {
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
