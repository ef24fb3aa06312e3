// Stand-in for BepInEx.Configuration: a real .cfg file in BepInEx's format, typed entries, acceptable values and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
namespace BepInEx.Configuration
{
public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
    readonly BepInPlugin _owner;
    readonly object _ioLock = new object();
    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public int Count { get { lock (_ioLock) return _entries.Count; } }
    public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }
    public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
    public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }
    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
        lock (_ioLock)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string stored)) { entry.SetSerializedValue(stored); _orphans.Remove(configDefinition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }
    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        lock (_ioLock) { entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null; return entry != null; }
    }
    public void Reload()
    {
        lock (_ioLock)
        {
            _orphans.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value); else _orphans[definition] = value; }
                finally { SaveOnConfigSet = save; }
            }
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }
    public void Save()
    {
        lock (_ioLock)
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var text = new StringBuilder();
            if (_owner != null) text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Select(e => (Definition: e.Key, Entry: e.Value, Value: (string)null)).Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
            foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var item in group)
                {
                    item.Entry?.WriteDescription(text);
                    text.Append(item.Definition.Key).Append(" = ").Append(item.Entry != null ? item.Entry.GetSerializedValue() : item.Value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }
}
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key) { Section = section ?? throw new ArgumentNullException(nameof(section)); Key = key ?? throw new ArgumentNullException(nameof(key)); }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}
public sealed class SettingChangedEventArgs : EventArgs { public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; } public ConfigEntryBase ChangedSetting { get; } }
public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile; Definition = definition; SettingType = settingType; Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType)) throw new ArgumentException("The acceptable values of " + definition + " are for a different type.");
        DefaultValue = ClampValue(defaultValue);
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value)
    {
        // The parse warning is printed straight to standard output rather than going through
        // BepInEx's logger.
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { Console.Out.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);
    public void WriteDescription(StringBuilder text)
    {
        if (!string.IsNullOrEmpty(Description.Description)) text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
        text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
        if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        else if (SettingType.IsEnum)
        {
            text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            if (SettingType.IsDefined(typeof(FlagsAttribute), false)) text.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\n");
        }
    }
}
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription) : base(configFile, definition, typeof(T), defaultValue, configDescription) { _value = (T)DefaultValue; }
    public event EventHandler SettingChanged;
    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}
public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
        AcceptableValues = acceptableValues;
    }
    public virtual T[] AcceptableValues { get; }
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
}
public static class TomlTypeConverter
{
    /// <summary>
    /// Only enums, string, bool, int, float, double, long and KeyboardShortcut pass here. So Bind
    /// throws ArgumentException for types such as byte, Color or Vector3, which BepInEx's converter
    /// accepts.
    /// </summary>
    public static bool CanConvert(Type type) => type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long) || type == typeof(KeyboardShortcut);
    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return Escape((string)value ?? "");
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (valueType.IsEnum) return value.ToString();
        if (CanConvert(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        throw new InvalidOperationException("Cannot convert from type " + valueType);
    }
    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        throw new InvalidOperationException("Cannot convert to type " + valueType);
    }
    static string Escape(string s) => s.Replace("\\", @"\\").Replace("\a", @"\a").Replace("\b", @"\b").Replace("\f", @"\f").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\v", @"\v").Replace("\"", @"\""").Replace("'", @"\'");
    static string Unescape(string s)
    {
        var text = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { text.Append(s[i]); continue; }
            char c = s[++i];
            text.Append(c switch { 'a' => '\a', 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', 'v' => '\v', _ => c });
        }
        return text.ToString();
    }
}
public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    readonly KeyCode[] _keys;
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        if (mainKey == KeyCode.None && modifiers.Length > 0) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
        _keys = new[] { mainKey }.Concat(modifiers.Where(k => k != mainKey && k != KeyCode.None).Distinct()).ToArray();
    }
    KeyCode[] Keys => _keys ?? new[] { KeyCode.None };
    public KeyCode MainKey => Keys[0];
    public IEnumerable<KeyCode> Modifiers => Keys.Skip(1);
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
    /// <summary>
    /// Only checks that the listed modifiers are held. BepInEx also makes IsDown false while some
    /// other modifier key outside the shortcut is held, so here Ctrl+Shift+F still fires a Ctrl+F
    /// shortcut.
    /// </summary>
    bool ModifiersHeld() => Modifiers.All(Input.GetKey);
    public string Serialize() => string.Join(" + ", Keys.Select(k => k.ToString()));
    public static KeyboardShortcut Deserialize(string str)
    {
        try
        {
            KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }
        catch (Exception e) { Console.Out.WriteLine("[Error  :  BepInEx] Failed to read keybind from settings: " + e.Message); return Empty; }
    }
    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
    public bool Equals(KeyboardShortcut other) => Keys.SequenceEqual(other.Keys);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => Keys.Aggregate(17, (h, k) => h * 31 + (int)k);
}
}
