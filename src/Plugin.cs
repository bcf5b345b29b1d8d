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
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
