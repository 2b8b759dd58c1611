/*
 * Turns off the spectator camera of the types named Poltergeist.SpectatorCamController and
 * Poltergeist.Patches, found by name in any loaded assembly, while ReviveSystem reports the local
 * player revived and alive. EnableCamPrefix returns false in that case so a Harmony prefix skips
 * the original enable, and it forces the off state through KeepDisabled. KeepDisabled can also be
 * called on its own, and it does nothing otherwise.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Linq;

namespace EnemyCompatibilityFixes
{
    internal static class PoltergeistReviveGuard
    {
        /// <summary>
        /// These are resolved by name once and cached. A lookup that finds nothing stays null, and
        /// ??= tries it again on the next call.
        /// </summary>
        private static Type _controllerType, _patchesType;

        public static bool EnableCamPrefix()
        {
            if (!ReviveSystem.IsLocalRevivedAndAlive()) return true;
            KeepDisabled();
            return false;
        }

        internal static void KeepDisabled()
        {
            if (!ReviveSystem.IsLocalRevivedAndAlive()) return;
            try
            {
                _controllerType ??= AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Poltergeist.SpectatorCamController", false)).FirstOrDefault(type => type != null);
                _patchesType ??= AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Poltergeist.Patches", false)).FirstOrDefault(type => type != null);
                if (_controllerType == null || _patchesType == null) return;
                var instance = AccessTools.Field(_controllerType, "instance")?.GetValue(null);
                // DisableCam runs only while the controller is enabled, but the camera and lights
                // below are switched off directly either way.
                if (instance is Behaviour behaviour && behaviour.enabled)
                    AccessTools.Method(_controllerType, "DisableCam")?.Invoke(instance, null);
                if (instance != null && AccessTools.Field(_controllerType, "cam")?.GetValue(instance) is Camera camera) camera.enabled = false;
                if (instance != null && AccessTools.Field(_controllerType, "lights")?.GetValue(instance) is Light[] lights)
                    foreach (var light in lights) if (light != null) light.enabled = false;
                AccessTools.Field(_patchesType, "vanillaMode")?.SetValue(null, true);
                AccessTools.Field(_patchesType, "camControllerActive")?.SetValue(null, false);
            }
            catch { }
        }
    }
}
