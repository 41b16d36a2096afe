// Stand-in for the game's scripts (Assembly-CSharp): the managers, the input helpers and the level.
// The plainest behaviour that lets each patch of the plugin show its effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>1 in a multiplayer session, 0 in singleplayer.</summary>
    public int gameMode;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Multiplayer()
    {
        return instance && instance.gameMode == 1;
    }
}

public enum InputKey
{
    Chat = 7,
}

public static class SemiFunc
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMultiplayer()
    {
        return GameManager.Multiplayer();
    }

    /// <summary>The game's own text fields never hold focus here; mods may report theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool NoTextInputsActive()
    {
        return true;
    }

    /// <summary>The chat key is T.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key)
    {
        return key == InputKey.Chat && Input.GetKeyDown(KeyCode.T);
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    private void Awake()
    {
        instance = this;
    }

    public string TTSLocaleGetCode()
    {
        return "en-US";
    }
}

public enum MenuPageIndex
{
    Main,
    Escape,
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
}

/// <summary>No menu page is open during gameplay.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private MenuPage currentMenuPage;

    private void Awake()
    {
        instance = this;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private readonly List<GameObject> levelObjects = new List<GameObject>();

    /// <summary>Registers the Voice prefab: inactive, with an inactive TTS prefab and the TTS mixer group.</summary>
    private void Awake()
    {
        Instance = this;
        var tts = new GameObject("TTS");
        tts.SetActive(false);
        tts.AddComponent<AudioSource>();
        tts.AddComponent<TTSVoice>();
        var voice = new GameObject("Voice");
        voice.SetActive(false);
        voice.AddComponent<AudioSource>();
        PlayerVoiceChat voiceChat = voice.AddComponent<PlayerVoiceChat>();
        voiceChat.TTSprefab = tts;
        voiceChat.mixerTTSSound = new AudioMixerGroup("TTS");
        Resources.Register("Voice", voice);
    }

    /// <summary>A new level in the given game mode; the last level's objects are destroyed.</summary>
    public void Generate(int gameMode)
    {
        Generated = false;
        foreach (GameObject old in levelObjects)
        {
            Destroy(old);
        }
        levelObjects.Clear();
        GameManager.instance.gameMode = gameMode;

        GameObject player = Spawn(new GameObject("Player"));
        player.AddComponent<PlayerAvatar>();
        var jaw = new GameObject("Jaw");
        jaw.transform.parent = player.transform;
        PlayerAvatarTalkAnimation talk = player.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = jaw;
        talk.playerAvatarVisuals = player.AddComponent<PlayerAvatarVisuals>();
        Spawn(new GameObject("Chat")).AddComponent<ChatManager>();
        Spawn(new GameObject("Lobby Chat")).AddComponent<LobbyChatUI>().isGameplay = true;
        Spawn(Instantiate(Resources.Load<GameObject>("Voice"), null)).SetActive(true);
        Generated = true;
    }

    private GameObject Spawn(GameObject gameObject)
    {
        levelObjects.Add(gameObject);
        return gameObject;
    }
}
