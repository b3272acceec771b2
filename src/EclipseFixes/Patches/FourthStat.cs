using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace EclipseFixes
{
    // The HUD stat update fills only the first three stat lines. Writes the 4th bonus stat into
    // the 4th line (hidden when there is no 4th stat).
    internal static class FourthStat
    {
        static bool _errorLogged;

        // args as StatLineDiag reads them: [0] bonus stat names, [1] the HUD stat lines,
        // [3] the line formatter (index, stat name).
        internal static void Apply(object[] args)
        {
            var bonus = args[0] as IList<string>;
            var lines = args[1] as IList;
            var format = args[3] as Func<int, string, string>;
            if (bonus == null || lines == null || format == null || lines.Count < 4) return;
            var line = lines[3] as UnityEngine.Component;
            if (line == null) return;
            string name = bonus.Count > 3 ? bonus[3] : null;
            if (string.IsNullOrWhiteSpace(name))
            {
                line.gameObject.SetActive(false);
                return;
            }
            AccessTools.Method(line.GetType(), "ForceSet", new[] { typeof(string) }).Invoke(line, new object[] { format(3, name) });
            line.gameObject.SetActive(true);
        }

        // Logged once: the HUD update runs every tick.
        internal static void NoteError(Exception ex)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            EclipseFixesPlugin.Logger?.LogError("FourthStat: " + ex);
        }
    }
}
