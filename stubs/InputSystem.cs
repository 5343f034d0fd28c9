// Stand-in for Unity's input system (UnityEngine.InputSystem): one keyboard with the J and K keys.
// The host sets a key's wasPressedThisFrame; Time.RunFrame clears it when the frame ends.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl jKey { get; } = new KeyControl();
        public KeyControl kKey { get; } = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }
}
