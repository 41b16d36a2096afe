/*
 * Keeps the in-game typed chat, microphone voice chat and talk animation running when the game is
 * not in a real multiplayer session. Harmony patches do this in three ways: transpilers swap the
 * multiplayer checks in ChatManager.Update and PlayerAvatarTalkAnimation.Update for methods of
 * this mod, and prefix/postfix pairs set the shared ForceMultiplayer flag so a patched
 * SemiFunc.IsMultiplayer() reports true during selected PlayerVoiceChat methods. Other prefixes
 * use reflection to fill private references (avatar, voice chat, audio source) that are normally
 * fetched only in multiplayer. In solo, a prefix on PlayerAvatarTalkAnimation.Update drives the
 * mouth rotation itself and skips the game's method. Every patch checks Enabled first and stays
 * out of the way when GameManager reports a real multiplayer session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoloChatVoiceKeep
{
    // Solo mode keeps the vanilla typed/voice chat alive in ChatManager.Update and
    // PlayerVoiceChat.Update. Matched flags:
    //   vanilla  : GameManager.instance.gameMode == 1
    //   solo     : any other value
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("REPO.exe")]
    public class SoloChatVoiceKeepPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchAll(harmony.Id) in Awake removes only
        /// the patches this plugin applied.
        /// </summary>
        private const string PluginGuid = "com.Garranex.solochatvoicekeep";
        private const string PluginName = "SoloChatVoiceKeep";
        private const string PluginVersion = "0.1.5";

        /// <summary>
        /// Read once from config in Awake; every patch checks it before doing anything, so with
        /// false each prefix returns early and the replacement guards return false in solo.
        /// </summary>
        internal static bool Enabled = true;
        // Solo diagnostics are off by default; flip [Debug] DiagLogging in the BepInEx config
        // to re-enable the rate-limited [Diag:*] / [TALK] diag lines when debugging.
        internal static bool DiagEnabled = false;
        // Temporarily report multiplayer=true so specific vanilla code branches activate.
        internal static bool ForceMultiplayer = false;
        /// <summary>
        /// Null until Awake runs; Diag checks for null, but the other log calls in this file assume
        /// Awake has already set it.
        /// </summary>
        internal static ManualLogSource ModLog;

        /// <summary>
        /// Diagnostic lines are written only when DiagLogging is on and the logger exists;
        /// otherwise the message is dropped silently.
        /// </summary>
        internal static void Diag(string message)
        {
            if (!DiagEnabled || ModLog == null)
            {
                return;
            }
            ModLog.LogInfo(message);
        }

        // True when the vanilla game is running as a real multiplayer session
        // (GameManager.gameMode == 1). In that mode this mod stays hands-off so
        // every multiplayer code path behaves as it does in the unpatched game.
        internal static bool IsRealMultiplayer()
        {
            // Any exception while reading GameManager is swallowed, and the session is then
            // treated as solo (false).
            try
            {
                if (GameManager.instance != null && GameManager.instance.gameMode == 1)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Startup order matters: the config values are read before PatchAll so the patches see
        /// them, and the transpiler result is checked only after PatchAll has run it.
        /// </summary>
        private void Awake()
        {
            ModLog = Logger;
            // Bind creates the entry with the given default if it is missing; .Value is read once
            // here, so a config change only takes effect on the next start.
            Enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "是否启用本模组（单人模式下保持打字聊天与语音聊天系统打开）").Value;
            DiagEnabled = Config.Bind(
                "Debug",
                "DiagLogging",
                false,
                "输出诊断日志（[Diag:*] / [TALK] diag / [MIC] diag 等限频诊断行）。默认关闭以避免日志刷屏，排查问题时再打开。").Value;

            // Use Harmony APIs to patch the methods.
            var harmony = new Harmony(PluginGuid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, and the transpilers
            // run during this call, so ChatManagerUpdatePatch.InstalledSuccessfully is already set
            // when it is checked just below.
            harmony.PatchAll();

            // The ChatManager.Update transpiler is required; if it did not install,
            // all patches of this mod are removed again.
            if (!ChatManagerUpdatePatch.InstalledSuccessfully)
            {
                // Unpatching by this instance's id leaves patches from other mods on the same
                // methods in place.
                harmony.UnpatchAll(harmony.Id);
                ModLog.LogError("[Fatal] ChatManager.Update Transpiler 未按预期挂载，已整体卸载本模组：" + ChatManagerUpdatePatch.FailureReason);
                return;
            }

            // 角色语音: 插入本地 TTS 控制器（作为组件，使用 Unity 生命周期）
            gameObject.AddComponent<SoloTtsController>();
            // Counts methods, not patches: PlayerVoiceChat.Update and
            // PlayerAvatarTalkAnimation.Update each count once even though several patch classes
            // here target the second one.
            int patchCount = 0;
            foreach (var m in harmony.GetPatchedMethods())
            {
                patchCount++;
                ModLog.LogInfo("[Diag] Patched: " + m.DeclaringType.Name + "." + m.Name);
            }
            ModLog.LogInfo(PluginName + " " + PluginVersion + " loaded (Enabled=" + Enabled + ") patches=" + patchCount);
        }
    }

    // Keep the whole chat state machine alive in solo mode.
    //
    // Every SemiFunc.IsMultiplayer() call inside ChatManager.Update is replaced by
    // ChatEnabledForThisUpdate(), which is true in real multiplayer and, in solo,
    // true while the mod is enabled.
    // The number of calls can differ across game versions; in that case the patch
    // logs a warning but still replaces all of them.
    [HarmonyPatch(typeof(ChatManager), "Update")]
    [HarmonyPriority(Priority.Last)]
    public class ChatManagerUpdatePatch
    {
        /// <summary>
        /// Only the log warning depends on this count; a different number of calls is still fully
        /// replaced.
        /// </summary>
        private const int BaselineGuardCount = 2;

        /// <summary>
        /// Resolved once when the class initialises; if either method can't be found, the
        /// transpiler returns the body unchanged and installation counts as failed.
        /// </summary>
        private static readonly MethodInfo VanillaMultiplayerCheck =
            AccessTools.Method(typeof(SemiFunc), "IsMultiplayer", Type.EmptyTypes);
        private static readonly MethodInfo SoloChatEnabledCheck =
            AccessTools.Method(typeof(ChatManagerUpdatePatch), nameof(ChatEnabledForThisUpdate), Type.EmptyTypes);

        /// <summary>
        /// Becomes true only at the end of a transpiler run that replaced at least one call; Awake
        /// uses it to decide whether the whole mod stays loaded.
        /// </summary>
        internal static bool InstalledSuccessfully = false;
        internal static string FailureReason = "ChatManager.Update Transpiler 未执行";

        /// <summary>
        /// Starts at -1, so the first diag line needs Time.time &gt; 1 (for example, 1.5 - (-1) =
        /// 2.5 &gt; 2), and later ones come at intervals of more than 2 seconds.
        /// </summary>
        private static float lastLog = -1f;

        /// <summary>
        /// Diagnostics only: logs the private chatState as an int and does not change the state
        /// machine.
        /// </summary>
        static void Prefix(ChatManager __instance)
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            // ---- Diag (rate-limited ~2s) -------------------------------------
            float now = Time.time;
            if (SoloChatVoiceKeepPlugin.DiagEnabled && now - lastLog > 2.0f)
            {
                lastLog = now;
                try
                {
                    // The field is looked up by name on every logged call; if the lookup or cast
                    // fails, the exception is logged as an error instead of breaking Update.
                    int chatState = (int)AccessTools
                        .Field(typeof(ChatManager), "chatState")
                        .GetValue(__instance);
                    SoloChatVoiceKeepPlugin.Diag(
                        "[Diag:Update] state=" + chatState);
                }
                catch (Exception ex)
                {
                    SoloChatVoiceKeepPlugin.ModLog.LogError("[Diag:Update] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Stands in for SemiFunc.IsMultiplayer() inside ChatManager.Update. It returns true in
        /// real multiplayer, so that path is unchanged; in solo it returns Enabled.
        /// </summary>
        private static bool ChatEnabledForThisUpdate()
        {
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return true;
            }
            return SoloChatVoiceKeepPlugin.Enabled;
        }

        /// <summary>
        /// Replaces in place every call to SemiFunc.IsMultiplayer with a call to
        /// ChatEnabledForThisUpdate and inserts nothing. On either failure path the unmodified list
        /// is returned, and FailureReason is left set for Awake to report.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            List<int> guardIndexes = new List<int>();
            // Both MethodInfos are required: without the target nothing can be matched, and
            // without the replacement nothing can be emitted.
            if (VanillaMultiplayerCheck == null || SoloChatEnabledCheck == null)
            {
                FailureReason = "无法解析 SemiFunc.IsMultiplayer 或替换方法";
                SoloChatVoiceKeepPlugin.ModLog.LogError("[Transpiler] " + FailureReason);
                return code;
            }

            // Indexes are collected first and replaced afterwards; because each swap is
            // one-for-one, the collected indexes stay valid.
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(VanillaMultiplayerCheck))
                {
                    guardIndexes.Add(i);
                }
            }

            if (guardIndexes.Count == 0)
            {
                FailureReason = "在 ChatManager.Update 中未找到任何 SemiFunc.IsMultiplayer 调用，目标方法结构已变化";
                SoloChatVoiceKeepPlugin.ModLog.LogError("[Transpiler] " + FailureReason);
                return code;
            }

            // With the baseline of 2, finding 1 call logs a warning and still replaces that single
            // call.
            if (guardIndexes.Count != BaselineGuardCount)
            {
                SoloChatVoiceKeepPlugin.ModLog.LogWarning(
                    "[Transpiler] ChatManager.Update 守卫数量与 0.1.1 基线不同：基线 " + BaselineGuardCount
                    + " 处，当前 " + guardIndexes.Count + " 处（新版游戏已移除状态机块内的第二处守卫），按实际数量全部替换");
            }

            // Swap each guard call for the replacement, keeping its labels and blocks.
            foreach (int index in guardIndexes)
            {
                // Labels and exception blocks move to the new instruction, so branches that jumped
                // to the old call and any try regions that started there stay intact.
                CodeInstruction original = code[index];
                // Both methods are static, take no arguments and return bool, so the evaluation
                // stack is the same after the swap.
                CodeInstruction replacement = new CodeInstruction(OpCodes.Call, SoloChatEnabledCheck);
                replacement.labels = original.labels;
                replacement.blocks = original.blocks;
                code[index] = replacement;
            }

            // Clearing FailureReason marks success; Awake reads only InstalledSuccessfully.
            InstalledSuccessfully = true;
            FailureReason = null;
            SoloChatVoiceKeepPlugin.ModLog.LogInfo(
                "[Transpiler] ChatManager.Update 已替换 " + guardIndexes.Count + " 处 IsMultiplayer 调用");
            return code;
        }
    }

    // Microphone send + activity HUD in solo mode: SemiFunc.IsMultiplayer() reports
    // true for the duration of PlayerVoiceChat.Update, so its multiplayer branches run.
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    public class PlayerVoiceChatUpdatePatch
    {
        /// <summary>
        /// Records whether this Prefix turned ForceMultiplayer on, so the Postfix resets only a
        /// flag that this patch set.
        /// </summary>
        private static bool engaged = false;

        /// <summary>
        /// Resets engaged at the start of every call. ForceMultiplayer is set only in solo while
        /// Enabled; in real multiplayer the flag is left untouched.
        /// </summary>
        private static void Prefix()
        {
            engaged = false;
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return;
            }
            SoloChatVoiceKeepPlugin.ForceMultiplayer = true;
            engaged = true;
        }

        /// <summary>
        /// Ends the forced-multiplayer window opened by the Prefix, so SemiFunc.IsMultiplayer()
        /// returns to its normal result once Update has finished.
        /// </summary>
        private static void Postfix()
        {
            if (!engaged)
            {
                return;
            }
            engaged = false;
            SoloChatVoiceKeepPlugin.ForceMultiplayer = false;
        }
    }

    // Same for PlayerVoiceChat.TtsFollowVoiceSettings, so the TTS path runs in solo.
    [HarmonyPatch(typeof(PlayerVoiceChat), "TtsFollowVoiceSettings")]
    public class TtsFollowVoiceSettingsPatch
    {
        /// <summary>
        /// Same engaged pattern as the Update patch, scoped to TtsFollowVoiceSettings.
        /// </summary>
        private static bool engaged = false;

        /// <summary>
        /// Opens the forced-multiplayer window only in solo with the mod enabled.
        /// </summary>
        private static void Prefix()
        {
            engaged = false;
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            // Real multiplayer: leave the vanilla behaviour untouched.
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return;
            }
            SoloChatVoiceKeepPlugin.ForceMultiplayer = true;
            engaged = true;
        }

        /// <summary>
        /// Closes the window only if this Prefix opened it.
        /// </summary>
        private static void Postfix()
        {
            if (!engaged)
            {
                return;
            }
            engaged = false;
            SoloChatVoiceKeepPlugin.ForceMultiplayer = false;
        }
    }

    // Same for PlayerVoiceChat.TtsRoutingSet, so TTS audio routing is installed in solo.
    [HarmonyPatch(typeof(PlayerVoiceChat), "TtsRoutingSet")]
    public class TtsRoutingSetPatch
    {
        /// <summary>
        /// Same engaged pattern, scoped to TtsRoutingSet.
        /// </summary>
        private static bool engaged = false;

        /// <summary>
        /// Opens the forced-multiplayer window only in solo with the mod enabled.
        /// </summary>
        private static void Prefix()
        {
            engaged = false;
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            // Real multiplayer: leave the vanilla behaviour untouched.
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return;
            }
            SoloChatVoiceKeepPlugin.ForceMultiplayer = true;
            engaged = true;
        }

        /// <summary>
        /// Closes the window only if this Prefix opened it.
        /// </summary>
        private static void Postfix()
        {
            if (!engaged)
            {
                return;
            }
            engaged = false;
            SoloChatVoiceKeepPlugin.ForceMultiplayer = false;
        }
    }

    // While ForceMultiplayer is set, SemiFunc.IsMultiplayer() returns true.
    [HarmonyPatch(typeof(SemiFunc), "IsMultiplayer")]
    public class IsMultiplayerPatch
    {
        /// <summary>
        /// Returning false skips the original method and uses __result = true. In every other case
        /// the original runs, so outside the forced windows IsMultiplayer behaves as it does in the
        /// unpatched game.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (SoloChatVoiceKeepPlugin.Enabled && SoloChatVoiceKeepPlugin.ForceMultiplayer)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Fills the private ChatManager fields that ImportantFetches would otherwise leave unset in
    /// solo.
    /// </summary>
    [HarmonyPatch(typeof(ChatManager), "ImportantFetches")]
    public class ChatManagerImportantFetchesPatch
    {
        // Private ChatManager fields, resolved once.
        private static readonly FieldInfo PlayerAvatarField =
            AccessTools.Field(typeof(ChatManager), "playerAvatar");
        private static readonly FieldInfo LocalAvatarFetchedField =
            AccessTools.Field(typeof(ChatManager), "localPlayerAvatarFetched");
        private static readonly FieldInfo TextMeshFetchedField =
            AccessTools.Field(typeof(ChatManager), "textMeshFetched");

        // Diag: call counter used to rate-limit the diag lines.
        private static int logCounter = 0;

        // In solo, hand ChatManager the local PlayerAvatar and mark the avatar and
        // text mesh as fetched before the original body runs.
        static void Prefix(ChatManager __instance)
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            // Also skipped while ForceMultiplayer is set, because the patched IsMultiplayer would
            // report true in that window anyway.
            if (SemiFunc.IsMultiplayer() || SoloChatVoiceKeepPlugin.ForceMultiplayer)
            {
                return;
            }

            // Nothing is injected while PlayerAvatar.instance is null, so the fetched flags stay
            // as they were and the next call tries again.
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar != null)
            {
                PlayerAvatarField.SetValue(__instance, avatar);
                LocalAvatarFetchedField.SetValue(__instance, true);
                TextMeshFetchedField.SetValue(__instance, true);
                if (SoloChatVoiceKeepPlugin.DiagEnabled)
                {
                    // Logs on calls 0, 120, 240 and so on; the counter counts only while
                    // DiagLogging is on.
                    if (logCounter++ % 120 == 0)
                    {
                        SoloChatVoiceKeepPlugin.Diag(
                            "[Diag:Important] injected pa+tmf=true");
                    }
                }
            }
            else if (SoloChatVoiceKeepPlugin.DiagEnabled)
            {
                if (logCounter++ % 120 == 0)
                {
                    SoloChatVoiceKeepPlugin.Diag(
                        "[Diag:Important] PlayerAvatar.instance IS NULL");
                }
            }
        }
    }
    /// <summary>
    /// Clears a foreign focus flag before StateInactive runs, so the check for an active text input
    /// does not block opening chat in solo.
    /// </summary>
    [HarmonyPatch(typeof(ChatManager), "StateInactive")]
    public class ChatManagerStateInactivePatch
    {
        // Cached field for MenuLib's static hasAnyFocus (resolved via reflection once).
        private static FieldInfo hasAnyFocusField = null;

        // Rate-limit diag logging so the console isn't flooded.
        private static float lastLog = -1f;

        /// <summary>
        /// Runs only in solo with the mod enabled and outside a forced-multiplayer window.
        /// </summary>
        static void Prefix()
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            if (SemiFunc.IsMultiplayer() || SoloChatVoiceKeepPlugin.ForceMultiplayer)
            {
                return;
            }

            try
            {
                // -- Bypass REPOInputStringSystem.hasAnyFocus ---------------------
                // MenuLib sets this global flag while one of its text input fields has
                // focus. A stale true value is cleared here so StateInactive can open chat.
                bool hasAnyFocus = false;
                // The field is cached once it is found; while the type can't be resolved, for
                // example when that library is not loaded, the lookup is repeated on every call.
                if (hasAnyFocusField == null)
                {
                    Type inputStringSystemType = AccessTools.TypeByName("MenuLib.MonoBehaviors.REPOInputStringSystem, MenuLib");
                    if (inputStringSystemType != null)
                    {
                        hasAnyFocusField = AccessTools.Field(inputStringSystemType, "hasAnyFocus");
                    }
                }
                if (hasAnyFocusField != null)
                {
                    // hasAnyFocus is a static field, so it is read and written with a null
                    // instance.
                    hasAnyFocus = (bool)hasAnyFocusField.GetValue(null);
                    if (hasAnyFocus)
                    {
                        // Clear the stale focus flag so StateInactive sees no text input active.
                        hasAnyFocusField.SetValue(null, false);
                        SoloChatVoiceKeepPlugin.Diag("[Diag:StateInactive] hasAnyFocus was true, bypassed");
                    }
                }
                // -- End hasAnyFocus bypass -------------------------------------

                // Diag: rate-limit to once per 1.0s of Time.time.
                float now = Time.time;
                // lastLog starts at -1, so the first diag line appears as soon as Time.time > 0,
                // and later ones come at intervals of more than 1 second.
                if (SoloChatVoiceKeepPlugin.DiagEnabled && now - lastLog > 1.0f)
                {
                    lastLog = now;

                    // These reads feed only the log line and do not change any state.
                    bool noText = SemiFunc.NoTextInputsActive();
                    bool chatKeyDown = SemiFunc.InputDown(InputKey.Chat);

                    // Reflect MenuManager.currentMenuPage.menuPageIndex (MenuPageIndex enum).
                    string menuPageStr = "null";
                    try
                    {
                        if (MenuManager.instance != null)
                        {
                            // Any failure in this reflection chain leaves menuPageStr as "null"
                            // and is swallowed, so the diag line is still written.
                            object pageObj = AccessTools
                                .Field(typeof(MenuManager), "currentMenuPage")
                                .GetValue(MenuManager.instance);
                            if (pageObj != null)
                            {
                                object idxObj = AccessTools
                                    .Field(pageObj.GetType(), "menuPageIndex")
                                    .GetValue(pageObj);
                                menuPageStr = idxObj.ToString();
                            }
                        }
                    }
                    catch (Exception) { }

                    // hasAnyFocus here is the value from before the clear above, so true means the
                    // flag was just reset on this call.
                    SoloChatVoiceKeepPlugin.Diag(
                        "[Diag:StateInactive] hasAnyFocus=" + hasAnyFocus
                        + " noText=" + noText
                        + " inputDown7=" + chatKeyDown
                        + " menuPage=" + menuPageStr);
                }
            }
            catch (Exception ex)
            {
                SoloChatVoiceKeepPlugin.ModLog.LogError("[Diag:StateInactive] " + ex.Message);
            }
        }
    }

    // In solo, while multiplayer is not being reported, PlayerVoiceChat.MicrophoneOwnerIsLocal()
    // returns true.
    [HarmonyPatch(typeof(PlayerVoiceChat), "MicrophoneOwnerIsLocal")]
    public class MicrophoneOwnerIsLocalPatch
    {
        /// <summary>
        /// In solo the microphone counts as locally owned. During a forced-multiplayer window
        /// IsMultiplayer() reports true, so the original method decides instead.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (SoloChatVoiceKeepPlugin.Enabled && !SemiFunc.IsMultiplayer())
            {
                __result = true;
                return false;
            }
            return true;
        }
    }
    // Every GameManager.Multiplayer() call in PlayerAvatarTalkAnimation.Update is
    // replaced by TalkEnabledForThisUpdate(), which is true in real multiplayer and,
    // in solo, true while the mod is enabled.
    [HarmonyPatch(typeof(PlayerAvatarTalkAnimation), "Update")]
    public class PlayerAvatarTalkAnimationUpdatePatch
    {
        /// <summary>
        /// Set only after a transpiler run that replaced at least one call.
        /// </summary>
        internal static bool InstalledSuccessfully = false;
        internal static string FailureReason = "PlayerAvatarTalkAnimation.Update Transpiler 未执行";

        private static readonly MethodInfo VanillaMultiplayerCheck =
            AccessTools.Method(typeof(GameManager), "Multiplayer", Type.EmptyTypes);
        private static readonly MethodInfo TalkEnabledCheck =
            AccessTools.Method(typeof(PlayerAvatarTalkAnimationUpdatePatch), nameof(TalkEnabledForThisUpdate), Type.EmptyTypes);

        /// <summary>
        /// Stands in for GameManager.Multiplayer() inside PlayerAvatarTalkAnimation.Update. In solo
        /// it runs only when PlayerAvatarTalkAnimationPreparePatch lets the original method
        /// through, and that happens only while Enabled, so it returns true there.
        /// </summary>
        private static bool TalkEnabledForThisUpdate()
        {
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return true;
            }
            return SoloChatVoiceKeepPlugin.Enabled;
        }

        /// <summary>
        /// Same one-for-one swap as the ChatManager transpiler: the target and replacement are both
        /// static, parameterless and return bool, and labels and blocks are carried over.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> gateIndexes = new List<int>();

            if (VanillaMultiplayerCheck == null || TalkEnabledCheck == null)
            {
                FailureReason = "无法解析 GameManager.Multiplayer 或替换方法";
                SoloChatVoiceKeepPlugin.ModLog.LogError("[Transpiler] " + FailureReason);
                return code;
            }

            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(VanillaMultiplayerCheck))
                {
                    gateIndexes.Add(i);
                }
            }

            if (gateIndexes.Count == 0)
            {
                FailureReason = "在 PlayerAvatarTalkAnimation.Update 中未找到 GameManager.Multiplayer 调用，目标方法结构已变化";
                SoloChatVoiceKeepPlugin.ModLog.LogError("[Transpiler] " + FailureReason);
                return code;
            }

            // The expected count is 1; any other non-zero count is logged as a warning and every
            // call is still replaced.
            if (gateIndexes.Count != 1)
            {
                SoloChatVoiceKeepPlugin.ModLog.LogWarning(
                    "[Transpiler] PlayerAvatarTalkAnimation.Update 的 GameManager.Multiplayer 调用数量为 " + gateIndexes.Count
                    + " 处（0.1.1 基线 1 处），按实际数量全部替换");
            }

            // The swap keeps the instruction count, so the stored indexes still point at the calls
            // being replaced.
            foreach (int index in gateIndexes)
            {
                CodeInstruction original = code[index];
                CodeInstruction replacement = new CodeInstruction(OpCodes.Call, TalkEnabledCheck);
                replacement.labels = original.labels;
                replacement.blocks = original.blocks;
                code[index] = replacement;
            }

            InstalledSuccessfully = true;
            FailureReason = null;
            SoloChatVoiceKeepPlugin.ModLog.LogInfo("[Transpiler] PlayerAvatarTalkAnimation.Update 已放行多人分支");
            return code;
        }
    }

    // In solo, fill an empty PlayerAvatar.voiceChat with the live PlayerVoiceChat
    // (PlayerVoiceChat.instance, or the first one found via
    // Resources.FindObjectsOfTypeAll<PlayerVoiceChat>()) and mark it as fetched.
    [HarmonyPatch(typeof(PlayerAvatar), "Update")]
    public class PlayerAvatarVoiceChatBindPatch
    {
        /// <summary>
        /// Both fields are resolved by name once. If voiceChat is missing, the prefix does nothing;
        /// if voiceChatFetched is missing, only the flag write is skipped.
        /// </summary>
        private static readonly FieldInfo VoiceChatField =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly FieldInfo VoiceChatFetchedField =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChatFetched");

        // Cached reference to the live PlayerVoiceChat instance.
        private static PlayerVoiceChat cachedVoiceChat = null;

        // Log every 120th binding to confirm it fires.
        private static int logCounter = 0;

        /// <summary>
        /// Binds a voice chat only when the avatar has none, and never replaces one that is already
        /// set.
        /// </summary>
        static void Prefix(PlayerAvatar __instance)
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return;
            }
            if (SemiFunc.IsMultiplayer() || SoloChatVoiceKeepPlugin.ForceMultiplayer)
            {
                return;
            }
            if (VoiceChatField == null)
            {
                return;
            }

            object existingVoiceChat = VoiceChatField.GetValue(__instance);
            if (existingVoiceChat != null)
            {
                return;
            }

            // Populate the cache from the PlayerVoiceChat singleton if empty.
            if (cachedVoiceChat == null)
            {
                // The singleton is preferred. Otherwise the first non-null result of
                // FindObjectsOfTypeAll is taken, and that search also returns inactive objects.
                PlayerVoiceChat vc = PlayerVoiceChat.instance;
                if (vc == null)
                {
                    PlayerVoiceChat[] all = Resources.FindObjectsOfTypeAll<PlayerVoiceChat>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != null)
                        {
                            vc = all[i];
                            break;
                        }
                    }
                }
                // A null result is stored too, so the search runs again on the next call. A cached
                // object that Unity has destroyed compares equal to null, so it is looked up
                // again.
                cachedVoiceChat = vc;
            }

            if (cachedVoiceChat == null)
            {
                return;
            }

            // Assignment happens once per avatar, because the next Update sees a non-null
            // voiceChat and returns early.
            VoiceChatField.SetValue(__instance, cachedVoiceChat);
            if (VoiceChatFetchedField != null)
            {
                VoiceChatFetchedField.SetValue(__instance, true);
            }

            // This log is not gated by DiagLogging; it fires on the 1st, 121st, 241st and later
            // bindings.
            if ((logCounter++ % 120) == 0)
            {
                SoloChatVoiceKeepPlugin.ModLog.LogInfo(
                    "[MIC] bound PlayerAvatar.voiceChat -> PlayerVoiceChat.instance");
            }
        }
    }

    // Drive the avatar's talk animation from voice/TTS loudness in solo.
    //
    // The Prefix resolves the private fields the original Update depends on
    // (playerAvatar, the avatar's voiceChat, audioSource/audioSourceFetched),
    // feeds the sampled TTS loudness into the PlayerVoiceChat, runs the solo
    // microphone feedback update and rotates objectToRotate from clipLoudness.
    // The original Update is then skipped. Real multiplayer, avatars with
    // playerAvatarMenu.worldAvatar set, and cases where no avatar or voice chat
    // can be found fall through to the original Update.
    [HarmonyPatch(typeof(PlayerAvatarTalkAnimation), "Update")]
    public class PlayerAvatarTalkAnimationPreparePatch
    {
        /// <summary>
        /// Fields are resolved once; most reads below sit in try/catch, so a renamed field disables
        /// only its own step.
        /// </summary>
        private static readonly FieldInfo PlayerAvatarField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "playerAvatar");
        private static readonly FieldInfo AudioSourceField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "audioSource");
        private static readonly FieldInfo AudioSourceFetchedField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "audioSourceFetched");
        private static readonly FieldInfo ObjectToRotateField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "objectToRotate");
        private static readonly FieldInfo RotationMaxAngleField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "rotationMaxAngle");
        private static readonly FieldInfo VoiceChatField =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly FieldInfo VoiceChatFetchedField =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChatFetched");
        private static readonly FieldInfo VcAudioSourceField =
            AccessTools.Field(typeof(PlayerVoiceChat), "audioSource");
        private static readonly FieldInfo VcClipLoudnessField =
            AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness");
        private static readonly FieldInfo VcClipLoudnessTTSField =
            AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessTTS");
        private static readonly FieldInfo VcOverrideNoTalkField =
            AccessTools.Field(typeof(PlayerVoiceChat), "overrideNoTalkAnimationTimer");
        private static readonly FieldInfo VisualsField =
            AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "playerAvatarVisuals");

        // Rate-limit the diag line to every 60th call.
        private static int logCounter = 0;

        // True once the solo driver line has been logged (one-shot per session).
        private static bool soloDriverLogged = false;

        /// <summary>
        /// Returns true to let the original Update run when the mod is disabled, in real
        /// multiplayer, for world avatars, or when no avatar or voice chat can be resolved; in
        /// every other case it returns false.
        /// </summary>
        static bool Prefix(PlayerAvatarTalkAnimation __instance)
        {
            if (!SoloChatVoiceKeepPlugin.Enabled)
            {
                return true;
            }
            if (SoloChatVoiceKeepPlugin.IsRealMultiplayer())
            {
                return true;
            }

            PlayerAvatar avatar = null;
            try
            {
                // A failing reflection read falls back to the original Update instead of throwing.
                avatar = (PlayerAvatar)PlayerAvatarField.GetValue(__instance);
            }
            catch (Exception)
            {
                return true;
            }
            // A missing avatar is taken from PlayerAvatar.instance and written back, so later
            // calls find it directly.
            if (avatar == null)
            {
                avatar = PlayerAvatar.instance;
                if (avatar == null)
                {
                    return true;
                }
                try { PlayerAvatarField.SetValue(__instance, avatar); }
                catch (Exception) { }
            }

            PlayerVoiceChat voiceChat = null;
            try
            {
                voiceChat = (PlayerVoiceChat)VoiceChatField.GetValue(avatar);
            }
            catch (Exception)
            {
                return true;
            }
            // Uses the same fallback order as PlayerAvatarVoiceChatBindPatch: singleton first,
            // then the first non-null object found, with no caching here.
            if (voiceChat == null)
            {
                voiceChat = PlayerVoiceChat.instance;
                if (voiceChat == null)
                {
                    PlayerVoiceChat[] all = Resources.FindObjectsOfTypeAll<PlayerVoiceChat>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != null)
                        {
                            voiceChat = all[i];
                            break;
                        }
                    }
                }
                if (voiceChat == null)
                {
                    return true;
                }
                try { VoiceChatField.SetValue(avatar, voiceChat); }
                catch (Exception) { }
            }
            // Marked fetched on every call, including when the voice chat was already set.
            if (VoiceChatFetchedField != null)
            {
                try { VoiceChatFetchedField.SetValue(avatar, true); }
                catch (Exception) { }
            }


            // If playerAvatarVisuals.playerAvatarMenu.worldAvatar is set, let the original Update run.
            try
            {
                // Fields are looked up on the runtime types every frame. Any failure is swallowed,
                // and the avatar is then treated as not a world avatar.
                object visualsObj = VisualsField != null ? VisualsField.GetValue(__instance) : null;
                if (visualsObj != null)
                {
                    FieldInfo menuField = AccessTools.Field(visualsObj.GetType(), "playerAvatarMenu");
                    object menuObj = menuField != null ? menuField.GetValue(visualsObj) : null;
                    if (menuObj != null)
                    {
                        FieldInfo worldAvatarField = AccessTools.Field(menuObj.GetType(), "worldAvatar");
                        if (worldAvatarField != null)
                        {
                            // The avatar and voice chat have already been bound at this point, so
                            // a world avatar keeps those bindings while the original Update
                            // animates it.
                            if ((bool)worldAvatarField.GetValue(menuObj))
                            {
                                return true; // World avatar: let base drive normally
                            }
                        }
                    }
                }
            }
            catch (Exception) { }


            // Runs only while audioSourceFetched is false. If the voice chat has no audioSource,
            // an existing AudioSource on its GameObject is reused before a new one is added.
            if (AudioSourceFetchedField != null)
            {
                try
                {
                    bool fetched = (bool)AudioSourceFetchedField.GetValue(__instance);
                    if (!fetched)
                    {
                        if (VcAudioSourceField != null && VcAudioSourceField.GetValue(voiceChat) == null)
                        {
                            AudioSource audioSource =
                                voiceChat.gameObject.GetComponent<AudioSource>();
                            if (audioSource == null)
                            {
                                audioSource = voiceChat.gameObject.AddComponent<AudioSource>();
                            }
                            VcAudioSourceField.SetValue(voiceChat, audioSource);
                        }
                        if (VcAudioSourceField != null)
                        {
                            // The talk animation gets the same AudioSource that the voice chat
                            // holds, and is then marked fetched so this block does not run again.
                            AudioSourceField.SetValue(__instance, VcAudioSourceField.GetValue(voiceChat));
                        }
                        AudioSourceFetchedField.SetValue(__instance, true);
                    }
                }
                catch (Exception) { }
            }


            try
            {
                // Written only when the sample is positive; otherwise clipLoudness keeps whatever
                // the voice chat last set.
                float ttsLoudness = SoloTtsController.SampleTtsLoudness();
                if (ttsLoudness > 0f)
                {
                    VcClipLoudnessField.SetValue(voiceChat, ttsLoudness);
                    VcClipLoudnessTTSField.SetValue(voiceChat, ttsLoudness);
                }
            }
            catch (Exception) { }

            try
            {
                // Runs after the TTS loudness is written and before clipLoudness is read for the
                // rotation below.
                PlayerVoiceChatMicrophoneFeedbackPatch.SoloUpdate(voiceChat);
            }
            catch (Exception) { }

            // Driver of talk animation
            bool driven = false;
            try
            {
                GameObject objectToRotate = null;
                try
                {
                    objectToRotate = (GameObject)ObjectToRotateField.GetValue(__instance);
                }
                catch (Exception) { }

                if (objectToRotate != null)
                {
                    float loudness = 0f;
                    float overrideNoTalkTimer = 0f;
                    // Used if rotationMaxAngle can't be read.
                    float maxRotationAngle = 45f;

                    try { loudness = (float)VcClipLoudnessField.GetValue(voiceChat); }
                    catch (Exception) { }

                    try
                    {
                        if (VcOverrideNoTalkField != null)
                        {
                            overrideNoTalkTimer = (float)VcOverrideNoTalkField.GetValue(voiceChat);
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        if (RotationMaxAngleField != null)
                        {
                            maxRotationAngle = (float)RotationMaxAngleField.GetValue(__instance);
                        }
                    }
                    catch (Exception) { }

                    float localRotation = 0f;
                    // Below 0.005, or while the no-talk override timer is running, the target
                    // angle stays at 0, which closes the mouth.
                    if (loudness > 0.005f && overrideNoTalkTimer <= 0f)
                    {
                        // Mathf.Lerp clamps its t, so with a max angle of 45, loudness 0.1 gives
                        // -18 degrees, and any loudness of 0.25 or more gives the full -45.
                        localRotation = Mathf.Lerp(0f, -maxRotationAngle, loudness * 4f);
                    }
                    // With t = 100 * deltaTime, any frame of 10 ms or longer (t of 1 or more)
                    // reaches the target at once; at 200 fps (t = 0.5) it covers half the
                    // remaining angle.
                    objectToRotate.transform.localRotation =
                        Quaternion.Slerp(
                            objectToRotate.transform.localRotation,
                            Quaternion.Euler(localRotation, 0f, 0f),
                            100f * Time.deltaTime);
                    // Set only when objectToRotate exists; the original Update is still skipped
                    // without it.
                    driven = true;
                }
            }
            catch (Exception) { }

            // Logged once per process, since the static flag is never reset.
            if (!soloDriverLogged && driven)
            {
                soloDriverLogged = true;
                SoloChatVoiceKeepPlugin.ModLog.LogInfo(
                    "[TALK] solo driver active (owning mouth animation)");
            }

            // Diag: log every 60 calls if requested.
            if (SoloChatVoiceKeepPlugin.DiagEnabled)
            {
                // Logs on calls 0, 60, 120 and so on while DiagLogging is on; gm is -1 when
                // GameManager.instance is null.
                if ((logCounter++ % 60) == 0)
                {
                    try
                    {
                        int gameMode = -1;
                        if (GameManager.instance != null)
                        {
                            gameMode = GameManager.instance.gameMode;
                        }
                        bool objNull = ObjectToRotateField.GetValue(__instance) == null;
                        float loud = (float)VcClipLoudnessField.GetValue(voiceChat);
                        SoloChatVoiceKeepPlugin.Diag(
                            "[TALK] diag gm=" + gameMode
                                + " driven=" + driven
                                + " objNull=" + objNull
                                + " loud=" + loud.ToString("F4"));
                    }
                    catch (Exception) { }
                }
            }

            // Base Update is skipped in solo mode
            return false;
        }
    }
}
