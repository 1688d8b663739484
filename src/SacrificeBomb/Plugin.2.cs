/*
 * BepInEx plugin entry point for the sacrifice feature. Awake stores the instance and logger,
 * binds every config entry, and only then registers the Photon event handler, spawns the
 * controller object and registers the menus, so the shared static entries are already set when
 * those pieces read them. The chat lines live in one config string separated by '|'. EnabledLines
 * parses it on each call, and RandomLine picks one entry and adds the fixed prefix.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.SacrificeBomb;

/// <summary>
/// Press grab while standing *behind* any enemy and you latch onto them. You get
/// `FinalLineSeconds` more seconds, then a big bomb goes off, everyone nearby gets hurt,
/// and it kills you. Being blasted to pieces hurts the enemy too.
/// </summary>
[BepInPlugin(PluginInfo.Guid, "Sacrifice Bomb", PluginInfo.Version)]
[BepInDependency(PluginInfo.MenuLibGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PluginInfo.RepoLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake and then shared through this static field.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Set in Awake. The other classes log through this static, GameAccess and SacrificeNetwork
    /// included.
    /// </summary>
    internal static ManualLogSource Log;

    // --- config ---
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> PromptRange;
    internal static ConfigEntry<float> BehindAngle;
    internal static ConfigEntry<KeyCode> Key;
    internal static ConfigEntry<int> ExplosionSize;
    internal static ConfigEntry<int> EnemyDamage;
    internal static ConfigEntry<bool> HurtTeammates;
    internal static ConfigEntry<float> FinalLineSeconds;
    internal static ConfigEntry<float> ClingGap;
    internal static ConfigEntry<string> PromptText;
    internal static ConfigEntry<string> FinalLines;

    /// <summary>
    /// Joined with '|' to form the FinalLines default. Duplicates are kept by EnabledLines, so "not
    /// good" appears twice among 13 entries and is picked with odds of 2/13.
    /// </summary>
    internal static string[] DefaultLines = { "...", "hello?", "no", "uh", "what", "it's going out", "not like this",
        "not good", "not good", "i'm in my ", "this isn't what i eas - wait", "hm", "it's gone wrong" };

    /// <summary>
    /// RandomLine prepends this to whichever line it picks.
    /// </summary>
    internal const string FinalLinePrefix = "External malfunction - ";

    void Awake()
    {
        Instance = this;
        Log = Logger;

        Enabled = Config.Bind("Sacrifice", "Enabled", true, "Enabled.");
        PromptRange = Config.Bind("Sacrifice", "PromptRange", 3.5f, "How close an enemy's middle must be to offer the sacrifice (metres).");
        BehindAngle = Config.Bind("Sacrifice", "BehindAngle", 90f, "How far behind the enemy's back you can stand and still offer to sacrifice yourself (degrees).");
        Key = Config.Bind("Sacrifice", "Key", KeyCode.Mouse1, "Hold this to latch onto nearby enemies.");
        ExplosionSize = Config.Bind("Sacrifice", "ExplosionSize", 12, "Base size of the death explosion. It grows with how many were latched on.");
        EnemyDamage = Config.Bind("Sacrifice", "EnemyDamage", 150, "Damage needed to knock down one enemy. The explosion has twice this, so a lone enemy dies to it but heavy ones survive it.");
        HurtTeammates = Config.Bind("Sacrifice", "HurtTeammates", true, "Whether the blast damages other players.");
        FinalLineSeconds = Config.Bind("Sacrifice", "FinalLineSeconds", 10f, "How long before the bomb goes off.");
        ClingGap = Config.Bind("Sacrifice", "ClingGap", 0.08f, "Gap between you and the enemy's back (metres). Latching on *inside* them is what makes the blast destroy them — but too deep and the sight that faces you can't be carried along if the enemy is also moved.");
        PromptText = Config.Bind("Sacrifice", "PromptText", "Hold RMB", "The text presented when you're latched on to an enemy that can be bombed.");
        FinalLines = Config.Bind("Sacrifice", "FinalLines", string.Join("|", DefaultLines), "Lines said in the chat before the bomb goes off. Separate multiple with | - one is picked at random.");

        // Subscribes OnEvent once, so explosion events raised by any client reach this one.
        SacrificeNetwork.Register();

        // The GameObject constructor with a component type attaches a SacrificeController, and its
        // per-frame methods then run on that object.
        new GameObject("SacrificeBomb Controller", typeof(SacrificeController));

        ModdedMenus.Register();

        Log.LogInfo($"{PluginInfo.Guid} {PluginInfo.Version} loaded.");
    }

    /// <summary>
    /// The config string is re-read on every call, so edits take effect the next time a line is
    /// picked. For example, "a| |b " splits into "a", " " and "b ", trims to "a", "" and "b", and
    /// keeps ["a", "b"].
    /// </summary>
    internal static string[] EnabledLines() => FinalLines.Value.Split('|').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();

    internal static string RandomLine()
    {
        string[] lines = EnabledLines();
        // The int overload of Random.Range excludes its upper bound, so the index always falls in
        // 0..Length-1. With no usable lines it returns null, and the caller then sends no chat
        // message.
        return lines.Length == 0 ? null : FinalLinePrefix + lines[UnityEngine.Random.Range(0, lines.Length)].Replace("{name}", " ");
    }
}
