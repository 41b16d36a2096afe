using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    // For the dedicated solo voice, report isSpeaking from the audio source's
    // actual playback state.
    [HarmonyPatch(typeof(TTSVoice), "Update")]
    public class SoloTtsVoiceUpdatePatch
    {
        /// <summary>
        /// Only the solo voice skips vanilla Update. For that voice, isSpeaking follows the audio
        /// source's playback alone, and every other voice runs vanilla.
        /// </summary>
        private static bool Prefix(TTSVoice __instance, ref bool ___isSpeaking, AudioSource ___audioSource)
        {
            if (!SoloTtsController.Owns(__instance))
            {
                return true;
            }

            ___isSpeaking = ___audioSource && ___audioSource.isPlaying;
            return false;
        }
    }
}
