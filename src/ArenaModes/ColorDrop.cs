/*
 * Runs the colour-platform elimination rounds for one arena. Load caches the current arena's
 * platforms with their home positions and light defaults, and rebuilds the cache only when the
 * arena changes. On the host, HostTick measures the floor, kills players who fall well below it
 * and sends each round's colours, safe colour and drop time through Net.Send. OnRound stores a
 * round in that same four-value layout. Every tick, Animate drives the countdown caption and
 * platform heights from the shared timestamp, while Paint lights the platforms in their colours
 * and restores them afterwards. Reset clears the round state between arenas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Landafen.ArenaModes;

/// <summary>
/// Color Drop: every arena platform is lit in a colour. Each round the host
/// picks a safe colour and a moment for the drop; when the countdown runs out
/// every other platform sinks, holds, and rises back. Whoever falls below the
/// floor dies.
/// </summary>
internal static class ColorDrop
{
    /// <summary>
    /// Names and Colors are parallel: index k is both a caption word and an emission colour, and
    /// the colour ids in a round index both.
    /// </summary>
    private static readonly string[] Names = { "RED", "BLUE", "GREEN", "YELLOW", "PURPLE", "ORANGE" };
    private static readonly Color[] Colors =
    {
        new(1.0f, 0.15f, 0.1f), new(0.15f, 0.4f, 1.0f), new(0.1f, 0.9f, 0.2f),
        new(1.0f, 0.9f, 0.1f), new(0.7f, 0.2f, 1.0f), new(1.0f, 0.5f, 0.05f),
    };
    /// <summary>
    /// Index into Names and Colors of this round's safe colour; -1 before any round.
    /// </summary>
    private static int safeColor = -1;
    private static int roundNumber;

    /// <summary>
    /// Round timeline after the drop, in seconds: sink over DropTime, stay DropDepth metres down
    /// for HoldTime, come back over RiseTime, then BreakTime before the next countdown.
    /// </summary>
    private const float DropTime = 0.6f;
    private const float HoldTime = 2f;
    private const float RiseTime = 1.5f;
    private const float BreakTime = 1.5f;
    private const float DropDepth = 14f;
    private const float FirstRoundDelay = 3f;

    /// <summary>
    /// A player more than this many metres below the measured floor is killed.
    /// </summary>
    private const float OutBelow = 5f;

    private static List<ArenaPlatform> platforms = new();
    /// <summary>
    /// Each platform's position at load; Animate always offsets from it, so positions don't drift
    /// across rounds.
    /// </summary>
    private static readonly Dictionary<ArenaPlatform, Vector3> home = new();
    /// <summary>
    /// Colour and enabled state of each platform light as loaded, restored by Paint(false).
    /// </summary>
    private static readonly Dictionary<Light, (Color, bool)> lightDefaults = new();
    private static readonly AccessTools.FieldRef<ArenaPlatform, MeshRenderer> platformRenderer = AccessTools.FieldRefAccess<ArenaPlatform, MeshRenderer>("meshRenderer");
    private static readonly AccessTools.FieldRef<ArenaPlatform, List<Light>> platformLights = AccessTools.FieldRefAccess<ArenaPlatform, List<Light>>("lights");
    /// <summary>
    /// Colour id per platform for the current round, by index into platforms.
    /// </summary>
    private static int[] colors;

    // Server timestamp at which the floor drops.
    private static int dropAtMs;
    private static bool haveRound;
    /// <summary>
    /// Local Time.time at which the host deals the next round; -1 until the first host tick.
    /// </summary>
    private static float nextRoundAt = -1f;
    private static Arena platformsOf;
    private static float floorY;
    private static bool floorKnown;
    private static bool warnedUnusable;
    /// <summary>
    /// Host-side round counter; each round it shortens the thinking time.
    /// </summary>
    private static int hostRound;

    /// <summary>
    /// This arena's floor needs at least two platforms to have a choice to make.
    /// </summary>
    internal static bool Usable
    {
        get
        {
            Load();
            return platforms.Count >= 2;
        }
    }

    private static void Load()
    {
        var arena = Modes.Arena;
        // Same arena as last time, both null included: keep the cache.
        if (arena == platformsOf)
        {
            return;
        }
        platformsOf = arena;

        // No arena or no platform list gives an empty list, which keeps the mode inert.
        platforms = (arena != null ? Modes.Platforms(arena) : null)?.Where(p => p != null).ToList() ?? new List<ArenaPlatform>();
        home.Clear();
        lightDefaults.Clear();
        // A new arena has its floor height measured again.
        floorKnown = false;
        foreach (var p in platforms)
        {
            home[p] = p.transform.position;
            foreach (var l in platformLights(p) ?? new List<Light>())
            {
                if (l != null)
                {
                    lightDefaults[l] = (l.color, l.enabled);
                }
            }
        }

        if (arena != null)
        {
            Plugin.Log.LogInfo($"Color Drop: {platforms.Count} floor ring(s) at heights {string.Join(", ", platforms.Select(p => p.transform.position.y.ToString("0.0")))}.");
        }
    }

    internal static void Reset()
    {
        haveRound = false;
        colors = null;
        safeColor = -1;
        nextRoundAt = -1f;
        hostRound = 0;
        // Forces the next Load to rebuild the cache, even for the same arena.
        platformsOf = null;
        platforms.Clear();
        home.Clear();
        warnedUnusable = false;
        // The caption belongs to the arena that's ending.
        if (Modes.Arena == null)
        {
            ModeHud.Status = null;
        }
    }

    internal static void Tick(int state)
    {
        Load();
        // Warned once per Reset; with fewer than two platforms there is no choice to make, so
        // nothing runs.
        if (platforms.Count < 2)
        {
            if (!warnedUnusable)
            {
                warnedUnusable = true;
                Plugin.Log.LogWarning("Color Drop needs at least two floor rings; this arena plays normally.");
            }
            return;
        }

        // Only state 1 runs rounds; any other state clears the caption and leaves the platforms
        // where they are.
        if (state != 1)
        {
            ModeHud.Status = null;
            return;
        }

        // Every client animates from the same round data; only the host deals rounds and kills
        // players.
        if (PhotonNetwork.IsMasterClient)
        {
            HostTick();
        }
        Animate();
    }

    private static void HostTick()
    {
        float now = Time.time;
        if (nextRoundAt < 0f)
        {
            // The first round comes FirstRoundDelay seconds after the first host tick in state 1.
            nextRoundAt = now + FirstRoundDelay;
        }
        if (floorKnown)
        {
            // Seconds since the drop; a player below the floor is spared only in
            // the first moments after it.
            float sinceDrop = -1f;
            if (haveRound)
            {
                sinceDrop = -Modes.SecondsUntil(dropAtMs);
            }
            foreach (var p in Modes.Alive())
            {
                // Killed when below floorY minus OutBelow, except from the drop moment through 0.3
                // s after it; before a drop, or with no round, the check always applies.
                if (p.transform.position.y < floorY - OutBelow && (sinceDrop < 0f || sinceDrop > 0.3f))
                {
                    p.PlayerDeath(-1);
                }
            }
        }
        var players = Modes.Alive();
        // With fewer than two living players no round is dealt; nextRoundAt stays in the past, so
        // a round starts as soon as two are alive.
        if (now < nextRoundAt || players.Count < 2)
        {
            return;
        }
        if (!floorKnown)
        {
            // Measured the moment the first round begins: the lowest player
            // stands on the floor.
            floorY = players.Min(a => a.transform.position.y);
            floorKnown = true;
            Plugin.Log.LogInfo($"Color Drop: floor height {floorY:0.0}.");
        }
        hostRound++;
        int count = platforms.Count;

        // Colours are dealt in turn from a shuffled list, so every colour is used
        // before any repeats.
        var ids = Enumerable.Range(0, Names.Length).OrderBy(_ => UnityEngine.Random.value).ToList();
        var lit = new int[count];
        for (int i = 0; i < count; i++)
        {
            // Example with 8 platforms and shuffled ids [3,0,5,1,4,2]: platforms 0 to 7 get
            // 3,0,5,1,4,2,3,0; with fewer than six platforms only the first ids appear.
            lit[i] = ids[i % ids.Count];
        }
        // The safe colour comes from a random platform, so at least one platform always carries
        // it.
        int safe = lit[UnityEngine.Random.Range(0, count)];
        // Less time to find the safe colour each round.
        float thinking = Mathf.Max(Plugin.ColorFastestSeconds.Value, Plugin.ColorWarnSeconds.Value - 0.4f * (hostRound - 1));
        // Example: with ColorWarnSeconds 5 and ColorFastestSeconds 2, round 1 allows 5 s, round 4
        // allows 3.8 s, and from round 9 on the 2 s minimum holds. The drop moment is a Photon
        // server timestamp, so every client counts down to the same instant.
        int dropMs = PhotonNetwork.ServerTimestamp + (int)(thinking * 1000f);
        Net.Send("color", new object[] { hostRound, lit, safe, dropMs });
        // The next round starts once the platforms are back and a short break has passed.
        nextRoundAt = now + thinking + DropTime + HoldTime + RiseTime + BreakTime;
    }

    internal static void OnRound(object[] args)
    {
        // Anything that isn't round number, int[] colours, safe colour and timestamp in that order
        // is ignored without changing state.
        if (args.Length < 4 || !(args[0] is int no) || !(args[1] is int[] pc) || !(args[2] is int s) || !(args[3] is int at))
        {
            return;
        }
        // Load first, so the colour array is matched against this client's current platform list.
        Load();
        roundNumber = no;
        colors = pc;
        safeColor = s;
        dropAtMs = at;
        haveRound = true;
        Paint(true);
    }

    private static void Animate()
    {
        if (!haveRound || colors == null)
        {
            ModeHud.Status = null;
            return;
        }

        // sinceDrop is negative during the countdown and positive after the drop; the caption rounds
        // the remaining time up, e.g. -2.3 shows 3.
        float sinceDrop = -Modes.SecondsUntil(dropAtMs);
        if (sinceDrop < 0f)
        {
            int s = Mathf.CeilToInt(-sinceDrop);
            string c = ColorUtility.ToHtmlStringRGB(Colors[safeColor]);
            ModeHud.Status = $"<color=#{c}>GET TO {Names[safeColor]}!  {s}</color>";
        }
        else
        {
            // After the drop the safe colour's name stays on screen through the hold only; during
            // the rise the caption is cleared.
            ModeHud.Status = sinceDrop < DropTime + HoldTime
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(Colors[safeColor]) + ">" + Names[safeColor] + "</color>"
                : null;
        }

        float drop;
        // Example: at 0.3 s platforms are 7 m down, from 0.6 to 2.6 s they sit 14 m down, and at
        // 3.35 s they are halfway back at 7 m.
        if (sinceDrop <= 0f) drop = 0f;
        else if (sinceDrop < DropTime) drop = -DropDepth * (sinceDrop / DropTime);
        else if (sinceDrop < DropTime + HoldTime) drop = -DropDepth;
        else if (sinceDrop < DropTime + HoldTime + RiseTime) drop = -DropDepth * (1f - (sinceDrop - DropTime - HoldTime) / RiseTime);
        else drop = 0f;

        for (int i = 0; i < platforms.Count && i < colors.Length; i++)
        {
            var p = platforms[i];
            if (p == null || !home.TryGetValue(p, out var start))
            {
                continue;
            }
            bool safe = colors[i] == safeColor;
            // The safe platforms stay where they are while the rest drop.
            p.transform.position = safe ? start : start + Vector3.up * drop;
        }

        // Once the rise is over, 4.1 s after the drop, the round ends here: lights go back and
        // Animate idles until the next OnRound.
        if (sinceDrop > DropTime + HoldTime + RiseTime)
        {
            Paint(false);
            haveRound = false;
        }
    }

    private static void Paint(bool on)
    {
        for (int i = 0; i < platforms.Count; i++)
        {
            var p = platforms[i];
            if (p == null)
            {
                continue;
            }

            // During a round each platform glows in its colour; between rounds
            // it goes dark and its lights return to their defaults.
            var lit = on && i < (colors?.Length ?? 0) ? Colors[colors[i]] : Color.black;

            var mesh = platformRenderer(p);
            if (mesh != null)
            {
                // Reading material gives this renderer its own material instance, so only this
                // platform's emission changes; it is boosted 1.6 times during a round and black
                // between rounds.
                mesh.material.EnableKeyword("_EMISSION");
                mesh.material.SetColor("_EmissionColor", lit * (on ? 1.6f : 1f));
            }

            if (platformLights(p) is { } lights)
            {
                foreach (var l in lights)
                {
                    if (l == null)
                    {
                        continue;
                    }
                    if (on)
                    {
                        l.color = lit;
                        l.enabled = true;
                    }
                    else if (lightDefaults.TryGetValue(l, out var def))
                    {
                        l.color = def.Item1;
                        l.enabled = def.Item2;
                    }
                }
            }
        }
    }
}
