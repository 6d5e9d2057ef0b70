// Stand-in for the host game's items: the item registry, item assets and their components, the shop's
// name lookup, and grabbing objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    // Every shop item, keyed by its asset name.
    public Dictionary<string, Item> itemDictionary = new();

    void Awake() => instance = this;

    internal override void OnCloned() => itemDictionary = new Dictionary<string, Item>(itemDictionary);

    // Host side: a shop item with a grabbable prefab, as the game's own items have.
    public static Item AddShopItem(string itemName, float valueMin, float valueMax)
    {
        if (instance == null)
        {
            var sm = new GameObject("StatsManager");
            DontDestroyOnLoad(sm);
            sm.AddComponent<StatsManager>();
        }
        var holder = new GameObject("Item Prefabs");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = itemName;
        prefab.layer = LayerMask.NameToLayer("PhysGrabObject");
        prefab.transform.SetParent(holder.transform, false);
        prefab.transform.localScale = Vector3.one * 0.3f;
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhysGrabObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = itemName;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = valueMin;
        item.value.valueMax = valueMax;
        item.prefab = new PrefabRef(prefab);
        prefab.AddComponent<ItemAttributes>().item = item;
        instance.itemDictionary[itemName] = item;
        return item;
    }
}

// The game's reference to a prefab; plug-ins read it with reflection.
public class PrefabRef
{
    public PrefabRef(GameObject prefab) => Prefab = prefab;

    public GameObject Prefab { get; }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string description;
    public Value value;
    public int maxAmount;
    public int maxAmountInShop;
    public bool disabled;
    public PrefabRef prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string cachedItemName;

    // The game caches the internal asset name here; a patch may replace it with a display name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations() => cachedItemName = item != null ? item.name : null;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    // Host side: what using the item does.
    public void ToggleItem(bool on) => toggleState = on;
}

public class ItemEquippable : MonoBehaviour
{
}

public class ItemInfoExtraUI : MonoBehaviour
{
    public static ItemInfoExtraUI instance;

    // The last hint shown, for the host to read.
    public string LastText;
    public Color LastColor;

    void Awake() => instance = this;

    public void ItemInfoText(string message, Color color)
    {
        LastText = message;
        LastColor = color;
    }
}

public class MapShopScreen : MonoBehaviour
{
    // The shop shows the internal asset name; a patch may replace it with a display name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ItemNameGet(Item item) => item != null ? item.name : "";
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new();
    private PlayerAvatar lastPlayerGrabbing;

    // Host side: a player's grabber takes hold of / lets go of this object.
    public void Grab(PhysGrabber by)
    {
        grabbed = true;
        if (!playerGrabbing.Contains(by)) playerGrabbing.Add(by);
        lastPlayerGrabbing = by.playerAvatar;
    }

    public void Release()
    {
        grabbed = false;
        playerGrabbing.Clear();
    }

    internal override void OnCloned() => playerGrabbing = new List<PhysGrabber>(playerGrabbing);
}

public class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
    public PlayerAvatar playerAvatar;
}
