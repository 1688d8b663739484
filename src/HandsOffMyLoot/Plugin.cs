/*
 * Holds the log and the config entries the rest of the mod reads, and Init fills them. Init binds
 * every entry under a "Respawn" or "Buyer Owns It" section, then creates one persistent hidden
 * object carrying the network controller and the HUD, and logs a one-line summary. The fields stay
 * null until Init has run, so it must come before any of them is read.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Landafen.HandsOffMyLoot;

/// <summary>
/// Hands Off My Loot - two things.
///
/// Respawn: a player who died can come back while everyone is in the shop or
/// the truck.
///
/// Buyer owns it: what someone bought in the shop is the buyer's - only they can
/// pick it up in the truck until they have grabbed it once, and only they can use
/// an upgrade they bought.
/// </summary>
internal static class Plugin
{
    public const string Name = "Hands Off My Loot";

    /// <summary>
    /// Set by Init; null before that.
    /// </summary>
    internal static ManualLogSource Log = null!;

    // Respawn
    internal static ConfigEntry<bool> RespawnEnabled = null!;   // let dead players back
    /// <summary>
    /// Read on each client, unlike most entries, which the host's value governs.
    /// </summary>
    internal static ConfigEntry<KeyCode> RespawnKey = null!;     // press while dead (your own setting)
    internal static ConfigEntry<float> RespawnSeconds = null!;   // head floats up for this long first
    internal static ConfigEntry<bool> RespawnInShop = null!;     // the shop
    internal static ConfigEntry<bool> RespawnInTruck = null!;    // the truck between levels
    internal static ConfigEntry<int> RespawnHealthPercent = null!; // health you come back with
    internal static ConfigEntry<float> RespawnProtectionSeconds = null!; // can't be hurt for this long after

    // Buyer owns it
    internal static ConfigEntry<bool> OwnershipEnabled = null!;  // who may pick up and use a bought item
    /// <summary>
    /// On (the default): an upgrade someone paid for is usable only by the buyer, even
    /// after it has been picked up. Off: players can hand upgrades to each other.
    /// </summary>
    internal static ConfigEntry<bool> LockUpgrades = null!;
    /// <summary>
    /// The owner's name above items still waiting for them. Your own setting.
    /// </summary>
    internal static ConfigEntry<bool> ShowOwnerTags = null!;

    /// <summary>
    /// Config is bound before the components are added, because AddComponent runs their Awake at
    /// once and their updates read these entries.
    /// </summary>
    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        RespawnEnabled = Config.Bind("Respawn", "Enabled", true,
            "Let dead players respawn in the shop and the truck. The host's setting decides.");
        RespawnKey = Config.Bind("Respawn", "Key", KeyCode.R,
            "Key to press while dead to respawn. Your own setting.");
        // BepInEx clamps a value outside AcceptableValueRange, so this ends up between 2 and 15
        // seconds.
        RespawnSeconds = Config.Bind("Respawn", "Seconds", 5f, new ConfigDescription(
            "How long the respawn takes: the head floats up, then the body comes back. The host's setting decides.",
            new AcceptableValueRange<float>(2f, 15f)));
        RespawnInShop = Config.Bind("Respawn", "In Shop", true,
            "Allow respawning in the shop. The host's setting decides.");
        RespawnInTruck = Config.Bind("Respawn", "In Truck", true,
            "Allow respawning in the truck between levels. The host's setting decides.");
        // The range keeps the percent from 1 to 100, so a respawn never comes back at zero health.
        RespawnHealthPercent = Config.Bind("Respawn", "Health Percent", 100, new ConfigDescription(
            "Health after respawning, as a percent of max health. The host's setting decides.",
            new AcceptableValueRange<int>(1, 100)));
        RespawnProtectionSeconds = Config.Bind("Respawn", "Protection Seconds", 3f, new ConfigDescription(
            "Seconds a respawned player can't be hurt, so nobody can kill them again right away. The host's setting decides.",
            new AcceptableValueRange<float>(0f, 10f)));

        OwnershipEnabled = Config.Bind("Buyer Owns It", "Enabled", true,
            "Items bought in the shop belong to whoever put them in the checkout. In the truck, only that player can pick them up until they've grabbed them once, and only they can use an upgrade. The host's setting decides.");
        LockUpgrades = Config.Bind("Buyer Owns It", "Upgrades Stay With Buyer", true,
            "Only the buyer can use an upgrade they bought, even after they've picked it up. Turn off to let players hand upgrades to each other. The host's setting decides.");
        ShowOwnerTags = Config.Bind("Buyer Owns It", "Show Name Tags", true,
            "Show the owner's name above items that are still waiting for them. Your own setting.");

        // One object carries both components, so they share its lifetime.
        GameObject host = new GameObject("Landafen Hands Off My Loot");
        // DontDestroyOnLoad keeps the object and its components alive across scene loads.
        Object.DontDestroyOnLoad(host);
        // HideAndDontSave keeps it out of the hierarchy view and out of saved scenes.
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<HandsOffMyLootController>();
        host.AddComponent<HandsOffMyLootHud>();

        // With the defaults this logs "Respawn on (R, 5s), buyer owns items on."; the 0.# format
        // prints 5 as "5" and 2.5 as "2.5".
        Log.LogInfo("Respawn "
            + (RespawnEnabled.Value ? $"on ({RespawnKey.Value}, {RespawnSeconds.Value:0.#}s)" : "off")
            + ", buyer owns items " + (OwnershipEnabled.Value ? "on" : "off") + ".");
    }
}
