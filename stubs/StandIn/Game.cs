// Stand-in for the game's own types that the plugin uses (ProjectM, Stunlock and the buff bar UI): only the called
// members, plus what the host needs to set a game up. Not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Stunlock.Core
{
    public readonly record struct PrefabGUID(int GuidHash);
}

namespace Stunlock.Localization
{
    public static class Localization
    {
        /// <summary>Filled by the host: localization key to text.</summary>
        public static readonly Dictionary<string, string> Table = [];

        public static string Get(string key, bool logMissing) => Table.GetValueOrDefault(key);
    }
}

namespace ProjectM
{
    public struct Buff { }

    public struct LifeTime
    {
        public float Duration;
    }

    public struct ServerTime
    {
        public double Time;
    }

    public struct LocalizedStringBuilderParameter
    {
        public FixedString128Bytes Key;
        public FixedString128Bytes Value;
    }

    public class PrefabLookupMap
    {
        internal readonly Dictionary<PrefabGUID, string> Names = [];

        public bool TryGetName(PrefabGUID prefabGuid, out string name) => Names.TryGetValue(prefabGuid, out name);
        public string GetName(PrefabGUID prefabGuid) => Names.GetValueOrDefault(prefabGuid);
    }

    /// <summary>Every prefab has a name and a data key; only converted prefabs have an entity.</summary>
    public class PrefabCollectionSystem : SystemBase
    {
        public PrefabLookupMap _PrefabLookupMap = new();
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap = new();
        public NativeParallelHashMap<PrefabGUID, string> _PrefabDataLookup = new();
        public bool GameDataInitialized;
    }

    public class SpawnTeamSystem_OnPersistenceLoad : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }
}

namespace ProjectM.WeaponCoating
{
    public struct WeaponCoating
    {
        public float ExpireDuration;
        public PrefabGUID BuffId;
    }

    public struct Coatable
    {
        public double CoatingExpireTime;
    }
}

namespace ProjectM.UI
{
    public class BuffBarParentSystem : SystemBase
    {
        /// <summary>Puts the coating of a weapon on the buff bar: an entry with a TimeLeft text and a Progress image as children.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuffBarEntry AddWeaponCoatingExpireEntry(Entity weapon, PrefabGUID coating, ServerTime serverTime)
        {
            GameObject entryObject = new("BuffBarEntry");
            BuffBarEntry entry = entryObject.AddComponent<BuffBarEntry>();
            entry.PrefabGUID = coating;
            entry.Entity = weapon;
            entry.TimeLeft = Child<LocalizedText>(entryObject, "TimeLeft");
            entry.Progress = Child<Image>(entryObject, "Progress");
            double secondsLeft = World.EntityManager.GetComponentData<WeaponCoating.Coatable>(weapon).CoatingExpireTime - serverTime.Time;
            entry.TimeLeft.ForceSet($"{Mathf.CeilToInt((float)secondsLeft / 60)}m");
            return entry;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            GameObject child = new(name);
            child.transform.parent = parent.transform;
            return child.AddComponent<T>();
        }
    }
}

public class BuffBarEntry(IntPtr pointer) : MonoBehaviour(pointer)
{
    public PrefabGUID PrefabGUID;
    public Entity Entity;
    public LocalizedText TimeLeft;
    public Image Progress;
    public string LKey_Hours = "UI_Hours";
}

public class LocalizedText(IntPtr pointer) : MonoBehaviour(pointer)
{
    public string Text { get; private set; }

    public void ForceSet(string text) => Text = text;
}
