/*
 * Registers an optional shop item by cloning the prefab of an existing game item, stripping most
 * of its item scripts and visuals, and attaching a cross model, one resized box collider and a
 * CrucifixItem behaviour before handing it to REPOLib with a renamed copy of the template's Item
 * asset. TryRegister can be called repeatedly and runs Register at most once, after the game's
 * item dictionary is filled. Harmony postfixes make the item show its display name. At runtime
 * CrucifixItem glows while held and, when its toggle flips while held and off cooldown, plays a
 * sound and, on the host, asks the director to banish.
 */
using System.Collections.Generic;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace TheLocust;

/// Optional shop item: the Crucifix is the banishment half of the ritual.
/// Clone of an existing ItemAttributes prefab (REPOLib custom-item technique),
/// scripts stripped, our mesh + toggle on item use (default [E]).
internal static class LocustCrucifix
{
    public const string Name = "Sacred Crucifix";
    public const string PrefabName = "Item Sacred Crucifix";
    public static bool Registered;
    public static Item ItemAsset;
    /// <summary>
    /// Tried in order, each by substring match against every item name, so earlier entries are
    /// preferred whenever a usable match exists.
    /// </summary>
    private static readonly string[] Templates = { "Tracker", "Duck", "Health Pack", "Grenade" };
    /// <summary>
    /// Components whose type name starts with "Item" are destroyed in the clone unless listed here.
    /// </summary>
    private static readonly HashSet<string> Keep = new HashSet<string>
        { "ItemAttributes", "ItemEquippable", "ItemToggle" };

    public static void TryRegister()
    {
        // Returns without setting Registered while assets or the item dictionary are not ready, so
        // a later call tries again.
        if (Registered || LocustAssets.Crucifix == null || StatsManager.instance == null
            || StatsManager.instance.itemDictionary == null || StatsManager.instance.itemDictionary.Count == 0) return;
        // Set before Register runs, so a throwing or template-less attempt is not repeated on
        // later calls.
        Registered = true;
        try { Register(); }
        catch (System.Exception ex) { Plugin.Log.LogError("Sacred Crucifix registration failed: " + ex); }
    }

    private static void Register()
    {
        Item template = null;
        GameObject templatePrefab = null;
        foreach (string t in Templates)
        {
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                if (item == null || item.itemName == null || !item.itemName.Contains(t)) continue;
                // The prefab is read through reflection from a property named Prefab; if that
                // yields no GameObject, the item is skipped.
                var pf = Traverse.Create(item.prefab).Property("Prefab").GetValue() as GameObject;
                if (pf == null || pf.GetComponent<ItemAttributes>() == null || pf.GetComponent<PhysGrabObject>() == null) continue;
                template = item; templatePrefab = pf; break;
            }
            if (template != null) break;
        }
        if (template == null)
        {
            Plugin.Log.LogWarning("Sacred Crucifix: no template item found");
            return;
        }

