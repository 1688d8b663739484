/*
 * Watches this player's level loads. A load runs from the first frame the current level is being
 * restarted, has no finished generator, or has its game director missing or still in Start, to
 * the first frame none of that holds. During a load, Tick reads the same list of loading steps
 * every frame and writes each change into the timeline with its time since the load began; the
 * timeline of the last load is kept for reports until the next load starts. A player who isn't
 * the host and is still loading after StuckAfter seconds sends one summary per load to the host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.Diagnostics;

internal static class LoadWatch
{
    /// <summary>
    /// Seconds of unscaled time after which a load counts as stuck.
    /// </summary>
    internal const float StuckAfter = 60f;

    /// <summary>
    /// A step that flips every frame can't fill memory: changes past this count are dropped.
    /// </summary>
    private const int MaxTimeline = 200;

    internal static bool Loading { get; private set; }

    private static float startedAt;

    /// <summary>
    /// Seconds since the current load began, in unscaled time; 0 when not loading.
    /// </summary>
    internal static float Elapsed => Loading ? Time.unscaledTime - startedAt : 0f;

    /// <summary>
    /// -1 until a load has finished.
    /// </summary>
    private static float lastTook = -1f;

    private static bool sentStuck;

    private static string timelineLevel;

    private static readonly List<string> timeline = new List<string>();

    /// <summary>
    /// The step values of the previous frame, compared with this frame's to find the changes.
    /// </summary>
    private static List<KeyValuePair<string, string>> lastSteps;

    internal static void Tick()
    {
        RunManager run = RunManager.instance;
        Level level = run != null ? run.levelCurrent : null;
        LevelGenerator gen = LevelGenerator.Instance;
        GameDirector director = GameDirector.instance;
        bool loading = level != null && (Game.Restarting(run) || gen == null || !gen.Generated
            || director == null || director.currentState == GameDirector.gameState.Start);

        if (loading && !Loading)
        {
            // A new load starts a new timeline; the steps as they are now are its starting point.
            Loading = true;
            startedAt = Time.unscaledTime;
            sentStuck = false;
            timeline.Clear();
            timelineLevel = level.name + " (" + Game.Where(level) + ")";
            lastSteps = Steps();
            Add("started loading: " + string.Join(", ", lastSteps.Select(s => s.Key + " " + s.Value)));
            return;
        }

        if (!Loading) return;

        List<KeyValuePair<string, string>> steps = Steps();
        for (int i = 0; i < steps.Count; i++)
        {
            // Example: "+4.2 s  generated: no -> yes".
            if (steps[i].Value != lastSteps[i].Value)
                Add(steps[i].Key + ": " + lastSteps[i].Value + " -> " + steps[i].Value);
        }
        lastSteps = steps;

        if (!loading)
        {
            lastTook = Elapsed;
            Add("loaded");
            Loading = false;
            return;
        }

        // Only a player who isn't the host sends, once per load; the host's own state already goes
        // into its reports.
        if (!sentStuck && Elapsed >= StuckAfter && Plugin.Enabled.Value && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            sentStuck = true;
            string summary = string.Format("Loading {0} for {1:0}s+: {2}", timelineLevel, Elapsed, ShortState());
            string error = ErrorLog.LastShort();
            if (error != null) summary += ". Last error: " + error;
            Plugin.Log.LogWarning("Still loading after " + StuckAfter + " s; sent this to the host: " + summary);
            Net.SendStuck(summary);
        }
    }

    private static void Add(string what)
    {
        if (timeline.Count < MaxTimeline)
            timeline.Add(string.Format("  +{0:0.0} s  {1}", Time.unscaledTime - startedAt, what));
    }

    // Everything a load waits for, as (step, value) in a fixed order. The ready lists count the
    // players in the room (1 outside a room), so "modules ready 1/3" means two are missing.
    private static List<KeyValuePair<string, string>> Steps()
    {
        RunManager run = RunManager.instance;
        LevelGenerator gen = LevelGenerator.Instance;
        GameDirector director = GameDirector.instance;
        int players = PhotonNetwork.PlayerList.Length;
        return new List<KeyValuePair<string, string>>
        {
            Step("level", run != null && run.levelCurrent != null ? run.levelCurrent.name : "none"),
            Step("restarting", Game.Val(Game.RunRestarting, run)),
            Step("waiting to change scene", Game.Val(Game.RunWaitToChange, run)),
            Step("scene hand-off", Game.Val(Game.RunHandoff, run)),
            Step("session leave", Game.Val(Game.RunLeave, run)),
            Step("generated", gen == null ? "no generator" : gen.Generated ? "yes" : "no"),
            Step("modules ready", Game.ModulesReady(gen).Count + "/" + players),
            Step("enemies ready", Game.EnemiesReady(gen).Count + "/" + players),
            Step("spawned ready", Game.SpawnedReady(gen).Count + "/" + players),
            Step("all players ready", Game.Val(Game.GenAllReady, gen)),
            Step("nav mesh", Game.Val(Game.GenNavMesh, gen)),
            Step("waiting for a sub-coroutine", Game.Val(Game.GenWaitingSub, gen)),
            Step("loading screen done", Game.Val(Game.LoadingIntroDone, LoadingUI.instance)),
            Step("game state", director != null ? director.currentState.ToString() : "none"),
        };
    }

    private static KeyValuePair<string, string> Step(string name, string value) => new KeyValuePair<string, string>(name, value);

    // One line, for the crash flag and the summary sent to the host.
    internal static string ShortState() => string.Join(", ", Steps().Select(s => s.Key + " " + s.Value));

    internal static void Snapshot(StringBuilder sb)
    {
        sb.AppendLine("== Loading ==");
        sb.AppendLine(Loading ? string.Format("Loading {0} for {1:0.0} s", timelineLevel, Elapsed)
            : lastTook >= 0f ? string.Format("Not loading (the last load, {0}, took {1:0.0} s)", timelineLevel, lastTook)
            : "Not loading");
        foreach (KeyValuePair<string, string> step in Steps())
            sb.AppendLine("  " + step.Key + ": " + step.Value);

        // Who is in which ready list, and each player's own intro and spawn state.
        LevelGenerator gen = LevelGenerator.Instance;
        List<Player> modules = Game.ModulesReady(gen), enemies = Game.EnemiesReady(gen), spawned = Game.SpawnedReady(gen);
        sb.AppendLine("Players:");
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            PlayerAvatar avatar = Game.AvatarOf(player, GameDirector.instance);
            sb.AppendLine(string.Format("  #{0} {1}{2}: modules {3}, enemies {4}, spawned {5}, {6}",
                player.ActorNumber, player.NickName, player.IsLocal ? " (you)" : "",
                In(modules, player), In(enemies, player), In(spawned, player),
                avatar != null ? "intro done " + Game.IntroDone(avatar) + ", avatar spawned " + Game.Spawned(avatar) : "no avatar"));
        }
        sb.AppendLine();
    }

    private static string In(List<Player> list, Player player) => list.Any(p => p.ActorNumber == player.ActorNumber) ? "ready" : "not ready";

    internal static void Timeline(StringBuilder sb)
    {
        sb.AppendLine(timelineLevel != null ? "== Loading timeline (" + timelineLevel + ") ==" : "== Loading timeline ==");
        if (timeline.Count == 0) sb.AppendLine("  no load seen yet");
        foreach (string line in timeline) sb.AppendLine(line);
        if (timeline.Count >= MaxTimeline) sb.AppendLine("  ...(more changes not kept)");
        sb.AppendLine();
    }
}
