// Stand-in for the plug-in loader: the plug-in attribute, its info, the base class and the loader's paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public sealed class PluginInfo
{
    public PluginInfo(BepInPlugin metadata, string location)
    {
        Metadata = metadata;
        Location = location;
    }

    public BepInPlugin Metadata { get; }
    // File path of the plug-in's assembly; plug-ins find their data files beside it.
    public string Location { get; }
}

public static class Paths
{
    static string _configPath;

    // The host may point this elsewhere (a temp folder in tests) before it loads a plug-in.
    public static string ConfigPath
    {
        get => _configPath ??= Path.Combine(BaseDir(), "BepInEx", "config");
        set => _configPath = value;
    }

    static string BaseDir()
    {
        var entry = Assembly.GetEntryAssembly()?.Location;
        return string.IsNullOrEmpty(entry) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(entry);
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The loader adds the plug-in as a component; everything the plug-in reads in Awake exists by then.
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
        Info = new PluginInfo(meta, GetType().Assembly.Location);
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
