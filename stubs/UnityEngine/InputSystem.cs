// Stand-in for Unity's input system (UnityEngine.InputSystem): a keyboard whose keys can be
// pressed for one frame. Only the members that the plugin calls, and Press to stand for the player.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        End, LeftArrow, RightArrow, UpArrow, DownArrow, F5, F6, F7, F8, F9
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new();

        public static Keyboard current { get; set; } = new();

        static Keyboard() => Frame.Ended += () =>
        {
            if (current != null)
                foreach (var k in current.keys.Values) k.wasPressedThisFrame = false;
        };

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        // Pressed for the next frame: cleared when Frame.Step ends.
        public void Press(Key key) => this[key].wasPressedThisFrame = true;
    }
}
