// Stand-in for the Emergency Dice mod (MysteryDice): dice whose SetupRollToEffectMapping adds each number's effect to
// RollToEffect (a second setup adds the same numbers again and throws), which a holder's use drops, blocks and rolls
// (DropAndBlock; user 6409046 is an enemy) and whose Roll logs the effect for where the local player is; the Big
// Bertha effect that spawns Surfaced's Bertha on the ship lever, and the Networker RPCs that spawn teleport traps. The Fly effect keeps the
// local player's flight in static fields (CanFly, isFlying, and tapCount, the jump presses counted towards taking off).
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MysteryDice.Dice
{
    public class DieBehaviour : GrabbableObject
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Emergency Dice");
        public Dictionary<int, string> RollToEffect = new Dictionary<int, string>();
        public bool wasEnemy;

        public virtual void SetupRollToEffectMapping()
        {
            RollToEffect.Add(1, "Awful");
            RollToEffect.Add(2, "Bad");
            RollToEffect.Add(3, "Mixed");
            RollToEffect.Add(4, "Good");
            RollToEffect.Add(5, "Good");
            RollToEffect.Add(6, "Great");
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            DropAndBlock(isHeldByEnemy ? 6409046 : (int)playerHeldBy.playerClientId);
        }

        // Drops the die, blocks picking it up, and rolls it for the user.
        public void DropAndBlock(int userID)
        {
            isHeld = isHeldByEnemy = grabbable = false;
            wasEnemy = userID == 6409046;
            Roll();
        }

        public virtual void Roll()
        {
            var effect = RollToEffect[Random.Range(1, 7)];
            var inside = GameNetworkManager.Instance.localPlayerController.isInsideFactory;
            Log.LogInfo($"Rolled {effect} {(inside ? "inside" : "outside")}.");
        }
    }

    public class SacrificerDie : DieBehaviour
    {
        public override void SetupRollToEffectMapping()
        {
            for (var number = 1; number <= 6; number++) RollToEffect.Add(number, number < 4 ? "Awful" : "Bad");
        }
    }
}

namespace MysteryDice.Patches
{
    public static class GetEnemies
    {
        public static SpawnableMapObject Bertha;
        public static SpawnableMapObject SpawnableTP;
    }
}

namespace MysteryDice.Effects
{
    public class Fly
    {
        public static bool CanFly;
        public static bool isFlying;
        public static int tapCount;
    }

    public static class BerthaLever
    {
        public static void SpawnBerthaOnLever()
        {
            var lever = GameObject.Find("StartGameLever");
            Object.Instantiate(Patches.GetEnemies.Bertha.prefabToSpawn, lever.transform.position, Quaternion.identity, RoundManager.Instance.mapPropsContainer.transform);
        }
    }
}

namespace MysteryDice
{
    public class Networker : Unity.Netcode.NetworkBehaviour
    {
        public void MovingTrapsInitServerRPC() => Object.Instantiate(Patches.GetEnemies.SpawnableTP.prefabToSpawn);

        public void TPOverflowServerRPC() => Object.Instantiate(Patches.GetEnemies.SpawnableTP.prefabToSpawn);

        public void TPOverflowOutsideServerRPC() => Object.Instantiate(Patches.GetEnemies.SpawnableTP.prefabToSpawn);
    }
}
