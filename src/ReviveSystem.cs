/*
 * Runs a host-coordinated revive feature. A per-frame Update builds a record and floating
 * countdown marker for each dead player's body, and lets a living player hold a key near a
 * revivable body to bring that player back. Clients send requests, hold progress and teleport
 * forfeits to the server as named messages; the server checks each request, counts it and
 * broadcasts the result, and every peer then restores the player through ApplyRevive. Static
 * dictionaries and sets hold the per-day revive state and are cleared by the start-of-day and
 * disconnect hooks. Harmony hooks cover teleporter confirmation, a /unstuck chat command, deaths
 * after revival and the vanilla end-of-round revive.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.Netcode;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using TMPro;
using GameNetcodeStuff;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// All state lives in static fields, so one shared set of body records and revive counts exists
    /// per game process, and Initialize must run before Update does anything.
    /// </summary>
    static class ReviveSystem
    {
        /// <summary>
        /// Names of the five custom named messages; sender and receiver must use the same strings,
        /// and EnsureMessaging registers one handler for each.
        /// </summary>
        const string RequestMessage = "ECF_Revive_Request";
        const string CompleteMessage = "ECF_Revive_Complete";
        const string ForfeitMessage = "ECF_Revive_Forfeit";
        const string ProgressRequestMessage = "ECF_Revive_Progress_Request";
        const string ProgressSyncMessage = "ECF_Revive_Progress_Sync";
        /// <summary>
        /// Radius in world units around a body's marker position within which the local player may
        /// start holding; the server allows 2 extra units on top of this.
        /// </summary>
        const float ReviveDistance = 2.75f;
        static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Revives allowed per body id per day; a body whose count in UsedRevives has reached this
        /// value is shown as unavailable.
        /// </summary>
        static ConfigEntry<int> _revivesPerPlayer;
        /// <summary>
        /// Seconds after the body is first seen during which it can be revived; zero or less means
        /// no time limit.
        /// </summary>
        static ConfigEntry<float> _timeLimit;
        static ConfigEntry<float> _holdTime;
        static ConfigEntry<KeyboardShortcut> _reviveKey;
        static ConfigEntry<int> _health;
        static ConfigEntry<bool> _requireShip;
        static ConfigEntry<bool> _confirmTeleport;
        static ConfigEntry<bool> _resetPoltergeist;
        static ManualLogSource _logger;
        /// <summary>
        /// Body records keyed by DeadBodyInfo.playerObjectId, which ApplyRevive also uses as the
        /// index into allPlayerScripts.
        /// </summary>
        static readonly Dictionary<int, BodyRecord> Bodies = new Dictionary<int, BodyRecord>();
        /// <summary>
        /// Count of revives granted per body id this day; the server raises it in AcceptRevive and
        /// each client raises it when the completion message arrives.
        /// </summary>
        static readonly Dictionary<int, int> UsedRevives = new Dictionary<int, int>();
        /// <summary>
        /// Player slots revived at least once this day; this drives the recovery upkeep and the
        /// living-player recount after a later death.
        /// </summary>
        static readonly HashSet<int> RevivedPlayersThisDay = new HashSet<int>();
        /// <summary>
        /// Slots whose network-id repair has already been logged, so the warning appears once per
        /// slot rather than every frame.
        /// </summary>
        static readonly HashSet<int> LoggedIdentityRepairs = new HashSet<int>();
        /// <summary>
        /// Body ids whose revive was given up by confirming a teleport; membership makes a body
        /// unrevivable until the day resets.
        /// </summary>
        static readonly HashSet<int> ForfeitedBodies = new HashSet<int>();
        /// <summary>
        /// Body id waiting for a second teleporter press, or -1 when no confirmation is pending.
        /// </summary>
        static int _pendingTeleportBody = -1;
        /// <summary>
        /// Netcode's RPC execution stage field, read by TeleporterPrefix to tell a local button
        /// press apart from the RPC-side call of the same method.
        /// </summary>
        static readonly FieldInfo RpcStageField = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        static readonly FieldInfo CameraDisabledField = AccessTools.Field(typeof(PlayerControllerB), "isCameraDisabled");
        /// <summary>
        /// Starts true so that the first frame outside ship phase runs StartGamePostfix and clears
        /// state left over from a previous day.
        /// </summary>
        static bool _wasInShipPhase = true;
        /// <summary>
        /// The messaging manager whose handlers are registered; compared by reference so a new
        /// network session triggers re-registration.
        /// </summary>
        static CustomMessagingManager _messaging;
        static float _nextScan;
        static float _pendingTeleportUntil, _nextUnstuckAllowed;
        /// <summary>
        /// Body id the local player is currently holding the revive key on, or -1 when not holding.
        /// </summary>
        static int _heldBody = -1;
        /// <summary>
        /// Seconds the key has been held on _heldBody, and the earliest time the next revive
        /// request may be sent.
        /// </summary>
        static float _heldFor, _nextReviveRequest;
        static PlayerControllerB _localRecoveryPlayer;
        /// <summary>
        /// Time windows for the post-revive upkeep: presentation is reapplied until
        /// _localRecoveryUntil, and culling until _cullingRecoveryUntil, each throttled by its
        /// matching _next field.
        /// </summary>
        static float _localRecoveryUntil, _nextLocalRecovery, _nextCullingRecovery, _cullingRecoveryUntil;
        static bool _localWasInsideFactory;
        /// <summary>
        /// Throttle for hold-progress messages, which are sent at most about every 0.12 seconds.
        /// </summary>
        static float _nextProgressSend;
        /// <summary>
        /// True only while this code has taken over the HUD hold-interaction bar, so
        /// HideHudProgress leaves the bar alone when other code is using it.
        /// </summary>
        static bool _usingHudProgress;
        /// <summary>
        /// Latest hold progress per body id, received from the server or applied locally, used to
        /// show who is reviving a body.
        /// </summary>
        static readonly Dictionary<int, RemoteProgress> Progress = new Dictionary<int, RemoteProgress>();
        /// <summary>
        /// Private fields of the culling controller that RestoreInteriorCulling clears and marks
        /// dirty through reflection.
        /// </summary>
        static readonly FieldInfo CullingCurrentTileField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "currentTile");
        static readonly FieldInfo CullingDirtyField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "dirty");

        /// <summary>
        /// Per-body data: the ragdoll, the time it was first recorded, the marker objects, and
        /// flags read when the marker is drawn and when the body's attachment is released.
        /// </summary>
        sealed class BodyRecord
        {
            internal DeadBodyInfo Body;
            /// <summary>
            /// Taken from realtimeSinceStartup when the record is created, so the time limit counts
            /// from when the body was first seen by a scan, not from the exact moment of death.
            /// </summary>
            internal float DeathTime;
            internal GameObject Marker;
            internal TextMeshPro Label;
            internal LineRenderer Symbol;
            internal bool Available;
            /// <summary>
            /// Phase offset for the marker's bob, so markers of different bodies do not move in
            /// step.
            /// </summary>
            internal float BobOffset;
            /// <summary>
            /// Set once the attachment release has been logged, so the info line is written only
            /// once per record.
            /// </summary>
            internal bool AttachmentReleased;
        }

        /// <summary>
        /// One hold-progress entry: the helper's player slot, a fill amount from 0 to 1, and an
        /// expiry time 0.6 seconds after it was received.
        /// </summary>
        sealed class RemoteProgress
        {
            internal int HelperSlot;
            internal float Amount;
            internal float Expires;
        }

        /// <summary>
        /// Stores the config entries and logger; until this has run, Update returns at once because
        /// _enabled is null.
        /// </summary>
        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> revivesPerPlayer, ConfigEntry<float> timeLimit, ConfigEntry<float> holdTime, ConfigEntry<KeyboardShortcut> reviveKey, ConfigEntry<int> health, ConfigEntry<bool> requireShip, ConfigEntry<bool> confirmTeleport, ConfigEntry<bool> resetPoltergeist, ManualLogSource logger)
        {
            _enabled = enabled;
            _revivesPerPlayer = revivesPerPlayer;
            _timeLimit = timeLimit;
            _holdTime = holdTime;
            _reviveKey = reviveKey;
            _health = health;
            _requireShip = requireShip;
            _confirmTeleport = confirmTeleport;
            _resetPoltergeist = resetPoltergeist;
            _logger = logger;
        }

        /// <summary>
        /// True only when the local player is alive and their slot is in RevivedPlayersThisDay.
        /// </summary>
        internal static bool IsLocalRevivedAndAlive()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (round?.allPlayerScripts == null || local == null || local.isPlayerDead)
            {
                return false;
            }

            // IndexOf returns -1 when the local controller is not in the list, which makes the
            // result false.
            int slot = Array.IndexOf(round.allPlayerScripts, local);
            return slot >= 0 && RevivedPlayersThisDay.Contains(slot);
        }

        /// <summary>
        /// Per-frame driver. Each frame it keeps network ids and local presentation in order and
        /// moves markers; markers are cleared in ship phase, and the first frame after ship phase
        /// resets the day. Body records are rebuilt every 0.25 seconds, and the revive key is read
        /// last.
        /// </summary>
        internal static void Update()
        {
            if (_enabled == null)
            {
                return;
            }
            // Runs before the enabled check so that message handlers stay registered while the
            // feature is switched off.
            EnsureMessaging();
            if (!_enabled.Value)
            {
                // Switching the feature off mid-hold cancels the hold and tells others it stopped.
                ResetHeldRevive();
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }

            MaintainPlayerNetworkIdentities(round);
            MaintainLocalRevivePresentation(round);
            // Marker positions update every frame so the bob animation and camera-facing rotation
            // stay smooth, while the heavier refresh below runs only on the scan interval.
            foreach (BodyRecord body in Bodies.Values)
            {
                UpdateMarkerTransform(body);
            }
            if (round.inShipPhase)
            {
                _wasInShipPhase = true;
                ClearBodyMarkers();
                ResetHeldRevive();
                return;
            }
            // Runs once on the transition out of ship phase; StartGamePostfix sets _wasInShipPhase
            // back to false.
            if (_wasInShipPhase)
            {
                _wasInShipPhase = false;
                StartGamePostfix();
            }

            // Scans every 0.25 seconds of real time; with a 0.25 interval, a body appears within
            // roughly a quarter second of being found.
            if (Time.realtimeSinceStartup >= _nextScan)
            {
                _nextScan = Time.realtimeSinceStartup + 0.25f;
                foreach (PlayerControllerB player in round.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
                {
                    if (player != null && player.isPlayerDead && player.deadBody != null)
                    {
                        int bodyId = player.deadBody.playerObjectId;
                        // A body linked to a living masked enemy gets no revive marker, and an
                        // existing record for it is removed.
                        if (MaskedBodyPatch.HasLivingMaskedForPlayer(player))
                        {
                            RemoveRecord(bodyId);
                        }
                        else if (!Bodies.ContainsKey(bodyId))
                        {
                            Bodies[bodyId] = CreateBodyRecord(player.deadBody);
                        }
                    }
                }
                // Keys are copied to an array because RemoveRecord changes the dictionary inside
                // the loop.
                foreach (int id in Bodies.Keys.ToArray())
                {
                    BodyRecord record = Bodies[id];
                    // A record is dropped once its body is gone or its player is no longer dead,
                    // which also covers players revived by other means.
                    if (record.Body == null || record.Body.playerScript == null || !record.Body.playerScript.isPlayerDead)
                    {
                        RemoveRecord(id);
                    }
                    else
                    {
                        RefreshRecord(record);
                        EnsureCarryableBody(record);
                    }
                }
            }
            UpdateReviveKey();
        }

        /// <summary>
        /// Clears all per-day state: markers, revive counts, revived slots, forfeits, progress, and
        /// the state kept by the other patch classes. It is called as a postfix and also from
        /// Update on the first frame outside ship phase.
        /// </summary>
        public static void StartGamePostfix()
        {
            ClearBodyMarkers();
            UsedRevives.Clear();
            RevivedPlayersThisDay.Clear();
            LoggedIdentityRepairs.Clear();
            ForfeitedBodies.Clear();
            Progress.Clear();
            Scp999PurchaseSystem.ResetRoute();
            MaskedBodyPatch.Reset();
            ScaryCooldownPatch.Reset();
            _pendingTeleportBody = -1;
            ResetHeldRevive();
            _wasInShipPhase = false;
        }

        /// <summary>
        /// Clears session state and unregisters message handlers. _wasInShipPhase is set back to
        /// true, so the next day in a new session resets again.
        /// </summary>
        public static void DisconnectPostfix()
        {
            ClearBodyMarkers();
            UsedRevives.Clear();
            RevivedPlayersThisDay.Clear();
            ForfeitedBodies.Clear();
            Progress.Clear();
            ScaryCooldownPatch.Reset();
            UnregisterMessaging();
            _wasInShipPhase = true;
            ResetHeldRevive();
        }

        /// <summary>
        /// Harmony prefix for the teleporter: returning false skips the original teleport. When the
        /// mapped player's body is still revivable, the first press only shows a warning, and a
        /// second press on the same body within 5 seconds forfeits the revive and lets the teleport
        /// go ahead.
        /// </summary>
        public static bool TeleporterPrefix(ShipTeleporter __instance)
        {
            if (_enabled == null || !_enabled.Value || _confirmTeleport == null || !_confirmTeleport.Value)
            {
                return true;
            }

            // The inverse teleporter and a missing instance are passed straight through; only the
            // normal teleporter asks for confirmation.
            if (__instance == null || __instance.isInverseTeleporter)
            {
                return true;
            }
            // A nonzero execution stage means this call is the RPC side of the method rather than
            // the press on this machine, so it is let through and the prompt is not shown twice.
            if (RpcStageField != null && Convert.ToInt32(RpcStageField.GetValue(__instance)) != 0)
            {
                return true;
            }

            PlayerControllerB player = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null ? StartOfRound.Instance.mapScreen.targetedPlayer : null;
            if (player == null || !player.isPlayerDead || player.deadBody == null)
            {
                return true;
            }

            int bodyId = player.deadBody.playerObjectId;
            if (!IsLocallyRevivable(bodyId))
            {
                return true;
            }
            float now = Time.realtimeSinceStartup;
            // A fresh prompt starts when a different body is targeted or the earlier 5-second
            // window has passed; for example, a press 6 seconds after the first one prompts again
            // instead of teleporting.
            if (_pendingTeleportBody != bodyId || now > _pendingTeleportUntil)
            {
                _pendingTeleportBody = bodyId;
                _pendingTeleportUntil = now + 5f;
                HUDManager.Instance?.DisplayTip("Revive still possible", "Teleporting this body will prevent revival. Press the teleporter again within 5 seconds to confirm.", true, false, "ECF_REVVIVE_TELEPORT_WARNING");
                return false;
            }
            // The second press clears the pending state before forfeiting, so a third press starts
            // a new confirmation cycle.
            _pendingTeleportBody = -1;
            Forfeit(bodyId);
            return true;
        }

        /// <summary>
        /// Harmony prefix on chat submit that handles the command "/unstuck", matched
        /// case-insensitively after trimming. It clears the chat field, then moves a living local
        /// owner to the main entrance, at most once every 20 seconds.
        /// </summary>
        public static void ChatSubmitPrefix(HUDManager __instance)
        {
            try
            {
                if (__instance?.chatTextField == null || !string.Equals(__instance.chatTextField.text?.Trim(), "/unstuck", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The text is cleared before the later checks, so a rejected command still never
                // reaches the chat.
                __instance.chatTextField.text = string.Empty;
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null || player.isPlayerDead || !player.IsOwner)
                {
                    return;
                }
                if (Time.realtimeSinceStartup < _nextUnstuckAllowed)
                {
                    // Rounded up so the wait never shows as 0; with 12.3 seconds left the tip
                    // reads 13s.
                    int remaining = Mathf.CeilToInt(_nextUnstuckAllowed - Time.realtimeSinceStartup);
                    __instance.DisplayTip("Unstuck", string.Format("Wait {0}s before using /unstuck again.", remaining), false, false, "ECF_UNSTUCK_COOLDOWN");
                    return;
                }
                if (RoundManager.Instance == null)
                {
                    return;
                }
                Vector3 entrance = RoundManager.FindMainEntrancePosition(true, !player.isInsideFactory);
                // A zero vector from FindMainEntrancePosition is taken to mean the entrance is not
                // placed yet, and the player is not moved.
                if (entrance == Vector3.zero)
                {
                    __instance.DisplayTip("Unstuck failed", "The main entrance is not ready yet.", true, false, "ECF_UNSTUCK_FAILED");
                    return;
                }
                // Lifted by 0.35 units so the player lands above the entrance point rather than on
                // it.
                Vector3 destination = entrance + Vector3.up * 0.35f;
                player.TeleportPlayer(destination, false, 0f, false, true);
                // Match vanilla's follow-up position RPC so other machines do not snap back to stale data.
                player.serverPlayerPosition = destination;
                // Found by name through reflection; when the method is absent the null-conditional
                // skips the call, and only the local teleport and serverPlayerPosition take
                // effect.
                AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerPositionRpc")?.Invoke(player, new object[] { destination, false, false, false, true });
                // The cooldown is set only after a teleport, so failed attempts do not start it.
                _nextUnstuckAllowed = Time.realtimeSinceStartup + 20f;
                __instance.DisplayTip("Unstuck", "Moved you to the main entrance.", false, false, "ECF_UNSTUCK_OK");
                _logger?.LogInfo("Used /unstuck for local player at " + destination + ".");
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not execute /unstuck: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds a record for a newly found body together with its world-space marker: a parent
        /// object holding a countdown label and a three-point chevron line. If building the marker
        /// throws, the record is still returned, without a marker and with Available left false.
        /// </summary>
        static BodyRecord CreateBodyRecord(DeadBodyInfo body)
        {
            BodyRecord record = new BodyRecord { Body = body, DeathTime = Time.realtimeSinceStartup };
            try
            {
                GameObject marker = new GameObject("ECF Revive Marker");
                // Layer 9 is assigned to the marker root only; the label and arrow children keep
                // their default layer.
                marker.layer = 9;
                GameObject labelObject = new GameObject("ECF Revive Countdown");
                labelObject.transform.SetParent(marker.transform, false);
                labelObject.transform.localPosition = Vector3.up * 0.2f;
                TextMeshPro label = labelObject.AddComponent<TextMeshPro>();
                label.alignment = TextAlignmentOptions.Center;
                label.fontSize = 2.2f;
                label.color = new Color(0.30f, 1f, 0.45f, 1f);
                label.enableWordWrapping = false;
                label.rectTransform.sizeDelta = new Vector2(6f, 2f);
                GameObject symbolObject = new GameObject("ECF Revive Arrow");
                symbolObject.transform.SetParent(marker.transform, false);
                symbolObject.transform.localPosition = Vector3.down * 0.22f;
                LineRenderer symbol = symbolObject.AddComponent<LineRenderer>();
                symbol.useWorldSpace = false;
                symbol.positionCount = 3;
                // Three points draw a downward chevron pointing at the body; UpdateMarkerSymbol
                // redraws the same shape when the body is available.
                symbol.SetPositions(new Vector3[] { new Vector3(-0.18f, 0.12f, 0f), new Vector3(0f, -0.12f, 0f), new Vector3(0.18f, 0.12f, 0f) });
                symbol.startWidth = 0.055f;
                symbol.endWidth = 0.055f;
                symbol.startColor = new Color(0.30f, 1f, 0.45f, 1f);
                symbol.endColor = symbol.startColor;
                // Falls back to a second built-in shader; if neither is found the line keeps its
                // default material and only the vertex colours apply.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    symbol.material = new Material(shader) { color = symbol.startColor };
                }
                record.Marker = marker;
                record.Label = label;
                record.Symbol = symbol;
                record.Available = true;
                // The offset depends only on the body id, so body 2 gets 1.46 radians of phase and
                // keeps it for the record's whole life.
                record.BobOffset = body.playerObjectId * 0.73f;
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not create a revive marker: " + exception.Message);
            }
            return record;
        }

        /// <summary>
        /// Recomputes availability and the label text for one record on each scan, then updates the
        /// symbol and tries to release any enemy attachment. Availability needs revives left, no
        /// forfeit and time remaining.
        /// </summary>
        static void RefreshRecord(BodyRecord record)
        {
            int id = record.Body.playerObjectId;
            // With a 60-second limit and a body recorded 20 seconds ago, remaining is 40; a limit
            // of zero or less gives infinity, which shows as "REVIVE READY".
            float remaining = _timeLimit.Value <= 0f ? float.PositiveInfinity : _timeLimit.Value - (Time.realtimeSinceStartup - record.DeathTime);
            bool available = GetUsed(id) < _revivesPerPlayer.Value && !ForfeitedBodies.Contains(id) && remaining > 0f;
            record.Available = available;
            bool inside = !_requireShip.Value || IsBodyInsideShip(record.Body);
            bool held = record.Body.grabBodyObject != null && record.Body.grabBodyObject.isHeld;
            UpdateMarkerTransform(record);
            if (record.Label != null)
            {
                // Minutes and seconds come from the rounded-up remaining time: 83.4 seconds
                // becomes 84, shown as "REVIVE 01:24".
                string time = float.IsPositiveInfinity(remaining) ? "REVIVE READY" : string.Format("REVIVE {0:00}:{1:00}", Mathf.CeilToInt(Mathf.Max(0f, remaining)) / 60, Mathf.CeilToInt(Mathf.Max(0f, remaining)) % 60);
                RemoteProgress remote;
                // Progress that has not expired replaces the countdown line, so other players see
                // who is reviving and how far along they are, for example 0.5 shown as 50%.
                if (Progress.TryGetValue(id, out remote) && remote.Expires >= Time.realtimeSinceStartup)
                {
                    int percent = Mathf.RoundToInt(remote.Amount * 100f);
                    // The helper's username is looked up only when the slot is inside the player
                    // array; otherwise the name is null and GetSafeHelperName chooses what is
                    // shown.
                    string name = remote.HelperSlot >= 0 && StartOfRound.Instance?.allPlayerScripts != null && remote.HelperSlot < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[remote.HelperSlot]?.playerUsername : null;
                    name = GetSafeHelperName(name, remote.HelperSlot);
                    time = string.Format("REVIVING{0}  {1}%", string.IsNullOrWhiteSpace(name) ? string.Empty : " BY " + name, percent);
                }
                // Checks are in priority order: unavailable wins over every other state, then a
                // body outside the ship when the ship is required, then a body being carried.
                record.Label.text = !available ? "REVIVE UNAVAILABLE" : !inside ? time + "\nBRING BODY INSIDE SHIP" : held ? time + "\nPUT BODY DOWN" : time;
                record.Label.color = available ? new Color(0.30f, 1f, 0.45f, 1f) : Color.red;
            }
            UpdateMarkerSymbol(record, available);
            ReleaseBodyAttachment(record);
        }


        /// <summary>
        /// Places the marker 0.75 units above the highest body part and turns it toward the main
        /// camera so the label stays readable; only available markers bob, by up to 0.08 units.
        /// </summary>
        static void UpdateMarkerTransform(BodyRecord record)
        {
            if (record?.Marker == null || record.Body == null)
            {
                return;
            }

            Vector3 markerPosition = GetBodyMarkerPosition(record.Body);
            markerPosition.y += 0.75f;
            if (record.Available)
            {
                markerPosition.y += Mathf.Sin(Time.realtimeSinceStartup * 2.5f + record.BobOffset) * 0.08f;
            }
            record.Marker.transform.position = markerPosition;

            if (Camera.main != null)
            {
                // Looking along the direction from the camera to the marker faces the text's
                // readable side toward the viewer.
                record.Marker.transform.rotation = Quaternion.LookRotation(record.Marker.transform.position - Camera.main.transform.position, Vector3.up);
            }
        }

        /// <summary>
        /// Removes every character outside printable ASCII (space through tilde) and trims. An
        /// empty result falls back to a one-based slot label, so slot 2 becomes "PLAYER 3", or to
        /// an empty string when the slot is negative.
        /// </summary>
        static string GetSafeHelperName(string value, int slot)
        {
            string safe = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"[^\u0020-\u007E]", string.Empty).Trim();
            return safe.Length > 0 ? safe : slot >= 0 ? string.Format("PLAYER {0}", slot + 1) : string.Empty;
        }

        /// <summary>
        /// Colours the symbol green when available and red otherwise. It redraws a three-point
        /// chevron for available bodies and a five-point cross for unavailable ones.
        /// </summary>
        static void UpdateMarkerSymbol(BodyRecord record, bool available)
        {
            LineRenderer symbol = record?.Symbol;
            if (symbol == null)
            {
                return;
            }

            Color colour = available ? new Color(0.30f, 1f, 0.45f, 1f) : Color.red;
            symbol.startColor = colour;
            symbol.endColor = colour;
            if (symbol.material != null)
            {
                symbol.material.color = colour;
            }
            if (available)
            {
                symbol.positionCount = 3;
                symbol.SetPositions(new Vector3[] { new Vector3(-0.18f, 0.12f, 0f), new Vector3(0f, -0.12f, 0f), new Vector3(0.18f, 0.12f, 0f) });
            }
            else
            {
                symbol.positionCount = 5;
                // The cross runs along one diagonal, back through the centre, then along the other
                // diagonal, so a single line strip draws both strokes.
                symbol.SetPositions(new Vector3[] { new Vector3(-0.17f, 0.17f, 0f), new Vector3(0.17f, -0.17f, 0f), Vector3.zero, new Vector3(-0.17f, -0.17f, 0f), new Vector3(0.17f, 0.17f, 0f) });
            }
        }

        /// <summary>
        /// Takes the average of all valid body-part positions for x and z and the highest part for
        /// y. Parts at heights 0.2, 0.6 and 1.0 give a point at height 1.0 above their average
        /// position.
        /// </summary>
        static Vector3 GetBodyMarkerPosition(DeadBodyInfo body)
        {
            if (body == null)
            {
                return Vector3.zero;
            }

            Rigidbody[] parts = body.bodyParts;
            if (parts == null || parts.Length == 0)
            {
                return body.transform.position;
            }

            Vector3 centre = Vector3.zero;
            float top = float.NegativeInfinity;
            int count = 0;
            foreach (Rigidbody part in parts)
            {
                if (part == null)
                {
                    continue;
                }
                Vector3 position = part.position;
                // Parts with NaN coordinates are skipped so one bad rigidbody cannot make the
                // average NaN.
                if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
                {
                    continue;
                }
                centre += position;
                top = Mathf.Max(top, position.y);
                count++;
            }

            // Every part being null or NaN falls back to the body's transform, as an empty part
            // array does.
            if (count == 0)
            {
                return body.transform.position;
            }
            centre /= count;
            centre.y = top;
            return centre;
        }

        /// <summary>
        /// Frees a body that an enemy has left pinned so players can carry it again. Nothing
        /// happens in the first 1.5 seconds after recording, while the body is held, or while
        /// canBeGrabbedBackByPlayers is already true. It runs on each scan on every machine.
        /// </summary>
        static void ReleaseBodyAttachment(BodyRecord record)
        {
            DeadBodyInfo body = record?.Body;
            if (body == null || Time.realtimeSinceStartup - record.DeathTime < 1.5f)
            {
                return;
            }

            RagdollGrabbableObject grabbable = body.grabBodyObject as RagdollGrabbableObject;
            if (grabbable != null && (grabbable.isHeld || grabbable.playerHeldBy != null))
            {
                return;
            }

            // Some enemies prevent future carrying by clearing this flag instead of the attachment.
            // Treat it as the same authoritative "not currently carryable" state and release the limb.
            if (body.canBeGrabbedBackByPlayers)
            {
                return;
            }

            // Both attachment pairs and the position matching are cleared so the ragdoll stops
            // following the enemy's limb.
            body.attachedTo = null;
            body.attachedLimb = null;
            body.secondaryAttachedTo = null;
            body.secondaryAttachedLimb = null;
            body.matchPositionExactly = false;
            body.wasMatchingPosition = false;
            body.canBeGrabbedBackByPlayers = true;

            if (body.bodyParts != null)
            {
                foreach (Rigidbody part in body.bodyParts)
                {
                    if (part != null)
                    {
                        // Turning kinematic off hands the parts back to physics so the body can
                        // fall and be moved.
                        part.isKinematic = false;
                    }
                }
            }

            if (grabbable != null)
            {
                grabbable.heldByEnemy = false;
                // This field is set through reflection and skipped if it is not found.
                AccessTools.Field(typeof(RagdollGrabbableObject), "heldByEnemyThisFrame")?.SetValue(grabbable, false);
                // Colliders on inactive children are enabled too, because the true argument
                // includes them in the search.
                foreach (Collider collider in grabbable.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null)
                    {
                        collider.enabled = true;
                    }
                }
            }

            // The release code runs on every scan that meets its conditions, but the log line
            // appears only the first time.
            if (!record.AttachmentReleased)
            {
                record.AttachmentReleased = true;
                _logger?.LogInfo(string.Format("Released special attachment for player body {0}; it can now be carried.", body.playerObjectId));
            }
        }

        /// <summary>
        /// Server-only fallback: once a body has been recorded for 2 seconds and is active with no
        /// grab object, a networked ragdoll grabbable is spawned and linked to it so the body can
        /// be carried.
        /// </summary>
        static void EnsureCarryableBody(BodyRecord record)
        {
            NetworkManager manager = NetworkManager.Singleton;
            DeadBodyInfo body = record?.Body;
            if (manager == null || !manager.IsServer || body == null || body.deactivated || body.grabBodyObject != null || Time.realtimeSinceStartup - record.DeathTime < 2f)
            {
                return;
            }

            GameObject prefab = StartOfRound.Instance?.ragdollGrabbableObjectPrefab;
            if (prefab == null)
            {
                return;
            }

            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, body.transform.position, Quaternion.identity, StartOfRound.Instance.propsContainer);
                RagdollGrabbableObject grabbable = instance.GetComponent<RagdollGrabbableObject>();
                NetworkObject network = instance.GetComponent<NetworkObject>();
                // An instance missing either component is destroyed before spawning so no
                // half-built object is left behind.
                if (grabbable == null || network == null)
                {
                    UnityEngine.Object.Destroy(instance);
                    return;
                }

                // The body id is set before Spawn and the links to the body after it.
                grabbable.bodyID = body.playerObjectId;
                network.Spawn(false);
                body.grabBodyObject = grabbable;
                grabbable.ragdoll = body;
                _logger?.LogInfo(string.Format("Created a fallback carryable wrapper for special body {0}.", body.playerObjectId));
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not create a fallback carryable body: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads the revive key each frame. Holding it on the nearest revivable body fills a hold
        /// timer, drives the HUD bar and the shared progress, and once the timer reaches the hold
        /// time sends a revive request every 0.75 seconds until the body is gone.
        /// </summary>
        static void UpdateReviveKey()
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || local.isPlayerDead || _reviveKey == null || !_reviveKey.Value.IsPressed())
            {
                ResetHeldRevive();
                return;
            }

            BodyRecord nearest = FindNearestRevivableBody(local);
            if (nearest == null)
            {
                ResetHeldRevive();
                return;
            }

            int id = nearest.Body.playerObjectId;
            // Switching to a different body restarts the timer, so progress never carries over
            // between bodies.
            if (_heldBody != id)
            {
                _heldBody = id;
                _heldFor = 0f;
                _nextReviveRequest = 0f;
            }
            // Unscaled delta time keeps the hold the same length when the game's time scale
            // changes.
            _heldFor += Time.unscaledDeltaTime;
            // With a 3-second hold time and 1.5 seconds held, the fill is 0.5; the 0.01 floor
            // keeps a hold time of zero from dividing by zero.
            float amount = Mathf.Clamp01(_heldFor / Mathf.Max(0.01f, _holdTime.Value));
            ShowHudProgress(amount);
            if (Time.realtimeSinceStartup >= _nextProgressSend)
            {
                _nextProgressSend = Time.realtimeSinceStartup + 0.12f;
                SendProgress(id, amount);
            }
            if (nearest.Label != null)
            {
                // Set after the scan in Update, so during a hold this text replaces the countdown
                // label on that frame.
                nearest.Label.text = string.Format("REVIVING [{0}] {1:0.0}/{2:0.0}s", _reviveKey.Value, Mathf.Min(_heldFor, _holdTime.Value), _holdTime.Value);
            }
            if (_heldFor >= _holdTime.Value && Time.realtimeSinceStartup >= _nextReviveRequest)
            {
                _nextReviveRequest = Time.realtimeSinceStartup + 0.75f;
                RequestRevive(id);
            }
        }

        /// <summary>
        /// Returns the closest body within ReviveDistance that is locally revivable, inside the
        /// ship when that is required, and not being carried. Bodies at equal distance go to the
        /// one met last in the dictionary.
        /// </summary>
        static BodyRecord FindNearestRevivableBody(PlayerControllerB local)
        {
            BodyRecord nearest = null;
            float nearestDistance = ReviveDistance;
            foreach (KeyValuePair<int, BodyRecord> entry in Bodies)
            {
                BodyRecord record = entry.Value;
                if (!IsLocallyRevivable(entry.Key) || record.Body == null)
                {
                    continue;
                }
                if (_requireShip.Value && !IsBodyInsideShip(record.Body))
                {
                    continue;
                }
                if (record.Body.grabBodyObject != null && record.Body.grabBodyObject.isHeld)
                {
                    continue;
                }
                float distance = Vector3.Distance(local.transform.position, GetBodyMarkerPosition(record.Body));
                if (distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = record;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Ends any hold. If a body was being held, a progress value of -1 goes out, which removes
        /// that body's progress entry on every peer.
        /// </summary>
        static void ResetHeldRevive()
        {
            if (_heldBody >= 0)
            {
                SendProgress(_heldBody, -1f);
            }
            _heldBody = -1;
            _heldFor = 0f;
            _nextReviveRequest = 0f;
            HideHudProgress();
        }

        /// <summary>
        /// Fills the HUD's hold-interaction bar; the flag set here lets HideHudProgress reset only
        /// a bar it has filled.
        /// </summary>
        static void ShowHudProgress(float amount)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud?.holdInteractionFillAmount == null || hud.holdInteractionCanvasGroup == null)
            {
                return;
            }
            hud.holdInteractionFillAmount.fillAmount = amount;
            hud.holdInteractionCanvasGroup.alpha = 1f;
            _usingHudProgress = true;
        }

        static void HideHudProgress()
        {
            if (!_usingHudProgress)
            {
                return;
            }
            HUDManager hud = HUDManager.Instance;
            if (hud?.holdInteractionFillAmount != null)
            {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud?.holdInteractionCanvasGroup != null)
            {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
            _usingHudProgress = false;
        }

        /// <summary>
        /// Shares hold progress. The host broadcasts it directly with its own slot; a client sends
        /// the body id and amount (8 bytes) to the server, which adds the sender's slot and relays
        /// it.
        /// </summary>
        static void SendProgress(int bodyId, float amount)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null)
            {
                return;
            }
            if (manager.IsServer)
            {
                BroadcastProgress(bodyId, FindPlayerSlot(manager.LocalClientId), amount);
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(bodyId);
                writer.WriteValueSafe(amount);
                manager.CustomMessagingManager.SendNamedMessage(ProgressRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Server side of a progress report; the helper slot comes from the sender's client id, not
        /// from the message.
        /// </summary>
        static void ReceiveProgressRequest(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int bodyId);
            reader.ReadValueSafe(out float amount);
            if (NetworkManager.Singleton?.IsServer == true)
            {
                BroadcastProgress(bodyId, FindPlayerSlot(sender), amount);
            }
        }

        /// <summary>
        /// Maps a network client id to its player slot by actualClientId, or -1 when no player
        /// matches.
        /// </summary>
        static int FindPlayerSlot(ulong clientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return -1;
            }
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null && players[i].actualClientId == clientId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Applies progress locally, then the server sends body id, helper slot and amount (12
        /// bytes) to every client.
        /// </summary>
        static void BroadcastProgress(int bodyId, int helperSlot, float amount)
        {
            ApplyProgress(bodyId, helperSlot, amount);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null || !manager.IsServer)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(12, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(bodyId);
                writer.WriteValueSafe(helperSlot);
                writer.WriteValueSafe(amount);
                manager.CustomMessagingManager.SendNamedMessageToAll(ProgressSyncMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        static void ReceiveProgressSync(ulong sender, FastBufferReader reader)
        {
            // Progress syncs are accepted only from the server, so a client cannot speak for
            // another helper.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }
            reader.ReadValueSafe(out int bodyId);
            reader.ReadValueSafe(out int helperSlot);
            reader.ReadValueSafe(out float amount);
            ApplyProgress(bodyId, helperSlot, amount);
        }

        /// <summary>
        /// A negative amount removes the entry; any other value is clamped to 0..1 and expires 0.6
        /// seconds later unless refreshed. Updates arrive about every 0.12 seconds, so an entry
        /// lapses only after several missed updates.
        /// </summary>
        static void ApplyProgress(int bodyId, int helperSlot, float amount)
        {
            if (amount < 0f)
            {
                Progress.Remove(bodyId);
                return;
            }
            Progress[bodyId] = new RemoteProgress { HelperSlot = helperSlot, Amount = Mathf.Clamp01(amount), Expires = Time.realtimeSinceStartup + 0.6f };
        }

        /// <summary>
        /// A body counts as inside when its own ship flags say so, or when its position falls
        /// within the inner room bounds, or within the ship bounds if the inner room bounds are
        /// null.
        /// </summary>
        static bool IsBodyInsideShip(DeadBodyInfo body)
        {
            if (body == null)
            {
                return false;
            }
            if (body.isInShip || body.parentedToShip)
            {
                return true;
            }
            Collider bounds = StartOfRound.Instance?.shipInnerRoomBounds ?? StartOfRound.Instance?.shipBounds;
            return bounds != null && bounds.bounds.Contains(body.transform.position);
        }

        /// <summary>
        /// Local check for revivability: the body must have a record, be within the time limit or
        /// have no limit, have revives left and not be forfeited. The server repeats it before
        /// granting a revive.
        /// </summary>
        static bool IsLocallyRevivable(int id)
        {
            BodyRecord record;
            return Bodies.TryGetValue(id, out record) && record.Body != null && (_timeLimit.Value <= 0f || Time.realtimeSinceStartup - record.DeathTime <= _timeLimit.Value) && GetUsed(id) < _revivesPerPlayer.Value && !ForfeitedBodies.Contains(id);
        }

        static int GetUsed(int id)
        {
            int value;
            return UsedRevives.TryGetValue(id, out value) ? value : 0;
        }

        /// <summary>
        /// The host grants its own request at once with its local client id; a client sends the
        /// body id to the server and waits for the completion broadcast.
        /// </summary>
        static void RequestRevive(int id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null)
            {
                return;
            }
            if (manager.IsServer)
            {
                AcceptRevive(manager.LocalClientId, id);
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(sizeof(int), Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(id);
                manager.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        static void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int id);
            AcceptRevive(sender, id);
        }

        /// <summary>
        /// Server-side checks and grant. The requester must be alive and within ReviveDistance + 2
        /// (4.75 units) of the body, which must be revivable, not carried, and inside the ship when
        /// that is required. The server then counts the revive, applies it, and broadcasts the id
        /// and destination.
        /// </summary>
        static void AcceptRevive(ulong sender, int id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            BodyRecord record;
            if (manager == null || !manager.IsServer || !IsLocallyRevivable(id) || !Bodies.TryGetValue(id, out record))
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // The requester is found by actualClientId, so a slot whose id does not match yet
            // makes the request fail until the id is repaired.
            PlayerControllerB player = round?.allPlayerScripts?.FirstOrDefault(candidate => candidate != null && candidate.actualClientId == sender);
            Vector3 markerPosition = GetBodyMarkerPosition(record.Body);
            if (player == null || player.isPlayerDead || (_requireShip.Value && !IsBodyInsideShip(record.Body)) || (record.Body.grabBodyObject != null && record.Body.grabBodyObject.isHeld) || Vector3.Distance(player.transform.position, markerPosition) > ReviveDistance + 2f)
            {
                return;
            }

            UsedRevives[id] = GetUsed(id) + 1;
            // The revived player appears 0.25 units above the marker point, meaning above the
            // highest body part.
            Vector3 destination = markerPosition + Vector3.up * 0.25f;
            ApplyRevive(id, destination);

            // The buffer holds a 4-byte id and a 12-byte vector; the host gets this broadcast too
            // but ignores it in ReceiveComplete, because it has already applied the revive.
            using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(destination);
                manager.CustomMessagingManager.SendNamedMessageToAll(CompleteMessage, writer, NetworkDelivery.ReliableSequenced);
            }
            _logger?.LogInfo(string.Format("Revived player object {0} ({1}/{2} for this day).", id, UsedRevives[id], _revivesPerPlayer.Value));
        }

        static void ReceiveComplete(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }
            reader.ReadValueSafe(out int id);
            reader.ReadValueSafe(out Vector3 position);
            // Only clients count and apply here; the server did both in AcceptRevive, so doing it
            // again would count the revive twice.
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
            {
                UsedRevives[id] = GetUsed(id) + 1;
                ApplyRevive(id, position);
            }
        }

        /// <summary>
        /// Brings player id back to life on this machine at the given position: it resets death,
        /// injury and movement state, sets ship or interior flags, teleports the player and shows
        /// the model. On the owning machine it also restores the camera and HUD and starts the
        /// recovery windows. Last, it removes the ragdoll and the body record.
        /// </summary>
        static void ApplyRevive(int id, Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null || id < 0 || id >= round.allPlayerScripts.Length)
            {
                return;
            }
            PlayerControllerB player = round.allPlayerScripts[id];
            if (player == null || !player.isPlayerDead)
            {
                return;
            }
            DeadBodyInfo body = player.deadBody;

            // Runs before the alive flags change so the spectator state is set back while the
            // player still counts as dead.
            if (player.IsOwner && (_resetPoltergeist?.Value ?? false))
            {
                PreparePoltergeistForRevive(round, player);
            }

            // The living count is raised by one here; KillPlayerClientRpcPostfix recounts it from
            // scratch if the player dies again.
            round.livingPlayers++;
            round.allPlayersDead = false;
            player.isClimbingLadder = false;
            if (player.thisController != null)
            {
                player.thisController.enabled = true;
            }

            // The health setting is clamped, so 0 becomes 1 and 150 becomes 100.
            player.health = Mathf.Clamp(_health.Value, 1, 100);
            player.hasBeenCriticallyInjured = false;
            player.criticallyInjured = false;
            player.bleedingHeavily = false;
            player.clampLooking = false;
            player.overridePoisonValue = false;
            player.disableLookInput = false;
            player.disableMoveInput = false;
            player.disableInteract = false;
            player.activatingItem = false;
            player.twoHanded = false;
            player.inShockingMinigame = false;
            player.inSpecialInteractAnimation = false;
            player.freeRotationInInteractAnimation = false;
            player.disableSyncInAnimation = false;
            player.holdingWalkieTalkie = false;
            player.speakingToWalkieTalkie = false;
            player.isSinking = false;
            player.isUnderwater = false;
            player.sinkingValue = 0f;
            player.externalForceAutoFade = Vector3.zero;
            player.carryWeight = 1f;
            player.hinderedMultiplier = 1f;
            player.isMovementHindered = 0;
            player.sourcesCausingSinking = 0;
            player.voiceMuffledByEnemy = false;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            RestorePlayerNetworkIdentity(round, id, player);
            // With the ship requirement on, the player always counts as in the ship; otherwise the
            // body's own position decides, and a body outside the ship passes its factory flag on
            // to the player.
            bool inShip = _requireShip.Value || IsBodyInsideShip(body);
            player.isInElevator = inShip;
            player.isInHangarShipRoom = inShip;
            player.isInsideFactory = !inShip && (body?.grabBodyObject?.isInFactory ?? player.isInsideFactory);
            player.parentedToElevatorLastFrame = false;
            player.setPositionOfDeadPlayer = false;
            player.hasBegunSpectating = false;
            player.spectatedPlayerScript = null;
            player.overrideGameOverSpectatePivot = null;
            player.enemyWaitingForBodyRagdoll = null;
            player.inAnimationWithEnemy = null;
            player.ResetPlayerBloodObjects(false);
            player.ResetZAndXRotation();
            player.Crouch(false);
            player.TeleportPlayer(position, false, 0f, false, true);
            GameObject modelObject = round.allPlayerObjects != null && id < round.allPlayerObjects.Length ? round.allPlayerObjects[id] : player.gameObject;
            player.DisablePlayerModel(modelObject, true, true);
            if (player.playerBodyAnimator != null)
            {
                player.playerBodyAnimator.SetBool("Limp", false);
            }
            if (player.mapRadarDotAnimator != null)
            {
                player.mapRadarDotAnimator.SetBool("dead", false);
            }
            if (player.nightVisionRadar != null)
            {
                player.nightVisionRadar.enabled = false;
            }
            if (player.helmetLight != null)
            {
                player.helmetLight.enabled = false;
            }
            if (player.statusEffectAudio != null)
            {
                player.statusEffectAudio.Stop();
            }
            player.DisableJetpackControlsLocally();
            RevivedPlayersThisDay.Add(id);

            // Only the owning machine touches cameras, HUD and culling, and starts the 4-second
            // presentation window and the 2-second culling window that Update keeps reapplying.
            if (player.IsOwner)
            {
                round.SetPlayerObjectExtrapolate(false);
                CameraDisabledField?.SetValue(player, true);
                RestoreLocalRevivePresentation(round, player, true);
                _localRecoveryPlayer = player;
                _localRecoveryUntil = Time.realtimeSinceStartup + 4f;
                _nextLocalRecovery = Time.realtimeSinceStartup + 0.15f;
                _cullingRecoveryUntil = Time.realtimeSinceStartup + 2f;
                _nextCullingRecovery = 0f;
                _localWasInsideFactory = player.isInsideFactory;
                RestoreInteriorCulling(player, true);
                round.SetSpectateCameraToGameOverMode(false, player);
            }

            RestorePlayerNetworkIdentity(round, id, player);

            if (body != null)
            {
                RagdollGrabbableObject grabbable = body.grabBodyObject as RagdollGrabbableObject;
                bool server = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
                // The authority is the only machine that can cleanly despawn a carryable networked body.
                if (server && grabbable?.NetworkObject != null && grabbable.NetworkObject.IsSpawned)
                {
                    grabbable.NetworkObject.Despawn(true);
                }
                else if (server || grabbable?.NetworkObject == null || !grabbable.NetworkObject.IsSpawned)
                {
                    // A body without a spawned network object is destroyed locally.
                    UnityEngine.Object.Destroy(body.gameObject);
                }
            }
            // The reference is cleared and the record removed in the same step, so the next scan
            // does not rebuild a marker for a body that no longer exists.
            player.deadBody = null;
            RemoveRecord(id);
            try
            {
                round.RefreshPlayerVoicePlaybackObjects();
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not refresh voice playback after revival: " + exception.GetBaseException().Message);
            }
            round.UpdatePlayerVoiceEffects();
        }

        /// <summary>
        /// Postfix after a kill RPC. Only for a player revived this day who is now dead, it stops
        /// the local recovery window if this machine owns that player and recounts living players
        /// from the controlled, non-dead flags. With four controlled players and one dead, the
        /// count becomes 3.
        /// </summary>
        public static void KillPlayerClientRpcPostfix(int playerId)
        {
            if (!RevivedPlayersThisDay.Contains(playerId))
            {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null || playerId < 0 || playerId >= round.allPlayerScripts.Length)
            {
                return;
            }
            PlayerControllerB player = round.allPlayerScripts[playerId];
            if (player == null || !player.isPlayerDead)
            {
                return;
            }
            if (player.IsOwner)
            {
                _localRecoveryPlayer = null;
                _localRecoveryUntil = 0f;
                _nextLocalRecovery = 0f;
            }
            int living = 0;
            foreach (PlayerControllerB candidate in round.allPlayerScripts)
            {
                if (candidate != null && candidate.isPlayerControlled && !candidate.isPlayerDead)
                {
                    living++;
                }
            }
            round.livingPlayers = living;
            round.allPlayersDead = living == 0;
            _logger?.LogInfo(string.Format("Reconciled player state after a revived player's death: {0} living player(s).", living));
        }

        /// <summary>
        /// Postfix for the vanilla end-of-round revive: stops all recovery windows and removes
        /// markers, then resets the local player's camera and HUD without the revive animation.
        /// </summary>
        public static void RoundRevivePostfix(StartOfRound __instance)
        {
            _localRecoveryPlayer = null;
            _localRecoveryUntil = 0f;
            _nextLocalRecovery = 0f;
            _nextCullingRecovery = 0f;
            _cullingRecoveryUntil = 0f;
            ClearBodyMarkers();
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.isPlayerDead)
            {
                return;
            }
            RestoreLocalRevivePresentation(__instance, localPlayer, false);
            __instance.SetSpectateCameraToGameOverMode(false, localPlayer);
        }

        /// <summary>
        /// Per-frame upkeep for a locally revived player. Presentation is reapplied every 0.2
        /// seconds until the recovery window ends, and culling every 0.5 seconds during its window
        /// or at once when the player moves between inside and outside.
        /// </summary>
        static void MaintainLocalRevivePresentation(StartOfRound round)
        {
            PlayerControllerB player = _localRecoveryPlayer;
            // When the window ends, presentation is restored one last time, and the local player
            // is then checked against RevivedPlayersThisDay so culling upkeep goes on after the
            // window closes.
            if (player == null || player.isPlayerDead || Time.realtimeSinceStartup > _localRecoveryUntil)
            {
                if (player != null && !player.isPlayerDead)
                {
                    RestoreLocalRevivePresentation(round, player, false);
                }
                _localRecoveryPlayer = null;
                player = GameNetworkManager.Instance?.localPlayerController;
            }
            int slot = round.allPlayerScripts == null ? -1 : Array.IndexOf(round.allPlayerScripts, player);
            if (player == null || player.isPlayerDead || slot < 0 || !RevivedPlayersThisDay.Contains(slot))
            {
                return;
            }

            if (Time.realtimeSinceStartup <= _localRecoveryUntil && Time.realtimeSinceStartup >= _nextLocalRecovery)
            {
                _nextLocalRecovery = Time.realtimeSinceStartup + 0.2f;
                RestoreLocalRevivePresentation(round, player, false);
            }
            PoltergeistReviveGuard.KeepDisabled();

            // A change of the inside flag resets the current tile; the timed refreshes inside the
            // window do not.
            bool interiorChanged = player.isInsideFactory != _localWasInsideFactory;
            bool shortRecovery = Time.realtimeSinceStartup <= _cullingRecoveryUntil && Time.realtimeSinceStartup >= _nextCullingRecovery;
            if (interiorChanged || shortRecovery)
            {
                _localWasInsideFactory = player.isInsideFactory;
                _nextCullingRecovery = Time.realtimeSinceStartup + 0.5f;
                RestoreInteriorCulling(player, interiorChanged);
            }
        }

        /// <summary>
        /// Called every frame so a controlled player whose actualClientId has drifted from its
        /// network owner is put back before input or revive requests use it.
        /// </summary>
        static void MaintainPlayerNetworkIdentities(StartOfRound round)
        {
            if (round?.allPlayerScripts == null)
            {
                return;
            }

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player != null && player.isPlayerControlled)
                {
                    RestorePlayerNetworkIdentity(round, i, player);
                }
            }
        }

        /// <summary>
        /// Sets actualClientId to the owner of the player's network object and, on the server,
        /// writes the client-to-slot entry. An owner equal to the server id is accepted only for
        /// slot 0; for other slots ClientPlayerList is searched, and if nothing better is found the
        /// method stops.
        /// </summary>
        static void RestorePlayerNetworkIdentity(StartOfRound round, int playerSlot, PlayerControllerB player)
        {
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject networkObject = player?.NetworkObject;
            if (round == null || player == null || manager == null || networkObject == null)
            {
                return;
            }

            ulong ownerClientId = networkObject.OwnerClientId;
            if (ownerClientId == NetworkManager.ServerClientId && playerSlot != 0)
            {
                // If the object owner has not caught up yet, fall back to the round's
                // player-list map. Client 0 remains valid for the host's slot 0.
                foreach (KeyValuePair<ulong, int> entry in round.ClientPlayerList ?? new Dictionary<ulong, int>())
                {
                    if (entry.Value == playerSlot)
                    {
                        ownerClientId = entry.Key;
                        break;
                    }
                }
            }

            if (ownerClientId == NetworkManager.ServerClientId && playerSlot != 0)
            {
                return;
            }

            if (player.actualClientId != ownerClientId)
            {
                ulong previous = player.actualClientId;
                player.actualClientId = ownerClientId;
                if (LoggedIdentityRepairs.Add(playerSlot))
                {
                    _logger?.LogWarning(string.Format("Restored player {0} network id from {1} to {2}; reserved-slot input can synchronize again.", playerSlot, previous, ownerClientId));
                }
            }

            if (manager.IsServer && round.ClientPlayerList != null)
            {
                // The server writes the map entry even when no change was needed, so the map
                // always matches the resolved owner.
                round.ClientPlayerList[ownerClientId] = playerSlot;
            }
        }

        /// <summary>
        /// Re-targets every ready room-culling controller, including inactive ones, at the player's
        /// camera and forces a visibility refresh. When resetCurrentTile is true it also clears the
        /// remembered tile, and a player outside with a dungeon present is sent to the start tile.
        /// </summary>
        static void RestoreInteriorCulling(PlayerControllerB player, bool resetCurrentTile)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                AdjacentRoomCullingModified[] controllers = UnityEngine.Object.FindObjectsOfType<AdjacentRoomCullingModified>(true);
                foreach (AdjacentRoomCullingModified controller in controllers)
                {
                    if (controller == null || !controller.Ready)
                    {
                        continue;
                    }

                    controller.enabled = true;
                    controller.TargetOverride = player.gameplayCamera == null ? player.transform : player.gameplayCamera.transform;
                    if (resetCurrentTile)
                    {
                        CullingCurrentTileField?.SetValue(controller, null);
                        CullingDirtyField?.SetValue(controller, true);
                    }

                    // The dungeon generator field is read through reflection; a null value means
                    // no interior exists, and the start-tile reset is skipped.
                    bool hasMapObjects = RoundManager.Instance != null && AccessTools.Field(typeof(RoundManager), "dungeonGenerator")?.GetValue(RoundManager.Instance) != null;
                    if (!player.isInsideFactory && hasMapObjects)
                    {
                        controller.SetToStartTile();
                    }
                    AccessTools.Method(typeof(AdjacentRoomCullingModified), "RefreshVisibility")?.Invoke(controller, null);
                }

                if (resetCurrentTile && controllers.Length > 0)
                {
                    _logger?.LogInfo(string.Format("Rebuilt interior visibility on {0} culling controller(s) after revival.", controllers.Length));
                }
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not rebuild interior visibility after revival: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// On the owning machine, for a living player: leaves spectating, makes the gameplay camera
        /// active, clears death HUD effects and ear ringing. The revive animation plays only when
        /// triggerAnimation is true, which ApplyRevive passes on the first call.
        /// </summary>
        static void RestoreLocalRevivePresentation(StartOfRound round, PlayerControllerB player, bool triggerAnimation)
        {
            if (round == null || player == null || !player.IsOwner || player.isPlayerDead)
            {
                return;
            }

            player.hasBegunSpectating = false;
            player.spectatedPlayerScript = null;
            player.overrideGameOverSpectatePivot = null;
            round.overrideSpectateCamera = false;
            if (player.gameplayCamera != null)
            {
                // When the gameplay camera is already active and enabled and the spectate camera
                // is off, the camera is only enabled rather than switched again.
                bool blackCameraOwnsView = round.activeCamera == player.gameplayCamera && player.gameplayCamera.enabled && (round.spectateCamera == null || !round.spectateCamera.enabled);
                if (!blackCameraOwnsView)
                {
                    round.SwitchCamera(player.gameplayCamera);
                }
                else
                {
                    player.gameplayCamera.enabled = true;
                }
            }
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.RemoveSpectateUI();
                hud.UpdateHealthUI(player.health, false);
                hud.SetCracksOnVisor(100f);
                hud.cadaverFilter = 0f;
                hud.HideHUD(false);
                if (hud.audioListenerLowPass != null)
                {
                    hud.audioListenerLowPass.enabled = false;
                }
                if (hud.gasHelmetAnimator != null)
                {
                    hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                }
                if (triggerAnimation && hud.gameOverAnimator != null)
                {
                    hud.gameOverAnimator.ResetTrigger("gameOver");
                    hud.gameOverAnimator.SetTrigger("revive");
                }
            }
            if (SoundManager.Instance != null)
            {
                SoundManager.Instance.earsRingingTimer = 0f;
                SoundManager.Instance.alternateEarsRinging = false;
            }
        }

        /// <summary>
        /// Looks up the optional Poltergeist types by name in every loaded assembly. If both are
        /// present, their camera controller is turned off and its fields reset through reflection,
        /// and the spectate camera is set to game-over mode only if their shouldGameOver flag is
        /// true. Any error is logged and the revive goes ahead.
        /// </summary>
        static void PreparePoltergeistForRevive(StartOfRound round, PlayerControllerB player)
        {
            try
            {
                Type adapterType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Poltergeist.SpectatorCamController", false))
                    .FirstOrDefault(candidate => candidate != null);
                Type patchesType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Poltergeist.Patches", false))
                    .FirstOrDefault(candidate => candidate != null);
                if (adapterType == null || patchesType == null)
                {
                    return;
                }

                object adapter = AccessTools.Field(adapterType, "instance")?.GetValue(null);
                if (adapter != null)
                {
                    AccessTools.Method(adapterType, "DisableCam")?.Invoke(adapter, null);
                }

                AccessTools.Field(patchesType, "vanillaMode")?.SetValue(null, true);
                AccessTools.Field(patchesType, "camControllerActive")?.SetValue(null, false);
                if (adapter != null)
                {
                    Light[] lights = AccessTools.Field(adapterType, "lights")?.GetValue(adapter) as Light[];
                    if (lights != null)
                    {
                        foreach (Light light in lights)
                        {
                            if (light != null)
                            {
                                light.enabled = false;
                            }
                        }
                    }
                }
                if (adapter != null)
                {
                    AccessTools.Field(adapterType, "currentGhostInteractible")?.SetValue(adapter, null);
                }
                player.spectatedPlayerScript = null;
                round.SetSpectateCameraToGameOverMode(AccessTools.Field(patchesType, "shouldGameOver")?.GetValue(null) is bool gameOver && gameOver, player);
                _logger?.LogInfo("Switched Poltergeist to its vanilla spectator mode before reviving the local player.");
            }
            catch (Exception exception)
            {
                _logger?.LogWarning("Could not switch Poltergeist to vanilla spectator mode before revival: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Marks a body as forfeited on this machine at once, then makes it shared: the host
        /// broadcasts directly and a client asks the server to broadcast.
        /// </summary>
        static void Forfeit(int id)
        {
            ForfeitedBodies.Add(id);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null)
            {
                return;
            }
            if (manager.IsServer)
            {
                SendForfeit(id);
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(sizeof(int), Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(id);
                manager.CustomMessagingManager.SendNamedMessage(ForfeitMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// The server rebroadcasts forfeits from other clients and ignores its own, which it has
        /// already broadcast; clients accept a forfeit only from the server.
        /// </summary>
        static void ReceiveForfeit(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int id);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }
            if (manager.IsServer)
            {
                if (sender != NetworkManager.ServerClientId)
                {
                    SendForfeit(id);
                }
                return;
            }
            if (sender == NetworkManager.ServerClientId)
            {
                ForfeitedBodies.Add(id);
            }
        }

        /// <summary>
        /// Records the forfeit on the server and sends the body id to all clients.
        /// </summary>
        static void SendForfeit(int id)
        {
            ForfeitedBodies.Add(id);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null || !manager.IsServer)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(sizeof(int), Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(id);
                manager.CustomMessagingManager.SendNamedMessageToAll(ForfeitMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Registers the five handlers on the current messaging manager; a new manager instance
        /// first drops the handlers on the old one.
        /// </summary>
        static void EnsureMessaging()
        {
            CustomMessagingManager manager = NetworkManager.Singleton?.CustomMessagingManager;
            if (manager == null || ReferenceEquals(manager, _messaging))
            {
                return;
            }
            UnregisterMessaging();
            _messaging = manager;
            _messaging.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
            _messaging.RegisterNamedMessageHandler(CompleteMessage, ReceiveComplete);
            _messaging.RegisterNamedMessageHandler(ForfeitMessage, ReceiveForfeit);
            _messaging.RegisterNamedMessageHandler(ProgressRequestMessage, ReceiveProgressRequest);
            _messaging.RegisterNamedMessageHandler(ProgressSyncMessage, ReceiveProgressSync);
        }

        /// <summary>
        /// Errors during unregistration are ignored, so the reference is always cleared and a later
        /// session can register again.
        /// </summary>
        static void UnregisterMessaging()
        {
            if (_messaging == null)
            {
                return;
            }
            try
            {
                _messaging.UnregisterNamedMessageHandler(RequestMessage);
                _messaging.UnregisterNamedMessageHandler(CompleteMessage);
                _messaging.UnregisterNamedMessageHandler(ForfeitMessage);
                _messaging.UnregisterNamedMessageHandler(ProgressRequestMessage);
                _messaging.UnregisterNamedMessageHandler(ProgressSyncMessage);
            }
            catch
            {
            }
            _messaging = null;
        }

        /// <summary>
        /// Destroys the record's marker, which takes its label and arrow children with it, and
        /// removes the record; an unknown id does nothing.
        /// </summary>
        static void RemoveRecord(int id)
        {
            BodyRecord record;
            if (!Bodies.TryGetValue(id, out record))
            {
                return;
            }
            if (record.Marker != null)
            {
                UnityEngine.Object.Destroy(record.Marker);
            }
            Bodies.Remove(id);
        }

        /// <summary>
        /// Destroys every marker and empties the record table; revive counts and forfeits stay, so
        /// the same bodies are rebuilt with their state on the next scan.
        /// </summary>
        static void ClearBodyMarkers()
        {
            foreach (BodyRecord record in Bodies.Values)
            {
                if (record.Marker != null)
                {
                    UnityEngine.Object.Destroy(record.Marker);
                }
            }
            Bodies.Clear();
        }
    }
}
