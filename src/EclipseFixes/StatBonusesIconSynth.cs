/*
 * Adds fallback icon sprite-name arrays for several weapon and blood type keys into two static
 * dictionaries on EclipseTypes.Tab, which it finds by reflection through Harmony's AccessTools.
 * Apply passes each table to Extend, which adds only the missing keys and logs how many it added
 * versus how many were already present. A flag turns later Apply calls into no-ops once a run
 * finishes without throwing.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace EclipseFixes;

// Adds icon sprite names for weapon and blood types that the tab's icon dictionaries lack,
// so those rows don't show an empty icon. Existing entries are left untouched.
internal static class StatBonusesIconSynth
{
    /// <summary>
    /// Set only after both Extend calls return without an exception, so a run that throws can be
    /// retried by calling Apply again.
    /// </summary>
    private static bool _applied;

    internal static void Apply()
    {
        if (_applied) return;
        try
        {
            Extend("WeaponTypeIconSpriteNames", new Dictionary<string, string[]>
            {
                ["Unarmed"] = new[] { "strength_level_icon", "Poneti_Icon_Sword_v2_48" },
                ["FishingPole"] = new[] { "Poneti_Icon_Engineering_59_mega_fishingrod", "Stunlock_Icon_Bag_Background_Fish" },
                ["TwinBlades"] = new[] { "Poneti_Icon_Sword_v2_48", "Poneti_Icon_Dagger_v2_01" },
                ["Daggers"] = new[] { "Poneti_Icon_Dagger_v2_01", "Poneti_Icon_Sword_v2_48" },
                ["Claws"] = new[] { "Poneti_Icon_Dagger_v2_01", "Poneti_Icon_Sword_v2_48" },
            });
            Extend("BloodTypeIconSpriteNames", new Dictionary<string, string[]>
            {
                ["Immortal"] = new[] { "BloodType_Draculin_Big", "BloodType_Draculin_Small", "Stunlock_Icons_spellbook_blood" },
                ["VBlood"] = new[] { "MobLevel_Skull", "BloodType_Draculin_Small", "Stunlock_Icons_spellbook_blood" },
                ["GateBoss"] = new[] { "MobLevel_Skull", "BloodType_Draculin_Small", "Stunlock_Icons_spellbook_blood" },
            });
            _applied = true;
        }
        catch (System.Exception e) { EclipseFixesPlugin.Logger?.LogError("StatBonusesIconSynth: " + e); }
    }

    private static void Extend(string fieldName, Dictionary<string, string[]> additions)
    {
        var f = AccessTools.Field(EclipseTypes.Tab, fieldName);
        if (f == null) { EclipseFixesPlugin.Logger?.LogWarning("StatBonusesIconSynth: field " + fieldName + " not found."); return; }
        // GetValue(null) reads a static field, and the non-generic IDictionary view lets entries
        // be added without knowing the field's generic type; an Add with unfitting types throws,
        // and Apply's catch logs it.
        var dict = f.GetValue(null) as System.Collections.IDictionary;
        if (dict == null) { EclipseFixesPlugin.Logger?.LogWarning("StatBonusesIconSynth: " + fieldName + " is not an IDictionary."); return; }
        int added = 0;
        foreach (var kv in additions)
        {
            // Existing keys win: if "Daggers" is already present, four of the five weapon entries
            // are added and the log reads "+4 entries (1 already present)".
            if (!dict.Contains(kv.Key)) { dict.Add(kv.Key, kv.Value); added++; }
        }
        EclipseFixesPlugin.Logger?.LogInfo($"StatBonusesIconSynth: {fieldName}: +{added} entries ({additions.Count - added} already present).");
    }
}
