// Stand-in for Unity's value types (UnityEngine), not Unity itself: vectors, rects, colours and HTML
// colour strings, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        /// <summary>
        /// xMin, yMin, xMax and yMax are read-only in this stub; in Unity each also has a setter
        /// that moves that edge and keeps the opposite edge in place.
        /// </summary>
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "#FF0000" }, { "cyan", "#00FFFF" }, { "blue", "#0000FF" }, { "darkblue", "#0000A0" },
            { "lightblue", "#ADD8E6" }, { "purple", "#800080" }, { "yellow", "#FFFF00" }, { "lime", "#00FF00" },
            { "fuchsia", "#FF00FF" }, { "white", "#FFFFFF" }, { "silver", "#C0C0C0" }, { "grey", "#808080" },
            { "black", "#000000" }, { "orange", "#FFA500" }, { "brown", "#A52A2A" }, { "maroon", "#800000" },
            { "green", "#008000" }, { "olive", "#808000" }, { "navy", "#000080" }, { "teal", "#008080" },
            { "aqua", "#00FFFF" }, { "magenta", "#FF00FF" }
        };

        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            string hex;
            if (htmlString == null) return false;
            if (Names.TryGetValue(htmlString, out hex)) htmlString = hex;
            if (!htmlString.StartsWith("#", StringComparison.Ordinal)) return false;
            hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string doubled = "";
                foreach (char digit in hex) doubled += new string(digit, 2);
                hex = doubled;
            }
            uint value;
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)) return false;
            if (hex.Length == 6) value = value << 8 | 0xFF;
            color = new Color((value >> 24) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            return Byte(color.r).ToString("X2") + Byte(color.g).ToString("X2") + Byte(color.b).ToString("X2");
        }
        private static int Byte(float channel) { return (int)Math.Round(Math.Max(0f, Math.Min(1f, channel)) * 255f); }
    }
}
