// Stand-in for the Coroner mod: API.SetCauseOfDeath records a player's cause of death (read back with
// GetCauseOfDeath); the Postfix of its out-of-bounds trigger patch gives the player at its state's targetPlayerIndex
// (-1 when the collider was not a player's) the out-of-bounds cause.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace Coroner
{
    public class AdvancedCauseOfDeath
    {
        public string Key;
    }

    public static class API
    {
        private static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath> Causes = new Dictionary<PlayerControllerB, AdvancedCauseOfDeath>();

        public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath cause) => Causes[player] = cause;

        public static AdvancedCauseOfDeath GetCauseOfDeath(PlayerControllerB player) => Causes.TryGetValue(player, out var cause) ? cause : null;
    }
}

namespace Coroner.Patch
{
    public static class OutOfBoundsTriggerOnTriggerEnterPatch
    {
        public class State
        {
            public int targetPlayerIndex;
        }

        public static void Postfix(State __state)
        {
            API.SetCauseOfDeath(StartOfRound.Instance.allPlayerScripts[__state.targetPlayerIndex], new AdvancedCauseOfDeath { Key = "OutOfBounds" });
        }
    }
}
