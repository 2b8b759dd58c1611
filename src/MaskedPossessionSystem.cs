/*
 * Lets a dead player take over a Masked enemy and drive it with keyboard and mouse, with every
 * decision routed through the server by named network messages. The local Update reads the
 * possession key and picks a candidate enemy, then asks the server to toggle control. The server's
 * HandleToggle checks the request and records the pairing in two mirrored dictionaries, then
 * broadcasts a state message so each peer runs SetState. While control lasts, the controlling peer
 * sends input at most every 0.05 s. The server turns that input into NavMeshAgent motion and
 * broadcasts poses, which other peers blend toward, while LateUpdate keeps the spectate camera
 * orbiting the enemy.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EnemyCompatibilityFixes;

/// <summary>
/// All state is static and shared by the local client and, on a host, the server role. Init, Update
/// and LateUpdate must be driven from outside once per frame, and the two prefix methods are shaped
/// for Harmony patching.
/// </summary>
internal static class MaskedPossessionSystem {
    /// <summary>
    /// These five channel names must be identical on every peer. EnsureMessaging registers one
    /// handler per name.
    /// </summary>
    private const string ToggleMessage = "ECF_MaskedPossession_Toggle";
    private const string InputMessage = "ECF_MaskedPossession_Input";
    private const string StateMessage = "ECF_MaskedPossession_State";
    private const string PoseMessage = "ECF_MaskedPossession_Pose";
    private const string EmoteMessage = "ECF_MaskedPossession_Emote";
    /// <summary>
    /// This gives at most 20 input messages per second from a controller, and at most 20 pose
    /// broadcasts per second per controlled enemy.
    /// </summary>
    private const float InputInterval = 0.05f;
    /// <summary>
    /// On the server, input older than this is replaced by a default (standing) input. On other
    /// peers, a pose older than this is dropped and no longer applied.
    /// </summary>
    private const float InputTimeout = 0.75f;

    /// <summary>
    /// Only stores references. Every reader uses a null fallback, so the system still runs before
    /// this call: keys fall back to M and K, speeds to 5.5 and 10, and logging is skipped.
    /// </summary>
    internal static void Initialize(
        ConfigEntry<KeyboardShortcut> possessionKey,
        ConfigEntry<KeyboardShortcut> emoteKey,
        ConfigEntry<float> walkSpeed,
        ConfigEntry<float> sprintSpeed,
        ManualLogSource logger) {
        _possessionKey = possessionKey;
        _emoteKey = emoteKey;
        _walkSpeed = walkSpeed;
        _sprintSpeed = sprintSpeed;
        _logger = logger;
    }

    internal static void Update() {
        // This runs first so that a new session's handlers are registered, and old pairings are
        // cleared, before any message is sent this frame.
        EnsureMessaging();
        var manager = NetworkManager.Singleton;
        var round = StartOfRound.Instance;
        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (manager == null || round == null || localPlayer == null) return;

        // The server simulates every possession, including the host's own. Peers that are not the
        // server only blend toward broadcast poses.
        if (manager.IsServer) UpdateServerPossessions(manager, round);
        else ApplyRemotePoses();

        // Back on the ship, the server frees every enemy and each peer gives back its camera,
        // every frame, before any key handling.
        if (round.inShipPhase) {
            if (manager.IsServer && EnemyByController.Count > 0) ReleaseAll();
            RestoreLocalCamera();
            return;
        }
        // The key counts only for a dead player who is not typing in chat or using the terminal.
        if (localPlayer.isPlayerDead && !localPlayer.isTypingChat && !localPlayer.inTerminalMenu && PossessionKeyPressed()) {
            _logger?.LogInfo($"Masked possession key pressed by {localPlayer.playerUsername}; current control={_localEnemyId}.");
            // ulong.MaxValue is the "no enemy" sentinel. Sending it while in control reaches
            // HandleToggle's first branch, which releases because the client already has an entry.
            if (_localEnemyId != ulong.MaxValue) {
                RequestToggle(ulong.MaxValue);
            } else {
                var candidate = FindLocalCandidate(localPlayer);
                if (candidate != null && candidate.NetworkObject != null) RequestToggle(candidate.NetworkObjectId);
                else {
                    HUDManager.Instance?.DisplayTip("...", "No Masked linked to your body was found.", false, false, "ECF_MASKED_NONE");
                    LogCandidateState(localPlayer);
                }
            }
        }
        // Everything below runs only while this peer controls an enemy.
        if (_localEnemyId == ulong.MaxValue) return;

        var enemy = ResolveEnemy(_localEnemyId);
        // Control ends on revival, or when the enemy dies, despawns or is deactivated.
        if (!localPlayer.isPlayerDead || !IsUsable(enemy)) {
            RequestToggle(ulong.MaxValue);
            return;
        }
        // Seeds the orbit camera once per possession from the enemy's facing, with a slight
        // downward pitch. SetState and RestoreLocalCamera clear the flag.
        if (!_cameraInitialized) {
            _cameraYaw = enemy.transform.eulerAngles.y;
            _cameraPitch = 12f;
            _cameraInitialized = true;
        }
        var mouse = Mouse.current?.delta.ReadValue() ?? Vector2.zero;
        _cameraYaw += mouse.x * 0.09f;
        // Moving the mouse up lowers the pitch, which tilts the view up. For example, delta.y =
        // 100 lowers the pitch by 7.5 degrees, and the result is clamped to between -25 and 65
        // degrees.
        _cameraPitch = Mathf.Clamp(_cameraPitch - mouse.y * 0.075f, -25f, 65f);

        var keyboard = Keyboard.current;
        // The jump is latched with OR so that a press on a frame skipped by the throttle below is
        // not lost. It is cleared only when an input is actually sent.
        _pendingJump |= keyboard?.spaceKey.wasPressedThisFrame == true;
        // The emote is sent at once and is not throttled, because the throttle check comes after
        // it.
        if (ShortcutPressed(_emoteKey, KeyCode.K)) RequestEmote();
        if (Time.unscaledTime < _nextInputSend) return;
        _nextInputSend = Time.unscaledTime + InputInterval;

        float x = 0f, z = 0f;
        if (keyboard?.aKey.isPressed == true) x--;
        if (keyboard?.dKey.isPressed == true) x++;
        if (keyboard?.sKey.isPressed == true) z--;
        if (keyboard?.wKey.isPressed == true) z++;
        // Diagonals are clamped so they are not faster: W+D gives (1,1), which becomes about
        // (0.707, 0.707).
        var movement = Vector2.ClampMagnitude(new Vector2(x, z), 1f);
        bool sprint = keyboard?.leftShiftKey.isPressed == true || keyboard?.rightShiftKey.isPressed == true;
        bool crouch = keyboard?.leftCtrlKey.isPressed == true || keyboard?.rightCtrlKey.isPressed == true || keyboard?.cKey.isPressed == true;
        bool jump = _pendingJump;
        _pendingJump = false;
        // Sends the camera yaw with the keys, so the server moves the enemy relative to where this
        // player is looking.
        SendInput(manager, movement, _cameraYaw, sprint, crouch, jump);
    }

    private static bool PossessionKeyPressed() => ShortcutPressed(_possessionKey, KeyCode.M);

    /// <summary>
    /// Reads only the shortcut's main key; modifiers are ignored. The legacy KeyCode name is
    /// rewritten to the Input System Key name, for example Alpha5 to Digit5, Keypad5 to Numpad5,
    /// Return to Enter and LeftControl to LeftCtrl.
    /// </summary>
    private static bool ShortcutPressed(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback) {
        var keyboard = Keyboard.current;
        if (keyboard == null) return false;
        var keyCode = entry?.Value.MainKey ?? fallback;
        var name = keyCode.ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
        if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
        name = name == "Return" ? "Enter" : name.Replace("Control", "Ctrl");
        // The parse ignores case. If the configured key has no Key equivalent, the fallback key is
        // tried, and only when both fail is the key treated as not pressed.
        if (!Enum.TryParse(name, true, out Key key) && !Enum.TryParse(fallback.ToString(), true, out key)) return false;
        return keyboard[key].wasPressedThisFrame;
    }

    /// <summary>
    /// Runs after Update. It positions the spectate camera only while this peer still controls a
    /// live enemy, the player is still dead, and the round has a spectate camera.
    /// </summary>
    internal static void LateUpdate() {
        if (_localEnemyId == ulong.MaxValue) return;
        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        var enemy = ResolveEnemy(_localEnemyId);
        var round = StartOfRound.Instance;
        if (localPlayer == null || !localPlayer.isPlayerDead || !IsUsable(enemy) || round?.spectateCamera == null) return;

        // Runs every frame, so an external spectator camera that turns itself back on is disabled
        // again.
        DisablePoltergeistCamera();
        round.overrideSpectateCamera = true;
        var camera = round.spectateCamera;
        if (!camera.enabled) camera.enabled = true;

        // Without a head transform, the root is used and the focus is raised 1.6 instead of 0.15
        // to reach roughly head height.
        var head = enemy.headTransform != null ? enemy.headTransform : enemy.transform;
        var focus = head.position + Vector3.up * (enemy.headTransform != null ? 0.15f : 1.6f);
        var rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
        // Third-person orbit: the camera sits 3.2 back along its view direction, plus 0.35 up. At
        // pitch 12 this places it about 3.13 behind the focus and about 1.02 above it.
        var position = focus - rotation * Vector3.forward * 3.2f + Vector3.up * 0.35f;
        camera.transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Returning false skips the original AI step. It does so only when the enemy's network id has
    /// a controller, and ControllerByEnemy is mirrored by state messages, so the check holds on
    /// every peer that received them.
    /// </summary>
    public static bool DoAiPrefix(MaskedPlayerEnemy __instance) => __instance == null || __instance.NetworkObject == null || !ControllerByEnemy.ContainsKey(__instance.NetworkObjectId);

    /// <summary>
    /// The first argument's "maskedEnemy" field is read by reflection. For a controlled enemy the
    /// patched method reports false and its body is skipped; for any other enemy it runs unchanged.
    /// </summary>
    public static bool TooManyEmotesAutoPrefix(object __0, ref bool __result) {
        var maskedEnemyField = AccessTools.Field(__0?.GetType(), "maskedEnemy");
        var enemy = maskedEnemyField?.GetValue(__0) as MaskedPlayerEnemy;
        if (!IsControlled(enemy)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Called every frame, this does work only when the messaging manager instance changes, as when
    /// a new session starts. It then drops the old handlers, clears the pairing, input and pose
    /// tables and the local control, and registers all five handlers on the new manager.
    /// </summary>
    private static void EnsureMessaging() {
        var manager = NetworkManager.Singleton?.CustomMessagingManager;
        if (manager == null || manager == _messaging) return;
        UnregisterMessaging();
        EnemyByController.Clear();
        ControllerByEnemy.Clear();
        Inputs.Clear();
        RemotePoses.Clear();
        _localEnemyId = ulong.MaxValue;
        _messaging = manager;
        _messaging.RegisterNamedMessageHandler(ToggleMessage, ReceiveToggle);
        _messaging.RegisterNamedMessageHandler(InputMessage, ReceiveInput);
        _messaging.RegisterNamedMessageHandler(StateMessage, ReceiveState);
        _messaging.RegisterNamedMessageHandler(PoseMessage, ReceivePose);
        _messaging.RegisterNamedMessageHandler(EmoteMessage, ReceiveEmote);
    }

    private static void UnregisterMessaging() {
        if (_messaging == null) return;
        // Errors from the old manager are ignored so that switching to a new session can always go
        // ahead.
        try {
            _messaging.UnregisterNamedMessageHandler(ToggleMessage);
            _messaging.UnregisterNamedMessageHandler(InputMessage);
            _messaging.UnregisterNamedMessageHandler(StateMessage);
            _messaging.UnregisterNamedMessageHandler(PoseMessage);
            _messaging.UnregisterNamedMessageHandler(EmoteMessage);
        } catch { }
        _messaging = null;
    }

    /// <summary>
    /// A host handles its own request directly, using its local client id. A client sends the
    /// 8-byte enemy id to the server on a reliable, ordered channel.
    /// </summary>
    private static void RequestToggle(ulong enemyId) {
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null) return;
        if (manager.IsServer) { HandleToggle(manager.LocalClientId, enemyId); return; }
        using var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp);
        writer.WriteValueSafe(in enemyId);
        manager.CustomMessagingManager.SendNamedMessage(ToggleMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void ReceiveToggle(ulong sender, FastBufferReader reader) {
        var manager = NetworkManager.Singleton;
        // Only the server acts on toggles. A message tagged with the server's own id is skipped
        // because the host toggles through the direct call.
        if (manager == null || !manager.IsServer || sender == NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong enemyId);
        HandleToggle(sender, enemyId);
    }

    /// <summary>
    /// A toggle from a client already in control always releases, whatever id it carries. Otherwise
    /// the sentinel or an enemy that is already taken is rejected before any lookup. Next the
    /// player must be found and dead, and the enemy usable. On success, the server applies the
    /// state locally and then broadcasts it.
    /// </summary>
    private static void HandleToggle(ulong clientId, ulong enemyId) {
        if (EnemyByController.ContainsKey(clientId)) { Release(clientId); return; }
        if (enemyId == ulong.MaxValue || ControllerByEnemy.ContainsKey(enemyId)) {
            _logger?.LogWarning($"Masked possession request rejected before player lookup: client={clientId}, enemy={enemyId}, alreadyControlled={ControllerByEnemy.ContainsKey(enemyId)}.");
            return;
        }
        var player = FindPlayer(clientId);
        var enemy = ResolveEnemy(enemyId);
        if (player == null || !player.isPlayerDead || !IsUsable(enemy)) {
            _logger?.LogWarning($"Masked possession request rejected: client={clientId}, playerFound={player != null}, dead={player?.isPlayerDead}, enemyFound={enemy != null}, usable={IsUsable(enemy)}.");
            return;
        }
        SetState(clientId, enemyId, true);
        SendState(clientId, enemyId, true);
        _logger?.LogInfo($"Dead player {clientId} took control of their Masked enemy.");
    }

    /// <summary>
    /// The timestamp is used only on a host. For clients, ReceiveInput stamps the input with the
    /// server's own clock on arrival.
    /// </summary>
    private static void SendInput(NetworkManager manager, Vector2 movement, float yaw, bool sprint, bool crouch, bool jump) {
        var input = new PossessionInput { Movement = movement, Yaw = yaw, Sprint = sprint, Crouch = crouch, Jump = jump, ReceivedAt = Time.unscaledTime };
        if (manager.IsServer) { Inputs[manager.LocalClientId] = input; return; }
        // 15 bytes: three 4-byte floats and three 1-byte bools, written in the order ReceiveInput
        // reads them. An unreliable, sequenced channel drops lost or outdated input instead of
        // resending it.
        using var writer = new FastBufferWriter(15, Allocator.Temp);
        writer.WriteValueSafe(in movement.x);
        writer.WriteValueSafe(in movement.y);
        writer.WriteValueSafe(in yaw);
        writer.WriteValueSafe(in sprint);
        writer.WriteValueSafe(in crouch);
        writer.WriteValueSafe(in jump);
        manager.CustomMessagingManager.SendNamedMessage(InputMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.UnreliableSequenced);
    }

    private static void RequestEmote() {
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null || _localEnemyId == ulong.MaxValue) return;
        // A host performs the emote directly, with no message.
        if (manager.IsServer) { TryPerformRandomEmote(ResolveEnemy(_localEnemyId)); return; }
        using var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp);
        writer.WriteValueSafe(in _localEnemyId);
        manager.CustomMessagingManager.SendNamedMessage(EmoteMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void ReceiveEmote(ulong sender, FastBufferReader reader) {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || sender == NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong enemyId);
        // The emote is ignored unless the sender currently controls exactly the enemy it named.
        if (!EnemyByController.TryGetValue(sender, out var ownedEnemy) || ownedEnemy != enemyId) return;
        TryPerformRandomEmote(ResolveEnemy(enemyId));
    }

    /// <summary>
    /// Reaches an optional emote mod only through type and member names found in the loaded
    /// assemblies. The enemy's controller comes from that mod's static dictionary, a random
    /// unlocked emote is chosen, and its integer emoteId is sent on. If any piece is missing, or
    /// any call throws, it only logs a warning.
    /// </summary>
    private static void TryPerformRandomEmote(MaskedPlayerEnemy enemy) {
        try {
            if (!IsUsable(enemy)) return;
            var controllerType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("TooManyEmotes.EmoteControllerMaskedEnemy", false)).FirstOrDefault(type => type != null);
            var patcherType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("TooManyEmotes.Patches.MaskedEnemyPatcher", false)).FirstOrDefault(type => type != null);
            var controllers = AccessTools.Field(controllerType, "allMaskedEnemyEmoteControllers")?.GetValue(null) as System.Collections.IDictionary;
            // The non-generic IDictionary indexer returns null for an enemy with no registered
            // controller, so the check below reports it instead of throwing.
            var emoteController = controllers?[enemy];
            var randomMethod = AccessTools.Method(patcherType, "GetRandomUnlockedEmote");
            var performMethod = AccessTools.Method(patcherType, "SendUpdateMaskedEnemyEmoteToClients");
            var emote = emoteController != null ? randomMethod?.Invoke(null, new[] { emoteController }) : null;
            var idField = emote == null ? null : AccessTools.Field(emote.GetType(), "emoteId");
            if (emoteController == null || emote == null || idField?.GetValue(emote) is not int emoteId || performMethod == null) {
                _logger?.LogWarning("Could not perform a controlled Masked emote because TooManyEmotes did not expose a ready enemy emote controller.");
                return;
            }
            performMethod.Invoke(null, new[] { emoteController, emoteId });
        } catch (Exception exception) {
            _logger?.LogWarning("Could not perform controlled Masked emote: " + exception.GetBaseException().Message);
        }
    }

    private static void ReceiveInput(ulong sender, FastBufferReader reader) {
        var manager = NetworkManager.Singleton;
        // Input is accepted only from clients that already control an enemy, so a stray input
        // message never creates a pairing.
        if (manager == null || !manager.IsServer || !EnemyByController.ContainsKey(sender)) return;
        // The read order must match the write order in SendInput exactly.
        reader.ReadValueSafe(out float x);
        reader.ReadValueSafe(out float z);
        reader.ReadValueSafe(out float yaw);
        reader.ReadValueSafe(out bool sprint);
        reader.ReadValueSafe(out bool crouch);
        reader.ReadValueSafe(out bool jump);
        // The movement is clamped again so a vector longer than 1 can never push the speed past
        // the configured value.
        Inputs[sender] = new PossessionInput { Movement = Vector2.ClampMagnitude(new Vector2(x, z), 1f), Yaw = yaw, Sprint = sprint, Crouch = crouch, Jump = jump, ReceivedAt = Time.unscaledTime };
    }

    private static void ReceiveState(ulong sender, FastBufferReader reader) {
        // Only the server may change pairings. The fields are read in the order SendState writes
        // them.
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out bool active);
        reader.ReadValueSafe(out ulong clientId);
        reader.ReadValueSafe(out ulong enemyId);
        SetState(clientId, enemyId, active);
    }

    private static void SendState(ulong clientId, ulong enemyId, bool active) {
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null || !manager.IsServer) return;
        // 17 bytes: a 1-byte flag and two 8-byte ids.
        using var writer = new FastBufferWriter(sizeof(bool) + sizeof(ulong) * 2, Allocator.Temp);
        writer.WriteValueSafe(in active);
        writer.WriteValueSafe(in clientId);
        writer.WriteValueSafe(in enemyId);
        manager.CustomMessagingManager.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Keeps EnemyByController and ControllerByEnemy as a one-to-one map. The client's old enemy is
    /// unlinked first, and when activating, any old controller of the new enemy is unlinked too.
    /// Pending input for the client is always dropped.
    /// </summary>
    private static void SetState(ulong clientId, ulong enemyId, bool active) {
        if (EnemyByController.TryGetValue(clientId, out var oldEnemy)) ControllerByEnemy.Remove(oldEnemy);
        EnemyByController.Remove(clientId);
        Inputs.Remove(clientId);
        if (active) {
            if (ControllerByEnemy.TryGetValue(enemyId, out var oldController)) EnemyByController.Remove(oldController);
            EnemyByController[clientId] = enemyId;
            ControllerByEnemy[enemyId] = clientId;
            var enemy = ResolveEnemy(enemyId);
            // Halts the agent's own path and turning so only the possession movement steers it.
            // This is skipped when the agent is disabled or off the NavMesh.
            if (enemy?.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh) {
                enemy.agent.ResetPath();
                enemy.agent.isStopped = true;
                enemy.agent.updateRotation = false;
            }
        } else {
            // Release hands the enemy back: it restores the agent's captured base offset, turning
            // and movement, then clears jump tracking, any received pose and the animation flags.
            RemotePoses.Remove(enemyId);
            var enemy = ResolveEnemy(enemyId);
            if (enemy?.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh) {
                var key = enemy.GetInstanceID();
                if (BaseOffsets.TryGetValue(key, out var baseOffset)) enemy.agent.baseOffset = baseOffset;
                enemy.agent.updateRotation = true;
                enemy.agent.isStopped = false;
                BaseOffsets.Remove(key);
                Jumps.Remove(key);
            }
            ApplyAnimationState(enemy, false, false, false);
        }
        var manager = NetworkManager.Singleton;
        // Only the affected player's peer updates its local control id and camera. A hint is shown
        // when control begins, and the camera is returned when it ends.
        if (manager != null && clientId == manager.LocalClientId) {
            _localEnemyId = active ? enemyId : ulong.MaxValue;
            _cameraInitialized = false;
            if (active) HUDManager.Instance?.DisplayTip("...", "Masked: WASD, Shift, Ctrl/C, Space, random emote key; possession key leaves.", false, false, "ECF_MASKED_CONTROL");
            else RestoreLocalCamera();
        }
    }

    private static void UpdateServerPossessions(NetworkManager manager, StartOfRound round) {
        // Iterates over a copy because Release removes entries from the dictionary.
        foreach (var entry in EnemyByController.ToArray()) {
            var player = FindPlayer(entry.Key);
            var enemy = ResolveEnemy(entry.Value);
            // Control ends if the round is in ship phase, the player is gone or alive, the enemy
            // is unusable, or a remote client has disconnected. The host's own id is exempt from
            // the connected-clients check.
            if (round.inShipPhase || player == null || !player.isPlayerDead || !IsUsable(enemy) || (entry.Key != manager.LocalClientId && !manager.ConnectedClients.ContainsKey(entry.Key))) {
                Release(entry.Key);
                continue;
            }
            // Stale or missing input becomes default: zero movement, yaw 0 and no flags. A client
            // that goes silent for over 0.75 s therefore leaves the enemy standing still rather
            // than repeating its last move.
            if (!Inputs.TryGetValue(entry.Key, out var input) || Time.unscaledTime - input.ReceivedAt > InputTimeout) input = default;
            ApplyMovement(manager, entry.Key, enemy, input);
        }
    }

    /// <summary>
    /// Skips the frame when the agent cannot move or the kill animation flag is set, so control
    /// never interrupts a kill.
    /// </summary>
    private static void ApplyMovement(NetworkManager manager, ulong clientId, MaskedPlayerEnemy enemy, PossessionInput input) {
        if (enemy?.agent == null || !enemy.agent.enabled || !enemy.agent.isOnNavMesh || (InKillAnimationField?.GetValue(enemy) is bool killing && killing)) return;
        var direction = Quaternion.Euler(0f, input.Yaw, 0f) * Vector3.forward;
        var right = Quaternion.Euler(0f, input.Yaw, 0f) * Vector3.right;
        // Keys are turned into world space using the controller's camera yaw. At yaw 90, W gives
        // world +X, and W+D gives a diagonal clamped to length 1.
        var movement = Vector3.ClampMagnitude(direction * input.Movement.y + right * input.Movement.x, 1f);
        bool moving = movement.sqrMagnitude > 0.001f;
        bool crouching = input.Crouch;
        RunningField?.SetValue(enemy, moving);
        SprintingField?.SetValue(enemy, moving && input.Sprint);
        CrouchingField?.SetValue(enemy, crouching);
        // A high acceleration and turn rate, with no stopping distance, make the agent respond at
        // once instead of easing in and out.
        enemy.agent.acceleration = 100f;
        enemy.agent.angularSpeed = 1080f;
        enemy.agent.stoppingDistance = 0f;
        enemy.agent.updateRotation = false;
        var key = enemy.GetInstanceID();
        // The resting base offset is captured once per enemy instance, so jump heights are always
        // added to it and never pile up.
        if (!BaseOffsets.ContainsKey(key)) BaseOffsets[key] = enemy.agent.baseOffset;
        // A new jump starts only when none is in progress. The press is ignored in mid-air.
        if (input.Jump && !Jumps.ContainsKey(key)) Jumps[key] = new JumpState { StartedAt = Time.unscaledTime, Duration = 0.65f };
        float jumpHeight = 0f;
        if (Jumps.TryGetValue(key, out var jump)) {
            float progress = Mathf.Clamp01((Time.unscaledTime - jump.StartedAt) / jump.Duration);
            // A half sine over 0.65 s, peaking at 1.15. At 0.325 s, progress is 0.5, giving the
            // full 1.15; at 0.65 s it is back to 0 and the entry is removed.
            jumpHeight = Mathf.Sin(progress * Mathf.PI) * 1.15f;
            if (progress >= 1f) Jumps.Remove(key);
        }
        enemy.agent.baseOffset = BaseOffsets[key] + jumpHeight;
        // Sprint uses the sprint setting (default 10), and otherwise the walk setting (default
        // 5.5). Crouching halves either one, so a crouched walk at the default is 2.75.
        float speed = input.Sprint ? _sprintSpeed?.Value ?? 10f : _walkSpeed?.Value ?? 5.5f;
        speed = crouching ? speed * 0.5f : speed;
        enemy.agent.speed = speed;
        enemy.agent.isStopped = !moving;
        if (moving) {
            var rotation = Quaternion.LookRotation(movement, Vector3.up);
            // Turns toward the movement direction at up to 1080 degrees per second, then moves the
            // agent directly rather than setting a destination.
            enemy.transform.rotation = Quaternion.RotateTowards(enemy.transform.rotation, rotation, 1080f * Time.deltaTime);
            enemy.agent.Move(movement * speed * Time.deltaTime);
        } else if (enemy.agent.hasPath) {
            enemy.agent.ResetPath();
        }
        ApplyAnimationState(enemy, moving, input.Sprint && moving, crouching);
        // Pose broadcasts are throttled per controller, at the same 0.05 s interval as input.
        if (!NextPoseSend.TryGetValue(clientId, out var nextPose) || Time.unscaledTime >= nextPose) {
            NextPoseSend[clientId] = Time.unscaledTime + InputInterval;
            SendPose(manager, enemy, moving, input.Sprint && moving, crouching, jumpHeight);
        }
    }

    /// <summary>
    /// Sets the enemy's own flags and, where present, both capitalised and lower-case animator
    /// bools. The other peers apply the same call from received poses.
    /// </summary>
    private static void ApplyAnimationState(MaskedPlayerEnemy enemy, bool moving, bool sprinting, bool crouching) {
        if (enemy == null) return;
        RunningField?.SetValue(enemy, moving);
        SprintingField?.SetValue(enemy, sprinting);
        CrouchingField?.SetValue(enemy, crouching);
        var animator = enemy.creatureAnimator;
        if (animator == null) return;
        SetAnimatorBool(animator, "Running", moving);
        SetAnimatorBool(animator, "running", moving);
        SetAnimatorBool(animator, "Sprinting", sprinting);
        SetAnimatorBool(animator, "sprinting", sprinting);
        SetAnimatorBool(animator, "Crouching", crouching);
        SetAnimatorBool(animator, "crouching", crouching);
    }

    private static void SetAnimatorBool(Animator animator, string name, bool value) {
        int hash = Animator.StringToHash(name);
        // Checks for a bool parameter with this name hash first, so animators without it are
        // skipped and nothing else is changed.
        if (animator.parameters.Any(parameter => parameter.nameHash == hash && parameter.type == AnimatorControllerParameterType.Bool)) animator.SetBool(hash, value);
    }

    private static void SendPose(NetworkManager manager, MaskedPlayerEnemy enemy, bool moving, bool sprinting, bool crouching, float jumpHeight) {
        if (manager?.CustomMessagingManager == null || !manager.IsServer || enemy?.NetworkObject == null) return;
        var position = enemy.transform.position;
        // 31 bytes: an 8-byte id, five 4-byte floats (x, y, z, yaw, jump height) and three bools,
        // in the order ReceivePose reads them.
        using var writer = new FastBufferWriter(sizeof(ulong) + sizeof(float) * 5 + sizeof(bool) * 3, Allocator.Temp);
        ulong enemyId = enemy.NetworkObjectId;
        writer.WriteValueSafe(in enemyId);
        writer.WriteValueSafe(in position.x);
        writer.WriteValueSafe(in position.y);
        writer.WriteValueSafe(in position.z);
        float yaw = enemy.transform.eulerAngles.y;
        writer.WriteValueSafe(in yaw);
        writer.WriteValueSafe(in jumpHeight);
        writer.WriteValueSafe(in moving);
        writer.WriteValueSafe(in sprinting);
        writer.WriteValueSafe(in crouching);
        // Sent to every client on an unreliable, sequenced channel. Lost poses are simply replaced
        // by the next one.
        manager.CustomMessagingManager.SendNamedMessageToAll(PoseMessage, writer, NetworkDelivery.UnreliableSequenced);
    }

    private static void ReceivePose(ulong sender, FastBufferReader reader) {
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong enemyId);
        reader.ReadValueSafe(out float x);
        reader.ReadValueSafe(out float y);
        reader.ReadValueSafe(out float z);
        reader.ReadValueSafe(out float yaw);
        reader.ReadValueSafe(out float jumpHeight);
        reader.ReadValueSafe(out bool moving);
        reader.ReadValueSafe(out bool sprinting);
        reader.ReadValueSafe(out bool crouching);
        // The receipt is stamped with this peer's clock so ApplyRemotePoses can expire it after
        // InputTimeout.
        RemotePoses[enemyId] = new RemotePose { Position = new Vector3(x, y, z), Yaw = yaw, JumpHeight = jumpHeight, Moving = moving, Sprinting = sprinting, Crouching = crouching, ReceivedAt = Time.unscaledTime };
    }

    /// <summary>
    /// Used only on peers that are not the server. Iterates over a copy because stale or unusable
    /// entries are removed during the loop.
    /// </summary>
    private static void ApplyRemotePoses() {
        foreach (var entry in RemotePoses.ToArray()) {
            var enemy = ResolveEnemy(entry.Key);
            var pose = entry.Value;
            if (!IsUsable(enemy) || Time.unscaledTime - pose.ReceivedAt > InputTimeout) { RemotePoses.Remove(entry.Key); continue; }
            // Moves 65% of the remaining gap each frame, so the result depends on frame rate. A 1
            // m gap shrinks to 0.35 m after one frame and to about 0.12 m after two.
            enemy.transform.position = Vector3.Lerp(enemy.transform.position, pose.Position, 0.65f);
            enemy.transform.rotation = Quaternion.RotateTowards(enemy.transform.rotation, Quaternion.Euler(0f, pose.Yaw, 0f), 1080f * Time.deltaTime);
            if (enemy.agent != null) {
                int key = enemy.GetInstanceID();
                // The base offset is captured once per instance, as on the server, so the received
                // jump height lifts the model without drifting.
                if (!BaseOffsets.ContainsKey(key)) BaseOffsets[key] = enemy.agent.baseOffset;
                enemy.agent.baseOffset = BaseOffsets[key] + pose.JumpHeight;
                enemy.agent.updateRotation = false;
                // Stops local navigation so it does not pull the enemy away from the received
                // pose.
                if (enemy.agent.enabled && enemy.agent.isOnNavMesh) enemy.agent.isStopped = true;
            }
            ApplyAnimationState(enemy, pose.Moving, pose.Sprinting, pose.Crouching);
        }
    }

    /// <summary>
    /// Runs only on the server. It gives the agent back its own movement, turning and saved offset,
    /// clears the enemy's jump, pose and throttle entries, then unpairs locally and broadcasts the
    /// release so every peer unpairs too.
    /// </summary>
    private static void Release(ulong clientId) {
        if (!EnemyByController.TryGetValue(clientId, out var enemyId)) return;
        var enemy = ResolveEnemy(enemyId);
        if (enemy != null) {
            if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh) {
                enemy.agent.isStopped = false;
                enemy.agent.updateRotation = true;
                var key = enemy.GetInstanceID();
                if (BaseOffsets.TryGetValue(key, out var baseOffset)) enemy.agent.baseOffset = baseOffset;
                BaseOffsets.Remove(key);
                Jumps.Remove(key);
            }
            ApplyAnimationState(enemy, false, false, false);
        }
        RemotePoses.Remove(enemyId);
        NextPoseSend.Remove(clientId);
        SetState(clientId, enemyId, false);
        SendState(clientId, enemyId, false);
    }

    /// <summary>
    /// Copies the keys first because each Release removes its entry.
    /// </summary>
    private static void ReleaseAll() { foreach (var client in EnemyByController.Keys.ToArray()) Release(client); }


    /// <summary>
    /// Order of choice: the player's redirect target if it is usable and free. Next, a free enemy
    /// linked to the player, nearest to the dead body; with no body all distances are 0, so the
    /// first found wins. Last, any free enemy at all.
    /// </summary>
    private static MaskedPlayerEnemy FindLocalCandidate(PlayerControllerB player) {
        if (player?.redirectToEnemy is MaskedPlayerEnemy redirected && IsUsable(redirected) && redirected.NetworkObject != null && !ControllerByEnemy.ContainsKey(redirected.NetworkObjectId)) return redirected;
        var enemies = UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>().Where(enemy => IsUsable(enemy) && enemy.NetworkObject != null && !ControllerByEnemy.ContainsKey(enemy.NetworkObjectId)).ToArray();
        var linked = enemies.Where(enemy => BelongsToPlayer(enemy, player)).OrderBy(enemy => player.deadBody == null ? 0f : Vector3.SqrMagnitude(enemy.transform.position - player.deadBody.transform.position)).FirstOrDefault();
        if (linked != null) return linked;
        // false sorts before true, so enemies for which isOutside differs from the player's
        // isInsideFactory come first. For example, a player outside prefers an outside enemy, and
        // then the nearest one to the player's own transform.
        return enemies.OrderBy(enemy => enemy.isOutside == player.isInsideFactory).ThenBy(enemy => Vector3.SqrMagnitude(enemy.transform.position - player.transform.position)).FirstOrDefault();
    }

    private static PlayerControllerB FindPlayer(ulong clientId) {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return null;
        // A player matches on actual client id, on network owner, or on the round's
        // client-to-index table pointing at this player's slot.
        return players.FirstOrDefault(player => player != null && (player.actualClientId == clientId || player.NetworkObject?.OwnerClientId == clientId || (StartOfRound.Instance.ClientPlayerList != null && StartOfRound.Instance.ClientPlayerList.TryGetValue(clientId, out int index) && index >= 0 && index < players.Length && players[index] == player)));
    }

    /// <summary>
    /// Direct links are checked first. After that comes the mimicked player's ids, then the two
    /// objects' network owners. An unknown owner becomes ulong.MaxValue and is never treated as a
    /// match.
    /// </summary>
    private static bool BelongsToPlayer(MaskedPlayerEnemy enemy, PlayerControllerB player) {
        if (enemy == null || player == null) return false;
        if (player.redirectToEnemy == enemy || enemy.mimickingPlayer == player) return true;
        var mimicked = enemy.mimickingPlayer;
        if (mimicked == null) return false;
        if (mimicked.playerClientId == player.playerClientId || mimicked.actualClientId == player.actualClientId) return true;
        ulong mimicOwner = mimicked.NetworkObject?.OwnerClientId ?? ulong.MaxValue;
        ulong playerOwner = player.NetworkObject?.OwnerClientId ?? ulong.MaxValue;
        return mimicOwner != ulong.MaxValue && mimicOwner == playerOwner;
    }

    private static void LogCandidateState(PlayerControllerB player) {
        try {
            // Diagnostic only. Any error while building the list is swallowed, so a failed lookup
            // never breaks Update.
            string state = string.Join("; ", UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>().Select(enemy => $"net={enemy.NetworkObjectId}, alive={!enemy.isEnemyDead}, mimic={enemy.mimickingPlayer?.playerUsername ?? "null"}, redirect={player?.redirectToEnemy == enemy}"));
            _logger?.LogWarning($"Masked possession found no matching enemy for {player?.playerUsername ?? "unknown"}. Available: {state}");
        } catch { }
    }

    /// <summary>
    /// Returns null when the id is not among spawned objects, or when that object has no
    /// MaskedPlayerEnemy component.
    /// </summary>
    private static MaskedPlayerEnemy ResolveEnemy(ulong networkId) {
        var manager = NetworkManager.Singleton;
        if (manager?.SpawnManager?.SpawnedObjects != null && manager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out var networkObject)) return networkObject == null ? null : networkObject.GetComponent<MaskedPlayerEnemy>();
        return null;
    }

    /// <summary>
    /// Usable means alive, active in the hierarchy and network-spawned. Every control path checks
    /// this before touching the enemy.
    /// </summary>
    private static bool IsUsable(MaskedPlayerEnemy enemy) => enemy != null && !enemy.isEnemyDead && enemy.gameObject.activeInHierarchy && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned;

    /// <summary>
    /// Uses the mirrored map, so it gives the same answer on every peer that has received the state
    /// message.
    /// </summary>
    internal static bool IsControlled(MaskedPlayerEnemy enemy) => enemy?.NetworkObject != null && ControllerByEnemy.ContainsKey(enemy.NetworkObjectId);

    /// <summary>
    /// Safe to call every frame. Restoring the external camera does nothing unless a snapshot was
    /// taken.
    /// </summary>
    private static void RestoreLocalCamera() {
        var round = StartOfRound.Instance;
        if (round != null) round.overrideSpectateCamera = false;
        RestorePoltergeistCamera();
        _cameraInitialized = false;
    }

    /// <summary>
    /// The two types are looked up once and cached. The first call after a restore saves the
    /// external camera's enabled flag and two static flags. Every call then disables the camera and
    /// forces vanillaMode on and camControllerActive off, so the two cameras do not fight.
    /// </summary>
    private static void DisablePoltergeistCamera() {
        try {
            _poltergeistControllerType ??= AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Poltergeist.SpectatorCamController", false)).FirstOrDefault(type => type != null);
            _poltergeistPatchesType ??= AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Poltergeist.Patches", false)).FirstOrDefault(type => type != null);
            if (_poltergeistControllerType == null) return;
            var instance = AccessTools.Field(_poltergeistControllerType, "instance")?.GetValue(null);
            if (!_poltergeistStateCaptured) {
                _poltergeistStateCaptured = true;
                _poltergeistWasEnabled = instance is Behaviour behavior && behavior.enabled;
                _poltergeistWasVanilla = AccessTools.Field(_poltergeistPatchesType, "vanillaMode")?.GetValue(null) is bool vanilla && vanilla;
                _poltergeistWasActive = AccessTools.Field(_poltergeistPatchesType, "camControllerActive")?.GetValue(null) is bool active && active;
            }
            if (instance is Behaviour enabledBehaviour && enabledBehaviour.enabled) AccessTools.Method(_poltergeistControllerType, "DisableCam")?.Invoke(instance, null);
            AccessTools.Field(_poltergeistPatchesType, "vanillaMode")?.SetValue(null, true);
            AccessTools.Field(_poltergeistPatchesType, "camControllerActive")?.SetValue(null, false);
        } catch { }
    }

    /// <summary>
    /// Puts back the saved flags. If the camera was enabled before and is now disabled, it calls
    /// EnableCam and applies the saved flags again so they end at their saved values. The snapshot
    /// is always cleared so the next possession captures a fresh one.
    /// </summary>
    private static void RestorePoltergeistCamera() {
        if (!_poltergeistStateCaptured) return;
        try {
            var instance = AccessTools.Field(_poltergeistControllerType, "instance")?.GetValue(null);
            AccessTools.Field(_poltergeistPatchesType, "vanillaMode")?.SetValue(null, _poltergeistWasVanilla);
            AccessTools.Field(_poltergeistPatchesType, "camControllerActive")?.SetValue(null, _poltergeistWasActive);
            if (_poltergeistWasEnabled && instance is Behaviour behavior && !behavior.enabled) {
                AccessTools.Method(_poltergeistControllerType, "EnableCam")?.Invoke(instance, null);
                AccessTools.Field(_poltergeistPatchesType, "vanillaMode")?.SetValue(null, _poltergeistWasVanilla);
                AccessTools.Field(_poltergeistPatchesType, "camControllerActive")?.SetValue(null, _poltergeistWasActive);
            }
        } catch (Exception exception) {
            _logger?.LogWarning("Could not restore Poltergeist camera after Masked control: " + exception.GetBaseException().Message);
        } finally {
            _poltergeistStateCaptured = false;
        }
    }

    /// <summary>
    /// Movement has x for strafe and y for forward. Yaw is the controller's camera yaw in degrees,
    /// and ReceivedAt is the receiving side's unscaled time.
    /// </summary>
    private struct PossessionInput {
        internal Vector2 Movement;
        internal float Yaw;
        internal bool Sprint;
        internal bool Crouch;
        internal bool Jump;
        internal float ReceivedAt;
    }

    /// <summary>
    /// Timing for one jump arc, keyed by enemy instance id in Jumps.
    /// </summary>
    private struct JumpState {
        internal float StartedAt;
        internal float Duration;
    }

    /// <summary>
    /// The last server pose for an enemy, as seen on a client. ReceivedAt is used to expire it.
    /// </summary>
    private struct RemotePose {
        internal Vector3 Position;
        internal float Yaw;
        internal float JumpHeight;
        internal bool Moving;
        internal bool Sprinting;
        internal bool Crouching;
        internal float ReceivedAt;
    }

    private static ManualLogSource _logger;
    private static ConfigEntry<KeyboardShortcut> _possessionKey;
    private static ConfigEntry<KeyboardShortcut> _emoteKey;
    private static ConfigEntry<float> _walkSpeed;
    private static ConfigEntry<float> _sprintSpeed;
    private static CustomMessagingManager _messaging;
    /// <summary>
    /// Controller client id mapped to enemy network id. SetState keeps this and the next map as
    /// exact inverses.
    /// </summary>
    private static readonly Dictionary<ulong, ulong> EnemyByController = new Dictionary<ulong, ulong>();
    private static readonly Dictionary<ulong, ulong> ControllerByEnemy = new Dictionary<ulong, ulong>();
    /// <summary>
    /// The latest input for each controlling client. It is filled by ReceiveInput, or directly by a
    /// host's SendInput.
    /// </summary>
    private static readonly Dictionary<ulong, PossessionInput> Inputs = new Dictionary<ulong, PossessionInput>();
    /// <summary>
    /// Keyed by Unity instance id rather than network id, because these track local agent state.
    /// </summary>
    private static readonly Dictionary<int, JumpState> Jumps = new Dictionary<int, JumpState>();
    private static readonly Dictionary<int, float> BaseOffsets = new Dictionary<int, float>();
    /// <summary>
    /// The next time each controller's pose may be broadcast.
    /// </summary>
    private static readonly Dictionary<ulong, float> NextPoseSend = new Dictionary<ulong, float>();
    private static readonly Dictionary<ulong, RemotePose> RemotePoses = new Dictionary<ulong, RemotePose>();
    /// <summary>
    /// ulong.MaxValue means this peer controls nothing.
    /// </summary>
    private static ulong _localEnemyId = ulong.MaxValue;
    private static float _nextInputSend;
    private static float _cameraYaw;
    private static float _cameraPitch = 12f;
    private static bool _cameraInitialized;
    /// <summary>
    /// Private fields looked up by name. Any of them may be null, and every use goes through ?. so
    /// a missing field is skipped.
    /// </summary>
    private static readonly FieldInfo InKillAnimationField = AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation");
    private static readonly FieldInfo RunningField = AccessTools.Field(typeof(MaskedPlayerEnemy), "running");
    private static readonly FieldInfo SprintingField = AccessTools.Field(typeof(MaskedPlayerEnemy), "sprinting");
    private static readonly FieldInfo CrouchingField = AccessTools.Field(typeof(MaskedPlayerEnemy), "crouching");
    private static Type _poltergeistControllerType;
    private static Type _poltergeistPatchesType;
    /// <summary>
    /// True between the first DisablePoltergeistCamera call of a possession and the next restore.
    /// </summary>
    private static bool _poltergeistStateCaptured;
    private static bool _poltergeistWasEnabled;
    private static bool _poltergeistWasVanilla;
    private static bool _poltergeistWasActive;
    /// <summary>
    /// Set on any Space press and consumed by the next input send.
    /// </summary>
    private static bool _pendingJump;
}
