// Stand-in for the modding library's modules (REPOLib.Modules): named network events and shop item registration.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules;

public sealed class NetworkedEvent
{
    // One sent event, as the host can inspect it; nothing is sent outside a room.
    public sealed class Outgoing
    {
        public Outgoing(string name, object data, ReceiverGroup receivers, float time)
        {
            Name = name;
            Data = data;
            Receivers = receivers;
            Time = time;
        }

        public string Name { get; }
        public object Data { get; }
        public ReceiverGroup Receivers { get; }
        public float Time { get; }
    }

    static readonly Dictionary<string, NetworkedEvent> _events = new();
    public static readonly List<Outgoing> Outbox = new();
    public static IReadOnlyCollection<string> Registered => _events.Keys;

    readonly Action<EventData> _handler;

    // Registers by name; every peer must use the same name. A later registration replaces an earlier one.
    public NetworkedEvent(string name, Action<EventData> eventAction)
    {
        Name = name;
        _handler = eventAction;
        EventCode = _events.TryGetValue(name, out var old) ? old.EventCode : (byte)_events.Count;
        _events[name] = this;
    }

    public string Name { get; }
    public byte EventCode { get; }

    public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions)
    {
        if (!PhotonNetwork.InRoom) return;
        Outbox.Add(new Outgoing(Name, eventContent, raiseEventOptions?.Receivers ?? ReceiverGroup.Others, UnityEngine.Time.time));
    }

    // Host side: runs the named event's handler as if another peer had sent the data.
    public static void Deliver(string name, object data, int sender = 2)
    {
        if (!_events.TryGetValue(name, out var ev)) throw new ArgumentException("No networked event named " + name);
        ev._handler?.Invoke(new EventData { Code = ev.EventCode, CustomData = data, Sender = sender });
    }

    internal static void Reset() => Outbox.Clear();
}

public static class Items
{
    // Adds the item to the game's item dictionary (keyed by the item asset's name) and keeps its prefab.
    public static Item RegisterItem(ItemAttributes itemAttributes)
    {
        var item = itemAttributes.item ?? throw new ArgumentException("ItemAttributes has no item");
        if (StatsManager.instance == null) throw new InvalidOperationException("No StatsManager to register " + item.name + " with");
        item.prefab = new PrefabRef(itemAttributes.gameObject);
        StatsManager.instance.itemDictionary[item.name] = item;
        return item;
    }

    // Spawns an active copy of a registered item's prefab; null if the item has no live prefab.
    public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
    {
        var prefab = item?.prefab?.Prefab;
        if (prefab == null) return null;
        var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        go.SetActive(true);
        return go;
    }
}
