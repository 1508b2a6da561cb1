// Test-only shim of WPF's System.Windows.Media.Color, Colors and ColorConverter (WPF does not exist
// on net10.0 here), holding just what 002's state/*.cs use, so that StateAnalyzer's rules run in
// the tests. Colour arithmetic works on the plain channel values, where WPF uses scRGB; only blended
// colours between two scale stops can differ from WPF's, and no test asserts on one.
using System;
using System.Globalization;

namespace System.Windows.Media {
    public struct Color {
        private float _a, _r, _g, _b;

        public static Color FromArgb(byte a, byte r, byte g, byte b) {
            return new Color { _a = a, _r = r, _g = g, _b = b };
        }

        public static Color operator +(Color c1, Color c2) {
            return new Color { _a = c1._a + c2._a, _r = c1._r + c2._r, _g = c1._g + c2._g, _b = c1._b + c2._b };
        }

        public static Color operator -(Color c1, Color c2) {
            return new Color { _a = c1._a - c2._a, _r = c1._r - c2._r, _g = c1._g - c2._g, _b = c1._b - c2._b };
        }

        public static Color operator *(Color c, float f) {
            return new Color { _a = c._a * f, _r = c._r * f, _g = c._g * f, _b = c._b * f };
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "#{0}/{1}/{2}/{3}", _a, _r, _g, _b);
        }
    }

    public static class Colors {
        public static Color Gray { get { return Color.FromArgb(0xFF, 0x80, 0x80, 0x80); } }
    }

    public static class ColorConverter {
        /// <summary>
        /// Reads "#RRGGBB" and "#AARRGGBB", the forms the rule files use.
        /// </summary>
        public static object ConvertFromString(string value) {
            string hex = value.Trim();
            if (!hex.StartsWith("#") || (hex.Length != 7 && hex.Length != 9))
                throw new FormatException("not a colour: " + value);
            uint argb = uint.Parse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 7)
                argb |= 0xFF000000;
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
