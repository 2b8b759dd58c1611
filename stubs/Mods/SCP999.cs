// Stand-in for the SCP-999 mod (ProjectSCP.SCP999): SCP999AI, the enemy component on SCP-999's prefab.
namespace SCP999
{
    public class SCP999AI : EnemyAI
    {
    }
}
