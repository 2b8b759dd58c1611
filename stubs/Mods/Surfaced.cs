// Stand-in for the Surfaced mod: NemoAI, an enemy that takes its NavMeshAgent on Start and on each AI interval
// paths toward its target player (SetDestination, which fails with an error while it is off the NavMesh).
using UnityEngine.AI;

namespace Surfaced
{
    public class NemoAI : EnemyAI
    {
        public override void Start()
        {
            agent = GetComponent<NavMeshAgent>();
        }

        public override void DoAIInterval()
        {
            agent.SetDestination(targetPlayer.transform.position);
        }
    }
}
