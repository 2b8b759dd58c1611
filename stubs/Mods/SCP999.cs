// Stand-in for SCP-999 (ProjectSCP.SCP999): SCP999AI, the enemy component on SCP-999's prefab. SetFeedTrigger turns
// the collider of its "FeedTrigger" child on or off; without that child it throws NullReferenceException.
using UnityEngine;

namespace SCP999
{
    public class SCP999AI : EnemyAI
    {
        public void SetFeedTrigger(bool enable)
        {
            transform.Find("FeedTrigger").GetComponent<Collider>().enabled = enable;
        }
    }
}
