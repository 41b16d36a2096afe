// Stand-in for the game's chat scripts (Assembly-CSharp): the typed chat and the lobby chat text.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ChatManager : MonoBehaviour
{
    public enum ChatState
    {
        Inactive,
        Active,
    }

    private ChatState chatState;
    private PlayerAvatar playerAvatar;
    private bool localPlayerAvatarFetched;
    private bool textMeshFetched;
    private float isSpeakingTimer;
    private string chatMessage = "";
    public string lastMessageSent = "";

    /// <summary>Both guards keep the chat to multiplayer.</summary>
    private void Update()
    {
        if (SemiFunc.IsMultiplayer())
        {
            ImportantFetches();
        }
        if (!localPlayerAvatarFetched || !textMeshFetched)
        {
            return;
        }
        if (SemiFunc.IsMultiplayer())
        {
            switch (chatState)
            {
                case ChatState.Inactive:
                    StateInactive();
                    break;
                case ChatState.Active:
                    StateActive();
                    break;
            }
            PossessChatCustomLogic();
        }
    }

    /// <summary>The local avatar; the stand-in's chat text has no mesh to find.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ImportantFetches()
    {
        if (!localPlayerAvatarFetched && PlayerAvatar.instance)
        {
            playerAvatar = PlayerAvatar.instance;
            localPlayerAvatarFetched = true;
        }
        textMeshFetched = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateInactive()
    {
        if (SemiFunc.InputDown(InputKey.Chat) && SemiFunc.NoTextInputsActive())
        {
            chatMessage = "";
            chatState = ChatState.Active;
        }
    }

    /// <summary>Takes the typed text; Enter sends it, an empty message is dropped.</summary>
    private void StateActive()
    {
        chatMessage += Input.inputString;
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (chatMessage != "")
            {
                lastMessageSent = chatMessage;
                playerAvatar.ChatMessageSend(chatMessage);
            }
            chatMessage = "";
            chatState = ChatState.Inactive;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PossessChatCustomLogic()
    {
        isSpeakingTimer = isSpeakingTimer > Time.deltaTime ? isSpeakingTimer - Time.deltaTime : 0f;
    }
}

public class LobbyChatUI : MonoBehaviour
{
    public bool isGameplay;
    private TTSVoice ttsVoice;

    /// <summary>The text on screen: what the bound voice is saying.</summary>
    public string shownText = "";

    private void Update()
    {
        if (SemiFunc.IsMultiplayer() && isGameplay && !ttsVoice && PlayerVoiceChat.instance)
        {
            ttsVoice = PlayerVoiceChat.instance.ttsVoice;
        }
        shownText = ttsVoice && ttsVoice.isSpeaking ? ttsVoice.text : "";
    }
}
