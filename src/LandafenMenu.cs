/*
 * Builds the in-game settings menu. Init puts an open button into the escape and lobby menus,
 * OpenMenu lists every loaded module that has settings in a left sidebar, and OpenModule fills a
 * right page with one control per config entry, chosen by the entry's type. Every control writes
 * through Set or SetBoxed, which skip unchanged values and call LandafenPlugin.MarkConfigChanged
 * so the plugin saves shortly afterwards. The static fields outlive each opening; current
 * remembers the last module viewed so that reopening returns to it.
 */
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Landafen;

internal static class LandafenMenu
{
    static readonly Color Accent = new(1f, 0.55f, 0.1f);
    const string HighlightHex = "#FFB43C";

    static REPOPopupPage sidebar;
    static PatModule current;
    static bool capturingKey;

    /// <summary>
    /// Rebuilt by every OpenMenu and used only to relabel the selected category.
    /// </summary>
    static readonly List<(PatModule module, REPOButton button)> categoryButtons = new();
    /// <summary>
    /// Enum.GetValues repeats a value for every alias name, so Distinct keeps each KeyCode once for
    /// the scan in CaptureKey.
    /// </summary>
    static readonly KeyCode[] AllKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Distinct().ToArray();

    public static void Init()
    {
        // These positions are only a starting point; PlaceNextToMods moves the button beside a
        // "Mods" button when it finds one.
        MenuAPI.AddElementToEscapeMenu(parent => AddOpenButton(parent, new Vector2(126, 65)));
        MenuAPI.AddElementToLobbyMenu(parent => AddOpenButton(parent, new Vector2(152, 60)));
    }

    static void AddOpenButton(Transform parent, Vector2 position)
    {
        var ours = MenuAPI.CreateREPOButton("Landafen", OpenMenu, parent, position);
        LandafenPlugin.Instance.StartCoroutine(PlaceNextToMods(parent, ours));
    }

