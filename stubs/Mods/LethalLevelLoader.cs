// Stand-in for the LethalLevelLoader mod: PatchedContent.ExtendedLevels, the loader's list of levels, each linking a
// SelectableLevel with the route price the loader resolved for it; DungeonManager.GetValidExtendedDungeonFlows returns
// the interiors a level can use with their rarities (entries with `rarity` and `extendedDungeonFlow`, whose
// DungeonName names the interior).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalLevelLoader
{
    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel { get; set; }
        public int RoutePrice { get; set; }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    public class ExtendedDungeonFlow : ScriptableObject
    {
        public string DungeonName { get; set; }
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;
    }

    public static class DungeonManager
    {
        // The candidates that are valid for the level: those with a positive rarity.
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(List<ExtendedDungeonFlowWithRarity> candidates)
        {
            return candidates.Where(entry => entry.rarity > 0).ToList();
        }
    }
}
