using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace TelneMex {
    // Colors are stored like this: ffffffff
    // In the case of ffffffff, FF refers to the red value of HTML color, the second FF refers to the green value and the third FF refers to the blue value. The last FF is the alpha value of the color. The value of FF is equal to white color and 255(in decimal) value for each in the case of RGB values. “00” is equal to black color and 0 (in decimal) value for each for RGB colors.

    public class ColorSerializer : ISerializer<Color> {
        public string ToString(Color value) {
            // Always eight hex digits in RRGGBBAA order with no leading '#'.
            return ColorUtility.ToHtmlStringRGBA(value);
        }

        public Color FromString(string hex) {
            Color ret = Color.clear;
            // Exactly eight characters are read as RRGGBBAA; a bad digit leaves the colour clear
            // (all zero) instead of failing.
            if (hex.Length == 8) {
                if (hex.Length == 8 && byte.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, null, out byte r) && byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out byte g) && byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out byte b) && byte.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, null, out byte a)) {
                    ret = (Color)new Color32(r, g, b, a);
                }
            }
            else {
                // Other lengths go to Unity's HTML parser, which needs forms like "#RGB" or named
                // colours; on failure the result is not reliable.
                ColorUtility.TryParseHtmlString(hex, out ret);
            }

            Debug.Log("ColorSerializer.FromString " + hex + " -> " + ret.ToString());

            return ret;
        }

        public JToken ToJson(Color value) {
            // JSON form is the same hex string as the text form, not an object with fields.
            return JToken.FromObject(ToString(value), JsonSerializationSettings.jsonSerializer);
        }

        public Color FromJson(JToken json) {
            var hexString = json.Value<string>();
            // A missing or null token becomes blue, not clear.
            if (hexString == null) return Color.blue;
            return FromString(hexString);
        }

        public void write(NetworkWriter writer, Color v) {
            // Casting truncates, so 0.999 becomes 254 and values outside 0..1 wrap or clamp
            // unpredictably; a round trip may not return the same float.
            writer.WriteByte((byte)(v.r * 255f));
            writer.WriteByte((byte)(v.g * 255f));
            writer.WriteByte((byte)(v.b * 255f));
            writer.WriteByte((byte)(v.a * 255f));
        }

        public Color read(NetworkReader reader) {
            // Arguments are read left to right, so bytes come back in r, g, b, a order.
            return new Color(
                reader.ReadByte() / 255f,
                reader.ReadByte() / 255f,
                reader.ReadByte() / 255f,
                reader.ReadByte() / 255f);
        }

        public string GetTypeName() {
            return "Color";
        }
    }

}
