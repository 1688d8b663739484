/*
 * Builds the rich-text lines for the lobby info panel from the Photon room, PlayerLimit's Steam
 * reading and LateJoin's state. BuildText returns null when the panel is off or there is no
 * multiplayer room; otherwise BuildLines refills one shared list and the lines are joined with
 * newlines. Color wraps text in Unity rich-text color tags: red for a Steam limit below the room
 * size, yellow for pending or paused states, green when fine, grey when closed.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;

namespace Landafen.OpenLobby
{
    // The lobby info text: player count, Steam lobby limit and whether joining is open.
    internal static class LobbyInfoOverlay
    {
        /// <summary>
        /// Reused on every call and cleared first, so it only ever holds the latest build.
        /// </summary>
        private static readonly List<string> lines = new List<string>();

        private const string Green = "#7CFC7C";
        private const string Yellow = "#FFD54A";
        private const string Red = "#FF6B6B";
        private const string Grey = "#B8B8B8";

        // Null when there is nothing to show.
        internal static string BuildText()
        {
            if (!Plugin.ShowLobbyInfo.Value) return null;
            if (GameManager.instance == null || !GameManager.Multiplayer()
                || !PhotonNetwork.InRoom || RunManager.instance == null) return null;

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return null;

            Level level = RunManager.instance.levelCurrent;
            // Outside the lobby menu it only shows when that is turned on.
            if (!SemiFunc.RunIsLobbyMenu() && !Plugin.ShowDuringLevels.Value) return null;

            BuildLines(room, level);
            return string.Join("\n", lines);
        }

        private static void BuildLines(Room room, Level level)
        {
            lines.Clear();
            bool host = PhotonNetwork.IsMasterClient;
            int steamLimit = PlayerLimit.SteamLimit;

            lines.Add("<b>OPEN LOBBY</b>");
            lines.Add(string.Format("Players: <b>{0} / {1}</b>", room.PlayerCount, room.MaxPlayers));

            // SteamLimit is -1 when there is no Steam lobby, so the Steam lines are skipped then.
            if (steamLimit > 0)
            {
                // Example: a room max of 8 with a Steam limit of 6 gives a red line saying player
                // 7 can't join.
                if (steamLimit < room.MaxPlayers)
                {
                    // The Steam lobby is smaller than the room, so the next player can't join.
                    lines.Add(Color(Red, string.Format("Steam lobby limit: <b>{0}</b>. Player {1} can't join!",
                        steamLimit, steamLimit + 1)));
                    lines.Add(Color(Red, host ? "Go back to the main menu and host again." : "Ask the host to host again."));
                }
                else
                {
                    lines.Add(Color(Green, string.Format("Steam lobby limit: {0}", steamLimit)));
                }
            }

            if (host)
            {
                int desired = PlayerLimit.Desired(PlayerLimit.IsPublicSession);
                // Only a setting above the room's current max is flagged; a lower setting produces
                // no line.
                if (room.MaxPlayers < desired)
                {
                    lines.Add(Color(Yellow, string.Format("Your setting is {0}; host again to use it.", desired)));
                }
            }

            lines.Add(JoinLine(room, level));

            if (Plugin.MorePlayersSimpleLoaded)
            {
                lines.Add(Color(Red, "MorePlayersSimple is also installed. Turn it off:"));
                lines.Add(Color(Red, "Open Lobby replaces it."));
            }
        }

        private static string JoinLine(Room room, Level level)
        {
            string where = LateJoin.Where(level);

            // An open room always shows green, even in a level where late join is off.
            if (room.IsOpen)
                return Color(Green, "Joining: <b>OPEN</b> (" + where + ")");
            if (SemiFunc.RunIsLobbyMenu())
                return Color(Yellow, "Joining: opening...");
            if (LateJoin.IsTruck(level) || LateJoin.IsShop(level))
            {
                if (!Plugin.LateJoinEnabled.Value || !LateJoin.IsJoinableLevel(level))
                    return Color(Grey, "Joining: closed (late join is off for the " + where + ")");
                // BlockReason only chooses the wording here; the full reason is in the log warning
                // from BeforeLoad.
                if (LateJoin.BlockReason != null)
                    return Color(Yellow, "Joining: paused this level (see log)");
                else
                    return Color(Yellow, "Joining: opening once everyone has loaded...");
            }
            // Any other level, such as a normal level or the arena, shows as closed with its name
            // from Where.
            return Color(Grey, "Joining: closed (" + where + ")");
        }

        private static string Color(string hex, string text)
        {
            return "<color=" + hex + ">" + text + "</color>";
        }
    }
}
