// Jobs E1-E6: Herobrine, Football, Jester, Smile, Scary and dice enemies rebalanced through the plugin as the host
// loads it (the mods' stand-ins are in stubs/Mods; their patches install on the plugin's first frame).
using BepInEx.Configuration;
using GameNetcodeStuff;
using Kittenji.FootballEntity;
using Kittenji.HerobrineMod;
using MysteryDice.Effects;
using Scary;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using WesleysInteriorTools.EnemyAiChanges;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Each test starts from Host.Scene, or from Host.Load with its own config. It then calls the
/// patched mod methods directly or lets FrameDriver steps run the plugin's per-frame work, and
/// checks the results against the plugin's balance values.
/// </summary>
public class EnemyBalanceTests
{
    private static T Enemy<T>(Vector3 position = default, ulong owner = 0) where T : EnemyAI
    {
        var body = new GameObject(typeof(T).Name);
        body.transform.position = position;
        // The Jester test treats owner 0 as this machine: a Jester whose OwnerClientId is 1 takes
        // no damage from hits.
        body.AddComponent<NetworkObject>().OwnerClientId = owner;
        return body.AddComponent<T>();
    }

    /// <summary>
    /// hauntingPlayer is the player the attack lands on. state and timer become
    /// currentBehaviourStateIndex and stateActionTimer, which the tests read back after the attack.
    /// </summary>
    private static HerobrineAI Herobrine(PlayerControllerB player, int state, float timer)
    {
        var herobrine = Enemy<HerobrineAI>();
        herobrine.hauntingPlayer = player;
        herobrine.currentBehaviourStateIndex = state;
        herobrine.stateActionTimer = timer;
        return herobrine;
    }

    /// <summary>
    /// Every Football starts in state 2, the state the tests call ActionFailed from, and a failure
    /// sends it to state 0.
    /// </summary>
    private static FootballAI Football(PlayerControllerB player)
    {
        var football = Enemy<FootballAI>();
        football.hauntingPlayer = player;
        football.currentBehaviourStateIndex = 2;
        return football;
    }

    private static JesterAI Jester(int state, ulong owner = 0, Vector3 position = default)
    {
        var jester = Enemy<JesterAI>(position, owner);
        jester.currentBehaviourStateIndex = state;
        return jester;
    }

    /// <summary>
    /// Builds a bare EnemyAI with a new EnemyType of that name and canDie false, and adds it to
    /// RoundManager.SpawnedEnemies. The dice tests step a frame after creating these before they
    /// check what the plugin changed.
    /// </summary>
    private static EnemyAI Dice(string name)
    {
        var enemy = Enemy<EnemyAI>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.enemyName = name;
        enemy.enemyType.canDie = false;
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }

    /// <summary>
    /// Swaps the value of a bound [Enemy balance] entry and returns the old value, which the tests
    /// put back in a finally block so later tests see the loaded settings. A key the plugin never
    /// bound makes the indexer throw.
    /// </summary>
    private static object Set(string key, object value)
    {
        var entry = Host.Plugin.Config[new ConfigDefinition("Enemy balance", key)];
        var old = entry.BoxedValue;
        entry.BoxedValue = value;
        return old;
    }

    [Fact]
    public void HerobrineAttacksDamageThenVanishWithCooldown()
    {
        Host.Scene();
        var players = Scene.Round(2).allPlayerScripts;
        var breaker = Herobrine(players[0], 2, 10f);
        var killer = Herobrine(players[1], 1, 120f);

        // Both attacks leave their player at 65 health, 35 below the 100 that the zero-damage test
        // keeps, and send Herobrine to state 0. The breaker's timer goes from 10 to 90, while the
        // killer's 120 is left as it was.
        Assert.True(breaker.weight_BreakPlayer());
        killer.weight_KillPlayer();

        foreach (var player in players)
        {
            Assert.Equal(65, player.health);
            Assert.False(player.isPlayerDead);
        }
        Assert.True(breaker.playerReceivedDamage && killer.playerReceivedDamage);
        Assert.Equal(0, breaker.currentBehaviourStateIndex);
        Assert.Equal(0, killer.currentBehaviourStateIndex);
        Assert.Equal(90f, breaker.stateActionTimer);
        Assert.Equal(120f, killer.stateActionTimer);
        // State 7 has no speed entry: with the speed guard on this call returns normally, while
        // the switched-off test shows the same call throwing IndexOutOfRangeException.
        breaker.currentBehaviourStateIndex = 7;
        breaker.UpdateAgentSpeed();
    }

