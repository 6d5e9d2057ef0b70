/*
 * Tests the level lifecycle. Entering a level collects the outdoor level points into the director
 * and scans the map into lurk nodes and a mimic-sound pool. Leaving destroys the Locust, and
 * entering again resets the points and redoes the scan. Further tests check when and where the
 * Locust spawns, and that a failed spawn roll keeps it away for the level. Points reads the
 * director's private _points list through Traverse.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TheLocust.Tests;

public class LevelTests
{
    static List<Vector3> Points => Traverse.Create(World.Director).Field<List<Vector3>>("_points").Value;

    [Fact]
    public void EnteringScansTheLevelLeavingRemovesTheLocustAndANewLevelResets()
    {
        World.Start();
        var lg = World.Enter();
        var outside = lg.Points.Where(p => p.name == "Level Point").Select(p => p.transform.position).ToList();
        // Two of the generated points are not named "Level Point", and the director keeps only the
        // ones that are.
        Assert.Equal(lg.Points.Count - 2, outside.Count);
        Assert.Equal(outside, Points);
        Assert.True(LocustMapAnalyzer.Ready);
        Assert.NotEmpty(LocustMapAnalyzer.Nodes);
        Assert.NotEmpty(LocustMapAnalyzer.MimicPool);
        Assert.True(World.Logged("Map scan: " + LocustMapAnalyzer.Nodes.Count + " lurk nodes"));
        Assert.True(World.Logged("Mimic sounds: lure_"));
        World.Director.ForceSpawn();
        Host.Frame();
        Assert.NotNull(World.Locust);

        LevelGenerator.Leave();
        Host.Frame();
        // The Unity null check here also catches a destroyed object, not only a cleared reference.
        Assert.True(World.Locust == null);
        Assert.Empty(Object.FindObjectsByType<LocustEntity>(FindObjectsSortMode.None));

        lg = World.Enter("#######\n#p.1.p#\n#######");
        Assert.True(World.Locust == null);
        Assert.Equal(lg.Points.Select(p => p.transform.position), Points);
        Assert.True(LocustMapAnalyzer.Ready);
        Assert.NotEmpty(LocustMapAnalyzer.Nodes);
        // Every node lies inside the small three-row map, so no node from the earlier, larger
        // level survives the rescan.
        Assert.All(LocustMapAnalyzer.Nodes, n => Assert.True(n.Floor.x < 14f && n.Floor.z < 6f));
        // Exactly one scan per entry, two in all.
        Assert.Equal(2, ManualLogSource.History.Count(l => l.Contains("Map scan:")));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void AfterTheDelayItAppearsOutOfSightAtADistanceAndHidesACrucifix()
    {
        World.Start("SpawnDelay = 5\nSpawnChance = 1");
        var lg = World.Enter();
        // Down the corridor from here the level point at (39, 25) is in plain view.
        World.Place(lg.Players[1], new Vector3(3, 0, 23), new Vector3(9, 0, 23));
        // With SpawnDelay 5, the Locust must still be absent at 3.8 s and must appear within the
        // next 0.5 s.
        Host.Run(3.8f);
        Assert.True(World.Locust == null);
        Assert.True(World.RunUntil(() => World.Logged("The Locust appeared at"), 0.5f));
        var pos = World.Locust.transform.position;
        var players = lg.Players;
        var near = players.Min(p => Vector3.Distance(p.transform.position, pos));
        // The nearest player must be between 16 and 45 m from the spawn point.
        Assert.InRange(near, 16f, 45f);
        var mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        // A vision-obstructing hit between each player's head and 1.5 m above the spawn point
        // means nobody sees it appear.
        Assert.All(players, p => Assert.True(Physics.Linecast(LocustDirector.Head(p), pos + Vector3.up * 1.5f, mask)));
        Assert.True(World.Logged("Sacred Crucifix hidden at"));
        Assert.Single(Object.FindObjectsByType<CrucifixItem>(FindObjectsSortMode.None));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ANoRollKeepsTheLocustAwayForTheWholeLevel()
    {
        World.Start("SpawnDelay = 1\nSpawnChance = 0");
        World.Enter();
        // With SpawnChance 0, twenty seconds pass with no appearance, well past the one-second
        // delay.
        Host.Run(20f);
        Assert.True(World.Locust == null);
        Assert.False(World.Logged("The Locust appeared at"));
        Assert.Empty(Host.Errors);
    }
}
