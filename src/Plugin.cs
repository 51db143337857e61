/*
 * Binds the mod's settings and, from the process name, installs either a server hook or client
 * components that each call OnGameDataReady once a world's prefab game data is initialized. That
 * handler optionally dumps buffs, applies DurationPatcher and, on the client, patches tooltips and
 * hands the world to ImbuementIconFixer. On the client, CoatingServerTimePatch records a server
 * clock reading paired with local real time. ImbuementIconFixer extends that reading to estimate
 * the current server time, then draws copied ring and text overlays on imbuement icons while more
 * than the base hour remains.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Unity.Entities;

namespace PotionDuration;

[BepInPlugin("PotionDuration", "PotionDuration", "1.1.1")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Copied from the instance Log in Load so the static patch classes and components can log.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> DumpBuffs;
    internal static ConfigEntry<int> PotionMinutes;
    internal static ConfigEntry<int> ElixirMinutes;
    internal static ConfigEntry<int> ImbuementMinutes;
    internal static ConfigEntry<string> Include;
    internal static ConfigEntry<string> Exclude;
    internal static bool IsServer;

    private Harmony _harmony;

    public override void Load()
    {
        Logger = Log;
        Enabled = Config.Bind("General", "Enabled", true, "Set to false to turn the mod off (everything stays as in the base game).");

        // One range shared by the three duration entries; BepInEx clamps any configured value
        // outside 1..1440 to the nearest bound.
        AcceptableValueRange<int> minuteRange = new AcceptableValueRange<int>(1, 1440);
        PotionMinutes = Config.Bind("Duration", "PotionMinutes", 120,
            new ConfigDescription("Duration in minutes for potions and brews (base game 60).\n" +
                "Examples: 30 = 30 min (50% shorter than the base game)\n" +
                "          120 = 2 h (100% longer; the default)\n" +
                "          240 = 4 h (300% longer, 4x the base game)\n" +
                "Any value from 1 to 1440 (24 h); a value outside that range is set to the nearest limit.\n" +
                "Players: use the same minutes as the server, or the tooltips show the wrong time.",
                minuteRange));
        ElixirMinutes = Config.Bind("Duration", "ElixirMinutes", 120,
            new ConfigDescription("Duration in minutes for elixirs (base game 60).\n" +
                "Examples: 30 = 30 min (50% shorter than the base game)\n" +
                "          120 = 2 h (100% longer; the default)\n" +
                "          240 = 4 h (300% longer, 4x the base game)\n" +
                "Any value from 1 to 1440 (24 h); a value outside that range is set to the nearest limit.\n" +
                "Players: use the same minutes as the server, or the tooltips show the wrong time.",
                minuteRange));
        ImbuementMinutes = Config.Bind("Duration", "ImbuementMinutes", 120,
            new ConfigDescription("Duration in minutes for imbuements (weapon coatings) (base game 60).\n" +
                "Examples: 30 = 30 min (50% shorter than the base game)\n" +
                "          120 = 2 h (100% longer; the default)\n" +
                "          240 = 4 h (300% longer, 4x the base game)\n" +
                "Any value from 1 to 1440 (24 h); a value outside that range is set to the nearest limit.\n" +
                "Players: use the same minutes as the server, or the tooltips show the wrong time.",
                minuteRange));
        Include = Config.Bind("Selection", "Include", "",
            "Comma-separated buff names to treat as potions too (or as elixirs, if the name contains 'Elixir'). The buff must last 60 minutes in the base game.");
        Exclude = Config.Bind("Selection", "Exclude", "",
            "Comma-separated buff or imbuement (weapon coating) names to leave unchanged.");
        DumpBuffs = Config.Bind("Discovery", "DumpBuffs", false,
            "Write every timed buff (name, ID, duration) to BepInEx/config/PotionDuration/buffs.csv at start, to find buff names.");

        // Compared case-insensitively; every later server/client branch in this code reads this
        // flag.
        IsServer = Paths.ProcessName.Equals("VRisingServer", StringComparison.OrdinalIgnoreCase);
        if (IsServer)
        {
            // The server only needs the ready hook; the watchers and the coating-time hook are
            // client-only.
            _harmony = Harmony.CreateAndPatchAll(typeof(ServerReadyPatch), "PotionDuration");
        }
        else
        {
            AddComponent<ClientWorldWatcher>();
            AddComponent<ImbuementIconFixer>();
            _harmony = Harmony.CreateAndPatchAll(typeof(CoatingServerTimePatch), "PotionDuration");
        }

        Log.LogInfo($"PotionDuration 1.1.1 loaded on {(IsServer ? "server" : "client")} " +
            $"(Enabled={Enabled.Value}, PotionMinutes={PotionMinutes.Value}, ElixirMinutes={ElixirMinutes.Value}, " +
            $"ImbuementMinutes={ImbuementMinutes.Value}, DumpBuffs={DumpBuffs.Value})");
    }

    public override bool Unload()
    {
        // Removes the patches made under this instance's Harmony id.
        _harmony?.UnpatchSelf();
        return true;
    }

    /// <summary>
    /// Called once per world whose game data is ready; returning early when disabled leaves every
    /// duration at its base value.
    /// </summary>
    internal static void OnGameDataReady(World world)
    {
        if (!Enabled.Value)
        {
            return;
        }
        try
        {
            // The dump runs before DurationPatcher.Apply within this call.
            if (DumpBuffs.Value)
            {
                BuffDump.Write(world);
            }
            Dictionary<string, string> changed = DurationPatcher.Apply(world);
            if (!IsServer)
            {
                TooltipPatcher.Apply(world, changed);
                // Set after durations and tooltips are applied, so if an earlier step throws, the
                // icon fixer never gets this world.
                ImbuementIconFixer.ClientWorld = world;
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the caller's done flag stays set and this
            // world is not retried.
            Logger.LogError($"Game-data-ready handler failed in world {world.Name}: {e}");
        }
    }
}

// Server side: once the Server world's prefab collection is initialized, the
// game data is ready.
[HarmonyPatch(typeof(ProjectM.SpawnTeamSystem_OnPersistenceLoad), "OnUpdate")]
internal static class ServerReadyPatch
{
    /// <summary>
    /// Set before the handler runs, so it runs at most once per process even if it throws.
    /// </summary>
    private static bool _done;

    private static void Postfix(ProjectM.SpawnTeamSystem_OnPersistenceLoad __instance)
    {
        if (_done)
        {
            return;
        }
        World world = __instance.World;
        // Other worlds running this system are ignored; only the world named "Server" is handled.
        if (world == null || world.Name != "Server")
        {
            return;
        }
        ProjectM.PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<ProjectM.PrefabCollectionSystem>();
        // Until the data is initialized the postfix returns and simply checks again on the next
        // OnUpdate.
        if (prefabs == null || !prefabs.GameDataInitialized)
        {
            return;
        }
        _done = true;
        Plugin.OnGameDataReady(world);
    }
}

// Client side: once a second, checks every world; a world is handled once its
// prefab collection is initialized.
public class ClientWorldWatcher : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Next poll time in unscaled seconds, so game time scaling does not slow the polling.
    /// </summary>
    private float _next;
    /// <summary>
    /// Keyed by world SequenceNumber; _seen only makes the waiting message log once, and _done
    /// marks worlds already handed to the plugin.
    /// </summary>
    private readonly HashSet<ulong> _seen = new HashSet<ulong>();
    private readonly HashSet<ulong> _done = new HashSet<ulong>();

    public ClientWorldWatcher(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (UnityEngine.Time.unscaledTime < _next)
        {
            return;
        }
        // Throttles the scan of all worlds to once a second.
        _next = UnityEngine.Time.unscaledTime + 1f;

        Il2CppSystem.Collections.Generic.List<World> worlds = World.s_AllWorlds;
        for (int i = 0; i < worlds.Count; i++)
        {
            World w = worlds[i];
            if (w == null || !w.IsCreated || _done.Contains(w.SequenceNumber))
            {
                continue;
            }
            ProjectM.PrefabCollectionSystem prefabs = w.GetExistingSystemManaged<ProjectM.PrefabCollectionSystem>();
            if (prefabs == null)
            {
                continue;
            }
            // HashSet.Add returns true only the first time, so the message appears once per world.
            if (_seen.Add(w.SequenceNumber))
            {
                Plugin.Logger.LogInfo($"World {w.Name} ({w.SequenceNumber}) has prefabs; waiting for game data");
            }
            if (!prefabs.GameDataInitialized)
            {
                continue;
            }
            // Marked done before the call, so a throwing handler is not retried every second.
            _done.Add(w.SequenceNumber);
            Plugin.OnGameDataReady(w);
        }
    }
}

// Capture the server clock that AddWeaponCoatingExpireEntry works from, to
// estimate the current server time for the imbuement icons.
[HarmonyPatch(typeof(ProjectM.UI.BuffBarParentSystem), nameof(ProjectM.UI.BuffBarParentSystem.AddWeaponCoatingExpireEntry))]
internal static class CoatingServerTimePatch
{
    /// <summary>
    /// -1 means no reading captured yet; the icon fixer waits until a real value arrives.
    /// </summary>
    internal static double ServerTime = -1;
    internal static double RealTimeAt;

    /// <summary>
    /// Harmony binds serverTime by name to the patched method's argument of the same name.
    /// </summary>
    private static void Postfix(ProjectM.ServerTime serverTime)
    {
        ServerTime = serverTime.Time;
        // Paired with the local real-time clock so the current server time can later be estimated
        // as ServerTime plus elapsed real seconds.
        RealTimeAt = UnityEngine.Time.realtimeSinceStartupAsDouble;
    }
}

// Gives imbuement icons a progress ring and the remaining hours while an
// imbuement lasts longer than in the base game.
public class ImbuementIconFixer : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Base-game imbuement length, one hour in seconds.
    /// </summary>
    private const float VanillaSeconds = 3600;

    internal static World ClientWorld;
    /// <summary>
    /// Prefab GUID hashes of imbuement buffs; the fixer does nothing while this set is empty.
    /// </summary>
    internal static readonly HashSet<int> CoatingGuids = new HashSet<int>();

    private float _nextScan;
    private string _hoursFormat;
    /// <summary>
    /// Keyed by the native pointer of each BuffBarEntry, so each icon gets its copies only once.
    /// </summary>
    private readonly Dictionary<IntPtr, Overlay> _overlays = new Dictionary<IntPtr, Overlay>();
    /// <summary>
    /// Reused list of dead keys, removed after the loop because the dictionary cannot change while
    /// it is being enumerated.
    /// </summary>
    private readonly List<IntPtr> _gone = new List<IntPtr>();

    public ImbuementIconFixer(IntPtr ptr) : base(ptr) { }

    private class Overlay
    {
        public BuffBarEntry Entry;
        public UnityEngine.GameObject Text;
        public UnityEngine.GameObject Ring;
        public LocalizedText Label;
        public UnityEngine.UI.Image RingImage;
        public string LastText;
    }

    private void LateUpdate()
    {
        if (!Plugin.Enabled.Value || CoatingGuids.Count == 0)
        {
            return;
        }
        try
        {
            World world = ClientWorld;
            if (world == null || !world.IsCreated || CoatingServerTimePatch.ServerTime < 0)
            {
                return;
            }

            // New icons are looked for once a second rather than every frame.
            if (UnityEngine.Time.unscaledTime >= _nextScan)
            {
                _nextScan = UnityEngine.Time.unscaledTime + 1f;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> found =
                    UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<BuffBarEntry>());
                for (int i = 0; i < found.Length; i++)
                {
                    BuffBarEntry entry = found[i].TryCast<BuffBarEntry>();
                    if (entry == null || _overlays.ContainsKey(entry.Pointer))
                    {
                        continue;
                    }
                    // Both TimeLeft and Progress must exist, because the overlay copies them.
                    if (!CoatingGuids.Contains(entry.PrefabGUID.GuidHash) || entry.TimeLeft == null || entry.Progress == null)
                    {
                        continue;
                    }
                    _overlays[entry.Pointer] = CreateOverlay(entry);
                }
            }
            if (_overlays.Count == 0)
            {
                return;
            }

            EntityManager em = world.EntityManager;
            ComponentType coatable = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<ProjectM.WeaponCoating.Coatable>(), ComponentType.AccessMode.ReadOnly);
            // Example: a reading of 1000 s captured 5 real seconds ago gives an estimated server
            // time of 1005 s.
            double serverTime = CoatingServerTimePatch.ServerTime + (UnityEngine.Time.realtimeSinceStartupAsDouble - CoatingServerTimePatch.RealTimeAt);
            float wantedSeconds = Plugin.ImbuementMinutes.Value * 60.0f;

            foreach ((IntPtr ptr, Overlay o) in _overlays)
            {
                BuffBarEntry entry = o.Entry;
                // Unity's null check is also true for destroyed objects, so overlays of vanished
                // icons are dropped.
                if (entry == null || o.Text == null || o.Ring == null)
                {
                    _gone.Add(ptr);
                    continue;
                }
                float remaining = 0;
                bool longer = CoatingGuids.Contains(entry.PrefabGUID.GuidHash) && em.Exists(entry.Entity) && em.HasComponent(entry.Entity, coatable);
                if (longer)
                {
                    remaining = (float)(em.GetComponentData<ProjectM.WeaponCoating.Coatable>(entry.Entity).CoatingExpireTime - serverTime);
                    // The overlay only shows while over an hour remains; for example, 5400 s
                    // remaining shows it and 3000 s hides it.
                    longer = remaining > VanillaSeconds;
                }
                if (o.Text.activeSelf != longer)
                {
                    o.Text.SetActive(longer);
                }
                if (o.Ring.activeSelf != longer)
                {
                    o.Ring.SetActive(longer);
                }
                if (!longer)
                {
                    continue;
                }

                // Rounded up: 5400 s gives ceil(1.5) = 2 hours, and 3601 s also gives 2.
                string text = Hours(entry, UnityEngine.Mathf.CeilToInt(remaining / VanillaSeconds));
                // The label is only reset when the hour count changes, not every frame.
                if (text != o.LastText)
                {
                    o.Label.ForceSet(text);
                    o.LastText = text;
                }
                // Fill is the fraction elapsed of the configured length: wanted 7200 s with 5400 s
                // left gives 0.25; Max keeps it at 0 rather than negative when remaining exceeds
                // wanted.
                o.RingImage.fillAmount = UnityEngine.Mathf.Clamp01(1 - remaining / System.Math.Max(wantedSeconds, remaining));
            }
            foreach (IntPtr ptr in _gone)
            {
                _overlays.Remove(ptr);
            }
            _gone.Clear();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Imbuement icon fix failed: {e}");
            // Disabling the component stops it after the first error instead of logging every
            // frame.
            enabled = false;
        }
    }

    /// <summary>
    /// The copies start inactive; LateUpdate turns them on only while the imbuement runs longer
    /// than the base hour.
    /// </summary>
    private static Overlay CreateOverlay(BuffBarEntry entry)
    {
        Overlay o = new Overlay();
        o.Entry = entry;
        o.Ring = Copy(entry.Progress.gameObject, "PotionDuration_Progress");
        o.RingImage = o.Ring.GetComponent<UnityEngine.UI.Image>();
        o.Text = Copy(entry.TimeLeft.gameObject, "PotionDuration_TimeLeft");
        o.Label = o.Text.GetComponent<LocalizedText>();
        return o;
    }

    private static UnityEngine.GameObject Copy(UnityEngine.GameObject original, string name)
    {
        UnityEngine.GameObject copy = UnityEngine.Object.Instantiate(original, original.transform.parent);
        copy.name = name;
        // Placed directly after the original, so in Unity UI the copy draws on top of it.
        copy.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
        copy.SetActive(false);
        return copy;
    }

    /// <summary>
    /// The localized hours string is looked up once and cached; a failed lookup caches an empty
    /// string, which falls through to the "2h" style.
    /// </summary>
    private string Hours(BuffBarEntry entry, int hours)
    {
        if (_hoursFormat == null)
        {
            try
            {
                _hoursFormat = Stunlock.Localization.Localization.Get(entry.LKey_Hours, false) ?? "";
            }
            catch
            {
                _hoursFormat = "";
            }
        }
        // Accepts either a "{value}" or a "{0}" placeholder in the localized format.
        if (_hoursFormat.Contains("{value}"))
        {
            return _hoursFormat.Replace("{value}", hours.ToString());
        }
        if (_hoursFormat.Contains("{0}"))
        {
            return _hoursFormat.Replace("{0}", hours.ToString());
        }
        return hours + "h";
    }
}
