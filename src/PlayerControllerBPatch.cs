using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

namespace AntiHacker
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    static class PlayerControllerBPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void UpdatePostfix(PlayerControllerB __instance)
        {
            // Update runs on every player object, so this check makes the hotkeys fire once per
            // frame, for the local player only.
            if (__instance != GameNetworkManager.Instance.localPlayerController) return;
            Plugin.DoUpdate();
        }
    }
}
