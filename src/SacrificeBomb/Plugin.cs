/*
 * Holds the Sacrifice Bomb settings and start-up. Init binds every config entry, calls
 * SacrificeNetwork.Register, and creates a hidden object kept across scene loads that runs
 * SacrificeController. RandomLine supplies a random last line from the pipe-separated Final Lines
 * setting.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.SacrificeBomb;

/// <summary>
/// Sneak up behind an enemy and press your interact key (E): you cling to its back,
/// can't be hurt, say your last words and explode together with it.
/// </summary>
internal static class Plugin
{
    public const string Guid = "SacrificeBomb";
    public const string Name = "Sacrifice Bomb";
    public const string Version = "1.0.0";

    /// <summary>
    /// Null until Init assigns it.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// These stay null until Init binds them. RandomLine dereferences FinalLines with !, so Init
    /// has to run first.
    /// </summary>
    internal static ConfigEntry<bool>? Enabled;
    internal static ConfigEntry<float>? PromptRange;
    internal static ConfigEntry<float>? BehindAngle;
    internal static ConfigEntry<string>? PromptText;
    internal static ConfigEntry<float>? FinalLineSeconds;
    internal static ConfigEntry<string>? FinalLines;
    internal static ConfigEntry<int>? EnemyDamage;
    internal static ConfigEntry<float>? ExplosionSize;
    internal static ConfigEntry<bool>? HurtTeammates;
    internal static ConfigEntry<float>? ClingGap;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Sneak up behind an enemy and press your Interact key (E): you cling to its back, can't be hurt, say your last words and explode. Everyone in the lobby should have this mod.");
        PromptRange = Config.Bind("General", "Prompt Range", 2.5f,
            new ConfigDescription("How close (meters) you must be to the enemy.", new AcceptableValueRange<float>(1f, 6f)));
        // The range runs past 180, so the zone can reach into the enemy's front half.
        BehindAngle = Config.Bind("General", "Behind Angle", 120f,
            new ConfigDescription("How wide the 'behind the enemy' zone is, in degrees. 180 = anywhere in the back half.",
            new AcceptableValueRange<float>(30f, 270f)));
        PromptText = Config.Bind("General", "Prompt Text", "[E] SACRIFICE YOURSELF",
            "Text shown on screen while you are behind an enemy.");
        ClingGap = Config.Bind("General", "Cling Gap", 0.05f,
            new ConfigDescription("Space between you and the enemy's back while clinging, in meters. 0 = pressed right up against it.",
                new AcceptableValueRange<float>(0f, 1f)));

        FinalLineSeconds = Config.Bind("Last Words", "Last Words Seconds", 2.5f,
            new ConfigDescription("Time for your last words before you explode.", new AcceptableValueRange<float>(0.5f, 6f)));
        // The default is the pipe-joined DefaultLines constant below.
        FinalLines = Config.Bind("Last Words", "Final Lines", DefaultLines,
            "Last words, picked at random. Separate lines with |.");

        EnemyDamage = Config.Bind("Explosion", "Enemy Damage", 400,
            new ConfigDescription("Damage dealt to the enemy you're latched on (and enemies caught in the blast).", new AcceptableValueRange<int>(10, 5000)));
        ExplosionSize = Config.Bind("Explosion", "Explosion Size", 1.5f,
            new ConfigDescription("Size of the blast. A normal grenade is 1.2.", new AcceptableValueRange<float>(0.5f, 4f)));
        HurtTeammates = Config.Bind("Explosion", "Hurt Teammates", false,
            "Whether the blast also hurts other players standing nearby. You always die either way.");

        // Registered before the runner is created.
        SacrificeNetwork.Register();

        // Kept across scene loads and hidden, so the SacrificeController on it lives for the whole
        // session.
        GameObject runner = new("SacrificeBomb Runner");
        Object.DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<SacrificeController>();

        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    /// <summary>
    /// Pipes separate the entries, matching the Split in RandomLine.
    /// </summary>
    private const string DefaultLines = "I was alive! Now I am not!" +
        "|I didn't mean to press that!" +
        "|For my team! For my brothers!" +
        "|yoyoyoyoyoyoyoyoyo" +
        "|Like I was never here!" +
        "|Badabing, bada-";

    internal static string? RandomLine()
    {
        // Entries are trimmed and empty ones dropped. Example: "a| |b" yields "a" and "b".
        string[] lines = FinalLines!.Value.Split('|').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // Returns null when no non-empty line is left, so callers must handle null. Range excludes
        // its upper bound, so the index is always valid.
        return lines.Length > 0 ? lines[UnityEngine.Random.Range(0, lines.Length)] : null;
    }
}
