// Stand-in for ModelReplacementAPI (meow.ModelReplacementAPI): BodyReplacementBase, the replacement model on a
// player. UpdateItemTransform moves heldItem into the model's hand once it is the item in the player's current slot,
// which it reads from controller.ItemSlots (out of range for a slot index past the inventory). AvatarUpdater finds
// bones by name under the replacement model (avatar) and the player, and UpdateModel moves the avatar's spine onto
// the player's (throwing NullReferenceException when a spine is missing).
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public GrabbableObject heldItem;

        public PlayerControllerB controller { get; set; }

        public void UpdateItemTransform()
        {
            if (heldItem == null) return;
            if (controller.ItemSlots[controller.currentItemSlot] == heldItem) heldItem.transform.position = transform.position;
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
