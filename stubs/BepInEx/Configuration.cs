/*
 * Stand-in for the mod loader's configuration (BepInEx.Configuration): a ConfigFile that reads and
 * writes the .cfg text ("[Section]", "Key = value", "## description" and "# ..." comment lines),
 * entries bound to it with a default and an optional acceptable range, and values in the file that
 * nothing has bound yet kept as text and written back. Values are bool, int, float, string or any
 * enum (KeyCode included), written with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }
}

public class ConfigDescription
{
    public ConfigDescription(string description)
        : this(description, null)
    {
    }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);

    public abstract bool IsValid(object value);

    /// <summary>The "# ..." comment line written above the entry, or null.</summary>
    internal virtual string Comment() => null;
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
        : base(typeof(T))
    {
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue.CompareTo(maxValue) > 0)
            throw new ArgumentException("minValue must not be greater than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    internal override string Comment() =>
        "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
}

public abstract class ConfigEntryBase
{
    internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    internal object Clamp(object value) =>
        Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T current;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T initialValue,
        ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        current = (T)Clamp(initialValue);
    }

    /// <summary>Setting clamps, stores, and saves the file when its SaveOnConfigSet is on.</summary>
    public T Value
    {
        get => current;
        set
        {
            T clamped = (T)Clamp(value);
            if (EqualityComparer<T>.Default.Equals(current, clamped)) return;
            // A changed value is stored and saved, but no SettingChanged event is raised, unlike
            // the ConfigEntry and ConfigFile of BepInEx, which raise it on every change.
            current = clamped;
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public class ConfigFile
{
    readonly object gate = new object();
    // Bound entries in bind order, and a lookup by (section, key).
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    readonly Dictionary<(string, string), ConfigEntryBase> bound = new Dictionary<(string, string), ConfigEntryBase>();
    // Values read from the file that nothing has bound yet, kept as text.
    readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        if (configPath == null) throw new ArgumentNullException(nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Load();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>When on, binding a new entry and setting an entry's value save the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    void Load()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals <= 0) continue;
            orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        // Only bool, int, float, string and enum types pass this check, so a setting of another
        // type, such as double or long, throws here even though the BepInEx type converter can
        // store it.
        if (!CanStore(typeof(T)))
            throw new ArgumentException("Type " + typeof(T).FullName + " can't be stored in a config file");
        configDescription ??= new ConfigDescription("");
        var range = configDescription.AcceptableValues;
        if (range != null && range.ValueType != typeof(T))
            throw new ArgumentException("Acceptable values for " + range.ValueType.Name + " given to a " + typeof(T).Name + " setting");

        ConfigEntry<T> entry;
        lock (gate)
        {
            if (bound.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    "[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
            }

            // The stored text wins when it parses; otherwise the default is used.
            T initial = defaultValue;
            if (orphans.TryGetValue((section, key), out string text))
            {
                // Stored text that fails to parse is dropped without a word and the default is
                // used; BepInEx does the same but also logs a warning that the value could not be
                // parsed.
                if (TryParse(text, typeof(T), out object parsed)) initial = (T)parsed;
                orphans.Remove((section, key));
            }

            entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, initial, configDescription);
            bound.Add((section, key), entry);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
        }
        return entry;
    }

    /// <summary>Writes every section, sorted by name, with its bound entries and unbound values.</summary>
    public void Save()
    {
        lock (gate)
        {
            // The text starts straight at the first section; BepInEx writes "## Settings file was
            // created by plugin" and "## Plugin GUID" header lines first when the file has owner
            // metadata.
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section)
                .Concat(orphans.Keys.Select(k => k.Item1))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                    WriteEntry(text, entry);
                foreach (var orphan in orphans.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                    text.Append(orphan.Key.Item2).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString().TrimEnd() + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
    {
        string description = entry.Description.Description;
        if (description.Length > 0)
            foreach (string line in description.Replace("\r", "").Split('\n'))
                text.Append("## ").AppendLine(line);
        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
        text.Append("# Default value: ").AppendLine(ToText(entry.DefaultValue));
        // Only a range adds a line here; for an enum setting BepInEx also writes an "# Acceptable
        // values:" line listing the names, which this stub leaves out.
        string range = entry.Description.AcceptableValues?.Comment();
        if (range != null) text.AppendLine(range);
        text.Append(entry.Definition.Key).Append(" = ").AppendLine(ToText(entry.BoxedValue)).AppendLine();
    }

    static bool CanStore(Type type) =>
        type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;

    internal static string ToText(object value)
    {
        if (value == null) return "";
        if (value is bool b) return b ? "true" : "false";
        if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
    }

    static bool TryParse(string text, Type type, out object value)
    {
        value = null;
        try
        {
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool)) value = bool.Parse(text);
            else if (type == typeof(int)) value = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            else if (type == typeof(float)) value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            else if (type.IsEnum) value = Enum.Parse(type, text, ignoreCase: true);
            return value != null;
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
