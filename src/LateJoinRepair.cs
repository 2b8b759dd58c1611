/*
 * Watches a non-host client's own connection. If the host still hasn't listed the client as fully
 * loaded after a delay, it resends the game's held-object, level and player-value sync requests,
 * up to three times. PlayerConnectedPrefix arms the state, Update checks the timer and retries,
 * and Reset disarms it. When LobbyControl is loaded, its completion event also disarms it, through
 * a delegate hooked by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class LateJoinRepair
{
    private static readonly FieldInfo MostRecentlyJoinedField =
        AccessTools.Field(typeof(StartOfRound), "mostRecentlyJoinedClient");
    private static readonly MethodInfo SendNewPlayerValuesMethod =
        AccessTools.Method(typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc");

    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _logger;
    private static bool _pending;
    private static float _nextRetry;
    private static int _attempts;
    private static ulong _joiningClient = ulong.MaxValue;
    private static Action<ulong> _completionHandler;

    internal static void Initialize(ConfigEntry<bool> enabled, ManualLogSource logger)
    {
        _enabled = enabled;
        _logger = logger;
        TryHookLobbyControlCompletion();
    }

    public static void PlayerConnectedPrefix(ulong clientId)
    {
        var manager = NetworkManager.Singleton;
        // Only a joining client arms the retry, and only for its own connection; the first check
        // comes ten seconds later.
        if (_enabled?.Value != true || manager == null || manager.IsServer || clientId != manager.LocalClientId) return;
        _pending = true;
        _attempts = 0;
        _joiningClient = clientId;
        _nextRetry = Time.realtimeSinceStartup + 10f;
    }

    internal static void Update()
    {
        if (!_pending || _enabled?.Value != true || Time.realtimeSinceStartup < _nextRetry) return;
        var manager = NetworkManager.Singleton;
        var startOfRound = StartOfRound.Instance;
        var local = GameNetworkManager.Instance?.localPlayerController;
        // Any change of role, missing scene objects or a different client id since arming cancels
        // the retry, so nothing is sent for another connection.
        if (manager == null || !manager.IsClient || manager.IsServer || startOfRound == null || local == null ||
            manager.LocalClientId != _joiningClient)
        {
            Reset();
            return;
        }

        var ready = startOfRound.fullyLoadedPlayers != null &&
                    (startOfRound.fullyLoadedPlayers.Contains(manager.LocalClientId) ||
                     startOfRound.fullyLoadedPlayers.Contains(local.playerClientId));
        var mostRecent = MostRecentlyJoinedField?.GetValue(startOfRound) is bool value && value;
        var connectionCompleted = mostRecent || (local.isPlayerControlled && !local.justConnected);
        // A client the host already lists as loaded needs nothing. One whose connection handshake
        // has not completed is left alone. Both cases cancel the retry.
        if (ready || !connectionCompleted)
        {
            Reset();
            return;
        }

        _attempts++;
        try
        {
            startOfRound.SyncAlreadyHeldObjectsServerRpc((int)manager.LocalClientId);
            HUDManager.Instance?.SyncAllPlayerLevelsServerRpc();
            // Player values are marked unsent before the private RPC is invoked by reflection with
            // the Steam id.
            local.sentPlayerValues = false;
            SendNewPlayerValuesMethod?.Invoke(local, new object[] { local.playerSteamId });
            _logger?.LogWarning($"Late join was still incomplete; resent vanilla player-state synchronization (attempt {_attempts}/3).");
        }
        catch (Exception exception)
        {
            _logger?.LogWarning($"Late-join synchronization retry {_attempts} failed: {exception.GetBaseException().Message}");
        }

        // Delays grow with each attempt: after the first retry the next comes 15 s later, after
        // the second 20 s later, and the third retry clears the state.
        if (_attempts >= 3) Reset();
        else _nextRetry = Time.realtimeSinceStartup + 10f + _attempts * 5f;
    }

    private static void Reset()
    {
        _pending = false;
        _attempts = 0;
        _joiningClient = ulong.MaxValue;
    }

    private static void TryHookLobbyControlCompletion()
    {
        try
        {
            var eventType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("LobbyControl.API.ConnectionEvents", false))
                .FirstOrDefault(type => type != null);
            var field = eventType == null ? null : AccessTools.Field(eventType, "OnClientConnectionCompletedClient");
            // Returns quietly when LobbyControl's type or field is absent; the stored handler
            // keeps a repeat Initialize from subscribing twice.
            if (field == null || _completionHandler != null) return;
            _completionHandler = OnConnectionCompletedClient;
            var current = field.GetValue(null) as Action<ulong>;
            // The field is a static delegate, so the handler is combined with whatever is already
            // subscribed rather than replacing it.
            field.SetValue(null, (Action<ulong>)Delegate.Combine(current, _completionHandler));
            _logger?.LogInfo("LobbyControl late-join completion tracking enabled.");
        }
        catch (Exception exception)
        {
            _logger?.LogWarning($"Could not subscribe to LobbyControl connection completion: {exception.GetBaseException().Message}");
        }
    }

    private static void OnConnectionCompletedClient(ulong clientId)
    {
        var manager = NetworkManager.Singleton;
        // Only completion of the local client's own connection cancels the pending retry.
        if (manager != null && clientId == manager.LocalClientId) Reset();
    }
}
