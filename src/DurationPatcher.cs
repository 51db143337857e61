/*
 * Rewrites the stored duration of potion, elixir and weapon-coating prefabs in a world's prefab
 * collection, replacing the 3600-second value with configured minutes. Apply walks every named
 * prefab and sorts it with Classify, using include and exclude lists built by NameList. It then
 * edits the LifeTime of matching buff entities and calls ApplyCoatings for entities that carry a
 * WeaponCoating. Both passes change only values that are exactly 3600 seconds and log each
 * decision. They fill one name-to-category map, which Apply returns.
 */
using BepInEx.Logging;
using ProjectM;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Collections;
using Unity.Entities;

namespace PotionDuration;

internal static class DurationPatcher
{
    /// <summary>
    /// Only durations equal to this value are replaced; any other stored value is skipped, so a
    /// second run leaves earlier changes alone unless the configured length is itself 60 minutes.
    /// </summary>
    private const float VanillaSeconds = 3600f;

    /// <summary>
    /// Matches names such as "AB_Consumable_Potion_T03_Buff"; \w* lets extra text sit before
    /// "Potion", and the tier needs one or more digits.
    /// </summary>
    private static readonly Regex PotionName = new(@"^AB_Consumable_\w*Potion_T\d+_Buff$");
    private static readonly Regex ElixirName = new(@"^AB_Elixir_\w+_Buff$");

    /// <summary>
    /// The exclude list wins over everything, then the elixir pattern, then the potion pattern. An
    /// include entry that matches neither is an elixir when it contains "Elixir" in any case,
    /// otherwise a potion. Returns null for every other name.
    /// </summary>
    private static string? Classify(string name, HashSet<string> include, HashSet<string> exclude)
    {
        if (exclude.Contains(name))
        {
            return null;
        }

        if (ElixirName.IsMatch(name))
        {
            return "elixir";
        }

        if (PotionName.IsMatch(name))
        {
            return "potion";
        }

        if (include.Contains(name))
        {
            return name.Contains("Elixir", StringComparison.OrdinalIgnoreCase) ? "elixir" : "potion";
        }

        return null;
    }