        // Cloned prefab lives under an inactive holder so Awake/Start never run mid-clone
        var holder = new GameObject("LocustItemHolder");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var go = Object.Instantiate(templatePrefab, holder.transform);
        go.name = PrefabName;
        // For example ItemToggle survives, while any other "Item..." type and any type containing
        // "Battery" is removed; DestroyImmediate removes them at once rather than at frame end,
        // before registration.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string n = mb.GetType().Name;
            if ((n.StartsWith("Item") && !Keep.Contains(n)) || n.Contains("Battery"))
                Object.DestroyImmediate(mb);
        }
        // Template visuals are hidden rather than removed, so only the cross model added below is
        // seen.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
            r.forceRenderingOff = true;
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var canvas in go.GetComponentsInChildren<Canvas>(true)) canvas.gameObject.SetActive(false);
        // Added when the template lacked one, since CrucifixItem reads its toggleState.
        if (go.GetComponent<ItemToggle>() == null) go.AddComponent<ItemToggle>();

        var model = Object.Instantiate(LocustAssets.Crucifix, go.transform);
        model.name = "CrossModel";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.SetActive(true);

        // Only the first non-trigger collider remains as the physics shape; later ones are
        // disabled, and a non-box first collider is swapped for a BoxCollider with the same
        // physics material.
        bool firstCol = true;
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger) continue;
            if (!firstCol) { col.enabled = false; continue; }
            firstCol = false;
            var root = col.transform;
            var box = col as BoxCollider;
            if (box == null)
            {
                var inherit = col.sharedMaterial; // preserve the physics material
                Object.DestroyImmediate(col);
                box = root.gameObject.AddComponent<BoxCollider>();
                box.sharedMaterial = inherit;
            }
            // Center and size are expressed in the clone root's frame and converted into the
            // collider's transform, so the box is 0.27 x 0.45 x 0.06 root units centred on the
            // root; Abs removes negative components produced by rotation.
            box.center = root.InverseTransformPoint(go.transform.position);
            var s = root.InverseTransformVector(go.transform.TransformVector(new Vector3(0.27f, 0.45f, 0.06f)));
            box.size = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        go.AddComponent<CrucifixItem>();
        // Copied from the template so every field not set below keeps the template's value.
        var asset = Object.Instantiate(template);
        asset.name = PrefabName;
        asset.itemName = Name;
        asset.description = "Carved wood and gold. The only thing it fears.";
        var value = ScriptableObject.CreateInstance<Value>();
        // Value range is 2.5 times the template's, e.g. 1000–2000 becomes 2500–5000; without a
        // template Value it is 6000–8000.
        value.valueMin = template.value != null ? template.value.valueMin * 2.5f : 6000f;
        value.valueMax = template.value != null ? template.value.valueMax * 2.5f : 8000f;
        asset.value = value;
        asset.maxAmount = 2;
        asset.maxAmountInShop = 1;
        asset.disabled = !Plugin.ShopCrucifix.Value;
        // The prefab must point at the new asset before it is registered.
        go.GetComponent<ItemAttributes>().item = asset;
        ItemAsset = asset;
        Items.RegisterItem(go.GetComponent<ItemAttributes>());
        Plugin.Log.LogInfo("Sacred Crucifix registered (template: " + template.itemName + ")");
    }

    /// Live (cached) item names show internal clone names; override both hooks.
    public static void PatchNames(Harmony h)
    {
        // Each patch is applied only if its method is found, so a missing method just skips that
        // rename.
        var mAttr = AccessTools.Method(typeof(ItemAttributes), "RefreshLocalizations");
        if (mAttr != null) h.Patch(mAttr, postfix: new HarmonyMethod(typeof(LocustCrucifix), nameof(AttrName)));
        var mShop = AccessTools.Method("MapShopScreen:ItemNameGet");
        if (mShop != null) h.Patch(mShop, postfix: new HarmonyMethod(typeof(LocustCrucifix), nameof(ShopName)));
    }

    private static void AttrName(ItemAttributes __instance)
    {
        // Only items whose asset carries this display name get their cached name overwritten.
        if (__instance.item != null && __instance.item.itemName == Name)
            Traverse.Create(__instance).Field("cachedItemName").SetValue(Name);
    }

    private static void ShopName(object[] __args, ref string __result)
    {
        foreach (var a in __args)
        {
            // Any argument equal to the prefab or display name, or an Item with the display name,
            // forces the display name; other results are left alone.
            if ((a as string == PrefabName) || (a as string == Name) || (a is Item it && it.itemName == Name))
                __result = Name;
        }
    }

    public static void Spawn(Vector3 pos)
    {
        // Does nothing until registration has produced the asset.
        if (ItemAsset != null) Items.SpawnItem(ItemAsset, pos, Quaternion.identity);
    }
}

internal sealed class CrucifixItem : MonoBehaviour
{
    private ItemToggle _toggle;
    private PhysGrabObject _grab;
    private Light _glow;
    private bool _last;
    private float _cool, _flash;

    private void Start()
    {
        _toggle = GetComponent<ItemToggle>();
        _grab = GetComponent<PhysGrabObject>();
        var lg = new GameObject("CrossGlow");
        lg.transform.SetParent(transform, false);
        _glow = lg.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.75f, 0.3f);
        _glow.range = 3f;
        _glow.intensity = 0f;
        // Records the starting toggle state so the first Update does not treat it as a use.
        if (_toggle != null) _last = _toggle.toggleState;
    }

    private void Update()
    {
        // Keeps falling below zero; only whether it is positive matters.
        _cool -= Time.deltaTime;
        // A flash decays from 1 to 0 in half a second.
        _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 2f);
        bool held = _grab != null && _grab.grabbed;
        // While held the glow pulses between 0.35 and 0.65; a fresh flash adds up to 7 and widens
        // the range to 9.
        _glow.intensity = (held ? 0.5f + 0.15f * Mathf.Sin(Time.time * 3f) : 0f) + _flash * 7f;
        _glow.range = 3f + _flash * 6f;

        // The prompt is shown only to the local player holding it.
        bool localHeld = held && _grab.playerGrabbing != null &&
                         _grab.playerGrabbing.Exists(g => g != null && g.isLocal);
        if (localHeld && ItemInfoExtraUI.instance != null)
            ItemInfoExtraUI.instance.ItemInfoText("[E] RAISE THE CROSS", new Color(1f, 0.8f, 0.35f));

        // Any flip of the toggle counts as a use; _last updates even when the use is rejected
        // below, so a flip during cooldown or while not held is consumed.
        if (_toggle == null || _toggle.toggleState == _last) return;
        _last = _toggle.toggleState;
        if (_cool > 0f || !held) return;
        _cool = 3f;
        _flash = 1f;
        // Prefers a "holy" clip whose name contains "tones", otherwise a random "holy" clip; null
        // when there is no "holy" entry.
        var clip = LocustAssets.Sounds.TryGetValue("holy", out var l)
            ? l.Find(x => x.name.Contains("tones")) ?? LocustAssets.Random("holy") : null;
        if (clip != null) AudioSource.PlayClipAtPoint(clip, transform.position, 0.8f * Plugin.Volume.Value);
        if (localHeld) LocustFX.Instance?.Holy(0.35f);
        // Only the host attempts the banishment; other clients get the sound and light only.
        if (LocustNet.IsHost) LocustDirector.Instance?.TryBanish(transform.position);
    }
}
