// Stand-in of Unity's Input System gamepad (UnityEngine.InputSystem): null until the host plugs
// one in; sticks read what the host sets, and a button pressed by the host reports the press in
// the next frame only.
namespace UnityEngine.InputSystem
{
    public sealed class Gamepad
    {
        public static Gamepad? current { get; set; }
        public Vector2Control dpad { get; } = new();
        public Vector2Control leftStick { get; } = new();
        public ButtonControl buttonSouth { get; } = new();
        public ButtonControl buttonEast { get; } = new();
    }

    public sealed class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public sealed class ButtonControl
    {
        private int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public void Press() => pressedFrame = Time.frameCount + 1;
    }
}
