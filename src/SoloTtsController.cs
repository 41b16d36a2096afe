/*
 * Keeps one persistent singleplayer TTS voice, copied from the game's Voice prefab TTS child and
 * parented under this MonoBehaviour. Update destroys the voice in multiplayer and waits for a
 * generated level and a local PlayerAvatar. It then rebinds a changed avatar and starts
 * CreateNativeVoice when no voice exists. TrySpeak speaks at once when ready. Otherwise it stores
 * one pending message, which CreateNativeVoice speaks one frame after the voice is built. A
 * resource failure sets a latch that is never cleared in this class, blocking further creation and
 * making TrySpeak return false.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    /// <summary>
    /// Awake stores the instance in a static, so all static members read whichever instance last
    /// awoke.
    /// </summary>
    public sealed class SoloTtsController : MonoBehaviour
    {
        /// <summary>
        /// Resolved once when the type loads; either may be null, which every use checks first.
        /// </summary>
        private static readonly FieldInfo TtsPlayerAvatarField = AccessTools.Field(typeof(TTSVoice), "playerAvatar");
        private static readonly FieldInfo PlayerAvatarVoiceChatField = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");

        private TTSVoice _voice;
        private AudioSource _audioSource;
        private PlayerAvatar _boundAvatar;
        /// <summary>
        /// _creating keeps Update and QueueOrSpeak from starting a second coroutine while one is
        /// building the voice.
        /// </summary>
        private bool _creating;
        private bool _ready;
        /// <summary>
        /// Besides limiting the error to one log line, this flag permanently stops creation
        /// attempts.
        /// </summary>
        private bool _resourceFailureLogged;
        /// <summary>
        /// Holds only the latest unsent message; each new call before the voice is ready overwrites
        /// the previous one.
        /// </summary>
        private string _pendingMessage;
        private bool _pendingCrouching;

        internal static SoloTtsController Instance { get; private set; }
        internal static TTSVoice Voice => Instance != null ? Instance._voice : null;
        /// <summary>
        /// Requires _ready as well as a playing source, so playback before the one-frame wait
        /// completes does not count.
        /// </summary>
        internal static bool IsSpeaking => Instance != null && Instance._ready && Instance._audioSource != null && Instance._audioSource.isPlaying;

        // Loudness from the TTS AudioSource's own output.
        static float[] loudnessBuf = new float[256];
        /// <summary>
        /// 256 samples of channel 0 are read through the reflected GetOutputData; a missing method
        /// or a failing call returns 0.
        /// </summary>
        static MethodInfo outputDataMethod;

        internal static float SampleTtsLoudness()
        {
            if (Instance == null || Instance._audioSource == null || !Instance._audioSource.isPlaying)
            {
                return 0f;
            }

            if (outputDataMethod == null)
            {
                outputDataMethod = typeof(AudioSource).GetMethod("GetOutputData", new Type[] { typeof(float[]), typeof(int) });
                if (outputDataMethod == null)
                {
                    return 0f;
                }
            }

            try
            {
                outputDataMethod.Invoke(Instance._audioSource, new object[] { loudnessBuf, 0 });
                float sum = 0f;
                for (int i = 0; i < loudnessBuf.Length; i++)
                {
                    sum += Mathf.Abs(loudnessBuf[i]);
                }

                // Example: a summed magnitude of 25.6 over 256 samples is a mean of 0.1, times 4
                // gives 0.4.
                return Mathf.Clamp01(sum / loudnessBuf.Length * 4f);
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        internal static bool VoiceReady => Instance != null && Instance._ready && Instance._voice != null;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (SemiFunc.IsMultiplayer())
            {
                DestroySoloVoice();
                return;
            }

            // Creation waits for a generated level and a local avatar, since the voice must be
            // bound to that avatar.
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !PlayerAvatar.instance)
            {
                return;
            }

            // When the local avatar changes, as after a level reload, the voice is rebound so its
            // playerAvatar field points at the current one.
            if (_voice && _boundAvatar != PlayerAvatar.instance)
            {
                BindAvatar(PlayerAvatar.instance);
            }

            if (!_voice && !_creating && !_resourceFailureLogged)
            {
                StartCoroutine(CreateNativeVoice(PlayerAvatar.instance));
            }
        }

        internal static bool HasExistingVanillaVoice(PlayerAvatar avatar)
        {
            if (!avatar || PlayerAvatarVoiceChatField == null)
            {
                return false;
            }

            var voiceChat = PlayerAvatarVoiceChatField.GetValue(avatar) as PlayerVoiceChat;
            // True only when the avatar's voice chat exists and already has a TTS voice; the patch
            // then lets the vanilla path speak.
            return voiceChat && voiceChat.ttsVoice;
        }

        internal static bool TrySpeak(PlayerAvatar avatar, string message, bool crouching)
        {
            // Rejecting null or empty messages returns false, so the original ChatMessageSpeak
            // runs.
            if (Instance == null || !avatar || string.IsNullOrEmpty(message))
            {
                return false;
            }

            return Instance.QueueOrSpeak(avatar, message, crouching);
        }

        internal static bool Owns(TTSVoice voice)
        {
            return Instance != null && Instance._voice == voice;
        }

        /// <summary>
        /// Stops a pending creation coroutine before destroying the voice, then releases the static
        /// instance only if it still points here.
        /// </summary>
        internal void Shutdown()
        {
            StopAllCoroutines();
            DestroySoloVoice();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void SpeakNow(string message, bool crouching)
        {
            // Speak with the current TTS locale code.
            string locale = "";
            // The locale stays empty when no LocalizationManager exists.
            if (LocalizationManager.instance != null)
            {
                locale = LocalizationManager.instance.TTSLocaleGetCode();
            }

            try
            {
                _voice.TTSSpeakNow(message, crouching, locale);
                SoloChatVoiceKeepPlugin.ModLog.LogInfo("[TTS] SpeakNow ok len=" + message.Length + " locale=" + locale + " voice=" + (_voice != null) + " audio=" + (_audioSource != null) + " playing=" + (_audioSource != null && _audioSource.isPlaying));
            }
            catch (Exception ex)
            {
                // A throwing speak call is only logged; the caller still counts the message as
                // handled.
                SoloChatVoiceKeepPlugin.ModLog.LogError("[TTS] SpeakNow threw: " + ex);
            }
        }

        /// <summary>
        /// Returns true even when the voice is not ready yet. The message is then kept as pending
        /// and creation is started; if creation fails right away, false is returned instead.
        /// </summary>
        private bool QueueOrSpeak(PlayerAvatar avatar, string message, bool crouching)
        {
            if (SemiFunc.IsMultiplayer())
            {
                return false;
            }

            if (_resourceFailureLogged)
            {
                return false;
            }

            if (_voice && _boundAvatar != avatar)
            {
                BindAvatar(avatar);
            }

            if (_ready && _voice)
            {
                SpeakNow(message, crouching);
                return true;
            }

            _pendingMessage = message;
            _pendingCrouching = crouching;
            if (!_creating)
            {
                StartCoroutine(CreateNativeVoice(avatar));
            }

            // StartCoroutine runs the body synchronously up to its first yield, so an immediate
            // creation failure has already set the latch and this returns false.
            return !_resourceFailureLogged;
        }

        private IEnumerator CreateNativeVoice(PlayerAvatar avatar)
        {
            _creating = true;
            if (!TryCreateNativeVoice(avatar))
            {
                _creating = false;
                yield break;
            }

            // After one frame, a voice destroyed in the meantime, as by DestroySoloVoice when
            // multiplayer starts, ends creation without marking ready.
            yield return null;
            _creating = false;
            if (!_voice)
            {
                yield break;
            }

            _ready = true;
            SoloChatVoiceKeepPlugin.ModLog.LogInfo("[TTS] Native singleplayer TTS voice is ready.");

            if (!string.IsNullOrEmpty(_pendingMessage))
            {
                string message = _pendingMessage;
                bool crouching = _pendingCrouching;
                // The pending slot is cleared before speaking, so a throw inside SpeakNow cannot
                // make it repeat.
                _pendingMessage = null;
                SpeakNow(message, crouching);
            }
        }

        private bool TryCreateNativeVoice(PlayerAvatar avatar)
        {
            if (TtsPlayerAvatarField == null)
            {
                LogResourceFailure("TTSVoice.playerAvatar could not be resolved.");
                return false;
            }

            PlayerVoiceChat prefabVoice = null;
            // The Resources prefab is tried first; if it lacks a TTS prefab, every loaded
            // PlayerVoiceChat, including inactive ones and assets, is scanned for the first that
            // has one.
            var voicePrefab = Resources.Load<GameObject>("Voice");
            if (voicePrefab)
            {
                prefabVoice = voicePrefab.GetComponent<PlayerVoiceChat>();
            }

            if (!prefabVoice || !prefabVoice.TTSprefab)
            {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<PlayerVoiceChat>())
                {
                    if (candidate && candidate.TTSprefab)
                    {
                        prefabVoice = candidate;
                        break;
                    }
                }
            }

            if (!prefabVoice || !prefabVoice.TTSprefab)
            {
                LogResourceFailure("The vanilla Voice prefab or its TTS prefab could not be found.");
                return false;
            }

            // Build the TTS object under this persistent component.
            var ttsObject = UnityEngine.Object.Instantiate(prefabVoice.TTSprefab, transform);
            ttsObject.name = "Solo Chat Vanilla TTS";
            ttsObject.transform.localPosition = Vector3.zero;
            ttsObject.transform.localRotation = Quaternion.identity;
            if (!ttsObject.activeSelf)
            {
                ttsObject.SetActive(true);
            }

            _voice = ttsObject.GetComponent<TTSVoice>();
            _audioSource = ttsObject.GetComponent<AudioSource>();
            // A partial object is destroyed and both references cleared, so Update never sees a
            // half-built voice.
            if (!_voice || !_audioSource)
            {
                UnityEngine.Object.Destroy(ttsObject);
                _voice = null;
                _audioSource = null;
                LogResourceFailure("The vanilla TTS prefab is missing TTSVoice or AudioSource.");
                return false;
            }

            // Routed to the prefab's TTS mixer group and played as 2D sound at full volume.
            _audioSource.outputAudioMixerGroup = prefabVoice.mixerTTSSound;
            _audioSource.spatialBlend = 0f;
            _audioSource.volume = 1f;
            BindAvatar(avatar);
            return true;
        }

        private void BindAvatar(PlayerAvatar avatar)
        {
            _boundAvatar = avatar;
            if (_voice && TtsPlayerAvatarField != null)
            {
                TtsPlayerAvatarField.SetValue(_voice, avatar);
            }
        }

        /// <summary>
        /// Resets every field except the failure latch and discards any pending message, so
        /// creation can start again later unless a failure was logged.
        /// </summary>
        private void DestroySoloVoice()
        {
            _pendingMessage = null;
            _creating = false;
            _ready = false;
            _boundAvatar = null;
            _audioSource = null;
            if (_voice)
            {
                UnityEngine.Object.Destroy(_voice.gameObject);
                _voice = null;
            }
        }

        private void LogResourceFailure(string reason)
        {
            if (_resourceFailureLogged)
            {
                return;
            }

            _resourceFailureLogged = true;
            SoloChatVoiceKeepPlugin.ModLog.LogError("[TTS] Native singleplayer TTS could not initialize. " + reason);
        }
    }
}
