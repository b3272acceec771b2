using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EclipseFixes;

// Logs the raw payload that each DataService parser receives. Not applied at load: applied once,
// from the HUD update, when Diagnostics is on.
[HarmonyPatch]
internal class WireParseDiagPatch
{
    private static bool _attempted;

    internal static void TryApplyOnce()
    {
        if (_attempted || EclipseFixesPlugin.CfgDiag?.Value != true) return;
        _attempted = true;
        try
        {
            EclipseFixesPlugin.HarmonyInst.CreateClassProcessor(typeof(WireParseDiagPatch)).Patch();
            EclipseFixesPlugin.Logger?.LogInfo("[WireDiag] parse payload logging applied.");
        }
        catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("[WireDiag] patch failed: " + e); }
    }

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "ParseConfigData", "ParsePlayerData", "ParsePrestigeLeaderboardData" })
        {
            var m = AccessTools.Method(EclipseTypes.DataService, name);
            if (m != null) yield return m;
        }
    }

    // First, so that the payload is logged before any repair prefix rewrites it.
    [HarmonyPriority(Priority.First)]
    static void Prefix(MethodBase __originalMethod, object[] __args)
    {
        object payload = __args.Length > 0 ? __args[0] : null;
        string raw = payload is IEnumerable<string> tokens ? string.Join(",", tokens) : payload?.ToString() ?? "<null>";
        EclipseFixesPlugin.Logger?.LogInfo($"[WireDiag] {__originalMethod.Name}: {raw}");
    }
}
