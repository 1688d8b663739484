/*
 * Binds every Last Stand setting into the module config. It then registers the network messages
 * and creates one persistent hidden object that carries the buff, banner and round-start
 * components. Init must run before any other Last Stand code reads a ConfigEntry field or Log,
 * because they stay null until then. The rest of the mod reads the settings live through .Value.
 * RandomLine splits the voice-line setting on | and picks one non-empty entry at random.
 */
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using REPOLib.Modules;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Landafen.Core;
using Landafen.LastStand;

namespace Landafen.LastStand;

internal static class Plugin
{
    public const string Guid = "LastStand";
    public const string Name = "Last Stand";
    public const string Version = "1.3.1";

    private const string DefaultLines = "I am alive, I am here, I am trying.|I am alive, but I'm not living.|Even if I'm dying, until I actually die, I am still living.|yoyoyoyoyoyoyoyoyoyo|Resurrection of dumb robot successful|If at first you donâ€™t succeed, then ruuuuuuuuuuuuuuuuuuun!|Please. Have mercy. Iâ€™ve been wearing the same underwear since Tuesday.";

    /// <summary>
    /// Taken from LandafenPlugin so coroutines, such as the delayed revive heal, have a
    /// MonoBehaviour to run on.
    /// </summary>
    internal static MonoBehaviour Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> UsesPerLevel;
    internal static ConfigEntry<float> InvincibleSeconds;
    internal static ConfigEntry<int> ReviveHealthPercent;

    internal static ConfigEntry<bool> PlayVoiceLine;
    internal static ConfigEntry<string> VoiceLines;

    internal static ConfigEntry<float> ShieldOpacity;
    internal static ConfigEntry<bool> PlayReviveEffect;
    internal static ConfigEntry<bool> ShowBanner;

    internal static ConfigEntry<float> SpeedMultiplier;
    internal static ConfigEntry<float> JumpMultiplier;
    internal static ConfigEntry<int> ExtraJumps;
    internal static ConfigEntry<float> StaminaRegenMultiplier;
    internal static ConfigEntry<float> StaminaDrainMultiplier;
    internal static ConfigEntry<float> StrengthMultiplier;
    internal static ConfigEntry<float> RangeMultiplier;
    internal static ConfigEntry<float> ThrowMultiplier;
    internal static ConfigEntry<float> HealthRegenPerSecond;
    internal static ConfigEntry<int> DamageReductionPercent;
    internal static ConfigEntry<bool> ImmobilizeImmunity;
    internal static ConfigEntry<bool> RoundStartWhenAlone;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        // Instance and Log are set first because the registration and components created below,
        // and every later patch, rely on them.
        Instance = LandafenPlugin.Instance;
        Log = Logger;

        Enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "When the last living player would die, they are revived instead. Everyone in the lobby should have this mod.");

        // PlayerDeathPatch compares its stored per-player count against this value, so the default
        // of 1 allows exactly one save per player per level.
        UsesPerLevel = Config.Bind(
            "General",
            "Uses Per Level",
            1,
            new ConfigDescription("How many times each player can be saved per level.", new AcceptableValueRange<int>(1, 5)));

        InvincibleSeconds = Config.Bind(
            "General",
            "Invincibility Seconds",
            5f,
            new ConfigDescription("How long the revived player can't take damage.", new AcceptableValueRange<float>(1f, 30f)));

        // Applied to max health one frame after the save, with the result never below 1.
        ReviveHealthPercent = Config.Bind(
            "General",
            "Revive Health Percent",
            50,
            new ConfigDescription("Health after the revive, as a percent of max health.", new AcceptableValueRange<int>(1, 100)));

        PlayVoiceLine = Config.Bind(
            "Voice",
            "Play Voice Line",
            true,
            "Say a random line in the revived player's own TTS voice.");

        // Kept as one string and split each time a line is picked, so edits apply from the next
        // revive.
        VoiceLines = Config.Bind(
            "Voice",
            "Voice Lines",
            DefaultLines,
            "Lines to pick from, separated by | characters.");

        ShieldOpacity = Config.Bind(
            "Visuals",
            "Shield Opacity",
            0.35f,
            new ConfigDescription("How solid the shield bubble looks at the start. It fades out as invincibility runs out.", new AcceptableValueRange<float>(0.05f, 1f)));

        PlayReviveEffect = Config.Bind(
            "Visuals",
            "Play Revive Effect",
            true,
            "Also play the game's normal revive effect on the player.");

        ShowBanner = Config.Bind(
            "Visuals",
            "Show Last Standing Banner",
            true,
            "Show a big \"LAST STANDING!\" message, then a reminder at the top of the screen while it lasts. Other players see who is last standing.");

        // Most multipliers bottom out at 1, which leaves the stat unchanged; stamina drain is the
        // exception and goes below 1 to slow drain down.
        SpeedMultiplier = Config.Bind("Buffs", "Speed Multiplier", 1.5f, new ConfigDescription("Walk, sprint and crouch speed.", new AcceptableValueRange<float>(1f, 4f)));
        JumpMultiplier = Config.Bind("Buffs", "Jump Multiplier", 1.5f, new ConfigDescription("Jump height.", new AcceptableValueRange<float>(1f, 4f)));
        ExtraJumps = Config.Bind("Buffs", "Extra Jumps", 1, new ConfigDescription("Extra mid-air jumps.", new AcceptableValueRange<int>(0, 5)));
        StaminaRegenMultiplier = Config.Bind("Buffs", "Stamina Regen Multiplier", 1.5f, new ConfigDescription("How much faster stamina refills. 1 = normal.", new AcceptableValueRange<float>(1f, 5f)));
        StaminaDrainMultiplier = Config.Bind("Buffs", "Stamina Drain Multiplier", 0.75f, new ConfigDescription("How fast sprinting uses stamina. 1 = normal, 0.5 = half as fast.", new AcceptableValueRange<float>(0.1f, 1f)));
        StrengthMultiplier = Config.Bind("Buffs", "Grab Strength Multiplier", 2f, new ConfigDescription("How heavy things you can carry.", new AcceptableValueRange<float>(1f, 10f)));
        RangeMultiplier = Config.Bind("Buffs", "Grab Range Multiplier", 1.5f, new ConfigDescription("How far you can grab from.", new AcceptableValueRange<float>(1f, 4f)));
        ThrowMultiplier = Config.Bind("Buffs", "Throw Strength Multiplier", 1.5f, new ConfigDescription("How hard you throw.", new AcceptableValueRange<float>(1f, 5f)));
        // These two accept 0, which switches the effect off.
        HealthRegenPerSecond = Config.Bind("Buffs", "Health Regen Per Second", 5f, new ConfigDescription("Health restored every second. 0 = off.", new AcceptableValueRange<float>(0f, 50f)));
        DamageReductionPercent = Config.Bind("Buffs", "Damage Reduction Percent", 50, new ConfigDescription("Less damage taken after invincibility ends. 0 = off.", new AcceptableValueRange<int>(0, 90)));
        // LastStandState.Immune requires this toggle as well as a live buff. PlayerDeathPatch only
        // clears tumbling when it is on.
        ImmobilizeImmunity = Config.Bind("Buffs", "Immobilization Immunity", true, "Can't be grabbed, knocked over, launched, stunned, slowed, frozen, pulled or have gravity changed. Note: this also stops you getting into vehicles while it lasts.");

        RoundStartWhenAlone = Config.Bind("Round Start", "Activate At Round Start When Alone", true, "If you start a level as the only living player (always true in solo), Last Stand kicks in right away: the banner shows and you get the buffs and immunity, for the whole level in solo. Your one revive per level is still saved for later.");

        LastStandNetwork.Register();

        // HideAndDontSave keeps the runner out of the hierarchy and scene saves, and
        // DontDestroyOnLoad keeps it and its three components running in every level. Each Init
        // call creates another runner.
        var runner = new GameObject("LastStand Runner") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(runner);
        runner.AddComponent<LastStandBuffs>();
        runner.AddComponent<LastStandBanner>();
        runner.AddComponent<LastStandRoundStart>();

        Log.LogInfo($"Last Stand {Version} loaded.");
    }

    internal static string RandomLine()
    {
        // Trimming and dropping empty pieces means doubled, leading or trailing separators add no
        // blank line. Example: "a| |b|" yields [a, b].
        var lines = VoiceLines.Value
            .Split('|')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();

        // The int overload of Random.Range excludes its upper bound, so the index runs from 0 to
        // Length-1. An all-blank setting returns null, which Save treats as no line to say.
        return lines.Length == 0 ? null : lines[Random.Range(0, lines.Length)];
    }
}
