// Builders for the small game scenes the tests need: the network role, the round singletons and players.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Each call adds new objects to the current scene and removes nothing, so the tests reset the
/// scene first (Host.Scene or FrameDriver.ResetScene) before building on it.
/// </summary>
internal static class Scene
{
    // A NetworkManager as the host (server) or as a client with the given id.
    public static NetworkManager Network(bool server, ulong localClientId = 0)
    {
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.IsServer = server;
        manager.IsHost = server;
        manager.IsClient = true;
        manager.IsListening = true;
        manager.IsConnectedClient = true;
        // A host is always client 0 and ignores localClientId, so Network(true, 1) still gives id
        // 0 while Network(false, 1) gives id 1.
        manager.LocalClientId = server ? 0 : localClientId;
        return manager;
    }

    // StartOfRound, RoundManager, TimeOfDay, HUDManager and GameNetworkManager with living players; player `local`
    // is this machine's player. The ship has landed (inShipPhase false).
    public static StartOfRound Round(int players = 2, bool server = true, int local = 0)
    {
        // The player index `local` doubles as the client id, which matches the loop below, where
        // player i gets client id i.
        Network(server, (ulong)local);
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        manager.timeScript = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        // The loop is bounded by itemSlotIcons but also writes itemSlotIconFrames at the same
        // index, so the frames array must be at least as long.
        for (var i = 0; i < hud.itemSlotIcons.Length; i++)
        {
            hud.itemSlotIcons[i] = new GameObject("Icon" + i).AddComponent<Image>();
            hud.itemSlotIconFrames[i] = new GameObject("Frame" + i).AddComponent<Image>();
        }
        round.inShipPhase = false;
        round.allPlayerScripts = new PlayerControllerB[players];
        round.allPlayerObjects = new GameObject[players];
        for (var i = 0; i < players; i++)
        {
            var body = new GameObject("Player" + i);
            var network = body.AddComponent<NetworkObject>();
            // Ownership follows the player index: Player0 is owned by the host (client 0), and
            // Player1 by client 1.
            network.OwnerClientId = (ulong)i;
            network.Spawn();
            var player = body.AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = (ulong)i;
            player.playerUsername = "Player" + i;
            player.isPlayerControlled = true;
            player.gameplayCamera = new GameObject("Camera" + i).AddComponent<Camera>();
            player.gameplayCamera.transform.SetParent(body.transform, false);
            // The camera sits 1.6 units above the body's origin and faces the body's forward
            // direction, so objects placed at height 1.6 ahead on +z are in its view.
            player.gameplayCamera.transform.localPosition = Vector3.up * 1.6f;
            round.allPlayerScripts[i] = player;
            round.allPlayerObjects[i] = body;
            // Maps client id i to player slot i, the same pairing as playerClientId and the owner
            // id above.
            round.ClientPlayerList[(ulong)i] = i;
        }
        round.livingPlayers = players;
        var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        // `local` must be below `players`, or this index throws.
        game.localPlayerController = round.allPlayerScripts[local];
        return round;
    }
}
