// Jobs D7-D9: Masked corpses, possession and animation, with the mods they work with, through the loaded plugin.
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Enemies;
using TooManyEmotes;
using TooManyEmotes.Patches;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using static UnityEngine.FrameDriver;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// These tests build their rounds with ReviveTests.Ship, so they share its ship box, player slots
/// and message outbox. The plugin stays loaded across tests, so any config change made here is
/// undone in a finally block.
/// </summary>
public class MaskedTests
{
    // A spawned Masked mimicking the player, with an agent, an animator, a model and TooManyEmotes' controller.
    private static MaskedPlayerEnemy Masked(PlayerControllerB mimicking, Vector3 at)
    {
        // Built so that each later check has something to read: a spawned NetworkObject, an agent
        // for pathing and speed, an animator starting with Running false, a mesh whose enabled
        // flag the corpse test checks, and the emote controller that tests look up by enemy.
        var go = new GameObject("Masked");
        go.transform.position = at;
        go.AddComponent<NetworkObject>().Spawn();
        var masked = go.AddComponent<MaskedPlayerEnemy>();
        masked.mimickingPlayer = mimicking;
        masked.agent = go.AddComponent<NavMeshAgent>();
        masked.creatureAnimator = go.AddComponent<Animator>();
        masked.creatureAnimator.SetBool("Running", false);
        go.AddComponent<SkinnedMeshRenderer>();
        go.AddComponent<EmoteControllerMaskedEnemy>();
        return masked;
    }

    /// <summary>
    /// The key is down for exactly one Step and is released without another step, so the plugin
    /// sees a single pressed frame per call.
    /// </summary>
    private static void Press(Key key)
    {
        Keyboard.SetKey(key, true);
        Step();
        Keyboard.SetKey(key, false);
    }

    /// <summary>
    /// Resolves a Mirage type by its full name at run time, with nested types written after "+" as
    /// in reflection names.
    /// </summary>
    private static Type Mirage(string name) => AccessTools.TypeByName("Mirage." + name);

    // Mirage's animator on the Masked, working on the given layer.
    private static NetworkVariable<int> MirageLayer(MaskedPlayerEnemy masked, int index)
    {
        // Adds Mirage's animator by type and sets its public layerIndex network variable. The
        // variable is returned so a test can move it later, for example to -1.
        var mirage = masked.gameObject.AddComponent(Mirage("Unity.MaskedAnimator+MaskedAnimator"));
        var layer = (NetworkVariable<int>)mirage.GetType().GetField("layerIndex").GetValue(mirage);
        layer.Value = index;
        return layer;
    }

