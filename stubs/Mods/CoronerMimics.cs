// Stand-in for the Coroner Mimics mod: Plugin.Instance.MIMIC is its Coroner cause of death; MimicDoorAttackPatch's
// Postfix, after a Mimic door kills player playerId, runs console lines, the kill display (a closure over playerId
// setting MIMIC through Coroner's API) and logs the player's item names through a lambda. The lambdas are written
// in this order so the compiler names them as the plugin looks for: <>c's <Postfix>b__0_0/2/3 (console),
// <Postfix>b__0_4 (item name) and the display class's <Postfix>b__1 with field playerId.
using System;
using System.Linq;
using BepInEx.Logging;
using Coroner;

namespace CoronerMimics
{
    public class Plugin
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Coroner Mimics");
        public static Plugin Instance { get; } = new Plugin();
        public AdvancedCauseOfDeath MIMIC = new AdvancedCauseOfDeath { Key = "DeathMimic" };
    }
}

namespace CoronerMimics.Patch
{
    public static class MimicDoorAttackPatch
    {
        public static void Postfix(int playerId, string[] itemNames)
        {
            Action attacked = () => Plugin.Log.LogInfo("Mimic door attacked a player.");
            Action display = () => API.SetCauseOfDeath(StartOfRound.Instance.allPlayerScripts[playerId], Plugin.Instance.MIMIC);
            Action displaying = () => Plugin.Log.LogInfo("Showing the Mimic kill.");
            Action displayed = () => Plugin.Log.LogInfo("Mimic kill shown.");
            attacked();
            displaying();
            display();
            displayed();
            Plugin.Log.LogInfo("Items: " + string.Join(", ", itemNames.Select(name => "a " + name + " lost to a Mimic")));
        }
    }
}
