/*
 * Holds per-module settings. PatModule carries a module's id, display name, Init callback, load
 * state and the entries it bound, and ModuleConfig is what that Init receives to bind them. Each
 * Bind writes into the shared file under "<module name> - <section>", copies a value from the old
 * standalone file when one was opened, and records the entry and its section for the menu to read.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace Landafen;

internal sealed class PatModule
{
    public readonly string Id;
    public readonly string Name;
    public readonly Action<ModuleConfig, ManualLogSource> Init;
    /// <summary>
    /// Set by the plugin only after Init and patching succeed.
    /// </summary>
    public bool Loaded;

    /// <summary>
    /// Kept in bind order, which the menu follows when it lists controls and when it resets them.
    /// </summary>
    public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
    // Which section each entry was bound under, so the menu can put a heading between them.
    public readonly Dictionary<ConfigEntryBase, string> SectionOf = new Dictionary<ConfigEntryBase, string>();

    public PatModule(string id, string name, Action<ModuleConfig, ManualLogSource> init)
    {
        Id = id;
        Name = name;
        Init = init;
    }
}

/// <summary>
/// The config the mods bind their settings through; every entry lands in the shared
/// config file under the mod's name and is listed for the mod's menu page.
/// </summary>
public sealed class ModuleConfig
{
    // Tag that keeps these entries out of REPOConfig's own menu.
    const string HideFromREPOConfig = "HideREPOConfig";

    readonly ConfigFile file;
    readonly ConfigFile old;
    readonly PatModule module;

    internal ModuleConfig(ConfigFile file, PatModule module, ConfigFile old)
    {
        this.file = file;
        this.module = module;
        this.old = old;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // Rebuilt to keep only the text and the acceptable values; any tags the caller gave are
        // replaced by the hide tag, and a null description becomes empty text.
        var wanted = new ConfigDescription(description?.Description ?? "", description?.AcceptableValues, HideFromREPOConfig);
        // Section "General" of module "Last Stand" is stored under "Last Stand - General".
        var entry = file.Bind(module.Name + " - " + section, key, defaultValue, wanted);

        // Imported only when an old config was found on the first run; after that the
        // new config file is the source of truth.
        if (old != null)
        {
            try
            {
                // The old file uses the bare section name; binding there with the same default
                // returns the default when the old key is missing, so an absent key imports the
                // default.
                entry.Value = old.Bind(section, key, defaultValue, new ConfigDescription("", description?.AcceptableValues)).Value;
            }
            catch (Exception e)
            {
                // An old value that no longer fits (an enum that changed, say) shouldn't cost the new default for the rest of the run.
                LandafenPlugin.Log.LogWarning(module.Name + ": couldn't import '" + key + "': " + e.Message);
            }
        }

        module.Entries.Add(entry);
        module.SectionOf[entry] = section;

        return entry;
    }
}
