/*
 * Builds and saves plain-text diagnostic reports, and carries stuck-loading summaries from clients
 * to the host. Reports assembles a report from a header, optional extra text, loading state,
 * recent errors and the plugin list. Save then redacts the user name, writes a uniquely named file
 * and prunes old ones. Game reads level-generation and run state through reflected fields and
 * turns any missing field or failure into "?", so report code never has to guard. Net sends a
 * client's summary to the host over a Photon event, and the host rate-limits it per sender, logs
 * it and saves a full report that pairs the client's text with its own state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Landafen.OpenLobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landafen.Diagnostics
{
    // Every report the mod writes lands in "BepInEx\Landafen\reports" as a plain text file, oldest
    // ones pruned to the configured count.
    internal static class Reports
    {
        /// <summary>
        /// Reports live in a folder under the BepInEx root, and Folder nests the reports directory
        /// inside it.
        /// </summary>
        internal static string Root => Path.Combine(Paths.BepInExRootPath, "Landafen");

        internal static string Folder => Path.Combine(Root, "reports");

        // Writes a report and returns its file name, or null when it couldn't be written (never
        // throws; reporting has to work while things are already going wrong)
        internal static string Save(string kind, string body)
        {
            try
            {
                // Flush the session log first so the report's pointer to it names a file whose tail
                // is current up to the moment the player asked
                SessionLog.FlushNow();
                // CreateDirectory does nothing when the folder already exists, so the first save
                // also creates it.
                Directory.CreateDirectory(Folder);

                string time = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string name = kind + "_" + time + ".txt";
                int i = 2; // two reports within the same second still get unique names
                // Example: a kind "crash" saved at a given second gives "crash_<time>.txt". If
                // that file exists, the name becomes "crash_<time>_2.txt", then _3, and so on
                // until a free name is found.
                while (File.Exists(Path.Combine(Folder, name)))
                    name = kind + "_" + time + "_" + i++ + ".txt";

                // Redaction runs on the whole body here, so every section is covered, including
                // paths inside stacks and extra text. UTF8Encoding(false) writes the file without
                // a byte-order mark.
                File.WriteAllText(Path.Combine(Folder, name), Redact(body), new UTF8Encoding(false));
                // Pruning runs after the write, so the new report counts toward the number kept.
                Prune();
                Plugin.Log.LogMessage("Diagnostics report saved: BepInEx\\Landafen\\reports\\" + name);
                return name;
            }
            catch (Exception ex)
            {
                // Any failure ends up here and gives null, including one from flushing, redaction
                // or pruning. Net passes that null straight on to the HUD line.
                Plugin.Log.LogWarning("Couldn't save a diagnostics report: " + ex.Message);
                return null;
            }
        }

        // Keep the newest N, as configured at the moment of each save
        private static void Prune()
        {
            // The setting is read on every call, so a changed value takes effect at the next save.
            int keep = Plugin.KeepReports.Value;
            // Files are sorted newest first by last write time, and everything after the first
            // keep entries is deleted. With keep 5 and 7 files, the two oldest go.
            foreach (FileInfo old in new DirectoryInfo(Folder).GetFiles("*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep))
            {
                // A file that is locked or protected is left in place, and the loop moves on to
                // the next one.
                try { old.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // Reports are wanted for sharing, but they don't need a user name: where the player's name
        // sits in a path with a separator on both sides (C:\Users\<name>\..., /home/<name>/...), it
        // becomes "<user>". Deliberately not a bare replace: the name in the middle of an unrelated
        // word keeps its text.
        internal static string Redact(string text)
        {
            string user = Environment.UserName;
            // Names shorter than two characters are left alone, since such a name would match any
            // one-letter folder.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(user) || user.Length < 2)
                return text;
            // With user "Sam", "C:\Users\Sam\Documents" becomes "C:\Users\<user>\Documents", and
            // "/home/sam/x" becomes "/home/<user>/x" because case is ignored. "\Samples\" is
            // untouched because a separator must follow the name. That trailing separator is a
            // lookahead, so it stays in the text, and "$1" puts back the leading one. Escape keeps
            // dots and other regex characters in a name literal.
            return System.Text.RegularExpressions.Regex.Replace(
                text, @"([\\/])" + System.Text.RegularExpressions.Regex.Escape(user) + @"(?=[\\/])",
                "$1<user>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Null becomes an empty string, and text at or under max is returned unchanged.
        /// Cut("abcdef", 4) gives "abcd ...(cut)".
        /// </summary>
        internal static string Cut(string text, int max) =>
            text == null ? "" : text.Length <= max ? text : text.Substring(0, max) + " ...(cut)";

        // Player names can hold any character: keep plain letters and digits only
        internal static string SafeFileName(string text)
        {
            // Example: "Mr. X!" becomes "MrX". Null, or a name with no letters or digits, falls
            // back to "player".
            string clean = new string((text ?? "").Where(char.IsLetterOrDigit).ToArray());
            // Longer names are cut to 24 characters, and the marker that Cut appends is stripped
            // again so only the 24 characters remain.
            return clean.Length > 0 ? Cut(clean, 24).Replace(" ...(cut)", "") : "player";
        }

        // The shared banner: when, game and machine basics, so a report can be read cold
        internal static void Header(StringBuilder sb, string reason)
        {
            sb.AppendLine("Landafen diagnostics report");
            sb.AppendLine("Reason: " + reason);
            sb.AppendLine(string.Format("Saved: {0:yyyy-MM-dd HH:mm:ss} (local time)", DateTime.Now));
            // The BepInEx version is read from the assembly that defines Paths.
            sb.AppendLine(string.Format("Landafen {0}, game {1}, Unity {2}, BepInEx {3}",
                LandafenPlugin.Version, Application.version, Application.unityVersion, typeof(Paths).Assembly.GetName().Version));
            // SessionLog.FileName is null when session logging is off, and the header then says
            // how to turn it on instead of naming a file.
            string session = SessionLog.FileName;
            sb.AppendLine(session != null
                ? "Session log: BepInEx\\Landafen\\logs\\" + session + "  <- send this file along with the report"
                : "Session log: off (turn on Open Lobby > Session Logs > Keep Logs to get one)");
            sb.AppendLine();

            sb.AppendLine("== This PC ==");
            sb.AppendLine("OS: " + SystemInfo.operatingSystem);
            sb.AppendLine(string.Format("CPU: {0} ({1} threads), RAM {2} MB",
                SystemInfo.processorType, SystemInfo.processorCount, SystemInfo.systemMemorySize));
            sb.AppendLine(string.Format("GPU: {0} ({1} MB, {2})",
                SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceType));
            sb.AppendLine(string.Format("Screen: {0}x{1} {2}, quality level {3}",
                Screen.width, Screen.height, Screen.fullScreenMode, QualitySettings.GetQualityLevel()));
            // Both memory figures divide bytes by 1048576, so 2147483648 bytes shows as 2048 MB.
            // GetTotalMemory(false) reads the heap without forcing a collection, and
            // realtimeSinceStartup / 60 turns 90 s into 1.5 min.
            long workingSet = 0;
            // Any failure reading the process leaves the value at 0, so the line is still written.
            try { workingSet = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; } catch { }
            // Game memory next to the scripts' managed heap
            sb.AppendLine(string.Format("Now: {0:0} FPS, game memory {1} MB (scripts {2} MB), running for {3:0.0} min, {4} errors so far",
                Perf.Fps, workingSet / 1048576L, GC.GetTotalMemory(false) / 1048576L,
                Time.realtimeSinceStartup / 60f, ErrorLog.Total));
            sb.AppendLine();
        }

        internal static void Mods(StringBuilder sb)
        {
            sb.AppendLine("== Mods ==");
            // When the chainloader has no plugin table, only the heading is written.
            if (Chainloader.PluginInfos != null)
                foreach (PluginInfo info in Chainloader.PluginInfos.Values.OrderBy(i => i.Metadata.Name, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine(string.Format("  {0} {1}", info.Metadata.Name, info.Metadata.Version));
            sb.AppendLine();
        }

        internal static void Errors(StringBuilder sb)
        {
            List<ErrorLog.Entry> errors = ErrorLog.Recent();
            sb.AppendLine(string.Format("== Last errors ({0}, newest last) ==", errors.Count));
            if (errors.Count == 0) sb.AppendLine("  none");
            foreach (ErrorLog.Entry e in errors)
            {
                sb.AppendLine(string.Format("[{0}] {1}: {2}", e.Time, e.Type, e.Text));
                // Every newline in the stack is replaced by a newline plus four spaces, so each
                // line of a multi-line trace stays indented under its entry.
                if (!string.IsNullOrEmpty(e.Stack)) sb.AppendLine("    " + e.Stack.Replace("\n", "\n    "));
            }
            sb.AppendLine();
        }

        // Everything at once: header, any extra text, loading state, recent errors and mods
        internal static string Full(string reason, string extra = null)
        {
            StringBuilder sb = new StringBuilder();
            Header(sb, reason);
            // The extra block is trimmed at its end and followed by one blank line, so it is
            // spaced like the other sections.
            if (extra != null) { sb.AppendLine(extra.TrimEnd()); sb.AppendLine(); }
            // Sections always come in this order: header, extra, loading snapshot, timeline,
            // errors, mods.
            LoadWatch.Snapshot(sb);
            LoadWatch.Timeline(sb);
            Errors(sb);
            Mods(sb);
            return sb.ToString();
        }
    }

    // Game-state readers for the reports. All reflection, because every one of these touches game
    // internals that change between versions; each reader degrades to "?" instead of throwing.
    internal static class Game
    {
        /// <summary>
        /// Each field is looked up once by name, and AccessTools.Field gives null when a name no
        /// longer exists. Every reader below turns a null field into "?" or an empty list.
        /// </summary>
        private static readonly FieldInfo genModules = AccessTools.Field(typeof(LevelGenerator), "ModulesReadyPlayerList");
        private static readonly FieldInfo genEnemies = AccessTools.Field(typeof(LevelGenerator), "EnemyReadyPlayerList");
        private static readonly FieldInfo genSpawned = AccessTools.Field(typeof(LevelGenerator), "SpawnedReadyPlayerList");
        internal static readonly FieldInfo GenAllReady = AccessTools.Field(typeof(LevelGenerator), "AllPlayersReady");
        internal static readonly FieldInfo GenNavMesh = AccessTools.Field(typeof(LevelGenerator), "navMeshBuildState");
        internal static readonly FieldInfo GenWaitingSub = AccessTools.Field(typeof(LevelGenerator), "waitingForSubCoroutine");
        internal static readonly FieldInfo RunRestarting = AccessTools.Field(typeof(RunManager), "restarting");
        internal static readonly FieldInfo RunWaitToChange = AccessTools.Field(typeof(RunManager), "waitToChangeScene");
        internal static readonly FieldInfo RunHandoff = AccessTools.Field(typeof(RunManager), "sceneHandoffState");
        internal static readonly FieldInfo RunLeave = AccessTools.Field(typeof(RunManager), "sessionLeaveState");
        internal static readonly FieldInfo LoadingIntroDone = AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");
        private static readonly FieldInfo avatarIntroDone = AccessTools.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
        private static readonly FieldInfo avatarSpawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");

        internal static string Val(FieldInfo field, object owner)
        {
            // Output forms: true and false become "yes" and "no", a null value becomes "none", and
            // any other value gives its ToString. A missing field, a missing owner or a thrown
            // exception gives "?".
            if (field == null || owner == null) return "?";
            try
            {
                object v = field.GetValue(owner);
                return v is bool b ? (b ? "yes" : "no") : (v?.ToString() ?? "none");
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Only an actual "yes" counts, so an unreadable field is treated as not restarting.
        /// </summary>
        internal static bool Restarting(RunManager run) => Val(RunRestarting, run) == "yes";

        internal static List<Player> ModulesReady(LevelGenerator gen) => PlayerList(genModules, gen);
        internal static List<Player> EnemiesReady(LevelGenerator gen) => PlayerList(genEnemies, gen);
        internal static List<Player> SpawnedReady(LevelGenerator gen) => PlayerList(genSpawned, gen);

        private static List<Player> PlayerList(FieldInfo field, LevelGenerator gen)
        {
            if (field == null || gen == null) return new List<Player>();
            // Any enumerable field works. OfType drops entries that aren't Player, and the Where
            // drops nulls. A field that isn't enumerable, holds null or throws gives an empty
            // list, so callers can always use Count.
            try { return (field.GetValue(gen) as System.Collections.IEnumerable)?.OfType<Player>().Where(p => p != null).ToList() ?? new List<Player>(); }
            catch { return new List<Player>(); }
        }

        internal static PlayerAvatar AvatarOf(Player player, GameDirector director)
        {
            if (player == null || director == null || director.PlayerList == null) return null;
            // Avatars are matched on their owner's Photon actor number, and the first match is
            // returned. Avatars without a view or owner are skipped, and null means no match.
            foreach (PlayerAvatar avatar in director.PlayerList)
                if (avatar != null && avatar.photonView != null && avatar.photonView.Owner != null &&
                    avatar.photonView.Owner.ActorNumber == player.ActorNumber)
                    return avatar;
            return null;
        }

        internal static string IntroDone(PlayerAvatar avatar) => Val(avatarIntroDone, avatar);
        internal static string Spawned(PlayerAvatar avatar) => Val(avatarSpawned, avatar);

        internal static string Where(Level level) => LateJoin.Where(level);
    }

    // The in-room channel for load reports: a player who can't load a map sends their snapshot to
    // the host, who logs it, saves a report and shows a HUD line. Only uses its own event code.
    internal static class Net
    {
        /// <summary>
        /// OnEvent checks both this code and the Tag string inside the payload, and ignores
        /// anything that fails either.
        /// </summary>
        private const byte Code = 193;
        private const string Tag = "LandafenDiag";

        // Sends a stuck player's summary to the host
        internal static void SendStuck(string summary)
        {
            // Nothing is sent outside a room. The host never sends, since its own state already
            // goes into its reports.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return; // host is already local
            // The payload is a two-element array: the tag, then the summary cut to 1500
            // characters. It is sent reliably to the master client only.
            PhotonNetwork.RaiseEvent(Code, new object[] { Tag, Reports.Cut(summary, 1500) },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // Per sender, so one player can't flood the host's log
        private static readonly Dictionary<int, float> lastFrom = new Dictionary<int, float>();

        internal static void OnEvent(EventData photonEvent)
        {
            // Only the host handles these events, matching SendStuck, which targets the master
            // client.
            if (photonEvent.Code != Code || !PhotonNetwork.IsMasterClient) return;
            if (!(photonEvent.CustomData is object[] data) || data.Length < 2) return;
            // Anything not shaped like SendStuck's payload is dropped silently.
            if (!(data[0] as string == Tag) || !(data[1] is string summary)) return;

            // A sender whose last accepted message came under 60 s ago, in unscaled time, is
            // ignored. Accepted at 100 s, a resend at 130 s is dropped and one at 161 s goes
            // through. The time is stored before saving, so a failed save still counts.
            if (lastFrom.TryGetValue(photonEvent.Sender, out float at) && Time.unscaledTime - at < 60f) return;
            lastFrom[photonEvent.Sender] = Time.unscaledTime;
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
            // The nickname comes from the current room, and a sender who is no longer found is
            // named by actor number instead.
            string who = player != null ? player.NickName : "player " + photonEvent.Sender;

            // The host's own state is observed right now, next to the client's message, so a
            // reader can tell them apart
            Plugin.Log.LogWarning("[Report from " + who + "] " + Reports.Cut(summary, 1500));
            // The file is named "stuck-player_" plus the letters and digits of the sender's name.
            // Save returns null on failure, and that null goes to the HUD line as it is.
            string name = Reports.Save("stuck-player_" + Reports.SafeFileName(who),
                Reports.Full(who + " is stuck loading (they sent this; below is what the host sees at the same moment)",
                    "== " + who + "'s message ==" + Environment.NewLine + summary));
            Hud.ShowReport(who + " is stuck loading", name, 0f, 12f);
        }
    }
}
