/*
 * Gives each weapon type an icon chosen from the sprites Unity has loaded, and tags which stat
 * panel of the game's tab is being updated. Ensure scans every loaded Sprite for names that match
 * a weapon's token groups and ranks the matches. It stores the winner in HudData.Sprites under an
 * alias and puts that alias first in the weapon's icon name chain, both reached by reflection.
 * Weapons stay in a shared pending set, and repeated calls rescan them at most every 30 seconds.
 * Two Harmony prefixes set StatSynergyMarker.PanelKind before the weapon or blood panel update
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes;

internal static class WeaponIconGameSprites
{
    // Gives each weapon type an icon taken from the sprites the game has loaded.
    //
    // Matching sprites are registered in HudData.Sprites under "EclipseFixes_<Weapon>", and that
    // key is put first in the weapon's icon name chain. A weapon stays pending, and is scanned
    // again after a cooldown, until a game-authored "Stunlock_Icon" sprite has been found for it.
    internal static void Ensure()
    {
        // Any exception is logged and ends only this scan; weapons not yet finished stay pending
        // for the next call.
        try
        {
            // With icons turned off in config, or every weapon finished, there is no work to do.
            if (!EclipseFixesPlugin.CfgIcons.Value || _pending.Count == 0)
                return;
            float now = Time.realtimeSinceStartup;
            // The first call always passes because _lastScanTime starts at negative infinity.
            // After a scan at 100 s, a call at 120 s returns early, while one at 130 s scans
            // again.
            if (!float.IsNegativeInfinity(_lastScanTime) && now - _lastScanTime < RescanCooldown)
                return;
            // The time is stamped before the reflection lookups, so when HudData or its fields are
            // missing, the warning repeats at most once per cooldown.
            _lastScanTime = now;
            if (HudDataT == null)
            {
                EclipseFixesPlugin.Logger?.LogWarning("WeaponIconGameSprites: HudData not found.");
                return;
            }
            // This is null if the static field is absent or is not a Dictionary<string, Sprite>.
            var sprites = AccessTools.Field(HudDataT, "Sprites")?.GetValue(null) as Dictionary<string, Sprite>;
            if (sprites == null)
            {
                EclipseFixesPlugin.Logger?.LogWarning("WeaponIconGameSprites: HudData.Sprites not found.");
                return;
            }
            // The non-generic IDictionary is keyed by weapon name, and its values are read as
            // string arrays of sprite keys.
            var chains = AccessTools.Field(EclipseTypes.Tab, "WeaponTypeIconSpriteNames")?.GetValue(null) as IDictionary;
            if (chains == null)
            {
                EclipseFixesPlugin.Logger?.LogWarning("WeaponIconGameSprites: weapon icon dictionary not found.");
                return;
            }
            // The sprite list is fetched once per scan and shared by all pending weapons. Unlike a
            // scene search, it includes loaded sprites that no active object uses.
            var all = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (var (weapon, families) in Plan)
            {
                if (!_pending.Contains(weapon))
                    continue;
                List<Sprite>? found = null;
                // The token groups are tried in priority order, and found is rebuilt for each one.
                // The first group that yields any sprite stops the search, so a later group never
                // adds more candidates.
                foreach (var tokens in families)
                {
                    found = new List<Sprite>();
                    foreach (var s in all)
                    {
                        // The null test covers destroyed Unity objects and sprites without a name.
                        var n = s != null ? s.name : null;
                        if (string.IsNullOrEmpty(n)) continue;
                        // The match is a case-insensitive substring test, and the break adds a
                        // sprite only once even if several tokens match it.
                        foreach (var tok in tokens)
                            if (n.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0) { found.Add(s); break; }
                    }
                    if (found.Count > 0) break;
                }
                // found stays null only when a weapon has no token groups at all.
                if (found == null || found.Count == 0)
                {
                    // HashSet.Add returns false on repeats, so this message is logged once per
                    // weapon however many scans miss.
                    if (_loggedNoCandidates.Add(weapon))
                        EclipseFixesPlugin.Logger?.LogInfo($"WeaponIconGameSprites: no game sprite candidates for {weapon}");
                    continue;
                }
                // Prefer game-authored Stunlock_Icon art, then names containing "icon",
                // then the shortest name, then alphabetical order.
                var best = found
                    .OrderBy(s => ArtRank(s.name))
                    .ThenBy(s => s.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                    .ThenBy(s => s.name.Length)
                    .ThenBy(s => s.name, StringComparer.OrdinalIgnoreCase)
                    .First();
                var alias = "EclipseFixes_" + weapon;
                // The change flag only controls logging; it is true when the alias is new or now
                // points to a different Sprite object.
                var changed = !sprites.TryGetValue(alias, out var existing) || !ReferenceEquals(existing, best);
                // The alias is rewritten on every scan, so a better sprite that loads later
                // replaces an earlier pick.
                sprites[alias] = best;
                // A missing entry, or a value that is not a string array, falls back to the shared
                // sword icon.
                var oldChain = chains.Contains(weapon) ? chains[weapon] as string[] : null;
                if (oldChain == null)
                    oldChain = new[] { SharedWeaponIcon };
                // The alias goes first, then the old keys in their order, dropping empties, the
                // alias and duplicates. For example, {"EclipseFixes_Sword", "A", "A", ""} becomes
                // {"EclipseFixes_Sword", "A"}.
                var chain = new List<string>(oldChain.Length + 2) { alias };
                foreach (var key in oldChain)
                    if (!string.IsNullOrEmpty(key) && key != alias && !chain.Contains(key))
                        chain.Add(key);
                // The array is replaced, not edited in place.
                chains[weapon] = chain.ToArray();
                // Game-authored art is final; any other pick is checked again on a later scan.
                if (best.name.StartsWith(GameArtPrefix, StringComparison.OrdinalIgnoreCase))
                    _pending.Remove(weapon);
                if (changed)
                {
                    // At most ten candidate names are listed, to keep the log line bounded.
                    var names = string.Join(", ", found.Select(c => c.name).Take(10));
                    EclipseFixesPlugin.Logger?.LogInfo($"WeaponIconGameSprites: {weapon} -> '{best.name}' ({found.Count} candidates: {names})");
                }
            }
        }
        catch (Exception ex)
        {
            EclipseFixesPlugin.Logger?.LogError("WeaponIconGameSprites: " + ex);
        }
    }

    // Lower = better: Stunlock_Icon game art first, then other art, then Poneti/FantasyIcon art.
    private static int ArtRank(string name)
    {
        // ArtRank is the first sort key, so "UI_Icon_Sword" (rank 1) beats
        // "Poneti_Icon_Sword_v2_48" (rank 2) even though both contain "icon".
        if (name.StartsWith(GameArtPrefix, StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.StartsWith("Poneti", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("FantasyIcon", StringComparison.OrdinalIgnoreCase)) return 2;
        return 1;
    }

    /// <summary>
    /// This is null when the type is not found; Ensure checks it and warns.
    /// </summary>
    private static readonly Type? HudDataT = AccessTools.TypeByName("Eclipse.Services.HUD.Shared.HudData");
    private static readonly string[] AllWeapons =
    {
        "Sword", "Axe", "Mace", "Spear", "Crossbow", "GreatSword",
        "Slashers", "Pistols", "Reaper", "Longbow", "Whip", "TwinBlades",
        "Daggers", "Claws", "FishingPole", "Unarmed",
    };
    /// <summary>
    /// Every weapon starts pending and leaves the set only once a Stunlock_Icon sprite has been
    /// picked for it.
    /// </summary>
    private static readonly HashSet<string> _pending = new HashSet<string>(AllWeapons);
    /// <summary>
    /// These weapons have already had their "no candidates" message logged.
    /// </summary>
    private static readonly HashSet<string> _loggedNoCandidates = new HashSet<string>();
    /// <summary>
    /// The cooldown is in seconds, compared against Time.realtimeSinceStartup.
    /// </summary>
    private const float RescanCooldown = 30f;
    private static float _lastScanTime = float.NegativeInfinity;
    /// <summary>
    /// This is the sole chain entry used when a weapon has no existing icon chain.
    /// </summary>
    private const string SharedWeaponIcon = "Poneti_Icon_Sword_v2_48";
    /// <summary>
    /// The prefix both ranks a sprite first and marks its weapon as finished.
    /// </summary>
    private const string GameArtPrefix = "Stunlock_Icon";

    // {chain key, [candidate-name token groups, in priority order]}.
    //
    // A token group matches a sprite when its name contains any token in the group; the first
    // group that matches anything wins.
    private static readonly (string Weapon, string[][] Families)[] Plan =
    {
        ("Sword",       new[] { new[] { "stunlock_icon_ironsword", "stunlock_icon_weapon_sword", "stunlock_icon_sword" }, new[] { "icon_sword", "iconsword" } }),
        ("Axe",         new[] { new[] { "stunlock_icon_ironaxe", "stunlock_icon_weapon_axe", "stunlock_icon_axe" }, new[] { "icon_axe", "iconaxe", "axes" } }),
        ("Mace",        new[] { new[] { "stunlock_icon_ironmace", "stunlock_icon_weapon_mace", "stunlock_icon_hammer" }, new[] { "icon_hammer", "iconhammer", "icon_mace", "mace" } }),
        ("Spear",       new[] { new[] { "stunlock_icon_ironspear", "stunlock_icon_weapon_spear", "stunlock_icon_spear" }, new[] { "icon_spear", "spear" } }),
        ("Crossbow",    new[] { new[] { "stunlock_icon_ironcrossbow", "stunlock_icon_weapon_crossbow", "stunlock_icon_crossbow" }, new[] { "icon_crossbow", "crossbow" } }),
        ("GreatSword",  new[] { new[] { "stunlock_icon_irongreatsword", "stunlock_icon_weapon_greatsword", "stunlock_icon_greatsword" }, new[] { "icon_greatsword", "greatsword" } }),
        ("Slashers",    new[] { new[] { "stunlock_icon_ironslashers", "stunlock_icon_weapon_slashers", "stunlock_icon_slasher" }, new[] { "icon_slasher", "slasher" } }),
        ("Pistols",     new[] { new[] { "stunlock_icon_ironpistols", "stunlock_icon_weapon_pistols", "stunlock_icon_pistol" }, new[] { "icon_pistol", "pistol" } }),
        ("Reaper",      new[] { new[] { "stunlock_icon_ironreaper", "stunlock_icon_weapon_reaper", "stunlock_icon_reaper" }, new[] { "icon_scythe", "icon_reaper", "scythe", "reaper" } }),
        ("Longbow",     new[] { new[] { "stunlock_icon_ironlongbow", "stunlock_icon_weapon_longbow", "stunlock_icon_longbow" }, new[] { "icon_bow", "longbow" } }),
        ("Whip",        new[] { new[] { "stunlock_icon_ironwhip", "stunlock_icon_weapon_whip", "stunlock_icon_whip" }, new[] { "icon_whip", "whip" } }),
        ("TwinBlades",  new[] { new[] { "stunlock_icon_irontwinblades", "stunlock_icon_weapon_twinblades", "stunlock_icon_twinblade" }, new[] { "twinblade", "dualblade", "twinsword" } }),
        ("Daggers",     new[] { new[] { "stunlock_icon_irondagger", "stunlock_icon_weapon_daggers", "stunlock_icon_dagger" }, new[] { "dagger" } }),
        ("Claws",       new[] { new[] { "stunlock_icon_ironclaw", "stunlock_icon_weapon_claws", "stunlock_icon_claw" }, new[] { "claw" } }),
        ("FishingPole", new[] { new[] { "stunlock_icon_fishingrod", "stunlock_icon_fishingpole", "stunlock_icon_fishing" }, new[] { "fishingrod", "fishrod", "fishingpole", "fishpole" }, new[] { "fishing" } }),
        ("Unarmed",     new[] { new[] { "stunlock_icon_ability_unarmed", "stunlock_icon_unarmed" }, new[] { "unarmed", "barehand", "fist", "punch" } }),
    };
}

// Marks the weapon expertise panel as the one being updated.
[HarmonyPatch]
internal class StatPanelKindWeaponPatch
{
    /// <summary>
    /// The target is resolved by name on EclipseTypes.Tab when Harmony applies the patch.
    /// </summary>
    private static System.Reflection.MethodBase? TargetMethod()
        => AccessTools.Method(EclipseTypes.Tab, "UpdateWeaponExpertisePanel");
    /// <summary>
    /// As a prefix, this sets PanelKind before the weapon expertise panel update begins.
    /// </summary>
    private static void Prefix() => StatSynergyMarker.PanelKind = StatSynergyMarker.WeaponPanel;
}



// Marks the blood legacies panel as the one being updated.
[HarmonyPatch]
internal class StatPanelKindBloodPatch
{
    /// <summary>
    /// This is resolved by name in the same way as the weapon panel target.
    /// </summary>
    private static System.Reflection.MethodBase? TargetMethod()
        => AccessTools.Method(EclipseTypes.Tab, "UpdateBloodLegaciesPanel");
    /// <summary>
    /// This runs before the blood legacies update, so PanelKind names the blood panel while that
    /// update runs.
    /// </summary>
    private static void Prefix() => StatSynergyMarker.PanelKind = StatSynergyMarker.BloodPanel;
}