    [Fact]
    public void ZeroDamageVanishOffAndNoLivingTargetAreRespected()
    {
        Host.Scene();
        var players = Scene.Round(2).allPlayerScripts;
        var damage = Set("Herobrine attack damage", 0);
        var vanish = Set("Herobrine vanishes after attack", false);
        var footballDamage = Set("Football wrong-move damage", 0);
        try
        {
            var herobrine = Herobrine(players[0], 2, 0f);
            var football = Football(players[0]);
            // With damage 0 and vanishing off, health stays 100 and Herobrine stays in state 2.
            // Its timer still goes from 0 to 90, and the Football still leaves state 2 for 0.
            Assert.True(herobrine.weight_BreakPlayer());
            football.ActionFailed();
            Assert.Equal(100, players[0].health);
            Assert.Equal(2, herobrine.currentBehaviourStateIndex);
            Assert.Equal(90f, herobrine.stateActionTimer);
            Assert.Equal(0, football.currentBehaviourStateIndex);
        }
        finally
        {
            Set("Herobrine attack damage", damage);
            Set("Herobrine vanishes after attack", vanish);
            Set("Football wrong-move damage", footballDamage);
        }

        // With its only target dead, weight_BreakPlayer returns false and sets nothing: there is
        // no damage flag, and state 2 and timer 0 remain.
        players[1].isPlayerDead = true;
        var idle = Herobrine(players[1], 2, 0f);
        Assert.False(idle.weight_BreakPlayer());
        Assert.False(idle.playerReceivedDamage);
        Assert.Equal(2, idle.currentBehaviourStateIndex);
        Assert.Equal(0f, idle.stateActionTimer);
    }

    [Fact]
    public void ItemsDroppedByHerobrineArePickableWithPhysicsForThreeSeconds()
    {
        Host.Scene();
        var players = Scene.Round(2).allPlayerScripts;
        var items = new GrabbableObject[2];
        for (var i = 0; i < items.Length; i++)
        {
            var body = new GameObject("Item" + i);
            items[i] = body.AddComponent<GrabbableObject>();
            items[i].propColliders = new Collider[] { body.AddComponent<BoxCollider>() };
            items[i].EnablePhysics(false);
            items[i].isHeld = items[i].isPocketed = true;
            items[i].playerHeldBy = players[0];
            items[i].parentObject = players[0].transform;
            players[0].ItemSlots[i] = items[i];
        }

        // Each item starts held and pocketed by player 0 in slot i, with its collider off. After
        // the drop and one frame, both are grabbable, unpocketed and unparented, and have their
        // collider on.
        Herobrine(players[0], 1, 0f).weight_DropAllItems();
        FrameDriver.Step();
        foreach (var item in items)
            Assert.True(item.grabbable && !item.isPocketed && item.parentObject == null && item.propColliders[0].enabled);

        // Within the window the plugin again undoes grabbable false and isPocketed true, but it
        // leaves physics off on an item that player 1 now holds.
        items[0].grabbable = false;
        items[0].isPocketed = true;
        items[1].playerHeldBy = players[1];
        items[1].EnablePhysics(false);
        FrameDriver.Step(1f);
        Assert.True(items[0].grabbable && !items[0].isPocketed);
        Assert.False(items[1].propColliders[0].enabled);

        // By now at least 3 seconds of steps have passed since the drop, so the window is over and
        // grabbable false stays.
        FrameDriver.Step(2f);
        items[0].grabbable = false;
        FrameDriver.Step();
        Assert.False(items[0].grabbable);
    }

