// Jobs D1-D6: revive and its rules, teleporter, /unstuck, round bookkeeping, Poltergeist, through the loaded plugin.
using GameNetcodeStuff;
using Poltergeist;
using Poltergeist.GhostInteractibles.Specific;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static UnityEngine.FrameDriver;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Ship, Kill, Hold and Messaging are also used by MaskedTests. Each call to Ship starts a new
/// scene on the same loaded plugin.
/// </summary>
public class ReviveTests
{
    // A landed round on a fresh day, the ship's inner room a 10 m box around the origin, message handlers registered.
    internal static StartOfRound Ship(int players = 3, bool server = true, int local = 0)
    {
        // The game is started and stepped once, so the plugin sees a landed round before any test
        // acts.
        Host.Scene();
        var round = Scene.Round(players, server, local);
        // With a 10 m box at the origin, a body at (1,0,0) counts as inside the ship and one at
        // (20,0,0) as outside.
        round.shipInnerRoomBounds = new GameObject("Ship room").AddComponent<BoxCollider>();
        ((BoxCollider)round.shipInnerRoomBounds).size = Vector3.one * 10f;
        round.StartGame();
        Step();
        return round;
    }

    // Kills the player and leaves their body at the position, as the game does.
    internal static DeadBodyInfo Kill(PlayerControllerB player, Vector3 at)
    {
        // The player is killed through the game's RPC with their own client id, and a body is then
        // built by hand where the game would leave one.
        player.KillPlayerClientRpc((int)player.playerClientId, true, Vector3.zero, 0, 0, Vector3.zero);
        var body = new GameObject("Body").AddComponent<DeadBodyInfo>();
        body.transform.position = at;
        body.playerObjectId = (int)player.playerClientId;
        body.playerScript = player;
        // The body is stored on the player and also returned, so lookups from either side find the
        // same object.
        return player.deadBody = body;
    }

    // Holds the revive key (R) for the given time, then lets go.
    internal static void Hold(float seconds)
    {
        // The frame count is seconds / 0.25, truncated, so 10 s gives 40 frames. One more
        // quarter-second Step after release lets the result settle.
        Input.SetKey(KeyCode.R, true);
        Run((int)(seconds / 0.25f), 0.25f);
        Input.SetKey(KeyCode.R, false);
        Step(0.25f);
    }

    private static TextMeshPro[] Markers => UnityEngine.Object.FindObjectsOfType<TextMeshPro>();

    /// <summary>
    /// Takes the text of the label nearest the body, so tests with several bodies keep them well
    /// apart.
    /// </summary>
    private static string Label(Component body) => Markers.OrderBy(label => Vector3.Distance(label.transform.position, body.transform.position)).First().text;

    internal static CustomMessagingManager Messaging => NetworkManager.Singleton.CustomMessagingManager;

