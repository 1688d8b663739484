/*
 * The core: loading, the shared config file with its first-run import, debounced saving, the
 * settings menu and the start; and Faster Stamina Regen, the module that came with it.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using StandIn;
using UnityEngine;
using Xunit;
using Stamina = Landafen.FasterStaminaRegen.Plugin;

namespace Landafen.Tests;

/// <summary>
/// Shares the "Plugin" collection, so it runs serially with the other classes that change the
/// shared config and menus.
/// </summary>
[Collection("Plugin")]
public class CoreTests
{
    /// <summary>
    /// Counts occurrences by splitting: "aXbXc".Split("X") gives 3 parts, which means 2
    /// occurrences.
    /// </summary>
    static int Count(string text, string part) => text.Split(part).Length - 1;

    // Opens the settings menu from the escape menu and shows the given module's page.
    static (REPOPopupPage sidebar, REPOPopupPage page) OpenModulePage(string module)
    {
        var menu = Menus.OpenEscapeMenu();
        Menus.Find<REPOButton>(menu, "Landafen").Click();
        var sidebar = Menus.OpenPages.First(p => p.headerText == "Landafen");
        Menus.Find<REPOButton>(sidebar.transform, module).Click();
        // The module's page is the last one opened, after the sidebar.
        return (sidebar, Menus.OpenPages.Last());
    }

    static T Control<T>(REPOPopupPage page, string label) where T : REPOElement => Menus.Find<T>(page.transform, label);

    [Fact]
    public void LoadingRunsEachModuleAndPatchesItsNamespace()
    {
        int n = LandafenPlugin.Modules.Count;
        // n/n means every module in the list loaded.
        Assert.True(PluginFixture.Log.Has("[Info   :Landafen] Landafen 1.3.0 loaded " + n + "/" + n + " mods."));
        Assert.True(PluginFixture.Log.Has(":Landafen/Faster Stamina Regen] Faster Stamina Regen 1.0.0 loaded."));
        Assert.All(LandafenPlugin.Modules, m => Assert.True(m.Loaded, m.Name));

        var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerController), "Update")).Prefixes;
        // Exactly one prefix owned by Landafen sits on PlayerController.Update.
        Assert.Single(prefixes, p => p.owner == "Landafen");

        string text = PluginFixture.ConfigText();
        Assert.Equal(1, Count(text, "[Faster Stamina Regen - General]"));
        // The section runs up to the next line that starts with "[", and each key must appear in
        // it exactly once.
        string section = text.Split("[Faster Stamina Regen - General]")[1].Split("\n[")[0];
        foreach (var key in new[] { "Enabled = ", "Regen Speed Multiplier = ", "Regen Delay Seconds = " })
            Assert.Equal(1, Count(section, key));
    }

    [Fact]
    public void FirstRunImportsTheOldFileAndLeavesItAlone()
    {
        Assert.True(PluginFixture.Log.Has("Faster Stamina Regen: imported your settings from FasterStaminaRegen.cfg"));
        // The imported values are the old file's 4 and 0.5. The old file itself stays
        // byte-for-byte the same.
        Assert.Equal(4f, Stamina.RegenMultiplier.Value);
        Assert.Equal(0.5f, Stamina.RegenDelay.Value);
        Assert.Equal(PluginFixture.OldStaminaText, File.ReadAllText(PluginFixture.OldStaminaConfig));
    }

    [Fact]
    public void TheStartLoadsAndImportsOnlyOnItsFirstRun()
    {
        // The start runs against a separate game folder that holds only the old config file.
        string game = Path.Combine(PluginFixture.GameFolder, "start");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "FasterStaminaRegen.cfg"), "[General]\nRegen Speed Multiplier = 4\n");

        var (exit, output) = PluginFixture.RunStart(game);
        Assert.Equal(0, exit);
        int n = LandafenPlugin.Modules.Count;
        Assert.Contains("Landafen 1.3.0 loaded " + n + "/" + n + " mods.", output);
        Assert.Contains("imported your settings from FasterStaminaRegen.cfg", output);
        Assert.Contains("Regen Speed Multiplier = 4", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "Landafen.cfg")));

        (exit, output) = PluginFixture.RunStart(game);
        Assert.Equal(0, exit);
        // The second start finds the shared file already there and imports nothing.
        Assert.DoesNotContain("imported", output);
    }

    [Fact]
    public void MenuChangesAreSavedOnceQuietOrAtQuit()
    {
        var (sidebar, page) = OpenModulePage("Faster Stamina Regen");
        var slider = Control<REPOSlider>(page, "Regen Speed Multiplier");

        slider.SetValue(5f);
        Engine.RunSeconds(0.3f);
        slider.SetValue(6f);
        Engine.RunSeconds(0.3f);
        // 0.6 s after the first change but only 0.3 s after the second: nothing written yet.
        Assert.Contains("Regen Speed Multiplier = 4", PluginFixture.ConfigText());
        Engine.RunSeconds(0.3f);
        // The write comes between 0.3 s and 0.6 s after the last change, so a single write carries
        // 6.
        Assert.Contains("Regen Speed Multiplier = 6", PluginFixture.ConfigText());
        var written = File.GetLastWriteTimeUtc(PluginFixture.ConfigPath);
        Engine.RunSeconds(1f);
        // Nothing more is written while the settings stay unchanged.
        Assert.Equal(written, File.GetLastWriteTimeUtc(PluginFixture.ConfigPath));

        slider.SetValue(7f);
        // Quitting writes a pending change without waiting for the quiet period.
        Engine.Quit();
        Assert.Contains("Regen Speed Multiplier = 7", PluginFixture.ConfigText());

        // The value is put back to 4 and given time to save, so later tests read the usual config.
        slider.SetValue(4f);
        Engine.RunSeconds(0.6f);
        sidebar.ClosePage(true);
    }

    [Fact]
    public void TheLandafenButtonSitsBesideAnotherModsButton()
    {
        var escape = Menus.OpenEscapeMenu();
        var mods = Menus.Find<REPOButton>(escape, "Mods");
        var ours = Menus.Find<REPOButton>(escape, "Landafen");
        // The button starts at (126, 65). After a frame, it moves to 24 units past the end of the
        // Mods button's label, which sits at x = 100.
        Assert.Equal(new Vector3(126, 65, 0), ours.rectTransform.localPosition);
        Engine.Frame();
        Assert.Equal(new Vector3(100 + mods.GetLabelSize().x + 24, 65, 0), ours.rectTransform.localPosition);

        var lobby = Menus.OpenLobbyMenu(withModsButton: false);
        Engine.Frame();
        // Without a Mods button, the lobby places it at (152, 60).
        Assert.Equal(new Vector3(152, 60, 0), Menus.Find<REPOButton>(lobby, "Landafen").rectTransform.localPosition);
        UnityEngine.Object.Destroy(escape.gameObject);
        UnityEngine.Object.Destroy(lobby.gameObject);
    }

    [Fact]
    public void TheMenuListsModulesAndShowsOneControlPerEntry()
    {
        var (sidebar, page) = OpenModulePage("Faster Stamina Regen");
        Assert.Equal(REPOPopupPage.PresetSide.Left, sidebar.presetSide);
        Assert.NotNull(Control<REPOButton>(sidebar, "Back"));
        var listed = sidebar.scrollElements.Select(e => e.element.GetComponent<REPOButton>()).ToList();
        // The sidebar lists, in order, the modules that loaded and have entries. The orange "> "
        // marker is stripped before comparing.
        Assert.Equal(LandafenPlugin.Modules.Where(m => m.Loaded && m.Entries.Count > 0).Select(m => m.Name),
            listed.Select(b => b.labelTMP.text.Replace("<color=#FFB43C>> ", "").Replace("</color>", "")));
        Assert.Contains(listed, b => b.labelTMP.text == "<color=#FFB43C>> Faster Stamina Regen</color>");

        Assert.Equal("Faster Stamina Regen", page.headerText);
        Assert.Equal(new[] { "Enabled", "Regen Speed Multiplier", "Regen Delay Seconds" },
            page.scrollElements.Select(e => e.element.GetComponent<REPOElement>().labelTMP.text));
        var toggle = Control<REPOToggle>(page, "Enabled");
        Assert.Equal(("ON", "OFF", true), (toggle.leftButtonText, toggle.rightButtonText, toggle.state));
        var multiplier = Control<REPOSlider>(page, "Regen Speed Multiplier");
        // The multiplier runs from 1 to 10 with one decimal and shows the imported 4.
        Assert.Equal((1f, 10f, 1, 4f), (multiplier.min, multiplier.max, multiplier.precision, multiplier.value));

        // A toggle change reaches the setting at once.
        toggle.SetState(false);
        Assert.False(Stamina.Enabled.Value);
        toggle.SetState(true);

        // Reopening the menu returns to the module viewed last.
        sidebar.ClosePage(true);
        Menus.Find<REPOButton>(Menus.OpenEscapeMenu(), "Landafen").Click();
        Assert.Equal("Faster Stamina Regen", Menus.OpenPages.Last().headerText);
        Menus.OpenPages.First().ClosePage(true);
    }

    [Fact]
    public void ControlsFollowTheEntryTypeUnderSectionHeadings()
    {
        var (sidebar, page) = OpenModulePage("Sacrifice Bomb");
        var headings = page.scrollElements.Where(e => e.element.GetComponent<REPOLabel>() != null)
            .Select(e => (e.element.GetComponent<REPOLabel>().labelTMP.text, e.topPadding));
        // The first heading has no top padding, and the ones after it have 8.
        Assert.Equal(new[] { ("GENERAL", 0f), ("LAST WORDS", 8f), ("EXPLOSION", 8f) }, headings);

        // Decimals follow the span: 0 to 1 shows two, 30 to 270 none.
        Assert.Equal(2, Control<REPOSlider>(page, "Cling Gap").precision);
        Assert.Equal(0, Control<REPOSlider>(page, "Behind Angle").precision);
        // The span from 10 to 5000 gives no decimals.
        var damage = Control<REPOSlider>(page, "Enemy Damage");
        Assert.Equal((10f, 5000f, 0), (damage.min, damage.max, damage.precision));

        // The text is taken when it is submitted.
        var prompt = Control<REPOInputField>(page, "Prompt Text");
        prompt.Type("HOLD E");
        Assert.Equal("[E] SACRIFICE YOURSELF", SacrificeBomb.Plugin.PromptText.Value);
        prompt.Submit();
        Assert.Equal("HOLD E", SacrificeBomb.Plugin.PromptText.Value);
        // The default is put back so later tests see the usual prompt.
        SacrificeBomb.Plugin.PromptText.Value = "[E] SACRIFICE YOURSELF";
        sidebar.ClosePage(true);
    }

    [Fact]
    public void ResetToDefaultOnlyWhenConfirmed()
    {
        var (sidebar, page) = OpenModulePage("Faster Stamina Regen");
        Control<REPOSlider>(page, "Regen Delay Seconds").SetValue(2f);

        Control<REPOButton>(page, "Reset To Default").Click();
        Assert.Equal("Reset Faster Stamina Regen?", Menus.PopupHeader);
        Menus.AnswerPopup(confirm: false);
        // Declining leaves the delay at the 2 it was set to.
        Assert.Equal(2f, Stamina.RegenDelay.Value);

        Control<REPOButton>(page, "Reset To Default").Click();
        Menus.AnswerPopup(confirm: true);
        // Confirming restores both defaults: a delay of 0.5 and a multiplier of 2, replacing the
        // imported 4.
        Assert.Equal((0.5f, 2f), (Stamina.RegenDelay.Value, Stamina.RegenMultiplier.Value));
        var rebuilt = Menus.OpenPages.Last();
        // After a reset the page is built afresh, and its slider shows 2.
        Assert.NotSame(page, rebuilt);
        Assert.Equal(2f, Control<REPOSlider>(rebuilt, "Regen Speed Multiplier").value);

        Stamina.RegenMultiplier.Value = 4f;
        sidebar.ClosePage(true);
    }

    /// <summary>
    /// Reads and writes the controller's private recharge fields directly.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerController, float> Amount = AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");
    static readonly AccessTools.FieldRef<PlayerController, float> Delay = AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeTime");

    [Fact]
    public void StaminaRegenScalesTheControllersOwnValues()
    {
        var first = new GameObject("Player").AddComponent<PlayerController>();
        Engine.Frame();
        // The first frame scales the controller's own amount of 2 by 4 to get 8, and sets the
        // delay to 0.5.
        Assert.Equal((2f * 4f, 0.5f), (Amount(first), Delay(first)));
        Engine.Frame();
        // The next frame leaves it at 8, so the scaling is not applied again.
        Assert.Equal(8f, Amount(first));

        Stamina.Enabled.Value = false;
        Engine.Frame();
        // Disabling the module restores the original 2 and 1.
        Assert.Equal((2f, 1f), (Amount(first), Delay(first)));
        Stamina.Enabled.Value = true;
        UnityEngine.Object.Destroy(first.gameObject);
        Engine.Frame();

        var second = new GameObject("Player").AddComponent<PlayerController>();
        Amount(second) = 3f;
        Engine.Frame();
        // Changing the amount to 3 before the first frame gives 3 × 4 = 12, so the scaling works
        // from whatever value the controller holds.
        Assert.Equal(12f, Amount(second));
        UnityEngine.Object.Destroy(second.gameObject);
        Engine.Frame();
    }
}
