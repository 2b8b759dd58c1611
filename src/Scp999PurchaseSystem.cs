/*
 * Lets players buy one SCP-999 from the ship terminal, which spawns it inside the facility while
 * landed on a moon. Initialize stores the config and logger, and Update must run repeatedly so the
 * named network message handler is registered on whichever messaging manager is current.
 * AddStoreListing adds the offer to the store text, and TryHandleCommand answers the commands. The
 * host buys directly, while a client sends a request that ReceiveRequest carries out on the host.
 * Both paths end in TryPurchase, whose _purchasedThisRoute flag blocks further purchases until
 * ResetRoute clears it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace EnemyCompatibilityFixes
{
    internal static class Scp999PurchaseSystem
    {
        /// <summary>
        /// Message name shared by sender and handler, so client and host must agree on this exact
        /// string.
        /// </summary>
        private const string RequestMessage = "ECF_SCP999_Buy";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _price;
        private static ManualLogSource _logger;
        private static CustomMessagingManager _messaging;
        private static bool _purchasedThisRoute;

        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> price, ManualLogSource logger)
        {
            _enabled = enabled; _price = price; _logger = logger;
        }

        internal static void Update()
        {
            var manager = NetworkManager.Singleton?.CustomMessagingManager;
            // Rebinding happens only when a different manager instance appears, so the handler is
            // registered once per manager.
            if (manager == null || ReferenceEquals(manager, _messaging)) return;
            // Errors from unregistering on the previous manager are swallowed so the new
            // registration still happens.
            try { _messaging?.UnregisterNamedMessageHandler(RequestMessage); } catch { }
            _messaging = manager;
            _messaging.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
        }

        internal static void ResetRoute() { _purchasedThisRoute = false; }

        internal static void AddStoreListing(ref string text)
        {
            if (_enabled == null || !_enabled.Value || _price == null || string.IsNullOrEmpty(text)) return;
            // Requires the store placeholder and skips text that already lists SCP-999, so
            // repeated calls add the line only once.
            if (text.IndexOf("[buyableItemsList]", StringComparison.Ordinal) < 0 || text.IndexOf("SCP-999", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Negative prices display as zero, so a price of -5 shows "$0".
            text = text.Replace("[buyableItemsList]", $"[buyableItemsList]\n* SCP-999  //  Price: ${Mathf.Max(0, _price.Value)}\n  Order with BUY SCP999 after landing.\n");
        }

        internal static bool TryHandleCommand(Terminal terminal, string command, out TerminalNode response)
        {
            response = null;
            // Commands must match exactly; returning false leaves any other command to the rest of
            // the terminal handling.
            if (_enabled == null || !_enabled.Value || command != "buy scp999" && command != "buy scp 999" && command != "scp999") return false;
            response = ScriptableObject.CreateInstance<TerminalNode>();
            response.clearPreviousText = true;
            var manager = NetworkManager.Singleton;
            // Purchases are refused in orbit or without a running network session, because the
            // enemy is spawned on the current moon.
            if (manager == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                response.displayText = "\nSCP-999 can only be purchased after landing on a moon.\n\n";
                return true;
            }

            if (manager.IsServer)
            {
                response.displayText = TryPurchase(terminal) ? "\nSCP-999 purchased and spawned inside.\n\n" : "\nSCP-999 purchase failed. Check credits, availability, and whether it was already bought this route.\n\n";
            }
            else
            {
                // The request carries no payload, and the temporary buffer is disposed when the
                // block ends.
                using var writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp, -1);
                manager.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                response.displayText = "\nSCP-999 purchase request sent to the host.\n\n";
            }
            return true;
        }

        private static void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            var manager = NetworkManager.Singleton;
            // Only the host acts on requests, and it ignores its own because it buys directly in
            // TryHandleCommand.
            if (manager == null || !manager.IsServer || sender == NetworkManager.ServerClientId) return;
            // Credits come from the first Terminal found in the scene.
            TryPurchase(UnityEngine.Object.FindObjectOfType<Terminal>());
        }

        private static bool TryPurchase(Terminal terminal)
        {
            if (_purchasedThisRoute || terminal == null || terminal.groupCredits < _price.Value) return false;
            // Picks the first EnemyType whose name contains "999" or whose prefab has a component
            // of type SCP999.SCP999AI.
            var enemy = Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(entry => entry != null &&
                ((entry.enemyName ?? string.Empty).IndexOf("999", StringComparison.OrdinalIgnoreCase) >= 0 ||
                entry.enemyPrefab != null && entry.enemyPrefab.GetComponents<Component>().Any(component => component?.GetType().FullName == "SCP999.SCP999AI")));
            if (enemy == null)
            {
                _logger?.LogWarning("BUY SCP999 failed because SCP-999's EnemyType was not loaded.");
                return false;
            }

            // Defaults to the local player's position or the origin, then uses the first inside AI
            // node if the private field is readable.
            var position = GameNetworkManager.Instance?.localPlayerController?.transform.position ?? Vector3.zero;
            if (AccessTools.Field(typeof(RoundManager), "insideAINodes")?.GetValue(RoundManager.Instance) is IEnumerable nodes)
                foreach (var node in nodes) if (node is GameObject nodeObject) { position = nodeObject.transform.position; break; }

            var spawn = AccessTools.Method(typeof(RoundManager), "SpawnEnemyGameObject", new[] { typeof(Vector3), typeof(float), typeof(int), typeof(EnemyType) });
            // If the reflected spawn method is missing, the purchase fails before any credits are
            // taken.
            if (spawn == null) return false;

            terminal.groupCredits -= Mathf.Max(0, _price.Value);
            // Sends the reduced credit total to all clients so their terminals match the host.
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
            spawn.Invoke(RoundManager.Instance, new object[] { position, 0f, -1, enemy });
            // Set only after the spawn call returns, so a failed purchase leaves the route open
            // for another try.
            _purchasedThisRoute = true;
            _logger?.LogInfo($"SCP-999 purchased for ${_price.Value} and spawned for this route.");
            return true;
        }
    }
}
