// Stand-in for Unity's Input System keyboard: the host presses and releases keys between frames.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        private int pressedFrame = -1;
        public bool isPressed { get; private set; }
        /// <summary>True during the frame after the press, when Update runs.</summary>
        public bool wasPressedThisFrame => isPressed && pressedFrame == Time.frameCount;
        public void Press() { isPressed = true; pressedFrame = Time.frameCount + 1; }
        public void Release() => isPressed = false;
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; }
        public KeyControl tabKey { get; } = new();
        public KeyControl leftShiftKey { get; } = new();
        public KeyControl rightShiftKey { get; } = new();
    }
}
