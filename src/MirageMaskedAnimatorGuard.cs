/*
 * Restores a Masked enemy's animator controller when the patched call leaves it null. Prefix
 * snapshots the controller of the MaskedPlayerEnemy found in the arguments into Harmony state, and
 * CaptureAfterVanillaStart caches each enemy's controller in Controllers. Postfix reassigns a
 * saved controller only if the animator now has none, preferring the snapshot and falling back to
 * the cache.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class MirageMaskedAnimatorGuard
{
    private static readonly HashSet<int> Logged = new();
    private static readonly Dictionary<int, RuntimeAnimatorController> Controllers = new();
    private static ManualLogSource _logger;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static void Prefix(object[] __args, ref RuntimeAnimatorController __state)
    {
        var maskedEnemy = FindEnemy(__args);
        __state = maskedEnemy?.creatureAnimator?.runtimeAnimatorController;
    }

    public static void CaptureAfterVanillaStart(MaskedPlayerEnemy __instance)
    {
        var controller = __instance?.creatureAnimator?.runtimeAnimatorController;
        // Only non-null controllers are cached, so a later null never overwrites a good entry.
        if (controller != null) Controllers[__instance.GetInstanceID()] = controller;
    }

    public static void Postfix(object[] __args, RuntimeAnimatorController __state)
    {
        var maskedEnemy = FindEnemy(__args);
        var animator = maskedEnemy?.creatureAnimator;
        // A null snapshot falls back to the controller cached at the vanilla Start.
        if (__state == null && maskedEnemy != null)
            Controllers.TryGetValue(maskedEnemy.GetInstanceID(), out __state);
        if (animator == null || animator.runtimeAnimatorController != null || __state == null) return;

        animator.runtimeAnimatorController = __state;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.enabled = true;
        // Rebind followed by Update(0f) makes the restored controller take effect immediately.
        animator.Rebind();
        animator.Update(0f);

        if (Logged.Add(maskedEnemy.GetInstanceID()))
            _logger?.LogInfo($"Restored Masked animator controller '{__state.name}' after Mirage attempted to replace it with null.");
    }

    private static MaskedPlayerEnemy FindEnemy(object[] args)
    {
        if (args == null) return null;
        // The search runs from the last argument backwards, so when several are present the last
        // MaskedPlayerEnemy is chosen.
        for (var i = args.Length - 1; i >= 0; i--)
        {
            if (args[i] is MaskedPlayerEnemy enemy) return enemy;
        }
        return null;
    }
}
