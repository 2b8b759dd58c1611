// Stand-in for Better Spray Paint (BetterSprayPaint.Ngo): SprayPaintItemNetExt, the network extension on a spray can,
// and PlayerNetExt, the one on a player. InActiveSlot reads the holder's ItemSlots at its current slot (no holder:
// NullReferenceException; a slot past ItemSlots: out of range). PaintSize reads the size the server shares and sets it
// through the holder's PlayerNetExt.SetPaintSizeServerRpc, which sets the size of the can the player holds. Update
// reads the can's item and, while the can is in the active slot, grows PaintSize while Equals is held (one a second).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BetterSprayPaint.Ngo
{
    public class SprayPaintItemNetExt : NetworkBehaviour
    {
        internal readonly NetworkVariable<float> paintSize = new NetworkVariable<float>(1f);

        public bool InActiveSlot
        {
            get
            {
                var item = GetComponent<GrabbableObject>();
                return item.playerHeldBy.ItemSlots[item.playerHeldBy.currentItemSlot] == item;
            }
        }

        public float PaintSize
        {
            get => paintSize.Value;
            set => GetComponent<GrabbableObject>().playerHeldBy.GetComponent<PlayerNetExt>().SetPaintSizeServerRpc(value);
        }

        private void Update()
        {
            var item = GetComponent<GrabbableObject>();
            if (item.playerHeldBy != null && InActiveSlot && Input.GetKey(KeyCode.Equals)) PaintSize += Time.deltaTime;
        }
    }

    public class PlayerNetExt : NetworkBehaviour
    {
        public void SetPaintSizeServerRpc(float size)
        {
            GetComponent<PlayerControllerB>().currentlyHeldObjectServer.GetComponent<SprayPaintItemNetExt>().paintSize.Value = size;
        }
    }
}
