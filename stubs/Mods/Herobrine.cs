// Stand-in for the Herobrine mod (Kittenji.HerobrineMod): HerobrineAI haunts a player and acts on them. Breaking the
// player leaves them at 5 HP, killing kills them, sparing lets them go, dropping all items empties their slots but
// leaves each item as it was in the hands (pocketed, parented, colliders off). UpdateAgentSpeed reads the speed of
// the current state from a table with no entry for the states past it (IndexOutOfRangeException).
using GameNetcodeStuff;
using UnityEngine;

namespace Kittenji.HerobrineMod
{
    public class HerobrineAI : EnemyAI
    {
        private static readonly float[] StateSpeeds = { 3f, 6f };
        public PlayerControllerB hauntingPlayer;
        public bool playerReceivedDamage;
        public float stateActionTimer;

        public void SwitchState(int state) => SwitchToBehaviourState(state);

        public void UpdateAgentSpeed() => agent.speed = StateSpeeds[currentBehaviourStateIndex];

        public bool weight_BreakPlayer()
        {
            hauntingPlayer.DamagePlayer(hauntingPlayer.health - 5);
            playerReceivedDamage = true;
            return true;
        }

        public void weight_KillPlayer() => hauntingPlayer.KillPlayer(Vector3.zero);

        public void weight_SparePlayer() => hauntingPlayer = null;

        public void weight_DropAllItems()
        {
            var slots = hauntingPlayer.ItemSlots;
            for (var i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null) continue;
                slots[i].playerHeldBy = null;
                slots[i].isHeld = false;
                slots[i] = null;
            }
        }
    }
}
