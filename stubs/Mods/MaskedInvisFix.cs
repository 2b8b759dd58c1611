// Stand-in for the MaskedInvisFix mod: its plugin's static switch that makes it toggle Masked models.
namespace MaskedInvisFix
{
    public class Plugin
    {
        public static bool MaskedInvisibilityFix = true;
    }
}
