// Stand-in for ModelReplacementAPI (meow.ModelReplacementAPI): BodyReplacementBase, the replacement model on a
// player. UpdateItemTransform moves heldItem into the model's hand once it is the item in the player's current slot,
// which it reads from controller.ItemSlots (out of range for a slot index past the inventory).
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
