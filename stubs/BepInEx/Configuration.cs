// Stand-in for the loader's configuration: a .cfg file of bound settings that is really read and written,
// and the keyboard shortcut setting type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly List<ConfigEntryBase> _entries = new();
    // Values read from the file, by (section, key); ones never bound are written back unchanged.
    readonly Dictionary<(string, string), string> _stored = new();
    bool _loaded;

    public ConfigFile(string configFilePath) => ConfigFilePath = configFilePath;

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        if (!ConfigEntryBase.Supported(typeof(T)))
            throw new ArgumentException($"Setting type {typeof(T).Name} is not supported ({section}.{key})");
        if (!_loaded) Load();
        var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
        if (existing is ConfigEntry<T> same) return same;
        if (existing != null) throw new ArgumentException($"{section}.{key} is already bound as {existing.SettingType.Name}");

        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        // A value already in the file wins over the default.
        if (_stored.TryGetValue((section, key), out var raw) && ConfigEntryBase.TryParse(typeof(T), raw, out var parsed))
            entry.SetSilently((T)parsed);
        _entries.Add(entry);
        Save();
        return entry;
    }

    void Load()
    {
        _loaded = true;
        if (!File.Exists(ConfigFilePath)) return;
        string section = "";
        foreach (var l in File.ReadAllLines(ConfigFilePath))
        {
            var line = l.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    /// <summary>
    /// Unlike BepInEx, which begins the file with a header naming the plug-in, its version and its
    /// GUID, this stub writes the sections straight away.
    /// </summary>
    internal void Save()
    {
        var sb = new StringBuilder();
        var sections = _entries.Select(e => e.Section).Concat(_stored.Keys.Select(k => k.Item1)).Distinct();
        foreach (var section in sections)
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var e in _entries.Where(e => e.Section == section))
            {
                if (!string.IsNullOrEmpty(e.Description))
                    foreach (var d in e.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                sb.Append("# Setting type: ").Append(ConfigEntryBase.TypeName(e.SettingType)).Append('\n');
                sb.Append("# Default value: ").Append(ConfigEntryBase.Format(e.DefaultBoxed)).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Format(e.BoxedValue)).Append("\n\n");
            }
            foreach (var kv in _stored.Where(kv => kv.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Item2)))
                sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
        }
        var dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
    {
        Owner = file;
        Section = section;
        Key = key;
        Description = description;
    }

    internal ConfigFile Owner { get; }
    public string Section { get; }
    public string Key { get; }
    public string Description { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; }
    internal abstract object DefaultBoxed { get; }

    /// <summary>
    /// This stub accepts only bool, int, float, string, KeyboardShortcut and enums and throws for
    /// anything else, while BepInEx also converts other number types, colours, vectors and
    /// quaternions.
    /// </summary>
    internal static bool Supported(Type t) =>
        t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string) || t == typeof(KeyboardShortcut) || t.IsEnum;

    internal static string TypeName(Type t) =>
        t == typeof(bool) ? "bool" : t == typeof(int) ? "int" : t == typeof(float) ? "float" : t == typeof(string) ? "string" : t.Name;

    internal static string Format(object v) => v switch
    {
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        null => "",
        _ => v.ToString(),
    };

    internal static bool TryParse(Type t, string raw, out object value)
    {
        value = null;
        if (t == typeof(string)) value = raw;
        else if (t == typeof(bool)) { if (bool.TryParse(raw, out var b)) value = b; }
        else if (t == typeof(int)) { if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i; }
        else if (t == typeof(float)) { if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f; }
        else if (t == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(raw);
        else if (t.IsEnum)
        {
            try { value = Enum.Parse(t, raw, true); } catch (ArgumentException) { }
        }
        return value != null;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        : base(file, section, key, description)
    {
        DefaultValue = defaultValue;
        _value = defaultValue;
    }

    public T DefaultValue { get; }

    // Every change is saved to the file at once, as the loader does.
    public T Value
    {
        get => _value;
        // This stub raises no SettingChanged event on a change, unlike BepInEx, where entries and
        // their ConfigFile expose one.
        set { _value = value; Owner.Save(); }
    }

    public override Type SettingType => typeof(T);
    public override object BoxedValue => _value;
    internal override object DefaultBoxed => DefaultValue;
    internal void SetSilently(T v) => _value = v;
}

public readonly struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new(KeyCode.None);

    readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers ?? Array.Empty<KeyCode>();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    // Pressed this frame, with every modifier held.
    public bool IsDown() =>
        MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(k => Input.GetKey(k));

    public override string ToString() =>
        MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    // Reads the form ToString writes ("F6", "F6 + LeftControl"); anything unreadable is Empty.
    public static KeyboardShortcut Deserialize(string str)
    {
        try
        {
            var keys = str.Split('+').Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        catch (Exception e) when (e is ArgumentException or OverflowException or NullReferenceException)
        {
            return Empty;
        }
    }
}
