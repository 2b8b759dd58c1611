// Stand-in for Lethal Company's item types (Assembly-CSharp): GrabbableObject and the subclasses the plugin reads.
// A belt bag's TryAddObjectToBag puts the item into objectsInBag; EnablePhysics switches the item's colliders; using a
// noisemaker plays its noise.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool isInFactory;
    public bool isHeldByEnemy;
    public bool heldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Collider[] propColliders = new Collider[0];

    public void EnablePhysics(bool enable)
    {
        // This switches every non-null collider, whereas the game leaves colliders tagged
        // InteractTrigger or DoNotSet as they are.
        foreach (var collider in propColliders)
        {
            if (collider != null) collider.enabled = enable;
        }
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
    public bool tryingAddToBag;

    public void ItemInteractLeftRight(bool right)
    {
    }

    public void TryAddObjectToBag(GrabbableObject gObject)
    {
        objectsInBag.Add(gObject);
        gObject.gameObject.SetActive(false);
    }
}

public class BoomboxItem : GrabbableObject
{
    public bool isPlayingMusic;
}

public class ShotgunItem : GrabbableObject
{
}

public class SprayPaintItem : GrabbableObject
{
}

public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio;
    public AudioClip[] noiseSFX = new AudioClip[1];
    public AudioClip[] noiseSFXFar = new AudioClip[1];

    /// <summary>
    /// This plays noiseAudio's current clip, whereas the game plays a randomly chosen noiseSFX clip
    /// and also raises a noise that nearby enemies hear.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true) => noiseAudio.Play();
}

public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
    public DeadBodyInfo ragdoll;
    public bool heldByEnemyThisFrame;
}
