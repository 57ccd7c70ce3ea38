// Stand-in for UnityEngine's Color, Color32 and ColorUtility: real colour values, HSV and html colour strings.
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        // H, S, V in 0..1.
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(V, V, V);
            float h = (H - Mathf.FloorToInt(H)) * 6f;
            int sector = Mathf.FloorToInt(h) % 6;
            float f = h - Mathf.FloorToInt(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        /// <summary>
        /// Channels are compared exactly in this stub, whereas Unity's Color == goes through
        /// Vector4's ==, which treats two colours a tiny distance apart as equal.
        /// </summary>
        public static bool operator ==(Color lhs, Color rhs) =>
            lhs.r == rhs.r && lhs.g == rhs.g && lhs.b == rhs.b && lhs.a == rhs.a;
        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public static implicit operator Color32(Color c) =>
            new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        internal static byte ToByte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class ColorUtility
    {
        // "RRGGBB", upper case.
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA", or a colour name such as "red".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (!s.StartsWith("#")) return TryName(s.ToLowerInvariant(), ref color);
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                string longer = "";
                foreach (char ch in s) longer += new string(ch, 2);
                s = longer;
            }
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        private static bool TryName(string name, ref Color color)
        {
            string hex;
            // This stub knows only these names, whereas Unity's TryParseHtmlString also accepts
            // others such as silver, maroon, olive, navy, teal, darkblue and lightblue.
            switch (name)
            {
                case "red": hex = "#FF0000"; break;
                case "green": hex = "#008000"; break;
                case "blue": hex = "#0000FF"; break;
                case "white": hex = "#FFFFFF"; break;
                case "black": hex = "#000000"; break;
                case "yellow": hex = "#FFFF00"; break;
                case "cyan": case "aqua": hex = "#00FFFF"; break;
                case "magenta": case "fuchsia": hex = "#FF00FF"; break;
                case "grey": case "gray": hex = "#808080"; break;
                case "orange": hex = "#FFA500"; break;
                case "purple": hex = "#800080"; break;
                case "lime": hex = "#00FF00"; break;
                case "brown": hex = "#A52A2A"; break;
                default: return false;
            }
            return TryParseHtmlString(hex, out color);
        }
    }
}
