/*
 * Diagnostics: counting and explaining errors, the running flag and the crash report at the next
 * start, and stuck-loading reports from a player to the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Landafen.Diagnostics;
using Photon.Realtime;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

/// <summary>
/// Tests in the "Plugin" collection share one fixture, and xUnit runs them one after another, not
/// in parallel. These tests depend on that because they change shared config values, the shared log
/// and the network.
/// </summary>
[Collection("Plugin")]
public class DiagnosticsTests
{
    static string Landafen => Path.Combine(Paths.BepInExRootPath, "Landafen");
    /// <summary>
    /// The flag's file name carries the process id, so this process finds its own flag by its own
    /// pid. The crash test below plants a flag under a different pid.
    /// </summary>
    static string Flag => Path.Combine(Landafen, "diagnostics", "running_" + Environment.ProcessId + ".txt");
    /// <summary>
    /// Counts the lines that contain the text, reading under a lock on the line list because the
    /// first test logs its errors from pool threads.
    /// </summary>
    static int Lines(string text) { lock (PluginFixture.Log.Lines) return PluginFixture.Log.Lines.Count(l => l.Contains(text)); }

    [Fact]
    public void ErrorsFromAnyThreadAreCountedAndTheFirstThreeExplained()
    {
        // Other tests log errors into the same total, so this test checks how much the total
        // grows, not its absolute value.
        int before = ErrorLog.Total;
        // A fresh Guid makes the text unique, so the line counts below match only this run's
        // errors.
        string text = "Test error " + Guid.NewGuid();
        // Each error is logged on a pool thread and waited on before the next one. This keeps the
        // four errors in order and checks that errors from other threads are counted too.
        for (int i = 0; i < 4; i++) Task.Run(() => UnityEngine.Debug.LogError(text)).Wait();
        UnityEngine.Debug.LogWarning(text + " warning");
        UnityEngine.Debug.Log(text + " log");
        // The warning and the plain log line are not counted: only the four errors add to the
        // total.
        Assert.Equal(before + 4, ErrorLog.Total);
        // Only the first sighting prints plain "Error details:" followed by a stack line starting
        // "   at ". The second and third sightings carry their repeat count, and the fourth is
        // counted but not explained.
        Assert.Equal(1, Lines("Error details: " + text + Environment.NewLine + "   at "));
        Assert.Equal(1, Lines("Error details (seen 2 times): " + text));
        Assert.Equal(1, Lines("Error details (seen 3 times): " + text));
        Assert.Equal(0, Lines("(seen 4 times): " + text));
        // Recent() lists errors with the newest last.
        Assert.Equal(text, ErrorLog.Recent().Last().Text);

        // Turning details off stops the explanation but not the count, so the exception still
        // takes the total to before + 5 with no line containing its text.
        Plugin.ErrorDetails.Value = false;
        try { throw new InvalidOperationException(text + " off"); }
        catch (Exception e) { UnityEngine.Debug.LogException(e); }
        // The setting is restored before the asserts, so a failing assert can't leave details off
        // for later tests in the shared fixture.
        Plugin.ErrorDetails.Value = true;
        Assert.Equal(before + 5, ErrorLog.Total);
        Assert.Equal(0, Lines(text + " off"));
    }

    static string ReadFlag() => File.ReadAllText(Flag);

    [Fact]
    public void TheRunningFlagIsKeptCurrent()
    {
        // A quit in an earlier test ended the crash check, as a normal quit does.
        if (!File.Exists(Flag)) CrashCheck.Start();
        // The flag opens with a pid line. Carriage returns are stripped so the check holds with
        // either line ending.
        Assert.StartsWith("pid=" + Environment.ProcessId + "\n", ReadFlag().Replace("\r", ""));
        Network.JoinRoom(1, "Host", 1, (2, "Guest"));
        try
        {
            // Polls in 0.1 s steps for up to 16 s of unscaled time, long enough for one full 15 s
            // refresh, because the flag is rewritten on its own schedule and not at once.
            for (float start = Time.unscaledTime; !ReadFlag().Contains("2 players") && Time.unscaledTime - start < 16f;) Engine.RunSeconds(0.1f);
            Assert.Contains("in a game with 2 players as the host", ReadFlag());
            // A change within 2 s of the last write waits; an unchanged state is rewritten every 15 s.
            Network.AddPlayer(3, "Third");
            // The third player joins within 0.1 s of the 2-player write. After 1.5 s the 2 s wait
            // hasn't passed, so the flag still shows 2 players; after 3.5 s it shows 3.
            Engine.RunSeconds(1.5f);
            Assert.Contains("with 2 players", ReadFlag());
            Engine.RunSeconds(2f);
            Assert.Contains("with 3 players", ReadFlag());
            // Keeps the alive= stamp of the 3-player write to tell whether the file was rewritten
            // later.
            string alive = ReadFlag().Split('\n').First(l => l.StartsWith("alive="));
            // 10 s with no change is inside the 15 s refresh, so the stamp is the same; 6 s more
            // makes 16 s, so it has been rewritten.
            Engine.RunSeconds(10f);
            Assert.Contains(alive, ReadFlag());
            Engine.RunSeconds(6f);
            Assert.DoesNotContain(alive, ReadFlag());
        }
        finally { Network.GoOffline(); }
    }

    [Fact]
    public void AFlagLeftByAGoneGameGivesACrashReportAtTheNextStart()
    {
        // A separate game folder with its own BepInEx tree, so these starts see only the files
        // planted here.
        string game = Path.Combine(PluginFixture.GameFolder, "crash"), root = Path.Combine(game, "BepInEx", "Landafen");
        string diagnostics = Path.Combine(root, "diagnostics"), reports = Path.Combine(root, "reports"), config = Path.Combine(game, "BepInEx", "config", "Landafen.cfg");
        foreach (var dir in new[] { diagnostics, reports, Path.Combine(root, "logs"), Path.GetDirectoryName(config) }) Directory.CreateDirectory(dir);
        // A path piece holding the real user name, which the report has to mask.
        string user = "\\Users\\" + Environment.UserName + "\\";
        // The last line of the old session log holds a path with the user name. The report quotes
        // that line with the name replaced by <user>.
        File.WriteAllText(Path.Combine(root, "logs", "session_old.log"), "early line\nlast line from C:" + user + "game\n");
        // The previous engine log sits beside the game folder; the report copies its tail.
        File.WriteAllText(Path.Combine(game, "Player-prev.log"), "engine line\nCrash!!!\n");
        string flag = Path.Combine(diagnostics, "running_" + int.MaxValue + ".txt");
        // This flag is what a game that never quit leaves behind. The report takes its state,
        // error count, version and session log name from these fields.
        File.WriteAllText(flag, "pid=" + int.MaxValue + "\nstarted=" + DateTime.Now.AddHours(-1).ToString("o") + "\nalive=" + DateTime.Now.AddMinutes(-1).ToString("o") +
            "\nlandafen=1.3.0\nsessionLog=session_old.log\nerrors=3\nstate=Shop (shop), loading for 65s+ (level Shop)\n");
        // Three older reports dated 1, 2 and 3 days back give the Keep Reports = 2 limit something
        // to remove.
        for (int day = 1; day <= 3; day++)
        {
            string old = Path.Combine(reports, "old_" + day + ".txt");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-day));
        }

        // Enabled off: nothing is checked, reported or written.
        string settings = "[Diagnostics - General]\nEnabled = {0}\n\n[Diagnostics - Reports]\nKeep Reports = 2\n";
        File.WriteAllText(config, string.Format(settings, "false"));
        // RunStart runs one start of the plugin on that folder and returns its exit code and
        // console output.
        var (exit, output) = PluginFixture.RunStart(game);
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Crash report", output);
        // With Enabled false, the planted flag stays untouched and this start's own flag is gone
        // again.
        Assert.Equal(new[] { flag }, Directory.GetFiles(diagnostics));
        // No pruning either: all three old reports remain.
        Assert.Equal(3, Directory.GetFiles(reports).Length);

        File.WriteAllText(config, string.Format(settings, "true"));
        (exit, output) = PluginFixture.RunStart(game);
        Assert.Equal(0, exit);
        Assert.Contains("The last game crashed. Crash report: BepInEx\\Landafen\\reports\\crash_", output);
        // The old flag is gone, and this game's own flag was deleted at its normal quit.
        Assert.Empty(Directory.GetFiles(diagnostics));
        // Sorting by name puts "crash_" before "old_", so kept[0] is the new report.
        var kept = Directory.GetFiles(reports).Select(Path.GetFileName).OrderBy(n => n).ToList();
        // Of the new report plus old_1 to old_3, only the two newest remain: the crash report and
        // old_1, dated a day back.
        Assert.Equal(2, kept.Count);
        Assert.Matches(@"^crash_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt$", kept[0]);
        Assert.Equal("old_1.txt", kept[1]);
        string report = File.ReadAllText(Path.Combine(reports, kept[0]));
        // Each part comes from a planted file: the reason, the flag's state and error count, the
        // last session line with <user>, the Player-prev.log tail under its header, and the
        // version.
        foreach (var part in new[] { "Reason: The last game crashed", "It was: Shop (shop), loading for 65s+", "Errors by then: 3",
            "last line from C:\\Users\\<user>\\game", "Player-prev.log, last 250 lines) ==" + Environment.NewLine + "engine line", "  Landafen 1.3.0" })
            Assert.Contains(part, report);
        Assert.DoesNotContain(user, report);
    }

    /// <summary>
    /// Searches inactive objects too, so a hidden notice is still found and its active state can be
    /// checked.
    /// </summary>
    static TextMeshProUGUI Notice() =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Report Notice");

    [Fact]
    public void AStuckPlayerSendsItsStateToTheHostOncePerLoad()
    {
        // Joins as actor 2 with actor 1 as the host, so this player reports to the master client.
        Network.JoinRoom(2, "Guest", 1, (1, "Host"));
        // A level named Shop in the Start state, with a generator that hasn't generated, is what
        // the load watch counts as a load in progress.
        var game = new GameObject("Game", typeof(RunManager), typeof(GameDirector));
        var gen = new GameObject("Level").AddComponent<LevelGenerator>();
        RunManager.instance.levelCurrent = ScriptableObject.CreateInstance<Level>();
        RunManager.instance.levelCurrent.name = "Shop";
        GameDirector.instance.currentState = GameDirector.gameState.Start;
        try
        {
            // Clears earlier traffic so that Single below counts only what this load sends.
            Network.ClearSent();
            // Runs in 0.25 s steps to one second before the StuckAfter mark; nothing may be sent
            // yet.
            Engine.RunSeconds(LoadWatch.StuckAfter - 1f, 0.25f);
            Assert.DoesNotContain(Network.Sent, s => s.code == 193);
            // Five more seconds pass the mark. Exactly one report goes out, only to the master
            // client, as a tag plus a text.
            Engine.RunSeconds(5f, 0.25f);
            var sent = Assert.Single(Network.Sent, s => s.code == 193);
            Assert.Equal(ReceiverGroup.MasterClient, sent.options.Receivers);
            var data = (object[])sent.content;
            Assert.Equal("LandafenDiag", data[0]);
            Assert.StartsWith("Loading Shop (level) for 60s+: level Shop, restarting no,", (string)data[1]);
            Assert.Contains("generated no, modules ready 0/2", (string)data[1]);

            (gen.Generated, GameDirector.instance.currentState) = (true, GameDirector.gameState.Main);
            Engine.Frame();
            Assert.False(LoadWatch.Loading);
            // The full report then shows the finished load's length and a timeline entry for the
            // generated flag turning yes, both in the 60s as the asserts expect.
            string report = Reports.Full("test");
            Assert.Contains("Not loading (the last load, Shop (level), took 6", report);
            Assert.Matches(@"\+6\d\.\d s  generated: no -> yes", report);
        }
        finally
        {
            // Unity destroys objects at the end of a frame, so the final Frame lets the destroys
            // finish before the next test starts.
            UnityEngine.Object.Destroy(game);
            UnityEngine.Object.Destroy(gen.gameObject);
            Network.GoOffline();
            Engine.Frame();
        }
    }

    [Fact]
    public void TheHostSavesAStuckReportAndShowsItAtMostOnceAMinutePerPlayer()
    {
        // This player is the host (actor 1); the sender is actor 7.
        Network.JoinRoom(1, "Host", 1, (7, "Mr. X!"));
        try
        {
            Network.Deliver(193, new object[] { "LandafenDiag", "stuck at level Shop" }, 7);
            Engine.Frame();
            Assert.Equal(1, Lines("[Report from Mr. X!] stuck at level Shop"));
            // The report file is named for the sender with the space, dot and exclamation mark
            // dropped: "Mr. X!" becomes "MrX".
            string name = Directory.GetFiles(Path.Combine(Landafen, "reports"), "stuck-player_MrX_*.txt").Single();
            string report = File.ReadAllText(name);
            Assert.Contains("Reason: Mr. X! is stuck loading (they sent this", report);
            Assert.Contains("== Mr. X!'s message ==" + Environment.NewLine + "stuck at level Shop", report);
            Assert.Contains("== Loading ==", report);
            Assert.True(Notice().gameObject.activeInHierarchy);
            Assert.Equal("Mr. X! is stuck loading\nReport saved: BepInEx\\Landafen\\reports\\" + Path.GetFileName(name), Notice().text);

            // Repeats within the minute, events of other modules and events reaching a player
            // who isn't the host are ignored.
            Network.Deliver(193, new object[] { "LandafenDiag", "stuck at level Shop" }, 7);
            // A tag from another module, and content that isn't an array, are both dropped.
            Network.Deliver(193, new object[] { "OtherMod", "x" }, 1);
            Network.Deliver(193, "LandafenDiag", 1);
            // After 12.5 s the notice has been hidden again.
            Engine.RunSeconds(12.5f);
            Assert.Equal(1, Lines("[Report from Mr. X!]"));
            Assert.False(Notice().gameObject.activeInHierarchy);
            // With actor 7 as master, this player is no longer the host, so the report is ignored.
            Network.SetMaster(7);
            Network.Deliver(193, new object[] { "LandafenDiag", "sent to a player" }, 7);
            // 50 s more makes 62.5 s since the first accepted report, past the one-minute window.
            Engine.RunSeconds(50f, 0.5f);
            Assert.Equal(0, Lines("sent to a player"));
            Network.SetMaster(1);
            // Back as host, a new report from actor 7 is logged again, since more than a minute
            // has passed.
            Network.Deliver(193, new object[] { "LandafenDiag", "a minute later" }, 7);
            Engine.Frame();
            Assert.Equal(1, Lines("[Report from Mr. X!] a minute later"));
        }
        finally { Network.GoOffline(); }
    }
}
