// Stand-in for the Emergency Dice mod (MysteryDice): the Fly effect keeps the local player's flight in static fields
// (CanFly, isFlying, and tapCount, the jump presses counted towards taking off).
namespace MysteryDice.Effects
{
    public class Fly
    {
        public static bool CanFly;
        public static bool isFlying;
        public static int tapCount;
    }
}
