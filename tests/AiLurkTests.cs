using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TheLocust.Tests;

public class AiLurkTests
{
    static LocustState S => World.Locust.State;
    static Vector3 At => World.Locust.transform.position;
    static bool Flag(string f) => Traverse.Create(World.Director).Field<bool>(f).Value;

    // Runs until the condition holds, noting each state the Locust goes through.
    static bool Track(List<LocustState> states, System.Func<bool> done, float s, System.Action each = null) =>
        World.RunUntil(done, s, () =>
        {
            if (states.Count == 0 || states[^1] != S) states.Add(S);
            each?.Invoke();
        });

    [Fact]
    public void LurksPeeksRoundADoorStaresBackRetreatsAndClings()
    {
        // Both players start in the far room. Spawning at once, before the map scan is done, it
        // lurks at cover points.
        var m = World.Map.Replace('1', '.').Replace('2', '.').Split('\n');
        m[16] = m[16].Remove(23, 1).Insert(23, "2");
        m[17] = m[17].Remove(23, 1).Insert(23, "1");
        World.Start("[Spawn]\nSpawnDelay = 0\nSpawnChance = 1\n", 16);
        var lg = World.Enter(string.Join("\n", m));
        var states = new List<LocustState>();
        Assert.True(Track(states, () => S == LocustState.Peek, 5f));
        Host.Run(0.5f);
        var door = lg.Doors[1];
        var creak = Assert.Single(AudioSource.Played, p => p.Clip.name.Contains("creak"));
        Assert.True(Vector3.Distance(door.transform.position, creak.Position) < 0.5f);
        Assert.InRange(Mathf.Abs(door.GetComponent<HingeJoint>().angle), 10f, 30f);

        // Looked at, it stares back.
        var me = World.Me;
        var p2 = lg.Players[1];
        Assert.True(Track(states, () => S == LocustState.Stare, 30f, () => World.Place(me, me.transform.position, At)));
        Assert.Contains(LocustState.Watch, states);

        // The other player walks up to it at 1 m/s while nobody looks at it: it retreats at 3.5 m.
        World.Place(me, me.transform.position, me.transform.position + Vector3.right);
        Assert.True(Track(states, () => Flag("_retreat"), 30f, () =>
        {
            var to = At - p2.transform.position;
            to.y = 0f;
            World.Place(p2, p2.transform.position + to.normalized / 30f, At);
        }));
        Assert.Equal(LocustState.Lurk, S);
        Assert.InRange(Vector3.Distance(p2.transform.position, At), 3f, 3.5f);

        // Left alone, it clings to a high node or hides under the table.
        Assert.True(Track(states, () => S == LocustState.Under || S == LocustState.Crawl && Flag("_cling"), 120f));
        Assert.True(S == LocustState.Under || World.RunUntil(() => At.y > 3f, 3f));
        Assert.Empty(Host.Errors);
    }

    // The local player alone in the dark room with the table, facing the wall, torch off.
    static PlayerAvatar Lone(int seed)
    {
        World.Start("[Spawn]\nCooldown = 2\n", seed);
        var lg = World.Enter();
        lg.Players[1].SetDisabled(true);
        World.Place(World.Me, new Vector3(3, 0, 33), new Vector3(0, 0, 33));
        World.Director.ForceSpawn();
        return World.Me;
    }

    [Fact]
    public void LonePlayerInTheDarkIsStruckFromTheCeilingAndKilled()
    {
        var me = Lone(3);
        var states = new List<LocustState>();
        Assert.True(Track(states, () => me.IsDead, 90f));
        Assert.Equal([LocustState.Crawl, LocustState.Frenzy, LocustState.Kill], states.TakeLast(3));
        var cam = Camera.main.transform;
        Assert.InRange(Vector3.Angle(cam.forward, World.Locust.FacePosition - cam.position), 0f, 1f);
        var scare = Assert.Single(AudioSource.Played, p => p.Clip.name.Contains("jumpscare"));
        Assert.True(Vector3.Distance(scare.Position, At) < 0.01f);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void TorchlightBreaksAChargeAndTwoTorchesDriveItOff()
    {
        var me = Lone(3);
        void Aim() => World.Place(me, me.transform.position, At);
        // The strike: a crawl that starts with its tilt cry. The torch goes on and follows it.
        var n = 0;
        Assert.True(World.RunUntil(() => S == LocustState.Crawl && AudioSource.Played.Count > n
            && AudioSource.Played[^1].Clip.name.EndsWith("tilt") && AudioSource.Played[^1].Volume == 1f, 90f,
            () => n = AudioSource.Played.Count));
        me.flashlightController.Toggle(true);
        var states = new List<LocustState>();
        Assert.True(Track(states, () => S == LocustState.Hidden, 8f, Aim));
        Assert.Contains(LocustState.Frenzy, states);
        Assert.False(me.IsDead);
        Assert.DoesNotContain(AudioSource.Played, p => p.Clip.name.Contains("jumpscare"));
        // Back after the two-second cooldown.
        var t = Time.time;
        Assert.True(World.RunUntil(() => S != LocustState.Hidden, 10f));
        Assert.InRange(Time.time - t, 1.9f, 2.2f);

        // Seen in the local torch, and the other player reports it lit too: it crawls off.
        var p2 = SemiFunc.PlayerGetList()[1];
        p2.SetDisabled(false);
        World.Place(p2, me.transform.position + Vector3.forward, At);
        Assert.True(World.RunUntil(() => LocustFX.Gaze, 60f, Aim));
        World.Director.ReportSeen(p2.photonView.ViewID, true, true);
        Assert.True(World.RunUntil(() => S == LocustState.Crawl || Flag("_retreat"), 1f, Aim));
        var d = Vector3.Distance(At, me.transform.position);
        var last = At;
        Assert.True(World.RunUntil(() => S == LocustState.Hidden, 4f, () => { Aim(); last = At; }));
        Assert.True(Vector3.Distance(last, me.transform.position) > d);
        Assert.Empty(Host.Errors);
    }
}
