// Host-only side of the Unity stand-in's input, IMGUI, screen and sound (the frame loop is in UnityHost.cs):
// the host presses keys, buttons and actions, clicks and types into the IMGUI controls, and reads what was drawn and played.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        // One IMGUI control drawn in a frame. Value: the state of a toggle, or whether a button was clicked.
        public sealed class GuiControl
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public bool Value;

            public override string ToString() => $"{Kind} \"{Text}\" at ({Rect.x:0},{Rect.y:0},{Rect.width:0},{Rect.height:0})";
        }

        private static List<GuiControl> drawing = new List<GuiControl>();
        private static string pendingClick, activeClick, pendingType, activeType;
        private static bool clickExact;
        private static int pendingField, activeField, fieldsSeen;
        private static bool inputHooked = HookInput();

        // The controls of the last completed frame, in drawing order.
        public static IReadOnlyList<GuiControl> Controls { get; private set; } = new List<GuiControl>();

        // One clip played once through an AudioSource (PlayOneShot), at the volume (the source's times the scale) and pitch it had.
        public sealed class OneShot
        {
            public AudioSource Source;
            public AudioClip Clip;
            public float Volume, Pitch;
        }

        // The one-shots played since the host last cleared the list, oldest first. (Loops: the playing AudioSources.)
        public static List<OneShot> OneShots { get; } = new List<OneShot>();

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        // ---- keyboard, mouse, gamepad, actions: the edges show in the next frame
        public static void Press(Key key) => Touch(Keyboard.current)[key].Set(true);
        public static void Release(Key key) => Touch(Keyboard.current)[key].Set(false);

        // button: 0 left, 1 right
        public static void PressMouse(int button) => MouseButton(Touch(Mouse.current), button).Set(true);
        public static void ReleaseMouse(int button) => MouseButton(Touch(Mouse.current), button).Set(false);

        public static void MoveMouse(Vector2 position)
        {
            Mouse m = Touch(Mouse.current);
            m.delta.value = position - m.position.value;
            m.position.value = position;
        }

        public static void ConnectGamepad() { if (Gamepad.current == null) Gamepad.current = new Gamepad(); }
        public static void DisconnectGamepad() => Gamepad.current = null;

        // buttonName: "dpadLeft" (or "dpad/left"), "buttonSouth", "start", "leftShoulder", ...; connects a gamepad if none.
        public static void PressPad(string buttonName) => PadButton(buttonName).Set(true);
        public static void ReleasePad(string buttonName) => PadButton(buttonName).Set(false);

        // stick: "left" or "right"; the value is clamped to the unit circle.
        public static void SetStick(string stick, Vector2 value)
        {
            ConnectGamepad();
            if (value.magnitude > 1f) value = value / value.magnitude;
            Gamepad pad = Touch(Gamepad.current);
            (stick.ToLowerInvariant().StartsWith("r") ? pad.rightStick : pad.leftStick).value = value;
        }

        // Holds or lets go of every InputAction with this name (e.g. the game's unselect-slot action).
        public static void PressAction(string name) { foreach (var a in InputAction.All) if (a.name == name) a.control.Set(true); }
        public static void ReleaseAction(string name) { foreach (var a in InputAction.All) if (a.name == name) a.control.Set(false); }

        // ---- IMGUI
        // In the next frame, the first Button or Toggle whose text equals this (or, when none did in the last frame,
        // contains it) is clicked once.
        public static void Click(string text) => pendingClick = text;

        // In the next frame, the TextField with this index (0: the first drawn) returns the text once.
        public static void Type(string text, int field = 0)
        {
            pendingType = text;
            pendingField = field;
        }

        // Lets go of every key, button, stick and action, drops the gamepad and the pending clicks; the screen goes back
        // to 1920x1080 and the GUI to its defaults. For UnityHost.Reset.
        internal static void ResetInput()
        {
            HookInput();
            foreach (var b in ButtonControl.All) { b.Set(false); b.Roll(); }
            Mouse.current.position.value = Vector2.zero;
            Mouse.current.delta.value = Vector2.zero;
            Gamepad.current = null;
            Keyboard.current.lastUpdateTime = Mouse.current.lastUpdateTime = lastStamp = 0;
            pendingClick = activeClick = pendingType = activeType = null;
            drawing = new List<GuiControl>();
            Controls = new List<GuiControl>();
            OneShots.Clear();
            SetScreen(1920, 1080);
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
        }

        // Installs the input and IMGUI hooks on the frame loop (once). UnityHost.cs calls it before the first frame.
        internal static bool InitInput() => HookInput();

        private static bool HookInput()
        {
            if (inputHooked) return true;
            inputHooked = true;
            GuiStart += BeginGui;
            FrameEnd += EndFrame;
            return true;
        }

        private static void BeginGui()
        {
            drawing = new List<GuiControl>();
            activeClick = pendingClick;
            pendingClick = null;
            clickExact = false;
            if (activeClick != null) foreach (var c in Controls) if (c.Text == activeClick) clickExact = true;
            activeType = pendingType;
            activeField = pendingField;
            pendingType = null;
            fieldsSeen = 0;
        }

        private static void EndFrame()
        {
            Controls = drawing;
            activeClick = null;
            activeType = null;
            foreach (var b in ButtonControl.All) b.Roll();
            Mouse.current.delta.value = Vector2.zero;
        }

        internal static void Record(string kind, Rect rect, string text, bool value = false) =>
            drawing.Add(new GuiControl { Kind = kind, Rect = rect, Text = text, Value = value });

        internal static bool TakeClick(string text)
        {
            if (activeClick == null || text == null) return false;
            if (text != activeClick && (clickExact || !text.Contains(activeClick))) return false;
            activeClick = null;
            return true;
        }

        internal static string TakeTyped()
        {
            if (activeType == null || fieldsSeen++ != activeField) return null;
            string t = activeType;
            activeType = null;
            return t;
        }

        private static ButtonControl MouseButton(Mouse m, int button) => button == 1 ? m.rightButton : m.leftButton;

        // Stamps the device as just used; the stamps keep the order of the host's calls within a frame.
        private static T Touch<T>(T device) where T : InputDevice
        {
            lastStamp = System.Math.Max(Time.unscaledTime, lastStamp + 1e-6);
            device.lastUpdateTime = lastStamp;
            return device;
        }
        private static double lastStamp;

        private static ButtonControl PadButton(string buttonName)
        {
            ConnectGamepad();
            return Touch(Gamepad.current).Button(buttonName) ?? throw new System.ArgumentException("No gamepad button " + buttonName);
        }
    }
}
