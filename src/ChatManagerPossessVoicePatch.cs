using HarmonyLib;

namespace SoloChatVoiceKeep
{
    // Keep the speaking timer at no less than 0.2 while the solo TTS voice plays.
    [HarmonyPatch(typeof(ChatManager), "PossessChatCustomLogic")]
    public class ChatManagerPossessVoicePatch
    {
        /// <summary>
        /// This runs after the vanilla logic, so the 0.2 floor applies to whatever value that logic
        /// left for this frame.
        /// </summary>
        private static void Postfix(ref float ___isSpeakingTimer)
        {
            if (!SemiFunc.IsMultiplayer() && SoloTtsController.IsSpeaking && ___isSpeakingTimer < 0.2f)
            {
                ___isSpeakingTimer = 0.2f;
            }
        }
    }
}
