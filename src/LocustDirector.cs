using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace TheLocust;

/// Runs the Locust on the host and mirrors its state to clients.
internal sealed class LocustDirector : MonoBehaviour
{
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsSprinting = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isSprinting");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsCrouching = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrouching");
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> Voice = AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
    static readonly AccessTools.FieldRef<PlayerVoiceChat, float> Loudness = AccessTools.FieldRefAccess<PlayerVoiceChat, float>("clipLoudness");
    static readonly AccessTools.FieldRef<PhysGrabHinge, HingeJoint> Joint = AccessTools.FieldRefAccess<PhysGrabHinge, HingeJoint>("joint");
    static readonly AccessTools.FieldRef<PhysGrabHinge, bool> HingeBroken = AccessTools.FieldRefAccess<PhysGrabHinge, bool>("broken");
    static readonly AccessTools.FieldRef<Enemy, PlayerAvatar> EnemyTarget = AccessTools.FieldRefAccess<Enemy, PlayerAvatar>("TargetPlayerAvatar");
    static readonly AccessTools.FieldRef<LevelPoint, bool> InStartRoom = AccessTools.FieldRefAccess<LevelPoint, bool>("inStartRoom");
    static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> LastGrabber = AccessTools.FieldRefAccess<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");

    public static LocustDirector Instance;

    public LocustEntity Entity => _e;
    LocustEntity _e;
    readonly List<Vector3> _points = new();
    NavMeshAgent _agent;
    LevelGenerator _level;
    bool _rolled, _active;
    bool _banished, _crossPlaced;
    float _levelTime;
    float _cooldown;

    // host simulation
    float _stateTime;
    float _watchFor = 10f;
    float _sendTimer;
    float _stare, _stareMin = 1.5f;
    float _lit;
    float _retarget;
    float _doorTimer;
    float _moveTimer;
    float _prevNear = -1f;
    PlayerAvatar _target;
    Vector3 _goal;
    bool _hasGoal;
    bool _retreat, _slip;
    bool _opening;
    bool _vulture;
    bool _escape;
    float _closing;
    float _noSight;
    float _aggr;
    float _vultureTimer;
    float _paranoiaTimer = 30f;
    float _groupTime;
    float _lureTimer = 45f;
    float _sayTimer = 20f;
    float _glide = 10f;
    bool _creaked;

    const float FrenzySpeed = 13.5f;
    const float ScuttleSpeed = 8.5f;
    bool _seenNow;
    readonly Dictionary<int, bool> _seenBy = new();
    readonly Dictionary<int, bool> _litBy = new();
    bool _lurePending;
    int _lureCount;
    int _crawlPhase;
    float _crawlT;
    Vector3 _crawlFrom, _crawlTo;
    Quaternion _crawlRotFrom;
    int _underPhase;
    float _underT, _underFor;
    Vector3 _underNav, _underBody, _underFrom;
    Quaternion _underRot, _underRotFrom;
    LurkNode _node;
    bool _hasNode;
    bool _atNode;
    bool _preferHigh;
    bool _cling;
    bool _attackDrop;
    Quaternion _clingRot;
    Coroutine _scan;

    // player positions, velocities and headings last tick
    readonly Dictionary<int, Vector3> _pPos = new();
    readonly Dictionary<int, Vector3> _pVel = new();
    readonly Dictionary<int, float> _pAng = new();
    readonly Dictionary<int, float> _pTurn = new();
    static readonly float[] SeeHeights = { 2.5f, 1.7f, 0.9f };
    static readonly float[] TorsoHeights = { 1f, 1.45f, 1.9f };
    int _netTarget = -1;

    Vector3? LookPoint()
    {
        var p = LocustNet.IsHost ? _target
            : _netTarget >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(_netTarget) : null;
        return p != null ? Head(p) : null;
    }

    /// Moves at the given speed while watched, otherwise at its own gliding pace.
    float Glide(float watched) => _seenNow ? watched : _glide;
    float _grace;
    bool _sentSeen;
    bool _sentLit;

    void Awake()
    {
        Instance = this;
        LocustEntity.OnHit = (e, rb) =>
        {
            // Only the host reacts, and only to hits on this director's own Locust.
            if (LocustNet.IsHost && e == _e) Provoke(rb);
        };
    }

    void Provoke(Rigidbody rb)
    {
        // Each hit adds 30 aggression, capped at 100.
        _aggr = Mathf.Min(100f, _aggr + 30f);
        // anger points at whoever was last holding the thing that hit it
        var grab = rb.GetComponent<PhysGrabObject>();
        var by = grab != null ? LastGrabber(grab) : null;
        if (by != null && Alive().Contains(by)) _target = by;
    }

    // The crucifix only banishes the Locust when held within a few metres of it
    // with a clear line to it.
    public void TryBanish(Vector3 from)
    {
        if (!LocustNet.IsHost || _e == null || _banished) return;
        if (_e.State is LocustState.Hidden or LocustState.Kill or LocustState.Banished) return;
        var eye = _e.transform.position + _e.transform.up * 1.4f;
        var dist = Vector3.Distance(from, eye);
        // Held close enough that it is plainly placed on the thing rather
        // than waved at the air from across the room.
        if (dist > 9f) return;
        // Beyond arm's reach the line to the Locust has to be clear.
        if (dist > 4f && Physics.Linecast(from, eye, VisionMask, QueryTriggerInteraction.Ignore)) return;
        _banished = true;
        // Clearing _active stops HostTick from ever spawning again this level. The agent goes off
        // so the placement below sticks.
        _active = false;
        Stop();
        if (_agent != null) _agent.enabled = false;
        // Lands on the navmesh within 6 m, or stays put if there is none.
        var p = NavMesh.SamplePosition(_e.transform.position, out var hit, 6f, -1) ? hit.position : _e.transform.position;
        _e.transform.position = p;
        // The forward term keeps the look direction non-zero when the crucifix is straight above
        // or below.
        _e.transform.rotation = Quaternion.LookRotation(Flat(from - p) + Vector3.forward * 0.001f);
        Enter(LocustState.Banished);
        LocustNet.SendBanish(_e, p);
        Plugin.Log.LogInfo("The Locust was banished by the crucifix");
    }

    // Hides the crucifix once per level in a dark alcove well away from the players,
    // falling back to any level point far enough away.
    void PlaceCrucifix(List<PlayerAvatar> players)
    {
        if (_crossPlaced || !Plugin.HiddenCrucifix.Value || LocustCrucifix.ItemAsset == null) return;
        // Set before searching, so a level with no suitable spot gets no crucifix rather than a
        // new search on every spawn.
        _crossPlaced = true;
        float Far(Vector3 p)
        {
            var best = float.MaxValue;
            foreach (var x in players) best = Mathf.Min(best, Vector3.Distance(x.transform.position, p));
            return best;
        }

        var spots = new List<Vector3>();
        foreach (var n in LocustMapAnalyzer.Nodes)
            if (n.Type == LurkNodeType.Alcove && n.Dark > 0.55f)
            {
                var far = Far(n.Floor);
                // Nearest player 25 to 90 m away, so the crucifix is neither under their feet nor
                // off in an unreachable corner.
                if (far > 25f && far < 90f) spots.Add(n.Floor);
            }

        if (spots.Count == 0)
            foreach (var p in _points) if (Far(p) > 25f) spots.Add(p);
        if (spots.Count == 0) return;

        var where = spots[UnityEngine.Random.Range(0, spots.Count)] + Vector3.up * 0.3f;
        LocustCrucifix.Spawn(where);
        Plugin.Log.LogInfo($"Sacred Crucifix hidden at {where}");
    }

    // debug: drop a crucifix in front of the local player
    public void SpawnCrucifix()
    {
        var me = SemiFunc.PlayerAvatarLocal();
        if (LocustNet.IsHost && me != null)
            LocustCrucifix.Spawn(me.transform.position + me.transform.forward * 1.2f + Vector3.up * 1f);
    }

    void Update()
    {
        if (LocustAssets.Template == null) return;
        LocustCrucifix.TryRegister();

        var lg = LevelGenerator.Instance;
        if (lg == null || !InLevel)
        {
            // Leaving a level destroys the Locust and forgets the level, so coming back always
            // runs ResetLevel.
            if (_e != null) Destroy(_e.gameObject);
            _level = null;
            return;
        }
        // A new LevelGenerator instance means a new level.
        if (lg != _level) ResetLevel(lg);

        SenseLocal();
        if (_e != null) _e.LookAt = LookPoint();
        if (LocustNet.IsHost) HostTick(Time.deltaTime);
    }

    static bool InLevel => SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsArena()
        && !SemiFunc.RunIsTutorial() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsLobbyMenu() && SemiFunc.LevelGenDone();

    void ResetLevel(LevelGenerator lg)
    {
        _level = lg;
        if (_e != null) Destroy(_e.gameObject);
        _e = null;
        _agent = null;
        _target = null;
        _rolled = _active = _banished = _crossPlaced = false;
        _levelTime = _cooldown = 0f;
        _seenBy.Clear();
        _litBy.Clear();
        _pPos.Clear();
        _pVel.Clear();
        _pAng.Clear();
        _pTurn.Clear();
        _aggr = 0f;
        // Level points outside the truck and start room; the background scan
        // builds the lurk nodes from them.
        _points.Clear();
        foreach (var p in SemiFunc.LevelPointsGetAll())
            if (p != null && !p.Truck && !InStartRoom(p)) _points.Add(p.transform.position);
        _sayTimer = UnityEngine.Random.Range(12f, 20f);
        _lureCount = 0;
        if (_scan != null) StopCoroutine(_scan);
        LocustMapAnalyzer.Ready = false;
        // Only the host builds lurk nodes. Until the scan sets Ready again, PickNode returns false
        // and lurking falls back to cover points.
        if (LocustNet.IsHost) _scan = StartCoroutine(LocustMapAnalyzer.Scan(_points));
    }

    // ---------- local senses (run on every machine) ----------

    public static List<PlayerAvatar> Alive()
    {
        var list = new List<PlayerAvatar>();
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || IsDisabled(p) || DeadSet(p)) continue;
            list.Add(p);
        }
        return list;
    }

    // The local player's camera where there is one, otherwise a fixed height above the feet.
    public static Vector3 Head(PlayerAvatar p)
    {
        var cam = SemiFunc.MainCamera();
        // Only the local player has a camera. On the host, every other player's head is taken as
        // 1.5 m above the feet.
        return p == SemiFunc.PlayerAvatarLocal() && cam != null
            ? cam.transform.position
            : p.transform.position + Vector3.up * 1.5f;
    }

    static int ViewId(PlayerAvatar p) => (p != null && p.photonView != null) ? p.photonView.ViewID : -1;

    static int VisionMask => SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("HideTriggers");

    void SenseLocal()
    {
        var me = SemiFunc.PlayerAvatarLocal();
        var cam = SemiFunc.MainCamera();
        var sees = false;
        var lit = false;

        if (_e != null && me != null && cam != null && _e.State != LocustState.Hidden
            && !DeadSet(me) && !IsDisabled(me))
        {
            var camPos = cam.transform.position;
            // Several heights up the body, so part of it showing is enough.
            var anyRay = false;
            foreach (var off in SeeHeights)
            {
                var from = _e.transform.position + _e.transform.up * off;
                var dirv = camPos - from;
                var dv = dirv.magnitude;
                if (dv > 30f) continue;
                // The negative margins mean a point just past the screen edge does not count as
                // visible.
                if (!SemiFunc.OnScreen(from, -0.12f, -0.12f)) continue;
                if (Physics.Raycast(from, dirv / dv, out var hit, dv, VisionMask)
                    && !hit.transform.CompareTag("Player") && hit.transform.GetComponentInParent<PlayerTumble>() == null)
                    continue; // blocked
                anyRay = true;
                break;
            }

            // Lit when the player's own torch is on and its cone reaches the eyes.
            var eye = _e.transform.position + _e.transform.up * 1.7f;
            var d = Vector3.Distance(eye, camPos);
            var fl = me.flashlightController;
            var dazzle = false;
            if (anyRay && fl != null && fl.LightActive && fl.spotlight != null && fl.spotlight.enabled)
            {
                var lt = fl.spotlight.transform;
                // The torch counts up to 1.2 times its range and within half its spot angle.
                dazzle = d < fl.spotlight.range * 1.2f
                    && Vector3.Angle(lt.forward, eye - lt.position) < fl.spotlight.spotAngle * 0.5f;
            }
            // A glimpse of a frame or two does not count; it has to be held on it a moment.
            _grace = (anyRay || dazzle) ? _grace + Time.deltaTime : 0f;
            sees = _grace >= 0.25f;
            // A torch shone at it only counts as lighting once it counts as seen.
            dazzle &= sees;
            lit = dazzle;

            LocustFX.Gaze = sees;
        }
        else
        {
            _grace = 0f;
            LocustFX.Gaze = false;
        }

        // Sent only on change, and only when there is a local player.
        if (sees != _sentSeen || lit != _sentLit)
        {
            if (me != null) { _sentSeen = sees; _sentLit = lit; LocustNet.SendSeen(ViewId(me), sees, lit); }
        }
    }

    public void ReportSeen(int viewId, bool seen, bool lit)
    {
        _seenBy[viewId] = seen;
        _litBy[viewId] = lit;
    }

    // ---------- client side ----------

    public void ClientState(LocustState s, Vector3 pos, Quaternion rot, int target)
    {
        _netTarget = target;
        if (_e == null)
        {
            // Clients never create a Locust just to show it hidden.
            if (s == LocustState.Hidden) return;
            _e = LocustEntity.Create(pos, rot);
        }
        _e.Remote = true;
        _e.NetPos = pos;
        _e.NetRot = rot;
        _e.SetState(s);
    }

    // ---------- host simulation ----------

    public void ForceSpawn()
    {
        if (!LocustNet.IsHost || _level == null) return;
        _rolled = _active = true;
        Spawn(true);
    }

    void HostTick(float dt)
    {
        _levelTime += dt;
        if (!_rolled && _levelTime > Plugin.SpawnDelay.Value)
        {
            _rolled = true;
            _active = UnityEngine.Random.value < Plugin.SpawnChance.Value;
            if (_active) Spawn(false);
        }

        if (_e == null || _e.State == LocustState.Hidden)
        {
            _cooldown -= dt;
            // The cooldown only runs down while no Locust is showing. The first spawn of a level
            // is a fresh one; later ones respawn near the target. Banishing clears _active, so it
            // never comes back this level.
            if (_active && !_banished && _cooldown <= 0f) Spawn(_e != null);
            if (_e == null) return;
        }
        else
        {
            Think(dt);
        }

        _sendTimer -= dt;
        if (_sendTimer <= 0f) Broadcast();
    }

    void Broadcast()
    {
        // About ten updates a second, plus one on every state change from Enter.
        _sendTimer = 0.1f;
        LocustNet.SendState(_e.State, _e.transform.position, _e.transform.rotation, ViewId(_target));
    }

    void Enter(LocustState s)
    {
        Plugin.Log.LogDebug($"Locust {_e.State} -> {s} (t={_levelTime:0})");
        _stateTime = 0f;
        _hasGoal = false;
        _atNode = false;
        _lurePending = false;
        _stare = 0f;
        _noSight = 0f;
        _retreat = _slip = _creaked = false;
        // Randomised afresh on every state change.
        _stareMin = UnityEngine.Random.Range(1.2f, 2f);
        _glide = UnityEngine.Random.Range(9.5f, 12f);
        _watchFor = UnityEngine.Random.Range(8f, 18f);
        _e.SetState(s);
        Broadcast();
    }

    // A spawn is somewhere not seen and not right next to anyone, and for a
    // respawn it stays fairly close to the current target.
    void Spawn(bool near)
    {
        var players = Alive();
        if (players.Count == 0) return;

        Vector3 pos;
        if (!SpawnPoint(players, near, out pos))
        {
            // Retried after 5 s instead of every frame when no point qualifies.
            _cooldown = 5f;
            return;
        }

        var rot = Quaternion.LookRotation(Flat(players[0].transform.position - pos));

        if (_e == null)
        {
            // Placed on the host only, when the Locust first appears.
            PlaceCrucifix(players);

            // Copying an existing agent's type makes the Locust path on the same navmesh as the
            // other enemies.
            var tpl = FindAnyObjectByType<NavMeshAgent>();
            _e = LocustEntity.Create(pos, rot);
            // Kept inactive while the agent is added and set up, then switched on below.
            _e.gameObject.SetActive(false);
            _agent = _e.gameObject.AddComponent<NavMeshAgent>();
            if (tpl != null) _agent.agentTypeID = tpl.agentTypeID;
            _agent.radius = 0.3f;
            _agent.height = 2.6f;
            _agent.stoppingDistance = 0.4f;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            // Rotation is set by this class, not by the agent.
            _agent.updateRotation = false;
            _agent.acceleration = 45f;
            _agent.angularSpeed = 120f;
            _e.gameObject.SetActive(true);
        }
        _agent.enabled = true;
        _agent.Warp(pos);
        _e.transform.rotation = rot;

        _target = PickTarget(players);
        _stare = _lit = 0f;
        _seenBy.Clear();
        _litBy.Clear();
        _pPos.Clear();
        _pAng.Clear();
        _pTurn.Clear();
        Enter(LocustState.Lurk);
        Plugin.Log.LogInfo($"The Locust appeared at {pos}");
    }

    bool SpawnPoint(List<PlayerAvatar> players, bool near, out Vector3 pos)
    {
        var minDist = near ? 10f : 16f;
        var maxDist = near ? 24f : 45f;
        // A respawn only centres on the target if that player is still alive.
        var target = near && _target != null && players.Contains(_target) ? _target : null;

        var hidden = new List<Vector3>();
        var visible = new List<Vector3>();
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        foreach (var candidate in _points)
        {
            var closest = target != null
                ? Vector3.Distance(target.transform.position, candidate) : float.MaxValue;
            var seenHere = false;
            foreach (var p in players)
            {
                var d = Vector3.Distance(p.transform.position, candidate);
                // Anyone within 8 m rules the point out, even on a respawn that measures only from
                // the target.
                if (d < 8f) closest = 0f;
                // measured from the target on a respawn, from everyone otherwise
                if (target == null) closest = Mathf.Min(closest, d);
                seenHere |= !Physics.Linecast(Head(p), candidate + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore);
            }
            if (closest < minDist || closest > maxDist) continue;
            (seenHere ? visible : hidden).Add(candidate);
        }

        // Prefer somewhere properly out of sight, but fall back to a visible spot
        // rather than falling back to nothing.
        var pool = hidden.Count > 0 ? hidden : visible;
        // A respawn that finds nothing near the target retries once with the wider fresh-spawn
        // ranges. That call passes near as false, so it cannot recurse again.
        if (pool.Count == 0 && near) return SpawnPoint(players, false, out pos);

        pos = Vector3.zero;
        if (pool.Count == 0) return false;
        if (!NavMesh.SamplePosition(pool[UnityEngine.Random.Range(0, pool.Count)], out var hit, 3f, NavMesh.AllAreas))
            return false;
        pos = hit.position;
        return true;
    }

    PlayerAvatar PickTarget(List<PlayerAvatar> players)
    {
        // Favours whoever is furthest from the others and nearest to the Locust.
        PlayerAvatar best = null;
        var score = float.MinValue;
        foreach (var p in players)
        {
            // Distance to the nearest other player, capped at 30 m, which is also a lone player's
            // value.
            var nearest = 30f;
            foreach (var o in players)
                if (o != p) nearest = Mathf.Min(nearest, Vector3.Distance(o.transform.position, p.transform.position));
            // Example: a player 20 m from the others and 10 m from the Locust scores 16.5, which
            // beats one 5 m from the others and 2 m away at 4.3.
            var s = nearest - 0.35f * Vector3.Distance(p.transform.position,
                _e != null ? _e.transform.position : p.transform.position);
            if (s <= score) continue;
            score = s;
            best = p;
        }
        return best;
    }

    void Think(float dt)
    {
        _stateTime += dt;
        var players = Alive();
        if (players.Count == 0) { Vanish(10f); return; }

        if (_target == null || !players.Contains(_target)) _target = PickTarget(players);

        var pos = _e.transform.position;
        TrackPlayers(players, pos, dt);
        var distXZ = Vector3.Distance(Flat(pos), Flat(_target.transform.position));

        var seenCount = Count(_seenBy, players);
        var litCount = Count(_litBy, players);
        var seen = seenCount > 0;
        _seenNow = seen;
        var state = _e.State;
        // Velocity steering is off in states that turn by Face or hold a fixed pose.
        _e.SteerByVelocity = state is not LocustState.Watch and not LocustState.Peek
            and not LocustState.Kill and not LocustState.Stare and not LocustState.Under
            and not LocustState.Banished;
        if (state == LocustState.Banished)
        {
            // Banishing is final for the level, since _active is already false. The huge cooldown
            // only keeps the state Hidden.
            if (_stateTime > LocustBanish.Duration) Vanish(99999f);
            return;
        }
        _stare = seen ? _stare + dt : 0f;
        // Torchlight builds at full rate and fades at half rate, so brief gaps in the beam still
        // add up. 1.6 s of it ends a frenzy.
        _lit = litCount > 0 ? _lit + dt : Mathf.Max(0f, _lit - dt * 0.5f);

        if (state == LocustState.Frenzy && _lit > 1.6f) { Vanish(Plugin.Cooldown.Value); return; }

        // While it is being cautious it keeps its distance, reacts to being seen and
        // builds up aggression until an opening comes.
        if (state is LocustState.Lurk or LocustState.Watch or LocustState.Peek or LocustState.Stalk or LocustState.Stare)
        {
            var near = float.MaxValue;
            PlayerAvatar nearest = null;
            foreach (var p in players)
            {
                var d = Vector3.Distance(p.transform.position, pos);
                if (d < near) { near = d; nearest = p; }
            }
            // Smoothed rate at which the nearest player is closing, in metres per second. Positive
            // means approaching. Example: going from 12 m to 11.9 m in a 0.05 s tick gives 2 m/s
            // before smoothing.
            if (_prevNear >= 0f) _closing = Mathf.Lerp(_closing, (_prevNear - near) / Mathf.Max(dt, .001f), dt * 3f);
            _prevNear = near;

            // Lit by two or more torches: time to leave.
            if (litCount >= 2 && !_retreat)
            {
                // Lit by two or more torches: it escapes over the ceiling if it can, otherwise it
                // retreats.
                if (!TryCrawl(true)) Retreat(nearest);
                return;
            }
            // Stalk is exempt, so an attack is not called off when it gets close.
            if (!_retreat && state != LocustState.Stalk && (near < 3.5f || (near < 6f && seen)))
            { Retreat(nearest); return; }
            // A player closing in unseen: get out of the way before they arrive.
            if (!_retreat && !_slip && !seen && state != LocustState.Stalk && state != LocustState.Stare
                && near < 9f && _closing > 1.2f) { Slip(nearest); return; }
            // Seen at a chosen spot: leave it once the stare lasts; seen elsewhere: stare back.
            if (seen && _atNode && !_retreat)
            {
                // Held under a stare for 0.4 s at its node, it leaves for somewhere high.
                if (_stare > 0.4f) { _preferHigh = true; Slip(nearest); }
            }
            else if (seen && state != LocustState.Stare && !_retreat)
            { Enter(LocustState.Stare); return; }
            if (!seen && !_retreat && !_slip && state != LocustState.Stalk && state != LocustState.Stare)
            {
                var turning = Turning(players, pos);
                if (turning != null) { Slip(turning); return; }
            }
            Aggression(players, pos, seen, dt);
            // Only at a moment nobody is watching.
            if (_aggr >= 100f && _opening && !seen && !_retreat && state != LocustState.Stalk && state != LocustState.Stare)
            {
                Strike();
                return;
            }
            _retarget -= dt;
            // Retargets every 8 s, but never while another enemy's chase has chosen the target.
            if (_retarget <= 0f && !_vulture) { _retarget = 8f; _target = PickTarget(players); }
            if (!_retreat && state != LocustState.Stalk && state != LocustState.Stare && Paranoia(players, dt)) return;
        }

        // Hiding under something still builds up aggression.
        if (state == LocustState.Under) Aggression(players, pos, seen, dt);

        Mimic(players, pos, seen, distXZ, dt);

        switch (state)
        {
            case LocustState.Lurk:
                if (_retreat)
                {
                    MoveTo(_goal, Glide(2.8f));
                    if (Arrived() || _stateTime > 6f)
                    {
                        if (seen) Vanish(UnityEngine.Random.Range(5f, 9f));
                        else Enter(LocustState.Lurk);
                    }
                }
                else if (_slip)
                {
                    MoveTo(_goal, Glide(2.6f));
                    if (Arrived() || _stateTime > 5f)
                    {
                        // Chased off its spot: head for somewhere high nearby if there is one.
                        if (_preferHigh && PickNode(pos, 8f, true))
                        {
                            _preferHigh = false;
                            _slip = false;
                            _hasNode = _hasGoal = true;
                            _goal = _node.Floor;
                            // The state clock is restarted by hand instead of calling Enter, which
                            // would wipe the new node goal. The 25 s timeout of the plain lurk
                            // branch then counts from here.
                            _stateTime = 0f;
                            break;
                        }
                        Enter(LocustState.Watch);
                    }
                }
                else
                {
                    if (!_hasGoal)
                    {
                        // Sometimes hide under something instead of picking a spot
                        if (UnityEngine.Random.value < 0.35f && UnderSpot())
                        {
                            Enter(LocustState.Under);
                            // Enter leaves the under-phase fields alone, so each visit starts
                            // again at the walk-over phase here.
                            _underPhase = 0;
                            break;
                        }
                        _hasNode = PickNode(pos, 0f, false);
                        _goal = _hasNode ? _node.Floor : CoverPoint();
                        _hasGoal = true;
                    }
                    MoveTo(_goal, Glide(1.9f));
                    // A pending lure sounds once the spot is reached.
                    if (_lurePending)
                    {
                        if (Arrived() || _stateTime > 15f) { _lurePending = false; PlayLure(); }
                    }
                    if (Arrived() || _stateTime > 25f)
                    {
                        if (_hasNode && High(_node.Type)) { Cling(_node); break; }
                        var settled = _hasNode && Arrived();
                        if (_hasNode) Face(pos - _node.Normal, 1f);
                        // CanPeek is only evaluated when the node clause holds. When it returns
                        // true it has already turned the body towards the corner.
                        Enter((_hasNode && _node.Type == LurkNodeType.DoorframePeek || !_hasNode) && CanPeek()
                            && UnityEngine.Random.value < 0.6f ? LocustState.Peek : LocustState.Watch);
                        // Set after Enter, which clears _atNode. It records that the Locust stands
                        // at a chosen node, so being seen there makes it slip away instead of
                        // staring back.
                        _atNode = settled;
                    }
                }
                break;

            case LocustState.Watch:
                Stop();
                Face(_target.transform.position, dt * 2f);
                // Also gives up watching when the target is more than 30 m away across the floor.
                if (_stateTime > _watchFor || CheckLostSight(dt) || distXZ > 30f) Enter(LocustState.Lurk);
                break;

            case LocustState.Peek:
                Stop();
                Face(_target.transform.position, dt * 2f);
                if (!_creaked) { _creaked = true; CreakNearbyDoor(); }
                if (_stateTime > _watchFor || CheckLostSight(dt)) Enter(LocustState.Lurk);
                break;

            case LocustState.Stare:
                Stop();
                Face(_target.transform.position, dt * 3f);
                // After 8 s of being stared at it either vanishes or slips away.
                if (_stare > 8f) { if (UnityEngine.Random.value < 0.35f) Vanish(UnityEngine.Random.Range(6f, 10f)); else Slip(_target); }
                else if (!seen && _stateTime > _stareMin)
                {
                    if (!(UnityEngine.Random.value < 0.4f && TryCrawl(true))) Slip(_target);
                }
                break;

            case LocustState.Stalk:
                var tt = _target.transform;
                // Aims 1.5 m behind the way the target faces.
                MoveTo(tt.position - Flat(tt.forward) * 1.5f, Glide(6f));
                if (distXZ < 4.5f) Enter(LocustState.Frenzy);
                else if (_stateTime > 25f || (_stateTime > 3f && !_opening))
                {
                    // A called-off stalk leaves 40 aggression, so the next attempt builds up
                    // sooner.
                    _aggr = 40f;
                    Enter(LocustState.Lurk);
                }
                break;

            case LocustState.Crawl:
                CrawlStep(dt, seen);
                break;

            case LocustState.Under:
                UnderStep(dt, players, seen);
                break;

            case LocustState.Frenzy:
                // Holds still and turns to the target for the first 0.35 s before charging.
                if (_stateTime < 0.35f) { Stop(); Face(_target.transform.position, dt * 8f); break; }
                MoveTo(_target.transform.position, FrenzySpeed);
                PushDoors(4f, dt);
                // Kills within 1.7 m across the floor. A frenzy that lasts 13 s ends by vanishing.
                if (distXZ < 1.7f) Kill(_target);
                else if (_stateTime > 13f) Vanish(UnityEngine.Random.Range(15f, 25f));
                break;

            case LocustState.Kill:
                Stop();
                if (_stateTime > 2.1f) Vanish(Plugin.Cooldown.Value);
                break;
        }
    }

    // Only reports from players still alive in the level count, so one who left or died drops out.
    static int Count(Dictionary<int, bool> d, List<PlayerAvatar> players)
    {
        var n = 0;
        foreach (var p in players) if (d.TryGetValue(ViewId(p), out var v) && v) n++;
        return n;
    }

    // Per-player velocity and heading change, measured against the last tick.
    void TrackPlayers(List<PlayerAvatar> players, Vector3 pos, float dt)
    {
        // Turns per-tick change into per-second rates. The floor on dt avoids dividing by zero on
        // a zero-length frame.
        var k = 1f / Mathf.Max(dt, .001f);
        foreach (var p in players)
        {
            var id = ViewId(p);
            var now = p.transform.position;
            var ang = Vector3.Angle(Flat(p.transform.forward), Flat(pos - now));
            if (_pPos.TryGetValue(id, out var was))
            {
                _pVel[id] = Vector3.Lerp(_pVel.TryGetValue(id, out var v) ? v : Vector3.zero, Flat(now - was) * k, dt * 4f);
                // Reads last tick's heading before it is overwritten below. A positive value means
                // the angle to the Locust is shrinking, so the player is turning towards it, in
                // degrees per second.
                _pTurn[id] = Mathf.Lerp(_pTurn.TryGetValue(id, out var t) ? t : 0f, (_pAng[id] - ang) * k, dt * 8f);
            }
            _pPos[id] = now;
            _pAng[id] = ang;
        }
    }

    Vector3 Vel(PlayerAvatar p) => _pVel.TryGetValue(ViewId(p), out var v) ? v : Vector3.zero;

    // Moving players are aimed at where they are going to be, not where they are.
    Vector3 Predict(PlayerAvatar p)
    {
        // Four seconds ahead, capped at 12 m. The prediction is only used when that lead exceeds 1
        // m, which means the player is moving faster than 0.25 m/s.
        var v = Vector3.ClampMagnitude(Vel(p) * 4f, 12f);
        return v.sqrMagnitude > 1f && NavMesh.SamplePosition(p.transform.position + v, out var hit, 3f, NavMesh.AllAreas)
            ? hit.position : p.transform.position;
    }

    // Someone turning round towards it: a player facing partly away, turning fast
    // towards it, within range and with a clear line to it.
    PlayerAvatar Turning(List<PlayerAvatar> players, Vector3 pos)
    {
        foreach (var p in players)
        {
            var id = ViewId(p);
            if (!_pAng.TryGetValue(id, out var ang) || ang < 45f || ang > 95f) continue;
            if (!_pTurn.TryGetValue(id, out var turning) || turning < 50f) continue;
            if (Vector3.Distance(p.transform.position, pos) >= 30f) continue;
            // Only if they would actually see it once they have turned.
            if (!Sees(pos, Head(p))) continue;
            return p;
        }
        return null;
    }

    void Aggression(List<PlayerAvatar> players, Vector3 pos, bool seen, float dt)
    {
        _vultureTimer -= dt;
        if (_vultureTimer <= 0f) { _vultureTimer = 1f; _vulture = Vulture(players); }

        // With one player alive Straggler would always hold, so a lone player never counts as a
        // straggler.
        var straggler = players.Count > 1 && Straggler(_target, players);
        var unwatched = Unwatched(players, pos);
        var scared = Panic(_target);
        _opening = straggler || unwatched || scared || _vulture;
        // Rates per second. Example: a straggler who is also unwatched gives 5.5/s, about 18 s
        // from 0 to 100. While seen that drops to -0.5/s. An enemy chase alone gives 8/s, or 12.5
        // s.
        var rate = _opening
            ? (straggler ? 3f : 0f) + (unwatched ? 2.5f : 0f) + (scared ? 4f : 0f) + (_vulture ? 8f : 0f)
            : -2f; // cools off between openings
        if (seen) rate -= 6f;
        _aggr = Mathf.Clamp(_aggr + rate * dt, 0f, 100f);
    }

    // Nobody else nearby with a clear line to them
    static bool Straggler(PlayerAvatar p, List<PlayerAvatar> players)
    {
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        foreach (var o in players)
        {
            if (o == p || Vector3.Distance(o.transform.position, p.transform.position) >= 18f) continue;
            // Linecast returns true when blocked. One nearby player with a clear head-to-head line
            // is enough to make the target not a straggler.
            if (!Physics.Linecast(Head(o), Head(p), mask, QueryTriggerInteraction.Ignore)) return false;
        }
        return true;
    }

    // Close to the target, and nobody is facing it with a clear line to it
    bool Unwatched(List<PlayerAvatar> players, Vector3 pos)
    {
        if (Vector3.Distance(_target.transform.position, pos) > 20f) return false;
        foreach (var p in players)
        {
            var to = pos - p.transform.position;
            if (to.magnitude > 20f) continue;
            // A dot product of 0.2 or more means the player faces within about 78 degrees of the
            // Locust.
            if (Vector3.Dot(Flat(p.transform.forward).normalized, Flat(to).normalized) < .2f) continue;
            if (Sees(pos, Head(p))) return false;
        }
        return true;
    }

    // Sprinting, shouting, or standing in the dark with the torch off
    static bool Panic(PlayerAvatar p)
    {
        if (IsSprinting(p)) return true;
        var voice = Voice(p);
        if (voice != null && Loudness(voice) > .3f) return true;
        var fl = p.flashlightController;
        return fl != null && !fl.LightActive
            // and the spot itself has to be dark, not just the torch switched off
            && LocustFX.Brightness(p.transform.position + Vector3.up) < .4f;
    }

    // An enemy in chase is after this player, which is reason enough to close in
    bool Vulture(List<PlayerAvatar> players)
    {
        foreach (var e in FindObjectsByType<Enemy>(FindObjectsSortMode.None))
        {
            // Matched only on the state name prefix. A match also makes that player the Locust's
            // target, and this runs once a second from Aggression.
            if (e == null || !e.CurrentState.ToString().StartsWith("Chase")) continue;
            var t = EnemyTarget(e);
            if (t != null && players.Contains(t)) { _target = t; return true; }
        }
        return false;
    }

    // Attack: over the ceiling if there is one, otherwise stalk up behind them.
    void Strike()
    {
        _aggr = 0f;
        if (!TryCrawl(false)) Enter(LocustState.Stalk);
    }

    // Now and then a door behind the target moves; once players have kept
    // together for a while, a sound tries to draw them off.
    bool Paranoia(List<PlayerAvatar> players, float dt)
    {
        _paranoiaTimer -= dt;
        if (_paranoiaTimer <= 0f)
        {
            _paranoiaTimer = UnityEngine.Random.Range(25f, 45f);
            DoorBehind(players);
        }

        var together = false;
        foreach (var a in players)
            foreach (var b in players)
                if (a != b && Vector3.Distance(a.transform.position, b.transform.position) < 10f) together = true;
        // Grows while any two players stand within 10 m of each other, or while only one is alive.
        // It resets once everyone is spread out. A lure needs 10 s of it and the lure timer run
        // out.
        _groupTime = together || players.Count == 1 ? _groupTime + dt : 0f;

        _lureTimer -= dt;
        if (_groupTime < 10f || _lureTimer > 0f) return false;
        _lureTimer = UnityEngine.Random.Range(40f, 70f);
        return Lure(players);
    }

    void DoorBehind(List<PlayerAvatar> players)
    {
        var t = _target.transform;
        foreach (var h in FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
        {
            if (h == null || HingeBroken(h) || Joint(h) == null) continue;
            var to = h.transform.position - t.position;
            var flat = Flat(to).magnitude;
            if (flat < 3f || flat > 12f || Mathf.Abs(to.y) > 2.5f) continue;
            // behind them
            if (Vector3.Dot(Flat(t.forward).normalized, Flat(to).normalized) > -0.3f) continue;
            if (Watched(players, h.transform.position)) continue;

            // An open door swings shut; a closed one is eased ajar.
            var crack = MathF.Abs(Joint(h).angle) > 25f ? 0f : Crack(h);
            StartCoroutine(DoorTo(h, crack, 2.5f));
            LocustNet.SendFx(0, h.transform.position);
            return;
        }
    }

    // A door right next to it that is still shut is eased a little way ajar.
    void CreakNearbyDoor()
    {
        foreach (var h in FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
        {
            if (h == null || HingeBroken(h) || Joint(h) == null) continue;
            if (Vector3.Distance(h.transform.position, _e.transform.position) > 2.5f) continue;
            // Already ajar: leave it
            if (Mathf.Abs(Joint(h).angle) > 8f) return;
            StartCoroutine(DoorTo(h, Crack(h), 3f));
            LocustNet.SendFx(0, h.transform.position);
            return;
        }
    }

    // A few degrees ajar, towards the side with the wider limit.
    static float Crack(PhysGrabHinge h)
    {
        var j = Joint(h);
        // The sign picks the side whose limit is wider. Example: limits of -90 and 10 give a
        // negative crack of 15 to 25 degrees.
        return (j.useLimits && Mathf.Abs(j.limits.min) > Mathf.Abs(j.limits.max) ? -1f : 1f)
            * UnityEngine.Random.Range(15f, 25f);
    }

    // No motor on these hinges, so steer the door towards the target angle
    // with a damped torque.
    static IEnumerator DoorTo(PhysGrabHinge h, float target, float time)
    {
        var wait = new WaitForFixedUpdate();
        for (var t = 0f; t < time && h != null; t += Time.fixedDeltaTime)
        {
            var j = Joint(h);
            var rb = j != null ? j.GetComponent<Rigidbody>() : null;
            // Stops as soon as the door loses its joint or rigidbody or turns kinematic.
            if (rb == null || rb.isKinematic) yield break;
            var axis = j.transform.TransformDirection(j.axis).normalized;
            var err = (target - j.angle) * Mathf.Deg2Rad;
            var spin = Vector3.Dot(rb.angularVelocity, axis);
            // 0.03 rad is about 1.7 degrees. The door is left once it is that close and nearly
            // still.
            if (Mathf.Abs(err) < 0.03f && Mathf.Abs(spin) < 0.05f) yield break;
            // A proportional-damped torque, clamped to ±3. Example: 20 degrees off (0.35 rad) at
            // rest gives about 2.1.
            rb.AddTorque(axis * Mathf.Clamp(6f * err - 3f * spin, -3f, 3f), ForceMode.Acceleration);
            yield return wait;
        }
    }

    static bool Watched(List<PlayerAvatar> players, Vector3 p)
    {
        foreach (var pl in players)
        {
            var to = p - pl.transform.position;
            if (to.magnitude < 15f && Vector3.Angle(Flat(pl.transform.forward), Flat(to)) < 100f) return true;
        }
        return false;
    }

    // Sound draws the players in: pick a spot off to the side that none of them can see.
    bool Lure(List<PlayerAvatar> players)
    {
        var centroid = Vector3.zero;
        foreach (var p in players) centroid += p.transform.position;
        centroid /= players.Count;
        var mask = SemiFunc.LayerMaskGetVisionObstruct();

        // Start anywhere in the list and try every point.
        var n = _points.Count;
        // Max keeps the range valid with no points; the loop then does not run and no lure
        // happens.
        var start = UnityEngine.Random.Range(0, Mathf.Max(n, 1));
        for (var a = 0; a < n; a++)
        {
            var p = _points[(start + a) % n];
            var head = p + Vector3.up * 1.2f;
            var d = Vector3.Distance(p, centroid);
            // Lure spots are 12 to 22 m from the group's centre and within 2.5 m of its height.
            if (d < 12f || d > 22f || Mathf.Abs(p.y - centroid.y) > 2.5f) continue;
            var seen = false;
            foreach (var pl in players) seen |= !Physics.Linecast(Head(pl), head, mask, QueryTriggerInteraction.Ignore);
            if (seen) continue;

            // Enter comes first for the same reason as in Slip: it clears the goal and the pending
            // lure.
            Enter(LocustState.Lurk);
            _goal = p;
            _hasGoal = _lurePending = true;
            return true;
        }
        return false;
    }

    bool CheckLostSight(float dt)
    {
        _noSight = Sees(_e.transform.position, Head(_target)) ? 0f : _noSight + dt;
        return _noSight > 2.5f;
    }

    static bool Sees(Vector3 at, Vector3 eye)
    {
        var mask = VisionMask;
        var from = at + Vector3.up * 2.45f;

        // Centre line first; only if that is blocked, try two lines just either side of it.
        if (!Physics.Linecast(from, eye, mask, QueryTriggerInteraction.Ignore)) return true;
        // The tiny forward term stops LookRotation getting a zero vector when the eye is straight
        // above.
        var rot = Quaternion.LookRotation(Flat(eye - from) + Vector3.forward * .001f);
        var side = rot * Vector3.right * .6f;
        return !Physics.Linecast(from + side, eye, mask, QueryTriggerInteraction.Ignore)
            || !Physics.Linecast(from - side, eye, mask, QueryTriggerInteraction.Ignore);
    }

    // Share of the lines from a player's eye to the Locust's torso at this spot
    // that are blocked.
    static float TorsoCover(Vector3 at, Vector3 eye)
    {
        var mask = VisionMask;
        // offset sideways across the player's line of sight
        var side = Vector3.Cross(Vector3.up, Flat(at - eye).normalized) * 0.22f;
        var blocked = 0;
        foreach (var h in TorsoHeights)
            for (var s = -1; s <= 1; s += 2)
            {
                if (Physics.Linecast(eye, at + Vector3.up * h + side * s, mask, QueryTriggerInteraction.Ignore)) blocked++;
            }
        // The result is the blocked share of six lines. Example: 4 of 6 blocked gives 0.67, which
        // passes the 0.6 cover test in CoverPoint.
        return blocked / (TorsoHeights.Length * 2f);
    }

    // A spot at a navmesh edge at a middling distance from the target, with most of
    // the body behind cover from them, favouring spots near doors, ahead of where
    // they are walking and hemmed in by walls.
    Vector3 CoverPoint()
    {
        var eye = Head(_target);
        var body = _target.transform.position;
        var facing = Flat(_target.transform.forward).normalized;
        var predicted = Predict(_target);
        var peye = predicted + Vector3.up * 1.5f;
        var vel = Flat(Vel(_target)).normalized;
        var walking = Vel(_target).sqrMagnitude > .5f;
        var mask = VisionMask;

        // Doors near the target's level and path.
        var doors = new List<Vector3>();
        foreach (var h in FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
        {
            if (h == null || Mathf.Abs(h.transform.position.y - body.y) >= 3f || Vector3.Distance(h.transform.position, predicted) >= 28f) continue;
            doors.Add(h.transform.position);
        }

        var spots = new List<Vector3>(doors);
        foreach (var p in _points)
        {
            var dpl = Vector3.Distance(p, predicted);
            if (dpl > 5f && dpl < 26f) spots.Add(p);
        }
        // Failing anything better, somewhere the target cannot see.
        var hidden = HiddenSpot(_target, 8f, 18f) ?? body;
        var bestScore = float.MaxValue;
        // fixed number of tries
        for (var tries = 0; tries < 150 && spots.Count > 0; tries++)
        {
            if (!NavMesh.SamplePosition(
                    spots[UnityEngine.Random.Range(0, spots.Count)] + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f)),
                    out var nav, 2f, NavMesh.AllAreas)
                || !NavMesh.FindClosestEdge(nav.position, out var edge, NavMesh.AllAreas)
                || !NavMesh.SamplePosition(edge.position + edge.normal * 0.35f, out nav, 0.6f, NavMesh.AllAreas)) continue;
            var p = nav.position;
            var d = Vector3.Distance(p, predicted);
            if (d < 7f || d > 24f || Vector3.Distance(p, body) < 7f) continue;
            // The spot must let it see the target now, or, when the target is walking, where they
            // will be.
            if (!Sees(p, eye) && (!walking || !Sees(p, peye))) continue;
            var cover = TorsoCover(p, eye);
            if (cover < .6f) continue;

            // Lower is better. Example: 13 m away with 0.67 cover scores 0 plus up to 2.5 of
            // noise, minus 2.7. Being near a door takes off a further 4.
            var s = Mathf.Abs(d - 13f) * .3f + UnityEngine.Random.Range(0f, 2.5f) - cover * 4f;
            if (Vector3.Angle(facing, Flat(p - eye)) < 45f) s += 3f;
            if (walking)
            {
                // ahead of where they are walking
                if (Vector3.Dot(Flat(p - body).normalized, vel) > .4f) s -= 3f;
            }
            foreach (var v in doors)
                if (Vector3.Distance(v, p) < 2.2f) { s -= 4f; break; }
            // walls close around it
            for (var e = 0; e < 6; e++)
                if (Physics.Raycast(p + Vector3.up * 1.2f, Quaternion.Euler(0f, e * 60f, 0f) * Vector3.forward,
                        1.2f, mask, QueryTriggerInteraction.Ignore)) s -= 1f;
            if (s < bestScore) { bestScore = s; hidden = p; }
        }
        return hidden;
    }

    // A navmesh spot around the Locust that the player cannot see, preferring near
    // spots that lie away from the player.
    Vector3? HiddenSpot(PlayerAvatar from, float min, float max)
    {
        var eye = Head(from);
        var mypos = _e.transform.position;
        var away = Flat(mypos - from.transform.position).normalized;
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        Vector3? best = null;
        var bestScore = float.MaxValue;
        for (var tries = 0; tries < 28; tries++)
        {
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            var cand = mypos + dir * UnityEngine.Random.Range(min, max);
            if (!NavMesh.SamplePosition(cand, out var hit, 1.5f, NavMesh.AllAreas)) continue;
            var p = hit.position;
            // Both the head-height line at 2.45 m and the mid-body line at 1.2 m must be blocked.
            if (!Physics.Linecast(eye, p + Vector3.up * 2.45f, mask, QueryTriggerInteraction.Ignore)
                || !Physics.Linecast(eye, p + Vector3.up * 1.2f, mask, QueryTriggerInteraction.Ignore)) continue;
            // Lower is better. Heading straight away from the player is worth 2 m of extra
            // distance.
            var score = Vector3.Distance(p, mypos) - 2f * Vector3.Dot(dir, away);
            if (score >= bestScore) continue;
            bestScore = score;
            best = p;
        }
        return best;
    }

    // Slip a short way out of sight, or retreat if there is nowhere close.
    void Slip(PlayerAvatar from)
    {
        var spot = HiddenSpot(from, 1.5f, 6f);
        if (spot == null) { Retreat(from); return; }
        // Enter clears _hasGoal, _slip and the other per-state flags, so the slip flag and goal
        // are set after it, never before.
        Enter(LocustState.Lurk);
        _slip = true;
        _goal = spot.Value;
        _hasGoal = true;
    }

    void Retreat(PlayerAvatar from)
    {
        var me = _e.transform.position;
        var spot = HiddenSpot(from, 3f, 12f);
        var best = spot ?? me + Flat(me - from.transform.position).normalized * 8f;

        Enter(LocustState.Lurk);
        _retreat = true;
        _goal = best;
        _hasGoal = true;
    }

    void Vanish(float cooldown)
    {
        _cooldown = cooldown;
        Stop();
        Enter(LocustState.Hidden);
    }

    void Kill(PlayerAvatar victim)
    {
        Stop();
        var lookDir = victim == SemiFunc.PlayerAvatarLocal() && SemiFunc.MainCamera() != null
            ? SemiFunc.MainCamera().transform.forward : victim.transform.forward;
        var dir = Flat(lookDir).normalized;
        // Set 1.25 m ahead of where the victim looks, moved onto the navmesh if there is a spot
        // within 1.5 m.
        var portraitPos = victim.transform.position + dir * 1.25f;
        if (NavMesh.SamplePosition(portraitPos, out var hit, 1.5f, NavMesh.AllAreas))
            portraitPos = hit.position;
        var portraitRot = Quaternion.LookRotation(Flat(victim.transform.position - portraitPos));

        _agent.Warp(portraitPos);
        _e.transform.rotation = portraitRot;
        Enter(LocustState.Kill);
        var victimId = ViewId(victim);
        LocustNet.SendKill(victimId, portraitPos, portraitRot);
        LocustFX.Instance?.PlayKill(victimId, portraitPos, portraitRot);
    }

    // ---------- movement helpers ----------

    void MoveTo(Vector3 p, float speed)
    {
        if (_agent == null) return;
        if (!_agent.enabled) _agent.enabled = true;
        if (!_agent.isOnNavMesh)
        {
            // Moving an agent that is not on the navmesh throws.
            if (!NavMesh.SamplePosition(_e.transform.position, out var hit, 4f, NavMesh.AllAreas)) return;
            _agent.Warp(hit.position);
        }
        _agent.isStopped = false;
        _agent.speed = speed;
        // Re-path now and then, or when the target has moved somewhere different
        _moveTimer -= Time.deltaTime;
        // Re-paths every 0.25 s, or at once when the goal moves more than 1 m from the current
        // destination.
        if (_moveTimer <= 0f || (_agent.destination - p).sqrMagnitude > 1f)
        {
            _moveTimer = 0.25f;
            _agent.SetDestination(p);
        }
    }

    void Stop()
    {
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
    }

    /// <summary>
    /// Also true with no agent, or one that is disabled or off the navmesh, so the timed branches
    /// that wait on it move on at once.
    /// </summary>
    bool Arrived() => _agent == null || !_agent.enabled || !_agent.isOnNavMesh
        || (!_agent.pathPending && _agent.remainingDistance < 0.8f);

    void Face(Vector3 p, float t)
    {
        var d = Flat(p - _e.transform.position);
        if (d.sqrMagnitude > 0.01f)
            _e.transform.rotation = Quaternion.Slerp(_e.transform.rotation, Quaternion.LookRotation(d), t);
    }

    // A level point near `around` that the target cannot see, close to the Locust
    // give or take a little randomness.
    Vector3 HidePoint(Vector3 around, float min, float max)
    {
        var eye = Head(_target);
        var bestPos = around;
        var bestScore = float.MaxValue;

        foreach (var p in _points)
        {
            var d = Vector3.Distance(p, around);
            if (d < min || d > max) continue;
            if (!Physics.Linecast(eye, p + Vector3.up * 1.6f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) continue;
            var score = Vector3.Distance(p, _e.transform.position) + UnityEngine.Random.Range(0f, 6f);
            if (score >= bestScore) continue;
            bestScore = score;
            bestPos = p;
        }
        return bestPos;
    }

    // Peeking needs a corner: the head is hidden from the target, but a point
    // out to the side of it has a clear line to them.
    bool CanPeek()
    {
        var eye = Head(_target);
        // Head and shoulders height.
        var from = _e.transform.position + Vector3.up * 2.55f;
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        if (!Physics.Linecast(from, eye, mask, QueryTriggerInteraction.Ignore)) return false;

        var rot = Quaternion.LookRotation(Flat(eye - from));
        // The point 0.75 m to its left must see the target while the head stays hidden.
        var exposed = from - rot * Vector3.right * 0.75f;
        if (Physics.Linecast(exposed, eye, mask, QueryTriggerInteraction.Ignore)) return false;

        _e.transform.rotation = rot;
        return true;
    }

    // Shove any hinged door just in front of it.
    void PushDoors(float force, float dt)
    {
        _doorTimer -= dt;
        if (_doorTimer > 0f) return;
        _doorTimer = 0.2f;
        var fwd = _e.transform.forward;
        // Checks all layers in a 1.1 m sphere 0.9 m ahead and 1.2 m up, at most every 0.2 s.
        var hits = Physics.OverlapSphere(_e.transform.position + fwd * 0.9f + Vector3.up * 1.2f, 1.1f,
            ~0, QueryTriggerInteraction.Ignore);
        foreach (var c in hits)
        {
            var rb = c.attachedRigidbody;
            if (rb == null || rb.isKinematic || rb.GetComponent<PhysGrabHinge>() == null) continue;
            // Each push adds 4 m/s to the door along the Locust's facing.
            rb.AddForce(fwd * force, ForceMode.VelocityChange);
        }
    }

    // ---------- ceiling crawl ----------

    bool TryCrawl(bool escape)
    {
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        var pos = _e.transform.position;
        // Needs a ceiling overhead, high enough to climb to
        if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.up, out var hit, 6f, mask, QueryTriggerInteraction.Ignore)
            || hit.distance < 2.3f) return false;
        // An attack needs a ceiling over the target too
        if (!escape && !Physics.Raycast(_target.transform.position + Vector3.up * 1f, Vector3.up,
                out _, 6f, mask, QueryTriggerInteraction.Ignore)) return false;

        _escape = escape;
        _cling = false;
        Stop();
        // The body is moved by hand during the crawl, so the agent is switched off until the drop
        // re-enables it.
        _agent.enabled = false;
        _crawlPhase = 0;
        _crawlT = 0f;
        _crawlFrom = pos;
        _crawlTo = hit.point;
        _crawlRotFrom = _e.transform.rotation;
        Enter(LocustState.Crawl);
        _e.PlayVoice("tilt");
        return true;
    }

    // Climb onto a high node and cling there, oriented to its surface
    void Cling(LurkNode n)
    {
        var toT = Flat(_target.transform.position - n.Pos);
        // Upside down on a ceiling facing the target, head up on a pit wall,
        // head down on any other wall.
        _clingRot = n.Type == LurkNodeType.CeilingAnchor
            ? Quaternion.LookRotation(toT.sqrMagnitude > 0.01f ? toT.normalized : Vector3.forward, Vector3.down)
            : n.Type == LurkNodeType.PitWall
                ? Quaternion.LookRotation(Vector3.up, n.Normal)
                : Quaternion.LookRotation(Vector3.down, n.Normal);
        _escape = false;
        _cling = true;
        Stop();
        _agent.enabled = false;
        _crawlPhase = 0;
        _crawlT = 0f;
        _crawlFrom = _e.transform.position;
        _crawlTo = n.Pos;
        _crawlRotFrom = _e.transform.rotation;
        Enter(LocustState.Crawl);
    }

    void CrawlStep(float dt, bool seen)
    {
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        var self = _e.transform;
        var toT = Flat(_target.transform.position - self.position);
        var upright = Quaternion.LookRotation(toT.sqrMagnitude > 0.01f ? toT.normalized : Flat(self.forward), Vector3.down);

        switch (_crawlPhase)
        {
            case 0: // climb up
                // Progress per second is the scuttle speed over the climb length. Example: a 4.25
                // m climb takes 0.5 s. Anything shorter than 1.5 m takes about 0.18 s.
                _crawlT += dt * ScuttleSpeed / Mathf.Max(Vector3.Distance(_crawlFrom, _crawlTo), 1.5f);
                var t = Mathf.SmoothStep(0f, 1f, _crawlT);
                self.position = Vector3.Lerp(_crawlFrom, _crawlTo, t);
                self.rotation = Quaternion.Slerp(_crawlRotFrom, _cling ? _clingRot : upright, t);
                if (_crawlT >= 1f)
                {
                    // Phases run in the order 0 to 3 (cling) or 0 to 1 (creep), then on to 2
                    // (drop).
                    _crawlPhase = _cling ? 3 : 1;
                    _crawlT = 0f;
                    _stare = 0f;
                }
                break;

            case 3: // clinging: wait for them, then come down on them
                _crawlT += dt;
                var gap = toT.magnitude;
                // Watched for long: it gives up and drops back down to the floor.
                if (seen && _stare > 0.4f) { _preferHigh = false; DropTo(_node.Floor, false); break; }
                if (gap < 2f)
                {
                    // Within 2 m it only drops on the target during an opening or above 50
                    // aggression.
                    if (_opening || _aggr > 50f) { _attackDrop = true; BeginDrop(); break; }
                }
                // Left unseen for 30 s, it comes down by itself.
                if (_crawlT > 30f && !seen) DropTo(_node.Floor, false);
                break;

            case 1: // creep along the ceiling
                var dir = (_escape ? -toT.normalized : toT.normalized);
                if (_escape) upright = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Flat(self.forward), Vector3.down);
                var next = self.position + dir * ScuttleSpeed * dt;
                // Probes upward from 1 m above the floor it started on, so the ceiling is found
                // again under each new step.
                var over = Physics.Raycast(new Vector3(next.x, _crawlFrom.y + 1f, next.z), Vector3.up,
                    out var up, 6f, mask, QueryTriggerInteraction.Ignore);

                if (_escape)
                {
                    // An escape ends by vanishing once the ceiling runs out or after 2.5 s.
                    if (!over || _crawlT > 2.5f) { Vanish(UnityEngine.Random.Range(5f, 9f)); break; }
                }
                else
                {
                    // An attack drops once the ceiling runs out, after 12 s, or within 1.6 m of
                    // the target.
                    if (!over || _crawlT > 12f) { _attackDrop = true; BeginDrop(); break; }
                    _crawlT += dt;
                    self.position = up.point;
                    self.rotation = Quaternion.Slerp(self.rotation, upright, dt * 6f);
                    if (toT.magnitude < 1.6f) { _attackDrop = true; BeginDrop(); break; }
                    break;
                }
                // escape: keep following the ceiling away from the target
                _crawlT += dt;
                self.position = up.point;
                self.rotation = Quaternion.Slerp(self.rotation, upright, dt * 6f);
                break;

            case 2: // the drop
                _crawlT += dt / 0.4f;
                // Squared progress makes the fall speed up. The whole drop takes 0.4 s.
                self.position = Vector3.Lerp(_crawlFrom, _crawlTo, _crawlT * _crawlT);
                self.rotation = Quaternion.Slerp(_crawlRotFrom,
                    Quaternion.LookRotation(Flat(_target.transform.position - _crawlTo)), Mathf.Clamp01(_crawlT * 1.5f));
                if (_crawlT >= 1f)
                {
                    // The agent was off for the whole crawl, so it is re-enabled and warped to the
                    // landing point before any state can move it.
                    _agent.enabled = true;
                    _agent.Warp(_crawlTo);
                    if (_attackDrop)
                    {
                        Enter(LocustState.Frenzy);
                    }
                    else
                    {
                        // A non-attack drop ends with a short slip to a spot the target cannot
                        // see, when one is found.
                        var spot = HiddenSpot(_target, 1.5f, 6f);
                        Enter(LocustState.Lurk);
                        if (spot != null) { _goal = spot.Value; _hasGoal = _slip = true; }
                    }
                    _attackDrop = false;
                }
                break;
        }
    }

    // Let go and drop to a floor point
    void DropTo(Vector3 floor, bool attack)
    {
        _attackDrop = attack;
        _crawlPhase = 2;
        _crawlT = 0f;
        _crawlFrom = _e.transform.position;
        _crawlTo = NavMesh.SamplePosition(floor, out var hit, 2f, NavMesh.AllAreas) ? hit.position : floor;
        _crawlRotFrom = _e.transform.rotation;
    }

    // ---------- nodes and sound ----------

    // Drop just in front of the target
    void BeginDrop()
    {
        var t = _target.transform;
        // Falls back to the target's own position when nothing is found 1.6 m in front of them.
        if (!NavMesh.SamplePosition(t.position + Flat(t.forward) * 1.6f, out var hit, 2f, NavMesh.AllAreas))
            if (!NavMesh.SamplePosition(t.position, out hit, 3f, NavMesh.AllAreas)) hit.position = t.position;
        _crawlPhase = 2;
        _crawlT = 0f;
        _crawlFrom = _e.transform.position;
        _crawlTo = hit.position;
        _crawlRotFrom = _e.transform.rotation;
    }

    // Prefers dark spots with cover from the target that nobody is looking at.
    // `radius` > 0 limits to nodes near that point; 0 picks nodes at a middling
    // distance from where the target is heading.
    bool PickNode(Vector3 from, float radius, bool highOnly = false)
    {
        if (!LocustMapAnalyzer.Ready || _target == null) return false;
        var players = Alive();
        var predicted = _target.transform.position + Vel(_target) * 2.5f;
        var eye = Head(_target);

        // Shortlist the nodes in range, then sample up to 40 of them at random.
        var shortlist = new List<int>();
        var nodes = LocustMapAnalyzer.Nodes;
        for (var i = 0; i < nodes.Count; i++)
        {
            var n = nodes[i];
            var hi = High(n.Type);
            if (highOnly && !hi) continue;
            var d = radius > 0f ? Vector3.Distance(n.Floor, from) : Vector3.Distance(n.Floor, predicted);
            // With a radius, nodes farther than it are dropped. Without one, only nodes 10 to 28 m
            // from the predicted position are kept.
            if (radius > 0f ? d > radius : d < 10f || d > 28f) continue;
            var dy = n.Floor.y - predicted.y;
            // Balconies must sit 2.5 to 9 m above the predicted floor. Other nodes must be within
            // 3 m of it.
            if (n.Type == LurkNodeType.Balcony ? (dy < 2.5f || dy > 9f) : Mathf.Abs(dy) > 3f) continue;
            shortlist.Add(i);
        }

        var bestScore = float.MinValue;
        for (var tries = 0; tries < 40 && shortlist.Count > 0; tries++)
        {
            var i = UnityEngine.Random.Range(0, shortlist.Count);
            var n = nodes[shortlist[i]];
            shortlist.RemoveAt(i);

            var hi = High(n.Type);
            // pits and balconies are tucked away from the floor
            var tucked = n.Type == LurkNodeType.PitWall || n.Type == LurkNodeType.Balcony;
            var vantage = hi ? n.Pos + n.Normal * 0.4f : n.Floor;
            if (InView(players, vantage)) continue;
            var cover = hi ? 0.8f : (n.Type == LurkNodeType.Balcony ? 0.6f : TorsoCover(n.Floor, eye));
            if (!hi && cover < 0.5f) continue;
            // Whether it can watch the target from there.
            var fromEye = hi ? Physics.Linecast(vantage, eye, VisionMask, QueryTriggerInteraction.Ignore) ? 0f : 1f : (Sees(n.Floor, eye) ? 1f : 0f);
            // Higher is better, the reverse of the cover-point score.
            var s = n.Dark * 3f + cover * 4f + fromEye * 2.5f + (hi ? 1f : 0f) + (tucked ? 2f : 0f) + UnityEngine.Random.Range(0f, 1.5f);
            if (s <= bestScore) continue;

            bestScore = s;
            _node = n;
        }
        // False when no shortlisted node survives the view and cover tests, leaving _node
        // unchanged.
        return bestScore > float.MinValue;
    }

    static bool High(LurkNodeType t) => t is LurkNodeType.CeilingAnchor or LurkNodeType.WallPerch or LurkNodeType.PitWall;

    // Whether any player is looking roughly towards the point with a clear line to it.
    static bool InView(List<PlayerAvatar> players, Vector3 p)
    {
        foreach (var pl in players)
        {
            var eye = Head(pl);
            var to = p - eye;
            if (to.magnitude > 30f) continue;
            var cam = SemiFunc.MainCamera();
            var facing = pl == SemiFunc.PlayerAvatarLocal() && cam != null
                ? cam.transform.forward : pl.transform.forward;
            // A dot product above 0.7 is within about 45 degrees of where the player faces.
            if (Vector3.Dot(facing.normalized, to.normalized) <= 0.7f) continue;
            if (!Physics.Linecast(eye, p, VisionMask, QueryTriggerInteraction.Ignore)) return true;
        }
        return false;
    }

    // Plays a lure sound from where the Locust is.
    void PlayLure()
    {
        var pool = LocustMapAnalyzer.MimicPool;
        var src = _e.transform.position + Vector3.up * 1.2f;

        // No recorded sounds to mimic: fall back to a built-in effect.
        if (pool.Count == 0) { LocustNet.SendFx(1, src); return; }

        // Each lure in a level comes a little stronger than the last.
        var i = UnityEngine.Random.Range(0, Mathf.Min(4, pool.Count));
        // Post-increment, so the first lure plays at 0 and later ones at 0.3, 0.6, 0.9, then 1
        // from the fifth on.
        LocustNet.SendMimic(pool[i].name, src, Mathf.Min(1f, 0.3f * _lureCount++));
    }

    // setup/debug: force the Locust into the level and sound one lure
    public void TestLure()
    {
        if (!LocustNet.IsHost) return;
        if (_e == null || _e.State == LocustState.Hidden) ForceSpawn();
        if (_e != null) PlayLure();
    }

    public void TestSay()
    {
        if (!LocustNet.IsHost) return;
        if (_e == null || _e.State == LocustState.Hidden) ForceSpawn();
        if (_e != null)
        {
            var me = SemiFunc.PlayerAvatarLocal();
            LocustNet.SendSay(_e, UnityEngine.Random.Range(0, LocustVoice.Lines.Length), ViewId(me));
        }
    }

    // ---------- mimicry: the odd spoken line ----------

    void Mimic(List<PlayerAvatar> players, Vector3 pos, bool seen, float dist, float dt)
    {
        var s = _e.State;
        if (s is LocustState.Frenzy or LocustState.Kill or LocustState.Crawl or LocustState.Stalk) return;
        _sayTimer -= dt;
        if (_sayTimer > 0f) return;
        // Tries again in 3 s while the conditions are not met.
        if (seen || dist < 5f || dist > 22f) { _sayTimer = 3f; return; }
        _sayTimer = UnityEngine.Random.Range(30f, 55f);

        // Heard, not seen. Mostly ordinary; nastier when aggressive or now and then.
        var nasty = _aggr > 45f || UnityEngine.Random.value < .2f;
        var line = nasty ? UnityEngine.Random.Range(LocustVoice.Normal, LocustVoice.Lines.Length) : UnityEngine.Random.Range(0, LocustVoice.Normal);
        // Address someone other than the target when there is one.
        var others = players.FindAll(p => p != _target);
        var who = others.Count > 0
            ? others[UnityEngine.Random.Range(0, others.Count)] : _target;
        LocustNet.SendSay(_e, line, ViewId(who));
    }

    // ---------- hiding under things ----------

    // A low gap under something (a table, a desk) away from the players and out of
    // their view, found by probing the floor and the lid above it in a few directions.
    bool UnderSpot()
    {
        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        var players = Alive();
        var target = _target.transform.position;
        for (var tries = 0; tries < 40; tries++)
        {
            var p = target + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward
                * UnityEngine.Random.Range(6f, 16f);
            if (!NavMesh.SamplePosition(p, out var nav, 2.5f, NavMesh.AllAreas)) continue;
            if (Mathf.Abs(nav.position.y - target.y) > 2.5f) continue;
            if (Watched(players, nav.position)) continue;

            for (var dir = 0; dir < 8; dir++)
            {
                var heading = Quaternion.Euler(0f, dir * 45f + UnityEngine.Random.Range(-15f, 15f), 0f) * Vector3.forward;
                // Step outwards along the heading while the floor stays level.
                for (var step = 0.7f; step <= 1.5f; step += .4f)
                {
                    if (!Physics.Raycast(nav.position + heading * step + Vector3.up * 0.3f, Vector3.down,
                            out var floor, .6f, mask, QueryTriggerInteraction.Ignore)) break;
                    // sloping floor is no good
                    if (Mathf.Abs(floor.point.y - nav.position.y) > .2f) break;
                    // The lid must be 0.3 to 1.05 m above the floor: low enough to hide under,
                    // high enough to fit.
                    if (!Physics.Raycast(floor.point + Vector3.up * .05f, Vector3.up, out var lid, 1.05f, mask, QueryTriggerInteraction.Ignore) || lid.distance < .3f) continue;
                    // Something tall above is a wall or a floor, not furniture.
                    if (lid.collider.bounds.size.y > 2.5f) continue;

                    // Room for the body laid along the heading
                    var feet = floor.point + Vector3.up * .2f;
                    var head = feet + heading * 1.4f;
                    // A 0.14 m capsule 1.4 m long along the heading must be free of obstacles.
                    if (Physics.CheckCapsule(feet, head, .14f, mask, QueryTriggerInteraction.Ignore)) continue;
                    _underNav = nav.position;
                    // Laid along the heading, under the lid
                    _underBody = floor.point + Vector3.up * .18f + heading * 1.9f;
                    // Forward points at the floor, with up pointing back out along the heading.
                    _underRot = Quaternion.LookRotation(Vector3.down, -heading);
                    _underFor = UnityEngine.Random.Range(25f, 40f);
                    return true;
                }
            }
        }
        return false;
    }

    void UnderStep(float dt, List<PlayerAvatar> players, bool seen)
    {
        var self = _e.transform;
        var near = float.MaxValue;
        foreach (var p in players) near = Mathf.Min(near, Vector3.Distance(p.transform.position, self.position));

        switch (_underPhase)
        {
            case 0: // walk over
                if (seen) { Enter(LocustState.Stare); return; }
                MoveTo(_underNav, Glide(2.2f));
                if (Vector3.Distance(Flat(self.position), Flat(_underNav)) < 0.7f
                    || (_stateTime > 1f && Arrived()))
                {
                    Stop();
                    // Position is driven by hand while sliding in and out, so the agent stays off
                    // until ExitUnder.
                    _agent.enabled = false;
                    _underPhase = 1;
                    _underT = 0f;
                    _underFrom = self.position;
                    _underRotFrom = self.rotation;
                }
                else if (_stateTime > 14f) { Enter(LocustState.Lurk); }
                break;

            case 1: // slide in under
                _underT += dt / 0.9f;
                var t = Mathf.SmoothStep(0f, 1f, _underT);
                self.position = Vector3.Lerp(_underFrom, _underBody, t);
                self.rotation = Quaternion.Slerp(_underRotFrom, _underRot, Mathf.Clamp01(_underT * 1.6f));
                // The state clock restarts so the stay under lasts _underFor seconds from the
                // moment it is settled.
                if (_underT >= 1f) { _underPhase = 2; _stateTime = 0f; _stare = 0f; }
                break;

            case 2: // lying in it
                if (near < 2.2f)
                {
                    // Someone right next to it: attack if angry enough, otherwise vanish.
                    if (_aggr > 60f) { ExitUnder(); Enter(LocustState.Frenzy); }
                    else Vanish(UnityEngine.Random.Range(5f, 9f));
                }
                else if (_stare > 2.5f)
                {
                    Vanish(UnityEngine.Random.Range(5f, 9f));
                }
                else if (!seen && _stateTime > _underFor)
                {
                    _underPhase = 3;
                    _underT = 0f;
                    _underFrom = self.position;
                    _underRotFrom = self.rotation;
                }
                break;

            case 3: // back out the way it came
                _underT += dt / 0.8f;
                var e = Mathf.SmoothStep(0f, 1f, _underT);
                self.position = Vector3.Lerp(_underFrom, _underNav, e);
                self.rotation = Quaternion.Slerp(_underRotFrom,
                    Quaternion.LookRotation(Flat(_target.transform.position - _underNav) + Vector3.forward * 0.001f), e);
                if (_underT >= 1f) { ExitUnder(); Enter(LocustState.Lurk); }
                break;
        }
    }

    void ExitUnder()
    {
        var self = _e.transform;
        self.position = _underNav;
        // The forward term keeps the look direction non-zero if the target stands right at the
        // exit.
        self.rotation = Quaternion.LookRotation(Flat(_target.transform.position - _underNav) + Vector3.forward * 0.001f);
        _agent.enabled = true;
        _agent.Warp(_underNav);
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
}
