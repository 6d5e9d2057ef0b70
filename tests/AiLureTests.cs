/*
 * Checks how the Locust behaves by driving a simulated game through World and Host. It covers a
 * door creak behind the targeted pair followed by a mimicked lure sound, a spoken line in another
 * player's voice, a flinch and retarget when a held object is thrown into it fast, and the stare
 * and screen darkening when a player keeps it in view. Each test calls World.Start, enters a level
 * (some from a character map) and forces the spawn through World.Director. It then steps frames
 * with RunUntil or Run. Results come from recorded sounds, TTS lines, GUI draws and private
 * director fields, and every test ends by requiring Host.Errors to be empty.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace TheLocust.Tests;

public class AiLureTests
{
    /// <summary>
    /// Reads a private field by name through Harmony's Traverse, so the tests can check director
    /// state such as _target, _aggr, _litBy and _seenBy.
    /// </summary>
    static T Get<T>(object o, string f) => Traverse.Create(o).Field(f).GetValue<T>();

    [Fact]
    public void ADoorBehindTheTargetCreaksAndAPairKeptTogetherHearsAMimickedLure()
    {
        // A closet behind a door at the pair's backs; the one level point is in a room 21 m off,
        // so the Locust never comes within 20 m to build aggression and strike.
        World.Start();
        var lg = World.Enter("####################\n#.#..1..######.....#\n#.D.....######p....#\n#.#..2..######.....#\n####################");
        var door = lg.Doors[0].transform.position;
        var hinge = lg.Doors[0].GetComponent<HingeJoint>();
        foreach (var p in lg.Players)
        {
            var z = p.transform.position.z;
            // Each player keeps its own row z but stands at x 7.9, looking toward x 20, so the
            // door on the west side is at the pair's backs.
            World.Place(p, new(7.9f, 0, z), new(20, 0, z));
            p.flashlightController.Toggle(true);
        }
        World.Director.ForceSpawn();
        bool Heard(string k) => AudioSource.Played.Exists(s => s.Clip.name.Contains(k));
        Assert.True(World.RunUntil(() => Heard("creak"), 450));
        // The creak is heard while the hinge still reads 0 degrees, so the sound comes before the
        // door moves; the next assertion then gives it 3 more to swing past 10 degrees.
        Assert.Equal(0f, hinge.angle);
        // The creak must play at the door itself, within 0.1 m.
        Assert.True(Vector3.Distance(AudioSource.Played.Find(s => s.Clip.name.Contains("creak")).Position, door) < 0.1f);
        Assert.True(World.RunUntil(() => Mathf.Abs(hinge.angle) > 10f, 3));
        var pool = LocustMapAnalyzer.MimicPool.Select(c => c.name).ToList();
        Assert.True(World.RunUntil(() => AudioSource.Played.Exists(s => pool.Contains(s.Clip.name)), 300));
        var lure = AudioSource.Played.Find(s => pool.Contains(s.Clip.name));
        // The lure must come from 12 to 22 m from the pair's spot, rather than from among them.
        Assert.InRange(Vector3.Distance(new(7.9f, 1.2f, 5), lure.Position), 12f, 22f);
        Assert.DoesNotContain(lg.Players, p => p.IsDead);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void UnseenAtMidRangeItSpeaksALineInTheVoiceOfThePlayerItMimics()
    {
        World.Start();
        var lg = World.Enter();
        World.Director.ForceSpawn();
        var t0 = Time.time;
        Assert.True(World.RunUntil(() => TTSVoice.Said.Count > 0, 60));
        // The first spoken line may not come in the first 12 seconds after the spawn.
        Assert.True(Time.time - t0 >= 12f);
        var said = TTSVoice.Said[0];
        Assert.Contains(said.Text, LocustVoice.Lines);
        // It addresses the other player in that player's own voice.
        var target = Get<PlayerAvatar>(World.Director, "_target");
        // The voice number is the other player's ViewID divided by 1000, the owner part of a
        // Photon view ID; for example, ViewID 2001 gives voice 2.
        Assert.Equal(lg.Players.Single(p => p != target).photonView.ViewID / 1000, said.Voice);
        // The line is placed 2.3 m above the Locust's base, within 0.5 m.
        Assert.True(Vector3.Distance(said.Position, World.Locust.transform.position + Vector3.up * 2.3f) < 0.5f);
        var d = said.Position - target.transform.position;
        // The horizontal distance to the target must fall between 5 and 22 m; y is dropped so that
        // height does not count.
        Assert.InRange(new Vector2(d.x, d.z).magnitude, 5f, 22f);
        Assert.False(LocustFX.Gaze);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ABodyThrownIntoItFastMakesItFlinchAndTurnOnWhoeverLastHeldIt()
    {
        World.Start();
        var lg = World.Enter();
        World.Director.ForceSpawn();
        // One second of frames lets the director pick a target before the thrower is chosen as the
        // other player.
        Host.Run(1f);
        var by = lg.Players.First(p => p != Get<PlayerAvatar>(World.Director, "_target"));
        var box = new GameObject("Crate");
        box.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var rb = box.AddComponent<Rigidbody>();
        // With gravity off, the thrown box flies straight at the body.
        rb.useGravity = false;
        var grab = box.AddComponent<PhysGrabObject>();
        var hand = new GameObject("Hand").AddComponent<PhysGrabber>();
        hand.playerAvatar = by;
        // Grabbing and releasing at once records this player as the box's last holder, without it
        // being held during the throw.
        grab.Grab(hand);
        grab.Release();
        // Thrown from just outside its body, so it goes in on the next step; then taken away.
        (PlayerAvatar, float, int) Throw(float speed)
        {
            var at = World.Locust.transform.position;
            var dir = by.transform.position - at;
            dir.y = 0;
            dir.Normalize();
            box.transform.position = at + Vector3.up * 1.3f + dir * 0.55f;
            rb.linearVelocity = -dir * speed;
            // Aggression and the count of played sounds are snapshotted, so the tuple reports only
            // what this one frame changed.
            var (aggr, n) = (Get<float>(World.Director, "_aggr"), AudioSource.Played.Count);
            Host.Frame();
            var r = (Get<PlayerAvatar>(World.Director, "_target"), Get<float>(World.Director, "_aggr") - aggr,
                AudioSource.Played.Skip(n).Count(s => s.Clip.name.Contains("tilt")));
            // The box is moved 50 m up and stopped, so it cannot hit the body again before the
            // next throw.
            box.transform.position = Vector3.up * 50f;
            rb.linearVelocity = Vector3.zero;
            Host.Frame();
            return r;
        }
        // At 2 m/s the target stays the same, aggression moves by under 1 and no tilt sound plays.
        var (t, a, flinch) = Throw(2f);
        Assert.NotEqual(by, t);
        Assert.InRange(a, -1f, 1f);
        Assert.Equal(0, flinch);
        (t, a, flinch) = Throw(5f);
        Assert.Equal(by, t);
        Assert.InRange(a, 29f, 31f);
        Assert.Equal(1, flinch);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void HeldOnScreenItIsSeenStaresAndDarkensTheViewAndTheTorchConeLightsIt()
    {
        World.Start();
        World.Enter("##################\n#1...p..........p#\n##################");
        var me = World.Me;
        var id = me.photonView.ViewID;
        World.Place(me, me.transform.position, Vector3.zero);
        me.flashlightController.Toggle(true);
        World.Director.ForceSpawn();
        // Faces the player toward the Locust, turned by yaw degrees about the vertical axis.
        void Look(float yaw) => World.Place(me, me.transform.position,
            me.transform.position + Quaternion.Euler(0, yaw, 0) * (World.Locust.transform.position - me.transform.position));
        // Darkening is a visible GUI draw with zero red, as wide as the whole screen.
        bool Dark() => GUI.Draws.Exists(g => g.Color.a > 0f && g.Color.r == 0f && g.Rect.width == Screen.width);
        var agent = World.Locust.GetComponent<NavMeshAgent>();
        // Turned round on it while it is on its way somewhere, not yet at a spot of its own.
        Assert.True(World.RunUntil(() => World.Locust.State == LocustState.Lurk && agent.remainingDistance > 5f, 20));
        Assert.False(LocustFX.Gaze || Dark());
        var t0 = Time.time;
        // Looking straight at it each frame must start the gaze within 0.25 to 0.5 seconds.
        Assert.True(World.RunUntil(() => LocustFX.Gaze, 2, () => Look(0)));
        Assert.InRange(Time.time - t0, 0.25f, 0.5f);
        Assert.True(World.RunUntil(() => World.Locust.State == LocustState.Stare, 1, () => Look(0)));
        // Within the torch's reach, half turned away: on screen, but outside the cone.
        me.transform.position = World.Locust.transform.position - Vector3.right * 10f;
        // 35 degrees off is still on screen: with a 60 degree vertical field at 1920/1080, half
        // the horizontal field is atan(tan 30 × 1.778), about 45.7 degrees, yet the torch cone
        // does not reach that far.
        Host.Run(0.5f, () => Look(35));
        Assert.True(LocustFX.Gaze && Dark());
        // Both dictionaries are keyed by the player's ViewID.
        var lit = Get<Dictionary<int, bool>>(World.Director, "_litBy");
        Assert.True(Get<Dictionary<int, bool>>(World.Director, "_seenBy")[id]);
        Assert.False(lit[id]);
        // Turning straight back for 0.2 s brings it into the torch cone, and it keeps staring.
        Host.Run(0.2f, () => Look(0));
        Assert.True(lit[id]);
        Assert.Equal(LocustState.Stare, World.Locust.State);
        Assert.Empty(Host.Errors);
    }
}
