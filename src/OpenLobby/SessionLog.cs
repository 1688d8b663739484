/*
 * Registers itself as a BepInEx log listener, so every line from any source lands in a timestamped
 * per-session file after a header and a copy of the startup part of LogOutput.log. All file writes
 * take the same lock. The controller's per-frame Tick lists the mods once, turns room, host and
 * level changes into log lines, handles the marker key, and flushes at most once a second. Markers
 * reach other players as a Photon event, which OnEvent checks by event code and tag before logging
 * it. Tick and OnEvent do nothing until Start has created an instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.OpenLobby;

/// <summary>
/// A log of each game session: its own folder under BepInEx, one file per session trimmed to the
/// newest few, and the running mod list near the top. It also writes the moments that tend to go
/// wrong (joining, leaving, level changes, the host changing) no matter whose log they're in, and
/// carries markers between players so a moment somebody marked is in your log too.
/// </summary>
internal sealed class SessionLog : ILogListener
{
    /// <summary>
    /// 40 &lt;&lt; 20 is 41,943,040; once the running count passes it, Write stops.
    /// </summary>
    const long MaxBytes = 40L << 20;
    /// <summary>
    /// The same code is used to raise markers and to filter incoming events, along with Tag in the
    /// payload.
    /// </summary>
    const byte MarkerEvent = 0xC0;
    const string Tag = "OpenLobby";

    /// <summary>
    /// Null when logging is turned off, when Start failed, or after Stop; every static entry point
    /// checks it.
    /// </summary>
    static SessionLog? instance;

    internal static string Folder => Path.Combine(Paths.BepInExRootPath, "Landafen", "logs");
    internal static string? FileName { get; private set; }

    private readonly StreamWriter writer;
    private readonly object gate = new();
    /// <summary>
    /// Characters counted by Write, plus two per line for the line ending.
    /// </summary>
    private long bytes;
    /// <summary>
    /// Once set, Write drops every later line.
    /// </summary>
    private bool full;
    /// <summary>
    /// lastKey and repeats fold consecutive identical lines into one line and a count.
    /// </summary>
    private string? lastKey;
    private int repeats;
    /// <summary>
    /// Set by any write and cleared by each flush, so the timed flush in Tick skips idle seconds.
    /// </summary>
    private bool needsFlush;

    private SessionLog(string path)
    {
        // CreateNew throws if the file already exists, so an old log is never overwritten; Start's
        // catch handles that. The share mode lets the file be read while the game is still writing
        // it, and the encoding writes no byte-order mark.
        writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite),
            new System.Text.UTF8Encoding(false));
    }

    internal static void Start()
    {
        int keep = Plugin.KeepSessionLogs.Value;
        // 0 turns logging off; the setting's range is 0–50.
        if (keep <= 0) return;
        try
        {
            Directory.CreateDirectory(Folder);
            // With keep at 10, DeleteOld(9) leaves the newest nine and the new file makes ten.
            DeleteOld(keep - 1); // trim first, then the fresh file makes room for itself
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(Folder, "session_" + stamp + ".log");
            // A second start within the same second gets the process id added to its name.
            if (File.Exists(path)) path = Path.Combine(Folder, "session_" + stamp + "_" + Process.GetCurrentProcess().Id + ".log");
            instance = new SessionLog(path);
            FileName = Path.GetFileName(path);
            instance.WriteHeader();
            instance.CopyStartupLog();
            // Added only after the header and startup copy, so those come first in the file. It
            // also keeps CopyStartupLog's search line out of the file.
            BepInEx.Logging.Logger.Listeners.Add(instance);
            Application.quitting += Stop;
            Plugin.Log.LogInfo($"Session log: BepInEx\\Landafen\\logs\\{FileName} (keeps the last {keep}).");
        }
        catch (Exception e)
        {
            // A failure at any step leaves no instance, so every other entry point does nothing.
            instance = null;
            Plugin.Log.LogWarning("Couldn't start the session log: " + e.Message);
        }
    }

    /// <summary>Gets everything on disk now; this is the log to send when something breaks.</summary>
    internal static void FlushNow()
    {
        var sessionLog = instance;
        if (sessionLog == null) return;
        lock (sessionLog.gate)
        {
            try
            {
                // Pending repeat counts are written before flushing, so they land after the line
                // they refer to.
                sessionLog.FlushRepeats();
                sessionLog.writer.Flush();
                sessionLog.needsFlush = false;
            }
            catch (ObjectDisposedException) { }
        }
    }

    private static void Stop()
    {
        var sessionLog = instance;
        if (sessionLog == null) return;
        sessionLog.WriteRaw(Now() + " Game closed.");
        // Removed before disposing, so no further LogEvent call reaches a closed writer.
        BepInEx.Logging.Logger.Listeners.Remove(sessionLog);
        sessionLog.Dispose();
        instance = null;
    }

    private static void DeleteOld(int keep)
    {
        // Sorts newest first by last write time and deletes everything after the first keep
        // entries; Math.Max turns a negative keep into zero. Files that can't be deleted stay.
        foreach (var old in new DirectoryInfo(Folder).GetFiles("session_*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc).Skip(Math.Max(0, keep)).ToList())
        {
            try { old.Delete(); }
            catch (IOException) { } // still open
            catch (UnauthorizedAccessException) { }
        }
    }

    private void WriteHeader()
    {
        var now = DateTime.Now;
        var offset = TimeZoneInfo.Local.GetUtcOffset(now);
        WriteRaw("R.E.P.O. session log, kept by " + Plugin.Name + " " + Plugin.Version);
        // A TimeSpan hh format drops the sign, so the sign is picked separately; an offset of -5
        // hours prints as UTC-05:00.
        WriteRaw($"Started {now:yyyy-MM-dd HH:mm:ss} (local time, UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm}). Times below are HH:mm:ss.");
        WriteRaw($"Game {Application.version}, Unity {Application.unityVersion}, BepInEx {typeof(BepInEx.Paths).Assembly.GetName().Version}, " +
            $"profile \"{ProfileName()}\"");
        WriteRaw($"Marker key: {Plugin.LogMarkerKey.Value} (press it when something goes wrong; it marks the moment in everyone's log)");
        WriteRaw("");
    }

    private static string ProfileName()
    {
        // Uses the name of the folder that holds BepInEx, or "?" if it has no parent or the lookup
        // fails.
        try { return new DirectoryInfo(Paths.BepInExRootPath).Parent?.Name ?? "?"; }
        catch { return "?"; }
    }

    private void CopyStartupLog()
    {
        // Find our own line in BepInEx's file log and copy everything before it: that is
        // everything logged since the game was opened.
        string marker = Guid.NewGuid().ToString("N");
        Plugin.Log.LogInfo("Session log " + marker);
        try
        {
            // Flushes the disk listeners first, so the search line is on disk before the file is
            // read.
            foreach (var listener in BepInEx.Logging.Logger.Listeners.OfType<DiskLogListener>()) listener.LogWriter?.Flush();
            foreach (string path in Directory.GetFiles(Paths.BepInExRootPath, "LogOutput*.log"))
            {
                string text;
                // BepInEx still has the file open for writing, so it is opened with ReadWrite and
                // Delete sharing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                int at = text.IndexOf(marker, StringComparison.Ordinal);
                // Files without the search token are skipped, and the first file that has it is
                // the only one copied.
                if (at < 0) continue;
                // Finds the newline that starts the token's line. If the token is on the first
                // line, -1 becomes 0 and nothing is copied.
                int lineStart = text.LastIndexOf('\n', at);
                WriteRaw("---------- Startup (before " + Plugin.Name + " loaded, copied from LogOutput.log, no times) ----------");
                WriteRaw(text.Substring(0, Math.Max(0, lineStart)).TrimEnd());
                WriteRaw("---------- End of startup ----------");
                WriteRaw("");
                return;
            }
            WriteRaw("(Startup log not found; BepInEx's file log may be turned off.)");
        }
        catch (Exception e) { WriteRaw("(Couldn't copy the startup log: " + e.Message + ")"); }
    }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        string source = eventArgs.Source?.SourceName ?? "?";
        // Debug output is mostly noise; only this mod's own debug lines are kept.
        if ((eventArgs.Level & LogLevel.Debug) != 0 && !source.StartsWith("Landafen", StringComparison.Ordinal)) return;

        string level = LevelName(eventArgs.Level);
        string data = eventArgs.Data?.ToString() ?? "";
        // Identical consecutive lines, such as one warning logged five times, give one line
        // followed later by "repeated 4 more times", written when a different line arrives or at
        // the next flush.
        string key = level + source + data;
        lock (gate)
        {
            if (key == lastKey) { repeats++; return; }
            FlushRepeats();
            lastKey = key;
            Write($"{Now()} [{level,-7}:{source}] {data}");
            // Error and Fatal lines are flushed at once instead of waiting for the timed flush.
            if ((eventArgs.Level & (LogLevel.Fatal | LogLevel.Error)) != 0) writer.Flush();
        }
    }

    private void FlushRepeats()
    {
        if (repeats > 0)
        {
            // One repeat reads "time" and more read "times".
            Write($"{Now()}          (the line above repeated {repeats} more time{(repeats == 1 ? "" : "s")})");
            repeats = 0;
        }
    }

    private void Write(string line)
    {
        if (full) return;
        // Adds the characters plus two for the line ending.
        bytes += line.Length + 2;
        if (bytes > MaxBytes)
        {
            full = true;
            // Writes one closing note past the limit and flushes it; after this, full makes Write
            // return at once.
            writer.WriteLine($"{Now()} (Session log is {MaxBytes >> 20} MB; stopped writing. BepInEx's LogOutput.log goes on.)");
            writer.Flush();
            return;
        }
        writer.WriteLine(line);
        needsFlush = true;
    }

    /// <summary>
    /// The header, the startup copy and the closing line go through here, without a timestamp and
    /// outside the size count and the full check.
    /// </summary>
    private void WriteRaw(string line)
    {
        lock (gate)
        {
            writer.WriteLine(line);
            needsFlush = true;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Catching ObjectDisposedException makes a second Dispose harmless.
            try { FlushRepeats(); writer.Flush(); writer.Dispose(); }
            catch (ObjectDisposedException) { }
        }
    }

    private static string Now() => DateTime.Now.ToString("HH:mm:ss.fff");

    /// <summary>
    /// Level is a set of flags, so the most severe flag present names the line: Error|Warning gives
    /// "Error". Anything else falls back to ToString.
    /// </summary>
    private static string LevelName(LogLevel level) =>
        (level & LogLevel.Fatal) != 0 ? "Fatal" :
        (level & LogLevel.Error) != 0 ? "Error" :
        (level & LogLevel.Warning) != 0 ? "Warning" :
        (level & LogLevel.Message) != 0 ? "Message" :
        (level & LogLevel.Info) != 0 ? "Info" :
        (level & LogLevel.Debug) != 0 ? "Debug" : level.ToString();

    // ---------- milestones ----------

    static bool modsListed, wasInRoom;
    /// <summary>
    /// Holds the last generated level that was logged, so each level gets only one "Level ready"
    /// line.
    /// </summary>
    static LevelGenerator? lastReadyLevel;
    /// <summary>
    /// -1 means no host is recorded.
    /// </summary>
    static int lastMasterActor = -1;
    /// <summary>
    /// Compared with unscaled time, so the flush keeps its pace while the game is paused.
    /// </summary>
    static float nextFlush;

    internal static void Tick()
    {
        if (instance == null) return;
        // Waits past frame 2 and for the plugin list. The list goes out through Plugin.Log, so it
        // reaches this file through LogEvent like any other line.
        if (!modsListed && Chainloader.PluginInfos != null && Time.frameCount > 2)
        {
            modsListed = true;
            ListMods();
        }
        WatchSession();

        // The key press counts only when SemiFunc.NoTextInputsActive() returns true.
        if (Input.GetKeyDown(Plugin.LogMarkerKey.Value) && SemiFunc.NoTextInputsActive())
        {
            PlaceMarker();
        }

        if (Time.unscaledTime >= nextFlush)
        {
            // Pending repeat counts are also written here, so they show up within about a second.
            nextFlush = Time.unscaledTime + 1f;
            var sessionLog = instance;
            lock (sessionLog.gate)
            {
                sessionLog.FlushRepeats();
                if (sessionLog.needsFlush) { sessionLog.writer.Flush(); sessionLog.needsFlush = false; }
            }
        }
    }

    private static void ListMods()
    {
        var lines = new List<string> { $"Mods loaded ({Chainloader.PluginInfos.Count}):" };
        foreach (var info in Chainloader.PluginInfos.Values.OrderBy(i => i.Metadata.Name, StringComparer.OrdinalIgnoreCase))
            lines.Add($"  {info.Metadata.Name} {info.Metadata.Version} ({info.Metadata.GUID})");
        Plugin.Log.LogInfo(string.Join(Environment.NewLine, lines));
    }

    private static void WatchSession()
    {
        bool inRoom = PhotonNetwork.InRoom;
        bool amHost = inRoom && PhotonNetwork.IsMasterClient;
        // Compares with the previous frame's state. The three branches don't overlap: joining,
        // leaving, and a host change while staying in the room.
        if (inRoom && !wasInRoom)
        {
            string where = RunManager.instance != null ? LateJoin.Where(RunManager.instance.levelCurrent) : "?";
            Plugin.Log.LogInfo($"=== Joined a game as {(amHost ? "the host" : "a player")} (server region {PhotonNetwork.CloudRegion}, " +
                $"game is in the {where}). Players: {PlayerNames()} ===");
            // Recording the host on join keeps the host-change branch from firing on the next
            // frame.
            lastMasterActor = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
        }
        else if (!inRoom && wasInRoom)
        {
            var cause = PhotonNetwork.NetworkingClient != null ? PhotonNetwork.NetworkingClient.DisconnectedCause : DisconnectCause.None;
            Plugin.Log.LogInfo($"=== Left the game{(cause != DisconnectCause.None ? $" (disconnect reason: {cause})" : "")} ===");
            lastMasterActor = -1;
            // Cleared so the next game logs its first level again.
            lastReadyLevel = null;
        }
        else if (inRoom && PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber != lastMasterActor)
        {
            lastMasterActor = PhotonNetwork.MasterClient.ActorNumber;
            Plugin.Log.LogWarning($"=== The host changed: {(amHost ? "you are" : PhotonNetwork.MasterClient.NickName + " is")} the host now (the old host left) ===");
        }
        wasInRoom = inRoom;

        // Each level that finishes building gets one line with who's in it.
        var level = LevelGenerator.Instance;
        // Requires the generator to be finished and different from the last one logged.
        if (level != null && level.Generated && level != lastReadyLevel && RunManager.instance != null &&
            RunManager.instance.levelCurrent != null)
        {
            lastReadyLevel = level;
            Level current = RunManager.instance.levelCurrent;
            // The splash screen and main menu are skipped.
            if (current != RunManager.instance.levelSplashScreen && current != RunManager.instance.levelMainMenu)
            {
                string players = inRoom ? $"{PhotonNetwork.CurrentRoom.PlayerCount} player(s): {PlayerNames()}, ping {PhotonNetwork.GetPing()} ms" : "not in a game";
                Plugin.Log.LogInfo($"=== Level ready: {current.name} ({LateJoin.Where(current)}, {(amHost ? "you're the host" : "you're a player")}). {players} ===");
            }
        }
    }

    private static string PlayerNames()
    {
        var room = PhotonNetwork.CurrentRoom;
        // Sorted by actor number, for example "A (host), B (you)".
        return room == null ? "-" : string.Join(", ", room.Players.Values
            .OrderBy(p => p.ActorNumber)
            .Select(p => p.NickName + (p.IsMasterClient ? " (host)" : "") + (p.IsLocal ? " (you)" : "")));
    }

    private static int markerCount;

    /// <summary>Writes a marker into this log and raises it for everyone else in the room, so a
    /// break everyone saw is in everyone's log to compare.</summary>
    private static void PlaceMarker()
    {
        // Numbered per session, starting at 1, so markers can be matched across players' logs.
        markerCount++;
        string where = RunManager.instance != null ? RunManager.instance.levelCurrent?.name + " (" + LateJoin.Where(RunManager.instance.levelCurrent) + ")" : "?";
        Plugin.Log.LogMessage($"########## MARKER {markerCount}: you pressed {Plugin.LogMarkerKey.Value} here. Level: {where} ##########");
        Toast = $"Marked in your log (#{markerCount}). Everyone's log has it too.";
        ToastUntil = Time.unscaledTime + 3f;

        if (PhotonNetwork.InRoom)
        {
            // Sent only to other players, so the sender never logs its own marker twice. Reliable
            // sending keeps the marker from being dropped.
            PhotonNetwork.RaiseEvent(MarkerEvent, new object[] { Tag, markerCount },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
    }

    internal static string? Toast { get; private set; }
    internal static float ToastUntil { get; private set; }

    internal static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != MarkerEvent || instance == null) return;
        // Rejects events that use this code but carry the wrong payload shape or tag.
        if (!(photonEvent.CustomData is object[] data) || data.Length < 2 || data[0] as string != Tag || !(data[1] is int number)) return;

        // Falls back to "player N" when the sender isn't found in the current room.
        string who = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender)?.NickName ?? $"player {photonEvent.Sender}";
        Plugin.Log.LogMessage($"########## MARKER from {who} (their #{number}): they pressed the marker key here ##########");
        Toast = $"{who} marked this moment in everyone's log.";
        ToastUntil = Time.unscaledTime + 3f;
    }
}