    [Fact]
    public void KillingADeadPlayersMaskedLeavesTheirBodyCarryableAndRevivable()
    {
        // There are three players: slot 0 lives, while slots 1 and 2 die with bodies that are
        // hidden and marked deactivated, the state a Masked leaves behind.
        var round = ReviveTests.Ship(3);
        // The ragdoll prefab is what the plugin instantiates when a body has no grab object of its
        // own.
        var prefab = round.ragdollGrabbableObjectPrefab = new GameObject("Ragdoll");
        MarkAsPrefab(prefab);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<RagdollGrabbableObject>();
        round.propsContainer = new GameObject("Props").transform;
        var players = new[] { round.allPlayerScripts[1], round.allPlayerScripts[2] };
        // Each body gets one Rigidbody part that is made kinematic, so the later non-kinematic
        // check shows physics was switched back on.
        var bodies = players.Select(player =>
        {
            var body = ReviveTests.Kill(player, Vector3.forward * 30f);
            body.bodyParts = new[] { new GameObject("Part").AddComponent<Rigidbody>() };
            body.bodyParts[0].transform.SetParent(body.transform, false);
            body.SetBodyPartsKinematic();
            body.gameObject.SetActive(false);
            body.deactivated = true;
            return body;
        }).ToArray();
        // Body 2 already has an inactive grab object, which must be reactivated and moved to its
        // Masked, at z = -4. Body 1 has none, so a spawned one with bodyID 1 is expected at its
        // Masked's position (1,0,0).
        var existing = new GameObject("Existing").AddComponent<RagdollGrabbableObject>();
        existing.gameObject.SetActive(false);
        bodies[1].grabBodyObject = existing;
        // A ModelReplacement body component on player 1 must end up with replacementDeadBody set
        // once the body is restored.
        var replacement = players[0].gameObject.AddComponent<BodyReplacementBase>();
        var masks = new[] { Masked(players[0], Vector3.right), Masked(players[1], Vector3.back * 4f) };
        // No TextMeshPro exists yet, so bodies that are still hidden and deactivated get no revive
        // label.
        Step(0.25f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>());

        // Killing each Masked must give its player's body back, active, grabbable and placed where
        // the Masked stood, and must hide the Masked's mesh.
        foreach (var masked in masks) masked.KillEnemy();
        var created = Assert.IsType<RagdollGrabbableObject>(bodies[0].grabBodyObject);
        Assert.True(created.NetworkObject.IsSpawned && created.ragdoll == bodies[0] && created.bodyID == 1);
        Assert.Equal(Vector3.right, created.transform.position);
        Assert.True(existing.gameObject.activeSelf);
        Assert.Equal(Vector3.back * 4f, existing.transform.position);
        foreach (var (body, masked) in bodies.Zip(masks))
        {
            Assert.True(body.gameObject.activeSelf && body.canBeGrabbedBackByPlayers && !body.deactivated && !body.bodyParts[0].isKinematic);
            Assert.Equal(masked.transform.position, body.transform.position);
            Assert.False(masked.GetComponent<SkinnedMeshRenderer>().enabled);
        }
        Assert.True(replacement.replacementDeadBody != null);
        // The first Masked still exists 0.5 s after death but both are gone after another 0.5 s,
        // so removal falls between those times.
        Step(0.5f);
        Assert.True(masks[0] != null);
        Step(0.5f);
        Assert.True(masks[0] == null && masks[1] == null);
        // Player 1's restored body at (1,0,0) lies inside the 10 m ship box, so holding the revive
        // key for 10 s brings them back.
        ReviveTests.Hold(10f);
        Assert.False(players[0].isPlayerDead);
    }

