// Jobs F13-F24: the other compatibility guards. Each mod's fault happens in its stand-in; the guard the plugin
// installs handles it, and good input still runs the original.
using BepInEx.Configuration;
using Coroner;
using Coroner.Patch;
using Dawn;
using HornMoan;
using ModelReplacement.AvatarBodyUpdater;
using MysteryDice;
using MysteryDice.Dice;
using MysteryDice.Effects;
using MysteryDice.Patches;
using Remnants.Behaviours;
using SCP966.Ai;
using Surfaced;
using Symbiosis.ModBehaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

public partial class GuardTests
{
    /// <summary>
    /// The NavMeshAgent is added before the enemy component and assigned to it, so the AI code
    /// finds its agent. The GameObject is named after the enemy type.
    /// </summary>
    private static T Enemy<T>(Vector3 position, int state = 0) where T : EnemyAI
    {
        var body = new GameObject(typeof(T).Name);
        body.transform.position = position;
        var agent = body.AddComponent<NavMeshAgent>();
        var enemy = body.AddComponent<T>();
        enemy.agent = agent;
        enemy.currentBehaviourStateIndex = state;
        return enemy;
    }

    // A Yuupiki (Hoarder Bug with Symbiosis' behaviour) owned by `owner`, holding `item` (a network object).
    private static Mod_HoarderBug Yuupiki(ulong owner, GrabbableObject item)
    {
        var body = new GameObject("Yuupiki");
        // The owner id decides which client counts as the bug's owner in the Symbiosis tests.
        body.AddComponent<NetworkObject>().OwnerClientId = owner;
        var bug = body.AddComponent<HoarderBugAI>();
        // A null item leaves the bug empty-handed. Otherwise the item gets a NetworkObject and is
        // marked as held by an enemy.
        if (item != null)
        {
            item.gameObject.AddComponent<NetworkObject>();
            item.isHeldByEnemy = true;
            bug.heldItem = new HoarderBugItem { itemGrabbableObject = item };
        }
        var behaviour = body.AddComponent<Mod_HoarderBug>();
        behaviour.Original = bug;
        return behaviour;
    }

    /// <summary>
    /// Passing false leaves the roll mapping unset, which the KeyNotFoundException case in the
    /// Symbiosis test relies on.
    /// </summary>
    private static DieBehaviour Die(bool setUp = true)
    {
        var die = new GameObject("Die").AddComponent<DieBehaviour>();
        if (setUp) die.SetupRollToEffectMapping();
        return die;
    }

    // Where each roll the action makes says the local player was ("inside." / "outside.").
    private static string[] Rolls(Action action)
    {
        // Only the lines logged during the action are read. The text after the last space of each
        // "Rolled" line is kept, for example "inside.".
        var start = Host.Log.Count;
        action();
        return Host.Log.Skip(start).Where(line => line.Contains("Rolled")).Select(line => line.Substring(line.LastIndexOf(' ') + 1)).ToArray();
    }

