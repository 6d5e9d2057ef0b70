/*
 * Tests multiplayer sync over REPOLib events named TheLocust_<Name>_v1. As host, the director
 * streams its state about ten times a second and sends one-off Fx, Kill, Mimic, Say and Banish
 * events to the other players. It also reacts to a Seen report from a client. As a client, it
 * builds and eases a remote Locust from delivered state, reports its own sight of it to the master
 * after a delay, plays mimic lures and dies when a kill lands.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace TheLocust.Tests;

public class NetTests
{
    static object[] Last(string name)
    {
        // Returns the payload of the newest outbox event with this name, or null if none was sent;
        // every host event checked here must go to the other players only.
        var e = NetworkedEvent.Outbox.LastOrDefault(x => x.Name == "TheLocust_" + name + "_v1");
        if (e == null) return null;
        Assert.Equal(ReceiverGroup.Others, e.Receivers);
        return (object[])e.Data;
    }

    [Fact]
    public void HostSendsStateTenTimesASecondAndEachEvent()
    {
        World.Start("Cooldown = 1");
        PhotonNetwork.InRoom = true;
        var lg = World.Enter();
        var me = World.Me;
        var p2 = lg.Players.First(p => p != me);
        var box = NetworkedEvent.Outbox;
        World.Director.ForceSpawn();
        var t0 = Time.time;
        Host.Run(3f);
        var st = box.Where(e => e.Name == "TheLocust_State_v1" && e.Time > t0).ToList();
        // Three seconds at ten per second is about 30; the range of 28 to 36 allows for frame
        // timing.
        Assert.InRange(st.Count, 28, 36);
        var d = Last("State");
        var l = World.Locust;
        // The state payload holds the state byte, position, rotation and the target player's
        // ViewID, in that order.
        Assert.Equal((byte)l.State, d[0]);
        Assert.True(Vector3.Distance(l.transform.position, (Vector3)d[1]) < 0.5f);
        Assert.True(Quaternion.Angle(l.transform.rotation, (Quaternion)d[2]) < 10f);
        Assert.Contains((int)d[3], lg.Players.Select(p => p.photonView.ViewID));

        // A door 8 m behind the pair: paranoia creaks it.
        var at = new Vector3(29, 0, 15);
        me.flashlightController.Toggle(true);
        // The third argument re-places the pair on every step, keeping them beside the door until
        // an Fx event goes out, for up to 90 s.
        Assert.True(World.RunUntil(() => Last("Fx") != null, 90f, () =>
        {
            World.Place(me, at, at - Vector3.right);
            World.Place(p2, at - 2 * Vector3.right, at - 3 * Vector3.right);
        }));
        // An Fx event of kind 0 carries a door's position as its second value.
        Assert.Equal((byte)0, Last("Fx")[0]);
        Assert.Contains(lg.Doors, h => h.transform.position == (Vector3)Last("Fx")[1]);

        // Alone, sprinting in the dark: it comes for me.
        me.SetSprinting(true);
        me.flashlightController.Toggle(false);
        // Moving p2 far away leaves me alone, sprinting with my flashlight off.
        World.Place(p2, new Vector3(55, 0, 39), new Vector3(59, 0, 39));
        Assert.True(World.RunUntil(() => Last("Kill") != null, 30f, () => World.Place(me, at, at - Vector3.right)));
        Assert.Equal(me.photonView.ViewID, Last("Kill")[0]);

        Assert.True(World.RunUntil(() => l.State == LocustState.Lurk, 6f));
        // A Seen report from p2 must move the Locust from Lurk to Stare within a second, and the
        // next state event must carry Stare.
        NetworkedEvent.Deliver("TheLocust_Seen_v1", new object[] { p2.photonView.ViewID, true, false });
        Assert.True(World.RunUntil(() => l.State == LocustState.Stare, 1f));
        Assert.Equal((byte)LocustState.Stare, Last("State")[0]);

        World.Director.TestLure();
        Assert.StartsWith("lure_", (string)Last("Mimic")[0]);
        World.Director.TestSay();
        Assert.Equal(me.photonView.ViewID, Last("Say")[1]);
        // The banish point is 2 m in front of the Locust at 1.4 m up, the same height Use sets in
        // the crucifix tests.
        World.Director.TryBanish(l.transform.position + l.transform.forward * 2f + Vector3.up * 1.4f);
        Assert.NotNull(Last("Banish"));
        Assert.Equal(LocustState.Banished, l.State);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ClientMirrorsTheStateDiesToAKillPlaysALureAndReportsItsSight()
    {
        World.Start();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        World.Enter();
        var me = World.Me;
        var at = me.transform.position;
        World.Place(me, at, at - Vector3.forward);
        var face = Quaternion.LookRotation(-Vector3.forward);
        void State(LocustState s, Vector3 p) =>
            NetworkedEvent.Deliver("TheLocust_State_v1", new object[] { (byte)s, p, face, me.photonView.ViewID });

        var a = new Vector3(11, 0, 19);
        // A Hidden state creates no Locust; the first visible state spawns a remote one exactly at
        // the sent position.
        State(LocustState.Hidden, a);
        Host.Frame();
        Assert.Null(World.Locust);
        State(LocustState.Lurk, a);
        var l = World.Locust;
        Assert.True(l.Remote);
        Assert.Equal(a, l.transform.position);
        var b = new Vector3(7, 0, 19);
        // The sample a quarter of the way along sits at x = 10, and then Watch targets x = 7.
        // After one frame x is between 7.5 and 10.5, so the client eases toward the target instead
        // of snapping to it.
        State(LocustState.Lurk, a + (b - a) / 4);
        State(LocustState.Watch, b);
        Host.Frame();
        var x = l.transform.position.x;
        Assert.InRange(x, 7.5f, 10.5f);
        Assert.Equal(LocustState.Watch, l.State);

        Host.Run(0.5f);
        // A client sends nothing while the Locust is out of its view.
        Assert.Empty(NetworkedEvent.Outbox);
        World.Place(me, at, b);
        var t = Time.time;
        Assert.True(World.RunUntil(() => NetworkedEvent.Outbox.Count > 0, 1f));
        // Once the player faces the Locust, the Seen report waits at least 0.25 s and then goes
        // only to the master, with the values ViewID, true, false.
        Assert.True(Time.time - t >= 0.25f);
        var seen = Assert.Single(NetworkedEvent.Outbox);
        Assert.Equal("TheLocust_Seen_v1", seen.Name);
        Assert.Equal(ReceiverGroup.MasterClient, seen.Receivers);
        Assert.Equal(new object[] { me.photonView.ViewID, true, false }, (object[])seen.Data);
        Assert.True(Vector3.Distance(b, l.transform.position) < 0.05f);

        // The lure pool is cleared first, so the clip must come from the name in the event, played
        // at the sent position.
        LocustMapAnalyzer.MimicPool.Clear();
        NetworkedEvent.Deliver("TheLocust_Mimic_v1", new object[] { "lure_whistle", a, 0f });
        Assert.Equal(a, Assert.Single(AudioSource.Played, p => p.Clip.name == "lure_whistle").Position);

        NetworkedEvent.Deliver("TheLocust_Kill_v1", new object[] { me.photonView.ViewID, a, face });
        Assert.Equal(LocustState.Kill, l.State);
        // After a Kill event the player is still alive at 0.8 s and dead by 1.2 s.
        Host.Run(0.8f);
        Assert.False(me.IsDead);
        Host.Run(0.4f);
        Assert.True(me.IsDead);
        Assert.Empty(Host.Errors);
    }
}
