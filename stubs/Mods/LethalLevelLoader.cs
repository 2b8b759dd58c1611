// Stand-in for the LethalLevelLoader mod: PatchedContent.ExtendedLevels, the loader's
// list of levels, each linking a SelectableLevel with the route price the loader resolved for it.
using System.Collections.Generic;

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
}