    [Fact]
    public void FootballWrongMoveDamagesInsteadOfKilling()
    {
        Host.Scene();
        var players = Scene.Round(2).allPlayerScripts;
        // Each player gets their own Football, so each takes one failure: health drops from 100 to
        // 65 and nobody dies.
        var footballs = players.Select(Football).ToArray();
        foreach (var football in footballs) football.ActionFailed();

        Assert.All(players, player => Assert.True(player.health == 65 && !player.isPlayerDead));
        Assert.All(footballs, football => Assert.True(football.currentBehaviourStateIndex == 0 && football.stateCooldown == 45f));
    }

    [Fact]
    public void OnlyAPoppedJesterOwnedHereIsHurtAndKilledByHits()
    {
        Host.Scene();
        Scene.Network(true);
        var popped = Jester(2);
        var closed = Jester(0);
        var remote = Jester(2, 1);
        // Hits count only on a Jester in state 2 that owner 0 holds. popped goes from 3 to 2 HP,
        // while closed (state 0) and remote (owner 1) keep 3, and a further hit of 2 brings popped
        // to 0 and kills it.
        foreach (var jester in new[] { popped, closed, remote }) jester.HitEnemy(1);

        Assert.Equal(2, popped.enemyHP);
        Assert.Equal(3, closed.enemyHP);
        Assert.Equal(3, remote.enemyHP);
        popped.HitEnemy(2);
        Assert.True(popped.isEnemyDead);
        Assert.False(closed.isEnemyDead || remote.isEnemyDead);
    }

    [Fact]
    public void BoomboxPlayingNearbyForTheCalmSecondsClosesJesterAndLeadsIt()
    {
        Host.Scene();
        var player = Scene.Round(1).allPlayerScripts[0];
        NavMesh.AddSurface(new Bounds(Vector3.zero, new Vector3(200f, 4f, 200f)));
        var boombox = new GameObject("Boombox").AddComponent<BoomboxItem>();
        boombox.transform.position = new Vector3(2f, 0f, 0f);
        boombox.isPlayingMusic = true;
        var near = Jester(2);
        var far = Jester(2, 0, new Vector3(30f, 0f, 0f));
        foreach (var jester in new[] { near, far })
        {
            jester.targetPlayer = player;
            jester.destination = new Vector3(0f, 0f, -20f);
            jester.agent = jester.gameObject.AddComponent<NavMeshAgent>();
        }
        var calm = Set("Jester boombox calm seconds", 10f);
        try
        {
            // The calm time is set to 10 seconds. The test runs 5 seconds of music, a silent
            // frame, 5 seconds more, a frame with the boombox 60 units away, then 9.9 seconds.
            // near is still popped and chasing, so the count must have restarted after that last
            // break.
            FrameDriver.Run(250, 0.02f);
            boombox.isPlayingMusic = false;
            FrameDriver.Step();
            boombox.isPlayingMusic = true;
            FrameDriver.Run(250, 0.02f);
            boombox.transform.position = new Vector3(60f, 0f, 0f);
            FrameDriver.Step();
            boombox.transform.position = new Vector3(2f, 0f, 0f);
            FrameDriver.Run(495, 0.02f);
            near.DoAIInterval();
            Assert.True(near.currentBehaviourStateIndex == 2 && near.targetPlayer == player);
            Assert.Equal(near.destination, near.agent.destination);

            // 0.6 seconds more take the count past 10. near closes to state 0, drops its target
            // and is led to the boombox, while far, 28 units from the boombox, keeps its state,
            // target and path.
            FrameDriver.Run(30, 0.02f);
            near.DoAIInterval();
            far.DoAIInterval();
            Assert.Equal(0, near.currentBehaviourStateIndex);
            Assert.Null(near.targetPlayer);
            Assert.Equal(boombox.transform.position, near.agent.destination);
            Assert.Equal(2, far.currentBehaviourStateIndex);
            Assert.Equal(player, far.targetPlayer);
            Assert.Equal(far.destination, far.agent.destination);

            // 0.3 seconds after the music stops, near's agent is sent to its own destination again
            // instead of the boombox.
            boombox.isPlayingMusic = false;
            FrameDriver.Step(0.3f);
            near.DoAIInterval();
            Assert.Equal(near.destination, near.agent.destination);
        }
        finally
        {
            Set("Jester boombox calm seconds", calm);
        }
    }

