// Stand-in for UnityEngine.ColorUtility (Unity engine): HTML colour strings to and from Color, "RRGGBB" of a colour.
using System.Globalization;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        /// <summary>"RRGGBBAA", upper-case hex of the colour's 8-bit channels.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }

        /// <summary>"#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a basic colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return TryNamed(htmlString.ToLowerInvariant(), out color);
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string expanded = "";
                foreach (char ch in hex) expanded += new string(ch, 2);
                hex = expanded;
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xff;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        static bool TryNamed(string name, out Color color)
        {
            switch (name)
            {
                case "red": color = Color.red; return true;
                case "green": color = new Color(0f, 0.5f, 0f, 1f); return true;
                case "lime": color = Color.green; return true;
                case "blue": color = Color.blue; return true;
                case "white": color = Color.white; return true;
                case "black": color = Color.black; return true;
                case "yellow": color = new Color(1f, 1f, 0f, 1f); return true;
                case "cyan": case "aqua": color = Color.cyan; return true;
                case "magenta": case "fuchsia": color = Color.magenta; return true;
                case "grey": case "gray": color = new Color(0.5f, 0.5f, 0.5f, 1f); return true;
                default: color = new Color(0f, 0f, 0f, 1f); return false;
            }
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
