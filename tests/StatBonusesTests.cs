/*
 * Drives the Stat Bonuses tab through clicks and checks what the plug-in's patches make of it:
 * header texts and slot counts, row values and colours, the chat commands row and prestige clicks
 * send, weapon icon chains and rescans, synergy markers, tab outlines, diagnostic logging and the
 * debounce of duplicate row clicks. Each test starts from Host.StatBonuses, so the panels are
 * built from the HUD data until a test marks a response as ready. Two tests swap a config entry
 * and restore it in finally.
 */
using System.IO;
using BepInEx.Configuration;
using Eclipse.Services;
using Eclipse.Services.CharacterMenu.Tabs;
using Eclipse.Services.HUD;
using StunShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Eclipse.Services.CanvasService;

namespace EclipseFixes.Tests;

[Collection("plugin")]
public class StatBonusesTests
{
    private const string Tab = "StatBonusesTab/", Weapon = Tab + "ModeTabs/WeaponExpertise", Blood = Tab + "ModeTabs/BloodLegacies";
    private const string Prestige = Tab + "Header/EF_PrestigeButton";

    [Fact]
    public void WeaponPanel_IsBuiltFromTheHudDataUntilTheResponseIsReady()
    {
        Transform canvas = Host.StatBonuses();
        // Opening the weapon panel builds it from the HUD data, since no response is ready yet.
        Host.Click(canvas, Weapon);
        Assert.Equal("Sword Lv.50 (50%)", Host.Text(canvas, Tab + "Header/Texts/Name"));
        // Four expertise stats fill four of four slots.
        Assert.Equal("4/4", Host.Text(canvas, Tab + "Header/Texts/Slots"));
        // Physical Power: cap 28 x (1 + 0.1 x prestige 1) x synergy 1.5 x level share 0.5.
        Assert.Equal("Physical Power", Host.Text(canvas, Tab + "Rows/Row6/Name"));
        // 28 x 1.1 = 30.8, x 1.5 = 46.2, x 0.5 = 23.1; cap 28 is cap 6 of Host.Caps.
        Assert.Equal("23.1", Host.Text(canvas, Tab + "Rows/Row6/Value"));
        // Green marks a stat in the class's synergy list; Physical Power is one of BloodKnight's,
        // the stat in Row2 is not.
        Assert.Equal(new Color(0.4f, 1f, 0.4f, 1f), Host.Get<TextMeshProUGUI>(canvas, Tab + "Rows/Row6/Name").color);
        Assert.Equal(new Color(1f, 1f, 1f, 1f), Host.Get<TextMeshProUGUI>(canvas, Tab + "Rows/Row2/Name").color);
        // Moves the clock past any earlier click, so this row click is not taken as a duplicate.
        Time.Advance(1f);
        // Rows count from 0 and stat numbers from 1, so Row6 sends stat 7.
        Assert.Contains("[chat] .wep cst Sword 7", Host.Click(canvas, Tab + "Rows/Row6"));

        DataService._weaponStatBonusData = new DataService.WeaponStatBonusData { WeaponType = "Axe", Level = 10, Progress = 0.2f, SelectedStats = { "MaxHealth" } };
        // Once the response is ready its data wins over the HUD: level 10, progress 0.2 shown as
        // 20%, and one selected stat gives 1/4.
        DataService._statBonusDataReady = true;
        Host.Click(canvas, Weapon);
        Assert.Equal("Axe Lv.10 (20%)", Host.Text(canvas, Tab + "Header/Texts/Name"));
        Assert.Equal("1/4", Host.Text(canvas, Tab + "Header/Texts/Slots"));
    }

