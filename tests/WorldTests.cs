// Jobs C1-C17: round rules and world, through the plugin as the host loads it.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Each test resets the scene through Host and exercises a patch as loaded; settings are flipped
/// only inside With so that later tests see the defaults.
/// </summary>
public class WorldTests
{
    // Runs body with one setting changed, then puts the old value back.
    private static void With(string section, string key, object value, Action body)
    {
        var entry = Host.Plugin.Config[new ConfigDefinition(section, key)];
        var old = entry.BoxedValue;
        entry.BoxedValue = value;
        // The finally block puts the old value back even when an assertion in body throws.
        try { body(); }
        finally { entry.BoxedValue = old; }
    }

    private static SelectableLevel Level(string risk, params string[] scrap)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.riskLevel = risk;
        // 20 is the baseline scrap count; the risk multipliers are checked against it, e.g. B+
        // gives 24.
        level.minScrap = 20;
        // Equal rarity for every item, so every unblocked item can appear among the spawned scrap.
        foreach (var name in scrap) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = NewItem(name, true), rarity = 10 });
        return level;
    }

    private static Item NewItem(string name, bool scrap)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.isScrap = scrap;
        return item;
    }

    private static SpawnableEnemyWithRarity Enemy(string name, int rarity)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        return new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity };
    }

    private static DungeonFlow Interior(float length, string flowName)
    {
        var flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.name = flowName;
        var runtime = new GameObject("Dungeon").AddComponent<RuntimeDungeon>();
        // The scaled day-length test reads LengthMultiplier, and the seamine test reads the flow
        // name through CurrentDungeon.
        runtime.Generator.LengthMultiplier = length;
        runtime.Generator.CurrentDungeon = runtime.gameObject.AddComponent<Dungeon>();
        runtime.Generator.CurrentDungeon.DungeonFlow = flow;
        RoundManager.Instance.dungeonGenerator = runtime;
        return flow;
    }

    /// <summary>
    /// Distinct item names in order, so the assertions check which items spawned rather than how
    /// many of each.
    /// </summary>
    private static IEnumerable<string> Spawned(RoundManager manager) => manager.SpawnedScrap.Select(item => item.itemProperties.itemName).Distinct().OrderBy(name => name);

    /// <summary>
    /// Used as a Harmony prefix with Priority.Last, so it throws after the plugin's prefix, as if
    /// another mod failed inside MoveGlobalTime.
    /// </summary>
    private static void Fail() => throw new InvalidOperationException("another mod failed");

    private static float Advance(TimeOfDay time)
    {
        // Returns the globalTime gained by one MoveGlobalTime call, given the frame time set by
        // the preceding FrameDriver.Step.
        var before = time.globalTime;
        time.MoveGlobalTime();
        return time.globalTime - before;
    }

    [Fact]
    public void DaySpeedScalesMoveGlobalTimeAndRestoresTheMultiplier()
    {
        Host.Scene();
        Scene.Round();
        var time = TimeOfDay.Instance;
        time.globalTimeSpeedMultiplier = 2f;
        FrameDriver.Step(0.1f);
        With("Time", "Day speed multiplier", 0.5f, () =>
        {
            // With a 0.1 s frame, a multiplier of 2 and day speed 0.5, the time gained is 0.1 × 2
            // × 0.5 = 0.1, and afterwards the multiplier is back at 2.
            Assert.Equal(0.1f, Advance(time), 4);
            Assert.Equal(2f, time.globalTimeSpeedMultiplier);
            var harmony = new Harmony("ecf.tests.failing-mod");
            harmony.Patch(AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime"), new HarmonyMethod(typeof(WorldTests), nameof(Fail)) { priority = Priority.Last });
            try
            {
                // Even when a later prefix throws, the game's multiplier is still restored to 2.
                Assert.Throws<InvalidOperationException>(() => time.MoveGlobalTime());
                Assert.Equal(2f, time.globalTimeSpeedMultiplier);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        });
        // With day speed off, the plain 0.1 × 2 = 0.2 is gained.
        With("Time", "Enable day speed multiplier", false, () => Assert.Equal(0.2f, Advance(time), 4));
    }

    [Fact]
    public void LargerInteriorsLengthenTheDayUpToTheMaximum()
    {
        Host.Scene();
        Scene.Round();
        var time = TimeOfDay.Instance;
        FrameDriver.Step(0.1f);
        Interior(2f, "Level1Flow");
        // A length multiplier of 2 stretches the day by 1.35, so the gain is 0.1 / 1.35; a
        // multiplier of 10 hits the 2.5 maximum; 0.5 leaves the day unshortened at 0.1.
        Assert.Equal(0.1f / 1.35f, Advance(time), 4);
        Interior(10f, "Level2Flow");
        Assert.Equal(0.1f / 2.5f, Advance(time), 4);
        Interior(0.5f, "Level3Flow");
        Assert.Equal(0.1f, Advance(time), 4);
    }

    [Fact]
    public void QuotaIsCappedOnTheHostOnly()
    {
        Host.Scene();
        Scene.Round();
        var time = TimeOfDay.Instance;
        time.profitQuota = 1900;
        time.SetNewProfitQuota();
        // A quota of 1900 is raised past 2000 by SetNewProfitQuota, so it is capped at 2000 and
        // the capped value is synced.
        Assert.Equal((2000, 2000), (time.profitQuota, time.SyncedQuotas.Last()));
        time.profitQuota = 1000;
        time.SetNewProfitQuota();
        // Below the cap, the new quota stands as computed, so 1000 becomes 1200.
        Assert.Equal(1200, time.profitQuota);
        NetworkManager.Singleton.IsServer = false;
        time.profitQuota = 2500;
        // On a client the cap is not applied, so 2500 stays.
        time.SetNewProfitQuota();
        Assert.Equal(2500, time.profitQuota);
    }

    [Fact]
    public void ScrapFollowsRiskWithoutBlockedItemsAndIsRestored()
    {
        Host.Scene();
        Scene.Round();
        var manager = RoundManager.Instance;
        manager.currentLevel = Level("B+", "Axe", "Bolt", "Pickaxe", "Ring");
        var pool = manager.currentLevel.spawnableScrap.ToList();
        manager.SpawnScrapInLevel();
        // Risk B+ gives 24 items, 20 × 1.2; by default Axe and Pickaxe are blocked, leaving Bolt
        // and Ring.
        Assert.Equal(24, manager.SpawnedScrap.Count);
        Assert.Equal(new[] { "Bolt", "Ring" }, Spawned(manager));
        // After spawning, the game's multiplier is 1 again and the level's scrap list is back to
        // its original entries.
        Assert.Equal(1f, manager.scrapAmountMultiplier);
        Assert.Equal(pool, manager.currentLevel.spawnableScrap);
        With("Scrap by moon difficulty", "Enable scrap count multipliers", false, () =>
        {
            manager.SpawnedScrap.Clear();
            manager.SpawnScrapInLevel();
            Assert.Equal(20, manager.SpawnedScrap.Count);
        });
    }

    [Fact]
    public void ScrapRulesMapRiskLabelsAndMatchBlockedNames()
    {
        // The settings set S to 105 %, unknown labels to 70 %, and add Axe to the blocked names.
        Host.Load("[Scrap by moon difficulty]\nS percent = 105\nUnknown difficulty percent = 70\nBlocked world scrap item names = Axe\n");
        try
        {
            FrameDriver.ResetScene();
            Scene.Round();
            var manager = RoundManager.Instance;
            // Expected counts from a base of 20: D and Safe 30, C+ 27, B 24 after trimming and
            // ignoring case, A+ 22, S+ 21, SSS 20, and the unknown "???" 14 (70 %).
            var expected = new Dictionary<string, int> { ["D"] = 30, ["Safe"] = 30, ["C+"] = 27, [" b "] = 24, ["A+"] = 22, ["S+"] = 21, ["SSS"] = 20, ["???"] = 14 };
            foreach (var pair in expected)
            {
                manager.currentLevel = Level(pair.Key, "Axe", " axe ", "Pickaxe", "AxeItem", "Battle Axe", "Bolt");
                manager.SpawnedScrap.Clear();
                manager.SpawnScrapInLevel();
                Assert.True(pair.Value == manager.SpawnedScrap.Count, pair.Key);
                // Of the six names, only "Battle Axe" and "Bolt" spawn; " axe " shows that spacing
                // and case do not escape the block.
                Assert.Equal(new[] { "Battle Axe", "Bolt" }, Spawned(manager));
            }
        }
        finally { Host.Unload(); }
    }

    [Fact]
    public void SlowDaysBringEnemySpawnsForwardOnTheHost()
    {
        Host.Scene();
        Scene.Round();
        var manager = RoundManager.Instance;
        manager.timeScript.currentDayTime = 100f;
        // Builds a vent with the given occupied flag and spawn time.
        EnemyVent Vent(bool occupied, float time)
        {
            var vent = new GameObject("Vent").AddComponent<EnemyVent>();
            (vent.occupied, vent.spawnTime) = (occupied, time);
            return vent;
        }
        manager.allEnemyVents = new[] { Vent(true, 200f), Vent(false, 200f), Vent(true, 80f) };
        With("Time", "Day speed multiplier", 0.5f, () =>
        {
            manager.enemySpawnTimes = new List<int> { 300, 150, 500 };
            manager.PlotOutEnemiesForNextHour();
            // At day time 100 with speed 0.5, each time's distance ahead is halved: 300→200,
            // 150→125, 500→300, and the list ends in ascending order.
            Assert.Equal(new[] { 125, 200, 300 }, manager.enemySpawnTimes);
            // Only the occupied vent still ahead is moved (200→150); the free vent and the
            // occupied one already past (80) stay.
            Assert.Equal(new[] { 150f, 200f, 80f }, manager.allEnemyVents.Select(vent => vent.spawnTime));
            manager.BeginEnemySpawning();
            Assert.Equal((1, 1), (manager.minEnemiesToSpawn, manager.minOutsideEnemiesToSpawn));
            NetworkManager.Singleton.IsServer = false;
            manager.enemySpawnTimes = new List<int> { 300 };
            manager.PlotOutEnemiesForNextHour();
            // On a client the spawn times are left as they are.
            Assert.Equal(new[] { 300 }, manager.enemySpawnTimes);
        });
    }

    [Fact]
    public void InteriorWeightsAreCompressedAndMinecraftReduced()
    {
        Host.Scene();
        // Makes a flow whose asset name is the dungeon name without spaces plus "Flow".
        ExtendedDungeonFlowWithRarity Flow(string name, int rarity)
        {
            var flow = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
            flow.DungeonName = name;
            flow.name = name.Replace(" ", "") + "Flow";
            return new ExtendedDungeonFlowWithRarity { extendedDungeonFlow = flow, rarity = rarity };
        }
        List<int> Weights() => DungeonManager.GetValidExtendedDungeonFlows(new List<ExtendedDungeonFlowWithRarity>
        {
            Flow("Facility", 100), Flow("Mansion", 9), Flow("Minecraft", 64), Flow("MC Stronghold", 25), Flow("Tiny", 2), Flow("Unused", 0)
        }).Select(entry => entry.rarity).ToList();
        // 100 becomes 10 and 9 becomes 3, while Minecraft (64) and MC Stronghold (25) end at 3 and
        // 2, 2 becomes 1, and the zero-weight flow is dropped.
        Assert.Equal(new[] { 10, 3, 3, 2, 1 }, Weights());
        With("Interior variety", "Compress interior weight differences", false, () => Assert.Equal(new[] { 100, 9, 64, 25, 2 }, Weights()));
    }

    [Fact]
    public void UrchinsAreRarerCappedAndStopGrowing()
    {
        Host.Scene();
        var round = Scene.Round();
        var inside = Enemy("Urchin", 40);
        var outside = Enemy("Sea urchin", 20);
        var other = Enemy("Flowerman", 40);
        var level = Level("A");
        level.Enemies.AddRange(new[] { inside, other });
        level.OutsideEnemies.Add(outside);
        round.levels = new[] { level };
        // Two 2.1 s frames let the rebalance run: Urchin 40→6 and Sea urchin 20→3 with max count
        // 3, while Flowerman keeps 40 and max 1.
        FrameDriver.Run(2, 2.1f);
        Assert.Equal((6, 3, 40), (inside.rarity, outside.rarity, other.rarity));
        Assert.Equal((3, 1), (inside.enemyType.MaxCount, other.enemyType.MaxCount));
        var urchin = new GameObject("Urchin").AddComponent<Surfaced.UrchinAI>();
        FrameDriver.Run(3);
        // Spawned urchins stop growing: zero rate and progress, and an unreachable maximum.
        Assert.Equal((0f, float.MaxValue, 0f), (urchin.growthrate, urchin.maxGrowth, urchin.progressToMaxGrowth));
        With("Enemy balance", "Rebalance Urchins", false, () =>
        {
            var later = Enemy("Urchin", 40);
            level.Enemies.Add(later);
            var growing = new GameObject("Urchin").AddComponent<Surfaced.UrchinAI>();
            FrameDriver.Step(2.1f);
            // With the rebalance off, a newly added urchin entry keeps its rarity of 40 and a new
            // urchin grows.
            Assert.Equal(40, later.rarity);
            Assert.True(growing.progressToMaxGrowth > 0f);
        });
    }

    [Fact]
    public void FeioparLeavesIndoorSpawnListsOnly()
    {
        Host.Scene();
        Scene.Round();
        var level = Level("B");
        var byPrefab = Enemy("Cat", 10);
        byPrefab.enemyType.enemyPrefab = new GameObject("FeioparPrefab");
        var bracken = Enemy("Flowerman", 10);
        level.Enemies.AddRange(new[] { Enemy("Feiopar", 10), byPrefab, bracken });
        level.OutsideEnemies.Add(Enemy("Feiopar", 10));
        RoundManager.Instance.currentLevel = level;
        // With the setting off, a frame changes nothing, so all three indoor entries remain.
        With("Enemy placement", "Keep Feiopar outside", false, () => FrameDriver.Step(2.1f));
        Assert.Equal(3, level.Enemies.Count);
        FrameDriver.Step(2.1f);
        // Feiopar is found by enemy name or by prefab name ("Cat" with FeioparPrefab) and removed
        // from the indoor list, while the outside list keeps its Feiopar.
        Assert.Equal(new[] { bracken }, level.Enemies);
        Assert.Single(level.OutsideEnemies);
    }

    [Fact]
    public void SeaminesAreDespawnedInBlockedInteriorsOnTheHost()
    {
        Host.Scene();
        Scene.Round();
        var flow = Interior(1f, "Level1Flow");
        Seamine Mine(bool onChild)
        {
            var root = new GameObject("Seamine");
            root.AddComponent<NetworkObject>().Spawn();
            var holder = root;
            // The second mine sits on a child object, so despawning must handle a component below
            // the networked root.
            if (onChild) (holder = new GameObject("Model")).transform.SetParent(root.transform);
            return holder.AddComponent<Seamine>();
        }
        var mines = new[] { Mine(false), Mine(true) };
        FrameDriver.Step(1.1f);
        // Unity's == null is true for destroyed objects, so these checks tell live mines from
        // despawned ones.
        Assert.All(mines, mine => Assert.True(mine != null));
        // Level1Flow leaves the mines alone, while renaming the current flow to GreenhouseFlow
        // makes the host despawn both.
        flow.name = "GreenhouseFlow";
        FrameDriver.Step(1.1f);
        Assert.All(mines, mine => Assert.True(mine == null));
    }

    [Fact]
    public void MimicsGetEveryInteriorTheHostPresetAndUncoveredDoorways()
    {
        Host.Scene();
        // The machine starts as client 1, so the host-only preset is not applied until IsServer is
        // set below.
        Scene.Round(server: false, local: 1);
        Mimics.Mimics.InteriorWhitelist.Clear();
        Mimics.Mimics.InteriorWhitelist.Add("level1flow");
        ScriptableObject.CreateInstance<DungeonFlow>().name = "Level1Flow";
        ScriptableObject.CreateInstance<DungeonFlow>().name = "CastleFlow";
        var n = new GameObject("MimicNetworker").AddComponent<Mimics.MimicNetworker>();
        int[] Weights() => new[] { n.SpawnWeight0, n.SpawnWeight1, n.SpawnWeight2, n.SpawnWeight3, n.SpawnWeight4, n.SpawnWeightMax }.Select(weight => weight.Value).ToArray();
        FrameDriver.Step(2.1f);
        // Existing DungeonFlow assets are added to the whitelist by lower-cased name, after the
        // entry already present.
        Assert.Equal(new[] { "level1flow", "castleflow" }, Mimics.Mimics.InteriorWhitelist);
        Assert.Equal(new[] { 23, 67, 7, 1, 1, 1 }, Weights());
        NetworkManager.Singleton.IsServer = true;
        FrameDriver.Step(2.1f);
        // As host, the preset weights replace the client's values.
        Assert.Equal(new[] { 0, 20, 55, 20, 5, 0 }, Weights());

        var props = RoundManager.Instance.mapPropsContainer = new GameObject("Props");
        var doorway = new GameObject("Doorway");
        var frame = new GameObject("Frame");
        frame.transform.SetParent(doorway.transform);
        frame.SetActive(false);
        // Creates a component on a child of the inactive frame at the given x position.
        T Part<T>(float x) where T : Component
        {
            var part = new GameObject("Part").AddComponent<T>();
            part.transform.SetParent(frame.transform);
            part.transform.position = new Vector3(x, 0f, 0f);
            return part;
        }
        var (door, wall, doorCollider, wallCollider) = (Part<MeshRenderer>(0f), Part<MeshRenderer>(3f), Part<BoxCollider>(0f), Part<BoxCollider>(3f));
        var mimic = new GameObject("Mimic").AddComponent<MeshRenderer>();
        Mimics.API.MainMimicsAPI.OnMimicCreated(mimic, doorway.transform);
        // The frame is activated, parts at the mimic's position (x 0) are disabled, parts at x 3
        // stay on, and the mimic is moved under mapPropsContainer.
        Assert.True(frame.activeSelf);
        Assert.Equal((false, true, false, true), (door.enabled, wall.enabled, doorCollider.enabled, wallCollider.enabled));
        Assert.Same(props.transform, mimic.transform.parent);
    }

    private static GrabbableObject Loose(string name, bool scrap)
    {
        // Layer 6 and a position 1.5 ahead at camera height put the item in view of player 0's
        // camera; it is kept inactive until Offer shows it.
        var go = new GameObject(name) { layer = 6 };
        go.transform.position = new Vector3(0f, 1.6f, 1.5f);
        go.AddComponent<BoxCollider>();
        // A "Belt bag" item is built as a real BeltBagItem so that bags offered to bags can be
        // tested.
        var item = name == "Belt bag" ? go.AddComponent<BeltBagItem>() : go.AddComponent<GrabbableObject>();
        item.itemProperties = NewItem(name, scrap);
        go.SetActive(false);
        return item;
    }

    // Puts the item in front of the holder's camera, uses the bag on it, and takes the item away again.
    private static bool Offer(BeltBagItem bag, GrabbableObject item)
    {
        item.gameObject.SetActive(true);
        // Uses the bag as its holder would, which tries to pick up the item in front of the
        // camera.
        bag.ItemInteractLeftRight(false);
        item.gameObject.SetActive(false);
        return bag.objectsInBag.Contains(item);
    }

    private static BeltBagItem Bag()
    {
        var bag = new GameObject("Bag").AddComponent<BeltBagItem>();
        bag.playerHeldBy = StartOfRound.Instance.allPlayerScripts[0];
        bag.isHeld = true;
        return bag;
    }

    [Fact]
    public void BeltBagTakesToolsButNotScrapByDefault()
    {
        Host.Scene();
        Scene.Round();
        var (bag, flashlight, shovel, goldBar) = (Bag(), Loose("Flashlight", false), Loose("Shovel", false), Loose("Gold bar", true));
        // By default, non-scrap tools go in and scrap is refused.
        Assert.Equal((true, true, false), (Offer(bag, flashlight), Offer(bag, shovel), Offer(bag, goldBar)));
        Assert.Equal(new[] { flashlight, shovel }, bag.objectsInBag);
    }

    [Fact]
    public void BeltBagRulesFollowTokensAndRefuseHeldItemsAndBags()
    {
        Host.Scene();
        Scene.Round();
        var bag = Bag();
        // "@scrap" admits every scrap item; other tokens match part of a name regardless of case,
        // so "Double-barrel SHOTGUN" is accepted and Flashlight is not.
        With("Belt bag", "Allowed item names", "@scrap, shotgun", () =>
        {
            var held = Loose("Ring", true);
            held.isHeld = true;
            Assert.True(Offer(bag, Loose("Gold bar", true)));
            Assert.True(Offer(bag, Loose("Double-barrel SHOTGUN", false)));
            Assert.False(Offer(bag, Loose("Flashlight", false)));
            Assert.False(Offer(bag, held));
            Assert.False(Offer(bag, Loose("Belt bag", false)));
        });
        // Only the two accepted items stay in the bag after the setting is restored.
        Assert.Equal(2, bag.objectsInBag.Count);
    }

    [Fact]
    public void TextureClarityIsEnforcedAndRestoredWhenOff()
    {
        Host.Scene();
        (int, bool, AnisotropicFiltering) Quality() => (QualitySettings.globalTextureMipmapLimit, QualitySettings.streamingMipmapsActive, QualitySettings.anisotropicFiltering);
        With("Graphics", "Texture mipmap limit", 2, () =>
        {
            FrameDriver.Step(2.1f);
            // With the fix on, the chosen mipmap limit is applied together with mipmap streaming
            // and forced anisotropic filtering.
            Assert.Equal((2, true, AnisotropicFiltering.ForceEnable), Quality());
            With("Graphics", "Enable texture clarity fix", false, () =>
            {
                FrameDriver.Step(2.1f);
                // Turning the fix off puts the limit back to 0, turns streaming off and resets
                // filtering to Enable.
                Assert.Equal((0, false, AnisotropicFiltering.Enable), Quality());
            });
        });
    }

    [Fact]
    public void MotionBlurIsDisabledAndRestoredWhenOff()
    {
        Host.Scene();
        var blur = ScriptableObject.CreateInstance<MotionBlur>();
        var inactive = ScriptableObject.CreateInstance<MotionBlur>();
        inactive.active = false;
        FrameDriver.Step(2.1f);
        // The active blur is turned off, and the already inactive one is untouched.
        Assert.Equal((false, false), (blur.active, inactive.active));
        With("Graphics", "Disable motion blur", false, () =>
        {
            FrameDriver.Step(2.1f);
            // When turned off, only the blur the plugin disabled is reactivated.
            Assert.Equal((true, false), (blur.active, inactive.active));
        });
    }

    [Fact]
    public void ExcessRealtimeProbesAreDisabledByImportanceThenDistance()
    {
        Host.Scene();
        Scene.Round();
        ReflectionProbe Probe(float x, ReflectionProbeMode mode, int importance = 1)
        {
            var probe = new GameObject("Probe").AddComponent<ReflectionProbe>();
            probe.transform.position = new Vector3(x, 0f, 0f);
            (probe.mode, probe.importance) = (mode, importance);
            return probe;
        }
        // Thirty realtime probes at x 1..30 (the last two at importance 5) and three baked probes;
        // player 0 stands at the origin, so distance is x.
        var realtime = Enumerable.Range(1, 30).Select(x => Probe(x, ReflectionProbeMode.Realtime, x > 28 ? 5 : 1)).ToList();
        var baked = Enumerable.Range(1, 3).Select(x => Probe(x + 0.5f, ReflectionProbeMode.Baked)).ToList();
        FrameDriver.Step(1.1f);
        // 24 stay enabled: both higher-importance probes first, then the nearest 22; baked probes
        // are never limited.
        Assert.Equal(Enumerable.Range(1, 22).Concat(new[] { 29, 30 }), realtime.Where(probe => probe.enabled).Select(probe => (int)probe.transform.position.x));
        Assert.All(baked, probe => Assert.True(probe.enabled));
        With("Graphics", "Limit realtime reflection probes", false, () =>
        {
            FrameDriver.Step();
            // With the limit off, one frame re-enables every realtime probe.
            Assert.All(realtime, probe => Assert.True(probe.enabled));
        });
    }

    [Fact]
    public void UniversalRadarIgnoresHeavyMoonsWhenProtectionIsOn()
    {
        Host.Scene();
        var file = Path.Combine(Host.ConfigFolder, "ScienceBird.UniversalRadar.cfg");
        var manager = new GameObject("RadarManager");
        try
        {
            // Deleting the plugin's config file makes it start from its defaults.
            File.Delete(file);
            var radar = Chainloader.LoadPlugin(typeof(UniversalRadar.Plugin), manager);
            object Entry(string key) => radar.Config[new ConfigDefinition("Moon Overrides - LLL", key)].BoxedValue;
            Host.Load("[Graphics]\nProtect heavy moons from Universal Radar crashes = false\n");
            FrameDriver.Step(2.1f);
            Assert.Equal(("Default", true), (Entry("823 Bozoros"), Entry("823 Bozoros - Show Radar Objects")));
            Host.Load(null);
            // With protection on (the default config), the heavy moon's entries become Ignore with
            // no radar objects, while Titan is unchanged and the change is written to the file.
            Assert.Equal(("Ignore", false), (Entry("823 Bozoros"), Entry("823 Bozoros - Show Radar Objects")));
            Assert.Equal(("Default", true), (Entry("8 Titan"), Entry("8 Titan - Show Radar Objects")));
            var saved = File.ReadAllText(file);
            Assert.Contains("823 Bozoros = Ignore", saved);
            Assert.Contains("823 Bozoros - Show Radar Objects = false", saved);
        }
        finally
        {
            // Removing the plugin object and its registration keeps the loaded plugin from
            // affecting other tests.
            UnityEngine.Object.Destroy(manager);
            Chainloader.PluginInfos.Remove("ScienceBird.UniversalRadar");
            Host.Unload();
        }
    }

    [Fact]
    public void NavigationScanShowsShipAndMainEntranceOutsideOnly()
    {
        Host.Scene();
        var round = Scene.Round();
        var hud = HUDManager.Instance;
        var player = round.allPlayerScripts[0];
        round.shipBounds = new GameObject("Ship").AddComponent<BoxCollider>();
        // The ship lies 30 ahead of player 0 and the main entrance 30 behind.
        round.shipBounds.transform.position = new Vector3(0f, 0f, 30f);
        var entrance = new GameObject("Main").AddComponent<EntranceTeleport>();
        entrance.transform.position = new Vector3(0f, 0f, -30f);
        string[] Scanned() => hud.scanNodes.Values.Select(node => node.headerText).ToArray();
        hud.AssignNewNodes(player);
        Assert.Equal(new[] { "SHIP" }, Scanned());
        var element = hud.scanNodes.Keys.Single();
        FrameDriver.Step(2f);
        Assert.Empty(Scanned());
        // After 2 seconds the scan entry is cleared and its UI element hidden.
        Assert.False(element.gameObject.activeSelf);

        player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        hud.AssignNewNodes(player);
        Assert.Equal(new[] { "MAIN ENTRANCE" }, Scanned());
        player.transform.rotation = Quaternion.identity;
        FrameDriver.Step(0.1f);
        // After turning back, a single 0.1 s frame empties the scan list again.
        Assert.Empty(Scanned());

        player.isInsideFactory = true;
        hud.AssignNewNodes(player);
        // Inside the facility, nothing is shown.
        Assert.Empty(Scanned());
    }

    [Fact]
    public void SpectatorHudIsShownAgainOnlyWhileDead()
    {
        Host.Scene();
        var round = Scene.Round();
        var hud = HUDManager.Instance;
        var (container, boxes) = (new GameObject("HUD"), new GameObject("SpectateBoxes"));
        (hud.HUDContainer, hud.SpectateBoxesContainer) = (container, boxes.transform);
        container.SetActive(false);
        boxes.SetActive(false);
        FrameDriver.Step(0.6f);
        // While the local player is alive, the hidden HUD and spectate boxes stay hidden.
        Assert.Equal((false, false), (container.activeSelf, boxes.activeSelf));
        round.allPlayerScripts[0].isPlayerDead = true;
        FrameDriver.Step(0.6f);
        Assert.Equal((true, true), (container.activeSelf, boxes.activeSelf));
    }

    [Fact]
    public void StalledLateJoinResendsStateAtMostThreeTimesUntilLobbyControlCompletes()
    {
        Host.Scene();
        var round = Scene.Round(2, server: false, local: 1);
        void Connect() => round.OnPlayerConnectedClientRpc(1, 2, new ulong[] { 0, 1 }, 1, 0, 0, 0, 0, 0, 0, false);
        Connect();
        FrameDriver.Step(9.9f);
        Assert.Empty(round.SyncAlreadyHeldObjectsRequests);
        // No resend is made at 9.9 seconds; the first resend comes once 10 seconds pass.
        FrameDriver.Step(0.2f);
        Assert.Equal(new ulong[] { 1 }, round.SyncAlreadyHeldObjectsRequests);
        FrameDriver.Run(10, 10f);
        Assert.Equal(new ulong[] { 1, 1, 1 }, round.SyncAlreadyHeldObjectsRequests);
        // Each stall resends the held-objects request, the player levels and the new player
        // values, three times at most in total.
        Assert.Equal((3, 3), (HUDManager.Instance.SyncAllPlayerLevelsRequests, round.allPlayerScripts[1].SentNewPlayerValues.Count));

        Connect();
        LobbyControl.API.ConnectionEvents.OnClientConnectionCompletedClient(1);
        FrameDriver.Run(3, 10f);
        Connect();
        round.fullyLoadedPlayers.Add(1);
        FrameDriver.Run(3, 10f);
        // After LobbyControl reports completion, or once player 1 is in fullyLoadedPlayers,
        // reconnecting triggers no further resends, so the count stays 3.
        Assert.Equal(3, round.SyncAlreadyHeldObjectsRequests.Count);
    }
}
