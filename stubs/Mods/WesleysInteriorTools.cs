// Stand-in for Wesley's Interiors tools (WesleysInteriorTools): the Smile enemy, DiscmanVariant, chases at
// currentChaseSpeed and fades in between MaxVanishDistance and MinVanishDistance from the player; Start applies the
// distances with SetCurrentVisibility (there is no model to fade here).
namespace WesleysInteriorTools.EnemyAiChanges
{
    public class DiscmanVariant : EnemyAI
    {
        public float currentChaseSpeed = 8f;
        public float MinVanishDistance = 3f;
        public float MaxVanishDistance = 6f;

        public override void Start() => SetCurrentVisibility();

        public void SetCurrentVisibility() { }
    }
}
