/*
 * Holds the mod's logger and configuration entries as static fields that the other classes read
 * directly, so Init must run before any of them are used, since they are null until then. Init
 * binds every entry with its section, default and allowed range. It then creates one persistent
 * hidden GameObject carrying ArenaModesController, and calls ArenaTest.Init.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Landafen.ArenaModes;

internal static class Plugin
{
    public const string Name = "Arena Modes";

    internal static ManualLogSource Log;

    internal static ConfigEntry<ArenaMode> Mode;
    internal static ConfigEntry<int> ItemsPerPlayer;
    internal static ConfigEntry<int> SumoRingSeconds;
    internal static ConfigEntry<int> PotatoFuseMin;
    internal static ConfigEntry<int> PotatoFuseMax;
    internal static ConfigEntry<int> PotatoRingSeconds;

    internal static ConfigEntry<float> ColorWarnSeconds;
    internal static ConfigEntry<float> ColorFastestSeconds;

    internal static ConfigEntry<bool> BetweenEnabled;
    internal static ConfigEntry<int> BetweenEvery;
    internal static ConfigEntry<ArenaMode> BetweenMode;
    internal static ConfigEntry<int> WinnerUpgrades;

    /// <summary>
    /// BepInEx keeps each ranged entry inside its AcceptableValueRange, so other code can count on
    /// the bounds given here.
    /// </summary>
    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        Mode = Config.Bind("General", "Mode", ArenaMode.Random, "Which rules the Last Loser Standing arena uses. " +
            "Random picks one of all six each time. Only the host's setting matters; everyone needs Landafen.");

        ItemsPerPlayer = Config.Bind("Shootout and Batter Up", "Weapons Per Player", 2,
            new ConfigDescription("How many guns (Shootout) or bats (Batter Up) are on the floor at the start, " +
                "per player. More drop into the middle later, like the normal arena.",
                new AcceptableValueRange<int>(1, 5)));

        SumoRingSeconds = Config.Bind("Sumo", "Seconds Per Ring", 15,
            new ConfigDescription("How long each floor ring lasts before it sinks. The normal arena uses 30.",
                new AcceptableValueRange<int>(5, 60)));

        // The shortest and longest fuse are bound separately with different ranges (5–60 and
        // 5–90).
        PotatoFuseMin = Config.Bind("Hot Potato", "Shortest Fuse Seconds", 12,
            new ConfigDescription("Each bomb's fuse is random between the shortest and longest.",
                new AcceptableValueRange<int>(5, 60)));
        PotatoFuseMax = Config.Bind("Hot Potato", "Longest Fuse Seconds", 22,
            new ConfigDescription("Each bomb's fuse is random between the shortest and longest.",
                new AcceptableValueRange<int>(5, 90)));
        PotatoRingSeconds = Config.Bind("Hot Potato", "Seconds Per Ring", 45,
            new ConfigDescription("How long each floor ring lasts before it sinks. The normal arena uses 30.",
                new AcceptableValueRange<int>(15, 120)));

        ColorWarnSeconds = Config.Bind("Color Drop", "First Warning Seconds", 5f,
            new ConfigDescription("Time to reach the called color in the first round. Each round is a little faster.",
                new AcceptableValueRange<float>(2f, 10f)));
        ColorFastestSeconds = Config.Bind("Color Drop", "Fastest Warning Seconds", 1.8f,
            new ConfigDescription("Rounds never get faster than this.",
                new AcceptableValueRange<float>(1f, 5f)));

        BetweenEnabled = Config.Bind("Minigames Between Levels", "Enabled", true,
            "Every few levels, leaving the shop takes everyone to an arena minigame before the truck. " +
            "The winner gets permanent upgrades. Needs at least 2 players. Host only.");
        // Intermission also treats anything below 1 as 1 before using it as a modulo.
        BetweenEvery = Config.Bind("Minigames Between Levels", "Every N Levels", 3,
            new ConfigDescription("A minigame after levels 3, 6, 9... with the default.",
                new AcceptableValueRange<int>(1, 10)));
        BetweenMode = Config.Bind("Minigames Between Levels", "Mode", ArenaMode.Random,
            "Which rules the between-levels minigame uses. Random picks one of all six each time. " +
            "The arena after a failed run uses the General mode.");
        // The 0–8 range matches the eight names in Intermission.Upgrades; 0 still announces the
        // winner but gives nothing.
        WinnerUpgrades = Config.Bind("Minigames Between Levels", "Winner Upgrades", 3,
            new ConfigDescription("How many different permanent upgrades the winner gets (+1 each, like the " +
                "shop's upgrades), picked at random from health, stamina, extra jump, speed, strength, " +
                "throw, range and tumble launch.",
                new AcceptableValueRange<int>(0, 8)));

        // DontDestroyOnLoad keeps the controller alive across scene loads, and HideAndDontSave
        // hides it from the hierarchy and keeps it out of saved scenes.
        var go = new GameObject("Landafen Arena Modes");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<ArenaModesController>();

        ArenaTest.Init();
    }
}
