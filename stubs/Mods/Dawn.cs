// Stand-in for DawnLib (Dawn): DungeonRegistrationHandler.TryInjectTileSets adds each registered custom tile set's
// tiles to the tile list of the dungeon it names; a tile set registered without tiles throws NullReferenceException,
// one naming an unknown dungeon KeyNotFoundException.
using System.Collections.Generic;

namespace Dawn
{
    public class CustomTileSet
    {
        public string Dungeon;
        public List<string> Tiles;
    }

    public static class DungeonRegistrationHandler
    {
        public static void TryInjectTileSets(Dictionary<string, List<string>> dungeonTiles, List<CustomTileSet> tileSets)
        {
            foreach (var tileSet in tileSets)
            {
                var tiles = dungeonTiles[tileSet.Dungeon];
                foreach (var tile in tileSet.Tiles) tiles.Add(tile);
            }
        }
    }
}
