// Stand-in for the Poltergeist mod (Poltergeist): the ghost spectator camera controller, the mod's patch flags and its
// enemy interactible, with only the members the plugin reads, calls or patches. EnableCam/DisableCam switch the
// ghost camera, its lights and the controller on and off; GetTipText names the enemy a ghost can interact with.
using UnityEngine;

namespace Poltergeist
{
    public static class Patches
    {
        public static bool vanillaMode;
        public static bool camControllerActive;
        public static bool shouldGameOver;
    }

    public class SpectatorCamController : MonoBehaviour
    {
        public static SpectatorCamController instance;
        public Camera cam;
        public Light[] lights = new Light[0];
        public object currentGhostInteractible;

        private void Awake()
        {
            instance = this;
        }

        public void EnableCam()
        {
            enabled = true;
            cam.enabled = true;
            foreach (var light in lights) light.enabled = true;
            Patches.camControllerActive = true;
        }

        public void DisableCam()
        {
            enabled = false;
            cam.enabled = false;
            foreach (var light in lights) light.enabled = false;
            Patches.camControllerActive = false;
        }
    }
}

namespace Poltergeist.GhostInteractibles.Specific
{
    public class EnemyInteractible : MonoBehaviour
    {
        public EnemyAI enemy;

        public string GetTipText()
        {
            return "Possess " + enemy.enemyType.enemyName;
        }
    }
}
