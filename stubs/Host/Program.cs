// The host's part, standing in for BepInEx's loader and the game: loads the plugin as BepInEx does and runs a
// server or a client world. Not the real thing.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.WeaponCoating;
using StandIn;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

// Loads the plugin under the chosen side's process name, builds one world from the prefab lines,
// and makes its game data ready between one server update or client frame and two more. On the
// client, each coating row is put on a weapon and the overlay is printed at set times until its
// entry is destroyed. Last, it prints each prefab's lifetime, coating expiry and tooltip values,
// then unloads the plugin.
string mode = args.ElementAtOrDefault(0);
if (mode is not ("server" or "client"))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Host -- server|client [PREFABS]");
    return 2;
}
string[] lines = File.ReadAllLines(args.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "prefabs.txt"));
bool server = mode == "server";

Paths.ProcessName = server ? "VRisingServer" : "VRising";
Type pluginType = typeof(PotionDuration.Plugin).Assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
BasePlugin plugin = (BasePlugin)Activator.CreateInstance(pluginType);
plugin.Load();

World world = Game.CreateWorld(server ? "Server" : "Client_0", lines);
PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
EntityManager entityManager = world.EntityManager;
if (server)
{
    SpawnTeamSystem_OnPersistenceLoad spawnTeam = world.GetExistingSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
    Console.WriteLine("host: OnUpdate before the game data is ready");
    spawnTeam.OnUpdate();
    prefabs.GameDataInitialized = true;
    Console.WriteLine("host: OnUpdate twice with the game data ready");
    spawnTeam.OnUpdate();
    spawnTeam.OnUpdate();
}
else
{
    Console.WriteLine("host: a frame before the game data is ready, then two after");
    Game.RunFrame(1);
    prefabs.GameDataInitialized = true;
    Game.RunFrame(1);
    Game.RunFrame(1);
    foreach (string[] row in Game.Rows(lines).Where(row => row[2].StartsWith("coating")))
    {
        Console.WriteLine($"host: {row[0]} put on a weapon");
        BuffBarEntry entry = Game.CoatWeapon(world, new PrefabGUID(int.Parse(row[1])));
        Localization.Table[entry.LKey_Hours] = "{value} hours";
        Game.RunFrame(1);
        ShowOverlay("right away");
        Game.RunFrame(1800);
        ShowOverlay("after 30 minutes");
        double left = entityManager.GetComponentData<Coatable>(entry.Entity).CoatingExpireTime - Game.ServerClock;
        Game.RunFrame((float)Math.Max(0, left - 3600));
        ShowOverlay($"{Math.Min(left, 3600) / 60:0} minutes left");
        UnityEngine.Object.Destroy(entry.gameObject);
        Game.RunFrame(1);
        ShowOverlay("entry destroyed");
    }
}

foreach (string[] row in Game.Rows(lines))
{
    PrefabGUID guid = new(int.Parse(row[1]));
    if (!prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out Entity entity))
    {
        Console.WriteLine($"{row[0]}: no entity");
        continue;
    }
    List<string> values = [];
    if (entityManager.HasComponent(entity, new ComponentType(Il2CppType.Of<LifeTime>(), ComponentType.AccessMode.ReadOnly)))
        values.Add($"duration {entityManager.GetComponentData<LifeTime>(entity).Duration}s");
    if (entityManager.HasComponent(entity, new ComponentType(Il2CppType.Of<WeaponCoating>(), ComponentType.AccessMode.ReadOnly)))
        values.Add($"expiry {entityManager.GetComponentData<WeaponCoating>(entity).ExpireDuration}s");
    if (entityManager.HasComponent(entity, new ComponentType(Il2CppType.Of<LocalizedStringBuilderParameter>(), ComponentType.AccessMode.ReadOnly)))
    {
        DynamicBuffer<LocalizedStringBuilderParameter> parameters = entityManager.GetBuffer<LocalizedStringBuilderParameter>(entity);
        for (int i = 0; i < parameters.Length; i++)
            values.Add($"tooltip {parameters[i].Key} = {parameters[i].Value}");
    }
    Console.WriteLine($"{row[0]}: {(values.Count == 0 ? "no component" : string.Join(", ", values))}");
}
plugin.Unload();
return 0;

void ShowOverlay(string when)
{
    LocalizedText label = Find<LocalizedText>("PotionDuration_TimeLeft");
    Image ring = Find<Image>("PotionDuration_Progress");
    Console.WriteLine(label == null || ring == null
        ? $"overlay {when}: none"
        : $"overlay {when}: {(label.gameObject.activeSelf ? "shown" : "hidden")}, label \"{label.Text}\", ring {ring.fillAmount:0.00}");
}

static T Find<T>(string name) where T : Component => Game.Objects<T>().FirstOrDefault(found => found.gameObject.name == name);