    [Fact]
    public void SmileIsSlowerAndVisibleFromFarther()
    {
        Host.Scene();
        var slow = new GameObject("Smile").AddComponent<DiscmanVariant>();
        var fast = new GameObject("Smile").AddComponent<DiscmanVariant>();
        fast.currentChaseSpeed = 10f;
        // One frame applies the rebalance to both Smiles. Chase speeds 8 and 10 become 5.2 and
        // 6.5, each 0.65 times the old value, and the vanish distances 3 and 6 become 9 and 15.3.
        FrameDriver.Step();

        Assert.Equal(5.2f, slow.currentChaseSpeed, 3);
        Assert.Equal(6.5f, fast.currentChaseSpeed, 3);
        Assert.All(new[] { slow, fast }, smile => Assert.True(smile.MinVanishDistance == 9f && Math.Abs(smile.MaxVanishDistance - 15.3f) < 0.001f));
    }

    [Fact]
    public void ScarySurvivesNoPlayerAndWaitsOutItsCooldown()
    {
        Host.Scene();
        var players = Scene.Round(2).allPlayerScripts;
        players[1].transform.position = new Vector3(5f, 0f, 0f);
        // With no controlled player, the unpatched MoveToClosestPlayer throws
        // NullReferenceException, as the switched-off test shows; here the call must return
        // normally.
        foreach (var player in players) player.isPlayerControlled = false;
        var scary = Enemy<ScaryAI>();
        var other = Enemy<ScaryAI>();
        scary.MoveToClosestPlayer();
        foreach (var player in players) player.isPlayerControlled = true;
        FrameDriver.Step();

        // After a scare, scary takes no target, while other, which made no scare, takes players[0]
        // at the origin.
        scary.EmitPSClientRpc();
        scary.MoveToClosestPlayer();
        other.MoveToClosestPlayer();
        Assert.Null(scary.targetPlayer);
        Assert.Equal(players[0], other.targetPlayer);
        scary.targetPlayer = players[1];
        // 44.9 seconds after the scare, the teleport's first step still does nothing. After 45.1
        // seconds it puts scary 2 units along players[1]'s forward from (5, 0, 0), which makes
        // players[1] the closest target.
        FrameDriver.Run(449, 0.1f);
        scary.PerformTeleportIfFacingPlayer().MoveNext();
        Assert.Equal(Vector3.zero, scary.transform.position);

        FrameDriver.Run(2, 0.1f);
        scary.PerformTeleportIfFacingPlayer().MoveNext();
        Assert.Equal(new Vector3(5f, 0f, 2f), scary.transform.position);
        scary.MoveToClosestPlayer();
        Assert.Equal(players[1], scary.targetPlayer);
    }

