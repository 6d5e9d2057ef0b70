// The host's part, played by a console program: loads the plug-in as the loader does, fills the
// shop, builds a level from a text map, walks the local player between level points for a while,
// then leaves the level. Usage: dotnet run --project example -- [seconds] [map]
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.AI;

var seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 120f;
var dir = AppContext.BaseDirectory;
var map = File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(dir, "level.txt"));

AudioSource.OnPlay += p => Console.WriteLine($"  (sound) {p}");
TTSVoice.OnSay += s => Console.WriteLine($"  (speech) {s}");
Host.OnError += e => Console.WriteLine($"  (error) {e}");

// The plug-in folder is this program's own; the config goes under BepInEx/config there.
Chainloader.Load(Path.Combine(dir, "TheLocust.dll"));
StatsManager.AddShopItem("Item Tracker", 1000f, 1500f);
Host.Run(1f);

var level = LevelGenerator.Build(map);
var me = SemiFunc.PlayerAvatarLocal();
var points = level.Points;
int next = 0;
float stuck = 0f;
var dead = new System.Collections.Generic.HashSet<PlayerAvatar>();
Host.Run(seconds, () =>
{
    foreach (var p in level.Players)
        if (p.IsDead && dead.Add(p)) Console.WriteLine($"  (death) {p.playerName} was killed");
    // Walk at 1.6 m/s over walkable ground; a point not reached in 4 s is skipped.
    var t = me.transform;
    var to = points[next].transform.position - t.position;
    to.y = 0f;
    stuck += Time.deltaTime;
    if (to.magnitude < 0.5f || stuck > 4f) { next = (next + 1) % points.Count; stuck = 0f; return; }
    t.rotation = Quaternion.LookRotation(to);
    if (NavMesh.SamplePosition(t.position + to.normalized * 1.6f * Time.deltaTime, out var hit, 0.5f, NavMesh.AllAreas))
        t.position = hit.position;
});

LevelGenerator.Leave();
Host.Run(1f);
var left = 0;
foreach (var tr in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
    if (tr.name == "TheLocust(Instance)") left++;
Console.WriteLine(left == 0 ? "Level left: the Locust is gone." : "Level left: the Locust is still here!");
