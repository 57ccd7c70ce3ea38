// Stand-in for UnityEngine's IMGUI (GUI, GUISkin, GUIStyle, GUIStyleState, GUIUtility, FontStyle, TextAnchor) and Screen:
// nothing is drawn; each call records a control {kind, rect, text} for the host, and buttons, toggles and text fields
// answer the host's clicks and typing (UnityHost.Input.cs).
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        private static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => defaultSkin != null ? defaultSkin : defaultSkin = new GUISkin();

        public static void Label(Rect position, string text) => UnityHost.Record("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => UnityHost.Record("Label", position, text);
        public static void Box(Rect position, string text) => UnityHost.Record("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => UnityHost.Record("Box", position, text);

        public static void DrawTexture(Rect position, Texture image) =>
            UnityHost.Record("Texture", position, image != null ? image.name : null);

        // True once, in the frame after the host clicked a button with this text.
        public static bool Button(Rect position, string text) => Button(position, text, null);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            bool clicked = UnityHost.TakeClick(text);
            UnityHost.Record("Button", position, text, clicked);
            return clicked;
        }

        // Flips in the frame after the host clicked a toggle with this text.
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, text, null);

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            if (UnityHost.TakeClick(text)) value = !value;
            UnityHost.Record("Toggle", position, text, value);
            return value;
        }

        // Returns what the host typed into this field (UnityHost.Type), else the text unchanged.
        public static string TextField(Rect position, string text) => TextField(position, text, -1);

        public static string TextField(Rect position, string text, int maxLength)
        {
            string typed = UnityHost.TakeTyped();
            if (typed != null) text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            UnityHost.Record("TextField", position, text);
            return text;
        }
    }

    public static class GUIUtility
    {
        // Scales the GUI about a point on the screen, as Unity does: GUI.matrix = T(pivot) * S(scale) * T(-pivot) * GUI.matrix.
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Matrix4x4 s = Matrix4x4.identity;
            s.m00 = scale.x;
            s.m11 = scale.y;
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * s * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
