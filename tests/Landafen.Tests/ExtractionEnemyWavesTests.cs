/*
 * Extraction Enemy Waves: a wave of enemies after each extraction on the host, sized by money.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.ExtractionEnemyWaves;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

/// <summary>
/// Shares the sequential "Plugin" fixture because these tests change global config and run state.
/// </summary>
[Collection("Plugin")]
public class ExtractionEnemyWavesTests
{
    /// <summary>
    /// Harmony field refs read and write private fields by name; a missing field makes creating
    /// them throw.
    /// </summary>
    static readonly AccessTools.FieldRef<RoundDirector, int> Done = AccessTools.FieldRefAccess<RoundDirector, int>("extractionPointsCompleted");
    static readonly AccessTools.FieldRef<RoundDirector, int> Total = AccessTools.FieldRefAccess<RoundDirector, int>("extractionPoints");
    static readonly AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> Kinds = AccessTools.FieldRefAccess<EnemyDirector, List<EnemySetup>>("enemyList");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    /// <summary>
    /// Adding the avatar to PlayerList is what lets the wave code see it as a player.
    /// </summary>
    static PlayerAvatar Player(GameObject level, float x)
    {
        var p = new GameObject("Player").AddComponent<PlayerAvatar>();
        p.transform.SetParent(level.transform);
        p.transform.position = new Vector3(x, 0, 0);
        level.GetComponent<GameDirector>().PlayerList.Add(p);
        return p;
    }

    // A level with a player at the origin, a dead one at x 40, the enemy kinds and level points.
    static GameObject Level(int money, string[] kinds, params (float x, bool truck)[] points)
    {
        // The run is marked as in a level, and its currency is the money that sizes the wave.
        StandIn.Run.InLevel = true;
        StandIn.Run.Currency = money;
        var level = new GameObject("Level");
        level.AddComponent<GameDirector>();
        Player(level, 0f);
        // A disabled player at x 40. The point at 30 is only 10 m from it and is still used, so
        // disabled players don't count for distance.
        Disabled(Player(level, 40f)) = true;
        var list = Kinds(level.AddComponent<EnemyDirector>());
        foreach (var k in kinds)
        {
            list.Add(ScriptableObject.CreateInstance<EnemySetup>());
            // Spawned enemies take their kind's name, so the asserts can check which kinds were
            // picked.
            list[^1].name = k;
        }
        foreach (var (x, truck) in points)
        {
            var p = new GameObject("Point").AddComponent<LevelPoint>();
            p.transform.SetParent(level.transform);
            p.transform.position = new Vector3(x, 0, 0);
            p.Truck = truck;
        }
        return level;
    }

    /// <summary>
    /// done is the count before this extraction, so Extract(2, 3) is the final one of three.
    /// </summary>
    static void Extract(int done, int total)
    {
        var round = new GameObject("Round").AddComponent<RoundDirector>();
        Done(round) = done;
        Total(round) = total;
        round.ExtractionCompleted();
        // The round object is destroyed as soon as the call returns.
        Object.Destroy(round.gameObject);
    }

    static EnemyParent[] Enemies() => Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);

    static void Clean(GameObject level)
    {
        // Destroys every enemy and the level, resets the run, then runs a frame so the destroys
        // take effect.
        foreach (var go in Enemies().Select(e => e.gameObject).Append(level)) Object.Destroy(go);
        StandIn.Run.InLevel = false;
        StandIn.Run.Currency = 0;
        StandIn.Engine.Frame();
    }

    [Fact]
    public void SpawnsAWaveSizedByMoneyFarFromPlayersAfterTheDelay()
    {
        // $45K gives 3 more enemies, as the log line says.
        var level = Level(45, new[] { "Spider", "Ghost" }, (10f, false), (50f, true), (30f, false));
        Extract(0, 3);
        Assert.True(PluginFixture.Log.Has("Extraction done with $45K in the bank: spawning 3 more enemies."));

        // The wave waits about 3 s: none at 2.9 s, the first at 3.05 s, all three by 3.85 s, one
        // after another.
        StandIn.Engine.RunSeconds(2.9f);
        Assert.Empty(Enemies());
        StandIn.Engine.RunSeconds(0.15f);
        Assert.Single(Enemies());
        StandIn.Engine.RunSeconds(0.8f);
        Assert.Equal(3, Enemies().Length);
        // Every enemy is at x 30: the point at 10 is too close to the player at the origin, and
        // the point at 50 is a truck point.
        Assert.All(Enemies(), e => Assert.True(e.transform.position.x == 30f && e.name is "Spider" or "Ghost"));
        Clean(level);
    }

    [Fact]
    public void NoWaveOnAClientWhenOffOutsideALevelAfterTheFinalOneOrForNone()
    {
        var level = Level(0, new[] { "Spider" }, (30f, false));
        // None of the five cases below may log a line or spawn an enemy.
        int lines = PluginFixture.Log.Lines.Count;
        // The cases in turn are: the final extraction with AfterFinalExtraction off, the module
        // off, BaseEnemies 0 at $0, a client, and outside a level.
        Plugin.AfterFinalExtraction.Value = false;
        Extract(2, 3);
        Plugin.AfterFinalExtraction.Value = true;
        Plugin.Enabled.Value = false;
        Extract(0, 3);
        Plugin.Enabled.Value = true;
        Plugin.BaseEnemies.Value = 0;
        Extract(0, 3);
        Plugin.BaseEnemies.Value = 1;
        StandIn.Network.JoinRoom(2, "Client", 1, (1, "Host"));
        Extract(0, 3);
        StandIn.Network.GoOffline();
        StandIn.Run.InLevel = false;
        Extract(0, 3);
        StandIn.Engine.RunSeconds(4f);
        Assert.Equal(lines, PluginFixture.Log.Lines.Count);
        Assert.Empty(Enemies());

        // With every setting restored, the final extraction at $0 spawns the one base enemy.
        StandIn.Run.InLevel = true;
        Extract(2, 3);
        StandIn.Engine.RunSeconds(3.1f);
        Assert.Single(Enemies());
        Clean(level);
    }

    [Fact]
    public void WarnsAndStopsWithNoEnemyListOrNoPointFarEnough()
    {
        // An empty enemy list logs a warning and spawns nothing.
        var level = Level(0, new string[0], (30f, false));
        Extract(0, 3);
        StandIn.Engine.RunSeconds(3.1f);
        Assert.True(PluginFixture.Log.Has("This level has no enemy list to pick from; no wave spawned."));
        Clean(level);

        // None far enough, but one is half the distance from the first player.
        level = Level(0, new[] { "Spider" }, (5f, false), (15f, false));
        Extract(0, 3);
        StandIn.Engine.RunSeconds(3.1f);
        Assert.Equal(15f, Enemies().Single().transform.position.x);
        Clean(level);

        // A point only 5 m away fails even the half-distance fallback, so the wave stops with a
        // warning.
        level = Level(0, new[] { "Spider" }, (5f, false));
        Extract(0, 3);
        StandIn.Engine.RunSeconds(3.1f);
        Assert.True(PluginFixture.Log.Has("No spawn point far enough from players; wave cut short."));
        Assert.Empty(Enemies());
        Clean(level);
    }
}
