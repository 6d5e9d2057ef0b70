using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// One engine world per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheLocust.Tests;

/// <summary>
/// Starts the plug-in the way the loader does, in a clean world, and enters levels for it.
/// </summary>
internal static class World
{
    public static readonly string Dir = AppContext.BaseDirectory;
    public static readonly string Map = File.ReadAllText(Path.Combine(Dir, "level.txt"));
    public static string ConfigFile;

    public static LocustDirector Director => LocustDirector.Instance;
    public static LocustEntity Locust => LocustDirector.Instance.Entity;
    public static PlayerAvatar Me => SemiFunc.PlayerAvatarLocal();

    /// <summary>
    /// A fresh world with the plug-in loaded, assets in and the shop filled; the settings given
    /// are written to the config file before the plug-in reads it.
    /// </summary>
    public static void Start(string settings = "", int seed = 1)
    {
        Host.Reset();
        ManualLogSource.History.Clear();
        ManualLogSource.Quiet = true;
        LocustCrucifix.Registered = false;
        LocustCrucifix.ItemAsset = null;
        LocustFX.Gaze = false;
        UnityEngine.Random.InitState(seed);
        var cfg = Path.Combine(Path.GetTempPath(), "locust-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cfg);
        ConfigFile = Path.Combine(cfg, Plugin.Guid + ".cfg");
        File.WriteAllText(ConfigFile, "[Spawn]\nSpawnDelay = 9999\n" + settings + "\n");
        Chainloader.Load(Path.Combine(Dir, "TheLocust.dll"), cfg);
        StatsManager.AddShopItem("Item Tracker", 1000f, 1500f);
        Host.Run(0.5f);
    }

    /// <summary>Builds the level and runs frames until the map scan is done.</summary>
    public static LevelGenerator Enter(string map = null, int local = 0)
    {
        var lg = LevelGenerator.Build(map ?? Map, local);
        Host.Run(1f);
        return lg;
    }

    public static bool Logged(string text) => ManualLogSource.History.Exists(l => l.Contains(text));

    /// <summary>Runs frames until the condition holds; false when the time runs out.</summary>
    public static bool RunUntil(Func<bool> done, float seconds, Action each = null)
    {
        for (var t = 0f; t < seconds; t += 1f / 30f)
        {
            if (done()) return true;
            each?.Invoke();
            Host.Frame();
        }
        return done();
    }

    /// <summary>Puts a player at a point, facing another.</summary>
    public static void Place(PlayerAvatar p, Vector3 at, Vector3 facing)
    {
        p.transform.position = at;
        var d = facing - at;
        d.y = 0f;
        if (d.sqrMagnitude > 1e-4f) p.transform.rotation = Quaternion.LookRotation(d);
    }
}
