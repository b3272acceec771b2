/*
 * After each player-data parse, strips entries that are "0" or "None" (any case) from two static
 * string lists on the HUD type, then pads each list back to at least three entries with empty
 * strings. Each list is filtered separately, and errors are logged instead of thrown.
 */
using System;
using HarmonyLib;

namespace EclipseFixes;

/// <summary>Phantom filter for the legacy/expertise bonus slots, after ParsePlayerData.</summary>
[HarmonyPatch]
internal class BonusStatsPhantomFilterPatch
{
    private static System.Reflection.MethodBase TargetMethod()
        => AccessTools.Method(EclipseTypes.DataService, "ParsePlayerData");

    private static void Postfix()
    {
        Filter("_legacyBonusStats");
        Filter("_expertiseBonusStats");
    }

    private static void Filter(string fieldName)
    {
        try
        {
            var raw = AccessTools.Field(EclipseTypes.DataHUD, fieldName)
                ?.GetValue(null) as System.Collections.Generic.List<string>;
            if (raw == null) return;

            bool dropped = false;
            // Walks backwards so RemoveAt never shifts an unvisited entry; for example,
            // ["A","0","None"] becomes ["A"], then is padded to ["A","",""].
            for (int i = raw.Count - 1; i >= 0; i--)
            {
                string e = raw[i];
                // Empty entries, such as padding from an earlier pass, are kept and never count as
                // dropped.
                if (string.IsNullOrEmpty(e)) continue;
                // Zero-pad: a phantom "0" or "None" entry, dropped.
                if (e == "0" || e.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    raw.RemoveAt(i);
                    dropped = true;
                }
            }
            // Pad: decoder slots always receive 3 entries.
            while (raw.Count < 3) raw.Add(string.Empty);

            if (dropped)
                EclipseFixesPlugin.Logger?.LogInfo(
                    $"[PhantomFilter] {fieldName}: dropped D8 zero-pad entries, {raw.Count} left");
        }
        catch (Exception ex)
        {
            EclipseFixesPlugin.Logger?.LogError($"[PhantomFilter] {fieldName}: {ex}");
        }
    }
}
