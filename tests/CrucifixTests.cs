/*
 * Tests for the Sacred Crucifix item. It must register as a shop item with a scaled price and its
 * display name, and a setting must be able to disable it. Raising it must banish the Locust only
 * when it is held, close and not cooling down. Hold builds a small hall, spawns the Locust with F7
 * and a crucifix with F10, and puts the crucifix in the local player's grab. Use moves the
 * crucifix relative to the Locust and flips its toggle, which performs one raise. Every test calls
 * World.Start first, so settings given as config text apply from scratch.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TheLocust.Tests;

public class CrucifixTests
{
    /// <summary>
    /// SingleOrDefault gives null when nothing has this name and throws when two entries share it,
    /// so a duplicate registration also fails the test.
    /// </summary>
    static Item Registered() =>
        StatsManager.instance.itemDictionary.Values.SingleOrDefault(i => i.itemName == "Sacred Crucifix");

    [Fact]
    public void RegistersForTheShopAtTwoAndAHalfTimesTheTemplateWithItsDisplayName()
    {
        World.Start();
        var it = Registered();
        Assert.NotNull(it);
        Assert.Equal(2500f, it.value.valueMin);
        Assert.Equal(3750f, it.value.valueMax);
        Assert.False(it.disabled);
        Assert.Equal(1000f, StatsManager.instance.itemDictionary["Item Tracker"].value.valueMin);
        var attr = it.prefab.Prefab.GetComponent<ItemAttributes>();
        // The cached name field is private and is read through Traverse; both it and the shop
        // screen's name lookup must give the display name.
        attr.RefreshLocalizations();
        Assert.Equal("Sacred Crucifix", Traverse.Create(attr).Field("cachedItemName").GetValue<string>());
        Assert.Equal("Sacred Crucifix", MapShopScreen.ItemNameGet(it));
        Assert.Empty(Host.Errors);

        // With ShopCrucifix off, the item stays in the dictionary but is marked disabled, so
        // Registered still finds it.
        World.Start("[Crucifix]\nShopCrucifix = false");
        Assert.True(Registered().disabled);
    }

    // Spawns the Locust in a hall, stands the local player 2.5 m from it and hands them an F10 crucifix.
    static CrucifixItem Hold(string settings = "")
    {
        World.Start(settings, 3);
        World.Enter("############\n#1........p#\n#.........p#\n############");
        Input.Press(KeyCode.F7);
        Host.Frame();
        var l = World.Locust.transform.position;
        World.Place(World.Me, l + Vector3.right * -2.5f, l);
        Input.Press(KeyCode.F10);
        Host.Frame();
        var c = Object.FindAnyObjectByType<CrucifixItem>();
        // A local grabber bound to World.Me makes the crucifix count as held by this player, and
        // the extra frame lets the grab take effect.
        var g = new GameObject("Grabber").AddComponent<PhysGrabber>();
        g.isLocal = true;
        g.playerAvatar = World.Me;
        c.GetComponent<PhysGrabObject>().Grab(g);
        Host.Frame();
        return c;
    }

    /// <summary>
    /// Matches a screen-wide rect with the gold tint at any alpha, so the check still passes while
    /// the flash fades.
    /// </summary>
    static bool Gold() => GUI.Draws.Exists(d => d.Color == new Color(1f, 0.8f, 0.35f, d.Color.a) && d.Rect.width == Screen.width);

    static void Use(CrucifixItem c, float from)
    {
        var l = World.Locust.transform.position;
        // Places the cross 1.4 m above the Locust's origin and `from` metres toward the player;
        // with the player 2.5 m to the left and from = 1.5, it sits 1.5 m left of and 1.4 m above
        // the Locust.
        c.transform.position = l + Vector3.up * 1.4f + (World.Me.transform.position - l).normalized * from;
        var t = c.GetComponent<ItemToggle>();
        // Setting the opposite of the current state makes every call one raise, whatever the
        // toggle state was before.
        t.ToggleItem(!t.toggleState);
        Host.Frame();
    }

    [Fact]
    public void RaisedNearTheLocustFlashesSoundsAndBanishesItForTheLevel()
    {
        // A one-second cooldown means the later 10 s run would allow a respawn unless the
        // banishment lasts for the whole level.
        var c = Hold("[Spawn]\nCooldown = 1");
        var ui = new GameObject("UI").AddComponent<ItemInfoExtraUI>();
        AudioSource.Played.Clear();
        Use(c, 1.5f);
        Assert.Equal("[E] RAISE THE CROSS", ui.LastText);
        Assert.Contains(AudioSource.Played, p => p.Clip.name.Contains("holy") && p.Position == c.transform.position);
        Assert.True(Gold());
        Assert.True(World.Logged("The Locust was banished by the crucifix"));
        Assert.Equal(LocustState.Banished, World.Locust.State);
        var t0 = Time.time;
        // Sink reaching 99 marks the end of the sink-away, which must come 4 to 5.2 s after the
        // raise.
        Assert.True(World.RunUntil(() => World.Locust.Sink >= 99f, 6f));
        Assert.InRange(Time.time - t0, 4f, 5.2f);
        // The gold nova (80 quads of 0.12) goes off once, not on every frame after 4.2 s.
        Host.Run(0.5f);
        Assert.Equal(80, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(x => x.name == "LocustBurst" && x.localScale.x == 0.12f));
        // Appearance logs are counted before the player moves away, and the count must be the same
        // after 10 s, so nothing respawned.
        var n = ManualLogSource.History.Count(x => x.Contains("appeared at"));
        World.Place(World.Me, new Vector3(3f, 0f, 4f), new Vector3(9f, 0f, 4f));
        Host.Run(10f);
        Assert.Equal(LocustState.Hidden, World.Locust.State);
        Assert.Equal(n, ManualLogSource.History.Count(x => x.Contains("appeared at")));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void UnheldFarOrCoolingDownItDoesNotBanish()
    {
        var c = Hold();
        var g = c.GetComponent<PhysGrabObject>();
        var by = g.playerGrabbing[0];
        g.Release();
        // This first raise happens with nobody holding the cross and must do nothing.
        Use(c, 1.5f);
        g.Grab(by);
        AudioSource.Played.Clear();
        // At 12 m the raise still gives the holy sound and the gold flash but does not banish.
        Use(c, 12f);
        Assert.Contains(AudioSource.Played, p => p.Clip.name.Contains("holy") && p.Position == c.transform.position);
        Assert.True(Gold());
        Host.Run(1f);
        // A close raise one second after the far one is still within the cooldown, so it must not
        // banish either.
        Use(c, 1.5f);
        Assert.False(World.Logged("banished"));
        Assert.NotEqual(LocustState.Banished, World.Locust.State);
        Assert.Empty(Host.Errors);
    }
}
