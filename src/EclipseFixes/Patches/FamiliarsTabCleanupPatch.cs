/*
 * Harmony resolves the patch target at runtime through TargetMethod and runs Postfix with the menu
 * root that BuildMenu returns. Every step looks children up by name and skips what is absent, and
 * any exception is logged as a warning instead of reaching the menu build.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes
{
    // After the character menu is built: hides the unused Familiars mode tabs and clips the menu's
    // scroll view to its viewport.
    [HarmonyPatch]
    internal class FamiliarsTabCleanupPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(EclipseTypes.CharacterMenuService, "BuildMenu");
        }

        static void Postfix(RectTransform __result)
        {
            try
            {
                if (__result == null) return;
                Transform tabs = __result.Find("ModeTabs");
                for (int i = 0; tabs != null && i < tabs.childCount; i++)
                {
                    Transform tab = tabs.GetChild(i);
                    // The prefix match is ordinal and case-sensitive, so "FamiliarsTab" is hidden
                    // while "familiarsTab" is not.
                    if (tab.name.StartsWith("Familiar", StringComparison.Ordinal)) tab.gameObject.SetActive(false);
                }
                Transform scroll = __result.Find("ScrollView");
                Transform viewport = scroll != null ? scroll.Find("Viewport") : null;
                // The check keeps a repeated menu build from adding a second mask to the same
                // viewport.
                if (viewport != null && viewport.GetComponent<RectMask2D>() == null)
                    viewport.gameObject.AddComponent<RectMask2D>();
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("FamiliarsTabCleanup: " + e); }
        }
    }
}
