/*
 * Carries the Locust's multiplayer traffic as named Photon events: the host sends state, kill,
 * sound, speech, mimic and banish messages to the other clients, and clients send sighting reports
 * only to the master client. Register must run before any Send method, because it creates the
 * event objects those methods raise. Each handler reads the object array by position, so the
 * element order in each Send must match the order its handler casts. Handlers drop arrays shorter
 * than expected, and each host-to-client handler ignores delivery on the host.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace TheLocust;

/// <summary>
/// Multiplayer transport. Host runs the AI and pushes a state snapshot; clients only
/// interpolate and report back when they see one of its bodies.
/// </summary>
internal static class LocustNet
{
    private static NetworkedEvent _state, _kill, _seen, _fx, _say, _mimic, _banish;
    /// <summary>
    /// Online needs both a multiplayer session and a joined Photon room. Every Send except SendSeen
    /// returns before raising when it is false, so single-player runs only the local side.
    /// </summary>
    public static bool Online => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
    public static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    public static void Register()
    {
        _state = new NetworkedEvent("TheLocust_State_v1", e =>
        {
            // The state travels as a byte, so LocustState values must fit in 0–255. It is unboxed
            // as a byte before the cast back to the enum.
            if (IsHost || e.CustomData is not object[] d || d.Length < 4) return;
            LocustDirector.Instance?.ClientState(
                (LocustState)(byte)d[0], (Vector3)d[1], (Quaternion)d[2], (int)d[3]);
        });

        _kill = new NetworkedEvent("TheLocust_Kill_v1", e =>
        {
            if (IsHost || e.CustomData is not object[] d || d.Length < 3) return;
            LocustFX.Instance?.PlayKill((int)d[0], (Vector3)d[1], (Quaternion)d[2]);
        });

        _fx = new NetworkedEvent("TheLocust_Fx_v1", e =>
        {
            if (IsHost || e.CustomData is not object[] d || d.Length < 2) return;
            LocustFX.PlaySound((byte)d[0], (Vector3)d[1]);
        });

        _say = new NetworkedEvent("TheLocust_Say_v1", e =>
        {
            if (IsHost || e.CustomData is not object[] d || d.Length < 2) return;
            LocustDirector.Instance?.Entity?.Say((int)d[0], (int)d[1]);
        });

        _mimic = new NetworkedEvent("TheLocust_Mimic_v1", e =>
        {
            if (IsHost || e.CustomData is not object[] d || d.Length < 3) return;
            LocustFX.PlayMimic((string)d[0], (Vector3)d[1], (float)d[2]);
        });

        _banish = new NetworkedEvent("TheLocust_Banish_v1", e =>
        {
            if (IsHost || e.CustomData is not object[] d || d.Length < 1) return;
            var entity = LocustDirector.Instance?.Entity;
            // The state change happens only when an entity exists, but the banish effect is played
            // at the floor position either way.
            if (entity != null) entity.SetState(LocustState.Banished);
            LocustBanish.Play(entity, (Vector3)d[0]);
        });

        _seen = new NetworkedEvent("TheLocust_Seen_v1", e =>
        {
            // Client → host: this client says one of MY bodies is on screen.
            if (!IsHost || e.CustomData is not object[] d || d.Length < 3) return;
            // The payload is the view id, then seen, then lit, in the same order SendSeen packs
            // them.
            LocustDirector.Instance?.ReportSeen((int)d[0], (bool)d[1], (bool)d[2]);
        });
    }

    public static void SendState(LocustState s, Vector3 pos, Quaternion rot, int target)
    {
        if (!Online) return;
        // All events use reliable delivery, so states arrive in order and none are skipped.
        _state.RaiseEvent(new object[] { (byte)s, pos, rot, target },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendKill(int victim, Vector3 pos, Quaternion rot)
    {
        if (!Online) return;
        _kill.RaiseEvent(new object[] { victim, pos, rot },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendFx(byte kind, Vector3 pos)
    {
        // Fx, Say, Mimic and Banish play on the sender first because ReceiverGroup.Others excludes
        // the sender from the raised event. SendState and SendKill play nothing locally.
        LocustFX.PlaySound(kind, pos);
        if (!Online) return;
        _fx.RaiseEvent(new object[] { kind, pos },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendSay(LocustEntity e, int line, int mimic)
    {
        e.Say(line, mimic); // local echo
        if (!Online) return;
        _say.RaiseEvent(new object[] { line, mimic },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendMimic(string clip, Vector3 pos, float warp)
    {
        LocustFX.PlayMimic(clip, pos, warp);
        if (!Online) return;
        _mimic.RaiseEvent(new object[] { clip, pos, warp },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendBanish(LocustEntity e, Vector3 floor)
    {
        LocustBanish.Play(e, floor); // local echo
        if (!Online) return;
        _banish.RaiseEvent(new object[] { floor },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    public static void SendSeen(int viewId, bool seen, bool lit)
    {
        // Host already knows locally; everyone else reports.
        if (IsHost) LocustDirector.Instance?.ReportSeen(viewId, seen, lit);
        else _seen.RaiseEvent(new object[] { viewId, seen, lit },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
    }
}
