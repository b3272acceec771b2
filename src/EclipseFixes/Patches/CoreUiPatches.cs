/*
 * Harmony patches on the dependency's character menu and HUD. A transpiler rewrites the
 * max-choices constant passed to the legacies panel header. A postfix on the HUD weapon and blood
 * stat updates runs the fourth-stat repair, the profession icon healer and a throttled diagnostic
 * dump, each in its own try so one failure does not stop the others. Before its throttle check,
 * the dump also re-runs two one-shot patch helpers on every HUD update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EclipseFixes
{
    // Raises the max-choices argument passed to UpdateHeader in the blood legacies panel
    // from 3 to 4.
    [HarmonyPatch]
    internal class LegacyPanelMaxChoicesPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(EclipseTypes.Tab, "UpdateBloodLegaciesPanel");
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            // Starting at 3 keeps list[i - 3] in range. An ldc.i4.3 exactly three instructions
            // before a call to Tab.UpdateHeader marks the constant to raise. Every matching call
            // site is rewritten and logged, and if none matches the instructions come back
            // unchanged.
            for (int i = 3; i < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Call && list[i].operand is MethodInfo m
                    && m.Name == "UpdateHeader" && m.DeclaringType == EclipseTypes.Tab
                    && list[i - 3].opcode == OpCodes.Ldc_I4_3)
                {
                    // Only the opcode changes. Neither ldc.i4.3 nor ldc.i4.4 takes an operand, and
                    // labels or blocks attached to this instruction stay in place.
                    list[i - 3].opcode = OpCodes.Ldc_I4_4;
                    EclipseFixesPlugin.Logger?.LogInfo("Legacy panel max choices: 3 -> 4.");
                }
            }
            return list;
        }
    }

    // Postfix on the HUD weapon/blood stat updates: repairs the 4th stat line, then runs the
    // throttled diagnostic dump.
    [HarmonyPatch]
    internal class HudFourthStatPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Each method is yielded only if found, so a missing one drops just that target.
            var wep = AccessTools.Method(EclipseTypes.HudUpdateManager, "UpdateWeaponStats");
            var blood = AccessTools.Method(EclipseTypes.HudUpdateManager, "UpdateBloodStats");
            if (wep != null) yield return wep;
            if (blood != null) yield return blood;
        }

        /// <summary>
        /// __args holds the patched method's arguments as received. The dump reads index 0 as the
        /// bonus stat names, 1 as the text objects and 3 as a formatter delegate.
        /// </summary>
        static void Postfix(object[] __args)
        {
            // Fourth-stat errors go to NoteError. The icon tick and the dump swallow theirs, so a
            // failure in either never reaches the HUD update.
            try { FourthStat.Apply(__args); }
            catch (Exception ex) { FourthStat.NoteError(ex); }
            try { ProfessionIconHealer.Tick(); }
            catch { }
            try { StatLineDiag.MaybeDump(__args); }
            catch { }
        }
    }

    /// <summary>
    /// Exists only to produce the [Diag4] log line. It reads the dependency's static fields by
    /// reflection and never writes them.
    /// </summary>
    internal static class StatLineDiag
    {
        // [Diag4] dump: the arguments the HUD stat update receives + the caps and bonus stat
        // lists the data services hold. Throttled — the HUD update runs every tick.
        static readonly FieldInfo FCaps = AccessTools.Field(EclipseTypes.DataService, "_weaponStatValues");
        static readonly FieldInfo FBonusW = AccessTools.Field(EclipseTypes.DataHUD, "_expertiseBonusStats");
        static readonly FieldInfo FBonusB = AccessTools.Field(EclipseTypes.DataHUD, "_legacyBonusStats");
        /// <summary>
        /// Realtime second at which the next dump may run. It starts at 0, so the first call dumps.
        /// </summary>
        static float _next;

        internal static void MaybeDump(object[] args)
        {
            // Re-run the one-shot patch helpers on every HUD update.
            WireParseDiagPatch.TryApplyOnce();
            TabGlow.TryApplyOnce();
            // realtimeSinceStartup is unscaled, so the 10-second gap holds even when game time is
            // paused or slowed.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _next) return;
            _next = now + 10f;
            try
            {
                var bonus = args[0] as System.Collections.IEnumerable;
                string bonusStr = bonus == null ? "<null-list>" : string.Join("|", bonus.Cast<object>().Select(x => x == null ? "<null>" : "'" + x + "'"));
                var texts = args[1] as System.Collections.IEnumerable;
                var textList = texts == null ? null : texts.Cast<object>().ToArray();
                // A failed cast leaves ce null and sample stays <n/a>. The formatter is only tried
                // on a non-blank string first bonus name, with 0 as its int argument.
                var ce = args[3] as Func<int, string, string>;
                string sample = "<n/a>";
                var first = bonus != null ? bonus.Cast<object>().FirstOrDefault() : null;
                if (ce != null && first is string fs && !string.IsNullOrWhiteSpace(fs))
                {
                    try
                    {
                        sample = "'" + ce(0, fs) + "'";
                    }
                    catch (Exception cex) { sample = "THROW:" + cex.GetType().Name + ":" + cex.Message; }
                }
                // Per text (first three): content length, activeInHierarchy and enabled.
                string textsStr = "<null-texts>";
                if (textList != null)
                {
                    var txd = new System.Collections.Generic.List<string>();
                    for (int ti = 0; ti < textList.Length && ti < 3; ti++)
                    {
                        var tx = textList[ti];
                        if (tx == null) { txd.Add(ti + "=<null>"); continue; }
                        string content = "?";
                        try
                        {
                            // Content is read through a String property, falling back to Text.
                            // Only its length is logged, for example 12ch.
                            var raw = tx.GetType().GetProperty("String")?.GetValue(tx) ?? tx.GetType().GetProperty("Text")?.GetValue(tx);
                            content = raw != null ? (raw.ToString()?.Length ?? 0) + "ch" : "?";
                        }
                        catch { }
                        bool actH = false, en = false;
                        try
                        {
                            var com = tx as UnityEngine.Component;
                            actH = com != null && com.gameObject.activeInHierarchy;
                            // Convert.ToBoolean(null) gives false, so a text object with no
                            // enabled property logs en:False.
                            en = Convert.ToBoolean(tx.GetType().GetProperty("enabled")?.GetValue(tx));
                        }
                        catch { }
                        txd.Add(ti + "=act:" + actH + ",en:" + en + "," + content);
                    }
                    textsStr = string.Join(" ", txd);
                }
                int capKeys = 0;
                // -1 means the field or dictionary was not available; -2 means reading it threw.
                try { capKeys = (FCaps?.GetValue(null) as System.Collections.IDictionary)?.Count ?? -1; } catch { capKeys = -2; }
                // Bonus stat lists the HUD data holds this tick.
                var rb = FBonusW?.GetValue(null) as IEnumerable<string>;
                string expB = rb == null ? "<err>" : string.Join("|", rb);
                var rl = FBonusB?.GetValue(null) as IEnumerable<string>;
                string legB = rl == null ? "<err>" : string.Join("|", rl);
                EclipseFixesPlugin.Logger?.LogInfo("[Diag4] bonus=[" + bonusStr + "] caps=" + capKeys + " sample=" + sample + " texts=[" + textsStr + "] expB=[" + expB + "] legB=[" + legB + "]");
            }
            catch (Exception ex) { EclipseFixesPlugin.Logger?.LogWarning("[Diag4] dump failed: " + ex.Message); }
        }
    }
}
