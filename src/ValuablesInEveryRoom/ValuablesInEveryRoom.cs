using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.ValuablesInEveryRoom
{
    internal static class Plugin
    {
        public const string Guid = "ValuablesInEveryRoom";
        public const string Name = "Valuables In Every Room";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinPerRoom;
        internal static ConfigEntry<int> MaxPerRoom;
        internal static ConfigEntry<bool> IncludeHallways;
        internal static ConfigEntry<bool> LogDetails;

        internal static void Init(ModuleConfig Config, ManualLogSource Logger)
        {
            Log = Logger;

            // Keys and sections must match the old ValuablesInEveryRoom.cfg for its values to be
            // imported.
            Enabled = Config.Bind("General", "Enabled", true,
                "Make sure every room has some valuables. Applies from the next level. Only the host needs this mod.");
            MinPerRoom = Config.Bind("General", "Min Valuables Per Room", 1,
                new ConfigDescription("Every room gets at least this many valuables (counting ones the game already put there).",
                    new AcceptableValueRange<int>(0, 10)));
            MaxPerRoom = Config.Bind("General", "Max Valuables Per Room", 2,
                new ConfigDescription("Each room's minimum is picked at random between Min and this. Rooms the game already filled past it are left alone. If this is lower than Min, Min is used.",
                    new AcceptableValueRange<int>(0, 10)));
            IncludeHallways = Config.Bind("General", "Include Hallways", false,
                "Also top up hallway/passage pieces, not just rooms.");
            LogDetails = Config.Bind("Debug", "Log Details", false,
                "Write how many valuables were added to each room to the BepInEx log.");

            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }

    // Host only: right after the game has made all the valuables (before its "target set" RPC goes out),
    // hand the director over to RoomFiller.Fill.
    [HarmonyPatch]
    internal static class SetupHostPatch
    {
        /// <summary>
        /// SetupHost is a coroutine, so the code to change lives in its enumerator's MoveNext.
        /// </summary>
        private static MethodBase TargetMethod()
            => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ValuableDirector), "SetupHost"));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // The instruction that loads the name of the "all valuables have been spawned" RPC:
            int rpcName = code.FindIndex(c => c.opcode == OpCodes.Ldstr && c.operand as string == "ValuablesTargetSetRPC");
            // ...and the last multiplayer check before it - our call goes in right ahead of that:
            var isMultiplayer = AccessTools.Method(typeof(SemiFunc), "IsMultiplayer");
            // Searches backward from the RPC name's position. If either piece is missing, the
            // result is -1.
            int at = rpcName < 0 ? -1 : code.FindLastIndex(rpcName, c => c.Calls(isMultiplayer));
            if (at < 0)
            {
                Plugin.Log.LogError("Could not find where the game finishes spawning valuables (game update?). The mod will do nothing.");
                // The method is returned unchanged, so the game's own spawning still runs.
                return code;
            }
            var call = new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RoomFiller), "Fill")) };
            call[0].MoveLabelsFrom(code[at]); // a jump that landed on the check still lands on our code
            call[0].MoveBlocksFrom(code[at]); // inherit its exception block markers, so the try/catch layout stays the same
            // Inserted ahead of the multiplayer check, so Fill runs on both the single-player and
            // multiplayer paths.
            code.InsertRange(at, call);
            return code;
        }
    }
}
