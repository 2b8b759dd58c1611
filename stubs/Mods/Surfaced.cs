// Stand-in for the Surfaced mod: UrchinAI, which grows towards its next split every frame, and the small sea mine
// `Seamine`, declared without a namespace because the plugin looks it up by that bare name.
using UnityEngine;

namespace Surfaced
{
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