    [Fact]
    public void WeaponIcons_ChainsAreAddedAndHeadedByTheBestGameSpriteUntilAStunlockIconIsFound()
    {
        Assert.Contains("Poneti_Icon_Dagger_v2_01", StatBonusesTab.WeaponTypeIconSpriteNames["Daggers"]);
        Assert.Contains("MobLevel_Skull", StatBonusesTab.BloodTypeIconSpriteNames["VBlood"]);
        // This sprite exists before the tab is built, so the first rescan can find it.
        new Sprite { name = "FantasyIcon_Spear_03" };
        Transform canvas = Host.StatBonuses();
        Host.Player(weapon: "Spear");
        Image icon = Host.Get<Image>(canvas, Tab + "Header/Icon");
        // Moves past the rescan cooldown so this click rescans for sprites.
        Time.Advance(31f);
        Host.Click(canvas, Weapon);
        // The plug-in puts its own name at the head of the Spear chain, while the icon shows the
        // best game sprite that exists.
        Assert.Equal("EclipseFixes_Spear", StatBonusesTab.WeaponTypeIconSpriteNames["Spear"][0]);
        Assert.Equal("FantasyIcon_Spear_03", icon.sprite.name);

        new Sprite { name = "Stunlock_Icon_IronSpear" };
        Host.Click(canvas, Weapon);
        // The Stunlock icon exists now, but no rescan is due yet.
        Assert.Equal("FantasyIcon_Spear_03", icon.sprite.name); // inside the rescan cooldown
        Time.Advance(31f);
        Host.Click(canvas, Weapon);
        // After the cooldown the rescan finds the Stunlock icon and it replaces the fallback.
        Assert.Equal("Stunlock_Icon_IronSpear", icon.sprite.name);

        ConfigEntry<bool> iconsOn = EclipseFixesPlugin.CfgIcons;
        string cfg = Path.Combine(Path.GetTempPath(), "icons-off.cfg");
        File.WriteAllText(cfg, "[Features]\nWeaponIcons = false\n");
        // With WeaponIcons off, the Axe chain gains no plug-in entry and a new Stunlock icon is
        // not applied.
        EclipseFixesPlugin.CfgIcons = new ConfigFile(cfg).Bind("Features", "WeaponIcons", true, "off");
        try
        {
            new Sprite { name = "Stunlock_Icon_IronAxe" };
            Host.Player(weapon: "Axe");
            Time.Advance(31f);
            Host.Click(canvas, Weapon);
            Assert.DoesNotContain("EclipseFixes_Axe", StatBonusesTab.WeaponTypeIconSpriteNames["Axe"]);
            Assert.NotEqual("Stunlock_Icon_IronAxe", icon.sprite?.name);
        }
        finally { EclipseFixesPlugin.CfgIcons = iconsOn; }
    }

