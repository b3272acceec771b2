/*
 * Replaces the weapon expertise panel's build step while the dependency's stat bonus response has
 * not arrived. The prefix checks the ready flag and the weapon response data: when both are
 * present the original method runs, otherwise WeaponPanelSynth rebuilds the panel from the HUD
 * expertise fields. Synthesis computes one entry per non-zero weapon stat, fills the header, grows
 * the row list and updates each row with a dynamically emitted value formatter and a click
 * handler. The click handler reads the weapon type stored by the last synthesis pass to build its
 * chat command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using BepInEx;

namespace EclipseFixes
{
    // Builds the weapon expertise panel from the HUD data while the stat bonus response
    // data is not complete yet.
    [HarmonyPatch]
    internal class WeaponExpertisePanelPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(EclipseTypes.Tab, "UpdateWeaponExpertisePanel");
        }

        static bool Prefix(object __instance)
        {
            try
            {
                // Fields are looked up on every call. A reflection failure here returns true and
                // lets the original run, so only a readable but incomplete state leads to
                // synthesis.
                bool dataReady = Convert.ToBoolean(
                    AccessTools.Field(EclipseTypes.DataService, "_statBonusDataReady").GetValue(null));
                var weaponData = AccessTools.Field(EclipseTypes.DataService, "_weaponStatBonusData").GetValue(null);
                if (dataReady && weaponData != null)
                    return true; // upstream path takes over as soon as response data is complete
            }
            catch { return true; }
            try { WeaponPanelSynth.Synthesize(__instance); }
            catch (Exception ex) { EclipseFixesPlugin.Logger?.LogError("Weapon panel synthesis failed: " + ex); }
            // Returns false even when synthesis threw, so the original never runs while response
            // data is incomplete.
            return false;
        }
    }

    internal static class WeaponPanelSynth
    {
        // resolved once
        static readonly Type TabT = EclipseTypes.Tab;
        static readonly Type DsT = EclipseTypes.DataService;
        static readonly Type HudT = EclipseTypes.DataHUD;
        static readonly Type HuT = EclipseTypes.HudUtilities;
        /// <summary>
        /// All members are resolved when WeaponPanelSynth is first used. Synthesize calls most of
        /// them without null checks, so one that did not resolve surfaces as an exception caught by
        /// the prefix.
        /// </summary>
        static readonly Type EntryT = TabT.GetNestedType("StatBonusEntry", BindingFlags.NonPublic);
        static readonly FieldInfo FRows = AccessTools.Field(TabT, "_rows");
        static readonly MethodInfo MUpdateHeader = AccessTools.Method(TabT, "UpdateHeader");
        static readonly MethodInfo MUpdateHeaderIcon = AccessTools.Method(TabT, "UpdateHeaderIcon");
        static readonly MethodInfo MEnsureRows = AccessTools.Method(TabT, "EnsureRows");
        static readonly MethodInfo MUpdateRow = AccessTools.Method(TabT, "UpdateRow");
        static readonly MethodInfo MWeaponIcons = AccessTools.Method(TabT, "GetWeaponTypeIconSprites");
        static readonly MethodInfo MFormatWeaponValue = AccessTools.Method(TabT, "FormatWeaponStatValue");
        static readonly FieldInfo FWeaponValues = AccessTools.Field(DsT, "_weaponStatValues");
        static readonly FieldInfo FSynergies = AccessTools.Field(DsT, "_classStatSynergies");
        static readonly FieldInfo FPrestigeMult = AccessTools.Field(DsT, "_prestigeStatMultiplier");
        static readonly FieldInfo FExpType = AccessTools.Field(HudT, "_expertiseType");
        static readonly FieldInfo FExpLevel = AccessTools.Field(HudT, "_expertiseLevel");
        static readonly FieldInfo FExpMax = AccessTools.Field(HudT, "_expertiseMaxLevel");
        static readonly FieldInfo FExpProg = AccessTools.Field(HudT, "_expertiseProgress");
        static readonly FieldInfo FExpPrestige = AccessTools.Field(HudT, "_expertisePrestige");
        static readonly FieldInfo FClassType = AccessTools.Field(HudT, "_classType");
        static readonly FieldInfo FExpBonus = AccessTools.Field(HudT, "_expertiseBonusStats");
        static readonly MethodInfo MSplitPascal = AccessTools.Method(HuT, "SplitPascalCase");
        static readonly MethodInfo MClassSynergy = ResolveClassSynergy();

        // Current selected weapon type root (e.g. "DaggerMastery"), stored per synthesize pass.
        internal static volatile string CurrentWeaponType;

        static MethodInfo ResolveClassSynergy()
        {
            MethodInfo resolved = null;
            // Picks the generic three-parameter ClassSynergy and closes it over the weapon stat
            // enum. On failure this returns null, and every synergy factor in Synthesize becomes
            // 1.
            var m = AccessTools.GetDeclaredMethods(HuT)
                .FirstOrDefault(x => x.Name == "ClassSynergy" && x.IsGenericMethodDefinition && x.GetParameters().Length == 3);
            if (m != null && EclipseTypes.WeaponStatType != null)
                try { resolved = m.MakeGenericMethod(EclipseTypes.WeaponStatType); }
                catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning("WeaponPanelSynth: ClassSynergy<WeaponStatType> resolve failed: " + ex.Message); }
            if (resolved == null)
                EclipseFixesPlugin.Logger?.LogWarning("WeaponPanelSynth: ClassSynergy method not resolved — x1.5 synergy will NOT be applied.");
            return resolved;
        }

        // Rebuilds the StatBonusEntry rows from the HUD's expertise data.
        internal static void Synthesize(object tab)
        {
            WeaponIconGameSprites.Ensure();
            string type = (string)FExpType.GetValue(null);
            int level = Convert.ToInt32(FExpLevel.GetValue(null));
            int maxLevel = Convert.ToInt32(FExpMax.GetValue(null));
            float progress = Convert.ToSingle(FExpProg.GetValue(null));
            int prestige = Convert.ToInt32(FExpPrestige.GetValue(null));
            object classType = FClassType.GetValue(null);
            var bonus = FExpBonus.GetValue(null) as IEnumerable<string>;

            // Counts bonus names that parse, ignoring case, to a non-zero stat; blank, unknown or
            // zero-value names are left out. The header shows this count against a maximum of 4.
            int selected = 0;
            if (bonus != null)
                foreach (string bn in bonus)
                    if (!string.IsNullOrWhiteSpace(bn) && Enum.TryParse(EclipseTypes.WeaponStatType, bn, true, out var bv) && Convert.ToInt32(bv) != 0) selected++;
            float multiplier = Convert.ToSingle(FPrestigeMult.GetValue(null));
            var synergies = FSynergies.GetValue(null);
            var values = FWeaponValues.GetValue(null) as IDictionary;
            // Fraction of max level reached: level 50 of 100 gives 0.5. A max of 0 gives 0, which
            // makes every row value 0.
            float progressWidth = maxLevel > 0 ? (float)level / maxLevel : 0f;

            var entries = new List<object>();
            foreach (object e in Enum.GetValues(EclipseTypes.WeaponStatType))
            {
                // Enum value 0 is skipped here and in the count above, so it never becomes a row.
                if (Convert.ToInt32(e) == 0) continue;
                string name = e.ToString();
                string label = (string)MSplitPascal.Invoke(null, new object[] { name });
                // Unlike the count above, this is an exact, case-sensitive name match against the
                // bonus list.
                bool isSelected = bonus != null && bonus.Contains(name);
                // A stat missing from the dictionary, or a null dictionary, gives a base of 0.
                float baseValue = values != null && values.Contains(e) ? Convert.ToSingle(values[e]) : 0f;
                float syn = MClassSynergy != null && classType != null && synergies != null
                    ? Convert.ToSingle(MClassSynergy.Invoke(null, new object[] { e, classType, synergies })) : 1f;
                // Example: base 10, prestige multiplier 0.1, prestige 2, synergy 1.5 and level
                // 50/100 give 10 × 1.2 × 1.5 × 0.5 = 9.
                float value = baseValue * (1f + multiplier * prestige) * syn * progressWidth;
                // Constructor arguments are stat index, label, value and selected flag, in that
                // order. Non-public binding lets an internal constructor be used.
                var entry = Activator.CreateInstance(EntryT, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new object[] { Convert.ToInt32(e), label, value, isSelected }, null);
                entries.Add(entry);
            }

            // Stored after the entries are built and before rows are wired, so a row click issues
            // the command for the weapon type now on screen.
            CurrentWeaponType = type;

            // diag (throttled): selected names, selected count, green rows and cap keys.
            try
            {
                float now = Time.realtimeSinceStartup;
                if (now >= _nextDiag)
                {
                    _nextDiag = now + 10f;
                    // Counts entries whose IsSelected property reads true. A missing property is
                    // read as false.
                    int green = entries.Count(e => Convert.ToInt32(EntryT.GetProperty("IsSelected")?.GetValue(e) ?? false) != 0);
                    EclipseFixesPlugin.Logger?.LogInfo("[DiagTab] selNames=[" + (bonus == null ? "<null>" : string.Join("|", bonus)) + "] selected=" + selected + " green=" + green + " capKeys=" + (values?.Count ?? -1));
                }
            }
            catch { }

            var weaponIcons = MWeaponIcons.Invoke(null, new object[] { type });
            MUpdateHeaderIcon.Invoke(tab, new object[] { weaponIcons });
            // The header gets the type (empty if null), the selected count, a fixed maximum of 4,
            // the level and the raw progress.
            MUpdateHeader.Invoke(tab, new object[] { type ?? string.Empty, selected, 4, level, progress });

            // One row is requested per entry. The loop below still binds only the smaller of the
            // two counts, so a shorter row list leaves trailing entries unbound.
            MEnsureRows.Invoke(tab, new object[] { entries.Count });

            var rows = FRows.GetValue(tab) as IList;
            // A null or non-list rows field ends the pass after the header has been drawn.
            if (rows == null) return;
            int count = Math.Min(entries.Count, rows.Count);
            var formatWeapon = BuildFormatter();
            // row click sends the customization command for that stat
            var sendCust = Delegate.CreateDelegate(typeof(Action<int>),
                typeof(WeaponPanelSynth).GetMethod("SendWeaponCust", BindingFlags.Static | BindingFlags.Public));
            for (int i = 0; i < count; i++)
                MUpdateRow.Invoke(null, new object[] { rows[i], entries[i], formatWeapon, sendCust });
        }

        static float _nextDiag;
        /// <summary>
        /// Example: type DaggerMastery and stat 3 send ".wep cst DaggerMastery 3"; with no stored
        /// type it sends ".wep cst 3". If SendCommand is not found, nothing is sent.
        /// </summary>
        public static void SendWeaponCust(int statIndex)
        {
            try
            {
                var co = AccessTools.Method(EclipseTypes.Quips, "SendCommand");
                string root = CurrentWeaponType;
                string cmd = string.IsNullOrWhiteSpace(root)
                    ? $".wep cst {statIndex}" : $".wep cst {root} {statIndex}";
                if (co == null) return;
                co.Invoke(null, new object[] { cmd });
            }
            catch (Exception ex) { EclipseFixesPlugin.Logger?.LogError("SendWeaponCust: " + ex); }
        }

        static Delegate BuildFormatter()
        {
            // The final argument true skips visibility checks, so the emitted code can call the
            // non-public getters and the formatter. The method is owned by this module.
            var dyn = new DynamicMethod("EfFmtWeapon", typeof(string), new[] { EntryT }, typeof(WeaponPanelSynth).Module, true);
            var il = dyn.GetILGenerator();
            var getIdx = EntryT.GetMethod("get_StatIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var getVal = EntryT.GetMethod("get_Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Ldarga loads the entry argument's address, the form used to call instance getters on
            // a value-type argument. The stack then holds StatIndex and Value for the call to
            // FormatWeaponStatValue.
            il.Emit(OpCodes.Ldarga_S, (byte)0);
            il.Emit(OpCodes.Call, getIdx);
            il.Emit(OpCodes.Ldarga_S, (byte)0);
            il.Emit(OpCodes.Call, getVal);
            il.Emit(OpCodes.Call, MFormatWeaponValue);
            il.Emit(OpCodes.Ret);
            // The delegate type is Func<entry, string>, built at runtime because the entry type is
            // only known through reflection.
            var delType = typeof(Func<,>).MakeGenericType(EntryT, typeof(string));
            return dyn.CreateDelegate(delType);
        }
    }
}
