// Stand-in for the Universal Radar mod (ScienceBird.UniversalRadar): a plugin that binds, per moon, its
// `Moon Overrides - LLL` entries: the radar terrain mode and whether radar objects are shown.
using BepInEx;

namespace UniversalRadar
{
    [BepInPlugin("ScienceBird.UniversalRadar", "Universal Radar", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var moon in new[] { "823 Bozoros", "8 Titan" })
            {
                Config.Bind("Moon Overrides - LLL", moon, "Default", "Radar terrain mode for this moon (Default or Ignore).");
                Config.Bind("Moon Overrides - LLL", moon + " - Show Radar Objects", true, "Shows radar objects on this moon.");
            }
        }
    }
}
