/*
 * Tops up valuables room by room after the game's own spawn pass. Fill wraps FillRooms so that any
 * exception is only logged. FillRooms reads four values by field name from the object it is given:
 * the director, the per-slot spot lists, the per-slot prefab lists and the per-slot used counts.
 * It counts the spent spots in each room, then visits the eligible rooms in random order. In each
 * one it spawns into free spots until the room reaches a randomly chosen target between MinPerRoom
 * and MaxPerRoom. TrySpawnIn takes spots by the same rule the used counts follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.ValuablesInEveryRoom
{
    /// <summary>
    /// The patch: ValuableDirector.MakeValuables() spawns valuables into the volumes its own algorithm picks.
    /// This runs after it and adds valuables into rooms that got fewer than the configured amount.
    /// </summary>
    internal static class RoomFiller
    {
        public static void Fill(object stateMachine)
        {
            try
            {
                FillRooms(stateMachine);
            }
            catch (Exception e)
            {
                // Never let an error here break level generation.
                Plugin.Log.LogError($"Skipped filling rooms because of an error: {e}");
            }
        }

        private static void FillRooms(object stateMachine)
        {
            if (!Plugin.Enabled.Value || !SemiFunc.RunIsLevel()) return;

            // All four values are read by field name from the object passed in. If any of them is
            // missing, no valuables are added.
            Traverse t = Traverse.Create(stateMachine);
            ValuableDirector director = t.Field("<>4__this").GetValue<ValuableDirector>();
            List<ValuableVolume>[] volumes = t.Field("<_volumes>5__4").GetValue<List<ValuableVolume>[]>();
            List<PrefabRef>[] valuables = t.Field("<_valuables>5__6").GetValue<List<PrefabRef>[]>();
            int[] used = t.Field("<_volumeIndex>5__7").GetValue<int[]>();
            if (director == null || volumes == null || valuables == null || used == null)
            {
                Plugin.Log.LogError("Could not read the game's spawn spot lists (game update?). No valuables added.");
                return;
            }

            // How many spots were spent, and what rooms the map has.
            Dictionary<Module, int> used_per_room = new Dictionary<Module, int>();
            HashSet<Module> rooms = new HashSet<Module>();
            // The arrays are parallel: index i in volumes, valuables and used refers to the same
            // slot. Spots at positions below used[i] count as spent. Example: with used[i] = 2 and
            // spots in rooms A, B, A, both A and B get one spent spot, and every room seen is
            // recorded.
            for (int i = 0; i < volumes.Length; i++)
            {
                if (volumes[i] == null) continue;
                for (int j = 0; j < volumes[i].Count; j++)
                {
                    Module room = volumes[i][j] != null ? volumes[i][j].Module : null;
                    if (room == null) continue;
                    rooms.Add(room);
                    if (j < used[i])
                    {
                        used_per_room.TryGetValue(room, out int n);
                        used_per_room[room] = n + 1;
                    }
                }
            }

            int min = Plugin.MinPerRoom.Value;
            // max is raised to min if it is configured lower. The +1 below makes max reachable, so
            // min 2 and max 4 can give 2, 3 or 4.
            int max = Math.Max(min, Plugin.MaxPerRoom.Value);
            int total = 0;
            int rooms_touched = 0;

            // Re-rolled for every level, so the order everything is added in is not always the same.
            foreach (Module room in rooms.Where(IsEligible).OrderBy(_ => UnityEngine.Random.value))
            {
                used_per_room.TryGetValue(room, out int had);
                int wanted = UnityEngine.Random.Range(min, max + 1);

                int added = 0;
                // Stops once the room reaches wanted or has no free spots left. A room that
                // already had wanted or more gets nothing.
                while (had + added < wanted && TrySpawnIn(room, director, volumes, valuables, used))
                    added++;

                if (added > 0)
                {
                    total += added;
                    rooms_touched++;
                    if (Plugin.LogDetails.Value)
                        Plugin.Log.LogInfo($"{room.name}: had {had}, added {added}.");
                }
            }

            if (total > 0)
                Plugin.Log.LogInfo($"Added {total} valuables across {rooms_touched} rooms.");
        }

        /// <summary>
        /// The start room is always excluded, and hallways count only when IncludeHallways is on.
        /// Any other type never qualifies.
        /// </summary>
        private static bool IsEligible(Module room)
        {
            if (room == null || IsStartRoom(room)) return false;
            return room.type switch
            {
                Module.Type.Room => true,
                Module.Type.Closet => true,
                Module.Type.Corner => true,
                Module.Type.Main => true,
                Module.Type.Hallway => Plugin.IncludeHallways.Value,
                _ => false,
            };
        }

        private static bool TrySpawnIn(Module room, ValuableDirector director, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int[] used)
        {
            // Gather every free spot that belongs to this room.
            List<(int volume_slot, int spot_slot)> free = new List<(int, int)>();
            for (int i = 0; i < volumes.Length; i++)
            {
                // Slots with no prefab list, or an empty one, are skipped because nothing could be
                // spawned from them.
                if (volumes[i] == null || valuables[i] == null || valuables[i].Count == 0)
                    continue;
                for (int j = used[i]; j < volumes[i].Count; j++)
                    if (volumes[i][j] != null && volumes[i][j].Module == room)
                        free.Add((i, j));
            }
            if (free.Count == 0) return false;

            (int volume_slot, int spot_slot) = free[UnityEngine.Random.Range(0, free.Count)];

            // Swap the picked spot to the front of the unused ones, then take it like the game does.
            List<ValuableVolume> pool = volumes[volume_slot];
            ValuableVolume spot = pool[spot_slot];
            // Example: with used = 3 and a pick at 5, spots 5 and 3 swap places and used becomes
            // 4. The picked spot is now among the spent ones, and the former spot 3 stays free at
            // 5.
            pool[spot_slot] = pool[used[volume_slot]];
            pool[used[volume_slot]] = spot;

            ValuableVolume chosen = pool[used[volume_slot]];
            used[volume_slot]++;

            // The prefab is drawn from the same slot's list, so the valuable matches the kind of
            // spot that was taken.
            PrefabRef prefab = valuables[volume_slot][UnityEngine.Random.Range(0, valuables[volume_slot].Count)];

            SpawnValuable(director, prefab, chosen);
            return true;
        }

        /// <summary>
        /// A delegate is bound once to the director's private SpawnValuable. Its returned object is
        /// not used.
        /// </summary>
        private static readonly Func<ValuableDirector, PrefabRef, ValuableVolume, ValuableObject> SpawnValuable =
            AccessTools.MethodDelegate<Func<ValuableDirector, PrefabRef, ValuableVolume, ValuableObject>>(
                AccessTools.Method(typeof(ValuableDirector), "SpawnValuable")
            );

        private static readonly AccessTools.FieldRef<Module, bool> IsStartRoom =
            AccessTools.FieldRefAccess<Module, bool>("StartRoom");
    }
}
