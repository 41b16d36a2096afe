// Stand-in for the game's voice scripts (Assembly-CSharp) and its voice library's recorder: the voice chat
// and the TTS voice, whose TTSSpeakNow stands in for the speech engine.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>Stand-in for the voice library's recorder: whether the microphone is sent.</summary>
public class Recorder
{
    public bool TransmitEnabled { get; set; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public GameObject TTSprefab;
    public AudioMixerGroup mixerTTSSound;
    public TTSVoice ttsVoice;

    /// <summary>The voice activity HUD's talking flag.</summary>
    public bool hudTalking;

    internal AudioSource audioSource;
    private Recorder recorder;
    internal float clipLoudness;
    private float clipLoudnessNoTTS;
    private float clipLoudnessTTS;
    private float overrideNoTalkAnimationTimer;

    private void Awake()
    {
        instance = this;
        audioSource = GetComponent<AudioSource>();
        recorder = new Recorder();
    }

    private void Start()
    {
        if (SemiFunc.IsMultiplayer())
        {
            GameObject tts = Instantiate(TTSprefab, transform);
            tts.SetActive(true);
            ttsVoice = tts.GetComponent<TTSVoice>();
        }
    }

    private void Update()
    {
        if (SemiFunc.IsMultiplayer())
        {
            if (MicrophoneOwnerIsLocal())
            {
                hudTalking = recorder.TransmitEnabled;
            }
            TtsFollowVoiceSettings();
            TtsRoutingSet();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TtsFollowVoiceSettings()
    {
        if (SemiFunc.IsMultiplayer() && ttsVoice)
        {
            ttsVoice.audioSource.volume = audioSource.volume;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TtsRoutingSet()
    {
        if (SemiFunc.IsMultiplayer() && ttsVoice)
        {
            ttsVoice.audioSource.outputAudioMixerGroup = mixerTTSSound;
        }
    }

    /// <summary>True when this is the local avatar's voice chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MicrophoneOwnerIsLocal()
    {
        return PlayerAvatar.instance && PlayerAvatar.instance.voiceChat == this;
    }
}

public class TTSVoice : MonoBehaviour
{
    private const int Frequency = 44100;
    private const int SamplesPerLetter = Frequency * 6 / 100;

    private PlayerAvatar playerAvatar;
    internal AudioSource audioSource;
    internal bool isSpeaking;

    /// <summary>What the voice says.</summary>
    public string text = "";

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Stands in for the speech engine: 0.06 s of a 220 Hz square wave per character, as loud as
    /// the letter gives (silent for anything else), half as loud when crouching.
    /// </summary>
    public void TTSSpeakNow(string text, bool crouching, string locale)
    {
        this.text = text;
        var samples = new float[text.Length * SamplesPerLetter];
        for (int i = 0; i < samples.Length; i++)
        {
            char letter = char.ToLowerInvariant(text[i / SamplesPerLetter]);
            float amplitude = char.IsLetter(letter) ? 0.004f + 0.002f * (letter % 10) : 0f;
            samples[i] = (crouching ? amplitude / 2f : amplitude) * (i / 100 % 2 == 0 ? 1f : -1f);
        }
        AudioClip clip = AudioClip.Create("TTS", samples.Length, 1, Frequency, false);
        clip.SetData(samples, 0);
        audioSource.clip = clip;
        audioSource.Play();
        isSpeaking = true;
    }

    private void Update()
    {
        isSpeaking = audioSource.isPlaying;
    }
}
