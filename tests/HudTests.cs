/*
 * Checks the HUD and DataService behaviour the loaded plug-in adds: a fourth bonus stat line on
 * the HUD, a Diag4 dump that appears once, bonus-stat lists stripped of placeholders, caps split
 * by a comma locale glued back together, a profession icon found by a later rescan, and a
 * character menu that hides the familiar tabs. Tests run against the shared static data that Host
 * sets.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Eclipse.Services;
using Eclipse.Services.HUD;
using HarmonyLib;
using StunShared.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Eclipse.Services.CanvasService;
using static Eclipse.Services.DataService;

namespace EclipseFixes.Tests;

[Collection("plugin")]
public class HudTests
{
    [Fact]
    public void Hud_ShowsAFourthBonusStatDumpsDiag4ThrottledAndRunsTheOneShotHelpers()
    {
        Host.Player();
        Transform canvas = Host.Canvas();
        var hud = new HudUpdateManager(canvas);
        // Moves the clock forward before the first update, so this update is the one that prints
        // the Diag4 dump.
        Time.Advance(11f);
        string log = Host.Capture(hud.Update);
        LocalizedText fourth = Host.Get<LocalizedText>(canvas, "WeaponStats/Stat4");
        Assert.True(fourth.gameObject.activeSelf);
        Assert.Equal("Movement Speed", fourth.String);
        Assert.Contains("[Diag4] bonus=['MaxHealth'|'PhysicalPower'|'SpellPower'|'MovementSpeed']", log);
        // Exactly one dump per update, and the immediate second update prints none.
        Assert.Single(Regex.Matches(log, @"\[Diag4\]"));
        Assert.DoesNotContain("[Diag4]", Host.Capture(hud.Update));
        // After the HUD update, WireParseDiagPatch sits as a prefix on ParsePlayerData.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(DataService), "ParsePlayerData")).Prefixes,
            p => p.PatchMethod.DeclaringType == typeof(WireParseDiagPatch));

        // With None in the fourth expertise slot, the Stat4 line is hidden rather than left
        // showing the old stat.
        Host.Player(expertise: "MaxHealth,PhysicalPower,SpellPower,None");
        hud.Update();
        Assert.False(fourth.gameObject.activeSelf);
    }

    [Fact]
    public void PlayerData_BonusStatsLoseTheirPaddingAndArePaddedBackToThree()
    {
        // "None", "none" and "0" are dropped and the remaining stats move up:
        // MaxHealth,None,PhysicalPower,0 becomes MaxHealth, PhysicalPower, then "" fills the list
        // to three.
        Host.Player(expertise: "MaxHealth,None,PhysicalPower,0", legacy: "none,0,None,0");
        Assert.Equal(new[] { "MaxHealth", "PhysicalPower", "" }, DataHUD._expertiseBonusStats);
        Assert.Equal(new[] { "", "", "" }, DataHUD._legacyBonusStats);
        // Padding only fills up to three; four real stats stay four.
        Host.Player();
        Assert.Equal(new[] { "MaxHealth", "PhysicalPower", "SpellPower", "MovementSpeed" }, DataHUD._expertiseBonusStats);
    }

    [Fact]
    public void ConfigData_CommaSplitCapDecimalsAreGluedBackBeforeParsing()
    {
        Host.Config(Host.SplitCaps);
        // "10","50" glued back gives 10.5; cap 11 is 10 + 3 x 11 = 43, so 43.5.
        Assert.Equal(10.5f, _weaponStatValues[WeaponStatType.MaxHealth]);
        Assert.Equal(43.5f, _weaponStatValues[WeaponStatType.SpellCritDamage]);
        // The synergy fields after the caps land in place, which only happens if all 48 halves
        // were glued back into 24.
        Assert.Equal(new[] { "PhysicalPower", "DamageReduction" }, _classStatSynergies[PlayerClass.BloodKnight]);
        // Puts back the well-formed caps for the tests that follow.
        Host.Config();
    }

    [Fact]
    public void LocaleCapsRepair_LeavesWellFormedAndAmbiguousListsAsTheyAre()
    {
        var wellFormed = Host.ConfigData(Host.Caps);
        // Same instance: a list with nothing to repair is returned untouched, not copied.
        Assert.Same(wellFormed, LocaleCapsRepair.Repair(wellFormed));
        // Every cap written as "1,7" is a case the repair leaves alone.
        var ambiguous = Host.ConfigData(string.Join(",", Enumerable.Range(0, 24).Select(i => "1,7")));
        Assert.Same(ambiguous, LocaleCapsRepair.Repair(ambiguous));
    }

    [Fact]
    public void ProfessionIcon_IsHealedByTheFirstRescanAfterItsSpriteLoads()
    {
        Transform canvas = Host.Canvas();
        var hud = new HudUpdateManager(canvas);
        Image icon = Host.Get<Image>(canvas, "FishingPanel/LevelBackground");
        Time.Advance(20f);
        // The sprite appears right after this rescan, so the next update, which is not a rescan,
        // leaves the icon empty.
        hud.Update(); // a rescan is due: nothing to find yet
        new Sprite { name = "Profession_Fishing" };
        hud.Update();
        Assert.Null(icon.sprite);
        // Five seconds later an update rescans and finds the sprite by name.
        Time.Advance(5f);
        hud.Update();
        Assert.Equal("Profession_Fishing", icon.sprite.name);
    }

    [Fact]
    public void CharacterMenu_HidesTheFamiliarsTabsAndClipsTheScroll()
    {
        // The familiar tabs stay in the tree but inactive; the viewport's RectMask2D clips rows
        // scrolled outside it.
        RectTransform menu = CharacterMenuService.BuildMenu(Host.Canvas());
        Assert.False(Host.Find(menu, "ModeTabs/Familiars").gameObject.activeSelf);
        Assert.False(Host.Find(menu, "ModeTabs/FamiliarSettings").gameObject.activeSelf);
        Assert.True(Host.Find(menu, "ModeTabs/StatBonuses").gameObject.activeSelf);
        Assert.NotNull(Host.Get<RectMask2D>(menu, "ScrollView/Viewport"));
    }
}
