/*
 * Updates item tooltip parameters so the shown duration follows the configured minutes. Apply
 * takes a name-to-category map such as the one DurationPatcher.Apply returns and reduces each name
 * with a prefix/suffix regex and Normalize. It then scans every prefab that has a
 * LocalizedStringBuilderParameter buffer. For each parameter whose key contains "duration", it
 * looks for a changed buff whose reduced name occurs inside the item's normalized name. If one is
 * found and the value is still "60", it writes that category's minutes.
 */
using BepInEx.Logging;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Collections;
using Unity.Entities;

namespace PotionDuration;

internal static class TooltipPatcher
{
    /// <summary>
    /// Compared as text, so "60" matches but "60.0" or " 60" do not.
    /// </summary>
    private const string VanillaMinutes = "60";

    // Maps a buff guid name ("AB_Consumable_Potion_T03_Buff") and an item guid name
    // ("Item_Consumable_Potion_T03") to the same comparable form: lowercase, no "_".
    private static string Normalize(string s)
    {
        // For example, "Item_Consumable_Potion_T03" becomes "itemconsumablepotiont03". Any
        // "spotion" is folded to "potion", so "sPotion" and "Potion" spellings compare equal.
        return s.Replace("_", "").ToLowerInvariant().Replace("spotion", "potion");
    }

    public static void Apply(World world, Dictionary<string, string> changedBuffs)
    {
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        ComponentType descriptionData = new(Il2CppInterop.Runtime.Il2CppType.Of<LocalizedStringBuilderParameter>(), ComponentType.AccessMode.ReadWrite);

        Dictionary<string, string> normalizedBuffs = [];
        foreach (KeyValuePair<string, string> buff in changedBuffs)
        {
            // Strips a leading "AB_" or "Item_", an optional "Consumable_" and a trailing "_Buff"
            // first. "AB_Consumable_Potion_T03_Buff" becomes "Potion_T03", then "potiont03", which
            // occurs inside the normalized item name. When two names reduce to the same key, the
            // last category wins.
            normalizedBuffs[Normalize(Regex.Replace(buff.Key, @"^(AB_|Item_)(Consumable_)?|_Buff$", ""))] = buff.Value;
        }

        // Keyed by the three categories the map holds; any other category would throw at the
        // lookup further down.
        Dictionary<string, string> replacement = new()
        {
            ["potion"] = Plugin.PotionMinutes.Value.ToString(),
            ["elixir"] = Plugin.ElixirMinutes.Value.ToString(),
            ["coating"] = Plugin.ImbuementMinutes.Value.ToString(),
        };

        int itemsScanned = 0;
        int changedValues = 0;
        int unmatchedValues = 0;

        using NativeKeyValueArrays<PrefabGUID, Entity> items = prefabs._PrefabGuidToEntityMap.GetKeyValueArrays(Allocator.Temp);
        for (int i = 0; i < items.Length; i++)
        {
            Entity entity = items.Values[i];
            if (!entityManager.HasComponent(entity, descriptionData))
            {
                continue;
            }

            itemsScanned++;
            DynamicBuffer<LocalizedStringBuilderParameter> buffer = entityManager.GetBuffer<LocalizedStringBuilderParameter>(entity);
            string? name = null;
            string? matchedBuff = null;

            for (int p = 0; p < buffer.Length; p++)
            {
                LocalizedStringBuilderParameter param = buffer[p];
                string key = param.Key.ToString();
                if (!key.Contains("duration", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The name lookup and match run at most once per item, and only when it has a
                // duration parameter.
                if (name is null)
                {
                    name = lookup.GetName(items.Keys[i]) ?? "";
                    string normalized = Normalize(name);
                    // The first normalized buff name found inside the item name. When several
                    // names match, dictionary order decides.
                    matchedBuff = normalizedBuffs.Keys.FirstOrDefault(candidate => normalized.Contains(candidate));
                }

                string value = param.Value.ToString();
                if (matchedBuff is null)
                {
                    // Unmatched 60-minute values are only counted and logged, never changed.
                    if (value == VanillaMinutes)
                    {
                        unmatchedValues++;
                        Plugin.Logger.LogInfo($"Tooltip {name} {key} = {value}: no changed buff matches this name; left vanilla");
                    }

                    continue;
                }

                if (value != VanillaMinutes)
                {
                    Plugin.Logger.LogWarning($"Tooltip {name} {key} = \"{value}\", not {VanillaMinutes}; left as is");
                    continue;
                }

                param.Value = new FixedString128Bytes(replacement[normalizedBuffs[matchedBuff]]);
                // The parameter is a struct copy, so it has to be written back into the buffer for
                // the change to take effect.
                buffer[p] = param;
                changedValues++;
                Plugin.Logger.LogInfo($"Tooltip {name} {key}: {value} -> {param.Value}");
            }
        }

        string summary = $"[{world.Name}] tooltips: {changedValues} duration values changed, {unmatchedValues} other 60-minute values left vanilla, {itemsScanned} prefabs with description parameters";
        if (changedValues == 0)
        {
            Plugin.Logger.LogWarning($"{summary}. No potion/elixir/imbuement tooltip changed.");
        }
        else
        {
            Plugin.Logger.LogInfo(summary);
        }
    }
}
