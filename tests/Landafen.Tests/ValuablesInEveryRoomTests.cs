/*
 * Valuables In Every Room: the top-up after the game's own spawning, before its counts are sent,
 * and the transpiler's anchor on spawners of other shapes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.ValuablesInEveryRoom;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class ValuablesInEveryRoomTests
{
    // Lists of spots: 0 holds Full (2 spots) then Half (3), which the game's 3 valuables fill in
    // order; 1 holds the rest; 2 has no prefabs.
    static readonly (string name, Module.Type type, bool start, int size, int spots)[] Rooms =
    {
        ("Full", Module.Type.Normal, false, 0, 2), ("Half", Module.Type.Medium, false, 0, 3),
        ("Empty", Module.Type.Big, false, 1, 2), ("Passage", Module.Type.Passage, false, 1, 1),
        ("Hall", Module.Type.Hallway, false, 1, 2), ("Start", Module.Type.Normal, true, 1, 2),
        ("Bare", Module.Type.Normal, false, 2, 2),
    };

    // Builds the level, lets the director spawn on its first frame and returns what each room
    // holds and the count the game sent (multiplayer, as host), then removes the level.
    static (Dictionary<string, int> rooms, int sent) PlayLevel(int min, int max, bool enabled = true, bool inLevel = true, bool hallways = false)
    {
        // The five settings are saved first and restored in finally, because the plugin is shared.
        var saved = (Plugin.MinPerRoom.Value, Plugin.MaxPerRoom.Value, Plugin.Enabled.Value, Plugin.IncludeHallways.Value, Plugin.LogDetails.Value);
        (Plugin.MinPerRoom.Value, Plugin.MaxPerRoom.Value, Plugin.Enabled.Value, Plugin.IncludeHallways.Value, Plugin.LogDetails.Value) = (min, max, enabled, hallways, true);
        StandIn.Run.InLevel = inLevel;
        // Joining as actor 1 with master 1 makes this the host, whose count is the one that gets
        // sent.
        StandIn.Network.JoinRoom(1, "Host", 1);
        var level = new GameObject("Level");
        try
        {
            level.AddComponent<PhotonView>();
            var prefab = new GameObject("Valuable", typeof(ValuableObject));
            prefab.transform.SetParent(level.transform);
            var modules = new List<Module>();
            foreach (var (name, type, start, size, spots) in Rooms)
            {
                var module = new GameObject(name).AddComponent<Module>();
                module.transform.SetParent(level.transform);
                module.type = type;
                // StartRoom is private, so it is set by reference.
                AccessTools.FieldRefAccess<Module, bool>("StartRoom")(module) = start;
                for (int i = 0; i < spots; i++)
                {
                    var spot = new GameObject("Spot").AddComponent<ValuableVolume>();
                    spot.transform.SetParent(module.transform);
                    (spot.Module, spot.size) = (module, size);
                }
                modules.Add(module);
            }
            var director = level.AddComponent<ValuableDirector>();
            // Sizes 0 and 1 share the one prefab and size 2 has none, which leaves the Bare room
            // with nothing to spawn.
            director.valuablesBySize = new[] { new List<PrefabRef> { new() { Prefab = prefab } }, new List<PrefabRef> { new() { Prefab = prefab } }, new List<PrefabRef>() };
            // The game's own spawning stops at 3, which fills Full's two spots and one of Half's.
            director.totalMaxAmount = 3;
            StandIn.Engine.RunFrames(1);
            // Counts include inactive valuables. valuableTargetAmount is the count the game sends
            // to the other players.
            return (modules.ToDictionary(m => m.name, m => m.GetComponentsInChildren<ValuableObject>(true).Length), director.valuableTargetAmount);
        }
        finally
        {
            // DestroyImmediate removes the level at once, so a test that calls PlayLevel twice
            // starts clean the second time.
            Object.DestroyImmediate(level);
            StandIn.Network.GoOffline();
            StandIn.Run.InLevel = false;
            (Plugin.MinPerRoom.Value, Plugin.MaxPerRoom.Value, Plugin.Enabled.Value, Plugin.IncludeHallways.Value, Plugin.LogDetails.Value) = saved;
        }
    }

    /// <summary>
    /// Locked because the listener adds lines under the same lock; Skip keeps only the lines logged
    /// since from.
    /// </summary>
    static List<string> LogSince(int from) { lock (PluginFixture.Log.Lines) return PluginFixture.Log.Lines.Skip(from).ToList(); }

    [Fact]
    public void TopsUpEligibleRoomsBeforeTheCountsAreSent()
    {
        int from = PluginFixture.Log.Lines.Count;
        var (rooms, sent) = PlayLevel(2, 2);

        // Full was at its target; passage, hallway, start room and the room whose list has no
        // prefabs get nothing.
        Assert.Equal(new Dictionary<string, int> { ["Full"] = 2, ["Half"] = 2, ["Empty"] = 2, ["Passage"] = 0, ["Hall"] = 0, ["Start"] = 0, ["Bare"] = 0 }, rooms);
        // 6 = the game's 3 plus the 3 added: one for Half and two for Empty.
        Assert.Equal(6, sent);
        var log = LogSince(from);
        Assert.Contains(log, l => l.EndsWith("Added 3 valuables across 2 rooms."));
        Assert.Contains(log, l => l.EndsWith("Half: had 1, added 1."));
        // Full was already at 2, so no per-room line is logged for it.
        Assert.DoesNotContain(log, l => l.Contains("Full: had"));
    }

    [Fact]
    public void AddsNothingWhenDisabledOrOutsideALevel()
    {
        // 3 is only the game's own spawning.
        Assert.Equal(3, PlayLevel(2, 2, enabled: false).sent);
        Assert.Equal(3, PlayLevel(2, 2, inLevel: false).sent);
    }

    [Fact]
    public void MaxBelowMinUsesMinAndHallwaysCountWhenIncluded()
    {
        // A maximum of 0 below a minimum of 2 gives a target of 2 per room.
        var (rooms, sent) = PlayLevel(2, 0, hallways: true);

        Assert.Equal(2, rooms["Empty"]);
        Assert.Equal(2, rooms["Hall"]);
        Assert.Equal(0, rooms["Start"]);
        // 9 is three more than the 6 without hallways, and Hall's two of those are checked above.
        Assert.Equal(9, sent);
    }

    // Spawners of other shapes, patched with the module's own transpiler.
    static string ran;
    /// <summary>
    /// The RPC name never appears, so there is no anchor.
    /// </summary>
    static IEnumerator NoString() { ran = SemiFunc.IsMultiplayer() ? "multi" : "single"; yield break; }
    /// <summary>
    /// The name comes before the multiplayer check rather than after it, so this is not an anchor
    /// either.
    /// </summary>
    static IEnumerator StringFirst() { ran = "ValuablesTargetSetRPC"; if (!SemiFunc.IsMultiplayer()) ran = "single"; yield break; }
    /// <summary>
    /// The check comes first and the name follows, so the transpiler finds its anchor.
    /// </summary>
    static IEnumerator Anchored() { ran = "spawned"; if (SemiFunc.IsMultiplayer()) ran = "ValuablesTargetSetRPC"; yield break; }

    [Fact]
    public void MissingAnchorLeavesTheSpawnerUnchanged()
    {
        const string anchorError = "Could not find where the game finishes spawning valuables (game update?). The mod will do nothing.";
        const string readError = "Could not read the game's spawn spot lists (game update?). No valuables added.";
        // A separate Harmony id lets UnpatchAll remove only these test patches.
        var harmony = new Harmony("Landafen.Tests.ValuablesInEveryRoom");
        var transpiler = new HarmonyMethod(typeof(SetupHostPatch), "Transpiler");
        StandIn.Run.InLevel = true;
        try
        {
            foreach (var (name, expected, error) in new[] { ("NoString", "single", anchorError), ("StringFirst", "single", anchorError), ("Anchored", "spawned", readError) })
            {
                int from = PluginFixture.Log.Lines.Count;
                // An iterator's body runs in its generated MoveNext, so that is the method the
                // transpiler is given.
                harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ValuablesInEveryRoomTests), name)), transpiler: transpiler);
                var routine = (IEnumerator)AccessTools.Method(typeof(ValuablesInEveryRoomTests), name).Invoke(null, null);
                // A single step runs the body once, while offline.
                routine.MoveNext();

                // Without the anchor Fill is never called, so its read error never shows.
                Assert.Equal(expected, ran);
                var log = LogSince(from);
                Assert.Contains(log, l => l.EndsWith(error));
                // Each spawner logs only its own error, never the other one.
                Assert.DoesNotContain(log, l => l.EndsWith(error == anchorError ? readError : anchorError));
            }
        }
        finally
        {
            // Unpatching and leaving the level keep these patches and this state out of the other
            // tests.
            harmony.UnpatchAll(harmony.Id);
            StandIn.Run.InLevel = false;
        }
    }
}
