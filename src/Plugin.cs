/*
 * Settings are bound, the network events and name patches registered, and one persistent host
 * object built with the director and effects before the asset load starts; after that, Update only
 * polls the four debug shortcuts and forwards each press to the director. The director is read
 * through its static Instance, which its own code fills when the host object is created. Each
 * setting lives in the plug-in's .cfg file, so a value already saved there wins over the default
 * passed to Bind.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheLocust;

/// <summary>
/// The loader's entry point: binds the settings, registers the network events and name
/// patches, and starts the director, the effects and the asset load.
/// </summary>
[BepInPlugin(Guid, "The Locust", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "TheLocust";

    public static ManualLogSource Log;
    /// <summary>
    /// The plug-in's own folder; LocustAssets searches it and everything beneath it.
    /// </summary>
    public static string Dir;
    public static ConfigEntry<float> SpawnChance, SpawnDelay, Cooldown, Volume;
    public static ConfigEntry<bool> HiddenCrucifix, ShopCrucifix;
    private static ConfigEntry<KeyboardShortcut> _spawnKey, _lureKey, _sayKey, _crossKey;

    private void Awake()
    {
        Log = Logger;
        // Dir must be set before the asset load starts, because that coroutine searches this
        // folder.
        Dir = Path.GetDirectoryName(Info.Location);
        SpawnChance = Config.Bind("Spawn", "SpawnChance", 0.35f, "Chance (0 to 1) that the Locust hunts a level.");
        SpawnDelay = Config.Bind("Spawn", "SpawnDelay", 120f, "Seconds into a level before the spawn roll.");
        Cooldown = Config.Bind("Spawn", "Cooldown", 60f, "Seconds it stays hidden after a kill or a frenzy broken by torchlight.");
        HiddenCrucifix = Config.Bind("Crucifix", "HiddenCrucifix", true, "Hide a Sacred Crucifix in each level the Locust appears in.");
        ShopCrucifix = Config.Bind("Crucifix", "ShopCrucifix", true, "Sell the Sacred Crucifix in the shop.");
        // LocustFX.Play multiplies each one-shot's volume by this value, so 0 silences the
        // Locust's own sounds and 1 plays them at full clip volume.
        Volume = Config.Bind("Audio", "Volume", 1f, "Volume of the Locust's own sounds (0 to 1).");
        // Function keys, so the debug calls work without editing the config first.
        _spawnKey = Config.Bind("Debug", "ForceSpawnKey", new KeyboardShortcut(KeyCode.F7), "Spawn the Locust now (host).");
        _lureKey = Config.Bind("Debug", "TestLureKey", new KeyboardShortcut(KeyCode.F8), "Spawn if needed and sound a lure (host).");
        _sayKey = Config.Bind("Debug", "TestSayKey", new KeyboardShortcut(KeyCode.F9), "Spawn if needed and speak a line in your voice (host).");
        _crossKey = Config.Bind("Debug", "SpawnCrucifixKey", new KeyboardShortcut(KeyCode.F10), "Drop a Sacred Crucifix in front of you (host).");

        LocustNet.Register();
        LocustCrucifix.PatchNames(new Harmony(Guid));
        var host = new GameObject("TheLocust");
        // Kept with DontDestroyOnLoad, the host object survives level unloads, which remove every
        // other root object.
        DontDestroyOnLoad(host);
        host.AddComponent<LocustDirector>();
        host.AddComponent<LocustFX>();
        // The asset load runs as a coroutine on the plug-in component itself, so it spreads over
        // frames and stops only if this component goes away.
        StartCoroutine(LocustAssets.Load());
    }

    private void Update()
    {
        var d = LocustDirector.Instance;
        // Unity's null check also catches a destroyed director, so key presses are ignored until
        // the director exists and again after it is gone.
        if (d == null) return;
        if (_spawnKey.Value.IsDown()) d.ForceSpawn();
        if (_lureKey.Value.IsDown()) d.TestLure();
        if (_sayKey.Value.IsDown()) d.TestSay();
        if (_crossKey.Value.IsDown()) d.SpawnCrucifix();
    }
}
