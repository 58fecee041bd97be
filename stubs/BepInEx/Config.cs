// Stand-in for the plug-in loader's settings: entries bound to a plain "[Section]" / "Key = Value" file that saves and reloads; keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx throws on a null section or key and on ones holding characters such as '=',
        /// brackets or line breaks; this stub stores any strings as given.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here, where BepInEx throws ArgumentNullException;
            // this stub also takes no tags.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    public abstract partial class ConfigEntryBase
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
        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        // An unreadable value is reported and leaves the current value as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigText.Read(value, SettingType);
            }
            catch (Exception error)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + error.Message + "; Value: " + value);
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                text.AppendLine("## " + Description.Description.Replace("\r", "").Replace("\n", Environment.NewLine + "## "));
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // For a Flags enum BepInEx adds a line saying several values can be set at once,
                // separated by commas; this stub writes only the names.
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public partial class ConfigFile
    {
        private static ManualLogSource log;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool loading;

        // Reads the file when it exists; writes it at once only when it does not and saveOnInit asks.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        internal static ManualLogSource Log => log ??= BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding an already bound key returns its entry; a value read from the file for the key
        // replaces the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return bound as ConfigEntry<T> ?? throw new ArgumentException("The setting " + definition + " is already bound as " + bound.SettingType.Name);
            }
            if (!ConfigText.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.Remove(definition, out string text))
            {
                loading = true;
                try
                {
                    entry.SetSerializedValue(text);
                }
                finally
                {
                    loading = false;
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // The file is the truth: values of bound entries are set from it (raising SettingChanged
        // when they change), every other key is kept as an orphan and written back on Save.
        public void Reload()
        {
            string section = "";
            List<KeyValuePair<ConfigDefinition, string>> read = new List<KeyValuePair<ConfigDefinition, string>>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, equals).Trim()), line.Substring(equals + 1).Trim()));
                }
            }
            orphans.Clear();
            loading = true;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in read)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(pair.Value);
                    }
                    else
                    {
                        orphans[pair.Key] = pair.Value;
                    }
                }
            }
            finally
            {
                loading = false;
            }
        }

        // Sections in name order; in each, bound entries in binding order with their description,
        // then orphaned keys as they were read.
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // BepInEx heads a plug-in's file with its name, version and GUID; this stub has no
            // owner and writes the sections only.
            var lines = entries.Values.Select(x => (Definition: x.Definition, Entry: x, Value: x.GetSerializedValue()))
                .Concat(orphans.Select(x => (Definition: x.Key, Entry: (ConfigEntryBase)null, Value: x.Value)));
            StringBuilder text = new StringBuilder();
            foreach (var section in lines.GroupBy(x => x.Definition.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var line in section)
                {
                    text.AppendLine();
                    line.Entry?.WriteDescription(text);
                    text.AppendLine(line.Definition.Key + " = " + line.Value);
                }
                text.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            // BepInEx also raises the file's own SettingChanged event before saving; this stub has
            // no such event, only the entry's.
            if (SaveOnConfigSet && !loading)
            {
                Save();
            }
        }
    }

    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows, KeyCode.AltGr
        };
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // BepInEx sorts the modifiers by key code and drops them when the main key is None;
            // here they keep the given order, so the same keys listed in another order print and
            // compare as unequal.
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(x => x != KeyCode.None && x != mainKey).Distinct().ToArray();
        }

        public static KeyboardShortcut Empty => default;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        // "Alpha1 + LeftAlt": the main key first, then its modifiers. "Not set" or blank is Empty.
        public static KeyboardShortcut Parse(string text)
        {
            // BepInEx also splits on spaces, commas, semicolons and bars, and on a bad key name
            // logs an error and returns Empty; here only '+' separates, and a bad name throws, so
            // SetSerializedValue reports it and keeps the old value.
            string[] names = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (names.Length == 0 || names.Length == 1 && names[0] == "Not set")
            {
                return Empty;
            }
            KeyCode[] keys = names.Select(x => Enum.TryParse(x, true, out KeyCode key) && Enum.IsDefined(key) ? key
                : throw new FormatException("\"" + x + "\" is not a key name")).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Prepend(MainKey));

        // Down/held/up: the main key so, every modifier held, and no other modifier key held.
        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersExact();
        public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersExact();

        private bool ModifiersExact()
        {
            IInputSystem input = UnityInput.Current;
            KeyCode main = MainKey;
            IEnumerable<KeyCode> wanted = Modifiers;
            return wanted.All(input.GetKey) && !ModifierKeys.Any(x => x != main && input.GetKey(x) && !wanted.Contains(x));
        }

        public bool Equals(KeyboardShortcut other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    // Text form of each supported setting type.
    internal static partial class ConfigText
    {
        /// <summary>
        /// This accepts more than BepInEx, whose converters cover strings, bools, enums, numbers,
        /// KeyboardShortcut and a few Unity structs: here any IConvertible, such as char or
        /// DateTime, and any struct with public float fields passes.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) || typeof(IConvertible).IsAssignableFrom(type) || FloatFields(type).Length > 0;

        internal static string Write(object value, Type type)
        {
            switch (value)
            {
                case null:
                    return "";
                case string text:
                    // BepInEx also escapes the single quote and control characters such as \0, \b,
                    // \v and \f; this stub escapes only these five.
                    return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool flag:
                    return flag ? "true" : "false";
                case Enum:
                case KeyboardShortcut:
                    return value.ToString();
                case IConvertible convertible:
                    return convertible.ToString(CultureInfo.InvariantCulture);
            }
            // Structs of floats (vectors, colours) as {"x":1,"y":2}.
            return "{" + string.Join(",", FloatFields(type).Select(x => "\"" + x.Name + "\":" + ((float)x.GetValue(value)).ToString(CultureInfo.InvariantCulture))) + "}";
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                StringBuilder result = new StringBuilder();
                for (int index = 0; index < text.Length; index++)
                {
                    char next = text[index] == '\\' && index + 1 < text.Length ? text[++index] : '\0';
                    result.Append(next switch { '\0' => text[index], 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
                }
                return result.ToString();
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Parse(text);
            }
            if (typeof(IConvertible).IsAssignableFrom(type))
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            object boxed = Activator.CreateInstance(type);
            foreach (string part in text.Trim().TrimStart('{').TrimEnd('}').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(':');
                FieldInfo field = FloatFields(type).FirstOrDefault(x => x.Name == pair[0].Trim().Trim('"'))
                    ?? throw new FormatException("\"" + pair[0] + "\" is not a field of " + type.Name);
                field.SetValue(boxed, float.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            return boxed;
        }

        private static FieldInfo[] FloatFields(Type type) =>
            type.IsValueType ? type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => x.FieldType == typeof(float)).ToArray() : Array.Empty<FieldInfo>();
    }
}