    private static PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];

    /// <summary>
    /// Returns the most recent outgoing message whose name follows the prefix.
    /// </summary>
    private static SentMessage Sent(string name) => Messaging.Outbox.Last(m => m.Name == "ECF_Revive_" + name);

    /// <summary>
    /// Each int becomes its 4 BitConverter bytes in order, so (1, 2, bits) gives 12 bytes. The
    /// sender is supplied later by Deliver.
    /// </summary>
    private static SentMessage Message(string name, params int[] values) => new(name, null, values.SelectMany(BitConverter.GetBytes).ToArray(), default);

    [Fact]
    public void HoldingTheReviveKeyBesideABodyInTheShipRevivesItsPlayer()
    {
        var round = Ship(2);
        var dead = Player(1);
        var body = Kill(dead, Vector3.right);
        // Two one-second Steps take the countdown from 05:00 to 04:59.
        Run(2, 1f);
        Assert.Equal("REVIVE 04:59", Label(body));
        // Five seconds of holding R is not enough, but ten seconds revives, so the required hold
        // lies between those times.
        Input.SetKey(KeyCode.R, true);
        Run(20, 0.25f);
        Assert.True(dead.isPlayerDead);
        Run(20, 0.25f);
        Assert.False(dead.isPlayerDead);
        // The revived player has 50 health, both players count as living, and they stand at the
        // body's spot raised by 0.25. The body and every label are removed.
        Assert.Equal((50, 2), (dead.health, round.livingPlayers));
        Assert.Equal(new Vector3(1f, 0.25f, 0f), dead.transform.position);
        Assert.True(dead.deadBody == null && body == null);
        Assert.Empty(Markers);
    }

    [Fact]
    public void ClientReviveGoesThroughTheHostAndRevivesOnEveryMachine()
    {
        // First, as a client, holding R only sends messages. The 50% progress request is found by
        // reading the float that follows its first int, at byte 4.
        Ship(3, server: false, local: 2);
        Kill(Player(1), Vector3.right);
        Hold(10f);
        Assert.True(Player(1).isPlayerDead);
        var request = Sent("Request");
        var progress = Messaging.Outbox.First(m => m.Name == "ECF_Revive_Progress_Request" && BitConverter.ToSingle(m.Data, 4) == 0.5f);

        // Now as host, the client's progress gives a named label and a Progress_Sync sent to all
        // (null target). The client's Request revives the player and produces a Complete.
        Ship(3);
        var body = Kill(Player(1), Vector3.right);
        Messaging.Deliver(progress, 2);
        Step(0.25f);
        Assert.Equal("REVIVING BY Player2  50%", Label(body));
        Assert.Null(Sent("Progress_Sync").TargetClientId);
        Messaging.Deliver(request, 2);
        Assert.False(Player(1).isPlayerDead);
        var complete = Sent("Complete");

        Ship(3, server: false, local: 2);
        body = Kill(Player(1), Vector3.right);
        // A name that shrinks to "Zo" is shown that way, while one that shrinks to nothing falls
        // back to PLAYER and slot 2 plus one.
        foreach (var (name, shown) in new[] { ("Zoë\u2603", "Zo"), ("\u2603", "PLAYER 3") })
        {
            Player(2).playerUsername = name;
            Messaging.Deliver(Message("ECF_Revive_Progress_Sync", 1, 2, BitConverter.SingleToInt32Bits(0.5f)), 0);
            Step(0.25f);
            Assert.Equal($"REVIVING BY {shown}  50%", Label(body));
        }
        // A Complete from client 1 is ignored, and only the host's (sender 0) revives and places
        // the player.
        Messaging.Deliver(complete, 1);
        Assert.True(Player(1).isPlayerDead);
        Messaging.Deliver(complete, 0);
        Assert.False(Player(1).isPlayerDead);
        Assert.Equal(new Vector3(1f, 0.25f, 0f), Player(1).transform.position);
    }

    [Fact]
    public void ReviveRefusedOutsideShipWhileHeldWhenExpiredAndTwiceADay()
    {
        Ship(4);
        var (reviver, first, second, late) = (Player(0), Player(1), Player(2), Player(3));
        // The late body lies inside the ship at z = -4, while the first lies outside at x = 20
        // with the reviver standing beside it at x = 19.
        var expiring = Kill(late, Vector3.back * 4f);
        var body = Kill(first, Vector3.right * 20f);
        reviver.transform.position = Vector3.right * 19f;
        Hold(10f);
        Assert.EndsWith("\nBRING BODY INSIDE SHIP", Label(body));
        Assert.True(first.isPlayerDead);

        reviver.transform.position = Vector3.zero;
        body.transform.position = Vector3.right;
        // A body that is still held is refused until put down, and is then revived.
        body.grabBodyObject = new GameObject("Carried").AddComponent<RagdollGrabbableObject>();
        body.grabBodyObject.isHeld = true;
        Hold(10f);
        Assert.EndsWith("\nPUT BODY DOWN", Label(body));
        Assert.True(first.isPlayerDead);
        body.grabBodyObject.isHeld = false;
        Hold(10f);
        Assert.False(first.isPlayerDead);

        // The first player has already been revived today and is refused. The second, on their
        // first revive, is still revived.
        body = Kill(first, Vector3.right);
        Kill(second, Vector3.forward * 2f);
        Hold(10f);
        Assert.Equal("REVIVE UNAVAILABLE", Label(body));
        Assert.True(first.isPlayerDead);
        Assert.False(second.isPlayerDead);

        // After 300 s, the late body's five-minute window has run out.
        Step(300f);
        reviver.transform.position = expiring.transform.position;
        Hold(10f);
        Assert.Equal("REVIVE UNAVAILABLE", Label(expiring));
        Assert.True(late.isPlayerDead);

        // Without the ship rule, a body revived where it lies in the facility leaves its player inside.
        var requireShip = Host.Plugin.Config[new BepInEx.Configuration.ConfigDefinition("Revive", "Require body inside ship")];
        // With the ship rule off, a body whose grab object lies in the factory is revived in
        // place, inside the factory but not in the ship room or elevator.
        requireShip.BoxedValue = false;
        try
        {
            Ship(2);
            body = Kill(first = Player(1), Vector3.right * 20f);
            body.grabBodyObject = new GameObject("Carried").AddComponent<RagdollGrabbableObject>();
            body.grabBodyObject.isInFactory = true;
            Player(0).transform.position = Vector3.right * 19f;
            Hold(10f);
            Assert.Equal((false, true, false, false), (first.isPlayerDead, first.isInsideFactory, first.isInHangarShipRoom, first.isInElevator));
        }
        finally
        {
            requireShip.BoxedValue = true;
        }
    }

    [Fact]
    public void TeleportingARevivableBodyNeedsConfirmingAndForfeitsIt()
    {
        var round = Ship(2);
        var body = Kill(Player(1), Vector3.right);
        // The map targets dead player 1, so the teleporter acts on their revivable body.
        round.mapScreen = new GameObject("Map").AddComponent<ManualCameraRenderer>();
        round.mapScreen.targetedPlayer = Player(1);
        var teleporter = new GameObject("Teleporter").AddComponent<ShipTeleporter>();
        Step(0.25f);
        // Presses spaced 0, 6, 4 and 0.25 s apart yield two carried-out presses and two warning
        // tips. Afterwards a Forfeit is sent to all and the body can no longer be revived.
        foreach (var wait in new[] { 0f, 6f, 4f, 0.25f })
        {
            Step(wait);
            teleporter.PressTeleportButtonServerRpc();
        }
        Assert.Equal(2, teleporter.PressedTimes);
        Assert.Equal(2, HUDManager.Instance.ShownTips.Count(tip => tip.StartsWith("Revive still possible: ")));
        Assert.Null(Sent("Forfeit").TargetClientId);
        Assert.Equal("REVIVE UNAVAILABLE", Label(body));
    }

    [Fact]
    public void UnstuckMovesALivingPlayerToTheMainEntranceEveryTwentySeconds()
    {
        var round = Ship(2);
        var hud = HUDManager.Instance;
        hud.chatTextField = new GameObject("Chat").AddComponent<TMP_InputField>();
        var player = Player(0);
        void Chat(string text)
        {
            hud.chatTextField.text = text;
            hud.SubmitChat_performed();
        }
        // After 21 s the command is free to use, but with no main entrance it fails with a tip.
        Step(21f);
        Chat("/unstuck");
        Assert.Equal("Unstuck failed: The main entrance is not ready yet.", hud.ShownTips.Last());
        var entrance = new GameObject("Main entrance").AddComponent<EntranceTeleport>();
        entrance.entrancePoint = new GameObject("Outside").transform;
        entrance.entrancePoint.position = Vector3.right * 50f;
        // Surrounding spaces and capitals are accepted, and the player is placed at the entrance
        // point raised 0.35.
        Chat(" /UNSTUCK ");
        Assert.Equal(new Vector3(50f, 0.35f, 0f), player.transform.position);
        Assert.Equal("Unstuck: Moved you to the main entrance.", hud.ShownTips.Last());
        player.transform.position = Vector3.zero;
        Step(5f);
        // Five seconds after a use, the remaining wait is 20 - 5 = 15 s.
        Chat("/unstuck");
        Assert.Equal("Unstuck: Wait 15s before using /unstuck again.", hud.ShownTips.Last());
        Step(21f);
        Kill(player, Vector3.zero);
        // A dead player's /unstuck adds no tip, so the count stays at 3. Ordinary chat is still
        // sent.
        Chat("/unstuck");
        Assert.Equal(3, hud.ShownTips.Count);
        Chat("hello");
        Assert.Equal(new[] { "hello" }, hud.SentChat);
    }

    [Fact]
    public void RoundEventsRecountClearAndResetReviveState()
    {
        var round = Ship(3);
        var (local, revived) = (Player(0), Player(1));
        Kill(revived, Vector3.right);
        // After one revive, killing that player again recounts livingPlayers from 7 to 2, while
        // killing player 2 only lowers 7 to 6.
        Hold(10f);
        round.livingPlayers = 7;
        var body = Kill(revived, Vector3.right);
        Assert.Equal(2, round.livingPlayers);
        round.livingPlayers = 7;
        Kill(Player(2), Vector3.back * 4f);
        Assert.Equal(6, round.livingPlayers);
        Step(0.25f);
        Assert.Equal("REVIVE UNAVAILABLE", Label(body));
        // A new StartGame resets the day, so the once-revived body shows a full 05:00 again.
        round.StartGame();
        Step(0.25f);
        Assert.Equal("REVIVE 05:00", Label(body));

        round.spectateCamera = new GameObject("Spectate").AddComponent<Camera>();
        round.SwitchCamera(round.spectateCamera);
        round.overrideSpectateCamera = local.hasBegunSpectating = true;
        // Reviving everyone clears every label and the spectating flags, and returns the active
        // camera to the local player's.
        round.ReviveDeadPlayers();
        Assert.Empty(Markers);
        Assert.False(round.overrideSpectateCamera || local.hasBegunSpectating);
        Assert.Same(local.gameplayCamera, round.activeCamera);

        Kill(revived, Vector3.right);
        Step(0.25f);
        // Disconnecting removes the labels and the handlers, so delivering a Request returns
        // false.
        GameNetworkManager.Instance.Disconnect();
        Assert.Empty(Markers);
        Assert.False(Messaging.Deliver(Message("ECF_Revive_Request", 1), 2));
    }

    [Fact]
    public void RevivingTheLocalGhostTurnsPoltergeistOffUntilTheyDieAgain()
    {
        var round = Ship(2);
        var local = Player(0);
        var ghost = new GameObject("Ghost").AddComponent<SpectatorCamController>();
        ghost.cam = new GameObject("Ghost camera").AddComponent<Camera>();
        ghost.lights = new[] { ghost.gameObject.AddComponent<Light>() };
        // With Poltergeist's vanilla mode off, its ghost camera can be enabled while the local
        // player is dead.
        Patches.vanillaMode = false;
        Kill(local, Vector3.right);
        ghost.EnableCam();
        Assert.True(ghost.enabled && Patches.camControllerActive);
        Step(0.25f);
        // Player 1 asks to revive slot 0. The ghost's controller, camera and lights are turned
        // off, vanilla mode is set, and EnableCam is refused until the player dies again.
        Messaging.Deliver(Message("ECF_Revive_Request", 0), 1);
        Assert.False(local.isPlayerDead);
        Assert.False(ghost.enabled || ghost.cam.enabled || ghost.lights[0].enabled || Patches.camControllerActive);
        Assert.True(Patches.vanillaMode);
        ghost.EnableCam();
        Assert.False(ghost.enabled || ghost.cam.enabled);
        Kill(local, Vector3.right);
        ghost.EnableCam();
        Assert.True(ghost.enabled && ghost.cam.enabled);
    }

    [Fact]
    public void GhostsSeeAnEnemysHealthAndWhatCanKillIt()
    {
        // While the local player lives, only "Possess" is shown. Once dead, an HP line and a kill
        // category are added: canDie false gives IMMUNE, with HP -2 shown as 0.
        Host.Scene();
        var local = Scene.Round(1).allPlayerScripts[0];
        string Tip<T>(string name, bool canDie = true, int hp = 3) where T : EnemyAI
        {
            var enemy = new GameObject(name).AddComponent<T>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            (enemy.enemyType.enemyName, enemy.enemyType.canDie, enemy.enemyHP) = (name, canDie, hp);
            var interactible = enemy.gameObject.AddComponent<EnemyInteractible>();
            interactible.enemy = enemy;
            return interactible.GetTipText();
        }
        Assert.Equal("Possess Bracken", Tip<EnemyAI>("Bracken"));
        local.isPlayerDead = true;
        Assert.Equal("Possess Bracken\n[PLAYER-KILLABLE] HP: 3", Tip<EnemyAI>("Bracken"));
        Assert.Equal("Possess Jester\n[IMMUNE] HP: 0", Tip<EnemyAI>("Jester", false, -2));
        Assert.Equal("Possess Red pill\n[HAZARD-ONLY] HP: 3", Tip<EnemyAI>("Red pill"));
        Assert.Equal("Possess Blob\n[SPECIAL KILL ONLY] HP: 3", Tip<BlobAI>("Blob"));
    }
}
