/*
 * Tests plugin start-up and the debug keys. Start-up must write every setting to the config file
 * and register the seven networked events. It also applies the name patches, falls back to a
 * built-in silhouette and loads one clip per sound category. The debug keys F7 to F10 spawn the
 * Locust, play a lure, speak and drop a crucifix.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace TheLocust.Tests;

public class StartTests
{
    [Fact]
    public void LoaderStartBindsSettingsRegistersEventsPatchesNamesAndLoadsAssets()
    {
        World.Start();
        var cfg = File.ReadAllText(World.ConfigFile);
        // Each setting must appear in the written config file as a "key = " line.
        foreach (var key in new[] { "SpawnChance", "SpawnDelay", "Cooldown", "HiddenCrucifix", "ShopCrucifix", "Volume",
                     "ForceSpawnKey", "TestLureKey", "TestSayKey", "SpawnCrucifixKey" })
            Assert.Contains(key + " = ", cfg);
        // With no overrides, SpawnDelay reads 9999.
        Assert.Equal(9999f, Plugin.SpawnDelay.Value);
        // Seven events with this prefix, matching State, Fx, Kill, Seen, Mimic, Say and Banish
        // from the net tests.
        Assert.Equal(7, NetworkedEvent.Registered.Count(n => n.StartsWith("TheLocust_")));
        var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemAttributes), "RefreshLocalizations"));
        Assert.Contains(patched.Postfixes, p => p.owner == Plugin.Guid);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(MapShopScreen), "ItemNameGet")));
        // The fallback silhouette must still have a child named Head.
        Assert.True(World.Logged("using fallback silhouette"));
        Assert.Contains(LocustAssets.Template.GetComponentsInChildren<Transform>(true), t => t.name == "Head");
        Assert.NotNull(LocustAssets.Crucifix);
        // Exactly one clip is found for each of the seven sound categories.
        Assert.True(World.Logged("Sounds: lurk=1, tilt=1, creak=1, lure=1, jumpscare=1, banish=1, holy=1"));
        Assert.NotNull(LocustDirector.Instance);
        Assert.NotNull(LocustFX.Instance);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void DebugKeysSpawnLureSpeakAndDropACrucifix()
    {
        World.Start();
        World.Enter();
        Input.Press(KeyCode.F7);
        Host.Frame();
        Assert.True(World.Logged("The Locust appeared at"));
        Input.Press(KeyCode.F8);
        Host.Frame();
        Assert.Contains(AudioSource.Played, p => p.Clip.name.StartsWith("lure"));
        Input.Press(KeyCode.F9);
        Host.Frame();
        // A single line is spoken, with a voice equal to the player's ViewID divided by 1000 in
        // integer division, so 1001 gives 1.
        Assert.Equal(World.Me.photonView.ViewID / 1000, Assert.Single(TTSVoice.Said).Voice);
        Input.Press(KeyCode.F10);
        Host.Frame();
        // The other one is the crucifix hidden when the Locust first appeared.
        var cross = Object.FindObjectsByType<CrucifixItem>(FindObjectsSortMode.None);
        // Exactly two crucifixes exist, and the one from F10 lies within 2 m of the player.
        Assert.Equal(2, cross.Length);
        Assert.Contains(cross, c => Vector3.Distance(c.transform.position, World.Me.transform.position) < 2f);
        Assert.Empty(Host.Errors);
    }
}
