// Stand-in for Lethal Company's player types (Assembly-CSharp: GameNetcodeStuff.PlayerControllerB, DeadBodyInfo,
// CauseOfDeath): the fields the plugin reads and writes, and the methods it calls or patches, doing the plain part
// of their work (damage lowers health, a kill marks the player dead, a teleport moves it, slot methods index ItemSlots).
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public PlayerControllerB playerScript;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public GrabbableObject grabBodyObject;
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public Transform secondaryAttachedTo;
    public Rigidbody secondaryAttachedLimb;
    public bool matchPositionExactly;
    public bool wasMatchingPosition;
    public bool canBeGrabbedBackByPlayers;
    public bool isInShip;
    public bool parentedToShip;
    public bool deactivated;

    public void SetBodyPartsKinematic(bool setKinematic = true)
    {
        foreach (var part in bodyParts)
        {
            if (part != null) part.isKinematic = setKinematic;
        }
    }

    public void SetRagdollPositionSafely(Vector3 newPosition, bool disableSpecialEffects = false)
    {
        transform.position = newPosition;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isClimbingLadder;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool justConnected = true;
        public bool sentPlayerValues;
        public int health = 100;
        public bool hasBeenCriticallyInjured;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public bool clampLooking;
        public bool overridePoisonValue;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool disableInteract;
        public bool activatingItem;
        public bool twoHanded;
        public bool inShockingMinigame;
        public bool inSpecialInteractAnimation;
        public bool freeRotationInInteractAnimation;
        public bool disableSyncInAnimation;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public Vector3 externalForceAutoFade;
        public float carryWeight = 1f;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public int sourcesCausingSinking;
        public bool voiceMuffledByEnemy;
        public bool parentedToElevatorLastFrame;
        public bool setPositionOfDeadPlayer;
        public bool hasBegunSpectating;
        public PlayerControllerB spectatedPlayerScript;
        public Transform overrideGameOverSpectatePivot;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI redirectToEnemy;
        public Vector3 serverPlayerPosition;
        public DeadBodyInfo deadBody;
        public Camera gameplayCamera;
        public TextMeshProUGUI cursorTip;
        public Animator playerBodyAnimator;
        public Animator mapRadarDotAnimator;
        public Light nightVisionRadar;
        public Light helmetLight;
        public AudioSource statusEffectAudio;
        public CharacterController thisController;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // The stub checks only these two flags; the game's DamagePlayer also returns unless
            // this client owns the player, and it plays damage sounds and updates the HUD, none of
            // which happens here.
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }

            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation, default);
            }
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // The stub calls the client RPC directly; the game runs KillPlayer on the owner and
            // reaches the client RPC through a server RPC.
            KillPlayerClientRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            // spawnBody, bodyVelocity, causeOfDeath and the rest are ignored: no ragdoll is
            // spawned and deadBody is left unchanged, whereas the game spawns a body when
            // spawnBody is true.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            var round = StartOfRound.Instance;
            if (round != null)
            {
                round.livingPlayers = Mathf.Max(0, round.livingPlayers - 1);
            }
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // withRotation, rot and the other flags are ignored; the game also turns the player
            // when withRotation is true.
            transform.position = pos;
            serverPlayerPosition = pos;
        }

        public int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }

            for (var i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                {
                    return i;
                }
            }

            return -1;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            var hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.itemSlotIconFrames[currentItemSlot].enabled = false;
                hud.itemSlotIconFrames[slot].enabled = true;
            }

            currentItemSlot = slot;
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
            }

            currentlyHeldObjectServer = ItemSlots[slot];
            currentlyHeldObject = ItemSlots[slot];
        }

        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            SentNewPlayerValues.Add(newPlayerSteamId);
        }

        // Stand-in record of the requests this player sent (there is no server to receive them).
        public readonly List<ulong> SentNewPlayerValues = new List<ulong>();

        /// <summary>
        /// Empty bodies, unlike the game, where these change the player's model, animation or
        /// state.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
        public void ResetZAndXRotation() { }
        public void Crouch(bool crouch) { }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) { }
        public void DisableJetpackControlsLocally() { }
        public void UpdatePlayerPositionRpc(Vector3 newPos, bool inElevator, bool inShipRoom, bool exhausted, bool isPlayerGrounded)
        {
            serverPlayerPosition = newPos;
        }
    }
}
