/*
 * Runs each test against the plugin loaded by PluginRun under the server or client process name.
 * Worlds are built from prefab lines of the form name, GUID, then an optional kind with its
 * values, and stepped with Game.RunFrame or the server system's OnUpdate. Results are read back
 * from the prefab entities, while Harmony's patch table, the captured log and the objects left in
 * the scene show what Load and Unload set up. The defaults of 120 potion and imbuement minutes
 * give 7200 s in the tests that leave them unset.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using ProjectM.WeaponCoating;
using StandIn;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;
using UnityEngine.UI;
using Xunit;
using static PotionDuration.Tests.PluginRun;

namespace PotionDuration.Tests;

/// <summary>One test a job of shared/JOBS.md, through the plugin as the game joins it, and the rules they rest on.</summary>
public class JobTests
{
    private const string Server = "VRisingServer";
    private const string Client = "VRising";
    private const string Potion = "AB_Consumable_HealingPotion_T02_Buff, 1001, buff 3600";
    private const string Elixir = "AB_Elixir_Bat_T01_Buff, 1002, buff 3600";
    private const string Coating = "Coating_Frost, 3001, coating 3600 AB_Coating_Frost_Buff";
    private const string CoatingBuff = "AB_Coating_Frost_Buff, 3002, buff 3600";
    /// <summary>
    /// Shared by jobs 5 to 7: 90, 45 and 150 minutes give 5400, 2700 and 9000 seconds.
    /// </summary>
    private const string Minutes = "[Duration]\nPotionMinutes = 90\nElixirMinutes = 45\nImbuementMinutes = 150";

    /// <summary>
    /// GetPatchInfo gives null for a method Harmony never patched, and ?. with == true turns that
    /// into false; the owner check ignores patches made under any other Harmony id.
    /// </summary>
    private static bool Patched(Type type, string method) => Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains("PotionDuration") == true;

    [Theory] // jobs 1 and 2
    [InlineData(Server)]
    [InlineData(Client)]
    public void LoadBindsClampedSettingsAndSetsUpItsSide(string process)
    {
        using PluginRun run = new(process, "[Duration]\nPotionMinutes = 5000\nElixirMinutes = 0");
        bool server = process == Server;

        // 5000 is clamped down to 1440 and 0 up to 1, while the missing imbuement key takes its
        // default of 120.
        Assert.Equal((1440, 1, 120), (Plugin.PotionMinutes.Value, Plugin.ElixirMinutes.Value, Plugin.ImbuementMinutes.Value));
        string written = File.ReadAllText(run.ConfigFile);
        Assert.Contains("PotionMinutes = 1440", written);
        // The newline ends the value, so a longer number starting with 1 would not pass.
        Assert.Contains("ElixirMinutes = 1\n", written);
        Assert.Contains("ImbuementMinutes = 120", written);
        Assert.Contains($"loaded on {(server ? "server" : "client")}", run.Log);
        Assert.Equal(server, Patched(typeof(SpawnTeamSystem_OnPersistenceLoad), "OnUpdate"));
        Assert.Equal(!server, Patched(typeof(BuffBarParentSystem), "AddWeaponCoatingExpireEntry"));
        // Only the client side leaves the watcher and the icon fixer in the scene.
        Assert.Equal(server ? 0 : 1, Game.Objects<ClientWorldWatcher>().Length);
        Assert.Equal(server ? 0 : 1, Game.Objects<ImbuementIconFixer>().Length);
    }

    [Fact] // job 3: the only test in which a Server world becomes ready, as the patch handles one a process
    public void ServerHandlesOnlyTheServerWorldOnceItsGameDataIsReady()
    {
        using PluginRun run = new(Server);
        // A non-Server world with ready data, updated first, must stay untouched, because on the
        // server process only the world named Server is handled.
        World other = Game.CreateWorld("Client_0", [Potion]);
        other.GetExistingSystemManaged<PrefabCollectionSystem>().GameDataInitialized = true;
        other.GetExistingSystemManaged<SpawnTeamSystem_OnPersistenceLoad>().OnUpdate();
        World world = Game.CreateWorld("Server", [Potion]);
        SpawnTeamSystem_OnPersistenceLoad spawnTeam = world.GetExistingSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
        // Before GameDataInitialized is set, the update changes nothing.
        spawnTeam.OnUpdate();
        Assert.Equal(3600f, Duration(world, 1001));

        world.GetExistingSystemManaged<PrefabCollectionSystem>().GameDataInitialized = true;
        spawnTeam.OnUpdate();
        spawnTeam.OnUpdate();

        // Two updates after readiness change the potion once, from 3600 s to the default 7200 s,
        // with a single change run in the log.
        Assert.Equal((7200f, 3600f), (Duration(world, 1001), Duration(other, 1001)));
        Assert.Single(Regex.Matches(run.Log, "buff prefabs changed"));
    }

    [Fact] // job 4
    public void ClientHandlesEachWorldOnceAndAWorldCreatedAgainAgain()
    {
        using PluginRun run = new(Client);
        World world = Game.CreateWorld("Client_0", [Potion]);
        // The first frame sees the world's prefabs but waits for its game data.
        Game.RunFrame(1);
        Assert.Equal(3600f, Duration(world, 1001));
        Assert.Contains("has prefabs; waiting for game data", run.Log);

        world.GetExistingSystemManaged<PrefabCollectionSystem>().GameDataInitialized = true;
        Game.RunFrame(1);
        Game.RunFrame(1);
        Assert.Equal(7200f, Duration(world, 1001));
        Assert.Single(Regex.Matches(run.Log, "buff prefabs changed"));

        // Once the first world is disposed, a new client world is handled afresh, making a second
        // change run.
        world.Dispose();
        World again = Ready(Potion);
        Assert.Equal(7200f, Duration(again, 1001));
        Assert.Equal(2, Regex.Matches(run.Log, "buff prefabs changed").Count);
    }

    [Fact] // job 5
    public void PotionAndElixirDurationsFollowTheNamesAndTheLists()
    {
        using PluginRun run = new(Client, Minutes + "\n[Selection]\nInclude = AB_Consumable_GarlicBrew_Buff, My_ELIXIR_Thing, Kept_Buff, Missing_Buff\nExclude = AB_Elixir_Rage_T01_Buff, Kept_Buff");
        World world = Ready(Potion, Elixir,
            "AB_Elixir_Rage_T01_Buff, 1003, buff 3600",
            "AB_Consumable_GarlicBrew_Buff, 1004, buff 3600",
            "My_ELIXIR_Thing, 1005, buff 3600",
            "Kept_Buff, 1006, buff 3600",
            "AB_Consumable_HealingPotion_Buff, 1007, buff 3600",
            "AB_Consumable_QuickPotion_T01_Buff, 1008, buff 120",
            "AB_Consumable_OldPotion_T01_Buff, 1009, unconverted",
            "AB_Consumable_EmptyPotion_T01_Buff, 1010");

        // 1001 and 1004 take the 90 potion minutes, and 1002 and 1005 take the 45 elixir minutes,
        // with 1004 and 1005 added by Include. 1003 is excluded, and 1006 is both included and
        // excluded yet stays, so exclusion wins. 1007 and the 120 s 1008 keep their values.
        Assert.Equal([5400f, 2700f, 3600f, 5400f, 2700f, 3600f, 3600f, 120f], new[] { 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008 }.Select(guid => Duration(world, guid)));
        Assert.Contains("Not converted at start, left vanilla: AB_Consumable_OldPotion_T01_Buff (1009)", run.Log);
        Assert.Contains("Skipped potion AB_Consumable_EmptyPotion_T01_Buff (1010): no Buff/LifeTime component", run.Log);
        Assert.Contains("Include entry not found or excluded: Kept_Buff", run.Log);
        Assert.Contains("Include entry not found or excluded: Missing_Buff", run.Log);
        // The four changed are 1001, 1002, 1004 and 1005, and 1009 is the one not converted.
        Assert.Contains("[Client_0] 4 buff prefabs changed (potions 90 min, elixirs 45 min), 2 skipped, 1 not converted at start", run.Log);

        // A second run over the same world, with other minutes, finds nothing left at one hour.
        run.Load("[Duration]\nPotionMinutes = 30");
        Game.RunFrame(1);
        Assert.Equal((5400f, 2700f), (Duration(world, 1001), Duration(world, 1002)));
    }

    [Fact] // job 6
    public void CoatingsAtOneHourChangeAndRegisterUnlessExcluded()
    {
        using PluginRun run = new(Client, Minutes + "\n[Selection]\nExclude = Coating_Blood");
        World world = Ready(Coating, CoatingBuff,
            "Coating_Blood, 3003, coating 3600 AB_Coating_Frost_Buff",
            "Coating_Short, 3004, coating 1800 AB_Coating_Frost_Buff");

        // Only a coating at one hour that is not excluded changes, to 150 × 60 = 9000 s; the
        // excluded 3003 and the 1800 s 3004 keep theirs and are not registered with the icon
        // fixer.
        Assert.Equal([9000f, 3600f, 1800f], new[] { 3001, 3003, 3004 }.Select(guid => Data<WeaponCoating>(world, guid).ExpireDuration));
        Assert.Contains(3001, ImbuementIconFixer.CoatingGuids);
        Assert.DoesNotContain(3003, ImbuementIconFixer.CoatingGuids);
        Assert.DoesNotContain(3004, ImbuementIconFixer.CoatingGuids);
    }

    [Fact] // job 7
    public void TooltipsOfChangedItemsTakeTheirCategorysMinutes()
    {
        using PluginRun run = new(Client, Minutes);
        World world = Ready(Potion, Elixir, Coating, CoatingBuff,
            "AB_Consumable_SunPotion_T01_Buff, 1003, buff 3600",
            "Item_Consumable_HealingPotion_T02, 2001, tooltip Duration 60 Cooldown 60",
            "Item_Elixir_Bat_T01, 2002, tooltip Duration 60",
            "Item_Coating_Frost, 2003, tooltip BuffDuration 60",
            "Item_Consumable_SunSpotion_T01, 2004, tooltip Duration 60",
            "Item_Consumable_HealingPotion_T02_Long, 2005, tooltip Duration 30",
            "Item_Bandage, 2006, tooltip Duration 60");

        // Tooltip values are minutes. 2001's Duration takes the 90 potion minutes while its
        // Cooldown stays 60, and the coating's BuffDuration takes 150. 2004 is matched to the
        // SunPotion buff though spelled SunSpotion, while 2005's 30 and the bandage, which has no
        // changed buff, stay as they were.
        Assert.Equal(["90 60", "45", "150", "90", "30", "60"], new[] { 2001, 2002, 2003, 2004, 2005, 2006 }.Select(guid => Tooltip(world, guid)));
        Assert.Contains("Tooltip Item_Bandage Duration = 60: no changed buff matches this name; left vanilla", run.Log);
    }

    [Fact] // job 8
    public void BuffDumpListsTheTimedBuffsAsTheBaseGameHasThem()
    {
        using PluginRun run = new(Client, "[Discovery]\nDumpBuffs = true");
        Ready(Potion, Coating, CoatingBuff,
            "AB_Consumable_QuickPotion_T01_Buff, 1008, buff 120",
            "AB_Consumable_OldPotion_T01_Buff, 1009, unconverted",
            "Item_Bandage, 2006, tooltip Duration 60",
            "Nothing, 4001");

        // The dump lists base values, so 1001 shows 3600 though the default settings change it;
        // the coating 3001, the unconverted 1009, the tooltip item and the componentless 4001 are
        // left out.
        Assert.Equal(["Name,ID,DurationSeconds", "AB_Consumable_HealingPotion_T02_Buff,1001,3600", "AB_Coating_Frost_Buff,3002,3600", "AB_Consumable_QuickPotion_T01_Buff,1008,120"],
            File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "PotionDuration", "buffs.csv")));
        Assert.Contains("3 timed buffs written to", run.Log);
    }

    [Fact] // job 9
    public void DisabledChangesNothing()
    {
        using PluginRun run = new(Client, "[General]\nEnabled = false\n[Discovery]\nDumpBuffs = true");
        World world = Ready(Potion, Coating, CoatingBuff, "Item_Consumable_HealingPotion_T02, 2001, tooltip Duration 60");

        Assert.Equal((3600f, 3600f, "60"), (Duration(world, 1001), Data<WeaponCoating>(world, 3001).ExpireDuration, Tooltip(world, 2001)));
        // When disabled, the plugin makes no dump folder even with DumpBuffs on.
        Assert.False(Directory.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "PotionDuration")));
    }

    [Fact] // job 10
    public void ImbuementIconShowsHoursAndRingWhileMoreThanAnHourIsLeft()
    {
        using PluginRun run = new(Client);
        World world = Ready(Coating, CoatingBuff);
        BuffBarEntry entry = Game.CoatWeapon(world, new PrefabGUID(3001));
        Localization.Table[entry.LKey_Hours] = "{value} hours";

        // The coating lasts the default 7200 s, so after 1800 s there are 5400 s or 1.5 hours
        // left, shown as 2 hours, with the ring at 0.25 and parented to the buff bar entry.
        Game.RunFrame(1800);
        LocalizedText label = Game.Objects<LocalizedText>().Single(text => text.gameObject.name == "PotionDuration_TimeLeft");
        Image ring = Game.Objects<Image>().Single(image => image.gameObject.name == "PotionDuration_Progress");
        Assert.Equal((true, "2 hours", 0.25f), (label.gameObject.activeSelf, label.Text, ring.fillAmount));
        Assert.Equal(entry.transform, ring.transform.parent);

        // With exactly an hour left, both the label and the ring are hidden.
        Game.RunFrame(1800);
        Assert.False(label.gameObject.activeSelf || ring.gameObject.activeSelf);

        // After the entry is destroyed, a new coating must get a fresh label that is shown, with
        // no failure logged.
        UnityEngine.Object.Destroy(entry.gameObject);
        Game.RunFrame(1);
        Game.CoatWeapon(world, new PrefabGUID(3001));
        Game.RunFrame(1);
        Assert.True(Game.Objects<LocalizedText>().Single(text => text.gameObject.name == "PotionDuration_TimeLeft").gameObject.activeSelf);
        Assert.DoesNotContain("Imbuement icon fix failed", run.Log);
    }

    [Theory] // job 11
    [InlineData(Server)]
    [InlineData(Client)]
    public void UnloadRemovesThePatches(string process)
    {
        using PluginRun run = new(process);
        run.Plugin.Unload();

        Assert.False(Patched(typeof(SpawnTeamSystem_OnPersistenceLoad), "OnUpdate"));
        Assert.False(Patched(typeof(BuffBarParentSystem), "AddWeaponCoatingExpireEntry"));
    }
}
