// Stand-in for Unity's engine: the legacy Input reading key, mouse and touch state that the host or a test sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, Quote = 39,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        sealed class KeyState { public bool want, down; public int frame = int.MinValue; }
        static readonly Dictionary<KeyCode, KeyState> keys = new Dictionary<KeyCode, KeyState>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static Touch[] touchList = new Touch[0];
        static int pumped = int.MinValue;
        static Input() { EngineRuntime.OnReset += Clear; }
        static void Clear() { keys.Clear(); axes.Clear(); touchList = new Touch[0]; mousePosition = Vector3.zero; mouseScrollDelta = Vector2.zero; pumped = int.MinValue; InputSystem.InputSystem.Clear(); }

        public static void SetKey(KeyCode key, bool down) { if (!keys.TryGetValue(key, out var s)) keys[key] = s = new KeyState(); s.want = down; }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetMousePosition(Vector3 p) => mousePosition = p;
        public static void SetMouseScroll(Vector2 d) => mouseScrollDelta = d;
        public static void SetAxis(string name, float v) => axes[name] = v;
        public static void SetTouches(params Touch[] t) => touchList = t ?? new Touch[0];

        internal static void Pump()
        {
            int f = Time.frameCount; if (f == pumped) return; pumped = f;
            foreach (var s in keys.Values) if (s.want != s.down) { s.down = s.want; s.frame = f; }
            InputSystem.InputSystem.Pump();
        }
        static KeyState St(KeyCode k) { Pump(); keys.TryGetValue(k, out var s); return s; }
        public static bool GetKey(KeyCode k) => St(k)?.down == true;
        public static bool GetKeyDown(KeyCode k) { var s = St(k); return s != null && s.down && s.frame == Time.frameCount; }
        public static bool GetKeyUp(KeyCode k) { var s = St(k); return s != null && !s.down && s.frame == Time.frameCount; }
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        /// <summary>
        /// An axis name that was never set and is not Horizontal or Vertical gives 0 here, where
        /// Unity throws ArgumentException for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string n)
        {
            if (axes.TryGetValue(n, out float v)) return v;
            if (n == "Horizontal") return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
            if (n == "Vertical") return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
            return 0f;
        }
        /// <summary>
        /// No smoothing is applied, so GetAxis equals GetAxisRaw, unlike Unity, which eases the
        /// value by the axis sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string n) => GetAxisRaw(n);
        public static bool anyKey { get { Pump(); foreach (var s in keys.Values) if (s.down) return true; return false; } }
        public static Vector3 mousePosition { get; private set; }
        /// <summary>
        /// The set value is kept across frames until changed or cleared, while Unity reports only
        /// the current frame's scroll.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; private set; }
        public static int touchCount => touchList.Length;
        public static Touch GetTouch(int i) => touchList[i];
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social, Search, DecimalPad }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool visible { get; set; }
        public static Rect area { get; set; }
    }
}