    [Fact]
    public void BloodLegacies_AllowFourChoices()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Blood);
        Assert.Equal("Rogue Lv.40 (25%)", Host.Text(canvas, Tab + "Header/Texts/Name"));
        // The legacy data holds DamageReduction with None and 0 after it; the placeholders are
        // dropped, so one of four slots is filled.
        Assert.Equal("1/4", Host.Text(canvas, Tab + "Header/Texts/Slots"));
    }

    [Fact]
    public void SynergyMarker_MarksScaledStatsOfTheOpenPanelAndHidesAtTimesOne()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Weapon);
        // Physical Power gets a marker with its synergy multiplier, 1.5.
        Transform powerMarker = Host.Find(canvas, Tab + "Rows/Row6/SynergyMarker");
        Assert.True(powerMarker.gameObject.activeSelf);
        Assert.Equal("×1.5", powerMarker.GetComponent<TextMeshProUGUI>().text);
        // A row whose stat has no synergy in the open panel gets no marker object at all.
        Assert.Null(Host.Find(canvas, Tab + "Rows/Row1/SynergyMarker"));

        Host.Click(canvas, Blood); // row 1 is Damage Reduction now, row 6 Spell Cooldown Recovery Rate (x1)
        Assert.True(Host.Find(canvas, Tab + "Rows/Row1/SynergyMarker").gameObject.activeSelf);
        // The marker of a stat scaled by 1 is hidden, not removed.
        Assert.False(powerMarker.gameObject.activeSelf);
    }

    [Fact]
    public void PrestigeButton_SendsThePrestigeCommandOfTheOpenPanel()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Weapon);
        // The prestige type is the weapon name with "Expertise" added in the weapon panel.
        Assert.Contains("[chat] .prestige me SwordExpertise", Host.Click(canvas, Prestige));
        Host.Click(canvas, Blood);
        // In the legacy panel it is the legacy name with "Legacy" added.
        Assert.Contains("[chat] .prestige me RogueLegacy", Host.Click(canvas, Prestige));
    }

    [Fact]
    public void PrestigeButton_FallsBackToTheResponseThenTheLastSynthesizedTypeAndIgnoresOtherModes()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Weapon);
        // With the HUD's expertise type empty, the button falls back to the response's weapon
        // type, Axe.
        DataHUD._expertiseType = "";
        DataService._weaponStatBonusData = new DataService.WeaponStatBonusData { WeaponType = "Axe" };
        Assert.Contains("[chat] .prestige me AxeExpertise", Host.Click(canvas, Prestige));
        DataService._weaponStatBonusData = null;
        // With no response either, it uses Sword, the type last used to build the panel.
        Assert.Contains("[chat] .prestige me SwordExpertise", Host.Click(canvas, Prestige));

        Host.Click(canvas, Tab + "ModeTabs/Class");
        string log = Host.Click(canvas, Prestige);
        // Only the weapon and legacy panels have a prestige command; in Class mode the click is
        // logged and nothing is sent.
        Assert.Contains("click ignored: mode=Class", log);
        Assert.DoesNotContain("[chat]", log);
    }

    [Fact]
    public void TabGlow_OutlinesTheSelectedModeTabAndSubTab()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Blood);
        // The selected mode tab's outline is thickened to 3 and tinted red.
        Assert.Equal(new Vector2(3f, -3f), Host.Get<Outline>(canvas, Blood).effectDistance);
        Assert.Equal(new Color(1f, 0.22f, 0.24f, 1f), Host.Get<Outline>(canvas, Blood).effectColor);
        // The unselected tab keeps the default distance of 1.
        Assert.Equal(new Vector2(1f, -1f), Host.Get<Outline>(canvas, Weapon).effectDistance);
        Assert.True(Host.Get<SimpleStunButton>(canvas, Blood).ForceHighlight);
        Assert.False(Host.Get<SimpleStunButton>(canvas, Weapon).ForceHighlight);

        new ProgressionTab(canvas);
        Host.Click(canvas, "ProgressionTab/SubTabs/Legacies");
        Assert.True(Host.Get<Outline>(canvas, "ProgressionTab/SubTabs/Legacies").enabled);
        // A sub-tab gets its outline only when first selected.
        Assert.Null(Host.Get<Outline>(canvas, "ProgressionTab/SubTabs/Stats"));
        Host.Click(canvas, "ProgressionTab/SubTabs/Stats");
        // Selecting another sub-tab switches the old outline off instead of removing it.
        Assert.False(Host.Get<Outline>(canvas, "ProgressionTab/SubTabs/Legacies").enabled);
        Assert.True(Host.Get<SimpleStunButton>(canvas, "ProgressionTab/SubTabs/Stats").ForceHighlight);
    }

    [Fact]
    public void Diagnostics_LogClicksCommandsAndPayloadsAndGiveAButtonlessRowOne()
    {
        Transform canvas = Host.StatBonuses();
        // One HUD update runs before any click.
        new HudUpdateManager(canvas).Update();
        Host.Click(canvas, Weapon);
        Time.Advance(1f);
        string log = Host.Click(canvas, Tab + "Rows/Row6");
        // Diagnostics log the row click with its stat number and the exact command handed to
        // SendCommand.
        Assert.Contains("[ClickDiag] row click: stat=7", log);
        Assert.Contains("[ClickDiag] Quips.SendCommand: .wep cst Sword 7", log);

        // Removing Row0's button leaves it unclickable until the panel is rebuilt.
        Object.Destroy(Host.Get<SimpleStunButton>(canvas, Tab + "Rows/Row0"));
        // Reopening the panel adds a button back to Row0 and subscribes it.
        Assert.Contains("fallback: added SimpleStunButton to Row0 and subscribed", Host.Click(canvas, Weapon));
        Assert.Contains("[chat] .wep cst Sword 1", Host.Click(canvas, Tab + "Rows/Row0"));
        Host.Click(canvas, Blood);
        // The re-added button follows the open panel, so in the legacy panel it sends the legacy
        // command for stat 1.
        Assert.Contains("[chat] .bl cst Rogue 1", Host.Click(canvas, Tab + "Rows/Row0"));

        log = Host.Capture(() => Host.Config(Host.SplitCaps));
        Host.Config();
        // The logged fields are the split halves 10,50 and 13,50, so this log sees the data before
        // the caps are glued back.
        Assert.Contains("[WireDiag] ParseConfigData: 0.1,1.5,100,100,100,50,20,1,0,10,50,13,50,16,50,", log);
    }

    [Fact]
    public void RowClick_ADuplicateInsideTheDebounceWindowIsDropped()
    {
        Transform canvas = Host.StatBonuses();
        Host.Click(canvas, Weapon);
        Time.Advance(1f);
        // Row7 sends stat 8.
        Assert.Contains("[chat] .wep cst Sword 8", Host.Click(canvas, Tab + "Rows/Row7"));
        string again = Host.Click(canvas, Tab + "Rows/Row7");
        // The same row clicked again at the same moment is dropped and logged.
        Assert.Contains("debounced duplicate click", again);
        Assert.DoesNotContain("[chat]", again);
        // A different row is not held back by the previous row's debounce.
        Assert.Contains("[chat] .wep cst Sword 9", Host.Click(canvas, Tab + "Rows/Row8"));
        Time.Advance(0.4f);
        // With 0.4 s between them the repeat counts as a new click, so the window is shorter than
        // that.
        Assert.Contains("[chat] .wep cst Sword 8", Host.Click(canvas, Tab + "Rows/Row7"));
    }
}
