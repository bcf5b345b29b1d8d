/*
 * Turns a host kick into a ban on the server, so that the connection approval patch blocks the
 * kicked Steam ID on later joins.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;

namespace AntiHacker.Patches;

[HarmonyPatch(typeof(StartOfRound))]
class StartOfRoundPatch
{
    [HarmonyPatch("KickPlayer")]
    [HarmonyPostfix]
    static void KickPlayerPostfix(StartOfRound __instance, int playerObjToKick)
    {
        if (!__instance.IsServer) return;
        try
        {
            if (GameNetworkManager.Instance.disableSteam) return;
            PlayerControllerB player = __instance.allPlayerScripts[playerObjToKick];

            // The ID from Security is preferred, and the player script's own Steam ID is the
            // fallback when that lookup gives 0.
            ulong steamId = Security.ResolveSteamId(player.actualClientId);
            if (steamId == 0UL)
                steamId = player.playerSteamId;

            if (steamId > 0UL)
                Security.Ban(steamId, "Kicked by host");
        }
        catch (Exception ex)
        {
            // Errors such as a bad player index are logged and never propagate into the kick.
            Plugin.Log.LogError($"Error capturing kicked player: {ex}");
        }
    }
}