    [Fact]
    public void ADeadPlayerDrivesTheirMaskedUntilReleased()
    {
        var round = ReviveTests.Ship(3);
        // A 200 by 200 m NavMesh around the origin lets both agents compute paths.
        NavMesh.AddSurface(new Bounds(Vector3.zero, new Vector3(200f, 2f, 200f)));
        var tips = HUDManager.Instance.ShownTips;
        var local = round.allPlayerScripts[0];
        // The local player is dead but no Masked mimics them yet, so M only shows the not-found
        // tip.
        ReviveTests.Kill(local, Vector3.zero);
        Press(Key.M);
        Assert.Equal("...: No Masked linked to your body was found.", tips.Last());

        // Both Masked target player 2. The one mimicking the local player is possessed below, and
        // the other acts as an uncontrolled comparison.
        var other = Masked(round.allPlayerScripts[1], Vector3.zero);
        var masked = Masked(local, Vector3.right * 5f);
        var animator = masked.creatureAnimator;
        masked.targetPlayer = other.targetPlayer = round.allPlayerScripts[2];
        animator.SetBool("Sprinting", false);
        var emotes = EmoteControllerMaskedEnemy.allMaskedEnemyEmoteControllers;
        Press(Key.M);
        Assert.StartsWith("...: Masked: WASD", tips.Last());
        // Mirage drives layer 1, but while possessed its weight must stay at 0.
        MirageLayer(masked, 1);
        // While possessed, the AI interval sets no path and TooManyEmotes' random-emote chance
        // returns false. The free Masked still paths and can emote.
        masked.DoAIInterval();
        other.DoAIInterval();
        Assert.True(!masked.agent.hasPath && other.agent.hasPath);
        Assert.False(MaskedEnemyPatcher.CalculateShouldEmoteChance(emotes[masked]));
        Assert.True(MaskedEnemyPatcher.CalculateShouldEmoteChance(emotes[other]));

        // W is held for eleven 0.05 s frames. The expected z of 2.75 equals 5.5 m/s over ten of
        // those frames.
        Keyboard.SetKey(Key.W, true);
        Run(11, 0.05f);
        Assert.Equal(0f, animator.GetLayerWeight(1));
        Assert.Equal(5.5f, masked.agent.speed);
        Assert.Equal(2.75f, masked.transform.position.z, 3);
        Assert.True(masked.running && animator.GetBool("Running") && !animator.GetBool("Sprinting"));
        // Adding Shift raises the agent speed to 10 and sets Sprinting within two frames.
        Keyboard.SetKey(Key.LeftShift, true);
        Run(2, 0.05f);
        Assert.Equal(10f, masked.agent.speed);
        Assert.True(masked.sprinting && animator.GetBool("Sprinting"));
        Keyboard.SetKey(Key.W, false);
        // K makes only the possessed Masked start an emote.
        Press(Key.K);
        Assert.True(emotes[masked].performingEmote != null && emotes[other].performingEmote == null);

        // A second M releases the Masked: its agent runs and paths again, and on the next frame
        // Mirage's layer weight returns to 1.
        Press(Key.M);
        Assert.False(masked.agent.isStopped);
        masked.DoAIInterval();
        Assert.True(masked.agent.hasPath);
        Step();
        Assert.Equal(1f, animator.GetLayerWeight(1));
        // Possession is also dropped by the ship phase and when the player is no longer dead, each
        // time leaving the agent unstopped.
        Press(Key.M);
        Assert.True(masked.agent.isStopped);
        round.inShipPhase = true;
        Step();
        Assert.False(masked.agent.isStopped);
        round.inShipPhase = false;
        Press(Key.M);
        Assert.True(masked.agent.isStopped);
        local.isPlayerDead = false;
        Step();
        Assert.False(masked.agent.isStopped);

        // Keys whose Input System names differ (keypad, Return) work; a key no keyboard has falls back to its default.
        var settings = Host.Plugin.Config;
        // These entries are changed at run time, so the finally block restores M and K for the
        // other tests sharing the loaded plugin.
        var (possessionKey, emoteKey) = (settings[new("Masked possession", "Possession key")], settings[new("Masked possession", "Random emote key")]);
        local.isPlayerDead = true;
        emotes[masked].performingEmote = null;
        try
        {
            possessionKey.BoxedValue = new KeyboardShortcut(KeyCode.KeypadEnter);
            emoteKey.BoxedValue = new KeyboardShortcut(KeyCode.Return);
            // Once rebound, M no longer toggles possession or emotes.
            Press(Key.M);
            Assert.False(masked.agent.isStopped || emotes[masked].performingEmote != null);
            Press(Key.NumpadEnter);
            Assert.True(masked.agent.isStopped);
            Press(Key.Enter);
            Assert.NotNull(emotes[masked].performingEmote);
            emotes[masked].performingEmote = null;
            emoteKey.BoxedValue = new KeyboardShortcut(KeyCode.Mouse0);
            Press(Key.K);
            Assert.NotNull(emotes[masked].performingEmote);
        }
        finally
        {
            possessionKey.BoxedValue = new KeyboardShortcut(KeyCode.M);
            emoteKey.BoxedValue = new KeyboardShortcut(KeyCode.K);
        }
    }

    [Fact]
    public void ClientPossessionAndInputGoToTheHostAndHostPosesComeBack()
    {
        // Two players are set up, with this process as client slot 1 and not the server.
        var round = ReviveTests.Ship(2, server: false, local: 1);
        NavMesh.AddSurface(new Bounds(Vector3.zero, new Vector3(200f, 2f, 200f)));
        var manager = NetworkManager.Singleton;
        // Client 1 is registered so the host side can address messages to it.
        manager.ConnectedClients[1] = new NetworkClient { ClientId = 1 };
        // Role switches which end this process plays. Messages taken from the outbox are then
        // handed over by Deliver, together with the sender's client id.
        void Role(bool host)
        {
            manager.IsServer = manager.IsHost = host;
            manager.LocalClientId = host ? 0ul : 1ul;
            GameNetworkManager.Instance.localPlayerController = round.allPlayerScripts[host ? 0 : 1];
        }
        SentMessage Sent(string name) => ReviveTests.Messaging.Outbox.Last(message => message.Name == "ECF_MaskedPossession_" + name);
        var client = round.allPlayerScripts[1];
        ReviveTests.Kill(client, Vector3.zero);
        var masked = Masked(client, Vector3.zero);
        // As a client, M only sends a Toggle message, so the agent is unchanged until the host
        // processes it.
        Press(Key.M);
        Assert.False(masked.agent.isStopped);
        Role(host: true);
        ReviveTests.Messaging.Deliver(Sent("Toggle"), 1);
        Assert.True(masked.agent.isStopped);

        Role(host: false);
        // The client takes the host's State, holds W for one default Step and then sends its
        // input.
        ReviveTests.Messaging.Deliver(Sent("State"), 0);
        Keyboard.SetKey(Key.W, true);
        Step();
        Keyboard.SetKey(Key.W, false);
        Role(host: true);
        // The host applies that input, and one Step moves the Masked 0.11 along z.
        ReviveTests.Messaging.Deliver(Sent("Input"), 1);
        Step();
        Assert.Equal(new Vector3(0f, 0f, 0.11f), masked.transform.position);

        Role(host: false);
        // The client's Masked is reset to z = -1 before the host's Pose arrives. One Step then
        // moves it 65% of the 1.11 gap toward the posed z of 0.11, to -1 + 0.65 * 1.11 = -0.2785,
        // and copies Running.
        masked.transform.position = Vector3.back;
        ReviveTests.Messaging.Deliver(Sent("Pose"), 0);
        Step();
        Assert.Equal(-1f + 0.65f * 1.11f, masked.transform.position.z, 4);
        Assert.True(masked.creatureAnimator.GetBool("Running"));
    }

