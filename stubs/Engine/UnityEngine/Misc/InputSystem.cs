// Stand-in for Unity's Input System: devices, controls and actions reading the same state as the legacy Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        /// <summary>
        /// Always reads 0 in this stub, unlike Unity, where an axis control reports the current
        /// value of its device.
        /// </summary>
        public override float ReadValue() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal KeyCode code;
        public virtual bool isPressed => Input.GetKey(code);
        public virtual bool wasPressedThisFrame => Input.GetKeyDown(code);
        public virtual bool wasReleasedThisFrame => Input.GetKeyUp(code);
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl
    {
        static IEnumerable<KeyCode> Keys => Keyboard.Codes.Values;
        public override bool isPressed => Keys.Any(Input.GetKey);
        public override bool wasPressedThisFrame => Keys.Any(Input.GetKeyDown);
        public override bool wasReleasedThisFrame => Keys.Any(Input.GetKeyUp);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Func<Vector2> read = () => Vector2.zero;
        public override Vector2 ReadValue() => read();
    }

    public class StickControl : Vector2Control { }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal Func<TouchPhase> read = () => TouchPhase.None;
        public override TouchPhase ReadValue() => read();
    }

    public class TouchControl : InputControl
    {
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
    public enum InputActionType { Value, Button, PassThrough }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl
    {
        public string name { get; internal set; } = "";
        public InputControl parent { get; internal set; }
        internal T Own<T>(T c, string n) where T : InputControl { c.name = n; c.parent = this; return c; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        public IReadOnlyList<InputControl> allControls => controls;
        internal T Add<T>(T c, string n) where T : InputControl { controls.Add(Own(c, n)); return c; }
        internal virtual InputControl Find(string p) => controls.FirstOrDefault(c => string.Equals(c.name, p, StringComparison.OrdinalIgnoreCase));
    }

    public class Keyboard : InputDevice
    {
        internal static readonly Dictionary<Key, KeyCode> Codes = MakeCodes();
        static Dictionary<Key, KeyCode> MakeCodes()
        {
            var codes = new Dictionary<Key, KeyCode>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                string n = k.ToString();
                n = k == Key.Enter ? "Return" : k == Key.NumpadEnter ? "KeypadEnter" : k == Key.Backquote ? "BackQuote" : k == Key.NumLock ? "Numlock"
                    : n.Replace("Digit", "Alpha").Replace("Numpad", "Keypad").Replace("Ctrl", "Control");
                if (k != Key.None && Enum.TryParse(n, out KeyCode c)) codes[k] = c;
            }
            return codes;
        }
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        Keyboard()
        {
            name = "Keyboard";
            anyKey = Add(new AnyKeyControl(), "anyKey");
            foreach (var kv in Codes) keys[kv.Key] = Add(new KeyControl { code = kv.Value }, char.ToLowerInvariant(kv.Key.ToString()[0]) + kv.Key.ToString().Substring(1));
        }
        public AnyKeyControl anyKey { get; }
        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : null;
        /// <summary>
        /// Key controls here are named after the Key member with its first letter lowercased, so
        /// digit keys are "digit1" and so on rather than Unity's "1"; a one-digit path is rewritten
        /// to that form so "&lt;Keyboard&gt;/1" still finds the key.
        /// </summary>
        internal override InputControl Find(string p) => base.Find(p.Length == 1 && char.IsDigit(p[0]) ? "digit" + p : p);
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; protected set; }
        public ButtonControl press { get; protected set; }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        Mouse()
        {
            name = "Mouse";
            position = Add(new Vector2Control { read = () => Input.mousePosition }, "position");
            scroll = Add(new Vector2Control { read = () => Input.mouseScrollDelta }, "scroll");
            press = leftButton = Add(new ButtonControl { code = KeyCode.Mouse0 }, "leftButton");
            rightButton = Add(new ButtonControl { code = KeyCode.Mouse1 }, "rightButton");
            middleButton = Add(new ButtonControl { code = KeyCode.Mouse2 }, "middleButton");
            backButton = Add(new ButtonControl { code = KeyCode.Mouse3 }, "backButton");
            forwardButton = Add(new ButtonControl { code = KeyCode.Mouse4 }, "forwardButton");
        }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
    }

    public class Touchscreen : Pointer
    {
        public static Touchscreen current { get; } = new Touchscreen();
        readonly List<TouchControl> slots = new List<TouchControl>();
        Touchscreen()
        {
            name = "Touchscreen";
            for (int i = 0; i < 10; i++)
            {
                int n = i; var t = Add(new TouchControl(), "touch" + i);
                t.Own(t.position, "position").read = () => n < Input.touchCount ? Input.GetTouch(n).position : Vector2.zero;
                t.Own(t.phase, "phase").read = () => n < Input.touchCount ? Map(Input.GetTouch(n).phase) : TouchPhase.None;
                slots.Add(t);
            }
            // Only position is wired, to the first touch; press is never set and stays null here,
            // unlike Unity's Touchscreen, which has a press control, so "<Touchscreen>/press"
            // resolves to null.
            position = slots[0].position;
        }
        static TouchPhase Map(UnityEngine.TouchPhase p) => p == UnityEngine.TouchPhase.Began ? TouchPhase.Began : p == UnityEngine.TouchPhase.Moved ? TouchPhase.Moved
            : p == UnityEngine.TouchPhase.Stationary ? TouchPhase.Stationary : p == UnityEngine.TouchPhase.Ended ? TouchPhase.Ended : TouchPhase.Canceled;
        public IReadOnlyList<TouchControl> touches => slots;
    }

    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Never reports a gamepad: current is always null and all is empty, and none of the stick
        /// or button controls below is ever assigned, whereas Unity returns the connected gamepads.
        /// </summary>
        public static Gamepad current => null;
        public static IReadOnlyList<Gamepad> all => new Gamepad[0];
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        internal static void Pump() { foreach (var a in Enabled.ToArray()) a.Update(); }
        internal static void Clear() { foreach (var a in Enabled) a.Clear(); }
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
            int close = path.IndexOf('>'); if (close < 0) return null;
            string dev = path.Substring(1, close - 1), ctl = path.Substring(close + 1).TrimStart('/');
            // <Pointer> maps to the mouse alone, whereas in Unity it matches any pointer device;
            // any other device name, such as <Gamepad>, gives null here.
            InputDevice d = dev == "Keyboard" ? Keyboard.current : dev == "Mouse" || dev == "Pointer" ? Mouse.current : dev == "Touchscreen" ? (InputDevice)Touchscreen.current : null;
            if (d == null) return null;
            if (d is Pointer p && (ctl == "press" || ctl == "primaryTouch/press")) return p.press;
            // Any control path ending in "position" gives the device's main position, so
            // "<Touchscreen>/touch3/position" reads the first touch here rather than the fourth.
            if (d is Pointer q && ctl.EndsWith("position")) return q.position;
            return d.Find(ctl);
        }
    }

    struct Binding
    {
        public string name, path; public bool isComposite, isPartOfComposite;
    }

    public sealed class InputAction : IDisposable
    {
        public struct CallbackContext
        {
            internal InputAction a; internal InputControl c;
            public InputAction action => a;
            public InputControl control => c;
            public TValue ReadValue<TValue>() where TValue : struct => a.ReadValue<TValue>();
        }

        internal readonly List<Binding> list = new List<Binding>();
        internal bool pressAndRelease;
        bool on, pressed; float mag; Vector2 vec; object val; InputControl active;
        int pressFrame = int.MinValue, releaseFrame = int.MinValue;
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name; this.type = type;
            if (binding != null) list.Add(new Binding { path = binding });
        }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled => on;
        /// <summary>
        /// Only performed is offered; Unity's InputAction also raises started and canceled events,
        /// which no binding here can trigger.
        /// </summary>
        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (on) return;
            Read(out mag, out vec, out val, out active); pressed = mag >= 0.5f; on = true;
            InputSystem.Enabled.Add(this);
        }
        public void Disable()
        {
            if (!on) return;
            on = false; InputSystem.Enabled.Remove(this);
            Clear();
        }
        public void Dispose() => Disable();
        internal void Clear() { pressed = false; mag = 0f; vec = Vector2.zero; val = null; pressFrame = releaseFrame = int.MinValue; }

        void Fire(Action<CallbackContext> e)
        {
            if (e == null) return;
            var ctx = new CallbackContext { a = this, c = active };
            foreach (Action<CallbackContext> h in e.GetInvocationList())
                try { h(ctx); } catch (Exception ex) { Debug.LogException(ex); }
        }

        internal void Update()
        {
            int f = Time.frameCount; object ov = val; bool op = pressed; InputControl oc = active;
            Read(out mag, out vec, out val, out active); pressed = mag >= 0.5f;
            if (pressed && !op) pressFrame = f;
            if (!pressed && op) { releaseFrame = f; active = oc ?? active; }
            if (type == InputActionType.Button ? pressed != op && (pressed || pressAndRelease) : !Equals(ov, val) && (mag > 0f || type == InputActionType.PassThrough)) Fire(performed);
        }

        static float Part(InputControl c) => c is ButtonControl b ? (b.isPressed ? 1f : 0f) : c is AxisControl a ? a.ReadValue() : 0f;
        void Read(out float m, out Vector2 v, out object value, out InputControl ctl)
        {
            m = 0f; v = Vector2.zero; value = null; ctl = null;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i]; float bm; Vector2 bv = Vector2.zero; object bval; InputControl bc = null;
                if (b.isComposite)
                {
                    var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    for (; i + 1 < list.Count && list[i + 1].isPartOfComposite; i++)
                    {
                        var c = InputSystem.Resolve(list[i + 1].path); float pv = Part(c);
                        parts.TryGetValue(list[i + 1].name, out float old); parts[list[i + 1].name] = Mathf.Max(old, pv);
                        if (pv > 0f && bc == null) bc = c;
                    }
                    float P(string k) => parts.TryGetValue(k, out float x) ? x : 0f;
                    if (b.path.StartsWith("1D") || b.path == "Axis") { float a = P("positive") - P("negative"); bm = Mathf.Abs(a); bval = a; }
                    else { bv = new Vector2(P("right") - P("left"), P("up") - P("down")); if (bv.sqrMagnitude > 1f) bv = bv.normalized; bm = bv.magnitude; bval = bv; }
                }
                else
                {
                    bc = InputSystem.Resolve(b.path);
                    if (bc is Vector2Control vc) { bv = vc.ReadValue(); bm = bv.magnitude; bval = bv; }
                    else { bm = Mathf.Abs(Part(bc)); bval = Part(bc); }
                }
                if (bm > m || value == null) { m = bm; v = bv; value = bval; ctl = bc; }
            }
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            Input.Pump();
            if (!on) return default;
            // A mismatched type is converted or comes back as default here, for example a Vector2
            // read of a float action gives (magnitude, 0), while Unity throws when the requested
            // type does not match the action's value type.
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)(val is Vector2 ? vec : new Vector2(mag, 0f));
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(val is float fl ? fl : mag);
            return val is TValue t ? t : default;
        }
        public bool IsPressed() { Input.Pump(); return on && pressed; }
        public bool WasPressedThisFrame() { Input.Pump(); return on && pressFrame == Time.frameCount; }
        public bool WasReleasedThisFrame() { Input.Pump(); return on && releaseFrame == Time.frameCount; }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public bool enabled => list.Any(a => a.enabled);
        public InputAction this[string actionName] => FindAction(actionName, true);
        public InputAction FindAction(string name, bool throwIfNotFound = false)
        {
            var a = list.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("Cannot find action '" + name + "' in '" + this.name + "'");
            return a;
        }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null)
        {
            // Of the interactions string only "behavior=2", Unity's press-and-release setting, is
            // honoured; every other interaction or parameter is ignored here.
            var a = new InputAction(name, type, binding) { pressAndRelease = interactions != null && interactions.Contains("behavior=2") }; list.Add(a); return a;
        }
        public void Enable() { foreach (var a in list) a.Enable(); }
        public void Disable() { foreach (var a in list) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();
        public InputActionMap AddActionMap(string n) { var m = new InputActionMap(n); maps.Add(m); return m; }
        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction a) { var r = CreateInstance<InputActionReference>(); r.action = a; r.name = a?.name; return r; }
    }

    public static class InputActionSetupExtensions
    {
        public struct CompositeSyntax
        {
            internal InputAction a;
            public CompositeSyntax With(string part, string path) { a.list.Add(new Binding { path = path, name = part, isPartOfComposite = true }); return this; }
        }
        public static void AddBinding(this InputAction action, string path) => action.list.Add(new Binding { path = path });
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite) { action.list.Add(new Binding { path = composite, isComposite = true }); return new CompositeSyntax { a = action }; }
    }
}