    /// <summary>
    /// Splits a comma list from config into exact, case-sensitive names, trimming spaces and
    /// dropping empty pieces, so " A, ,B" gives {"A", "B"}.
    /// </summary>
    private static HashSet<string> NameList(string value)
    {
        return new HashSet<string>(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns each changed prefab name mapped to "potion", "elixir" or "coating"; ApplyCoatings
    /// adds the coating entries before the return.
    /// </summary>
    public static Dictionary<string, string> Apply(World world)
    {
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        NativeParallelHashMap<PrefabGUID, Entity> guidToEntity = prefabs._PrefabGuidToEntityMap;
        Dictionary<string, string> changed = [];

        ComponentType buffReadOnly = new(Il2CppInterop.Runtime.Il2CppType.Of<Buff>(), ComponentType.AccessMode.ReadOnly);
        ComponentType lifeTimeData = new(Il2CppInterop.Runtime.Il2CppType.Of<LifeTime>(), ComponentType.AccessMode.ReadWrite);
        HashSet<string> include = NameList(Plugin.Include.Value);
        HashSet<string> exclude = NameList(Plugin.Exclude.Value);
        Dictionary<string, float> durations = new()
        {
            ["potion"] = Plugin.PotionMinutes.Value * 60f,
            ["elixir"] = Plugin.ElixirMinutes.Value * 60f,
        };

        int changedCount = 0;
        int skipped = 0;
        int notConverted = 0;
        HashSet<string> foundIncludes = [];

        using NativeArray<PrefabGUID> guids = prefabs._PrefabDataLookup.GetKeyArray(Allocator.Temp);
        for (int i = 0; i < guids.Length; i++)
        {
            PrefabGUID guid = guids[i];
            if (!lookup.TryGetName(guid, out string? name) || name is null)
            {
                continue;
            }

            string? category = Classify(name, include, exclude);
            if (category is null)
            {
                continue;
            }

            // Recorded before the entity checks, so an include entry counts as found even if it is
            // later skipped or not converted.
            if (include.Contains(name))
            {
                foundIncludes.Add(name);
            }

            if (!guidToEntity.TryGetValue(guid, out Entity entity))
            {
                notConverted++;
                Plugin.Logger.LogWarning($"Not converted at start, left vanilla: {name} ({guid.GuidHash})");
                continue;
            }

            if (!entityManager.HasComponent(entity, buffReadOnly) || !entityManager.HasComponent(entity, lifeTimeData))
            {
                skipped++;
                Plugin.Logger.LogWarning($"Skipped {category} {name} ({guid.GuidHash}): no Buff/LifeTime component");
                continue;
            }

            LifeTime lifeTime = entityManager.GetComponentData<LifeTime>(entity);
            // Exact float comparison: a buff already holding any other length is logged and left
            // unchanged.
            if (lifeTime.Duration != VanillaSeconds)
            {
                skipped++;
                Plugin.Logger.LogWarning($"Skipped {category} {name} ({guid.GuidHash}): vanilla duration {lifeTime.Duration}s, not {VanillaSeconds}s");
                continue;
            }

            float oldDuration = lifeTime.Duration;
            // Minutes become seconds here, for example PotionMinutes of 120 gives 7200 s.
            lifeTime.Duration = durations[category];
            entityManager.SetComponentData(entity, lifeTime);
            changedCount++;
            changed[name] = category;
            Plugin.Logger.LogInfo($"Changed {category} {name} ({guid.GuidHash}): {oldDuration}s -> {lifeTime.Duration}s");
        }

        // Excluded names return null from Classify before they can be recorded, so an entry on
        // both lists is reported here as well.
        foreach (string entry in include.Where(n => !foundIncludes.Contains(n)))
        {
            Plugin.Logger.LogWarning($"Include entry not found or excluded: {entry}");
        }

        string summary = $"[{world.Name}] {changedCount} buff prefabs changed (potions {Plugin.PotionMinutes.Value} min, elixirs {Plugin.ElixirMinutes.Value} min), {skipped} skipped, {notConverted} not converted at start";
        if (changedCount == 0)
        {
            Plugin.Logger.LogWarning($"{summary}. Nothing matched: a game patch may have renamed the buffs; re-run DumpBuffs.");
        }
        else
        {
            Plugin.Logger.LogInfo(summary);
        }

        // Coatings run after the buff pass and add their names to the same map.
        ApplyCoatings(world, exclude, changed);
        return changed;
    }

    // Weapon coatings: the coating entity has its own WeaponCoating.ExpireDuration.
    private static void ApplyCoatings(World world, HashSet<string> exclude, Dictionary<string, string> changed)
    {
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        ComponentType coatingData = new(Il2CppInterop.Runtime.Il2CppType.Of<WeaponCoating>(), ComponentType.AccessMode.ReadWrite);
        // One length applies to every coating; an ImbuementMinutes of 30 gives 1800 s.
        float seconds = Plugin.ImbuementMinutes.Value * 60f;

        int changedCount = 0;
        int skipped = 0;
        using NativeKeyValueArrays<PrefabGUID, Entity> items = prefabs._PrefabGuidToEntityMap.GetKeyValueArrays(Allocator.Temp);
        for (int i = 0; i < items.Length; i++)
        {
            Entity entity = items.Values[i];
            if (!entityManager.HasComponent(entity, coatingData))
            {
                continue;
            }

            string name = lookup.GetName(items.Keys[i]) ?? "";
            WeaponCoating coating = entityManager.GetComponentData<WeaponCoating>(entity);
            string buff = lookup.GetName(coating.BuffId) ?? "";

            // Only the coating prefab's own name is checked against the exclude list, not the name
            // of the buff it applies.
            if (exclude.Contains(name))
            {
                continue;
            }

            // Same rule as for buffs: only an ExpireDuration of exactly 3600 is replaced.
            if (coating.ExpireDuration != VanillaSeconds)
            {
                skipped++;
                Plugin.Logger.LogWarning($"Skipped imbuement {name} ({items.Keys[i].GuidHash}): vanilla duration {coating.ExpireDuration}s, not {VanillaSeconds}s");
                continue;
            }

            float oldDuration = coating.ExpireDuration;
            coating.ExpireDuration = seconds;
            entityManager.SetComponentData(entity, coating);
            changedCount++;
            ImbuementIconFixer.CoatingGuids.Add(items.Keys[i].GuidHash);
            // Both the coating prefab name and its buff name go into the map, so later name
            // matching can hit either one. The buff entry overwrites any potion or elixir category
            // stored under the same name.
            changed[name] = "coating";
            if (buff != "")
            {
                changed[buff] = "coating";
            }

            Plugin.Logger.LogInfo($"Changed imbuement {name} ({items.Keys[i].GuidHash}, buff {buff}): {oldDuration}s -> {coating.ExpireDuration}s");
        }

        string summary = $"[{world.Name}] {changedCount} imbuements (weapon coatings) changed ({Plugin.ImbuementMinutes.Value} min), {skipped} skipped";
        if (changedCount == 0)
        {
            Plugin.Logger.LogWarning($"{summary}. No imbuement found: a game patch may have changed how weapon coatings work.");
        }
        else
        {
            Plugin.Logger.LogInfo(summary);
        }
    }
}
