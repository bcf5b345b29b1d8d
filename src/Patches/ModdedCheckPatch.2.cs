using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(ModdedCheck))]
    internal class ModdedCheckPatch
    {
        /// <summary>
        /// Runs after the game's own check and overrides its result.
        /// </summary>
        [HarmonyPatch("GetModdedState")]
        [HarmonyPostfix]
        private static void PostfixGetModdedState(ref ModdedState __result)
        {
            // The config switch wins over everything, even with other plugins loaded.
            if (Plugin.Instance.ForceVanillaLobby.Value)
            {
                __result = ModdedState.Vanilla;
                return;
            }

            // Check if any other BepInEx plugins are loaded besides AntiHacker
            bool hasOtherMods = Chainloader.PluginInfos.Keys.Any(guid => guid != "com.pritano.antihacker");

            // A plugin list holding only this plugin's GUID counts as vanilla; any other GUID
            // leaves the game's result untouched.
            if (!hasOtherMods)
            {
                // No other mods found: present as Vanilla
                __result = ModdedState.Vanilla;
            }
            else
            {
                // Other mods loaded: keep the actual state
                Plugin.Log.LogInfo("AntiHacker: Other mods detected. Leaving server as Modded.");
            }
        }
    }
}
