// Stand-in for the TooManyEmotes mod (TooManyEmotes): the Masked enemies' emote controllers and the patcher methods the
// plugin patches or calls. CalculateShouldEmoteChance lets a living Masked emote; GetRandomUnlockedEmote picks one of
// the unlocked emotes at random; SendUpdateMaskedEnemyEmoteToClients makes the Masked perform it.
using System.Collections.Generic;
using UnityEngine;

namespace TooManyEmotes
{
    public class UnlockableEmote
    {
        public int emoteId;
    }

    public class EmoteControllerMaskedEnemy : MonoBehaviour
    {
        public static Dictionary<MaskedPlayerEnemy, EmoteControllerMaskedEnemy> allMaskedEnemyEmoteControllers = new Dictionary<MaskedPlayerEnemy, EmoteControllerMaskedEnemy>();
        public MaskedPlayerEnemy maskedEnemy;
        public UnlockableEmote performingEmote;

        private void Awake()
        {
            maskedEnemy = GetComponent<MaskedPlayerEnemy>();
            allMaskedEnemyEmoteControllers[maskedEnemy] = this;
        }
    }
}

namespace TooManyEmotes.Patches
{
    public static class MaskedEnemyPatcher
    {
        private static readonly System.Random Random = new System.Random();
        private static readonly List<UnlockableEmote> UnlockedEmotes = new List<UnlockableEmote> { new UnlockableEmote { emoteId = 1 }, new UnlockableEmote { emoteId = 2 }, new UnlockableEmote { emoteId = 3 } };

        public static bool CalculateShouldEmoteChance(EmoteControllerMaskedEnemy emoteController)
        {
            return emoteController.maskedEnemy != null && !emoteController.maskedEnemy.isEnemyDead;
        }

        public static UnlockableEmote GetRandomUnlockedEmote(EmoteControllerMaskedEnemy emoteController)
        {
            return UnlockedEmotes[Random.Next(UnlockedEmotes.Count)];
        }

        public static void SendUpdateMaskedEnemyEmoteToClients(EmoteControllerMaskedEnemy emoteController, int emoteId)
        {
            emoteController.performingEmote = UnlockedEmotes.Find(emote => emote.emoteId == emoteId);
        }
    }
}
