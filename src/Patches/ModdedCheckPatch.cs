// Keep the lobby vanilla when it is forced, or when this is the only loaded plugin.

using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;

namespace AntiHacker.Patches;

[HarmonyPatch(typeof(ModdedCheck))]
class ModdedCheckPatch
{
    [HarmonyPatch("GetModdedState")]
    [HarmonyPostfix]
    static void PostfixGetModdedState(ref ModdedState __result)
    {
        // A forced vanilla lobby overrides whatever the game computed.
        if (Plugin.Instance.ForceVanillaLobby.Value)
        {
            __result = ModdedState.NotModded;
            return;
        }
        // When this plugin's GUID is the only one loaded, the lobby is also reported as not
        // modded. Otherwise the game's result stands.
        if (!Chainloader.PluginInfos.Keys.Any(guid => guid != Plugin.PLUGIN_GUID))
        {
            __result = ModdedState.NotModded;
            return;
        }
        Plugin.Log.LogInfo("AntiHacker: Other mods detected. Leaving server as Modded.");
    }
}
