using HarmonyLib;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Lets remote clients play lever-pull effects only when they may use the ship lever.
    /// </summary>
    [HarmonyPatch(typeof(StartMatchLever))]
    class StartMatchLeverRpcGuard
    {
        [HarmonyPatch(nameof(StartMatchLever.PlayLeverPullEffectsServerRpc))]
        [HarmonyPrefix]
        static bool PlayLeverPullEffects(bool leverPulled)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            // leverPulled is forwarded as sent. StartGameServerRpc and EndGameServerRpc pass a
            // fixed true or false in this slot.
            return RpcGuard.CanUseShipLever(clientId, nameof(StartMatchLever.PlayLeverPullEffectsServerRpc), leverPulled, true);
        }
    }
}
