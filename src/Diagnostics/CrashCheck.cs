/*
 * Detects a previous session that ended without a normal quit. Each session keeps a
 * running_<pid>.txt flag file in the diagnostics folder: Start writes it, Heartbeat rewrites it
 * with the current game state, and OnQuit deletes it on a clean exit. On the next Start, any flag
 * whose process is no longer running is left over from an unclean exit. It is turned into a crash
 * report from Unity crash folders, the session log and Player-prev.log, then deleted. Start must
 * run before Heartbeat does anything, because Heartbeat stays idle while flagPath is null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Landafen.OpenLobby;

namespace Landafen.Diagnostics;

internal static class CrashCheck
{
    /// <summary>
    /// Null until Start succeeds and again after OnQuit, which turns Heartbeat off.
    /// </summary>
    private static string flagPath;

    private static DateTime started;

    private static string lastState;

    private static float nextCheck;

    /// <summary>
    /// Starts far in the past, so the first Heartbeat after Start is never held back by the write
    /// intervals.
    /// </summary>
    private static float lastWrite = -100f;

    private static string Folder
    {
        get
        {
            return Path.Combine(Reports.Root, "diagnostics");
        }
    }

    internal static void Start()
    {
        if (!Plugin.Enabled.Value)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            Process current = Process.GetCurrentProcess();
            // Flags are checked before this session's own flag is written, so the current one is
            // never among them.
            foreach (string file in Directory.GetFiles(Folder, "running_*.txt"))
            {
                Dictionary<string, string> info = ReadFlag(file);
                if (!StillRunning(info, current))
                {
                    if (Plugin.CrashReports.Value)
                    {
                        WriteCrashReport(info);
                    }

                    // A flag still owned by a running process is left alone, since another
                    // instance of the game may still be using it.
                    TryDelete(file);
                }
            }

            started = DateTime.Now;
            flagPath = Path.Combine(Folder, string.Format("running_{0}.txt", current.Id));
            // Writing the flag at startup means a crash during loading still leaves a file to find
            // next time.
            WriteFlag("starting up");
            Application.quitting += OnQuit;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Crash check couldn't run: " + ex.Message);
        }
    }

    private static void OnQuit()
    {
        if (flagPath != null)
        {
            TryDelete(flagPath);
            flagPath = null;
        }
    }

    internal static void Heartbeat()
    {
        // nextCheck limits state sampling to once per second of unscaled time, so pausing or
        // slowing game time does not stop it.
        if (flagPath == null || Time.unscaledTime < nextCheck)
        {
            return;
        }

        nextCheck = Time.unscaledTime + 1f;
        string state = State();
        // A changed state is written at most every 2 seconds, and an unchanged one is rewritten
        // every 15 seconds to refresh the alive time. For example, a write at 9.0 and a change
        // seen at 10.5 is held until a check at 11.0 or later.
        if ((state != lastState && Time.unscaledTime - lastWrite >= 2f) || Time.unscaledTime - lastWrite >= 15f)
        {
            WriteFlag(state);
        }
    }

    private static string State()
    {
        RunManager runs = RunManager.instance;
        Level level = runs != null ? runs.levelCurrent : null;
        GameDirector director = GameDirector.instance;
        string place = level != null ? level.name + " (" + Game.Where(level) + ")" : "starting up";
        string gameplay = LoadWatch.Loading
            ? string.Format("loading for {0}s+ ({1})", (int)(LoadWatch.Elapsed / 5f) * 5, LoadWatch.ShortState())
            : "playing, game state " + (director != null ? director.currentState.ToString() : "none");
        string lobby = PhotonNetwork.InRoom
            ? string.Format("in a game with {0} players{1}", PhotonNetwork.CurrentRoom.PlayerCount, PhotonNetwork.IsMasterClient ? " as the host" : "")
            : "not in a game";
        return place + ", " + gameplay + ", " + lobby;
    }

    private static void WriteFlag(string state)
    {
        // These are set before the write is tried, so a failed write still counts for the
        // Heartbeat intervals.
        lastState = state;
        lastWrite = Time.unscaledTime;
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("pid={0}", Process.GetCurrentProcess().Id));
            sb.AppendLine("started=" + started.ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("alive=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("landafen=" + LandafenPlugin.Version);
            sb.AppendLine("sessionLog=" + SessionLog.FileName);
            sb.AppendLine(string.Format("errors={0}", ErrorLog.Total));
            // Newlines are replaced because ReadFlag reads one key per line.
            sb.AppendLine("state=" + state.Replace('\n', ' '));
            // Writing without a byte order mark keeps the first key exactly "pid" when the file is
            // read back.
            File.WriteAllText(flagPath, sb.ToString(), new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    private static Dictionary<string, string> ReadFlag(string file)
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(file))
            {
                // The line is split at the first '=', so values may contain '='. Lines with no key
                // are skipped, and a repeated key keeps its last value.
                int cut = line.IndexOf('=');
                if (cut > 0)
                {
                    values[line.Substring(0, cut)] = line.Substring(cut + 1);
                }
            }
        }
        catch
        {
        }

        // A file that cannot be read yields an empty or partial dictionary, which StillRunning
        // treats as a dead process.
        return values;
    }

    private static DateTime? ParseTime(Dictionary<string, string> info, string key)
    {
        string s;
        DateTime time;
        // The times were written in round-trip format from local time, so RoundtripKind reads them
        // back as local times.
        return info.TryGetValue(key, out s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time) ? time : (DateTime?)null;
    }

    private static bool StillRunning(Dictionary<string, string> info, Process me)
    {
        string s;
        int pid;
        // A flag with our own pid cannot be a live session, because our own flag is not written
        // yet, so the pid was reused from an earlier one.
        if (!info.TryGetValue("pid", out s) || !int.TryParse(s, out pid) || pid == me.Id)
        {
            return false;
        }

        try
        {
            Process other = Process.GetProcessById(pid);
            // A different program name means the pid now belongs to another process.
            if (other.HasExited || other.ProcessName != me.ProcessName)
            {
                return false;
            }

            DateTime? time = ParseTime(info, "started");
            // If the process using that pid started more than 5 seconds after the recorded start,
            // it is a newer process that reused the pid. With no recorded start, the process is
            // assumed to be the owner.
            return time == null || other.StartTime <= time.Value.AddSeconds(5.0);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false;
        }
        catch
        {
            // Any other failure keeps the flag, so an unreadable process is never reported as
            // crashed.
            return true;
        }
    }

    private static void WriteCrashReport(Dictionary<string, string> info)
    {
        DateTime? started = ParseTime(info, "started");
        DateTime? alive = ParseTime(info, "alive");
        string state;
        info.TryGetValue("state", out state);
        string sessionLog;
        info.TryGetValue("sessionLog", out sessionLog);
        string errors;
        info.TryGetValue("errors", out errors);
        string version;
        info.TryGetValue("landafen", out version);

        List<DirectoryInfo> crashDirs = CrashFolders(started);
        string unityLog = UnityLogTail(started, out var unitySaysCrash);
        // The report says "crashed" only when Unity left crash folders or its log shows crash
        // markers. Otherwise it reports an unclean close.
        bool known = crashDirs.Count > 0 || unitySaysCrash;
        StringBuilder sb = new StringBuilder();
        Reports.Header(sb, known ? "The last game crashed" : "The last game didn't close normally (it froze and was closed, was force-closed, or crashed without leaving a crash file)");
        sb.AppendLine("== The last game ==");
        sb.AppendLine("Started: " + Show(started) + " with Landafen " + (version ?? "?"));
        sb.AppendLine("Last sign of life: " + Show(alive) + ((alive != null && started != null) ? string.Format(" ({0:0.0} min in)", (alive.Value - started.Value).TotalMinutes) : ""));
        sb.AppendLine("It was: " + (state ?? "unknown"));
        sb.AppendLine("Errors by then: " + (errors ?? "?"));
        sb.AppendLine(!string.IsNullOrEmpty(sessionLog) ? "Its session log: BepInEx\\Landafen\\logs\\" + sessionLog + "  <- send this file along with the report" : "Its session log: none");
        sb.AppendLine();
        sb.AppendLine("== Unity crash files ==");
        if (crashDirs.Count == 0)
        {
            sb.AppendLine("  none");
        }

        foreach (DirectoryInfo dir in crashDirs)
        {
            sb.AppendLine("  " + dir.FullName);
            foreach (FileInfo file in dir.GetFiles())
            {
                sb.AppendLine(string.Format("    {0} ({1} KB)", file.Name, file.Length / 1024L));
            }

            string log = Path.Combine(dir.FullName, "error.log");
            // Only Unity's error.log is shown inline, limited to its last 120 lines.
            if (File.Exists(log))
            {
                sb.AppendLine("  error.log:");
                sb.AppendLine(Tail(log, 120));
            }
        }

        sb.AppendLine();
        if (!string.IsNullOrEmpty(sessionLog))
        {
            string path = Path.Combine(SessionLog.Folder, sessionLog);
            sb.AppendLine("== End of its session log (last 300 lines) ==");
            sb.AppendLine(File.Exists(path) ? Tail(path, 300) : "  (file not found; it may have been deleted to keep the log count)");
            sb.AppendLine();
        }

        sb.AppendLine("== End of Unity's own log for that game (Player-prev.log, last 250 lines) ==");
        sb.AppendLine(unityLog ?? "  (not found, or it belongs to a different game session)");
        sb.AppendLine();
        Reports.Mods(sb);
        string saved = Reports.Save("crash", sb.ToString());
        if (saved != null)
        {
            Plugin.Log.LogWarning("The last game " + (known ? "crashed" : "didn't close normally") + ". Crash report: BepInEx\\Landafen\\reports\\" + saved);
            Hud.ShowReport("Your last game " + (known ? "crashed" : "didn't close normally"), saved, 6f, 15f);
        }
    }

    private static string Show(DateTime? time)
    {
        return time == null ? "unknown" : time.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static List<DirectoryInfo> CrashFolders(DateTime? since)
    {
        try
        {
            // Unity crash folders are looked for under the temp path, by company and product name.
            string root = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
            if (!Directory.Exists(root))
            {
                return new List<DirectoryInfo>();
            }

            // Folders created from one minute before the recorded start count; with no start time,
            // those from the last day count.
            DateTime after = (since ?? DateTime.Now.AddDays(-1.0)).ToLocalTime().AddMinutes(-1.0);
            return new DirectoryInfo(root).GetDirectories().Where(d => d.CreationTime >= after).OrderBy(d => d.CreationTime).ToList();
        }
        catch
        {
            return new List<DirectoryInfo>();
        }
    }

    private static string UnityLogTail(DateTime? since, out bool saysCrash)
    {
        saysCrash = false;
        try
        {
            string current = Application.consoleLogPath;
            if (string.IsNullOrEmpty(current))
            {
                return null;
            }

            string prev = Path.Combine(Path.GetDirectoryName(current), "Player-prev.log");
            if (!File.Exists(prev))
            {
                return null;
            }

            // A Player-prev.log last written before that session started belongs to an older
            // session and is ignored.
            if (since != null && File.GetLastWriteTime(prev) < since.Value.ToLocalTime())
            {
                return null;
            }

            string text = Tail(prev, 250);
            // The crash flag comes only from the 250 lines kept, so a marker earlier in the log is
            // not seen.
            saysCrash = text.IndexOf("Crash!!!", StringComparison.Ordinal) >= 0 || text.IndexOf("Received signal", StringComparison.Ordinal) >= 0 || text.IndexOf("Unhandled Exception", StringComparison.OrdinalIgnoreCase) >= 0;
            return text;
        }
        catch
        {
            return null;
        }
    }

    private static string Tail(string path, int lines)
    {
        // Sharing read, write and delete lets the file be read while another process still holds
        // it open.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.ReadWrite))
        {
            // Only the last 524288 bytes are read, so a large log costs no more than that. A
            // shorter file is read whole.
            long start = Math.Max(0L, stream.Length - 524288L);
            stream.Seek(start, SeekOrigin.Begin);
            using (StreamReader reader = new StreamReader(stream))
            {
                string[] all = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
                return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - lines)));
            }
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            // Failures are ignored; a flag that remains is checked again on the next start.
            File.Delete(file);
        }
        catch
        {
        }
    }
}
