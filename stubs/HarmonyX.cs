// Stand-in for HarmonyX (BepInEx's Harmony fork): UnpatchSelf(), the one HarmonyX member the plugin calls
// that Lib.Harmony lacks, written on top of Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch this instance's Id applied, leaving other owners' patches in place.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
