/*
 * Loads the plugin against a temporary config folder with the console redirected into a log, and
 * gives tests helpers that ready a client world and read a prefab's components by GUID; Dispose
 * undoes the shared state.
 */
using BepInEx;
using ProjectM;
using StandIn;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PotionDuration.Tests;

/// <summary>The plugin loaded as BepInEx loads it, on a settings file of its own, with its log captured.</summary>
public sealed class PluginRun : IDisposable
{
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public PluginRun(string processName, string settings = "")
    {
        // Both are set before Load because the base constructor builds the settings path from
        // ConfigPath and the log writes to Console.
        Paths.ProcessName = processName;
        Paths.ConfigPath = _root;
        Console.SetOut(_log);
        Plugin = Load(settings);
    }

    public Plugin Plugin { get; }
    public string Log => _log.ToString();
    public string ConfigFile => Path.Combine(_root, "PotionDuration.cfg");

    public Plugin Load(string settings)
    {
        File.WriteAllText(ConfigFile, settings);
        Plugin plugin = new();
        plugin.Load();
        return plugin;
    }

    /// <summary>A client world whose game data is ready, after the frame in which the watcher handles it.</summary>
    public static World Ready(params string[] prefabs)
    {
        World world = Game.CreateWorld("Client_0", prefabs);
        world.GetExistingSystemManaged<PrefabCollectionSystem>().GameDataInitialized = true;
        Game.RunFrame(1);
        return world;
    }

    private static Entity EntityOf(World world, int guid)
    {
        world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(guid), out Entity entity);
        // A GUID missing from the map leaves the default Entity, which CreateEntity never hands
        // out, so reading its data throws.
        return entity;
    }

    public static T Data<T>(World world, int guid) => world.EntityManager.GetComponentData<T>(EntityOf(world, guid));

    public static float Duration(World world, int guid) => Data<LifeTime>(world, guid).Duration;

    public static string Tooltip(World world, int guid)
    {
        DynamicBuffer<LocalizedStringBuilderParameter> parameters = world.EntityManager.GetBuffer<LocalizedStringBuilderParameter>(EntityOf(world, guid));
        return string.Join(" ", Enumerable.Range(0, parameters.Length).Select(i => parameters[i].Value.ToString()));
    }

    public void Dispose()
    {
        Plugin.Unload();
        Console.SetOut(_console);
        // Destroying every object and disposing every world keeps one test's scene and worlds out
        // of the next.
        Array.ForEach(Game.Objects<GameObject>(), UnityEngine.Object.Destroy);
        World.s_AllWorlds.ToList().ForEach(world => world.Dispose());
        Directory.Delete(_root, true);
    }
}
