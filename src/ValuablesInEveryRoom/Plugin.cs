/*
 * Tops up under-filled rooms with extra valuables on the host, after the game's own spawning. A
 * transpiler on the MoveNext of ValuableDirector's SetupHost iterator inserts a call to
 * RoomFiller.Fill just before the IsMultiplayer check that leads to the ValuablesTargetSetRPC
 * broadcast. Fill reads the iterator's per-list spawn spots and used counts, and counts how many
 * used spots each room has. Then, for each eligible room in random order, it spawns valuables in
 * that room's unused spots until a randomly chosen target is reached. Every spot it takes is
 * swapped into the used part of its list, so no spot is picked twice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Landafen.ValuablesInEveryRoom;

/// <summary>
/// Makes sure every room has some valuables: after the game has spawned its own,
/// rooms below their minimum get extra ones in their free spawn spots.
/// Only the host needs this mod.
/// </summary>
internal static class Plugin
{
    public const string Guid = "ValuablesInEveryRoom";
    public const string Name = "Valuables In Every Room";
    public const string Version = "1.0.0";

    /// <summary>
    /// Null until Init assigns it. Both the transpiler and RoomFiller log through it.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// These stay null until Init binds them, and FillRooms dereferences them with !, so Init has
    /// to run before any level spawns.
    /// </summary>
    internal static ConfigEntry<bool>? Enabled;
    internal static ConfigEntry<int>? MinPerRoom;
    internal static ConfigEntry<int>? MaxPerRoom;
    internal static ConfigEntry<bool>? IncludeHallways;
    internal static ConfigEntry<bool>? LogDetails;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Make sure every room has some valuables. Applies from the next level. Only the host needs this mod.");
        MinPerRoom = Config.Bind("General", "Min Valuables Per Room", 1,
            new ConfigDescription("Every room gets at least this many valuables (counting ones the game already put there).",
                new AcceptableValueRange<int>(0, 10)));
        // The accepted range lets Max sit below Min. FillRooms handles that case by taking the
        // larger of the two.
        MaxPerRoom = Config.Bind("General", "Max Valuables Per Room", 2,
            new ConfigDescription("Each room's minimum is picked at random between Min and this. " +
                "Rooms the game already filled past it are left alone. If this is lower than Min, Min is used.",
                new AcceptableValueRange<int>(0, 10)));
        IncludeHallways = Config.Bind("General", "Include Hallways", false,
            "Also top up hallway/passage pieces, not just rooms.");
        LogDetails = Config.Bind("Debug", "Log Details", false,
            "Write how many valuables were added to each room to the BepInEx log.");

        Log.LogInfo(Name + " " + Version + " loaded.");
    }
}

/// <summary>
/// Runs right after SetupHost has spawned all the valuables, before it tells the clients
/// where they are.
/// </summary>
[HarmonyPatch]
internal static class SetupHostPatch
{
    /// <summary>
    /// The spawning code of a coroutine runs inside its enumerator's MoveNext, so that method is
    /// patched rather than SetupHost itself.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(
        AccessTools.Method(typeof(ValuableDirector), "SetupHost")!);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();

        // Find the part where the game tells everyone where the valuables are,
        // and put our code right before it (but after everything is spawned).
        int rpcIndex = code.FindIndex(c => c.opcode == OpCodes.Ldstr && (c.operand as string) == "ValuablesTargetSetRPC");
        // Used both to locate the insertion point and to match against each instruction's call
        // target.
        var isMultiplayer = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMultiplayer));
        // Searches backward from the RPC name string for the nearest IsMultiplayer call before it.
        // If the string is absent, rpcIndex is -1 and the search is skipped.
        int multiplayerIndex = rpcIndex < 0 ? -1 : code.FindLastIndex(rpcIndex, c => c.Calls(isMultiplayer));
        // If either lookup fails, the method is returned unchanged rather than patched at a
        // guessed spot.
        if (multiplayerIndex < 0)
        {
            Plugin.Log.LogError("Could not find where the game finishes spawning valuables (game update?). The mod will do nothing.");
            return code;
        }

        // This pushes the state machine onto the stack and calls our method.
        // The instruction that originally starts that part of the method (a jump target) has to start with ours instead.
        var spawnCode = new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(RoomFiller), nameof(RoomFiller.Fill), new[] { typeof(object) })),
        };
        // The found instruction may be a jump target. Moving its labels onto the inserted Ldarg_0
        // makes jumps land on the Fill call too; left in place, they would jump past it. Moving
        // blocks keeps exception-block markers on the first instruction of the sequence.
        spawnCode[0].MoveLabelsFrom(code[multiplayerIndex]);
        spawnCode[0].MoveBlocksFrom(code[multiplayerIndex]);
        // Inserted before the IsMultiplayer call, so Fill runs first and the original check still
        // follows. Ldarg_0 here is the enumerator instance, passed to Fill as an object.
        code.InsertRange(multiplayerIndex, spawnCode);
        return code;
    }
}

/// <summary>
/// Works on the very lists and used counts the game's spawner holds, from inside its MoveNext.
/// </summary>
internal static class RoomFiller
{
    /// <summary>
    /// Reads Module's non-public StartRoom flag. IsEligible uses it to skip the start room.
    /// </summary>
    private static readonly AccessTools.FieldRef<Module, bool> IsStartRoom =
        AccessTools.FieldRefAccess<Module, bool>("StartRoom");

    /// <summary>
    /// Bound to ValuableDirector's private SpawnValuable. The director is passed as the first
    /// argument.
    /// </summary>
    private static readonly System.Func<ValuableDirector, PrefabRef, ValuableVolume, ValuableObject> SpawnValuable =
        AccessTools.MethodDelegate<System.Func<ValuableDirector, PrefabRef, ValuableVolume, ValuableObject>>(
            AccessTools.Method(typeof(ValuableDirector), "SpawnValuable")!);

    /// <summary>
    /// Catches everything, so an error here only skips the top-up. The spawner's MoveNext then
    /// continues into the broadcast after this call returns.
    /// </summary>
    public static void Fill(object stateMachine)
    {
        try { FillRooms(stateMachine); }
        catch (System.Exception e) { Plugin.Log.LogError("Skipped filling rooms because of an error: " + e); }
    }

    private static void FillRooms(object stateMachine)
    {
        // Returns without reading the state machine when the mod is disabled or
        // SemiFunc.RunIsLevel is false.
        if (!Plugin.Enabled!.Value || !SemiFunc.RunIsLevel()) { return; }

        // The spawner is a compiler-generated state machine, locals and all.
        var traverse = Traverse.Create(stateMachine);
        // All four values are read by exact field name. The null check below stops the fill if any
        // of them comes back null.
        var director = traverse.Field("<>4__this").GetValue<ValuableDirector>();
        var volumes = traverse.Field("<_volumes>5__4").GetValue<List<ValuableVolume>[]>();
        var valuables = traverse.Field("<_valuables>5__6").GetValue<List<PrefabRef>[]>();
        // For each list index, the count of leading spots the game has already used. TrySpawnIn
        // advances these same entries.
        var volumeIndex = traverse.Field("<_volumeIndex>5__7").GetValue<int[]>();
        if (director == null || volumes == null || valuables == null || volumeIndex == null)
        {
            Plugin.Log.LogError("Could not read the game's spawn spot lists (game update?). No valuables added.");
            return;
        }

        // The game has used the first volumeIndex spots of each list: count those per room.
        Dictionary<Module, int> existing = new();
        HashSet<Module> rooms = new();
        // Every room with at least one spot goes into rooms, and used spots are counted per room.
        // Example: a list has spots in A, A, B with volumeIndex 2, giving existing A=2 and rooms
        // {A, B}.
        for (int level = 0; level < volumes.Length; level++)
        {
            if (volumes[level] == null) { continue; }
            for (int i = 0; i < volumes[level].Count; i++)
            {
                Module? room = volumes[level][i] != null ? volumes[level][i].Module : null;
                if (room == null) { continue; }
                rooms.Add(room);
                if (i < volumeIndex[level])
                {
                    existing.TryGetValue(room, out int old);
                    existing[room] = old + 1;
                }
            }
        }

        int min = Plugin.MinPerRoom!.Value;
        // Example: Min 3 and Max 1 give max 3, so every room wants exactly 3.
        int max = System.Math.Max(min, Plugin.MaxPerRoom!.Value);

        // Shuffle the rooms so which rooms lose out (when there aren't enough spots) is random.
        int filled = 0, roomsFilled = 0;
        // Sorting on a random key shuffles the eligible rooms once.
        foreach (Module room in rooms.Where(IsEligible).OrderBy(_ => UnityEngine.Random.value))
        {
            int had = existing.TryGetValue(room, out int n) ? n : 0;
            // The int overload of Range excludes its upper bound, hence the +1. With Min 1 and Max
            // 2, want is 1 or 2.
            int want = UnityEngine.Random.Range(min, max + 1);
            int added = 0;
            // Stops when the target is met or the room has no free spot left. A room already at or
            // above want gets nothing and loses nothing.
            while (had + added < want && TrySpawnIn(room, director, volumes, valuables, volumeIndex)) { added++; }
            if (added > 0)
            {
                filled += added;
                // Counts only rooms that actually received at least one valuable.
                roomsFilled++;
                if (Plugin.LogDetails!.Value) { Plugin.Log.LogInfo(room.name + ": had " + had + ", added " + added + "."); }
            }
        }

        if (filled > 0) { Plugin.Log.LogInfo("Added " + filled + " valuables across " + roomsFilled + " rooms."); }
    }

    private static bool IsEligible(Module room)
    {
        // Null and start rooms are never filled. Hallways and passages depend on the config, and
        // any type not listed is skipped.
        if (room == null || IsStartRoom(room)) { return false; }
        switch (room.type)
        {
            case Module.Type.Normal:
            case Module.Type.Medium:
            case Module.Type.Big:
                return true;
            case Module.Type.Passage:
            case Module.Type.Hallway:
                return Plugin.IncludeHallways!.Value;
            default:
                return false;
        }
    }

    /// <summary>Picks an unused spawn spot in this room and puts a random valuable there.</summary>
    private static bool TrySpawnIn(Module room, ValuableDirector director,
        List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int[] used)
    {
        // Rebuilt on every call, because each successful call swaps entries and moves a used
        // count.
        List<(int level, int index)> spots = new();
        for (int lvl = 0; lvl < volumes.Length; lvl++)
        {
            // Lists with no valuables are skipped, since a spot there could not be given a prefab.
            if (volumes[lvl] == null || valuables[lvl] == null || valuables[lvl].Count == 0) { continue; }
            // Starts at the used count, so only spots the game never used are considered.
            for (int i = used[lvl]; i < volumes[lvl].Count; i++)
            {
                if (volumes[lvl][i] != null && volumes[lvl][i].Module == room)
                {
                    spots.Add((lvl, i));
                }
            }
        }
        // Returning false ends FillRooms' while loop for this room.
        if (spots.Count == 0) { return false; }

        (int level, int index) = spots[UnityEngine.Random.Range(0, spots.Count)];
        var list = volumes[level];
        // Move the spot we're using into the used part of the list, so it's never picked again.
        (list[index], list[used[level]]) = (list[used[level]], list[index]);
        // Example: used is 3 and index 7 is picked. Entries 7 and 3 swap, the valuable spawns at
        // 3, and used becomes 4.
        var spot = list[used[level]];
        used[level]++;

        // The prefab comes from the same list index as the spot.
        PrefabRef prefab = valuables[level][UnityEngine.Random.Range(0, valuables[level].Count)];
        SpawnValuable(director, prefab, spot);
        return true;
    }
}
