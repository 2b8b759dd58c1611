// Stand-in for ModelReplacementAPI (meow.ModelReplacementAPI): a player's body replacement, whose replacement ragdoll
// CreateAndParentRagdoll builds under the game's ragdoll, and the Masked replacement, whose LateUpdate updates its
// avatar while the avatar is enabled; UpdateModel puts the replacement model where the Masked is.
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementDeadBody;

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
