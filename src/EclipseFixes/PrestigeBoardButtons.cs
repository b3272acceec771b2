/*
 * Adds two buttons, Experience and ExoForm, to the prestige tab's leaderboard card header, each
 * sending a fixed prestige command when clicked. A Harmony postfix on CreateCardHeader keeps only
 * the header titled "Prestige Leaderboard" and passes it to Ensure, which builds the pair once per
 * header. Build gives each button the shared colours and the header's text styling, then wires its
 * click to Send, which rechecks the setting and calls Quips.SendCommand through reflection.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes;

internal static class PrestigeBoardButtons
{
    
    internal static void Ensure(Transform header, object sourceText)
    {
        try
        {
            if (header == null || sourceText == null) return;
            // Only the Experience button's name is checked, so a header that already has it gets
            // neither button built again.
            if (header.Find("EF_BoardExperience") != null) return;

            // With right-edge anchoring, Experience spans x -190 to -94 and ExoForm -88 to -8 from
            // the header's right edge, leaving a 6-unit gap.
            Build(header, sourceText, "EF_BoardExperience", "Experience",
                width: 96f, xFromRight: -94f, cmd: ".prestige me experience");
            Build(header, sourceText, "EF_BoardExoForm", "ExoForm",
                width: 80f, xFromRight: -8f, cmd: ".prestige me exo");

            EclipseFixesPlugin.Logger?.LogInfo(
                "[PrestigeBtn] Experience/ExoForm buttons created on the leaderboard card.");
        }
        catch (System.Exception e) { EclipseFixesPlugin.Logger?.LogWarning("[PrestigeBtn] board Ensure failed: " + e); }
    }

    private static void Build(Transform header, object sourceText, string name, string label,
                              float width, float xFromRight, string cmd)
    {
        
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(header, false);
        // A right-middle anchor and pivot make anchoredPosition.x a leftward offset from the
        // header's right edge, centred vertically.
        rt.anchorMin = new Vector2(1f, 0.5f);
        rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.anchoredPosition = new Vector2(xFromRight, 0f);
        rt.sizeDelta = new Vector2(width, 20f);

        var le = go.AddComponent<LayoutElement>();
        // This stops any layout group on the header from moving or resizing the button, so the
        // hand-set position holds.
        le.ignoreLayout = true; 

        var img = go.AddComponent<Image>();
        img.color = PrestigeButton.BtnBg;
        var outline = go.AddComponent<Outline>();
        outline.effectColor = PrestigeButton.BtnBorder;
        outline.effectDistance = new Vector2(1f, -1f);

        // If no label can be made, the half-built object is destroyed before a Button is added, so
        // no empty clickable box is left.
        if (StatSynergyMarker.CreateStyledLabel(rt, sourceText, label, 11f, PrestigeButton.BtnText) == null)
        {
             Object.Destroy(go);
             return;
        }

        var btn = go.AddComponent<Button>();
        btn.transition = Selectable.Transition.None;
        // Each lambda captures its own cmd string.
        btn.onClick.AddListener((System.Action)(() => Send(cmd)));
    }

    private static void Send(string cmd)
    {
        try
        {
            // The setting is read again at click time, so turning it off makes existing buttons
            // send nothing.
            if (EclipseFixesPlugin.CfgQuickPrestige != null && EclipseFixesPlugin.CfgQuickPrestige.Value)
            {
                // SendCommand is looked up on each click and invoked as a static method with a
                // null target.
                AccessTools.Method(EclipseTypes.Quips, "SendCommand")?.Invoke(null, new object[] { cmd });
                EclipseFixesPlugin.Logger?.LogInfo("[PrestigeBtn] sent: " + cmd);
            }
        }
        catch (System.Exception e) { EclipseFixesPlugin.Logger?.LogWarning("[PrestigeBtn] board send failed: " + e); }
    }
}

// Fires after every CreateCardHeader(); __1 is the text source on the header we decorate.
[HarmonyPatch]
internal class PrestigeBoardButtonsPatch
{
    static System.Reflection.MethodBase TargetMethod()
    {
        var t = AccessTools.TypeByName("Eclipse.Services.CharacterMenu.Tabs.PrestigeTab");
        return t == null ? null : AccessTools.Method(t, "CreateCardHeader");
    }

    static void Postfix(RectTransform __result, object __1, string __2)
    {
        try
        {
            // Comparing with true treats a missing config entry the same as a disabled one.
            if (EclipseFixesPlugin.CfgQuickPrestige?.Value != true) return;
            // __2 is the title argument, so all other card headers stay untouched.
            if (__2 != "Prestige Leaderboard") return; 
            PrestigeBoardButtons.Ensure(__result, __1);
        }
        catch (System.Exception e) { EclipseFixesPlugin.Logger?.LogWarning("[PrestigeBtn] board patch: " + e); }
    }
}
