using System;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes
{
    /// <summary>
    /// Prestige leaderboard row cleanup. Pins the three row labels to left /
    /// middle / right positions with fixed widths. This only reads the finished row and positions it.
    /// </summary>
    [HarmonyPatch]
    internal class PrestigeRowAlignPatch
    {
        const string RowName = "PrestigeRow";
        const float Pad = 10f;   // left rank inset
        const float RankW = 22f; // narrow number well
        const float Gap = 10f;   // name ▸ value breathing room
        const float ValueW = 56f;
        const float TextH = 20f;

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("Eclipse.Services.CharacterMenu.Tabs.PrestigeTab"),
                "CreateLeaderboardRow");
        }

        static void Postfix(object __0)
        {
            try
            {
                Transform row = __0 as Transform;
                if (row == null || row.childCount == 0) return;
                // The card is the row's last child; the name check skips rows built some other
                // way.
                Transform card = row.GetChild(row.childCount - 1);
                // Children 0, 1 and 2 are taken as rank, name and value, in that order.
                if (card == null || card.name != RowName || card.childCount < 3) return;
                PinLeft(card.GetChild(0), Pad, RankW);             // rank
                // With these constants the name starts 42 (10 + 22 + 10) from the left edge and
                // ends 76 (10 + 56 + 10) from the right, leaving a 10-unit gap beside the rank and
                // beside the value.
                PinName(card.GetChild(1), Pad + RankW + Gap, Pad + ValueW + Gap);
                PinRight(card.GetChild(2), Pad, ValueW);           // value: flush right
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("PrestigeRowAlign: " + e); }
        }

        // Mark our children ignoreLayout so a layout group on the row can't resize or move them.
        static void Freeze(Transform t)
        {
            // An existing LayoutElement is reused, so repeated calls don't stack components.
            LayoutElement le = t.GetComponent<LayoutElement>();
            if (le == null) le = t.gameObject.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
        }

        static RectTransform FreezeRt(Transform t)
        {
            Freeze(t);
            // A non-RectTransform gives null and the callers skip positioning, but the
            // LayoutElement has already been set.
            return t as RectTransform;
        }

        // x = offset from the row's LEFT edge to the label's left edge
        static void PinLeft(Transform t, float x, float w)
        {
            RectTransform rt = FreezeRt(t); if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(w, TextH);
        }
        // rightInset = offset from the row's RIGHT edge to the label's right edge
        static void PinRight(Transform t, float rightInset, float w)
        {
            RectTransform rt = FreezeRt(t); if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            // x is negative because the anchor and pivot sit on the right edge. An inset of 10
            // puts the label's right edge 10 units inside the row.
            rt.anchoredPosition = new Vector2(-rightInset, 0f);
            rt.sizeDelta = new Vector2(w, TextH);
        }
        // left/rightInset are stretch offsets relative to the row edges, vertically centered
        static void PinName(Transform t, float left, float rightInset)
        {
            RectTransform rt = FreezeRt(t); if (rt == null) return;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            // Y offsets of ±10 make a 20-unit-tall label centered on the row's middle.
            rt.offsetMin = new Vector2(left, -TextH * 0.5f);
            rt.offsetMax = new Vector2(-rightInset, TextH * 0.5f);
        }
    }
}
