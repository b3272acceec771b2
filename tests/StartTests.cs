/*
 * Checks what the single shared Load left behind: the cfg file with its seven toggles, the
 * Diagnostics value read back, a load log with one disabled patch and no failures, the plug-in's
 * GUID among the Harmony owners of each target method, and which patches the CoreUiFixes toggle
 * gates. A second Load, run with one EclipsePlus type hidden, must warn and add no patches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Eclipse.Services;
using Eclipse.Services.CharacterMenu.Tabs;
using Eclipse.Services.HUD;
using HarmonyLib;
using Xunit;

namespace EclipseFixes.Tests;

[Collection("plugin")]
public class StartTests
{
    private readonly PluginFixture _start;

    /// <summary>
    /// xUnit hands in the collection's one fixture, so the load log here comes from the single Load
    /// all tests share.
    /// </summary>
    public StartTests(PluginFixture start) { _start = start; }

    [Fact]
    public void Start_WritesTheSevenTogglesReadsTheEditAndAppliesEveryPatch()
    {
        string cfg = File.ReadAllText(Host.CfgPath);
        // Six feature toggles here plus Diagnostics below make the seven.
        foreach (string toggle in new[] { "CoreUiFixes", "WeaponIcons", "SynergyMarker", "FamiliarsTabFix", "TabGlow", "QuickPrestige" })
            Assert.Contains(toggle + " = true", cfg);
        Assert.Contains("Diagnostics = true", cfg);
        Assert.True(EclipseFixesPlugin.CfgDiag.Value);

        Assert.DoesNotContain("failed", _start.LoadLog);
        // Exactly one patch reports itself disabled by config, and it is WireParseDiagPatch.
        Assert.Equal("WireParseDiagPatch", Assert.Single(Regex.Matches(_start.LoadLog, @"patch (\w+) disabled by config")).Groups[1].Value);
        var targets = new (Type, string)[]
        {
            (typeof(DataService), "ParseConfigData"), (typeof(DataService), "ParsePlayerData"), (typeof(DataService), "ParsePrestigeLeaderboardData"),
            (typeof(StatBonusesTab), "UpdateWeaponExpertisePanel"), (typeof(StatBonusesTab), "UpdateBloodLegaciesPanel"),
            (typeof(StatBonusesTab), "UpdateRow"), (typeof(StatBonusesTab), "UpdateHeader"), (typeof(StatBonusesTab), "ConfigureModeTabVisual"),
            (typeof(HudUpdateManager), "UpdateWeaponStats"), (typeof(HudUpdateManager), "UpdateBloodStats"),
            (typeof(ProgressionTab), "UpdateSubTabSelection"), (typeof(PrestigeTab), "CreateCardHeader"), (typeof(PrestigeTab), "CreateLeaderboardRow"),
            (typeof(CharacterMenuService), "BuildMenu"), (typeof(LayoutService), "RegisterElement"),
        };
        // Each target's patch info must list the plug-in's GUID among its owners.
        foreach (var (type, method) in targets)
            Assert.Contains(EclipseFixesPlugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);

        ConfigEntry<bool> coreUiOn = EclipseFixesPlugin.CfgCoreUi;
        string coreUiOff = Path.Combine(Path.GetTempPath(), "core-ui-off.cfg");
        File.WriteAllText(coreUiOff, "[Features]\nCoreUiFixes = false\n");
        // Swaps in an entry read from a temp cfg with CoreUiFixes off; the finally puts the shared
        // entry back for later tests.
        EclipseFixesPlugin.CfgCoreUi = new ConfigFile(coreUiOff).Bind("Features", "CoreUiFixes", true, "off");
        try
        {
            var shouldPatch = AccessTools.Method(typeof(EclipseFixesPlugin), "ShouldPatch");
            // The fourth-stat HUD patch follows CoreUiFixes, while the glow and prestige patches
            // below stay on.
            Assert.False((bool)shouldPatch.Invoke(null, new object[] { typeof(HudFourthStatPatch) }));
            foreach (Type patch in new[] { typeof(ModeTabGlowPatch), typeof(SubTabGlowPatch), typeof(PrestigeButtonPatch), typeof(PrestigeBoardButtonsPatch) })
                Assert.True((bool)shouldPatch.Invoke(null, new object[] { patch }), patch.Name);
        }
        finally { EclipseFixesPlugin.CfgCoreUi = coreUiOn; }
    }

    [Fact]
    public void Start_WarnsAndPatchesNothingWhenAnEclipsePlusTypeIsMissing()
    {
        var updateRow = AccessTools.Method(typeof(StatBonusesTab), "UpdateRow");
        int postfixes = Harmony.GetPatchInfo(updateRow).Postfixes.Count;
        Type menu = EclipseTypes.CharacterMenuService;
        // Hiding one resolved type makes Load see EclipsePlus as not ready; the finally restores
        // it.
        EclipseTypes.CharacterMenuService = null;
        string log;
        try { log = Host.Capture(() => new EclipseFixesPlugin().Load()); }
        finally { EclipseTypes.CharacterMenuService = menu; }

        Assert.Contains("EclipsePlus types not resolved yet (CharacterMenuService), skipping patches.", log);
        // An unchanged postfix count shows this second Load patched nothing.
        Assert.Equal(postfixes, Harmony.GetPatchInfo(updateRow).Postfixes.Count);
    }
}
