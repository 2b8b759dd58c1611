// Stand-in for the Football mod (Kittenji.FootballEntity): FootballAI haunts a player; a wrong move (ActionFailed)
// kills that player, and SwitchState(state, cooldown) changes state and waits the given seconds before acting again.
using GameNetcodeStuff;
using UnityEngine;

namespace Kittenji.FootballEntity
{
    public class FootballAI : EnemyAI
    {
        public PlayerControllerB hauntingPlayer;
        public float stateCooldown;

        public void SwitchState(int state, float cooldown)
        {
            SwitchToBehaviourState(state);
            stateCooldown = cooldown;
        }

        public void ActionFailed() => hauntingPlayer.KillPlayer(Vector3.zero);
    }
}
