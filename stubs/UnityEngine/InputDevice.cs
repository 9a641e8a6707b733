// Stand-in for the touch screen, mouse and keys of the device (the engine is not here): a queue of input
// events, each for a frame number (Time.frameCount: the first EngineLoop.RunFrame is frame 1), applied to
// Input at EngineLoop.BeforeFrame of that frame (events for frames already passed apply at the next frame).
// File format (InputDevice.Load), one event a line, blank lines and lines starting with '#' skipped:
//   frame touchId phase x y     phase Began|Moved|Stationary|Ended|Canceled; x, y in screen pixels,
//                               y up from the bottom; touchId >= 0 a finger, -1/-2/-3 mouse button 0/1/2
//   frame key KeyCodeName       a key press lasting that one frame (e.g. "120 key Escape")
// Example:
//   10 0 Began 540 960
//   12 0 Moved 560 900
//   14 0 Ended 560 900
//   30 key Escape
// A finger with no event in a frame is Stationary with no delta; an Ended/Canceled finger is gone the
// frame after.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static partial class InputDevice
    {
        partial struct Event
        {
            public int frame;
            public int seq;
            public bool isKey;
            public KeyCode key;
            public int touchId;
            public TouchPhase phase;
            public float x, y;
        }

        static readonly List<Event> queue = new List<Event>();
        static int nextSeq;
        static bool hooked;

        internal static readonly List<Touch> touches = new List<Touch>();
        internal static Vector3 mousePosition;
        internal static readonly HashSet<int> mouseHeld = new HashSet<int>();
        internal static readonly HashSet<int> mouseDown = new HashSet<int>();
        internal static readonly HashSet<int> mouseUp = new HashSet<int>();
        internal static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        static InputDevice()
        {
            Hook();
        }

        internal static void Hook()
        {
            if (hooked)
                return;
            hooked = true;
            EngineLoop.BeforeFrame += OnBeforeFrame;
        }

        /// <summary>Queues the events of an input file (format at the top of this file).</summary>
        public static void Load(string file)
        {
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int frame;
                if (f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out frame))
                    throw new FormatException(file + ":" + (i + 1) + ": expected 'frame touchId phase x y' or 'frame key KeyCode'");
                if (f[1] == "key")
                {
                    KeyCode key;
                    if (f.Length != 3 || !Enum.TryParse<KeyCode>(f[2], false, out key))
                        throw new FormatException(file + ":" + (i + 1) + ": unknown key '" + f[2] + "'");
                    AddKey(frame, key);
                    continue;
                }
                int id;
                TouchPhase phase;
                float x, y;
                if (f.Length != 5
                    || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    || !Enum.TryParse<TouchPhase>(f[2], false, out phase) || int.TryParse(f[2], out _)
                    || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    throw new FormatException(file + ":" + (i + 1) + ": expected 'frame touchId phase x y', got '" + line + "'");
                Add(frame, id, phase, x, y);
            }
        }

        /// <summary>Queues a touch (id >= 0) or mouse button (id -1, -2, -3) event for a frame.</summary>
        public static void Add(int frame, int touchId, TouchPhase phase, float x, float y)
        {
            queue.Add(new Event { frame = frame, seq = nextSeq++, touchId = touchId, phase = phase, x = x, y = y });
        }

        /// <summary>Queues a one-frame key press.</summary>
        public static void AddKey(int frame, KeyCode key)
        {
            queue.Add(new Event { frame = frame, seq = nextSeq++, isKey = true, key = key });
        }

        static void OnBeforeFrame()
        {
            // What the previous frame ended: released fingers go, the others stand still, presses end.
            touches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < touches.Count; i++)
            {
                Touch t = touches[i];
                t.phase = TouchPhase.Stationary;
                t.deltaPosition = Vector2.zero;
                t.deltaTime = Time.deltaTime;
                touches[i] = t;
            }
            mouseDown.Clear();
            mouseUp.Clear();
            keysHeld.Clear();
            keysDown.Clear();

            int frame = Time.frameCount;
            List<Event> due = queue.FindAll(e => e.frame <= frame);
            if (due.Count == 0)
                return;
            queue.RemoveAll(e => e.frame <= frame);
            due.Sort((a, b) => a.frame != b.frame ? a.frame.CompareTo(b.frame) : a.seq.CompareTo(b.seq));
            foreach (Event e in due)
            {
                if (e.isKey)
                {
                    keysDown.Add(e.key);
                    keysHeld.Add(e.key);
                }
                else if (e.touchId < 0)
                {
                    ApplyMouse(-e.touchId - 1, e.phase, e.x, e.y);
                }
                else
                {
                    ApplyTouch(e);
                    if (e.touchId == 0 && Input.simulateMouseWithTouches)
                        ApplyMouse(0, e.phase, e.x, e.y);
                }
            }
        }

        static void ApplyTouch(Event e)
        {
            Vector2 pos = new Vector2(e.x, e.y);
            int i = touches.FindIndex(t => t.fingerId == e.touchId);
            Touch touch;
            if (i < 0 || e.phase == TouchPhase.Began)
            {
                touch = new Touch { fingerId = e.touchId, position = pos, deltaPosition = Vector2.zero, tapCount = 1 };
            }
            else
            {
                touch = touches[i];
                touch.deltaPosition = touch.deltaPosition + (pos - touch.position);
                touch.position = pos;
            }
            touch.phase = e.phase;
            touch.deltaTime = Time.deltaTime;
            if (i < 0)
            {
                touches.Add(touch);
                touches.Sort((a, b) => a.fingerId.CompareTo(b.fingerId));
            }
            else
            {
                touches[i] = touch;
            }
        }

        static void ApplyMouse(int button, TouchPhase phase, float x, float y)
        {
            mousePosition = new Vector3(x, y, 0f);
            if (phase == TouchPhase.Began)
            {
                mouseDown.Add(button);
                mouseHeld.Add(button);
            }
            else if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
            {
                if (mouseHeld.Remove(button))
                    mouseUp.Add(button);
            }
        }
    }
}
