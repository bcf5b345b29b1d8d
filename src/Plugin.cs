using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AntiHacker
{
    /// <summary>
    /// Awake sets Instance first, because Security reads both config entries through
    /// Plugin.Instance.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Instance = this;
            Log = base.Logger;

            Log.LogInfo($"AntiHacker Initializing. Version: {MyPluginInfo.PLUGIN_VERSION}");

            ExtraBlacklist = Config.Bind(
                "General", "ExtraBlacklist", "",
                "Additional Steam IDs to treat as cheaters, comma separated. Built-in defaults always ban.");

            Config.SaveOnConfigSet = false;
            PersistKickList = Config.Bind(
                "General", "PersistKickList", true,
                "Save detected cheaters to AntiHacker_KickList.txt so they stay banned after a restart.");
            Config.SaveOnConfigSet = true;

            // This must follow both Bind calls, since Init reads ExtraBlacklist and Ban reads
            // PersistKickList.
            AntiHacker.Security.Init();

            new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();

            Log.LogInfo("AntiHacker Loaded Successfully!");
        }

        public static Plugin Instance;

        public static ManualLogSource Log;

        public ConfigEntry<string> ExtraBlacklist;

        public ConfigEntry<bool> PersistKickList;
    }
}
