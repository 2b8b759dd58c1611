/*
 * Drives ModelReplacement's Masked updater through reflection. Initialize resolves the avatar
 * property and its backing field on the given base type, plus MaskedAvatarUpdater's UpdateModel
 * method and replacementAnimator field. Postfix reads the avatar, re-enables its GameObject,
 * behaviour and animator, then invokes UpdateModel on it. If UpdateModel was not resolved, Postfix
 * does nothing. Logged and Failed keep the success and failure messages to one of each per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class MaskedReplacementAnimationPatch
{
    private static readonly HashSet<int> Logged = new();
    private static readonly HashSet<int> Failed = new();
    private static PropertyInfo _avatarProperty;
    private static FieldInfo _avatarField;
    private static MethodInfo _updateModel;
    private static FieldInfo _replacementAnimator;
    private static ManualLogSource _logger;

    internal static void Initialize(Type replacementBase, ManualLogSource logger)
    {
        _logger = logger;
        _avatarProperty = AccessTools.Property(replacementBase, "avatar");
        _avatarField = AccessTools.Field(replacementBase, "<avatar>k__BackingField");
        var updaterType = replacementBase.Assembly?.GetType(
            "ModelReplacement.Scripts.Enemies.MaskedAvatarUpdater",
            false);
        _updateModel = updaterType is null ? null : AccessTools.Method(updaterType, "UpdateModel");
        _replacementAnimator = updaterType is null ? null : AccessTools.Field(updaterType, "replacementAnimator");
    }

    public static void Postfix(object __instance)
    {
        if (__instance == null || _updateModel == null) return;

        // Unity objects are keyed by instance ID, and any other object falls back to GetHashCode.
        var instanceId = (__instance as UnityEngine.Object)?.GetInstanceID() ?? __instance.GetHashCode();
        try
        {
            // The property is tried first; the backing field is read only when the property is
            // missing or returns null.
            var avatar = _avatarProperty?.GetValue(__instance) ?? _avatarField?.GetValue(__instance);
            if (avatar == null) return;

            if (avatar is Behaviour behaviour)
            {
                if (!behaviour.gameObject.activeSelf) behaviour.gameObject.SetActive(true);
                if (!behaviour.enabled) behaviour.enabled = true;
            }

            // The type pattern combined with Unity's != null skips an animator that is missing and
            // one that has been destroyed.
            if (_replacementAnimator?.GetValue(avatar) is Animator animator && animator != null)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true;
            }

            // UpdateModel is invoked with the avatar as its target, so an avatar of another type
            // makes Invoke throw, and the catch below handles it.
            _updateModel.Invoke(avatar, null);
            if (Logged.Add(instanceId))
                _logger?.LogInfo("Enabled final LateUpdate bone synchronization for a Masked replacement model.");
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the reflection wrapper, so the log shows the updater's own
            // error.
            if (Failed.Add(instanceId))
            {
                _logger?.LogWarning(
                    "Masked replacement-model animation synchronization failed: " +
                    exception.GetBaseException().Message);
            }
        }
    }
}
