// Stand-in for ReservedItemSlotCore: PlayerPatcher.GrabReservedItemClientRpcPostfix, its patch after a reserved item
// is grabbed, which plays the grab animation of the item the player now holds; when the player holds none it throws
// NullReferenceException.
using GameNetcodeStuff;

namespace ReservedItemSlotCore.Patches
{
    public static class PlayerPatcher
    {
        public static void GrabReservedItemClientRpcPostfix(PlayerControllerB __instance)
        {
            __instance.playerBodyAnimator.SetBool(__instance.currentlyHeldObjectServer.itemProperties.grabAnim, true);
        }
    }
}
