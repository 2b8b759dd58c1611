// Stand-in for the x753 Mimics mod: the interior whitelist, the host's networker holding the fake-exit count weights,
// and the API hook called after a mimic exit is created in place of an original doorway.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Mimics
{
    public class Mimics
    {
        public static List<string> InteriorWhitelist = new List<string>();
    }

    public class MimicNetworker : NetworkBehaviour
    {
        public static MimicNetworker Instance;
        public NetworkVariable<int> SpawnWeight0 = new NetworkVariable<int>(23);
        public NetworkVariable<int> SpawnWeight1 = new NetworkVariable<int>(67);
        public NetworkVariable<int> SpawnWeight2 = new NetworkVariable<int>(7);
        public NetworkVariable<int> SpawnWeight3 = new NetworkVariable<int>(1);
        public NetworkVariable<int> SpawnWeight4 = new NetworkVariable<int>(1);
        public NetworkVariable<int> SpawnWeightMax = new NetworkVariable<int>(1);

        private void Awake()
        {
            Instance = this;
        }
    }
}

namespace Mimics.API
{
    public static class MainMimicsAPI
    {
        public static void OnMimicCreated(Component mimic, Component original)
        {
        }
    }
}
