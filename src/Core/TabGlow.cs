using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace EclipseFixes;

/// <summary>
/// Red 3px outline on the selected tab buttons. A single config toggle (TabGlow) enables BOTH mode
/// buttons (Climb/Expertise) and the sub-tab row (Stats/Legacy0-6/ExpertiseWeapons) — there is
/// no separate button config. The outline is a COMPONENT (SwitchModeButton.Border and each
/// sub-tab Button's Outline are Unity components). The SubTab highlight also sets
/// SubTabButton.ForceHighlight via a signature-agnostic lookup (set-if-present).
/// Edits widget fields bound to the already-loaded Eclipse assembly: no persistSerialize
/// schema is involved, so nothing here can force a character reset.
/// </summary>
internal static class TabGlow
{
    /// <summary>
    /// Instance members of any visibility only. Static members are found neither by GetMember nor
    /// by the ForceHighlight probe.
    /// </summary>
    internal const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    internal static readonly Color GlowColor = new Color(1f, 0.22f, 0.24f, 1f); // #FF3840
    internal static readonly Vector2 GlowDistance = new Vector2(3f, -3f);        // 3px outline
    // Rest = the original Border outline distance (1,-1).
    internal static readonly Vector2 RestDistance = new Vector2(1f, -1f);
    /// <summary>
    /// Set before patching, so a failed patch is not retried. ApplyOne catches per type, so one
    /// failure does not stop the other patch.
    /// </summary>
    private static bool _applied;
    private static bool _probed;
    // ForceHighlight is hunted once on the button type, set-if-found — safe if it
    // resolves to nothing (visual is the outline alone).
    private static PropertyInfo _fhProp;
    private static FieldInfo _fhField;

    /// <summary>Very late (in-world): game assemblies all loaded; falls back inside if not ready.</summary>
    internal static void TryApplyOnce()
    {
        if (_applied) return;
        _applied = true;
        ApplyOne(typeof(ModeTabGlowPatch));
        ApplyOne(typeof(SubTabGlowPatch));
    }

    private static void ApplyOne(Type patchType)
    {
        try
        {
            EclipseFixesPlugin.HarmonyInst.CreateClassProcessor(patchType).Patch();
            EclipseFixesPlugin.Logger?.LogInfo($"[DiagTab] {patchType.Name} patched (lazy, in-world).");
        }
        catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[DiagTab] {patchType.Name} failed: {ex.Message}"); }
    }

    /// <summary>
    /// A property wins over a field of the same name. Null when neither exists, which callers treat
    /// as nothing to touch.
    /// </summary>
    internal static object GetMember(object obj, string name)
    {
        Type t = obj.GetType();
        PropertyInfo p = t.GetProperty(name, Flags);
        if (p != null) return p.GetValue(obj);
        FieldInfo f = t.GetField(name, Flags);
        return f != null ? f.GetValue(obj) : null;
    }

    /// <summary>Set ForceHighlight (property or field on the button) when present — independent wiring of the button's highlight.</summary>
    internal static void TryForceHighlight(object btn, bool on)
    {
        try
        {
            if (btn == null) return;
            // The probe runs once, against the first button's type. Its result is reused for every
            // later button, whatever its type.
            if (!_probed)
            {
                _probed = true;
                Type bt = btn.GetType();
                _fhProp = bt.GetProperty("ForceHighlight", Flags);
                _fhField = bt.GetField("ForceHighlight", Flags);
                EclipseFixesPlugin.Logger?.LogInfo($"[DiagTab] ForceHighlight on {bt.Name}: {(_fhProp != null ? "property" : (_fhField != null ? "field" : "MISSING (outline-only)"))}");
            }
            // The property takes precedence over the field. A type mismatch throws, and the catch
            // swallows it.
            if (_fhProp != null) _fhProp.SetValue(btn, on);
            else if (_fhField != null) _fhField.SetValue(btn, on);
        }
        catch { }
    }
}