    static IEnumerator PlaceNextToMods(Transform parent, REPOButton ours)
    {
        // Waits one frame so buttons that other code adds to the same menu exist before the search
        // runs.
        yield return null;
        if (ours == null || parent == null) yield break;

        var mods = parent.GetComponentsInChildren<REPOButton>(true)
            .FirstOrDefault(b => b != ours && b.labelTMP != null &&
                string.Equals(b.labelTMP.text.Trim(), "Mods", StringComparison.OrdinalIgnoreCase));
        if (mods == null) yield break;

        var m = mods.rectTransform.localPosition;
        // Places our button 24 units past the end of the Mods label, on the same row; Mods at
        // x=100 with a label 80 wide puts ours at x=204.
        ours.rectTransform.localPosition = new Vector3(m.x + mods.GetLabelSize().x + 24f, m.y, m.z);
    }
    static void OpenMenu()
    {
        // Clearing first keeps buttons from an earlier opening out of the highlighting.
        categoryButtons.Clear();
        sidebar = MenuAPI.CreateREPOPopupPage("Landafen", REPOPopupPage.PresetSide.Left, false, true, 0f);
        var page = sidebar;

        page.AddElement(parent => MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66, 18)));

        // Modules that failed to load, or that bound no settings, get no category.
        foreach (var module in LandafenPlugin.Modules.Where(m => m.Loaded && m.Entries.Count > 0)) 
        {
            var m = module;
            page.AddElementToScrollView(scrollView =>
            {
                var button = MenuAPI.CreateREPOButton(m.Name, () => OpenModule(m), scrollView, default);
                categoryButtons.Add((m, button));
                return button.rectTransform;
            }, 0f, 0f);
        }

        page.OpenPage(false);

        // Reopens the last module viewed if it is still loaded, otherwise the first listed; with
        // nothing listed, no right page opens.
        var first = current != null && current.Loaded ? current : categoryButtons.Select(c => c.module).FirstOrDefault();
        if (first != null) OpenModule(first);
    }

    static void HighlightCategory()
    {
        foreach (var (mod, button) in categoryButtons)
        {
            if (button == null || button.labelTMP == null) continue;
            // The selected category gets the accent colour and a "> " prefix, and the others get
            // their plain name back.
            button.labelTMP.text = mod == current
                ? "<color=" + HighlightHex + ">> " + mod.Name + "</color>"
                : mod.Name;
        }
    }

    static void OpenModule(PatModule module)
    {
        current = module;
        HighlightCategory();
        // Closes the previous module's page so only one right page sits over the sidebar.
        MenuAPI.CloseAllPagesAddedOnTop();

        var page = MenuAPI.CreateREPOPopupPage(module.Name, REPOPopupPage.PresetSide.Right, false, false, 5f);

        page.AddElement(parent => MenuAPI.CreateREPOButton("Reset To Default", () => ConfirmReset(module), parent, new Vector2(370, 18)));

        // Headings appear only when a module's entries span more than one section; a
        // single-section module gets a flat list.
        bool sectioned = module.Entries.Select(e => module.SectionOf[e]).Distinct().Count() > 1;
        string lastSection = null;
        foreach (var entry in module.Entries)
        {
            string section = module.SectionOf[entry];
            // Entries go in bind order, so a section that is bound again after a different one
            // gets a second heading.
            if (sectioned && section != lastSection)
            {
                lastSection = section;
                string heading = section.ToUpperInvariant();
                // Headings for the first entry's section get no top gap, and every other heading
                // gets 8 units of space from the group above it.
                page.AddElementToScrollView(scrollView => MenuAPI.CreateREPOLabel(heading, scrollView, default).rectTransform,
                    section == module.SectionOf[module.Entries[0]] ? 0f : 8f, 0f);
            }

            var e = entry;
            page.AddElementToScrollView(scrollView => CreateControl(e, scrollView), 0f, 0f);
        }

        page.OpenPage(true);
    }
    static RectTransform CreateControl(ConfigEntryBase entry, Transform parent)
    {
        // The config key is the visible label; only sliders are given the description as a
        // tooltip.
        string label = entry.Definition.Key;
        string tooltip = entry.Description?.Description ?? "";

        if (entry is ConfigEntry<bool> b)
            return MenuAPI.CreateREPOToggle(label, (bool v) => Set(b, v), parent, default, "ON", "OFF", b.Value).rectTransform;

        if (entry is ConfigEntry<int> i)
        {
            var range = entry.Description?.AcceptableValues as AcceptableValueRange<int>;
            // Without a declared range the slider runs from min(0, value) to max(100, 2×value), so
            // a stored 250 gives 0 to 500.
            int min = range?.MinValue ?? Math.Min(0, i.Value);
            int max = range?.MaxValue ?? Math.Max(100, i.Value * 2);
            return MenuAPI.CreateREPOSlider(label, tooltip, (int v) => Set(i, v), parent, default, min, max, i.Value, "", "", REPOSlider.BarBehavior.UpdateWithValue).rectTransform;
        }

        if (entry is ConfigEntry<float> f)
        {
            var range = entry.Description?.AcceptableValues as AcceptableValueRange<float>;
            float min = range?.MinValue ?? Mathf.Min(0f, f.Value);
            float max = range?.MaxValue ?? Mathf.Max(10f, f.Value * 2f);
            float span = max - min;
            // Decimals follow the span: up to 1.5 shows 2, up to 30 shows 1, anything wider shows
            // whole numbers, so 0 to 10 shows one decimal.
            int decimals = span <= 1.5f ? 2 : span <= 30f ? 1 : 0;
            return MenuAPI.CreateREPOSlider(label, tooltip, (float v) => Set(f, v), parent, default, min, max, decimals, f.Value, "", "", REPOSlider.BarBehavior.UpdateWithValue).rectTransform;
        }

        if (entry is ConfigEntry<string> s)
            return MenuAPI.CreateREPOInputField(label, (string v) => Set(s, v), parent, default, true, "", s.Value).rectTransform;

        if (entry is ConfigEntry<KeyCode> key)
            return CreateKeyBinder(key, label, parent);

        var type = entry.SettingType;
        // Any other enum becomes a slider over its member names, and the chosen name is parsed
        // back into an enum value.
        if (type.IsEnum)
        {
            var names = Enum.GetNames(type);
            return MenuAPI.CreateREPOSlider(label, tooltip, (string v) => SetBoxed(entry, Enum.Parse(type, v)),
                parent, names, entry.BoxedValue.ToString(), default, "", "", REPOSlider.BarBehavior.UpdateWithValue).rectTransform;
        }

        // Other setting types are shown only as a read-only "key: value" label.
        return MenuAPI.CreateREPOLabel(string.Format("{0}: {1}", label, entry.BoxedValue), parent, default).rectTransform;
    }

    static RectTransform CreateKeyBinder(ConfigEntry<KeyCode> entry, string label, Transform parent)
    {
        // Declared before it is assigned so that the click lambda can capture the button and
        // relabel it later.
        REPOButton button = null;
        button = MenuAPI.CreateREPOButton(KeyLabel(label, entry.Value), () =>
        {
            // Only one capture runs at a time; clicking another binder meanwhile does nothing.
            if (!capturingKey) LandafenPlugin.Instance.StartCoroutine(CaptureKey(entry, button, label));
        }, parent, default);
        return button.rectTransform;
    }

    static string KeyLabel(string label, KeyCode key) =>
        string.Format("{0}: <color={1}>[{2}]</color>", label, HighlightHex, key);

    static IEnumerator CaptureKey(ConfigEntry<KeyCode> entry, REPOButton button, string label)
    {
        capturingKey = true;
        if (button != null && button.labelTMP != null)
            button.labelTMP.text = label + ": <color=" + HighlightHex + ">press a key... (Esc cancels)</color>";

        // Waits two frames so the click that started the capture has passed before the key scan
        // begins.
        yield return null;
        yield return null;

        // Stops after 10 real seconds, unaffected by time scale, and leaves the binding as it was.
        float giveUpAt = Time.unscaledTime + 10f;
        while (Time.unscaledTime < giveUpAt)
        {
            if (Input.anyKeyDown)
            {
                // The left mouse button is left out so clicking in the menu can't bind it; if
                // anyKeyDown fired only for a key the scan skips, it keeps waiting.
                var pressed = AllKeys.FirstOrDefault(k => k != KeyCode.None && k != KeyCode.Mouse0 && Input.GetKeyDown(k));
                if (pressed == KeyCode.None) { yield return null; continue; }

                // Escape cancels with no change, so Escape itself can never be bound.
                if (pressed != KeyCode.Escape) Set(entry, pressed);
                break;
            }
            yield return null;
        }

        // The label shows the current binding again whether a key was set, the capture was
        // cancelled or it timed out.
        capturingKey = false;
        if (button != null && button.labelTMP != null)
            button.labelTMP.text = KeyLabel(label, entry.Value);
    }

    static void SetBoxed(ConfigEntryBase entry, object value)
    {
        // Equals compares the boxed values by value, so picking the option already set causes no
        // save.
        if (Equals(entry.BoxedValue, value)) return;
        entry.BoxedValue = value;
        LandafenPlugin.MarkConfigChanged();
    }

    static void Set<T>(ConfigEntry<T> entry, T value)
    {
        if (Equals(entry.Value, value)) return;
        entry.Value = value;
        LandafenPlugin.MarkConfigChanged();
    }

    static void ConfirmReset(PatModule module)
    {
        // The reset runs only if the popup is confirmed.
        MenuAPI.OpenPopup("Reset " + module.Name + "?", Accent, "Put all of this mod's settings back to their defaults?", () =>
        {
            foreach (var entry in module.Entries)
                entry.BoxedValue = entry.DefaultValue;
            LandafenPlugin.MarkConfigChanged();
            OpenModule(module);
        }, null);
    }
}
