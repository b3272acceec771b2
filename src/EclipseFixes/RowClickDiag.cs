/*
 * Replaces the click handling on the tab's stat-bonus rows with a logged, debounced listener, and
 * logs every command passed to Quips.SendCommand. A postfix on UpdateRow hands the row and its
 * handler to RowClickDiag.Apply, which first installs the SendCommand logging prefix. Apply then
 * clears the row button's onClick and adds a listener that logs, drops repeats within 0.3 seconds
 * per handler and stat, and calls the handler with the stat index. Rows without a button get a
 * SimpleStunButton added at runtime with the same listener. Row members are read through
 * reflection handles resolved once.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EclipseFixes;

// Patches Quips.SendCommand lazily, once the world is ready, to log every command sent.
internal static class QuipsDiagPatch
{
    /// <summary>
    /// This flag is set before the attempt, so a failed lookup or patch is not retried on later
    /// rows.
    /// </summary>
    private static bool _attempted;
    
    internal static void EnsureApplied()
    {
        if (_attempted) return;
        _attempted = true;
        try
        {
            // The lookup asks for the overload taking exactly one string.
            var m = AccessTools.Method(EclipseTypes.Quips, "SendCommand", new System.Type[] { typeof(string) });
            if (m == null) { EclipseFixesPlugin.Logger?.LogWarning("[ClickDiag] Quips.SendCommand not found."); return; }
            var pre = typeof(QuipsDiagPatch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
            if (pre == null) { EclipseFixesPlugin.Logger?.LogWarning("[ClickDiag] prefix method not found."); return; }
            // The patch is applied at runtime through the shared Harmony instance rather than by
            // attribute, so it waits until Apply first runs.
            EclipseFixesPlugin.HarmonyInst.Patch(m, prefix: new HarmonyMethod(pre));
            EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] Quips.SendCommand prefix applied lazily (world ready).");
        }
        catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("[ClickDiag] lazy Quips patch failed: " + e); }
    }

    /// <summary>
    /// Harmony binds this parameter by name, so it must match the original method's parameter name.
    /// </summary>
    static void Prefix(string command)
    {
        EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] Quips.SendCommand: " + command);
    }
}

// Postfix on the tab's UpdateRow (runs once per row rebuild).
[HarmonyPatch]
internal class UpdateRowClickDiagPostfix
{
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(EclipseTypes.Tab, "UpdateRow");
    }

    /// <summary>
    /// __args holds the original call's arguments in declaration order.
    /// </summary>
    static void Postfix(object[] __args)
    {
        try { RowClickDiag.Apply(__args); }
        catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("[ClickDiag] UpdateRow postfix failed: " + e); }
    }
}

internal static class RowClickDiag
{
    // Minimum gap between two accepted clicks on the same handler and stat.
    private const float ClickDebounceSeconds = 0.3f;

    /// <summary>
    /// These handles resolve once, when the class is first used; any may be null, and Apply checks
    /// RowT and PButton before use.
    /// </summary>
    private static readonly System.Type RowT = EclipseTypes.Tab?.GetNestedType("StatBonusRow", BindingFlags.NonPublic);
    private static readonly PropertyInfo PButton = RowT?.GetProperty("Button", BindingFlags.Public | BindingFlags.Instance);
    private static readonly PropertyInfo PRoot = RowT?.GetProperty("Root", BindingFlags.Public | BindingFlags.Instance);
    private static readonly PropertyInfo PStatIndex = RowT?.GetProperty("StatIndex", BindingFlags.Public | BindingFlags.Instance);

    // Rows where our fallback click handler is already attached, with the fallback button's
    // onClick — avoid stacking handlers if UpdateRow runs again over the same row object.
    private static readonly Dictionary<object, UnityEvent> _fallbackAttached = new Dictionary<object, UnityEvent>();

    // Shared debounce ledger for all attached listeners, keyed by "<handler>:<stat>".
    private static readonly Dictionary<string, float> _lastAcceptedClick = new Dictionary<string, float>();

    /// <summary>
    /// Expects the row at index 0 and an Action&lt;int&gt; handler at index 3; any other delegate
    /// type leaves onClicked null.
    /// </summary>
    internal static void Apply(object[] args)
    {
        // Ensure the Quips.SendCommand logger is subscribed once the world+client exist.
        QuipsDiagPatch.EnsureApplied();

        var row = args.Length > 0 ? args[0] : null;
        var onClicked = args.Length > 3 ? args[3] as Action<int> : null;
        if (row == null || RowT == null || PButton == null) { EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] UpdateRow: row=NULL or StatBonusRow type unresolved."); return; }

        var button = PButton.GetValue(row);
        var rootObj = PRoot != null ? PRoot.GetValue(row) : null;
        // Root may be either a Component or a GameObject; both resolve to the same GameObject.
        var go = (rootObj as UnityEngine.Component)?.gameObject ?? (rootObj as UnityEngine.GameObject);
        var goName = go != null ? go.name : "?";
        // A missing StatIndex property yields -1.
        int statIdx = System.Convert.ToInt32(PStatIndex != null ? PStatIndex.GetValue(row) : -1);

        // A destroyed Unity object still has a reference but compares equal to null through
        // Unity's overloaded ==, so both cases count as no button.
        if (button == null || (button is UnityEngine.Object buttonObj && buttonObj == null))
        {
            EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] UpdateRow: row.Button == NULL (stat={statIdx}, go={goName}) — original never subscribes.");
            AttachFallback(row, go, onClicked);
            return;
        }

        // Read onClick via reflection, on the button's runtime type.
        var onClickProp = button.GetType().GetProperty("onClick", BindingFlags.Public | BindingFlags.Instance);
        var onClickVal = onClickProp?.GetValue(button);
        // Only onClick values derived from UnityEvent can be cleared and subscribed here.
        var ue = onClickVal as UnityEvent;
        if (ue == null)
        {
            EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] UpdateRow: onClick unavailable ({onClickVal?.GetType().FullName ?? "null"}, go={goName})");
            return;
        }

        // Clean slate: drop the original listeners so only ours fires.
        ue.RemoveAllListeners();
        // Because listeners are cleared first on every pass, repeated UpdateRow calls on one
        // button leave exactly one listener.
        AttachClickHandler(ue, row, goName, onClicked);
        EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] UpdateRow stat={statIdx} go={goName} button=OK onClick={onClickVal.GetType().Name} listener attached (handler={(onClicked != null ? onClicked.Method.Name : "NULL")})");
    }

    // Logs each click, drops duplicates of the same handler and stat inside the debounce
    // window, then invokes the row's handler with the stat index.
    private static void AttachClickHandler(UnityEvent ue, object row, string goName, Action<int> onClicked)
    {
        ue.AddListener(() =>
        {
            // The stat index is read at click time, so a reused row reports its current stat; any
            // read failure, including a null PStatIndex, leaves -1.
            int statIdx = -1;
            try { statIdx = System.Convert.ToInt32(PStatIndex.GetValue(row)); } catch { }
            string handlerName = onClicked != null ? onClicked.Method.Name : "NULL";
            EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] row click: stat={statIdx}, go={goName}, handler={handlerName}");
            // Keys take the form "<method>:<stat>", so different stats or handlers debounce
            // independently.
            string clickKey = handlerName + ":" + statIdx;
            // Real time since startup ignores Time.timeScale, so pausing or slowing the game does
            // not stretch the window.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Example: accepted at 10.00, a click at 10.20 is dropped (0.20 < 0.3), one at 10.35
            // is accepted; dropped clicks don't refresh the timestamp.
            if (_lastAcceptedClick.TryGetValue(clickKey, out var lastAt) && (now - lastAt) < ClickDebounceSeconds)
            {
                EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] debounced duplicate click: stat={statIdx}, handler={handlerName} ({ClickDebounceSeconds.ToString("0.0")}s window) - command NOT sent");
                return;
            }
            // The timestamp is recorded even when onClicked is null, so clicks on handler-less
            // rows are still debounced.
            _lastAcceptedClick[clickKey] = now;
            if (onClicked == null) return;
            // Exceptions are caught here so they are logged rather than passed on to the event's
            // invoke.
            try { onClicked.Invoke(statIdx); }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("[ClickDiag] click handler threw: " + e); }
        });
    }

    // When the row has no button, add one to its GameObject and subscribe to it.
    
    private static void AttachFallback(object row, GameObject go, Action<int> onClicked)
    {
        if (go == null) { EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] fallback: row has no GameObject, cannot attach."); return; }
        // The dictionary is keyed by GameObject, so a rebuilt row over the same object reuses its
        // fallback button.
        if (_fallbackAttached.TryGetValue(go, out var attached))
        {
            // Already has our fallback from a previous UpdateRow pass: resubscribe with this pass's handler.
            if (attached != null) { attached.RemoveAllListeners(); AttachClickHandler(attached, row, go.name, onClicked); }
            return;
        }
        // A null placeholder is stored first; if any later step fails, the entry stays null and
        // later passes for this object return without retrying.
        _fallbackAttached[go] = null;
        try
        {
            var btnType = FindType("SimpleStunButton");
            if (btnType == null) { EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] fallback: SimpleStunButton type not found."); return; }
            // Picks the parameterless generic AddComponent<T>() definition, since the component
            // type is only known at runtime.
            var addMethod = typeof(GameObject).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (addMethod == null) { EclipseFixesPlugin.Logger?.LogInfo("[ClickDiag] fallback: AddComponent<T> not found."); return; }
            var comp = addMethod.MakeGenericMethod(btnType).Invoke(go, null);
            var onClickVal = comp?.GetType().GetProperty("onClick", BindingFlags.Public | BindingFlags.Instance)?.GetValue(comp);
            var ue = onClickVal as UnityEvent;
            if (ue == null)
            {
                EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] fallback: created {btnType.Name} but onClick unavailable ({onClickVal?.GetType().FullName ?? "null"})");
                return;
            }
            // The entry is replaced with the real onClick only after the subscription target is
            // confirmed.
            _fallbackAttached[go] = ue;
            AttachClickHandler(ue, row, go.name, onClicked);
            EclipseFixesPlugin.Logger?.LogInfo($"[ClickDiag] fallback: added {btnType.Name} to {go.name} and subscribed.");
        }
        catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("[ClickDiag] fallback failed: " + e); }
    }

    /// <summary>
    /// Returns the first type whose simple name matches, in the order GetAssemblies lists
    /// assemblies, or null if none matches.
    /// </summary>
    private static System.Type FindType(string shortName)
    {
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            System.Type[] ts;
            // GetTypes can throw for assemblies with unloadable types; such assemblies are skipped
            // entirely.
            try { ts = a.GetTypes(); } catch { continue; }
            foreach (var t in ts)
                if (t.Name == shortName) return t;
        }
        return null;
    }
}
