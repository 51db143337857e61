// Not part of BepInEx, Unity or the game: the host's part (worlds from prefab lines, the frame loop, coating a
// weapon), shared by stubs/Host and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ProjectM;
using ProjectM.UI;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;

namespace StandIn;

public static class Game
{
    /// <summary>
    /// A world with the systems the plugin looks for, its prefabs read from lines "NAME, GUID, WHAT" (# starts a
    /// comment), WHAT being "buff SECONDS", "coating SECONDS BUFFNAME", "tooltip KEY VALUE [KEY VALUE ...]",
    /// "unconverted" (a name and data key, no entity) or nothing (an entity with no component).
    /// </summary>
    public static World CreateWorld(string name, IEnumerable<string> prefabLines)
    {
        World world = new(name);
        world.CreateSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
        world.CreateSystemManaged<BuffBarParentSystem>();
        PrefabCollectionSystem prefabs = world.CreateSystemManaged<PrefabCollectionSystem>();
        EntityManager entityManager = world.EntityManager;
        List<string[]> rows = Rows(prefabLines);
        Dictionary<string, PrefabGUID> guids = rows.ToDictionary(row => row[0], row => new PrefabGUID(int.Parse(row[1])));
        foreach (string[] row in rows)
        {
            PrefabGUID guid = guids[row[0]];
            string[] what = row[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            prefabs._PrefabLookupMap.Names[guid] = row[0];
            prefabs._PrefabDataLookup[guid] = row[0];
            if (what.FirstOrDefault() == "unconverted")
                continue;
            Entity entity = entityManager.CreateEntity();
            prefabs._PrefabGuidToEntityMap[guid] = entity;
            switch (what.FirstOrDefault())
            {
                case "buff":
                    entityManager.AddComponentData(entity, new Buff());
                    entityManager.AddComponentData(entity, new LifeTime { Duration = float.Parse(what[1], CultureInfo.InvariantCulture) });
                    break;
                case "coating":
                    entityManager.AddComponentData(entity, new WeaponCoating { ExpireDuration = float.Parse(what[1], CultureInfo.InvariantCulture), BuffId = guids[what[2]] });
                    break;
                case "tooltip":
                    DynamicBuffer<LocalizedStringBuilderParameter> parameters = entityManager.AddBuffer<LocalizedStringBuilderParameter>(entity);
                    for (int i = 1; i + 1 < what.Length; i += 2)
                        parameters.Add(new LocalizedStringBuilderParameter { Key = new(what[i]), Value = new(what[i + 1]) });
                    break;
            }
        }
        return world;
    }

    /// <summary>The prefab lines as NAME, GUID and WHAT, blank lines and comments left out.</summary>
    public static List<string[]> Rows(IEnumerable<string> prefabLines) =>
        [.. prefabLines.Select(line => line.Split('#')[0].Split(',', 3, StringSplitOptions.TrimEntries)).Where(row => row[0] != "").Select(row => row.Length > 2 ? row : [.. row, ""])];

    /// <summary>The server's clock: it runs with the frames.</summary>
    public static double ServerClock => Time.realtimeSinceStartupAsDouble;

    /// <summary>Advances both clocks, then runs Update and then LateUpdate of every enabled MonoBehaviour.</summary>
    public static void RunFrame(float seconds)
    {
        Time.unscaledTime += seconds;
        Time.realtimeSinceStartupAsDouble += seconds;
        foreach (string method in new[] { "Update", "LateUpdate" })
        {
            foreach (MonoBehaviour behaviour in UnityEngine.Object.Live.OfType<MonoBehaviour>().ToList().Where(b => b.enabled))
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
    }

    /// <summary>Every live Unity object of type T, as FindObjectsOfType finds them.</summary>
    public static T[] Objects<T>() where T : UnityEngine.Object
    {
        var found = UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<T>());
        return [.. Enumerable.Range(0, found.Length).Select(i => found[i].TryCast<T>())];
    }

    /// <summary>Coats a new weapon with the coating for its expiry as it now stands in the world, and puts it on the buff bar.</summary>
    public static BuffBarEntry CoatWeapon(World world, PrefabGUID coating)
    {
        EntityManager entityManager = world.EntityManager;
        world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(coating, out Entity coatingEntity);
        Entity weapon = entityManager.CreateEntity();
        entityManager.AddComponentData(weapon, new Coatable { CoatingExpireTime = ServerClock + entityManager.GetComponentData<WeaponCoating>(coatingEntity).ExpireDuration });
        return world.GetExistingSystemManaged<BuffBarParentSystem>().AddWeaponCoatingExpireEntry(weapon, coating, new ServerTime { Time = ServerClock });
    }
}