    [Fact]
    public void MaskedAnimationIsRepairedAroundMirageAndModelReplacement()
    {
        // MaskedInvisFix's flag is set before loading, and loading sets it to false.
        MaskedInvisFix.Plugin.MaskedInvisibilityFix = true;
        // Load rather than Scene, so the plugin starts fresh and sees the flag at load time. The
        // finally block unloads it, so later tests get default settings again.
        Host.Load(null);
        try
        {
            Assert.False(MaskedInvisFix.Plugin.MaskedInvisibilityFix);
            Host.Scene();
            // The Masked's animator has no controller, culls completely and has Running set. After
            // one Step it must have the prefab's controller, animate always and have Running
            // cleared.
            var controller = new RuntimeAnimatorController();
            var prefab = new GameObject("Masked prefab");
            MarkAsPrefab(prefab);
            var original = prefab.AddComponent<MaskedPlayerEnemy>();
            original.creatureAnimator = prefab.AddComponent<Animator>();
            original.creatureAnimator.runtimeAnimatorController = controller;
            var masked = Masked(Scene.Round(1).allPlayerScripts[0], Vector3.right * 3f);
            masked.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            masked.enemyType.enemyPrefab = prefab;
            var animator = masked.creatureAnimator;
            animator.cullingMode = AnimatorCullingMode.CullCompletely;
            animator.SetBool("Running", true);
            Step();
            Assert.Same(controller, animator.runtimeAnimatorController);
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
            Assert.False(animator.GetBool("Running"));

            // This invokes Mirage's Start hook with an orig that runs Start. The controller must
            // survive it.
            var hook = Mirage("Hook.MaskedPlayerEnemy+hookMaskedEnemy@19");
            hook.GetMethod("Invoke").Invoke(Activator.CreateInstance(hook), new object[] { (Action<MaskedPlayerEnemy>)(enemy => enemy.Start()), masked });
            Assert.Same(controller, animator.runtimeAnimatorController);
            // Layer 1 gets full weight. For layer -1, GetLayerWeight(-1) must give 0 rather than
            // fail.
            var layer = MirageLayer(masked, 1);
            Step();
            Assert.Equal(1f, animator.GetLayerWeight(1));
            layer.Value = -1;
            Step();
            Assert.Equal(0f, animator.GetLayerWeight(-1));

            // A ModelReplacement avatar and its animator start disabled and culled. One Step must
            // enable both, make the animator always animate and move it to the Masked.
            var avatar = masked.gameObject.AddComponent<MaskedAvatarUpdater>();
            avatar.replacementAnimator = new GameObject("Replacement model").AddComponent<Animator>();
            avatar.enabled = avatar.replacementAnimator.enabled = false;
            avatar.replacementAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
            masked.gameObject.AddComponent<MaskedReplacementBase>().avatar = avatar;
            Step();
            Assert.True(avatar.enabled && avatar.replacementAnimator.enabled);
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, avatar.replacementAnimator.cullingMode);
            Assert.Equal(masked.transform.position, avatar.replacementAnimator.transform.position);
        }
        finally
        {
            Host.Unload();
        }
    }
}
