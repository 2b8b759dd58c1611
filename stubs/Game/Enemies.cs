// Stand-in for Lethal Company's enemy types (Assembly-CSharp): EnemyAI and the subclasses whose own methods the
// plugin patches (each declares them, as the game's do, so no patch lands on every enemy). EnemyAI.HitEnemy leaves
// enemyHP alone, as the game's base does (an enemy that can be hurt lowers it in its own override), KillEnemy marks
// the enemy dead and destroys it when asked; JesterAI.DoAIInterval moves the agent to its destination, a Maneater
// baby faces what it observes, a Hoarder Bug drops its item; other AI bodies are empty.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public Vector3 destination;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public Transform eye;

    public virtual void Start() { }

    public virtual void Update() { }

    public virtual void DoAIInterval() { }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy)
        {
            Object.Destroy(gameObject);
        }
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        KillEnemy(overrideDestroy || enemyType != null && enemyType.destroyOnDeath);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool alwaysAllowHitting;
}

public class JesterAI : EnemyAI
{
    public float beginCrankingTimer;

    public override void Update() { }

    public override void DoAIInterval()
    {
        agent.SetDestination(destination);
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public Transform headTransform;
    public bool inKillAnimation;
    public bool running;
    public bool sprinting;
    public bool crouching;

    public override void Start() { }

    public override void Update() { }

    // The Masked's AI heads for its target player.
    public override void DoAIInterval()
    {
        if (targetPlayer != null) agent.SetDestination(targetPlayer.transform.position);
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }
}

public class SandSpiderAI : EnemyAI
{
    public override void Update() { }

    public void MoveLegsProcedurally() { }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }
}

public enum BabyState
{
    Roaming,
    Playing,
    Observing,
    Watching
}

public class CaveDwellerAI : EnemyAI
{
    public BabyState babyState;
    public GameObject observingObject;

    // While observing, the baby keeps facing the object it observes.
    public void BabyUpdate()
    {
        if (babyState == BabyState.Observing) transform.rotation = Quaternion.LookRotation(observingObject.transform.position - transform.position);
    }

    public void StopObserving(bool eatScrap)
    {
        observingObject = null;
    }
}

public class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;
}

public class HoarderBugAI : EnemyAI
{
    public HoarderBugItem heldItem;

    public static List<HoarderBugItem> HoarderBugItems = new List<HoarderBugItem>();

    /// <summary>
    /// Only distance decides here, and searchForItemsOfStatus, width and proximityAwareness are
    /// ignored. The game's version also checks the view angle and the line of sight.
    /// </summary>
    public HoarderBugItem CheckLineOfSightForItem(int searchForItemsOfStatus = 0, float width = 45f, int range = 60, float proximityAwareness = -1f)
    {
        foreach (var item in HoarderBugItems)
        {
            if (Vector3.Distance(eye.position, item.itemGrabbableObject.transform.position) <= range) return item;
        }

        return null;
    }

    // Drops the held item here (the game also tells the other machines through its drop RPC).
    public void DropItemAndCallDropRPC(NetworkObject dropItemNetworkObject, bool droppedInElevator = true)
    {
        dropItemNetworkObject.GetComponent<GrabbableObject>().isHeldByEnemy = false;
        heldItem = null;
    }
}

public class BlobAI : EnemyAI
{
}
