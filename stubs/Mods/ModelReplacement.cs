// Stand-in for ModelReplacementAPI (meow.ModelReplacementAPI): BodyReplacementBase, the replacement model on a
// player. UpdateItemTransform moves heldItem into the model's hand once it is the item in the player's current slot,
// which it reads from controller.ItemSlots (out of range for a slot index past the inventory); CreateAndParentRagdoll
// builds the replacement ragdoll under the game's ragdoll. The Masked replacement's LateUpdate updates its avatar
// while the avatar is enabled; MaskedAvatarUpdater.UpdateModel puts the replacement model where the Masked is.
// AvatarUpdater finds bones by name under the replacement model (avatar) and the player, and UpdateModel moves the
// avatar's spine onto the player's (throwing NullReferenceException when a spine is missing).
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public GrabbableObject heldItem;
        public GameObject replacementDeadBody;

        public PlayerControllerB controller { get; set; }

        public void UpdateItemTransform()
        {
            if (heldItem == null) return;
            if (controller.ItemSlots[controller.currentItemSlot] == heldItem) heldItem.transform.position = transform.position;
        }

        public void CreateAndParentRagdoll(DeadBodyInfo bodyinfo)
        {
            replacementDeadBody = new GameObject("Replacement ragdoll");
            replacementDeadBody.AddComponent<SkinnedMeshRenderer>();
            replacementDeadBody.transform.SetParent(bodyinfo.transform, false);
        }
    }
}

namespace ModelReplacement.Scripts.Enemies
{
    public class MaskedAvatarUpdater : MonoBehaviour
    {
        public Animator replacementAnimator;

        public void UpdateModel()
        {
            replacementAnimator.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }
}

namespace ModelReplacement.Monobehaviors.Enemies
{
    public class MaskedReplacementBase : MonoBehaviour
    {
        public Scripts.Enemies.MaskedAvatarUpdater avatar { get; set; }

        private void LateUpdate()
        {
            if (avatar.enabled) avatar.UpdateModel();
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        public Transform avatar;
        public Transform player;

        public Transform GetAvatarTransformFromBoneName(string boneName) => Find(avatar, boneName);

        public Transform GetPlayerTransformFromBoneName(string boneName) => Find(player, boneName);

        public void UpdateModel()
        {
            var spine = GetPlayerTransformFromBoneName("spine");
            GetAvatarTransformFromBoneName("spine").SetPositionAndRotation(spine.position, spine.rotation);
        }

        private static Transform Find(Transform root, string boneName)
        {
            foreach (var bone in root.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == boneName) return bone;
            }
            return null;
        }
    }
}
