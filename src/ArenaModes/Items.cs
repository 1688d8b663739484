/*
 * Replaces the arena's starting items according to Modes.Current. Pool builds the candidate list,
 * and InitPrefix stores it as the arena's mid-drop list (empty for modes without fixed items)
 * before Spawn networks the items onto shuffled item spots. MidPrefix then reads that stored list
 * to decide whether the original mid-drop method runs. Any failure or empty gun or bat pool lets
 * the original arena setup run instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using static Landafen.ArenaModes.Plugin;

namespace Landafen.ArenaModes;

[HarmonyPatch]
internal static class Items
{
    // Shootout spawns guns and Batter Up bats, Sumo one cart for every two players, and the other
    // modes nothing. With no mode, or no guns or bats found, the arena spawns its normal items.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Arena), nameof(Arena.ArenaInitMultiplayer))]
    private static bool InitPrefix(Arena __instance)
    {
        try
        {
            var mode = Modes.Current;
            if (mode == ArenaMode.Off) return true;
            var pool = Pool(__instance, mode);
            var fixedItems = mode == ArenaMode.Shootout || mode == ArenaMode.BatterUp;
            if (fixedItems && pool.Count == 0)
            {
                Log.LogWarning($"{Modes.Title(mode)}: couldn't find any {(mode == ArenaMode.Shootout ? "guns" : "bats")}, " +
                               "so the arena spawns its normal items.");
                return true;
            }
            Log.LogInfo($"{Modes.Title(mode)} items: " +
                        (pool.Count > 0 ? string.Join(", ", pool.Select(ItemName)) : "none"));

            // Clears the existing items before the new set is placed.
            ItemManager.instance.ResetAllItems();
            // MidPrefix reads this list later, so an empty list here stops the original mid drops
            // in the other modes.
            Modes.ItemsMid.Invoke(__instance) = fixedItems ? new List<Item>(pool) : new List<Item>();
            var count = SemiFunc.PlayerGetAll().Count;
            // Sumo gives 5 players 2 carts and 1 player 1 cart. Shootout with 4 players and
            // ItemsPerPlayer at 2 gives 8 guns. Every other mode gives 0, so nothing is placed.
            var total = mode == ArenaMode.Sumo ? Mathf.Max(1, count / 2) :
                        fixedItems ? count * ItemsPerPlayer.Value : 0;
            Spawn(__instance, pool, total);
            // Returning false skips the original initialisation, since the items are already
            // handled.
            return false;
        }
        catch (Exception ex)
        {
            Log.LogError($"Arena mode items failed; the arena spawns its normal items: {ex}");
            return true;
        }
    }

    /// <summary>
    /// With the mode Off the original runs as usual. Gun and bat modes run it only if InitPrefix
    /// stored a non-empty list, and every other mode never runs it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Arena), nameof(Arena.SpawnMidWeapons))]
    private static bool MidPrefix(Arena __instance)
    {
        var mode = Modes.Current;
        if (mode == ArenaMode.Off) return true;
        var mid = Modes.ItemsMid.Invoke(__instance);
        if (mode == ArenaMode.Shootout || mode == ArenaMode.BatterUp) return mid != null && mid.Count > 0;
        return false;
    }

    /// <summary>
    /// Matches "baseball bat" or "bat" as a whole word, so "Bat" matches while "Batter" and
    /// "Battery" do not.
    /// </summary>
    private static readonly Regex BatName =
        new(@"baseball\s*bat|(^|[^a-z])bat($|[^a-z])", RegexOptions.IgnoreCase);

    private static List<Item> Pool(Arena arena, ArenaMode mode)
    {
        // Uses every item in the stats dictionary, or an empty set when the dictionary is not
        // loaded.
        IEnumerable<Item> all = StatsManager.instance != null && StatsManager.instance.itemDictionary != null
            ? StatsManager.instance.itemDictionary.Values
            : Enumerable.Empty<Item>();
        switch (mode)
        {
            case ArenaMode.Shootout:
                // The arena's own gun list; items whose type names a gun are the fallback.
                var guns = (Modes.ItemsGuns(arena) ?? new List<Item>()).Where(Spawnable).ToList();
                if (guns.Count == 0) guns = all.Where(i => Spawnable(i) && i.itemType.ToString()
                    .IndexOf("gun", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                return guns.Distinct().ToList();
            case ArenaMode.BatterUp:
                // Concat can repeat an item, which Distinct removes after filtering.
                var basics = (Modes.ItemsMelee(arena) ?? new List<Item>()).Concat(all);
                return basics.Where(i => Spawnable(i) && IsBat(i)).Distinct().ToList();
            case ArenaMode.Sumo:
                return (Modes.ItemsCarts(arena) ?? new List<Item>()).Where(Spawnable).Distinct().ToList();
            default:
                return new List<Item>();
        }
    }

    // Anything named a bat, but not a baton or a battery.
    private static bool IsBat(Item item)
    {
        var n = ItemName(item);
        return BatName.IsMatch(n) && n.IndexOf("baton", StringComparison.OrdinalIgnoreCase) < 0 &&
               n.IndexOf("battery", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Falls back to the object name when itemName is empty, and gives "?" for null.
    /// </summary>
    private static string ItemName(Item item) =>
        item == null ? "?" : string.IsNullOrEmpty(item.itemName) ? item.name : item.itemName;

    /// <summary>
    /// Requires a prefab resource path, since Spawn passes that path to PhotonNetwork.Instantiate.
    /// Any exception while reading it counts as not spawnable.
    /// </summary>
    private static bool Spawnable(Item item)
    {
        try
        {
            return item != null && item.prefab != null && !string.IsNullOrEmpty(item.prefab.ResourcePath);
        }
        catch { return false; }
    }

    /// <summary>
    /// Puts at most one item on each item spot and cycles through the shuffled pool. For example, 2
    /// guns, a count of 8 and 6 spots give 6 items alternating between the two guns. Each item is
    /// lifted 0.2 units above its spot.
    /// </summary>
    private static void Spawn(Arena arena, List<Item> pool, int count)
    {
        var volumes = Modes.ItemVolumes(arena);
        if (pool.Count == 0 || count <= 0 || volumes == null) return;
        var volumeList = new List<Transform>();
        for (var i = 0; i < volumes.childCount; i++) volumeList.Add(volumes.GetChild(i));
        volumeList = volumeList.OrderBy(_ => UnityEngine.Random.value).ToList();
        var shuffled = pool.OrderBy(_ => UnityEngine.Random.value).ToList();
        var done = Mathf.Min(count, volumeList.Count);

        for (var i = 0; i < done; i++)
        {
            var volume = volumeList[i];
            PhotonNetwork.Instantiate(shuffled[i % shuffled.Count].prefab.ResourcePath,
                volume.position + Vector3.up * 0.2f, volume.rotation, 0);
        }
        Log.LogInfo($"Placed {done} item(s) on {volumeList.Count} item spots.");
    }
}
