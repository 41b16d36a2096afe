// Stand-in for the game's executable with BepInEx installed: starts the game managers, loads
// BepInEx/plugins with the chainloader, generates a solo level, then reads commands from standard
// input, one a line, and prints a status line after each (see README.md for the commands).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Start();
        Console.WriteLine(Status());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Run(line);
            Console.WriteLine(Status());
        }
    }

    public static void Start()
    {
        var managers = new GameObject("Game Managers");
        managers.AddComponent<GameManager>();
        managers.AddComponent<LocalizationManager>();
        managers.AddComponent<MenuManager>();
        managers.AddComponent<LevelGenerator>();
        Chainloader.Start();
        LevelGenerator.Instance.Generate(0);
        EngineLoop.Frame();
    }

    /// <summary>
    /// The crouch, transmit, mic and focus commands only set state and call no EngineLoop.Frame,
    /// unlike the running game, whose frames go on by themselves; frames here pass only through the
    /// chat, hold, release, solo, multi and wait commands.
    /// </summary>
    public static void Run(string line)
    {
        string[] parts = line.Split(new[] { ' ' }, 2);
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "chat":
                Tap(KeyCode.T);
                Input.Type(parts.Length > 1 ? parts[1] : "");
                EngineLoop.Frame();
                Tap(KeyCode.Return);
                break;
            case "crouch":
                PlayerAvatar.instance.isCrouching = arg == "on";
                break;
            case "hold":
                Input.Press(Enum.Parse<KeyCode>(arg));
                EngineLoop.Frame();
                break;
            case "release":
                Input.Release(Enum.Parse<KeyCode>(arg));
                EngineLoop.Frame();
                break;
            case "transmit":
                Recorder().TransmitEnabled = arg == "on";
                break;
            case "mic":
                Microphone.Hear(arg);
                break;
            case "focus":
                FocusField().SetValue(null, true);
                break;
            case "solo":
            case "multi":
                LevelGenerator.Instance.Generate(parts[0] == "multi" ? 1 : 0);
                EngineLoop.Frame();
                break;
            case "wait":
                for (int i = (int)Math.Round(double.Parse(arg, CultureInfo.InvariantCulture) * 60); i > 0; i--)
                {
                    EngineLoop.Frame();
                }
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }

    /// <summary>Presses a key for one frame.</summary>
    private static void Tap(KeyCode key)
    {
        Input.Press(key);
        EngineLoop.Frame();
        Input.Release(key);
    }

    public static string Status()
    {
        ChatManager chat = Find<ChatManager>();
        PlayerVoiceChat voiceChat = PlayerVoiceChat.instance;
        Quaternion jaw = Get<GameObject>(Find<PlayerAvatarTalkAnimation>(), "objectToRotate").transform.localRotation;
        Type controller = Type.GetType("SoloChatVoiceKeep.SoloTtsController, SoloChatVoiceKeep");
        bool ControllerFlag(string name) => controller != null && (bool)controller.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        return string.Format(CultureInfo.InvariantCulture,
            "[status] t={0:F2} mode={1} chat={2} sent=\"{3}\" isSpeakingTimer={4:F2} soloVoiceReady={5} soloVoicePlaying={6} ui=\"{7}\" clipLoudness={8:F4} jaw={9:F1} micLoop={10} hudTalking={11} focus={12}",
            Time.time, GameManager.Multiplayer() ? "multi" : "solo", Get<object>(chat, "chatState"), chat.lastMessageSent,
            Get<float>(chat, "isSpeakingTimer"), ControllerFlag("VoiceReady"), ControllerFlag("IsSpeaking"),
            Find<LobbyChatUI>().shownText, Get<float>(voiceChat, "clipLoudness"), 2 * Math.Atan2(jaw.x, jaw.w) * 180 / Math.PI,
            Microphone.IsRecording(null) && Get<AudioSource>(voiceChat, "audioSource").isPlaying, voiceChat.hudTalking, FocusField().GetValue(null));
    }

    private static T Find<T>() where T : UnityEngine.Object => Resources.FindObjectsOfTypeAll<T>().First();

    private static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    private static Recorder Recorder() => Get<Recorder>(PlayerVoiceChat.instance, "recorder");

    private static FieldInfo FocusField() =>
        Type.GetType("MenuLib.MonoBehaviors.REPOInputStringSystem, MenuLib", true).GetField("hasAnyFocus");
}
