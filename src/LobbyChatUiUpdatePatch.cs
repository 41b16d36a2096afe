using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    // In singleplayer gameplay, bind the chat UI to the solo TTS voice.
    [HarmonyPatch(typeof(LobbyChatUI), "Update")]
    public class LobbyChatUiUpdatePatch
    {
        /// <summary>
        /// The field is reassigned every frame before vanilla Update runs, but only while the solo
        /// voice exists in singleplayer gameplay.
        /// </summary>
        private static void Prefix(LobbyChatUI __instance, ref TTSVoice ___ttsVoice)
        {
            if (!SemiFunc.IsMultiplayer() && __instance.isGameplay && SoloTtsController.Voice)
            {
                ___ttsVoice = SoloTtsController.Voice;
            }
        }
    }
}
