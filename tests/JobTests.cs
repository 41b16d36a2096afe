/*
 * Runs the chat and voice plugin inside the game through the static GameRunner helpers and checks
 * its behaviour from the log text they return. Solo, Fresh and Then take script commands such as
 * "chat", "hold V" or "wait" and yield text whose named values Status and Number read back. The
 * facts cover loading and settings, solo chat and speech, jaw and microphone loudness, voice chat
 * joining, multiplayer fallback, and the Enabled and DiagLogging switches.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static GameRunner;

public class JobTests
{
    /// <summary>
    /// The pattern is a regular expression, so callers escape brackets such as "\[Diag:Update\]";
    /// plain phrases like "microphone loop started" match literally.
    /// </summary>
    private static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

    [Fact]
    public void J1_ChainloaderLoadsThePluginWithItsPatchesAndSettings()
    {
        // These fourteen names match the patches=14 count asserted below: four ChatManager, one
        // LobbyChatUI, three PlayerAvatar-related, four PlayerVoiceChat, one SemiFunc and one
        // TTSVoice.
        string[] methods =
        {
            "ChatManager.Update", "ChatManager.PossessChatCustomLogic", "ChatManager.ImportantFetches", "ChatManager.StateInactive",
            "LobbyChatUI.Update", "PlayerAvatar.ChatMessageSpeak", "PlayerAvatar.Update", "PlayerAvatarTalkAnimation.Update",
            "PlayerVoiceChat.Update", "PlayerVoiceChat.TtsFollowVoiceSettings", "PlayerVoiceChat.TtsRoutingSet",
            "PlayerVoiceChat.MicrophoneOwnerIsLocal", "SemiFunc.IsMultiplayer", "TTSVoice.Update",
        };
        // The trailing newline anchors each name, so "Patched: PlayerVoiceChat.Tts" could not pass
        // by prefix.
        Assert.All(methods, m => Assert.Contains("[Diag] Patched: " + m + "\n", Startup));
        // Expects the transpiler to report exactly two replaced IsMultiplayer calls in
        // ChatManager.Update.
        Assert.Contains("[Transpiler] ChatManager.Update 已替换 2 处 IsMultiplayer 调用", Startup);
        Assert.Contains("[Transpiler] PlayerAvatarTalkAnimation.Update 已放行多人分支", Startup);
        Assert.Contains("[Info   :SoloChatVoiceKeep] SoloChatVoiceKeep 0.1.5 loaded (Enabled=True) patches=14", Startup);
        Assert.DoesNotContain("[Fatal]", Startup);
        string config = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.Garranex.solochatvoicekeep.cfg"));
        // [\s\S]* spans line breaks, so this needs the General section with Enabled = true before
        // the Debug section with DiagLogging = false.
        Assert.Matches(@"\[General\][\s\S]*Enabled = true[\s\S]*\[Debug\][\s\S]*DiagLogging = false", config);
    }

    [Fact]
    public void J2_SoloChatOpensAndSendsTypedMessages()
    {
        string first = Solo("chat hello there");
        Assert.Equal("hello there", Status(first, "sent"));
        // After a sent message the chat state must fall back to Inactive, so a second message can
        // be typed.
        Assert.Equal("Inactive", Status(Solo("chat second message"), "chat"));
        Assert.Equal("second message", Status(Solo("chat second message"), "sent"));
    }

    [Fact]
    public void J2_StaleMenuLibFocusIsClearedSoSoloChatStillOpens()
    {
        // The "focus" command runs before the chat is opened; the chat must still open, and focus
        // must read False afterwards.
        string text = Solo("focus", "chat third");
        Assert.Equal("third", Status(text, "sent"));
        Assert.Equal("False", Status(text, "focus"));
    }

    [Fact]
    public void EmptyMessagesSendNothingAndGoToTheGamesOwnSpeech()
    {
        // A message of only a space sends nothing and leaves the chat Inactive.
        string text = Solo("chat ", "wait 0.1");
        Assert.Equal("", Status(text, "sent"));
        Assert.Equal("Inactive", Status(text, "chat"));

        // Taking the log length first lets Substring(mark) keep only lines written after the
        // direct ChatMessageSpeak call.
        int mark = Log.Length;
        PlayerAvatar.instance.ChatMessageSpeak("", false);
        text = Log.Substring(mark) + Then("wait 0.2");
        Assert.DoesNotContain("SpeakNow", text);
        Assert.DoesNotContain("Exception", text);
        Assert.Equal("False", Status(text, "soloVoicePlaying"));
    }

    [Fact]
    public void J3_SoloMessageIsSpokenByThePluginsVoice()
    {
        string text = Solo("chat hello there", "wait 0.2");
        // len=11 is the character count of "hello there".
        Assert.Contains("[TTS] SpeakNow ok len=11 locale=en-US", text);
        Assert.Equal("True", Status(text, "soloVoicePlaying"));
        Assert.True(Number(text, "isSpeakingTimer") >= 0.2f);
        Assert.Equal("hello there", Status(text, "ui"));
        Assert.True(Number(text, "clipLoudness") > 0f);

        // After one second the voice has finished, so playback, the speaking timer and the UI text
        // are all reset.
        text = Solo("chat hello there", "wait 1");
        Assert.Equal("False", Status(text, "soloVoicePlaying"));
        Assert.Equal(0f, Number(text, "isSpeakingTimer"));
        Assert.Equal("", Status(text, "ui"));
    }

    [Fact]
    public void J3_CrouchingSpeaksMoreQuietly()
    {
        float standing = Number(Solo("chat hello there", "wait 0.2"), "clipLoudness");
        float crouching = Number(Solo("crouch on", "chat hello there", "wait 0.2"), "clipLoudness");
        // Crouching halves loudness; the comparison rounds to four decimal places.
        Assert.Equal(standing / 2f, crouching, 4);
    }

    [Fact]
    public void J3_MessageSentBeforeTheVoiceIsReadyIsSpokenOnceWhenReady()
    {
        Solo("multi");
        // Generating the level after "multi" sends "early" before the solo voice exists.
        LevelGenerator.Instance.Generate(0);
        PlayerAvatar.instance.ChatMessageSend("early");
        string text = Then("wait 0.1");
        Assert.Equal(1, Count(text, "Native singleplayer TTS voice is ready"));
        // Exactly one "ready" line and exactly one SpeakNow with len=5 ("early") mean the queued
        // message is neither dropped nor spoken twice; the trailing space keeps len=50 from
        // matching.
        Assert.Equal(1, Count(text, @"SpeakNow ok len=5 "));
        Assert.Equal("True", Status(text, "soloVoicePlaying"));
    }

    [Fact]
    public void J4_JawFollowsTtsLoudnessAndClosesWhenQuiet()
    {
        string text = Solo("chat hello there", "wait 0.1");
        float early = Number(text, "jaw");
        float later = Number(Solo("chat hello there", "wait 0.2"), "jaw");
        // Negative jaw values while speaking, differing between 0.1 and 0.2 seconds, show the jaw
        // tracks loudness instead of holding a fixed pose.
        Assert.True(early < 0f && later < 0f && early != later);
        Assert.Equal(0f, Number(Solo("chat hello there", "wait 1"), "jaw"));
    }

    [Fact]
    public void J4_WorldAvatarFallsThroughToTheGamesOwnUpdate()
    {
        Solo();
        // FindObjectsOfTypeAll also returns inactive objects; First throws if there are none.
        PlayerAvatarVisuals visuals = Resources.FindObjectsOfTypeAll<PlayerAvatarVisuals>().First();
        visuals.playerAvatarMenu = visuals.gameObject.AddComponent<PlayerAvatarMenu>();
        visuals.playerAvatarMenu.worldAvatar = true;
        string text = Then("mic " + Wav(0.05f), "hold V", "wait 1");
        // With a 0.05 wave the loudness is expected at 0.2, so the jaw is -30 * 0.2 = -6, rounded
        // to whole units.
        Assert.Equal(0.2f, Number(text, "clipLoudness"), 3);
        Assert.Equal(-30f * 0.2f, Number(text, "jaw"), 0);
    }

    [Fact]
    public void J5_HoldingVLoopsTheMicrophoneAndReleaseStopsIt()
    {
        string text = Solo("mic " + Wav(0.1f), "hold V", "wait 1");
        Assert.Contains("[MIC] microphone loop started", text);
        Assert.Equal("True", Status(text, "micLoop"));
        // A 0.1 wave gives 0.4, the same fourfold ratio as the 0.05 wave in the world-avatar test.
        Assert.Equal(0.4f, Number(text, "clipLoudness"), 3);
        Assert.True(Number(text, "jaw") < 0f);
        // A reloaded level's new voice chat plays the running loop too.
        Assert.Equal("True", Status(Then("solo", "wait 0.2"), "micLoop"));

        text = Solo("mic " + Wav(0.1f), "hold V", "wait 1", "release V", "wait 0.1");
        Assert.Contains("[MIC] microphone loop stopped", text);
        Assert.Equal("False", Status(text, "micLoop"));
        Assert.Equal(0f, Number(text, "jaw"));
        PlayerVoiceChat voiceChat = PlayerVoiceChat.instance;
        // Field reads the named members directly, so all three loudness values must be zero once
        // the loop stops.
        Assert.All(new[] { "clipLoudness", "clipLoudnessNoTTS", "clipLoudnessTTS" }, f => Assert.Equal(0f, Field<float>(voiceChat, f)));
    }

    [Fact]
    public void J5_J6_TransmitAloneStartsTheLoopAndTheHudShowsTalking()
    {
        // No V key is held here; the transmit switch alone must start the loop.
        string text = Solo("mic " + Wav(0.1f), "transmit on", "wait 0.5");
        Assert.Equal("True", Status(text, "micLoop"));
        Assert.Equal("True", Status(text, "hudTalking"));
        text = Solo("transmit off", "wait 0.1");
        Assert.Equal("False", Status(text, "micLoop"));
    }

    [Fact]
    public void J6_VoiceChatIsJoinedAndItsMultiplayerBranchesRunInSolo()
    {
        string text = Solo("wait 0.1");
        PlayerVoiceChat voiceChat = PlayerVoiceChat.instance;
        Assert.Same(voiceChat, Field<PlayerVoiceChat>(PlayerAvatar.instance, "voiceChat"));
        Assert.True(voiceChat.MicrophoneOwnerIsLocal());

        // The prefab instance sits under the voice chat; the 0.5 volume set on the voice chat's
        // source is expected to reach it after one wait.
        GameObject tts = Object.Instantiate(voiceChat.TTSprefab, voiceChat.transform);
        tts.SetActive(true);
        voiceChat.ttsVoice = tts.GetComponent<TTSVoice>();
        voiceChat.GetComponent<AudioSource>().volume = 0.5f;
        Then("wait 0.1");
        AudioSource ttsSource = tts.GetComponent<AudioSource>();
        // The TTS source must be routed to the voice chat's TTS mixer group and take over its
        // volume.
        Assert.Same(voiceChat.mixerTTSSound, ttsSource.outputAudioMixerGroup);
        Assert.Equal(0.5f, ttsSource.volume);
    }

    [Fact]
    public void J7_MultiplayerChatAndVoiceAreTheGamesOwn()
    {
        // In multiplayer the message is still sent and shown, but the solo voice never becomes
        // ready and no SpeakNow is logged.
        string text = Solo("multi", "chat hello there", "wait 0.2");
        Assert.Equal("hello there", Status(text, "sent"));
        Assert.Equal("hello there", Status(text, "ui"));
        Assert.Equal("False", Status(text, "soloVoiceReady"));
        Assert.DoesNotContain("[TTS] SpeakNow", text);
        // The game's own TTS voice does the speaking instead.
        Assert.True(PlayerVoiceChat.instance.ttsVoice.GetComponent<AudioSource>().isPlaying);

        // Unlike solo, a stale focus is left in place, so the message is blocked and focus stays
        // True.
        text = Solo("multi", "focus", "chat blocked");
        Assert.Equal("", Status(text, "sent"));
        Assert.Equal("True", Status(text, "focus"));
    }

    [Fact]
    public void J7_MultiplayerReleasesTheMicrophoneLoop()
    {
        string text = Solo("mic " + Wav(0.1f), "hold V", "wait 0.2", "multi", "hold V", "wait 0.5");
        // Holding V again after "multi" must not restart the loop, so "started" appears exactly
        // once.
        Assert.Equal(1, Count(text, "microphone loop started"));
        Assert.Contains("[MIC] microphone loop stopped", text);
        Assert.Equal("False", Status(text, "micLoop"));
    }

    [Fact]
    public void J8_DisabledLeavesSoloAsTheGameHasIt()
    {
        // Fresh takes the config text first; with Enabled = false, chat, speech and the microphone
        // loop all stay inactive, while the plugin still loads with 14 patches.
        string text = Fresh("[General]\nEnabled = false\n", "mic " + Wav(0.1f), "chat hello there", "hold V", "wait 0.5");
        Assert.Contains("loaded (Enabled=False) patches=14", text);
        Assert.Equal("", Status(text, "sent"));
        Assert.Equal("False", Status(text, "soloVoicePlaying"));
        Assert.Equal("False", Status(text, "micLoop"));
        Assert.DoesNotContain("SpeakNow", text);
    }

    [Fact]
    public void J8_DiagLoggingAddsRateLimitedLines()
    {
        string text = Fresh("[Debug]\nDiagLogging = true\n", "focus", "chat hi", "wait 4");
        // These ranges over four seconds check that each diagnostic line repeats a limited number
        // of times rather than on every frame.
        Assert.InRange(Count(text, @"\[Diag:Update\] state="), 1, 3);
        Assert.InRange(Count(text, @"\[Diag:StateInactive\] hasAnyFocus="), 2, 5);
        Assert.Contains("[Diag:StateInactive] hasAnyFocus was true, bypassed", text);
        Assert.InRange(Count(text, @"\[Diag:Important\] injected"), 2, 4);
        Assert.InRange(Count(text, @"\[TALK\] diag gm=0"), 4, 6);
        Assert.InRange(Count(text, @"\[MIC\] diag gm=0"), 1, 3);
        // Without DiagLogging, no [Diag: line appears at all.
        Assert.DoesNotContain("[Diag:", Fresh("", "chat hi", "wait 2"));
    }
}
