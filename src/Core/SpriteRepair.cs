using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EclipseFixes;

/// <summary>
/// Sprite lookup in the HUD sprite registry (HudData.Sprites, filled by HudUtilities.FindSprites).
/// A destroyed sprite counts as absent.
/// </summary>
internal static class SpriteRepair
{
    private static readonly FieldInfo FHudSprites = AccessTools.Field(EclipseTypes.HudData, "Sprites");

    internal static Sprite Get(string key)
    {
        if (string.IsNullOrEmpty(key) || FHudSprites?.GetValue(null) is not Dictionary<string, Sprite> sprites) return null;
        return sprites.TryGetValue(key, out Sprite s) && s != null ? s : null;
    }
}
