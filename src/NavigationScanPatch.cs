/*
 * Keeps two outdoor navigation markers, one for the ship and one for the main entrance, and shows
 * each on the HUD while the local player faces it. Postfix runs with a HUDManager and a player
 * outside the facility during a round. It moves each marker's scan node onto its anchor, sets an
 * expiry time, and calls the private HUDManager.AttemptScanNode through reflection. UpdatePostfix
 * then removes a marker's entries from the private scanNodes dictionary when the player goes
 * indoors, the option is off, the time has run out or the camera turns away. Initialize must run
 * before either patch, because both read the config entries and reflected members it stores.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

// Adds a quick directional scan for the outdoor Main Entrance and ship.
internal static class NavigationScanPatch
{
    private static ConfigEntry<bool> _shipEnabled = null!;
    private static ConfigEntry<bool> _entranceEnabled = null!;
    private static ConfigEntry<int> _range = null!;
    private static ConfigEntry<float> _viewAngle = null!;
    private static ConfigEntry<float> _duration = null!;
    /// <summary>
    /// Cached between calls and passed back into GetOrCreateNode, so a live node is moved and
    /// reconfigured instead of being created again.
    /// </summary>
    private static ScanNodeProperties? _shipNode;
    private static ScanNodeProperties? _entranceNode;
    private static MethodInfo? _attemptScanNode;
    private static FieldInfo? _scanNodesField;
    /// <summary>
    /// Expiry times in Time.realtimeSinceStartup seconds. They start at zero, so UpdatePostfix
    /// treats a marker as expired until its first successful scan.
    /// </summary>
    private static float _shipExpiresAt;
    private static float _entranceExpiresAt;

    internal static void Initialize(
        ConfigEntry<bool> shipEnabled,
        ConfigEntry<bool> entranceEnabled,
        ConfigEntry<int> range,
        ConfigEntry<float> viewAngle,
        ConfigEntry<float> duration)
    {
        _shipEnabled = shipEnabled;
        _entranceEnabled = entranceEnabled;
        _range = range;
        _viewAngle = viewAngle;
        _duration = duration;
        // AccessTools returns null when a member is not found. The null-conditional calls below
        // then leave the markers unshown and unremoved, and no exception is thrown.
        _attemptScanNode = AccessTools.Method(typeof(HUDManager), "AttemptScanNode");
        _scanNodesField = AccessTools.Field(typeof(HUDManager), "scanNodes");
    }

    public static void Postfix(HUDManager __instance, PlayerControllerB playerScript)
    {
        // Markers are only offered outdoors during a round. A missing HUD, player or round also
        // ends the call here.
        if (__instance == null || playerScript == null || playerScript.isInsideFactory ||
            StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            return;
        }

        if (_shipEnabled.Value)
        {
            // Uses the ship bounds when they exist so the marker sits on the ship body, and
            // otherwise falls back to the elevator transform.
            var shipTransform = StartOfRound.Instance.shipBounds != null
                ? StartOfRound.Instance.shipBounds.transform
                : StartOfRound.Instance.elevatorTransform;
            // Runs on every call, so the node follows its anchor and picks up range changes made
            // since the previous call.
            _shipNode = GetOrCreateNode(_shipNode, shipTransform, "ECF Ship Scan Node", "SHIP", "Navigation");
            if (_shipNode != null && IsLookingTowards(playerScript, _shipNode.transform.position))
            {
                // Example: with a duration of 5 at realtime 100, the ship marker expires at 105
                // unless another facing scan pushes the time later.
                _shipExpiresAt = Time.realtimeSinceStartup + _duration.Value;
                _attemptScanNode?.Invoke(__instance, new object[] { _shipNode, -1, playerScript });
            }
        }

        if (_entranceEnabled.Value)
        {
            // Searches the scene on every call and takes the first teleport with entranceId 0 that
            // leads into the building. If none is found, the anchor is null, GetOrCreateNode
            // returns null, the cached reference is cleared and no scan happens.
            var entrance = Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(item => item != null && item.entranceId == 0 && item.isEntranceToBuilding);
            // Prefers the teleport's entrancePoint transform, then the teleport's own transform.
            var anchor = entrance?.entrancePoint != null ? entrance.entrancePoint : entrance?.transform;
            _entranceNode = GetOrCreateNode(
                _entranceNode,
                anchor,
                "ECF Main Entrance Scan Node",
                "MAIN ENTRANCE",
                "Navigation");
            if (_entranceNode != null && IsLookingTowards(playerScript, _entranceNode.transform.position))
            {
                _entranceExpiresAt = Time.realtimeSinceStartup + _duration.Value;
                _attemptScanNode?.Invoke(__instance, new object[] { _entranceNode, -1, playerScript });
            }
        }
    }

    // Remove markers once the player is indoors, the scan has expired, or the player looks away.
    public static void UpdatePostfix(HUDManager __instance)
    {
        // A missing player counts as being inside, so both markers are removed.
        var player = GameNetworkManager.Instance?.localPlayerController;
        var inFacility = player == null || player.isInsideFactory ||
            StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase;
        // When a node is null, Vector3.zero only fills the argument, because RemoveMarkerIfNeeded
        // returns early for a null node.
        RemoveMarkerIfNeeded(
            __instance,
            _shipNode,
            inFacility || !_shipEnabled.Value || Time.realtimeSinceStartup > _shipExpiresAt ||
            !IsLookingTowards(player, _shipNode == null ? Vector3.zero : _shipNode.transform.position));
        RemoveMarkerIfNeeded(
            __instance,
            _entranceNode,
            inFacility || !_entranceEnabled.Value || Time.realtimeSinceStartup > _entranceExpiresAt ||
            !IsLookingTowards(player, _entranceNode == null ? Vector3.zero : _entranceNode.transform.position));
    }

    /// <summary>
    /// Compares the camera's forward vector with the direction to the target. Example: with a view
    /// angle of 30, a target 45 degrees off-centre returns false. Without a gameplay camera the
    /// result is false.
    /// </summary>
    private static bool IsLookingTowards(PlayerControllerB? player, Vector3 target)
    {
        if (player?.gameplayCamera == null)
        {
            return false;
        }

        var direction = target - player.gameplayCamera.transform.position;
        // A target within 0.1 units (squared length 0.01) counts as in view, because the angle to
        // a near-zero direction is not meaningful.
        if (direction.sqrMagnitude < 0.01f)
        {
            return true;
        }

        return Vector3.Angle(player.gameplayCamera.transform.forward, direction) <= _viewAngle.Value;
    }

    private static void RemoveMarkerIfNeeded(HUDManager? hud, ScanNodeProperties? node, bool remove)
    {
        // The dictionary is read as a non-generic IDictionary, so any value type works. Nothing
        // happens unless removal is requested and the field can be read.
        if (!remove || hud == null || node == null || _scanNodesField?.GetValue(hud) is not IDictionary dictionary)
        {
            return;
        }

        // Matching keys are copied to a list first, because removing entries while enumerating
        // Keys would throw. Values are compared by reference.
        var hudElements = dictionary.Keys.Cast<object?>().Where(key => dictionary[key] == node).ToList();
        foreach (var hudElement in hudElements)
        {
            if (hudElement is Component component)
            {
                // Hides the HUD element's GameObject so it stops drawing once it is no longer
                // tracked.
                component.gameObject.SetActive(false);
            }

            dictionary.Remove(hudElement);
        }
    }

    private static ScanNodeProperties? GetOrCreateNode(
        ScanNodeProperties? existing,
        Transform? anchor,
        string objectName,
        string header,
        string subText)
    {
        if (anchor == null)
        {
            return null;
        }

        if (existing == null)
        {
            existing = new GameObject(objectName).AddComponent<ScanNodeProperties>();
        }

        // Detaches the node while keeping its world position, then copies the anchor position
        // once. The node does not follow the anchor between calls.
        existing.transform.SetParent(null, true);
        existing.transform.position = anchor.position;
        existing.maxRange = _range.Value;
        existing.minRange = 0;
        // With line of sight off, walls and terrain do not stop the scan. The range comes from
        // config, and the minimum range is 0.
        existing.requiresLineOfSight = false;
        existing.headerText = header;
        existing.subText = subText;
        existing.nodeType = 2;
        return existing;
    }
}
