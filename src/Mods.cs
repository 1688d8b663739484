using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace Landafen
{
    // One per mod: an id (also the name of its old config file), its `public static void Init(ModuleConfig, ManualLogSource)`,
    // patches in the matching namespace, plus Loaded/Entries/SectionOf fields filled in while it loads.
    internal sealed class PatModule
    {
        public readonly string Id;
        public readonly string Name;
        public readonly Action<ModuleConfig, ManualLogSource> Init;
        public bool Loaded;
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        public readonly Dictionary<ConfigEntryBase, string> SectionOf = new Dictionary<ConfigEntryBase, string>();

        public PatModule(string id, string name, Action<ModuleConfig, ManualLogSource> init)
        {
            Id = id; Name = name; Init = init;
        }
    }

    // Registry: add a line here for each mod you convert. Every setting of every module lands in
    // BepInEx/config/Landafen.cfg, each section prefixed with the module's name (so they sort together).
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    public class LandafenPlugin : BaseUnityPlugin
    {
        public const string Guid = "Landafen";   // also the ConfigFile name -> BepInEx/config/Landafen.cfg
        public const string Name = "Landafen";     // also the Harmony id
        public const string Version = "1.0.0";

        internal static readonly List<PatModule> Modules = new List<PatModule>
        {
            new PatModule("LastStand", "Last Stand", Landafen.LastStand.Plugin.Init),
            new PatModule("CartsCrushEnemies", "Carts Crush Enemies", Landafen.CartsCrushEnemies.Plugin.Init),
            new PatModule("SacrificeBomb", "Sacrifice Bomb", Landafen.SacrificeBomb.Plugin.Init),
            new PatModule("MultiplierCart", "Multiplier Cart", Landafen.MultiplierCart.Plugin.Init),
            new PatModule("ShrinkCart", "Shrink Cart", Landafen.ShrinkCart.Plugin.Init),
            new PatModule("FasterStaminaRegen", "Faster Stamina Regen", Landafen.FasterStaminaRegen.Plugin.Init),
            new PatModule("ValuablesInEveryRoom", "Valuables In Every Room", Landafen.ValuablesInEveryRoom.Plugin.Init),
            new PatModule("ExtractionNoHeightLimit", "Extraction No Height Limit", Landafen.ExtractionNoHeightLimit.Plugin.Init),
        };

        internal static LandafenPlugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Instance = this; Log = Logger;
            // Checked before any module binds; the Config.Save below creates the file, so old
            // settings are only ever imported on the first launch.
            bool firstRun = !File.Exists(Config.ConfigFilePath);
            // Stays off for the whole session, so later menu changes reach disk only through
            // MarkConfigChanged or the Save calls here.
            Config.SaveOnConfigSet = false; // every setting set one by one while binding -> write once instead

            var harmony = new Harmony(Name);
            foreach (var module in Modules)
            {
                try
                {
                    // Null on later runs, which makes ModuleConfig.Bind skip the import step.
                    var old = firstRun ? OpenOldConfig(module.Id) : null;
                    // Init runs before patching, so a module's settings are bound before any of
                    // its patches can run. If Init throws, the module is not patched and stays
                    // unloaded, which also hides it from the menu.
                    module.Init(new ModuleConfig(Config, module, old), BepInEx.Logging.Logger.CreateLogSource("Landafen/" + module.Name));
                    PatchModule(harmony, module);
                    // Reached even when single patch classes failed, because PatchModule catches
                    // those itself.
                    module.Loaded = true;
                    if (old != null) Log.LogInfo(module.Name + ": imported your settings from " + module.Id + ".cfg");
                }
                catch (Exception e) { Log.LogError(module.Name + " failed to load and is turned off: " + e); }
            }
            // The one write for every module's binds, including values imported from old files.
            Config.Save();
            LandafenMenu.Init();
            Log.LogInfo(Name + " " + Version + " loaded " + Modules.Count(m => m.Loaded) + "/" + Modules.Count + " mods.");
        }

        private static void PatchModule(Harmony harmony, PatModule module)
        {
            // Exact match: classes in deeper namespaces such as "Landafen.X.Sub" are not picked
            // up.
            string ns = Name + "." + module.Id; // every patch class of module X lives in namespace "Landafen.X"
            foreach (var t in typeof(LandafenPlugin).Assembly.GetTypes()
                         .Where(t => t.Namespace == ns && t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0))
            {
                // Each class is patched on its own, so one failing target doesn't stop the
                // module's other patches.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError(module.Name + ": couldn't apply " + t.Name + " (game update?): " + e.Message); }
            }
        }

        // Only opened on the first run with the shared config, and only while the old file still exists.
        private static ConfigFile OpenOldConfig(string oldGuid)
        {
            string path = Path.Combine(Paths.ConfigPath, oldGuid + ".cfg");
            // Opened with saveOnInit false and never saved, so the user's old file is only read,
            // never rewritten.
            return File.Exists(path) ? new ConfigFile(path, false) { SaveOnConfigSet = false } : null;
        }

        // Checkbox clicks fire a burst of SettingChanged events -> one disk write after 0.5s of quiet.
        private static bool configDirty;
        private static float lastChange;
        internal static void MarkConfigChanged() { configDirty = true; lastChange = Time.unscaledTime; }
        private void Update()
        {
            // Example: clicks at 10.0s and 10.2s give one save just after 10.7s. Unscaled time
            // keeps this working while the game is paused.
            if (configDirty && Time.unscaledTime - lastChange > 0.5f) { configDirty = false; Config.Save(); }
        }
        /// <summary>
        /// Flushes a change made less than 0.5s before quitting.
        /// </summary>
        private void OnApplicationQuit() { if (configDirty) Config.Save(); }
    }

    // Handed to a module; wraps BepInEx's Bind so its saved settings line up with its old config file.
    public sealed class ModuleConfig
    {
        private const string HideFromREPOConfig = "HideREPOConfig";
        private readonly ConfigFile file, old;
        private readonly PatModule module;

        internal ModuleConfig(ConfigFile file, PatModule module, ConfigFile old)
        { this.file = file; this.module = module; this.old = old; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Rebuilt so every entry carries the HideREPOConfig tag. The range is kept, and a null
            // description becomes empty.
            var tagged = new ConfigDescription(description?.Description ?? "", description?.AcceptableValues, HideFromREPOConfig);
            // The section in the shared file becomes, for example, "Valuables In Every Room -
            // General".
            var entry = file.Bind(module.Name + " - " + section, key, defaultValue, tagged);

            if (old != null) // carry over the value the user already has in their old config file
            {
                try
                {
                    // read from their file, but don't write that file any more
                    entry.Value = old.Bind(section, key, defaultValue, new ConfigDescription("", description?.AcceptableValues)).Value;
                }
                catch (Exception e) { LandafenPlugin.Log.LogWarning(module.Name + ": couldn't import '" + key + "': " + e.Message); }
            }

            module.Entries.Add(entry);
            // The unprefixed section is kept for the menu headings.
            module.SectionOf[entry] = section;
            return entry;
        }
    }

    // The in-game menu: one popup holding a back button and one button per mod, then a second page
    // with that mod's settings. Clicking another mod swaps the settings page in place.
    internal static class LandafenMenu
    {
        // The open button is added to the escape and lobby menus, then moved one frame later so it
        // sits right of the "Mods" button.

        private const string HighlightHex = "#FFB43C";
        private static readonly Color Accent = new Color(1f, 0.55f, 0.1f);
        private static readonly List<(PatModule Module, REPOButton Button)> categoryButtons = new List<(PatModule, REPOButton)>();
        private static REPOPopupPage sidebar;
        private static PatModule current;

        public static void Init()
        {
            MenuAPI.AddElementToEscapeMenu(parent => AddOpenButton(parent, new Vector2(126f, 65f)));
            MenuAPI.AddElementToLobbyMenu(parent => AddOpenButton(parent, new Vector2(152f, 60f)));
        }

        private static void AddOpenButton(Transform parent, Vector2 position)
        {
            var button = MenuAPI.CreateREPOButton("Landafen", OpenMenu, parent, position);
            LandafenPlugin.Instance.StartCoroutine(PlaceNextToMods(parent, button));
        }

        private static System.Collections.IEnumerator PlaceNextToMods(Transform parent, REPOButton ours)
        {
            // Waits one frame before searching for the "Mods" button.
            yield return null;
            // Unity's null check also covers objects destroyed during that frame.
            if (ours == null || parent == null) yield break;
            var mods = parent.GetComponentsInChildren<REPOButton>(true)
                .FirstOrDefault(b => b != ours && b.labelTMP != null && string.Equals(b.labelTMP.text.Trim(), "Mods", StringComparison.OrdinalIgnoreCase));
            if (mods == null) yield break;
            var at = mods.rectTransform.localPosition;
            // Puts ours 24 units past the end of the "Mods" label, on the same row.
            ours.rectTransform.localPosition = new Vector3(at.x + mods.GetLabelSize().x + 24f, at.y, at.z);
        }

        private static void OpenMenu()
        {
            // The list is refilled from the new popup's buttons, so entries from an earlier
            // opening don't linger.
            categoryButtons.Clear();
            sidebar = MenuAPI.CreateREPOPopupPage("Landafen", REPOPopupPage.PresetSide.Left, false, true);
            var page = sidebar;

            page.AddElement(parent => MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f)));
            // Modules that failed to load or have no settings get no button.
            foreach (var m in LandafenPlugin.Modules.Where(m => m.Loaded && m.Entries.Count > 0))
            {
                var module = m;
                page.AddElementToScrollView(scrollView =>
                {
                    var button = MenuAPI.CreateREPOButton(module.Name, () => OpenModule(module), scrollView, default(Vector2));
                    categoryButtons.Add((module, button));
                    return button.rectTransform;
                });
            }
            page.OpenPage(false);

            // Reopening shows the last viewed mod. Otherwise it shows the first listed one, and
            // with no buttons no settings page opens.
            var first = current != null && current.Loaded ? current : categoryButtons.Select(c => c.Module).FirstOrDefault();
            if (first != null) OpenModule(first);
        }

        private static void HighlightCategory()
        {
            foreach (var pair in categoryButtons)
            {
                var module = pair.Module; var label = pair.Button;
                if (label == null || label.labelTMP == null) continue;
                // Only the current module gets the colour and "> " prefix. Every other label is
                // reset to its plain name.
                label.labelTMP.text = module == current ? "<color=" + HighlightHex + ">> " + module.Name + "</color>" : module.Name;
            }
        }

        private static void OpenModule(PatModule module)
        {
            current = module;
            HighlightCategory();
            // Closes the previous settings page so the new one replaces it rather than stacking.
            MenuAPI.CloseAllPagesAddedOnTop();

            var page = MenuAPI.CreateREPOPopupPage(module.Name, REPOPopupPage.PresetSide.Right, false, false, 5f);
            page.AddElement(parent => MenuAPI.CreateREPOButton("Reset To Default", () => ConfirmReset(module), parent, new Vector2(370f, 18f)));

            bool sectioned = module.Entries.Select(e => module.SectionOf[e]).Distinct().Count() > 1; // several sections -> label each one
            string lastSection = null;
            foreach (var e in module.Entries)
            {
                var section = module.SectionOf[e];
                // A module that binds sections in an A, B, A order gets the A heading twice.
                if (sectioned && section != lastSection) // entries belonging to one section are added together on purpose
                {
                    lastSection = section;
                    string heading = section.ToUpperInvariant();
                    // Only the first section's heading gets no top gap; later ones are spaced by
                    // 8.
                    page.AddElementToScrollView(sv => MenuAPI.CreateREPOLabel(heading, sv).rectTransform, section == module.SectionOf[module.Entries[0]] ? 0f : 8f);
                }
                var entry = e;
                page.AddElementToScrollView(sv => CreateControl(entry, sv));
            }
            page.OpenPage(true);
        }

        private static RectTransform CreateControl(ConfigEntryBase entry, Transform parent)
        {
            string key = entry.Definition.Key;
            string desc = entry.Description?.Description ?? "";

            switch (entry)
            {
                case ConfigEntry<bool> b:
                    return MenuAPI.CreateREPOToggle(key, v => Set(b, v), parent, default(Vector2), "ON", "OFF", b.Value).rectTransform;

                case ConfigEntry<int> i:
                {
                    var r = i.Description?.AcceptableValues as AcceptableValueRange<int>;
                    // Without a declared range the slider spans min(0, value) to max(100,
                    // 2*value). Example: value 150 gives 0..300, and value -5 gives -5..100.
                    int min = r?.MinValue ?? Math.Min(0, i.Value), max = r?.MaxValue ?? Math.Max(100, i.Value * 2);
                    return MenuAPI.CreateREPOSlider(key, desc, v => Set(i, v), parent, default(Vector2), min, max, i.Value).rectTransform;
                }

                case ConfigEntry<float> f:
                {
                    var r = f.Description?.AcceptableValues as AcceptableValueRange<float>;
                    float min = r?.MinValue ?? Mathf.Min(0, f.Value), max = r?.MaxValue ?? Mathf.Max(10f, f.Value * 2);
                    float range = max - min;
                    // Example: 0..1 gives 2 decimals, 0..10 gives 1, and 0..100 gives 0.
                    int decimals = range <= 1.5f ? 2 : (range <= 30f ? 1 : 0); // finer steps for small ranges, coarser for wide ones
                    return MenuAPI.CreateREPOSlider(key, desc, v => Set(f, v), parent, default(Vector2), min, max, decimals, f.Value).rectTransform;
                }

                case ConfigEntry<string> s:
                    return MenuAPI.CreateREPOInputField(key, v => Set(s, v), parent, default(Vector2), true, "", s.Value).rectTransform;

                default:
                    // Shows the value at the time the page opened. A later change needs the page
                    // reopened.
                    return MenuAPI.CreateREPOLabel(key + ": " + entry.BoxedValue, parent).rectTransform; // enums etc: shown, not editable
            }
        }

        private static void Set<T>(ConfigEntry<T> entry, T value)
        {
            // Controls that report an unchanged value schedule no disk write.
            if (Equals(entry.Value, value)) return;
            entry.Value = value;
            LandafenPlugin.MarkConfigChanged();
        }

        private static void ConfirmReset(PatModule module)
        {
            MenuAPI.OpenPopup("Reset " + module.Name + "?", Accent, "Put all of this mod's settings back to their defaults?", delegate
            {
                // Writes go through BoxedValue, so this works for every entry type, including ones
                // shown only as labels.
                foreach (var e in module.Entries) e.BoxedValue = e.DefaultValue;
                LandafenPlugin.MarkConfigChanged();
                // Rebuilds the page so the controls show the default values.
                OpenModule(module);
            });
        }
    }
}
