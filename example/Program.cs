// The host's part: the loader loads the plugin, the host starts its ship with the local player,
// and one frame runs. The plugin's log is printed as it goes.
using UnityEngine;

Example.HostScene.LoadPlugin();
var scene = Example.HostScene.Create();
Frame.Step();
Debug.Log($"Host ready: {scene.Players.Length} player(s), {scene.Round.unlockablesList.unlockables.Count} ship unlockables, persistent data in {Application.persistentDataPath}");