/// <summary>Mode buttons (Climb/Expertise): Border Outline red + ForceHighlight when selected, rest distance when not.</summary>
[HarmonyPatch]
internal class ModeTabGlowPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        Type t = AccessTools.TypeByName("Eclipse.Services.CharacterMenu.Tabs.StatBonusesTab");
        return t == null ? null : AccessTools.Method(t, "ConfigureModeTabVisual");
    }

    /// <summary>
    /// The positional arguments are used as given: __0 holds the Border and Button members, and __1
    /// is the selected flag.
    /// </summary>
    private static void Postfix(object __0, bool __1)
    {
        try
        {
            // The config is read on every call, so a toggle takes effect on the next tab change
            // without re-patching.
            if (__0 == null || EclipseFixesPlugin.CfgTabGlow == null || !EclipseFixesPlugin.CfgTabGlow.Value) return;
            // Border is a Unity Outline COMPONENT on the button GameObject; toggle that.
            if (TabGlow.GetMember(__0, "Border") is Outline outline)
            {
                outline.effectDistance = __1 ? TabGlow.GlowDistance : TabGlow.RestDistance;
                // Colour is written only on selection. The rest state changes the distance alone.
                if (__1) outline.effectColor = TabGlow.GlowColor;
            }
            TabGlow.TryForceHighlight(TabGlow.GetMember(__0, "Button"), __1);
        }
        catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[DiagTab] mode-tab glow: {ex.Message}"); }
    }
}

/// <summary>Sub-tab row (Stats / Legacy0-6 / ExpertiseWeapons): per-button Outline component
/// enabled on the active button and disabled on the others, + ForceHighlight ON the active button.
/// Driven from the tab's _subTabButtons list and _activeSubTab index. The Outline COMPONENT is
/// the highlight; ForceHighlight is set as an extra cue when the button has it.</summary>
[HarmonyPatch]
internal class SubTabGlowPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        Type t = AccessTools.TypeByName("Eclipse.Services.CharacterMenu.Tabs.ProgressionTab");
        return t == null ? null : AccessTools.Method(t, "UpdateSubTabSelection");
    }

    private static void Postfix(object __instance)
    {
        try
        {
            if (__instance == null || EclipseFixesPlugin.CfgTabGlow == null || !EclipseFixesPlugin.CfgTabGlow.Value) return;

            // Drive from the native state: the list of SubTabButton and the active index
            // (Stats=0, Legacy0..6=1..7, ExpertiseWeapons=8 — the plain-int state).
            FieldInfo fList = __instance.GetType().GetField("_subTabButtons", TabGlow.Flags);
            FieldInfo fActive = __instance.GetType().GetField("_activeSubTab", TabGlow.Flags);
            if (fList == null || fActive == null) return;
            object list = fList.GetValue(__instance);
            if (list == null) return;
            // Convert.ToInt32 accepts any IConvertible value, so an enum-typed or int field both
            // work.
            int activeIdx = Convert.ToInt32(fActive.GetValue(__instance));

            Type listType = list.GetType();
            // Count and the "Item" indexer are read by reflection, so any list type that exposes
            // both is accepted.
            PropertyInfo pCount = listType.GetProperty("Count", TabGlow.Flags);
            PropertyInfo pItem = listType.GetProperty("Item", TabGlow.Flags);
            if (pCount == null || pItem == null) return;
            int n = (int)pCount.GetValue(list);
            // An activeIdx outside 0..n-1 matches no button, so every outline is disabled.
            for (int i = 0; i < n; i++)
            {
                object btn = pItem.GetValue(list, new object[] { i });
                // Entries that are not Components get neither an outline change nor
                // ForceHighlight.
                if (!(btn is Component comp)) continue;
                bool isActive = i == activeIdx;
                Outline ol = comp.GetComponent<Outline>();
                if (isActive)
                {
                    // An Outline is added only to the active button and stays on the GameObject
                    // afterwards. Inactive buttons without one are left as they are.
                    if (ol == null) ol = comp.gameObject.AddComponent<Outline>();
                    ol.effectColor = TabGlow.GlowColor;
                    ol.effectDistance = TabGlow.GlowDistance;
                    ol.enabled = true;
                }
                else if (ol != null) ol.enabled = false;
                // Extra cue: ForceHighlight ON the active sub-tab button. Set-if-resolved; no hard dependency.
                TabGlow.TryForceHighlight(btn, isActive);
            }
        }
        catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[DiagTab] sub-tab glow: {ex.Message}"); }
    }
}
