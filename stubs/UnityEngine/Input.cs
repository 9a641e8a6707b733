// Stand-in for UnityEngine's Input, Touch, TouchPhase and KeyCode (the engine is not here): there is no
// device, so Input reports what the input device stand-in (InputDevice.cs) replays frame by frame.
// Touches with id >= 0 are fingers; id -1 is the left mouse button (-2 right, -3 middle), which moves
// mousePosition. With simulateMouseWithTouches (on, as in the engine) finger 0 also drives mouse button 0.
// A key press lasts one frame: GetKeyDown and GetKey on its frame.

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4,
    }

    // Enums cannot be partial: the members below are those the code and the stand-ins name, with the
    // engine's values.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static partial class Input
    {
        /// <summary>When false only the first finger is reported, as on the device.</summary>
        public static bool multiTouchEnabled { get; set; } = true;

        /// <summary>Finger 0 also acts as mouse button 0 (the engine's default on touch devices).</summary>
        public static bool simulateMouseWithTouches { get; set; } = true;

        public static int touchCount
        {
            get
            {
                int n = InputDevice.touches.Count;
                return (!multiTouchEnabled && n > 1) ? 1 : n;
            }
        }

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= touchCount)
                throw new System.ArgumentException("Index out of bounds.");
            return InputDevice.touches[index];
        }

        public static Vector3 mousePosition
        {
            get { return InputDevice.mousePosition; }
        }

        public static bool GetMouseButton(int button)
        {
            return InputDevice.mouseHeld.Contains(button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return InputDevice.mouseDown.Contains(button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return InputDevice.mouseUp.Contains(button);
        }

        public static bool GetKey(KeyCode key)
        {
            int button = MouseButtonOf(key);
            return button >= 0 ? GetMouseButton(button) : InputDevice.keysHeld.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            int button = MouseButtonOf(key);
            return button >= 0 ? GetMouseButtonDown(button) : InputDevice.keysDown.Contains(key);
        }

        static int MouseButtonOf(KeyCode key)
        {
            return (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2) ? (int)(key - KeyCode.Mouse0) : -1;
        }
    }
}
