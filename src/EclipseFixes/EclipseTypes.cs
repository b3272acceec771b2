/*
 * Looks up types from the EclipsePlus mod at runtime by their full names, using HarmonyLib's
 * AccessTools.TypeByName, and keeps each one in a static field. A field stays null when its name
 * is not found. Validate reports the first required type that is missing, so callers can check it
 * before relying on the fields.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;

namespace EclipseFixes
{
    // Shared EclipsePlus type resolution. Everything is looked up at runtime by NAME.
    internal static class EclipseTypes
    {
        /// <summary>
        /// Returns the short label of the first null field, checked in a fixed order, or null once
        /// all nine checked fields resolved. HudData and LayoutService are not checked, so code
        /// that uses them must test for null itself.
        /// </summary>
        internal static string Validate()
        {
            if (Tab == null) return "StatBonusesTab";
            if (DataService == null) return "DataService";
            if (DataHUD == null) return "DataHUD";
            if (HudUpdateManager == null) return "HudUpdateManager";
            if (HudUtilities == null) return "HudUtilities";
            if (Quips == null) return "Quips";
            if (WeaponStatType == null) return "WeaponStatType";
            if (BloodStatType == null) return "BloodStatType";
            if (CharacterMenuService == null) return "CharacterMenuService";
            return null;
        }

        /// <summary>
        /// These initializers run once, when the class is first used, so they are done before
        /// Validate's body runs even though they are declared below it.
        /// </summary>
        internal static Type Tab = AccessTools.TypeByName("Eclipse.Services.CharacterMenu.Tabs.StatBonusesTab");
        internal static Type DataService = AccessTools.TypeByName("Eclipse.Services.DataService");
        /// <summary>
        /// The "+" is reflection's notation for a nested type, here DataHUD declared inside
        /// CanvasService.
        /// </summary>
        internal static Type DataHUD = AccessTools.TypeByName("Eclipse.Services.CanvasService+DataHUD");
        internal static Type HudUpdateManager = AccessTools.TypeByName("Eclipse.Services.HUD.HudUpdateManager");
        internal static Type HudUtilities = AccessTools.TypeByName("Eclipse.Services.HUD.Shared.HudUtilities");
        internal static Type Quips = AccessTools.TypeByName("Eclipse.Utilities.Quips");
        internal static Type WeaponStatType = AccessTools.TypeByName("Eclipse.Services.DataService+WeaponStatType");
        internal static Type BloodStatType = AccessTools.TypeByName("Eclipse.Services.DataService+BloodStatType");
        internal static Type CharacterMenuService = AccessTools.TypeByName("Eclipse.Services.CharacterMenuService");
        internal static Type HudData = AccessTools.TypeByName("Eclipse.Services.HUD.Shared.HudData");
        internal static Type LayoutService = AccessTools.TypeByName("Eclipse.Services.LayoutService");
    }
}
