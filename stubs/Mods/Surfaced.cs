// Stand-in for the Surfaced mod: NemoAI, an enemy that takes its NavMeshAgent on Start and on each AI interval paths
// toward its target player (SetDestination, which fails with an error while it is off the NavMesh); UrchinAI, which
// grows towards its next split every frame; and the small sea mine `Seamine`, declared without a namespace because
// the plugin looks it up by that bare name.
using UnityEngine;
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

    public class UrchinAI : EnemyAI
    {
        public float growthrate = 0.1f;
        public float maxGrowth = 1f;
        public float progressToMaxGrowth;

        public override void Update()
        {
            progressToMaxGrowth += growthrate * Time.deltaTime;
        }
    }
}

public class Seamine : MonoBehaviour
{
}
