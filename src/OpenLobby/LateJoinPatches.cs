/*
 * Hooks LateJoin into the game with Harmony: a prefix and a finalizer around
 * RunManager.ChangeLevel, a prefix on the string overload of PhotonNetwork.LoadLevel, and a
 * postfix on PlayerAvatar.Start. Every hook goes through Safe, so an exception in this code is
 * logged and swallowed rather than passed to the game.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace Landafen.OpenLobby
{
    // Harmony patches for LateJoin.
    [HarmonyPatch]
    internal static class LateJoinPatches
    {
        // --- Leaving a level for the next --------------------------------------------

        // Before the level change: close joining and clear the old level's buffered calls.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
        private static void ChangeLevelPrefix(RunManager __instance) => Safe(
            "before level change", () => LateJoin.BeforeLevelChange(__instance));

        // Finalizer runs however ChangeLevel ends.
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
        private static Exception ChangeLevelFinalizer(RunManager __instance, Exception __exception)
        {
            Safe("after level change", () => LateJoin.AfterLevelChange(__instance));
            // Returning __exception passes any exception thrown by ChangeLevel on unchanged;
            // returning null would swallow it.
            return __exception;
        }

        // Runs immediately before a scene is loaded.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), typeof(string))]
        private static void LoadLevelPrefix(string levelName) => Safe(
            "before level load", () => LateJoin.BeforeLoad(levelName));

        // --- After a late joiner's avatar has started ---------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        private static void PlayerAvatarStartPostfix(PlayerAvatar __instance) => Safe(
            "player start", () => LateJoin.OnPlayerAvatarStart(__instance));

        // One broken patch must never stop anyone doing a level change.
        internal static void Safe(string what, Action action)
        {
            // Catches every exception the action throws, so none of them interrupts the patched
            // game method.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is appended with its message and stack trace, together with the
                // label that names the failing hook.
                Plugin.Log.LogError("Late join (" + what + ") failed; the game carries on normally: " + ex);
            }
        }
    }
}
