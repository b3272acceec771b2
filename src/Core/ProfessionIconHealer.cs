using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes;

/// <summary>
/// Diagnostic specials don't send profession icon paths (server-side hole). Healer:
/// during panel capture it takes the profession named by the layout key and finds the
/// layout's LevelBackground image. The found image goes in a rescan dictionary; every 5s
/// a forced icon rescan fills the sprite registry, and the tick assigns the image directly
/// (SpriteRepair fallback as for the pips).
/// </summary>
internal static class ProfessionIconHealer
{
    /// <summary>
    /// Keyed by the profession key object from the ProfessionIcons map, not its name, so Resolve
    /// can look up the frame string with map.Contains(prof) directly.
    /// </summary>
    private static readonly Dictionary<object, Image> Icons = new Dictionary<object, Image>();
    private static readonly HashSet<object> Pending = new HashSet<object>();
    private static readonly FieldInfo FProfIcons = AccessTools.Field(EclipseTypes.DataHUD, "ProfessionIcons");
    private static readonly FieldInfo FHudSprites = AccessTools.Field(EclipseTypes.HudData, "Sprites");
    private static readonly MethodInfo MFindSprites = AccessTools.Method(EclipseTypes.HudUtilities, "FindSprites");

    private static float _nextStatus;

    private static bool _loggedHeal;
    private static bool _loggedTick;
    private const float ScanCooldown = 5f;

    internal static void Capture(string layoutKey, RectTransform rect)
    {
        if (FProfIcons == null || rect == null) return;
        if (FProfIcons.GetValue(null) is not IDictionary map) return;
        // The patch only forwards keys that start with "Profession.", so this slice never goes out
        // of range.
        string name = layoutKey["Profession.".Length..]; // key is "Profession.X"
        object prof = null;
        // Names match case-insensitively on each key's ToString, and the first match wins. An
        // unknown name means nothing is captured.
        foreach (object k in map.Keys)
            if (string.Equals(k.ToString(), name, StringComparison.OrdinalIgnoreCase))
                { prof = k; break; }
        if (prof == null) return;
        Image img = FindChildImage(rect.gameObject.transform, "LevelBackground");
        if (img == null) return;

        // A later capture of the same profession replaces the image, so only the newest panel is
        // healed.
        Icons[prof] = img;
        // If the sprite is already registered the icon is set now. Otherwise it waits for the
        // rescan in Tick.
        if (!Resolve(prof)) Pending.Add(prof);
        EclipseFixesPlugin.Logger?.LogInfo($"[DiagHeal] capture: prof={prof} pending={Pending.Count}");
    }

    internal static void Tick()
    {
        // Resetting the flag lets the tick log fire again if new entries become pending after
        // everything healed.
        if (Pending.Count == 0) { _loggedTick = false; return; }
        if (MFindSprites == null) return;
        if (!_loggedTick)
        {
            _loggedTick = true;
            EclipseFixesPlugin.Logger?.LogInfo($"[DiagHeal] tick: pending={Pending.Count} [{string.Join(",", Pending.Select(p => p.ToString()))}]");
        }

        float now = Time.realtimeSinceStartup;
        // NegativeInfinity means no scan has run yet, so the first pending tick scans at once.
        // After that FindSprites runs at most once every 5s.
        if (!float.IsNegativeInfinity(_nextScan) && now < _nextScan) return;
        _nextScan = now + ScanCooldown;

        MFindSprites.Invoke(null, null); // agressivo mesmo: aposta de sprite carregada tarde
        // ToArray takes a snapshot because resolved entries are removed while looping.
        foreach (object prof in Pending.ToArray())
            if (Resolve(prof)) Pending.Remove(prof);

        if (Pending.Count == 0 && !_loggedHeal)
        {
            _loggedHeal = true;
            EclipseFixesPlugin.Logger?.LogInfo("ProfessionIconHealer: all profession icons resolved via rescan.");
        }
        // Diagnóstico do residual: para o primeiro prof pendente, a key que o servidor deu e se
        // ela está no registro derivado, mais o tamanho do raw dict. Loga a cada 15s se seguir pendente.
        if (Pending.Count > 0 && now >= _nextStatus)
        {
            _nextStatus = now + 15f;
            try
            {
                IDictionary map = FProfIcons?.GetValue(null) as IDictionary;
                object p = Pending.First(); // só o primeiro, pra não inundar
                string key = map != null && map.Contains(p) ? map[p] as string : null;
                // -1 means the Sprites field is missing, not a dictionary, or threw. That failure
                // must not stop the status line.
                int rawCount = -1; try { rawCount = (FHudSprites?.GetValue(null) as IDictionary)?.Count ?? -1; } catch { }
                EclipseFixesPlugin.Logger?.LogInfo($"[DiagHeal] status pend={Pending.Count} key='{key}' live={key != null && SpriteRepair.Get(key) != null} dict={rawCount}");
            }
            catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[DiagHeal] status: {ex.Message}"); }
        }
    }

    private static float _nextScan = float.NegativeInfinity;

    /// <summary>
    /// True only when the image, the map entry, its string frame and the sprite all exist. Any
    /// exception counts as unresolved, so the profession stays pending.
    /// </summary>
    private static bool Resolve(object prof)
    {
        try
        {
            if (!Icons.TryGetValue(prof, out Image img) || img == null) return false;
            if (FProfIcons?.GetValue(null) is not IDictionary map || !map.Contains(prof)) return false;
            if (map[prof] is not string frame) return false;
            Sprite s = SpriteRepair.Get(frame);
            if (s == null) return false;
            // The sprite is written only when it differs, so repeated resolves leave the Image
            // untouched.
            if (img.sprite != s) img.sprite = s;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Depth-first search that stops at the first child with the name. If that object has no Image
    /// the result is null, and the search does not go on to later matches.
    /// </summary>
    private static Image FindChildImage(Transform root, string name)
    {
        for (int i = 0; i < root.childCount; i++)
        {
            Transform c = root.GetChild(i);
            if (c.gameObject.name == name) return c.gameObject.GetComponent<Image>();
            if (c.childCount > 0)
            {
                Image img = FindChildImage(c, name);
                if (img != null) return img;
            }
        }
        return null;
    }
}

/// <summary>Hands each profession panel that the layout registers ("Profession.X") to the healer.</summary>
[HarmonyPatch]
internal class ProfessionIconCapturePatch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(EclipseTypes.LayoutService, "RegisterElement");

    private static void Postfix(string layoutKey, RectTransform rect)
    {
        try
        {
            if (layoutKey != null && layoutKey.StartsWith("Profession.", StringComparison.Ordinal))
                ProfessionIconHealer.Capture(layoutKey, rect);
        }
        catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"[DiagHeal] capture: {ex.Message}"); }
    }
}
