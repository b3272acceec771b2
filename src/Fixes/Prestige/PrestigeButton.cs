using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx.Unity.IL2CPP.Utils;

namespace EclipseFixes;

/// <summary>
/// Quick-prestige button in the Stat Bonuses header, on the two modes that have prestige —
/// BloodLegacies (.prestige me {LegacyType}Legacy) and WeaponExpertise
/// (.prestige me {WeaponType}Expertise). Other modes send nothing. Every click logs the
/// mode and resolved data.
/// </summary>
internal static class PrestigeButton
{
    internal static readonly Color BtnBg = new Color(0.08f, 0.08f, 0.10f, 0.95f);
    internal static readonly Color BtnBorder = new Color(1f, 1f, 1f, 0.15f);
    internal static readonly Color BtnText = new Color(0.95f, 0.84f, 0.7f, 1f);

    private static FieldInfo _fHeaderName, _fSlots;
    private static FieldInfo _fMode;
    private static bool _warned;
    private static GameObject _btn;
    private static object _tab;

    internal static void Ensure(object tab)
    {
        try
        {
            if (tab == null) return;
            _tab = tab;
            _fHeaderName ??= AccessTools.Field(EclipseTypes.Tab, "_headerNameText");
            _fSlots ??= AccessTools.Field(EclipseTypes.Tab, "_headerSlotsText");
            if (_fHeaderName == null && _fSlots == null)
            {
                if (!_warned) { _warned = true; EclipseFixesPlugin.Logger?.LogWarning("[PrestigeBtn] header text fields unresolved - button disabled."); }
                return;
            }
            var headerComp = (_fHeaderName != null ? _fHeaderName.GetValue(tab) : null) ?? (_fSlots != null ? _fSlots.GetValue(tab) : null);
            var headerText = headerComp as Component;
            if (headerText == null) return;
            // Parent the button two levels above the header text component.
            Transform host = headerText.transform.parent != null ? headerText.transform.parent.parent : null;
            if (host == null) return;
            if (_btn != null)
            {
                if (_btn.transform.parent == host) return; // set up against this live host already
                Object.Destroy(_btn); _btn = null; // fresh HUD instance: stale refs died with it
            }

            var go = new GameObject("EF_PrestigeButton");
            go.transform.SetParent(host, false); // host landmarks keep default layout positions
            go.transform.SetAsLastSibling(); // up front - drawn above its siblings
            var img = go.AddComponent<Image>();
            img.color = BtnBg;
            // 1px border via the Outline component; the LayoutElement below keeps the
            // button from collapsing in a layout group.
            var outline = go.AddComponent<Outline>();
            outline.effectColor = BtnBorder;
            outline.effectDistance = new Vector2(1, -1);
            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = 92; le.minWidth = 92; le.preferredHeight = 28; le.minHeight = 28;

            // Label styled after the header text.
            var label = StatSynergyMarker.CreateStyledLabel(go.transform, headerComp, "Prestige", 12, BtnText);
            if (label == null) { Object.Destroy(go); return; } // no unsafe fallback
            var button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener((UnityAction)(System.Action)SendForCurrent);
            _btn = go;
            EclipseFixesPlugin.Logger?.LogInfo("[PrestigeBtn] button created in the Stat Bonuses header.");
        }
        catch (System.Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[PrestigeBtn] Ensure failed: {ex}"); }
    }

    internal static void SendForCurrent()
    {
        try
        {
            if (EclipseFixesPlugin.CfgQuickPrestige == null || !EclipseFixesPlugin.CfgQuickPrestige.Value) return;
            if (_tab == null) return;
            _fMode ??= AccessTools.Field(EclipseTypes.Tab, "_mode");
            string mode = _fMode != null ? _fMode.GetValue(_tab)?.ToString() : null;
            string command = null;
            string detail = "";
            if (mode == "BloodLegacies")
            {
                // Legacy type comes from the HUD's _legacyType field.
                object lt = AccessTools.Field(EclipseTypes.DataHUD, "_legacyType")?.GetValue(null);
                detail = "legacy=" + (lt as string ?? "<null>");
                if (!string.IsNullOrWhiteSpace(lt as string)) command = ".prestige me " + lt + "Legacy";
            }
            else if (mode == "WeaponExpertise")
            {
                // Weapon type: the HUD's _expertiseType first, then DataService's
                // _weaponStatBonusData.WeaponType, then the cached weapon type.
                string wt = AccessTools.Field(EclipseTypes.DataHUD, "_expertiseType")?.GetValue(null) as string;
                detail = "hud=" + (wt ?? "<null>");
                if (string.IsNullOrWhiteSpace(wt))
                {
                    object wsbd = AccessTools.Field(EclipseTypes.DataService, "_weaponStatBonusData")?.GetValue(null);
                    if (wsbd != null)
                    {
                        PropertyInfo pWT = AccessTools.Property(wsbd.GetType(), "WeaponType");
                        wt = pWT?.GetValue(wsbd) as string;
                    }
                    detail += " data=" + (wt ?? (wsbd != null ? "<empty>" : "<null>"));
                }
                if (string.IsNullOrWhiteSpace(wt)) wt = WeaponPanelSynth.CurrentWeaponType;
                detail += " cache=" + (wt ?? "<null>");
                if (!string.IsNullOrWhiteSpace(wt)) command = ".prestige me " + wt + "Expertise";
            }
            else detail = "<unrecognized mode>";

            if (command == null)
            {
                EclipseFixesPlugin.Logger?.LogInfo($"[PrestigeBtn] click ignored: mode={mode ?? "<null>"} {detail}");
                return;
            }
            // Sent through the client's Quips.SendCommand.
            AccessTools.Method(EclipseTypes.Quips, "SendCommand")?.Invoke(null, new object[] { command });
            EclipseFixesPlugin.Logger?.LogInfo($"[PrestigeBtn] sent: {command}");
        }
        catch (System.Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[PrestigeBtn] send failed: {ex}"); }
    }
}

[HarmonyPatch]
internal class PrestigeButtonPatch
{
    private static System.Reflection.MethodBase TargetMethod()
        => AccessTools.Method(EclipseTypes.Tab, "UpdateHeader");

    private static void Postfix(object __instance)
    {
        // Runs on every header update, including the rebuild after a mode switch.
        try
        {
            if (EclipseFixesPlugin.CfgQuickPrestige == null || !EclipseFixesPlugin.CfgQuickPrestige.Value) return;
            PrestigeButton.Ensure(__instance);
        }
        catch (System.Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[PrestigeBtn] patch: {ex}"); }
    }
}