    [Fact]
    public void RedPillDiesOnlyToHazardsAndLeavesNothing()
    {
        Host.Scene();
        var player = Scene.Round(1).allPlayerScripts[0];
        var bare = Dice("Red pill");
        bare.enemyHP = 0;
        var detected = Dice("Red pill");
        detected.enemyHP = 5;
        var detector = new GameObject("Collision").AddComponent<EnemyAICollisionDetect>();
        detector.transform.SetParent(detected.transform, false);
        // The player is flying with the dice Fly effect, so the test can see that the flight ends
        // when the dice enemy is destroyed.
        Fly.CanFly = Fly.isFlying = true;
        Fly.tapCount = 2;
        player.disableMoveInput = true;

        // After a frame, canDie and destroyOnDeath are on for both, an HP of 0 is raised to 3
        // while 5 is kept, and each has a collision detector on layer 19. For the enemy that had
        // none, this is a new trigger sphere.
        FrameDriver.Step(1f);
        Assert.All(new[] { bare, detected }, dice => Assert.True(dice.enemyType.canDie && dice.enemyType.destroyOnDeath));
        Assert.Equal(3, bare.enemyHP);
        Assert.Equal(5, detected.enemyHP);
        var added = bare.GetComponentInChildren<EnemyAICollisionDetect>();
        Assert.True(added.mainScript == bare && added.GetComponent<SphereCollider>().isTrigger && added.gameObject.layer == 19);
        Assert.True(detector.mainScript == detected && detector.gameObject.layer == 19 && detector.CompareTag("Enemy"));

        // A hit by a player leaves HP at 3. Hits with no player count, so 1 and then 2 bring it to
        // 0, destroy it and end the flight with a tip.
        bare.HitEnemy(5, player);
        Assert.Equal(3, bare.enemyHP);
        bare.HitEnemy(1);
        Assert.Equal(2, bare.enemyHP);
        Assert.True(Fly.CanFly);
        bare.HitEnemy(2);
        Assert.True(bare == null);
        Assert.False(Fly.CanFly || Fly.isFlying || player.disableMoveInput);
        Assert.Equal(0, Fly.tapCount);
        Assert.Contains("Flight ended: The dice enemy was destroyed by the facility.", HUDManager.Instance.ShownTips);
        // KillEnemy also destroys a dice enemy that the plugin made killable.
        detected.KillEnemy();
        Assert.True(detected == null);
    }

    [Fact]
    public void DiceNamesMatchIgnoringCaseSpacesAndEnemySuffix()
    {
        Host.Scene();
        Scene.Round(1);
        var names = Set("Hazard-killable dice enemy names", "Dice, red-pill");
        try
        {
            // With the list "Dice, red-pill", DiceEnemy, Dice EnemyType and RedPill match, since
            // case, spaces, hyphens and an Enemy or EnemyType suffix are ignored; Dicey and Red
            // pills do not match.
            var enemies = new[] { "DiceEnemy", "Dice EnemyType", "RedPill", "Dicey", "Red pills" }.Select(Dice).ToArray();
            FrameDriver.Step(1f);
            Assert.Equal(new[] { true, true, true, false, false }, enemies.Select(enemy => enemy.enemyType.destroyOnDeath));
        }
        finally
        {
            Set("Hazard-killable dice enemy names", names);
        }
    }

    [Fact]
    public void SwitchedOffBalanceLeavesTheModsAsTheyAre()
    {
        Host.Load("[Fixes]\nGuard Herobrine speed state = false\nFix Scary missing target = false\n\n" +
                  "[Enemy balance]\nRebalance Herobrine attacks = false\nRebalance Football failure = false\n" +
                  "Jester killable while popped = false\nRebalance Smile = false\nDice enemies die to hazards = false\n");
        try
        {
            FrameDriver.ResetScene();
            var players = Scene.Round(2).allPlayerScripts;
            var herobrine = Herobrine(players[0], 7, 0f);
            Assert.True(herobrine.weight_BreakPlayer());
            Football(players[1]).ActionFailed();
            Assert.Equal(5, players[0].health);
            Assert.True(players[1].isPlayerDead);
            Assert.Throws<IndexOutOfRangeException>(herobrine.UpdateAgentSpeed);
            players[0].isPlayerControlled = false;
            Assert.Throws<NullReferenceException>(Enemy<ScaryAI>().MoveToClosestPlayer);

            var smile = new GameObject("Smile").AddComponent<DiscmanVariant>();
            var jester = Jester(2);
            var dice = Dice("Red pill");
            FrameDriver.Step(1f);
            jester.HitEnemy(1);
            dice.HitEnemy(1);
            Assert.Equal(8f, smile.currentChaseSpeed);
            Assert.Equal(3, jester.enemyHP);
            Assert.True(dice.enemyHP == 3 && !dice.enemyType.canDie);
        }
        finally
        {
            Host.Unload();
        }
    }
}
