/*
 * Repairs the creature animator of a MaskedPlayerEnemy after the patched method runs. A missing
 * controller is copied from the enemy prefab's animator, and culling, enabled state, speed and
 * layer 0 weight are then forced to animating values. A rebind happens only when the controller
 * was missing or layer 0 reports no state, and at most every two seconds per instance through
 * NextRebind. Repaired limits the log to the first call for each instance.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class MaskedAnimatorPatch
{
    private static readonly HashSet<int> Repaired = new();
    private static readonly Dictionary<int, float> NextRebind = new();
    private static ManualLogSource _logger;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static void Postfix(MaskedPlayerEnemy __instance)
    {
        var animator = __instance?.creatureAnimator;
        if (animator == null) return;

        var missingController = animator.runtimeAnimatorController == null;
        if (missingController)
        {
            // If the prefab offers no controller, the method still goes on with a null controller.
            var prefabAnimator = __instance.enemyType?.enemyPrefab
                ?.GetComponent<MaskedPlayerEnemy>()?.creatureAnimator;
            if (prefabAnimator != null && prefabAnimator.runtimeAnimatorController != null)
                animator.runtimeAnimatorController = prefabAnimator.runtimeAnimatorController;
        }

        var layerHasNoActiveState = false;
        try
        {
            // A fullPathHash of 0 is read as "no active state on layer 0"; any exception is
            // swallowed and leaves the flag false.
            layerHasNoActiveState = animator.runtimeAnimatorController != null &&
                                    animator.layerCount > 0 &&
                                    animator.GetCurrentAnimatorStateInfo(0).fullPathHash == 0;
        }
        catch
        {
            // Masked animator may not be queryable before the enemy is fully initialized.
        }

        var instanceId = __instance.GetInstanceID();
        var now = Time.unscaledTime;
        var nextRebind = NextRebind.TryGetValue(instanceId, out var scheduled) ? scheduled : 0f;
        // missingController keeps its value from before the copy, so a restored controller also
        // triggers a rebind. For example, a rebind at 5s blocks the next one until 7s.
        var rebind = (missingController || layerHasNoActiveState) && now >= nextRebind;
        if (rebind) NextRebind[instanceId] = now + 2f;

        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.enabled = true;
        if (animator.speed <= 0f) animator.speed = 1f;
        if (animator.layerCount > 0 && animator.GetLayerWeight(0) <= 0f)
            animator.SetLayerWeight(0, 1f);
        if (rebind) animator.Rebind();
        // Update(0f) evaluates the animator at once without advancing time.
        animator.Update(0f);

        if (Repaired.Add(instanceId))
            _logger?.LogInfo("Recovered a Masked animator that had no active animation state or was culled by a model replacement.");
    }
}
