/*
 * Sends singleplayer chat speech to the solo TTS voice. In multiplayer, or when the avatar's voice
 * chat already has a TTS voice, the original method runs. Otherwise the prefix calls TrySpeak.
 * Diagnostics are logged at most once per second.
 */
using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    // Speak solo messages through a rebuilt, persistent copy of the vanilla
    // Voice prefab's TTSVoice component.
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak")]
    public class PlayerAvatarChatMessageSpeakPatch
    {
        private static float lastLog = -1f;

        private static bool Prefix(PlayerAvatar __instance, string _message, bool crouching)
        {
            if (SemiFunc.IsMultiplayer() || SoloTtsController.HasExistingVanillaVoice(__instance))
            {
                return true;
            }

            bool speaking = SoloTtsController.TrySpeak(__instance, _message, crouching);

            float now = Time.time;
            if (SoloChatVoiceKeepPlugin.DiagEnabled && (now - lastLog) > 1f)
            {
                lastLog = now;
                SoloChatVoiceKeepPlugin.Diag("[TTS] ChatMessageSpeak solo len=" + (_message == null ? "null" : _message.Length.ToString()) + " crouch=" + crouching + " trySpeak=" + speaking + " ready=" + SoloTtsController.VoiceReady);
            }

            // Skipping the original only when TrySpeak accepted the message keeps the game's own
            // path for rejected ones.
            return !speaking;
        }
    }
}
