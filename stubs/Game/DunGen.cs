// Stand-in for DunGen (the dungeon generator Lethal Company uses): RuntimeDungeon whose field Generator has the field
// LengthMultiplier and the property CurrentDungeon, whose property DungeonFlow is a DunGen.Graph.DungeonFlow, in the
// forms the plugin reads by reflection.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public float LengthMultiplier = 1f;
        public Dungeon CurrentDungeon { get; set; }
    }

    public class Dungeon : MonoBehaviour
    {
        public Graph.DungeonFlow DungeonFlow { get; set; }
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
    }
}
