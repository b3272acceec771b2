using System;
using System.Collections.Generic;
using HarmonyLib;

namespace EclipseFixes;

/// <summary>
/// The server formats cap decimals with the SYSTEM decimal separator (a comma locale), so a
/// comma decimal arrives as two all-digit tokens and ParseConfigData reads past its list.
/// Every cap token is expected to be a decimal; the sweep below glues N,2-digit pairs back
/// to "N.DD". Idempotent: flagged versions skip it, well-formed lists pass through unchanged.
/// </summary>
[HarmonyPatch]
internal class LocaleCapsRepairPatch
{
    private static System.Reflection.MethodBase TargetMethod()
        => AccessTools.Method(EclipseTypes.DataService, "ParseConfigData");

    private static void Prefix(ref List<string> configData)
    {
        try { configData = LocaleCapsRepair.Repair(configData); }
        catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning($"LocaleCapsRepair: {ex.Message}"); }
    }
}

internal static class LocaleCapsRepair
{
    /// <summary>
    /// The first 9 tokens are scalars copied through untouched. Up to 24 cap tokens follow them.
    /// </summary>
    private const int Scalars = 9;
    private const int Caps = 24;
    private static bool _logged;

    internal static List<string> Repair(List<string> list)
    {
        // A list with no token past the scalars has no caps to repair and is returned as is.
        if (list == null || list.Count <= Scalars) return list;
        // Flagged version? Token 9 IS a cap decimal then, and it always carries a '.'.
        if (list[Scalars] == null || list[Scalars].Contains(".")) return list;

        var fixedList = new List<string>(list.Count);
        for (int i = 0; i < Scalars; i++) fixedList.Add(list[i]);
        int assembled = 0;
        int index = Scalars;
        // Stops after 24 assembled caps or at the end of the list. Whatever remains is appended
        // unchanged below.
        while (index < list.Count && assembled < Caps)
        {
            string t = list[index];
            // A null token throws here. The Prefix catch then leaves configData as the original
            // list.
            if (t.Contains("."))
            {
                fixedList.Add(t);           // already a proper decimal token
                index++; assembled++;
                continue;
            }
            string next = index + 1 < list.Count ? list[index + 1] : null;
            // Only a two-digit fraction is glued: "11","30" becomes "11.30". A pair like "11","3"
            // falls to the ambiguous branch.
            if (IsDigits(t) && next != null && IsDigits(next) && next.Length == 2)
            {
                fixedList.Add(t + "." + next); // comma locale split, e.g. "11" + "30"
                index += 2; assembled++;
            }
            else
            {
                // Not decimal-shaped: a f0 count missed by the seal, or an unguarded
                // comma-locale whole number ("1,7" → "1","7") indistinguishable here.
                // Leave the message untouched rather than guess.
                EclipseFixesPlugin.Logger?.LogWarning($"LocaleCapsRepair: ambiguous token '{t}' at index {index} — leaving message as-is.");
                // Returns the original list and drops fixedList, so a half-repaired list never
                // reaches ParseConfigData.
                return list;
            }
        }
        while (index < list.Count) fixedList.Add(list[index++]);

        // Logged once per process, however many messages are repaired.
        if (!_logged)
        {
            _logged = true;
            EclipseFixesPlugin.Logger?.LogInfo($"LocaleCapsRepair: merged {assembled} locale-decimal caps (server uses a comma-decimal locale — vanilla Bloodcraft bug).");
        }
        return fixedList;
    }

    private static bool IsDigits(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
        foreach (char ch in s) if (!char.IsDigit(ch)) return false;
        return true;
    }
}
