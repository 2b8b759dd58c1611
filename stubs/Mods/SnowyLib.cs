// Stand-in for SnowyLib (Snowlance.SnowyLib): EnemyAIExtensions.TargetClosestEnemy, which SCP-999 uses to pick a
// target: whether another living spawned enemy is within range of this enemy's eye. It reads every other enemy's
// eye, so an enemy without one (incomplete targeting data) throws NullReferenceException.
using UnityEngine;

namespace SnowyLib
{
    public static class EnemyAIExtensions
    {
        public static bool TargetClosestEnemy(this EnemyAI self, float range = 20f)
        {
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == self || enemy.isEnemyDead) continue;
                if (Vector3.Distance(self.eye.position, enemy.eye.position) <= range) return true;
            }
            return false;
        }
    }
}
