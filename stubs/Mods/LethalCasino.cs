// Stand-in for LethalCasino (mrgrm7.LethalCasino): two of its Harmony patch methods. MenuManagerPatch.StartPatch runs
// LC_API's old warning check, which calls a menu method (MenuManager.DisplayMenuNotification) the current game no
// longer has, so the runtime throws MissingMethodException. PlayerControllerBPatch.ShowScrapValueHoverTip writes the
// value of the scrap in the player's current slot into the cursor tip (an index past ItemSlots is out of range; an
// empty slot gives NullReferenceException).
using System;
using GameNetcodeStuff;

namespace LethalCasino.Patches
{
    public static class MenuManagerPatch
    {
        public static void StartPatch()
        {
            throw new MissingMethodException("MenuManager", "DisplayMenuNotification");
        }
    }

    public static class PlayerControllerBPatch
    {
        public static void ShowScrapValueHoverTip(PlayerControllerB __instance)
        {
            var scrap = __instance.ItemSlots[__instance.currentItemSlot];
            __instance.cursorTip.text = "Bet: $" + scrap.scrapValue;
        }
    }
}