    /// <summary>
    /// Counts every Transform in the scene with this exact name. Unity names instantiated copies
    /// with a "(Clone)" suffix, which is how spawned traps are found.
    /// </summary>
    private static int Count(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    [Fact]
    public void EmergencyDiceSetupClearsTheMappingAndMissingBerthaOrTrapIsSkipped()
    {
        Host.Scene();
        Scene.Round();
        var die = Die();
        var sacrificer = new GameObject("Sacrificer").AddComponent<SacrificerDie>();
        // The reference is kept to show that setting up again reuses the same dictionary.
        var mapping = die.RollToEffect;
        die.SetupRollToEffectMapping();
        sacrificer.SetupRollToEffectMapping();
        sacrificer.SetupRollToEffectMapping();
        // Setting up a second time on each die leaves the same dictionary with six entries, not
        // twelve. The mapping is cleared before it is filled.
        Assert.Same(mapping, die.RollToEffect);
        Assert.Equal(6, die.RollToEffect.Count);
        Assert.Equal("Great", die.RollToEffect[6]);
        Assert.Equal(6, sacrificer.RollToEffect.Count);

        var props = RoundManager.Instance.mapPropsContainer = new GameObject("Props");
        var bertha = new GameObject("Bertha");
        FrameDriver.MarkAsPrefab(bertha);
        // With no Bertha registered, the spawn call must return without throwing.
        GetEnemies.Bertha = null;
        var lever = new GameObject("StartGameLever");
        lever.transform.position = new Vector3(1f, 2f, 3f);
        BerthaLever.SpawnBerthaOnLever();
        GetEnemies.Bertha = new SpawnableMapObject { prefabToSpawn = bertha };
        // With the lever inactive nothing spawns, as the empty props container shows.
        lever.SetActive(false);
        BerthaLever.SpawnBerthaOnLever();
        Assert.Equal(0, props.transform.childCount);
        lever.SetActive(true);
        // With Bertha set and the lever active, one copy spawns under the props container at the
        // lever's position.
        BerthaLever.SpawnBerthaOnLever();
        Assert.Equal(new Vector3(1f, 2f, 3f), props.transform.GetChild(0).position);

        var networker = new GameObject("Networker").AddComponent<Networker>();
        var rpcs = new Action[] { networker.MovingTrapsInitServerRPC, networker.TPOverflowServerRPC, networker.TPOverflowOutsideServerRPC };
        // All three trap RPCs first run with no trap prefab and must skip. After it is set, each
        // spawns one clone, which makes three.
        GetEnemies.SpawnableTP = null;
        foreach (var rpc in rpcs) rpc();
        var trap = new GameObject("Trap");
        FrameDriver.MarkAsPrefab(trap);
        GetEnemies.SpawnableTP = new SpawnableMapObject { prefabToSpawn = trap };
        foreach (var rpc in rpcs) rpc();
        Assert.Equal(3, Count("Trap(Clone)"));
    }

    [Fact]
    public void NemoStartsOnTheNavMeshAndAnIntervalOffItWarpsOrPauses()
    {
        Host.Scene();
        var round = Scene.Round();
        // The walkable surface spans -10 to 10 on x and z.
        NavMesh.AddSurface(new Bounds(Vector3.zero, new Vector3(20f, 2f, 20f)));
        var near = Enemy<NemoAI>(new Vector3(0f, 0f, 25f));
        var far = Enemy<NemoAI>(new Vector3(0f, 0f, 100f));
        near.targetPlayer = far.targetPlayer = round.allPlayerScripts[0];
        FrameDriver.Step();
        // Nemo at z = 25 starts on the nearest surface point, z = 10. The one at z = 100 is left
        // where it stands.
        Assert.Equal(new Vector3(0f, 0f, 10f), near.transform.position);
        Assert.Equal(new Vector3(0f, 0f, 100f), far.transform.position);

        // Moved 5 units off the edge, the interval warps it back to x = 10 and gives it a path.
        near.transform.position = new Vector3(15f, 0f, 0f);
        near.DoAIInterval();
        Assert.Equal(new Vector3(10f, 0f, 0f), near.transform.position);
        Assert.True(near.agent.hasPath);

        var errors = new StringWriter();
        var stderr = Console.Error;
        // Error output is captured so the test can check that the far Nemo's interval writes
        // nothing there. The finally block restores the stream for other tests.
        Console.SetError(errors);
        try
        {
            far.DoAIInterval();
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.Equal("", errors.ToString());
        Assert.Equal(new Vector3(0f, 0f, 100f), far.transform.position);
        // The far Nemo pauses: it keeps its position and gets no path.
        Assert.False(far.agent.hasPath);
    }

    [Fact]
    public void RemnantsLosesAxeAndPickaxeEntriesAsTheSettingNames()
    {
        Host.Scene();
        // Each item gets a prefab with a NetworkObject so it counts as a network remnant item.
        foreach (var name in new[] { "Axe", "Pickaxe", "AxeItem", "Flashlight", "Shovel" })
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.spawnPrefab = new GameObject(name);
            item.spawnPrefab.AddComponent<NetworkObject>();
        }
        var remnants = new GameObject("Remnants").AddComponent<SpawnRemnantItemsBehaviour>();
        string Available() => string.Join(",", remnants.GetAvailableNetworkRemnantItems().Select(entry => entry.item.itemName));
        // The default setting keeps only Flashlight and Shovel, so Axe, Pickaxe and AxeItem are
        // blocked.
        Assert.Equal("Flashlight,Shovel", Available());

        var setting = Host.Plugin.Config[new ConfigDefinition("Fixes", "Blocked Remnants body items")];
        // The setting is shared plugin config, so the old value is saved and restored in the
        // finally block.
        var old = setting.BoxedValue;
        try
        {
            // Entries are trimmed and compared without case, so " shovel " blocks Shovel. Names
            // must match exactly, so Pickaxe does not block Axe or AxeItem.
            setting.BoxedValue = " shovel ,Pickaxe";
            Assert.Equal("Axe,AxeItem,Flashlight", Available());
            // An empty setting blocks nothing and returns all five items.
            setting.BoxedValue = "";
            Assert.Equal("Axe,Pickaxe,AxeItem,Flashlight,Shovel", Available());
        }
        finally
        {
            setting.BoxedValue = old;
        }
    }

    [Fact]
    public void DawnIncompleteTileSetIsSkippedAndOtherFaultsStillThrow()
    {
        Host.Scene();
        var dungeons = new Dictionary<string, List<string>> { ["Facility"] = new List<string>() };
        DungeonRegistrationHandler.TryInjectTileSets(dungeons, new List<CustomTileSet>
        {
            new CustomTileSet { Dungeon = "Facility", Tiles = new List<string> { "Lab" } },
            new CustomTileSet { Dungeon = "Facility" }
        });
        // The tile set without Tiles is skipped, and only "Lab" reaches the list.
        Assert.Equal(new[] { "Lab" }, dungeons["Facility"]);
        // An unknown dungeon name still throws, so the guard only covers the incomplete tile set.
        Assert.Throws<KeyNotFoundException>(() => DungeonRegistrationHandler.TryInjectTileSets(dungeons,
            new List<CustomTileSet> { new CustomTileSet { Dungeon = "Mansion", Tiles = new List<string>() } }));
    }

    [Fact]
    public void CoronerOutOfBoundsSkipsColliderThatIsNotAPlayer()
    {
        Host.Scene();
        var round = Scene.Round();
        // Index -1 is not a player and is skipped. Index 1 records the cause for the second
        // player.
        OutOfBoundsTriggerOnTriggerEnterPatch.Postfix(new OutOfBoundsTriggerOnTriggerEnterPatch.State { targetPlayerIndex = -1 });
        OutOfBoundsTriggerOnTriggerEnterPatch.Postfix(new OutOfBoundsTriggerOnTriggerEnterPatch.State { targetPlayerIndex = 1 });
        Assert.Null(API.GetCauseOfDeath(round.allPlayerScripts[0]));
        Assert.Equal("OutOfBounds", API.GetCauseOfDeath(round.allPlayerScripts[1]).Key);
    }

    [Fact]
    public void CoronerMimicsKillSetsTheMimicCauseWithoutConsoleLines()
    {
        Host.Scene();
        var round = Scene.Round(3);
        var start = Host.Log.Count;
        // Index 2 is the third of three players and gets the mimic cause. Index 5 is out of range
        // and changes nothing.
        CoronerMimics.Patch.MimicDoorAttackPatch.Postfix(2, new[] { "Shovel", "Key" });
        CoronerMimics.Patch.MimicDoorAttackPatch.Postfix(5, new string[0]);
        Assert.Same(CoronerMimics.Plugin.Instance.MIMIC, API.GetCauseOfDeath(round.allPlayerScripts[2]));
        Assert.Null(API.GetCauseOfDeath(round.allPlayerScripts[1]));
        // Only these two lines are logged: each item name followed by "+", joined with ", ". An
        // empty list leaves the text after "Items: " empty.
        Assert.Equal(new[] { "[Info   : Coroner Mimics] Items: Shovel+, Key+", "[Info   : Coroner Mimics] Items: " }, Host.Log.Skip(start));
    }

    [Fact]
    public void HornMoanReusesItsClipsAfterTheFirstLoad()
    {
        Host.Scene();
        // The static clip list starts empty so the first patch call loads the clips.
        PipePatch.clips = new List<AudioClip>();
        NoisemakerProp Horn(string kind)
        {
            var horn = new GameObject(kind).AddComponent<NoisemakerProp>();
            horn.itemProperties = ScriptableObject.CreateInstance<Item>();
            horn.itemProperties.name = kind;
            return horn;
        }
        var first = Horn("Airhorn");
        var second = Horn("Airhorn");
        var clown = Horn("Clownhorn");
        PipePatch.AudioPatch(first);
        // The list loaded by the first call is kept, and later calls must reuse it rather than
        // load again.
        var loaded = PipePatch.clips;
        PipePatch.AudioPatch(second);
        PipePatch.AudioPatch(clown);
        Assert.Same(loaded, PipePatch.clips);
        Assert.Same(loaded[0], first.noiseSFX[0]);
        Assert.Same(loaded[0], second.noiseSFX[0]);
        Assert.Same(loaded[1], second.noiseSFXFar[0]);
        // The clown horn gets no clip in its first near slot.
        Assert.Null(clown.noiseSFX[0]);
    }

    [Fact]
    public void SymbiosisItemUseAndEnemyDieRunOnlyOfflineOrOnTheHostAndRollInside()
    {
        Host.Scene();
        var local = Scene.Round().allPlayerScripts[0];
        var die = Die();
        // Owned by the host, the bug's die rolls "inside." even though the local player is
        // outside. The inside flag is false again afterwards, and the die is no longer marked as
        // held.
        Assert.Equal(new[] { "inside." }, Rolls(Yuupiki(0, die).HoarderBugUseItem));
        Assert.False(local.isInsideFactory);
        Assert.False(die.isHeldByEnemy);
        // With no mapping the roll throws, and the inside flag is still false after the throw.
        Assert.Throws<KeyNotFoundException>(Yuupiki(0, Die(setUp: false)).HoarderBugUseItem);
        Assert.False(local.isInsideFactory);
        local.isInsideFactory = true;
        // When the player is already inside, the flag stays true after the roll.
        Assert.Equal(new[] { "inside." }, Rolls(() => Die().DropAndBlock(6409046)));
        Assert.True(local.isInsideFactory);

        Host.Scene();
        // The local player is now client 1, not the server, and the bug stays owned by client 0.
        Scene.Round(2, server: false, local: 1);
        var horn = new GameObject("Airhorn").AddComponent<NoisemakerProp>();
        horn.noiseAudio = horn.gameObject.AddComponent<AudioSource>();
        var bug = Yuupiki(0, horn);
        bug.HoarderBugUseItem();
        Assert.False(horn.noiseAudio.isPlaying);
        die = Die();
        die.isHeldByEnemy = true;
        // On a client, this drop value makes no roll and the die stays held. With a different
        // value the original roll still runs.
        Assert.Empty(Rolls(() => die.DropAndBlock(6409046)));
        Assert.True(die.isHeldByEnemy);
        Assert.Equal(new[] { "outside." }, Rolls(() => die.DropAndBlock(1)));
        // Once the network is no longer listening the game counts as offline, so the horn is used
        // and plays.
        NetworkManager.Singleton.IsListening = false;
        bug.HoarderBugUseItem();
        Assert.True(horn.noiseAudio.isPlaying);
    }

    [Fact]
    public void SymbiosisDeathDropsTheItemOnlyOnItsOwner()
    {
        Host.Scene();
        Scene.Round(2, server: false, local: 1);
        var ownItem = new GameObject("Own").AddComponent<GrabbableObject>();
        var hostItem = new GameObject("Host's").AddComponent<GrabbableObject>();
        var own = Yuupiki(1, ownItem);
        var hosts = Yuupiki(0, hostItem);
        // Only the bug owned by local client 1 drops its item; the host's bug keeps its item. The
        // bug holding nothing must die without throwing.
        own.PostKillEnemy();
        hosts.PostKillEnemy();
        Yuupiki(1, null).PostKillEnemy();
        Assert.Null(own.Original.heldItem);
        Assert.False(ownItem.isHeldByEnemy);
        Assert.Same(hostItem, hosts.Original.heldItem.itemGrabbableObject);
        Assert.True(hostItem.isHeldByEnemy);
    }

    [Fact]
    public void Scp966WithoutTargetReturnsToRoamingWithoutPath()
    {
        Host.Scene();
        var round = Scene.Round();
        NavMesh.AddSurface(new Bounds(Vector3.zero, new Vector3(20f, 2f, 20f)));
        var chasing = Enemy<Scp966>(Vector3.zero, state: 1);
        var lost = Enemy<Scp966>(Vector3.one, state: 1);
        chasing.Scp966TargetPlayer = round.allPlayerScripts[0];
        lost.Scp966TargetPlayer = round.allPlayerScripts[1];
        // Both first run with a target. Then one loses its target before another interval.
        chasing.DoAIInterval();
        lost.DoAIInterval();
        lost.Scp966TargetPlayer = null;
        lost.DoAIInterval();
        Assert.Equal(1, chasing.currentBehaviourStateIndex);
        Assert.True(chasing.agent.hasPath);
        // Without a target, the SCP goes back to state 0 and clears its path; the one still
        // chasing keeps state 1 and its path.
        Assert.Equal(0, lost.currentBehaviourStateIndex);
        Assert.False(lost.agent.hasPath);
    }

    [Fact]
    public void ModelReplacementUpdaterWithMissingSpineIsSkipped()
    {
        Host.Scene();
        Transform Body(string name, Vector3? spine)
        {
            var root = new GameObject(name).transform;
            // A null spine leaves the body with no "spine" child, which is the case the updater
            // must skip.
            if (spine != null)
            {
                var bone = new GameObject("spine").transform;
                bone.SetParent(root);
                bone.position = spine.Value;
            }
            return root;
        }
        var avatar = Body("Avatar", Vector3.zero);
        var updater = new AvatarUpdater { avatar = avatar, player = Body("Player", new Vector3(0f, 1f, 2f)) };
        var broken = new AvatarUpdater { avatar = Body("Broken", null), player = Body("Player2", Vector3.zero) };
        updater.UpdateModel();
        broken.UpdateModel();
        // The working updater moves the avatar's spine to the player's spine at (0, 1, 2). The
        // broken one is skipped without throwing.
        Assert.Equal(new Vector3(0f, 1f, 2f), avatar.GetChild(0).position);
    }

    [Fact]
    public void ManeaterBabyStopsObservingAVanishedObject()
    {
        Host.Scene();
        CaveDwellerAI Baby(GameObject observed)
        {
            var baby = new GameObject("Maneater").AddComponent<CaveDwellerAI>();
            baby.babyState = BabyState.Observing;
            baby.observingObject = observed;
            return baby;
        }
        var scrap = new GameObject("Scrap");
        scrap.transform.position = new Vector3(5f, 0f, 0f);
        var vanished = new GameObject("Vanished");
        var observing = Baby(scrap);
        var lostDestroyed = Baby(vanished);
        var lostCleared = Baby(null);
        // One observed object is destroyed and another baby observes null, giving both ways an
        // object can vanish.
        UnityEngine.Object.Destroy(vanished);
        foreach (var baby in new[] { observing, lostDestroyed, lostCleared }) baby.BabyUpdate();
        Assert.Equal(BabyState.Observing, observing.babyState);
        // The baby sits at the origin, so looking at the scrap is the rotation toward its
        // position.
        Assert.Equal(Quaternion.LookRotation(scrap.transform.position), observing.transform.rotation);
        foreach (var baby in new[] { lostDestroyed, lostCleared })
        {
            Assert.Equal(BabyState.Watching, baby.babyState);
            // `is null` skips Unity's overloaded equality, so a destroyed object counts here only
            // if the reference was really cleared.
            Assert.True(baby.observingObject is null);
        }
    }

    [Fact]
    public void RadarTargetThatIsNotAPlayerIsTargetedWithoutException()
    {
        Host.Scene();
        var round = Scene.Round();
        // Player 1 is not controlled, and the third radar target is a plain GameObject with no
        // player on it.
        round.allPlayerScripts[1].isPlayerControlled = false;
        var screen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        foreach (var target in new[] { round.allPlayerObjects[0], round.allPlayerObjects[1], new GameObject("RadarBooster") })
        {
            screen.radarTargets.Add(new TransformAndName { transform = target.transform });
        }
        screen.targetedPlayer = round.allPlayerScripts[0];
        FrameDriver.Errors.Clear();
        screen.StartCoroutine(screen.updateMapTarget(1));
        FrameDriver.Step();
        Assert.Empty(FrameDriver.Errors);
        // Starting from index 1, the target lands on index 2, the radar booster, and no player is
        // targeted.
        Assert.Equal(2, screen.targetTransformIndex);
        Assert.Null(screen.targetedPlayer);
        screen.StartCoroutine(screen.updateMapTarget(0));
        FrameDriver.Step();
        // Asking for index 0 targets the controlled player 0 again.
        Assert.Equal(0, screen.targetTransformIndex);
        Assert.Same(round.allPlayerScripts[0], screen.targetedPlayer);
    }
}
