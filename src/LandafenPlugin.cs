/*
 * Plugin entry point. Awake sets Instance and Log, which the menu and ModuleConfig rely on, then
 * runs each module's Init with a ModuleConfig bound to this plugin's config file, applies that
 * module's Harmony patches and marks it Loaded; after that it saves once and registers the menu.
 * Saving on every set is off, so later changes are flagged by MarkConfigChanged and written by
 * Update after half a second with no further changes, or on quit.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace Landafen;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public class LandafenPlugin : BaseUnityPlugin
{
    public const string Guid = "Landafen";
    public const string Name = "Landafen";
    public const string Version = "1.3.0";

    internal static LandafenPlugin Instance;
    internal static ManualLogSource Log;

    /// <summary>
    /// This order is both the load order and the menu's category order; Id names the namespace that
    /// holds a module's patches as well as the old standalone config file.
    /// </summary>
    internal static readonly List<PatModule> Modules =
    [
        new PatModule("LastStand", "Last Stand", LastStand.Plugin.Init),
        new PatModule("CartsCrushEnemies", "Carts Crush Enemies", CartsCrushEnemies.Plugin.Init),
        new PatModule("SacrificeBomb", "Sacrifice Bomb", SacrificeBomb.Plugin.Init),
        new PatModule("MultiplierCart", "Multiplier Cart", MultiplierCart.Plugin.Init),
        new PatModule("ShrinkCart", "Shrink Cart", ShrinkCart.Plugin.Init),
        new PatModule("FasterStaminaRegen", "Faster Stamina Regen", FasterStaminaRegen.Plugin.Init),
        new PatModule("ValuablesInEveryRoom", "Valuables In Every Room", ValuablesInEveryRoom.Plugin.Init),
        new PatModule("ExtractionNoHeightLimit", "Extraction No Height Limit", ExtractionNoHeightLimit.Plugin.Init),
        new PatModule("ExtractionEnemyWaves", "Extraction Enemy Waves", ExtractionEnemyWaves.Plugin.Init),
        new PatModule("ValuableDoors", "Valuable Doors", ValuableDoors.Plugin.Init),
        new PatModule("HandsOffMyLoot", "Hands Off My Loot", HandsOffMyLoot.Plugin.Init),
        new PatModule("ArenaModes", "Arena Modes", ArenaModes.Plugin.Init),
        new PatModule("OpenLobby", "Open Lobby", OpenLobby.Plugin.Init),
        new PatModule("Diagnostics", "Diagnostics", Diagnostics.Plugin.Init),
    ];
    static bool configDirty;
    static float lastChange;

    void Awake()
    {
        Instance = this;
        Log = base.Logger;

        // Checked before anything is bound or saved, so a missing file means this is the first
        // run.
        bool firstRun = !File.Exists(Config.ConfigFilePath);

        // Hundreds of writes during init (one per config entry) would hammer the disk;
        // a dirty flag persisted a moment later does the same job.
        Config.SaveOnConfigSet = false;

        // One Harmony instance, under the plugin's id, patches for every module.
        var harmony = new Harmony(Guid);

        foreach (var module in Modules)
        {
            try
            {
                // On the first run the settings of the old standalone mods are carried over.
                ConfigFile old = firstRun ? OpenOldConfig(module.Id) : null;

                // Each module logs under its own source, "Landafen/<module name>".
                module.Init(new ModuleConfig(Config, module, old), BepInEx.Logging.Logger.CreateLogSource(Name + "/" + module.Name));
                PatchModule(harmony, module);
                // Set only after Init and patching both return, so a module whose Init throws is
                // left out of the menu; any entries it bound before throwing stay in the config
                // file.
                module.Loaded = true;

                if (old != null) Log.LogInfo(module.Name + ": imported your settings from " + module.Id + ".cfg");
            }
            catch (Exception e)
            {
                // One broken mod must not take the others with it.
                Log.LogError(string.Format("{0} failed to load and is turned off: {1}", module.Name, e));
            }
        }

        // A single write covers every entry bound during init, imported values included.
        Config.Save();
        LandafenMenu.Init();

        Log.LogInfo(string.Format("{0} {1} loaded {2}/{3} mods.", Name, Version, Modules.Count(m => m.Loaded), Modules.Count));
    }

    // Applies only the patch classes in the module's own namespace.
    static void PatchModule(Harmony harmony, PatModule module)
    {
        string ns = "Landafen." + module.Id;

        foreach (var type in typeof(LandafenPlugin).Assembly.GetTypes())
        {
            // Only types marked [HarmonyPatch] whose namespace is exactly Landafen.<Id> are
            // patched, so types in deeper namespaces are skipped.
            if (type.Namespace != ns || !type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Any())
                continue;

            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                // A lost patch is one button not working; throwing would cost the
                // whole mod, including patches that did apply.
                Log.LogError(module.Name + ": couldn't apply " + type.Name + " (game update?): " + e.Message);
            }
        }
    }

    static ConfigFile OpenOldConfig(string oldGuid)
    {
        string path = Path.Combine(Paths.ConfigPath, oldGuid + ".cfg");
        if (!File.Exists(path)) return null;
        // With both save options off, the old file is only read and never written back.
        return new ConfigFile(path, saveOnInit: false) { SaveOnConfigSet = false };
    }

    internal static void MarkConfigChanged()
    {
        configDirty = true;
        // Each new change pushes the save later; the unscaled clock keeps saving on time even when
        // the game's time scale is paused.
        lastChange = Time.unscaledTime;
    }

    void Update()
    {
        // Saves once half a second has passed since the last change, so dragging a slider without
        // stopping leads to a single save after it stops.
        if (configDirty && Time.unscaledTime - lastChange > 0.5f)
        {
            configDirty = false;
            Config.Save();
        }
    }

    void OnApplicationQuit()
    {
        // Quitting right after a change would otherwise eat it.
        if (configDirty) Config.Save();
    }
}
