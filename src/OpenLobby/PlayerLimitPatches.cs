/*
 * Sets the player limit at three moments through Harmony, each wrapped in LateJoinPatches.Safe.
 * After GameManager.Awake it uses the private setting; before SteamLobbyManager.HostLobby it uses
 * the _open argument as the public flag; before NetworkConnect.OnConnectedToMaster it uses the
 * session type the game reports.
 */
using HarmonyLib;

namespace Landafen.OpenLobby
{
    [HarmonyPatch]
    internal static class PlayerLimitPatches
    {
        // The limit is set when the game manager starts, before the Steam lobby is created,
        // and before the game room is created.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManager), "Awake")]
        private static void GameManagerAwake(GameManager __instance) => LateJoinPatches.Safe(
            "player limit at startup", () =>
            {
                // Only the instance that became GameManager.instance is changed. The field is
                // written directly, without SetMaxPlayers and without logging.
                if (GameManager.instance == __instance) __instance.maxPlayers = PlayerLimit.Desired(false);
            });

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyManager), "HostLobby")]
        private static void HostLobby(bool _open) => LateJoinPatches.Safe(
            "player limit before the Steam lobby", () => PlayerLimit.Apply(_open, "before creating the Steam lobby"));

        [HarmonyPrefix]
        [HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
        private static void OnConnectedToMaster() => LateJoinPatches.Safe(
            "player limit before the game room", () => PlayerLimit.Apply(PlayerLimit.IsPublicSession, "before creating the game room"));
    }
}
