using BepInEx;
using ProjectM;
using Stunlock.Core;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Unity.Collections;
using Unity.Entities;

namespace PotionDuration;

/// <summary>
/// Writes every timed buff (a prefab with Buff and LifeTime) with its name, ID and duration in seconds to
/// BepInEx/config/PotionDuration/buffs.csv, so the names that Include and Exclude take can be found. It runs
/// before any change, so the durations are the base game's.
/// </summary>
internal static class BuffDump
{
    public static void Write(World world)
    {
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        ComponentType buffReadOnly = new(Il2CppInterop.Runtime.Il2CppType.Of<Buff>(), ComponentType.AccessMode.ReadOnly);
        ComponentType lifeTimeReadOnly = new(Il2CppInterop.Runtime.Il2CppType.Of<LifeTime>(), ComponentType.AccessMode.ReadOnly);
        List<string> rows = ["Name,ID,DurationSeconds"];

        using NativeKeyValueArrays<PrefabGUID, Entity> items = prefabs._PrefabGuidToEntityMap.GetKeyValueArrays(Allocator.Temp);
        for (int i = 0; i < items.Length; i++)
        {
            Entity entity = items.Values[i];
            if (!entityManager.HasComponent(entity, buffReadOnly) || !entityManager.HasComponent(entity, lifeTimeReadOnly))
            {
                continue;
            }

            float duration = entityManager.GetComponentData<LifeTime>(entity).Duration;
            rows.Add($"{lookup.GetName(items.Keys[i]) ?? ""},{items.Keys[i].GuidHash},{duration.ToString(CultureInfo.InvariantCulture)}");
        }

        // A later world writes the file again.
        string folder = Path.Combine(Paths.ConfigPath, "PotionDuration");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "buffs.csv");
        File.WriteAllLines(path, rows);
        Plugin.Logger.LogInfo($"[{world.Name}] {rows.Count - 1} timed buffs written to {path}");
    }
}
