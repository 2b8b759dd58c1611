// Stand-in for the ModelReplacement mod: AvatarUpdater finds bones by name under the replacement model (avatar) and
// the player, and UpdateModel moves the avatar's spine onto the player's (throwing NullReferenceException when a
// spine is missing).
using UnityEngine;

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
