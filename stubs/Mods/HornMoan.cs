// Stand-in for the HornMoan mod: PipePatch.AudioPatch loads its two clips (near, far) into `clips` on every call and
// puts them into an Airhorn's noise arrays.
using System.Collections.Generic;
using UnityEngine;

namespace HornMoan
{
    public static class PipePatch
    {
        public static List<AudioClip> clips = new List<AudioClip>();

        public static void AudioPatch(GrabbableObject item)
        {
            clips = new List<AudioClip> { Load("moan.mp3"), Load("moan_far.mp3") };
            var noisemaker = item.GetComponent<NoisemakerProp>();
            if (item.itemProperties.name != "Airhorn") return;
            noisemaker.noiseSFX[0] = clips[0];
            noisemaker.noiseSFXFar[0] = clips[1];
        }

        private static AudioClip Load(string file) => new AudioClip { name = file };
    }
}
