// Stand-in for the Symbiosis mod: Mod_HoarderBug, its behaviour on a Hoarder Bug (Original, set when it is attached),
// makes the bug use its held item (HoarderBugUseItem) and, after the bug is killed, drops that item (PostKillEnemy)
// on every machine.
using Unity.Netcode;
using UnityEngine;

namespace Symbiosis.ModBehaviours
{
    public class Mod_HoarderBug : MonoBehaviour
    {
        public HoarderBugAI Original { get; set; }

        public void HoarderBugUseItem() => Original.heldItem.itemGrabbableObject.ItemActivate(true);

        public void PostKillEnemy() => Original.DropItemAndCallDropRPC(Original.heldItem.itemGrabbableObject.GetComponent<NetworkObject>(), false);
    }
}
