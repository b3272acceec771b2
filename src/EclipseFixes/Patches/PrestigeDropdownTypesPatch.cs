using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace EclipseFixes
{
    // After DataService parses a prestige leaderboard payload, the payload is merged into the live
    // boards from its parts, and the leaderboard order list is completed with every known prestige
    // type (experience, exo, expertise and legacy tabs) in a fixed order.
    [HarmonyPatch]
    internal class PrestigeDropdownTypesPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(EclipseTypes.DataService, "ParsePrestigeLeaderboardData");
        }

        /// <summary>
        /// __0 is the raw payload string passed to ParsePrestigeLeaderboardData. As a postfix this
        /// runs after the original parse, so the merge below overwrites whatever that parse left in
        /// the live boards.
        /// </summary>
        static void Postfix(string __0)
        {
            try
            {
                // Merge before completing the order. RebuildLive clears and refills the order
                // list, so swapping the calls would drop the types Complete had just inserted.
                PrestigeBoardMerge.HandlePayload(__0);
                PrestigeTypeOrder.Complete();
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("PrestigeDropdown: " + e); }
        }
    }

    // Accumulates leaderboard payload parts in a shadow copy keyed by tab. A part marked "!1/N" (or lower)
    // starts a fresh assembly; every received part is then written into the live boards.
    internal static class PrestigeBoardMerge
    {
        static readonly FieldInfo FBoards = AccessTools.Field(EclipseTypes.DataService, "_prestigeLeaderboards");
        static readonly FieldInfo FOrder = AccessTools.Field(EclipseTypes.DataService, "_prestigeLeaderboardOrder");
        static readonly FieldInfo FReady = AccessTools.Field(EclipseTypes.DataService, "_prestigeDataReady");
        static readonly Type EntryT = AccessTools.TypeByName("Eclipse.Services.DataService+PrestigeLeaderboardEntry");
        static readonly Type EntryListT = EntryT != null ? typeof(List<>).MakeGenericType(EntryT) : null;
        static readonly Dictionary<string, object> Shadow = new Dictionary<string, object>();
        static readonly List<string> ShadowOrder = new List<string>();

        // Parse one payload part and merge its tab segments into the shadow boards, then rebuild the live boards.
        internal static void HandlePayload(string payload)
        {
            // If any reflected member is missing, the original parse result is left as it is.
            if (EntryT == null || EntryListT == null || FBoards == null || FOrder == null) return;
            // Serialized payload: <systemFlag>,<boardFlag>|<key>,<name>,<score>,...|!<part>/<total>
            if (string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split('|');
            if (parts.Length == 0) return;
            string[] flags = parts[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (flags.Length < 2 || !bool.TryParse(flags[0], out bool systemEnabled) || !bool.TryParse(flags[1], out bool boardEnabled) || !systemEnabled || !boardEnabled)
            {
                // A disabled or malformed flag header discards any partial assembly, so later
                // parts cannot merge into stale tabs.
                Shadow.Clear(); ShadowOrder.Clear();
                return;
            }
            int seq = 0, total = 0;
            var tabSegments = new List<string>();
            for (int p = 1; p < parts.Length; p++)
            {
                string seg = parts[p];
                if (string.IsNullOrWhiteSpace(seg)) continue;
                // A "!" segment that is not a valid marker falls through and is treated as a tab
                // segment.
                if (seg[0] == '!' && TryParsePart(seg, out seq, out total)) continue;
                tabSegments.Add(seg);
            }
            // Without a valid marker nothing is merged, and the shadow is kept as it was for the
            // next part.
            if (total <= 0) return;  // a payload always carries its sequence marker

            // The first part starts a fresh assembly.
            if (seq <= 1) { Shadow.Clear(); ShadowOrder.Clear(); }

            foreach (string seg in tabSegments)
            {
                string[] fields = seg.Split(',');
                if (fields.Length < 3) continue;
                string key = fields[0];
                // A key seen again, in this part or a later one, appends to its existing list.
                // ShadowOrder keeps first-appearance order.
                if (!Shadow.TryGetValue(key, out object list))
                {
                    list = Activator.CreateInstance(EntryListT);
                    Shadow[key] = list;
                    ShadowOrder.Add(key);
                }
                // Fields after the key are read in pairs, and an odd trailing field is ignored:
                // "Exo,Ann,5,Bo" yields only (Ann, 5).
                IList entries = (IList)list;
                // Entries are (string owner, int score) pairs; blank names and non-positive scores are skipped.
                for (int i = 1; i + 1 < fields.Length; i += 2)
                {
                    string owner = fields[i].Trim();
                    if (owner.Length == 0 ||
                        !int.TryParse(fields[i + 1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int score) || score <= 0)
                        continue;
                    // EntryT needs a (string, int) constructor; otherwise Activator throws and the
                    // Postfix logs the exception.
                    entries.Add(Activator.CreateInstance(EntryT, new object[] { owner, score }));
                }
            }
            RebuildLive();
        }

        /// <summary>
        /// Accepts "!part/total" with 1 &lt;= part &lt;= total, e.g. "!2/3". "!0/3", "!4/3" and
        /// "!2" all fail.
        /// </summary>
        static bool TryParsePart(string seg, out int part, out int total)
        {
            part = total = 0;
            string[] bits = seg.Substring(1).Split('/');
            return bits.Length == 2
                && int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out part)
                && int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out total)
                && part > 0 && total >= part;
        }

        // Replace the LIVE boards and order with the shadow copy and mark the data ready.
        static void RebuildLive()
        {
            // The live dictionary receives the shadow list instances themselves, so entries
            // appended by later parts also appear in it.
            if (FBoards.GetValue(null) is IDictionary live)
            {
                live.Clear();
                foreach (string key in ShadowOrder) live.Add(key, Shadow[key]);
            }
            if (FOrder.GetValue(null) is List<string> order)
            {
                order.Clear();
                order.AddRange(ShadowOrder);
            }
            // Live boards are rebuilt and marked ready after every part, not only after the last
            // one.
            if (FReady != null) FReady.SetValue(null, true);
        }
    }

    internal static class PrestigeTypeOrder
    {
        internal static readonly string[] All = new string[]
        {
            "Experience", "Exo",
            "SwordExpertise", "AxeExpertise", "MaceExpertise", "SpearExpertise", "CrossbowExpertise",
            "GreatSwordExpertise", "SlashersExpertise", "PistolsExpertise", "ReaperExpertise", "LongbowExpertise",
            "WhipExpertise", "UnarmedExpertise", "FishingPoleExpertise", "TwinBladesExpertise", "DaggersExpertise",
            "ClawsExpertise",
            "WorkerLegacy", "WarriorLegacy", "ScholarLegacy", "RogueLegacy", "MutantLegacy", "DraculinLegacy",
            "ImmortalLegacy", "CreatureLegacy", "BruteLegacy", "CorruptionLegacy"
        };

        static readonly FieldInfo FOrder = AccessTools.Field(EclipseTypes.DataService, "_prestigeLeaderboardOrder");
        static readonly FieldInfo FSystem = AccessTools.Field(EclipseTypes.DataService, "_prestigeSystemEnabled");
        static readonly FieldInfo FBoard = AccessTools.Field(EclipseTypes.DataService, "_prestigeLeaderboardEnabled");

        internal static void Complete()
        {
            if (FOrder == null || FSystem == null || FBoard == null) return;
            // Completion only runs while both prestige flags in DataService are true. A missing or
            // non-bool value counts as disabled.
            if (!(FSystem.GetValue(null) is bool systemEnabled) || !systemEnabled) return;
            if (!(FBoard.GetValue(null) is bool boardEnabled) || !boardEnabled) return;
            if (!(FOrder.GetValue(null) is List<string> order)) return;

            // Insert only missing types. Entries already present keep their place.
            int insert = 0;
            // Example: ["Exo", "WorkerLegacy"] becomes ["Experience", "Exo", "SwordExpertise",
            // ..., "ClawsExpertise", "WorkerLegacy", "WarriorLegacy", ...]. Each missing type goes
            // right after the last type from All already placed, and entries not in All keep their
            // relative order.
            foreach (string tab in All)
            {
                int found = -1;
                for (int i = 0; i < order.Count; i++)
                {
                    // The match is ordinal and case-sensitive, so "exo" does not count as "Exo"
                    // and "Exo" would be inserted as well.
                    if (string.Equals(order[i], tab, StringComparison.Ordinal)) { found = i; break; }
                }
                if (found < 0) { order.Insert(insert, tab); insert++; }
                else insert = Math.Max(insert, found + 1);
            }
        }
    }
}
