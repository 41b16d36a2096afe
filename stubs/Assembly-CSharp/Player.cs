// Stand-in for the game's player scripts (Assembly-CSharp): the avatar, its chat speech and its talking jaw.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isCrouching;
    internal PlayerVoiceChat voiceChat;
    private bool voiceChatFetched;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (SemiFunc.IsMultiplayer() && !voiceChatFetched && PlayerVoiceChat.instance)
        {
            voiceChat = PlayerVoiceChat.instance;
            voiceChatFetched = true;
        }
    }

    public void ChatMessageSend(string _message)
    {
        ChatMessageSpeak(_message, isCrouching);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSpeak(string _message, bool crouching)
    {
        if (voiceChat && voiceChat.ttsVoice)
        {
            voiceChat.ttsVoice.TTSSpeakNow(_message, crouching, LocalizationManager.instance.TTSLocaleGetCode());
        }
    }
}

public class PlayerAvatarMenu : MonoBehaviour
{
    public bool worldAvatar;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatarMenu playerAvatarMenu;
}

public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    private PlayerAvatar playerAvatar;
    private AudioSource audioSource;
    private bool audioSourceFetched;
    internal GameObject objectToRotate;
    private float rotationMaxAngle = 30f;
    internal PlayerAvatarVisuals playerAvatarVisuals;

    /// <summary>Opens the jaw in proportion to the voice chat's loudness, in multiplayer only.</summary>
    private void Update()
    {
        if (!GameManager.Multiplayer())
        {
            return;
        }
        if (!playerAvatar)
        {
            playerAvatar = GetComponent<PlayerAvatar>();
        }
        PlayerVoiceChat voiceChat = playerAvatar.voiceChat;
        if (!voiceChat)
        {
            return;
        }
        if (!audioSourceFetched)
        {
            audioSource = voiceChat.audioSource;
            audioSourceFetched = true;
        }
        objectToRotate.transform.localRotation = Quaternion.Euler(-rotationMaxAngle * voiceChat.clipLoudness, 0f, 0f);
    }
}
