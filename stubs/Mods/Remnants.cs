// Stand-in for the Remnants mod: SpawnRemnantItemsBehaviour.GetAvailableNetworkRemnantItems lists every loaded item
// whose prefab is a network object, as the entries (with field `item`) it spawns beside bodies.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Remnants.Data
{
    public class NetworkRemnantItem
    {
        public Item item;
    }
}

namespace Remnants.Behaviours
{
    public class SpawnRemnantItemsBehaviour : MonoBehaviour
    {
        public List<Data.NetworkRemnantItem> GetAvailableNetworkRemnantItems()
        {
            var items = new List<Data.NetworkRemnantItem>();
            foreach (var item in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (item.spawnPrefab != null && item.spawnPrefab.GetComponent<NetworkObject>() != null) items.Add(new Data.NetworkRemnantItem { item = item });
            }
            return items;
        }
    }
}
