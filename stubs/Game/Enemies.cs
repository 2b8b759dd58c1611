// Stand-in for Lethal Company's enemy types (Assembly-CSharp): EnemyAI and the subclasses whose own methods the
// plugin patches (each declares them, as the game's do, so no patch lands on every enemy). Hits lower enemyHP,
// KillEnemy marks the enemy dead and destroys it when asked; AI bodies are empty.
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
        enemyHP -= force;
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

    public override void DoAIInterval() { }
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

    public void BabyUpdate() { }

    public void StopObserving(bool eatScrap) { }
}

public class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;
}

public class HoarderBugAI : EnemyAI
{
    public HoarderBugItem heldItem;

    public static List<HoarderBugItem> HoarderBugItems = new List<HoarderBugItem>();

    public HoarderBugItem CheckLineOfSightForItem(int searchForItemsOfStatus = 0, float width = 45f, int range = 60, float proximityAwareness = -1f)
    {
        foreach (var item in HoarderBugItems)
        {
            if (item.itemGrabbableObject.transform != null) return item;
        }

        return null;
    }
}

public class BlobAI : EnemyAI
{
}
