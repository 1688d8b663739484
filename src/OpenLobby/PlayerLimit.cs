/*
 * Computes the configured player limit and pushes it into GameManager. Once a second, it also
 * reads the Steam lobby's member limit into SteamLimit for the overlay. The host who owns the
 * lobby gets one attempt per lobby ID to raise MaxMembers to the desired value, and the warning it
 * logs suggests hosting again if the limit stays low.
 */
using Photon.Pun;
using UnityEngine;

namespace Landafen.OpenLobby
{
    // Keeps the game's player limit at the configured value for public and private lobbies,
    // and watches the Steam lobby's member limit so it matches.
    internal static class PlayerLimit
    {
        // The configured limit, capped by GameManager.maxPlayersPhoton (20 if the game manager
        // isn't there yet).
        internal static int Desired(bool publicLobby)
        {
            int cap = GameManager.instance != null ? GameManager.instance.maxPlayersPhoton : 20;
            // Example: a setting of 30 with maxPlayersPhoton at 20 gives 20, and a setting of 0
            // gives 1. A cap of 0 or below still allows 1.
            return Mathf.Clamp(publicLobby ? Plugin.PublicMaxPlayers.Value : Plugin.PrivateMaxPlayers.Value, 1, Mathf.Max(1, cap));
        }

        // The session type as the game knows it.
        internal static bool IsPublicSession => GameAccess.IsPublicSession(GameManager.instance);

        internal static void Apply(bool publicLobby, string when)
        {
            GameManager gm = GameManager.instance;
            if (gm == null) return;

            int limit = Desired(publicLobby);
            // Skipped when the limit is already right, so repeated calls neither call
            // SetMaxPlayers nor log.
            if (gm.maxPlayers != limit)
            {
                gm.SetMaxPlayers(limit);
                Plugin.Log.LogInfo(string.Format("Player limit set to {0} for a {1} lobby ({2}).",
                    limit, publicLobby ? "public" : "private", when));
            }
        }

        /// <summary>
        /// nextCheck throttles Tick to once per real second. checkedLobbyId and the flag after it
        /// limit the raise to one attempt per lobby.
        /// </summary>
        private static float nextCheck;
        private static ulong checkedLobbyId;
        private static bool fixAttempted;

        // Once a second: reads the Steam lobby's member limit, and on the host who owns the
        // lobby tries once per lobby to raise it when it is below the configured limit.
        internal static void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            // Unscaled time keeps the one-second interval even when the game's time scale changes.
            nextCheck = Time.unscaledTime + 1.0f;

            // The game's own reference to the lobby it is in.
            Steamworks.Data.Lobby lobby = GameAccess.CurrentLobby(SteamLobbyManager.instance);

            if (!lobby.Id.IsValid)
            {
                SteamLimit = -1;
                return;
            }

            SteamLimit = lobby.MaxMembers;

            // Only a client that is both the Steam lobby owner and the Photon master tries to
            // change the limit.
            if (!Steamworks.SteamClient.IsValid ||
                !lobby.IsOwnedBy(Steamworks.SteamClient.SteamId) ||
                !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            int desired = Desired(IsPublicSession);
            // A new lobby ID resets the attempt flag and, if the limit is already high enough,
            // logs a single confirmation.
            if (lobby.Id.Value != checkedLobbyId)
            {
                checkedLobbyId = lobby.Id.Value;
                fixAttempted = false;
                if (SteamLimit >= desired)
                {
                    Plugin.Log.LogInfo(string.Format("Steam lobby limit is {0}, as it should be.", SteamLimit));
                }
            }

            if (SteamLimit < desired && !fixAttempted)
            {
                fixAttempted = true;
                Plugin.Log.LogWarning(string.Format("Steam lobby limit is {0} but should be {1}. Trying to raise it; if it stays low, leave and host again.", SteamLimit, desired));
                // The new value is requested from Steam. The next Tick reads back whatever Steam
                // reports, and no further attempt is made for this lobby.
                lobby.MaxMembers = desired;
            }
        }

        // -1 until a Steam lobby is found, and after leaving one.
        internal static int SteamLimit { get; private set; } = -1;
    }
}
