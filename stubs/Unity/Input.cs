// Stand-in for UnityEngine.InputSystem: a keyboard, a mouse and (once the host connects one) a gamepad whose controls the host
// presses through UnityHost (UnityHost.Input.cs); the "this frame" edges last for the frame after the press or release.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputControl
    {
        public string name { get; }

        protected InputControl(string name) { this.name = name; }
    }

    public class InputControl<TValue> : InputControl
    {
        internal TValue value;

        protected InputControl(string name) : base(name) { }

        public virtual TValue ReadValue() => value;
    }

    public class ButtonControl : InputControl<float>
    {
        // Every button, so the edges can be rolled at the end of each frame.
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();
        private bool down, pressedEdge, releasedEdge;

        public ButtonControl(string name) : base(name) { All.Add(this); }

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedEdge;
        public bool wasReleasedThisFrame => releasedEdge;
        public override float ReadValue() => down ? 1f : 0f;

        internal void Set(bool pressed)
        {
            if (pressed == down) return;
            down = pressed;
            if (pressed) pressedEdge = true;
            else releasedEdge = true;
        }

        internal void Roll() { pressedEdge = false; releasedEdge = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        public KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name) { }
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name) { }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl("up");
        public ButtonControl down { get; } = new ButtonControl("down");
        public ButtonControl left { get; } = new ButtonControl("left");
        public ButtonControl right { get; } = new ButtonControl("right");

        public DpadControl(string name) : base(name) { }

        public override Vector2 ReadValue() =>
            new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }

    public class InputDevice : InputControl
    {
        // When the host last changed one of the device's controls (in Time.unscaledTime seconds).
        public double lastUpdateTime { get; internal set; }

        protected InputDevice(string name) : base(name) { }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        // A keyboard is always there.
        public static Keyboard current { get; internal set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl(k);
        }

        public KeyControl this[Key key] => keys[key];
        public KeyControl escapeKey => keys[Key.Escape];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");

        protected Pointer(string name) : base(name) { }
    }

    public class Mouse : Pointer
    {
        // A mouse is always there.
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");

        public Mouse() : base("Mouse") { }

        /// <summary>
        /// Only the position control changes, and at once; delta stays as it was and nothing else
        /// moves, unlike Unity, which warps the system pointer.
        /// </summary>
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;
    }

    public class Gamepad : InputDevice
    {
        // null until the host connects a gamepad.
        public static Gamepad current { get; internal set; }

        public DpadControl dpad { get; } = new DpadControl("dpad");
        public StickControl leftStick { get; } = new StickControl("leftStick");
        public StickControl rightStick { get; } = new StickControl("rightStick");
        public ButtonControl buttonSouth { get; } = new ButtonControl("buttonSouth");
        public ButtonControl buttonEast { get; } = new ButtonControl("buttonEast");
        public ButtonControl buttonWest { get; } = new ButtonControl("buttonWest");
        public ButtonControl buttonNorth { get; } = new ButtonControl("buttonNorth");
        public ButtonControl leftShoulder { get; } = new ButtonControl("leftShoulder");
        public ButtonControl rightShoulder { get; } = new ButtonControl("rightShoulder");
        public ButtonControl startButton { get; } = new ButtonControl("start");
        public ButtonControl selectButton { get; } = new ButtonControl("select");

        public Gamepad() : base("Gamepad") { }

        // A button by its name: "buttonSouth", "start", "dpadLeft" or "dpad/left" (case and separators ignored).
        internal ButtonControl Button(string buttonName)
        {
            string n = buttonName.Replace("/", "").Replace(".", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
            switch (n)
            {
                case "dpadup": return dpad.up;
                case "dpaddown": return dpad.down;
                case "dpadleft": return dpad.left;
                case "dpadright": return dpad.right;
                case "startbutton": return startButton;
                case "selectbutton": return selectButton;
            }
            foreach (var b in new[] { buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder, startButton, selectButton })
                if (b.name.ToLowerInvariant() == n) return b;
            return null;
        }
    }

    // A game action the host holds by name (UnityHost.PressAction), or through a key or gamepad button bound to it.
    public class InputAction
    {
        internal static readonly List<InputAction> All = new List<InputAction>();
        internal readonly ButtonControl control;
        private readonly List<string> bindings = new List<string>();

        public string name { get; }

        public InputAction(string name = null)
        {
            this.name = name ?? "";
            control = new ButtonControl(this.name);
            All.Add(this);
        }

        // A control path: "<Keyboard>/tab" or "<Gamepad>/dpad/down".
        public InputAction AddBinding(string path)
        {
            bindings.Add(path);
            // Returns the action itself for chaining, where Unity's AddBinding returns a binding
            // syntax struct.
            return this;
        }

        /// <summary>
        /// There is no enabling here: unlike Unity, where a disabled action never reads as pressed,
        /// this answers from the named control and the bindings at any time.
        /// </summary>
        public bool IsPressed() => control.isPressed || bindings.Exists(BoundIsPressed);

        private static bool BoundIsPressed(string path)
        {
            int slash = path.IndexOf('/');
            string device = slash > 0 ? path.Substring(0, slash) : "", control = path.Substring(slash + 1);
            // Key names are parsed case-insensitively against the Key enum, so Unity control names
            // such as "tab" or "leftShift" resolve, while Unity key paths with no enum member,
            // such as "anyKey", give false.
            if (device == "<Keyboard>") return System.Enum.TryParse(control, true, out Key k) && k != Key.None && Keyboard.current[k].isPressed;
            if (device == "<Gamepad>") return Gamepad.current != null && Gamepad.current.Button(control)?.isPressed == true;
            return false;
        }
    }
}
