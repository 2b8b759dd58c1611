// Stand-in for the Scary mod (Scary.ScaryAI): MoveToClosestPlayer targets the closest living player and heads for
// them (NullReferenceException when no player exists), PerformTeleportIfFacingPlayer is a coroutine that puts Scary
// in front of its target, EmitPSClientRpc plays the scare on the clients (no particles here), and
// timeSinceHittingLocalPlayer counts the seconds of game time since the last scare, each frame.
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace Scary
{
    public class ScaryAI : EnemyAI
    {
        public float timeSinceHittingLocalPlayer;

        public override void Update() => timeSinceHittingLocalPlayer += Time.deltaTime;

        public void MoveToClosestPlayer()
        {
            PlayerControllerB closest = null;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!player.isPlayerControlled || player.isPlayerDead) continue;
                if (closest == null || Vector3.Distance(player.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position)) closest = player;
            }
            targetPlayer = closest;
            destination = closest.transform.position;
        }

        public IEnumerator PerformTeleportIfFacingPlayer()
        {
            if (targetPlayer == null) yield break;
            transform.position = targetPlayer.transform.position + targetPlayer.transform.forward * 2f;
        }

        public void EmitPSClientRpc() { }
    }
}
