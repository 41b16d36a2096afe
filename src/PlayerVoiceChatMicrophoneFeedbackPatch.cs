/*
 * Loops the default microphone back through the voice-chat AudioSource outside real multiplayer,
 * and turns the captured samples into PlayerVoiceChat's loudness values. The Update Postfix and
 * SoloUpdate follow the same path. They return when the plugin is disabled, stop the loop in real
 * multiplayer, and leave everything alone while the solo TTS voice plays. Next they check the
 * recorder's TransmitEnabled or the V key. If either is on, EnsureMic starts or reattaches the
 * loop and loudness comes from the clip; otherwise StopMic ends recording and the loudness fields
 * are zeroed. Clip, buffer, active flag, cached reflection members and log timers are static, so
 * every PlayerVoiceChat shares one microphone loop.
 */
using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    // Outside real multiplayer, loop the microphone into the PlayerVoiceChat
    // AudioSource while transmitting or while V is held, and drive the
    // loudness fields from the captured samples.
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    public class PlayerVoiceChatMicrophoneFeedbackPatch
    {
        /// <summary>
        /// Loudness is the mean absolute sample times this gain, clamped to 1: a mean of 0.05 gives
        /// 0.2, a mean of 0.3 gives 1.2 and is clamped to 1.
        /// </summary>
        private const float MicGain = 4f;
        /// <summary>
        /// micClip and sampleBuf are set together by EnsureMic and cleared together by StopMic;
        /// micActive turns true only after a clip was attached and played.
        /// </summary>
        private static AudioClip micClip;
        private static float[] sampleBuf;
        private static bool micActive;
        /// <summary>
        /// One timer throttles the speaking diagnostics and the Input and Microphone.Start errors,
        /// in both paths, so any of these messages can hold back the others.
        /// </summary>
        private static float lastLog = -1f;
        /// <summary>
        /// Limits the general state dump to one line every 2 seconds.
        /// </summary>
        private static float lastDiagLog = -1f;
        private static System.Reflection.MethodInfo getDataMethod;
        /// <summary>
        /// Looked up from the runtime type of the first recorder seen and reused for every later
        /// recorder; while the lookup returns null it is retried on each call.
        /// </summary>
        private static System.Reflection.PropertyInfo transmitEnabledProp;
        private static void Postfix(
            AudioSource ___audioSource,
            object ___recorder,
            ref float ___clipLoudness,
            ref float ___clipLoudnessNoTTS,
            ref float ___clipLoudnessTTS)
        {
            // Disabled plugin returns before anything, so neither the loop nor the loudness fields
            // are touched.
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }

            float now = Time.time;

            if (SoloChatVoiceKeepPlugin.DiagEnabled && (now - lastDiagLog) > 2f)
            {
                lastDiagLog = now;
                try
                {
                    // Logged as -1 when no GameManager exists.
                    var gm = -1;
                    if (GameManager.instance != null)
                    {
                        gm = GameManager.instance.gameMode;
                    }
                    SoloChatVoiceKeepPlugin.Diag("[MIC] diag gm=" + gm + " audioNull=" + (___audioSource == null) + " recorderNull=" + (___recorder == null) + " isSpeaking=" + SoloTtsController.IsSpeaking);
                }
                catch (System.Exception ex)
                {
                    SoloChatVoiceKeepPlugin.ModLog.LogError("[MIC] diag error: " + ex.Message);
                }
            }

            // In real multiplayer the loop is stopped and the method returns before the loudness
            // fields are written.
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                StopMic(___audioSource);
                return;
            }

            // While the solo TTS plays, nothing is stopped or zeroed: a running loop keeps playing
            // and the loudness fields keep whatever values they hold.
            if (SoloTtsController.IsSpeaking)
            {
                return;
            }

            bool transmitting = false;

            if (___recorder != null)
            {
                if (transmitEnabledProp == null)
                {
                    transmitEnabledProp = AccessTools.Property(___recorder.GetType(), "TransmitEnabled");
                }

                if (transmitEnabledProp != null)
                {
                    // transmitting follows TransmitEnabled. Holding V below has the same
                    // effect.
                    transmitting = (bool)transmitEnabledProp.GetValue(___recorder, null);
                }
            }

            bool vKeyDown = false;
            // A failing key query counts as not pressed, and its error is logged at most every 5
            // seconds.
            try { vKeyDown = Input.GetKey(KeyCode.V); }
            catch (System.Exception ex)
            {
                vKeyDown = false;
                if ((Time.time - lastLog) > 5f)
                {
                    lastLog = Time.time;
                    SoloChatVoiceKeepPlugin.ModLog.LogError("[MIC] Input.GetKey failed: " + ex.Message);
                }
            }

            // Either source turns the loop on. If the AudioSource, the clip or GetData is missing,
            // control falls through to the stop-and-zero path below.
            if (transmitting || vKeyDown)
            {
                if (___audioSource != null)
                {
                    EnsureMic(___audioSource);

                    if (micClip != null && sampleBuf != null)
                    {
                        if (getDataMethod == null)
                        {
                            // The exact (float[], int) overload is resolved by reflection; while
                            // it stays null the lookup and its error log repeat on later frames.
                            getDataMethod = typeof(AudioClip).GetMethod("GetData", new System.Type[] { typeof(float[]), typeof(int) });
                            if (getDataMethod == null)
                            {
                                SoloChatVoiceKeepPlugin.ModLog.LogError("[MIC] AudioClip.GetData(float[],int) not found");
                            }
                        }

                        if (getDataMethod != null)
                        {
                            // Reading from offset 0 fills the whole 44100-sample buffer, so the
                            // loudness averages the entire one-second loop, not only the newest
                            // samples.
                            getDataMethod.Invoke(micClip, new object[] { sampleBuf, 0 });

                            float sum = 0f;
                            for (int i = 0; i < sampleBuf.Length; i++)
                            {
                                sum += Mathf.Abs(sampleBuf[i]);
                            }

                            // Example: a summed magnitude of 2205 over 44100 samples is a mean of
                            // 0.05, times 4 gives 0.2.
                            float loudness = Mathf.Clamp01(sum / sampleBuf.Length * MicGain);

                            // clipLoudnessTTS is left as it is on this path; only the two non-TTS
                            // fields follow the microphone.
                            ___clipLoudness = loudness;
                            ___clipLoudnessNoTTS = loudness;

                            if (SoloChatVoiceKeepPlugin.DiagEnabled && (now - lastLog) > 0.5f)
                            {
                                lastLog = now;
                                SoloChatVoiceKeepPlugin.Diag("[MIC] speaking loud=" + loudness.ToString("F4") + " pos=" + Microphone.GetPosition(null) + " samples=" + sampleBuf.Length);
                            }

                            // Returning here skips the stop-and-zero step, so the loop keeps
                            // running into the next frame.
                            return;
                        }
                    }
                }
            }

            // Reached when nothing is transmitting or a step above failed; all three loudness
            // fields are reset.
            StopMic(___audioSource);
            ___clipLoudness = 0f;
            ___clipLoudnessNoTTS = 0f;
            ___clipLoudnessTTS = 0f;
        }

        /// <summary>
        /// Starts the default device looping at one second and 44100 Hz, then plays it through the
        /// voice AudioSource as 2D sound at full volume. If a loop is already running on this
        /// source, nothing happens; a new source, as after a level reload, gets the running clip.
        /// If the start fails, micActive stays false, so the next frame tries again.
        /// </summary>
        private static void EnsureMic(AudioSource audioSource)
        {
            if (micActive && micClip != null && audioSource.clip == micClip)
            {
                return;
            }

            string device = null;

            // A running recording is reused for a new source; only when none is active is a new
            // one started, with a null device meaning the default microphone.
            AudioClip clip = micActive && micClip != null ? micClip : Microphone.Start(device, true, 1, 44100);
            if (clip == null)
            {
                if ((Time.time - lastLog) > 2f)
                {
                    lastLog = Time.time;
                    SoloChatVoiceKeepPlugin.ModLog.LogError("[MIC] Microphone.Start failed");
                }
                return;
            }

            micClip = clip;
            // Sized to the one-second clip at 44100 Hz, so one GetData call covers the whole loop;
            // it is reallocated on each attach.
            sampleBuf = new float[44100];

            audioSource.clip = clip;
            audioSource.loop = true;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 1f;
            audioSource.Play();

            micActive = true;
            SoloChatVoiceKeepPlugin.ModLog.LogInfo("[MIC] microphone loop started");
        }

        private static void StopMic(AudioSource audioSource)
        {
            // Returns at once when no loop was started, so calling this every frame costs nothing.
            if (!micActive)
            {
                return;
            }

            if (audioSource != null)
            {
                audioSource.Stop();
                // Clearing the clip makes EnsureMic's fast-path check fail, so a later start
                // reattaches cleanly.
                audioSource.clip = null;
            }

            // A null device name ends the default microphone's recording, the same device
            // EnsureMic started.
            Microphone.End(null);

            micClip = null;
            sampleBuf = null;
            micActive = false;
            SoloChatVoiceKeepPlugin.ModLog.LogInfo("[MIC] microphone loop stopped");
        }

        // Same microphone handling for a given PlayerVoiceChat, reading and
        // writing its fields by reflection instead of through the Postfix.
        internal static void SoloUpdate(PlayerVoiceChat vc)
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }

            if (vc == null)
            {
                return;
            }

            AudioSource audioSource = null;
            try
            {
                // Each read repeats the field lookup; a lookup failure is swallowed, leaves the
                // source null and ends the call with no changes.
                audioSource = (AudioSource)AccessTools.Field(typeof(PlayerVoiceChat), "audioSource").GetValue(vc);
            }
            catch (System.Exception)
            {
            }

            if (audioSource == null)
            {
                return;
            }

            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                StopMic(audioSource);
                return;
            }

            if (SoloTtsController.IsSpeaking)
            {
                return;
            }

            object recorder = null;
            try
            {
                recorder = AccessTools.Field(typeof(PlayerVoiceChat), "recorder").GetValue(vc);
            }
            catch (System.Exception)
            {
            }

            bool transmitting = false;
            if (recorder != null)
            {
                if (transmitEnabledProp == null)
                {
                    // Shares the cached property and every other static with the Postfix, so both
                    // paths drive the same loop.
                    transmitEnabledProp = AccessTools.Property(recorder.GetType(), "TransmitEnabled");
                }
                if (transmitEnabledProp != null)
                {
                    transmitting = (bool)transmitEnabledProp.GetValue(recorder, null);
                }
            }

            bool vKeyDown = false;
            try { vKeyDown = Input.GetKey(KeyCode.V); }
            catch (System.Exception) { }

            if (transmitting || vKeyDown)
            {
                if (audioSource != null)
                {
                    EnsureMic(audioSource);

                    if (micClip != null && sampleBuf != null)
                    {
                        if (getDataMethod == null)
                        {
                            // No error is logged here when the overload is missing; the call then
                            // falls through to stop and zero.
                            getDataMethod = typeof(AudioClip).GetMethod("GetData", new System.Type[] { typeof(float[]), typeof(int) });
                        }

                        if (getDataMethod != null)
                        {
                            getDataMethod.Invoke(micClip, new object[] { sampleBuf, 0 });

                            float sum = 0f;
                            for (int i = 0; i < sampleBuf.Length; i++)
                            {
                                sum += Mathf.Abs(sampleBuf[i]);
                            }

                            float loudness = Mathf.Clamp01(sum / sampleBuf.Length * MicGain);

                            // Each field write has its own try, so a failed write does not prevent
                            // the next one.
                            try
                            {
                                AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness").SetValue(vc, loudness);
                            }
                            catch (System.Exception)
                            {
                            }

                            try
                            {
                                AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessNoTTS").SetValue(vc, loudness);
                            }
                            catch (System.Exception)
                            {
                            }

                            float diagNow = Time.time;
                            if (SoloChatVoiceKeepPlugin.DiagEnabled && (diagNow - lastLog) > 0.5f)
                            {
                                lastLog = diagNow;
                                SoloChatVoiceKeepPlugin.Diag("[MIC] solo speaking loud=" + loudness.ToString("F4"));
                            }

                            return;
                        }
                    }
                }
            }

            // Same stop-and-zero step as the Postfix, with every field write guarded on its own.
            StopMic(audioSource);
            try
            {
                AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness").SetValue(vc, 0f);
            }
            catch (System.Exception)
            {
            }
            try
            {
                AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessNoTTS").SetValue(vc, 0f);
            }
            catch (System.Exception)
            {
            }
            try
            {
                AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessTTS").SetValue(vc, 0f);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
