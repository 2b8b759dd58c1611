// Stand-in for the SCP-966 mod: Scp966's AI interval, out of its roaming state 0, paths to Scp966TargetPlayer (which
// throws NullReferenceException once that target is gone).
using GameNetcodeStuff;

namespace SCP966.Ai
{
    public class Scp966 : EnemyAI
    {
        public PlayerControllerB Scp966TargetPlayer { get; set; }

        public override void DoAIInterval()
        {
            if (currentBehaviourStateIndex != 0) agent.SetDestination(Scp966TargetPlayer.transform.position);
        }
    }
}
