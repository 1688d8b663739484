/*
 * Binds the Sacrifice Bomb settings for explosion size, enemy damage and whether living players
 * are hurt, then hooks the network handler that spreads the blast. SacrificeNetwork reads these
 * values at explosion time, so changes apply to the next blast.
 */
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Landafen.Core;
using Landafen.SacrificeBomb;

namespace Landafen.SacrificeBomb;

internal static class Plugin
{
    public const string Guid = "SacrificeBomb";
    public const string Name = "Sacrifice Bomb";
    public const string Version = "1.0.0";

    internal static ManualLogSource Log;

    internal static ConfigEntry<int> ExplosionSize;
    internal static ConfigEntry<int> EnemyDamage;
    internal static ConfigEntry<bool> HurtTeammates;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        ExplosionSize = Config.Bind(
            "Bomb",
            "Explosion Size",
            5,
            new ConfigDescription(
                "How big the sacrifice explosion is, from a small firey explosion to a very large one.",
                new AcceptableValueRange<int>(1, 10)));

        EnemyDamage = Config.Bind(
            "Bomb",
            "Enemy Damage",
            50,
            new ConfigDescription(
                "How much damage the explosion deals to enemies caught near a sacrificed player.",
                new AcceptableValueRange<int>(0, 200)));

        // When on, SacrificeNetwork passes 75 to the explosion in place of 0.
        HurtTeammates = Config.Bind(
            "Bomb",
            "Players Also Damaged",
            false,
            "Whether the explosion hurts the players who are still alive as well.");

        // This adds a listener to the Photon client, so every Init call adds another one.
        SacrificeNetwork.Register();
        Log.LogInfo($"Sacrifice Bomb {Version} loaded.");
    }
}
