/*
 * Lets a left-hand use of the belt bag pick up only items allowed by a comma-separated config
 * string. Prefix casts its own four-unit ray from the holder's camera, checks the hit object
 * against the parsed rules and adds it itself. RefreshRules reparses the string only when it
 * changes and feeds Prefix through the shared static fields.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class BeltBagRules
{
    private static ConfigEntry<string> _allowedItems;
    private static ManualLogSource _logger;
    private static string _cachedSetting;
    private static bool _allowVanilla;
    private static bool _allowScrap;
    private static string[] _tokens = Array.Empty<string>();

    internal static void Initialize(ConfigEntry<string> allowedItems, ManualLogSource logger)
    {
        _allowedItems = allowedItems;
        _logger = logger;
    }

    public static bool Prefix(BeltBagItem __instance, bool right)
    {
        // Returning true lets the original method run unchanged: a right-hand use, no holder, an
        // add already in progress, or a bag holding 15 or more objects.
        if (right || __instance == null || __instance.playerHeldBy == null || __instance.tryingAddToBag ||
            __instance.objectsInBag == null || __instance.objectsInBag.Count >= 15) return true;

        RefreshRules();
        var playerCamera = __instance.playerHeldBy.gameplayCamera;
        // With no camera or no hit, the original runs only when @vanilla is set; otherwise the
        // press does nothing.
        if (playerCamera == null ||
            !Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out var hit, 4f, 1073742144,
                QueryTriggerInteraction.Collide)) return _allowVanilla;

        var target = hit.collider == null ? null : hit.collider.gameObject.GetComponent<GrabbableObject>();
        if (target == null || target == __instance || target is BeltBagItem) return false;

        var name = target.itemProperties?.itemName ?? target.name ?? string.Empty;
        var named = _tokens.Any(token => name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        var vanilla = target.itemProperties != null && !target.itemProperties.isScrap &&
                      target.itemProperties.itemId != 123984 && target.itemProperties.itemId != 819501;
        // Any one of the three rules admits the item. For example, with "@scrap" alone, a scrap
        // item passes, while a non-scrap item whose name matches no token is refused.
        if (!named && !(_allowScrap && target.itemProperties?.isScrap == true) && !(_allowVanilla && vanilla))
            return false;
        if (target.isHeld || target.isHeldByEnemy) return false;

        // Returning false after adding keeps the original pick-up from running a second time.
        __instance.TryAddObjectToBag(target);
        return false;
    }

    private static void RefreshRules()
    {
        var raw = _allowedItems?.Value ?? "@vanilla";
        // The cached value starts null, so the first call always parses; later calls with the same
        // string return at once.
        if (raw == _cachedSetting) return;
        _cachedSetting = raw;
        // For example, " Key, @scrap,," yields ["Key", "@scrap"]: scrap allowed, vanilla off, one
        // name token. Other @ entries are left out of the tokens and enable nothing.
        var values = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
        _allowVanilla = values.Any(value => value.Equals("@vanilla", StringComparison.OrdinalIgnoreCase));
        _allowScrap = values.Any(value => value.Equals("@scrap", StringComparison.OrdinalIgnoreCase));
        _tokens = values.Where(value => !value.StartsWith("@", StringComparison.Ordinal)).ToArray();
        _logger?.LogInfo($"Belt bag rules updated: vanilla={_allowVanilla}, scrap={_allowScrap}, named={_tokens.Length}.");
    }
}
