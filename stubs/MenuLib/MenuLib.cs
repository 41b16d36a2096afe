// Stand-in for the MenuLib mod: its text fields share one focus flag, and while it is set the game's
// text inputs count as busy (SemiFunc.NoTextInputsActive() is false).
using BepInEx;
using HarmonyLib;

namespace MenuLib
{
    [BepInPlugin("MenuLib", "MenuLib", "1.0.0")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("MenuLib").Patch(
                AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.NoTextInputsActive)),
                postfix: new HarmonyMethod(typeof(MenuLibPlugin), nameof(NoTextInputsActivePostfix)));
        }

        private static void NoTextInputsActivePostfix(ref bool __result)
        {
            if (MonoBehaviors.REPOInputStringSystem.hasAnyFocus)
            {
                __result = false;
            }
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    /// <summary>A MenuLib text field.</summary>
    public class REPOInputStringSystem : UnityEngine.MonoBehaviour
    {
        /// <summary>True while one of the fields has focus.</summary>
        public static bool hasAnyFocus;
    }
}
