/*
 * Loads the fixes for its hard-dependency plugin by binding seven on/off feature switches in the
 * BepInEx config, checking that the dependency's types resolve, then applying every
 * Harmony-attributed class of this assembly as its own patch. Before patching a class, Load asks
 * ShouldPatch, which maps that class by type name to one switch. Icon synthesis is applied before
 * any Harmony class is patched. Nothing is patched if type validation reports a missing type. The
 * switches live in static fields so patch code elsewhere can read them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace EclipseFixes
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(EP_GUID, BepInDependency.DependencyFlags.HardDependency)]
    public class EclipseFixesPlugin : BasePlugin
    {
        public const string GUID = "fix.eclipseplus.ui";
        public const string NAME = "EclipseFixes";
        public const string VERSION = "1.2.7";
        public const string EP_GUID = "com.quanoto.eclipseplus";

        /// <summary>
        /// Set first thing in Load. The patch code shown reaches it with ?., so calls made before
        /// that log nothing rather than throw.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// Harmony instance keyed by the plugin GUID, so every patch applied here shares that owner
        /// id.
        /// </summary>
        internal static HarmonyLib.Harmony HarmonyInst;
        // Per-feature toggles (BepInEx config, written on first run; edit the cfg to disable).
        internal static ConfigEntry<bool> CfgCoreUi;    // expertise/legacy 4th slot + 4th HUD stat
        internal static ConfigEntry<bool> CfgIcons;     // real game icons for new weapons/bloods
        internal static ConfigEntry<bool> CfgMarker;    // yellow synergy marker in panels
        internal static ConfigEntry<bool> CfgFamiliars; // remove phantom Familiars tabs
        internal static ConfigEntry<bool> CfgDiag;      // verbose click/update diagnostics

        internal static ConfigEntry<bool> CfgTabGlow;        // bright contour on the selected mode tab
        internal static ConfigEntry<bool> CfgQuickPrestige;  // .prestige me button in Stat Bonuses header

        public override void Load()
        {
            Logger = Log;
            // Bind writes each entry with its default on first run and later returns the stored
            // value. All seven are bound before validation, so they exist even when patching is
            // skipped.
            CfgCoreUi = Config.Bind("Features", "CoreUiFixes", true, "Vanilla menu fixes: 4/4 expertise slots, 4 legacy choices, 4th HUD stat, phantom-row filter.");
            CfgIcons = Config.Bind("Features", "WeaponIcons", true, "Real game icons for new weapons/bloods in Stat Bonuses (sprite scan on first panel open).");
            CfgMarker = Config.Bind("Features", "SynergyMarker", true, "Yellow x1.5 marker centered on class-synergy rows in Expertise/Legacies lists.");
            CfgFamiliars = Config.Bind("Features", "FamiliarsTabFix", true, "Hide unused Familiars mode tabs and clip the character menu scroll.");
            CfgDiag = Config.Bind("Features", "Diagnostics", false, "Verbose click/update diagnostics in the log (troubleshooting only).");
            CfgTabGlow = Config.Bind("Features", "TabGlow", true, "Bright contour on the selected mode tab (Weapon Expertise / Blood Legacies / Professions / Class).");
            CfgQuickPrestige = Config.Bind("Features", "QuickPrestige", true, "Prestige quick-buttons: .prestige me in the Stat Bonuses header + Experience/ExoForm on the Prestige Leaderboard card.");
            try
            {
                // Validate returns null when all types resolve, else a description of what is
                // missing. A non-null result ends Load before icon synthesis and before any patch.
                string missing = EclipseTypes.Validate();
                if (missing != null)
                {
                    Log.LogWarning("EclipseFixes: EclipsePlus types not resolved yet (" + missing + "), skipping patches.");
                    return;
                }
                // Icon synthesis is not a Harmony class, so it is gated here directly by the
                // WeaponIcons switch rather than through ShouldPatch.
                if (CfgIcons.Value) StatBonusesIconSynth.Apply();
                HarmonyInst = new HarmonyLib.Harmony(GUID);
                foreach (Type t in GetPatchTypes())
                {
                    if (!ShouldPatch(t)) { Log.LogInfo("EclipseFixes: patch " + t.Name + " disabled by config."); continue; }
                    // Each class is patched in its own try, so one target that fails to resolve or
                    // patch logs an error and the remaining classes are still applied.
                    try { HarmonyInst.CreateClassProcessor(t).Patch(); }
                    catch (Exception e) { Log.LogError("EclipseFixes: patch " + t.Name + " failed: " + e); }
                }
                Log.LogInfo("EclipseFixes loaded: weapon panel synthesis + 4/4 slots + 4th HUD stat + icon healing + locale caps repair.");
            }
            catch (Exception e) { Log.LogError("EclipseFixes patch failure: " + e); }
        }

        // Maps each patch type to its config toggle.
        static bool ShouldPatch(Type t)
        {
            var n = t.Name;
            // Checks run in order. A name matched by none of them falls through to the CoreUiFixes
            // switch, so an unlisted patch class follows that switch, which defaults to on.
            if (n == "QuipsDiagPatch" || n == "UpdateRowClickDiagPostfix") return CfgDiag.Value;
            if (n == "WireParseDiagPatch") return false; // disabled
            if (n == "StatPanelKindWeaponPatch" || n == "StatPanelKindBloodPatch" || n == "StatSynergyMarker") return CfgMarker.Value;
            if (n == "FamiliarsTabCleanupPatch") return CfgFamiliars.Value;
            if (n == "WeaponIconGameSprites") return CfgIcons.Value;
            if (n == "ModeTabGlowPatch" || n == "SubTabGlowPatch") return CfgTabGlow.Value;
            if (n == "PrestigeButtonPatch" || n == "PrestigeBoardButtonsPatch") return CfgQuickPrestige.Value;
            return CfgCoreUi.Value; // synthesis, max-2 lift, 4th stat, caps repair, unlocks enhancer
        }

        // Collects every type in this assembly that carries [HarmonyPatch].
        static IEnumerable<Type> GetPatchTypes()
        {
            // Only attributes declared directly on each type count (inherit is false). Helper
            // classes without [HarmonyPatch] are never passed to Harmony.
            foreach (var t in typeof(EclipseFixesPlugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0)
                    yield return t;
        }

        public override bool Unload() { return true; }
    }
}
