/*
 * Turns RRGGBB colour text into either normalised text or a colour with channels scaled to 0..1.
 * Both public methods first pass the text through Digits, which trims it and drops a leading '#',
 * and then through Valid, which accepts exactly six hex digits.
 */
using System;
using System.Globalization;

namespace ZalraRia.Keel.Catalog
{
    /// <summary>An <c>RRGGBB</c> colour, each channel 0..1.</summary>
    public readonly struct HexColor
    {
        public HexColor(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }

        /// <summary>Six upper-case hex digits; <c>""</c> for empty text when allowed; otherwise the fallback.</summary>
        public static string Normalize(string text, string fallback, bool allowEmpty)
        {
            // For example, " #a1b2c3 " becomes "A1B2C3". Null or blank text gives "" when
            // allowEmpty is set. Text such as "abc" gives the fallback.
            var digits = Digits(text);
            if (digits.Length == 0 && allowEmpty) return "";
            return Valid(digits) ? digits.ToUpperInvariant() : fallback;
        }

        public static bool TryParse(string text, out HexColor color)
        {
            color = default;
            var digits = Digits(text);
            if (!Valid(digits)) return false;
            var rgb = int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Each byte is divided by 255. For "7A4A2A", red is 122/255 ≈ 0.478, green is 74/255 ≈
            // 0.290 and blue is 42/255 ≈ 0.165.
            color = new HexColor((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            return true;
        }

        // Trimmed, one leading '#' dropped.
        private static string Digits(string text)
        {
            var t = (text ?? "").Trim();
            // Only one '#' is removed, so "##123456" leaves seven characters and fails Valid.
            return t.StartsWith("#") ? t.Substring(1) : t;
        }

        private static bool Valid(string digits)
        {
            if (digits.Length != 6) return false;
            foreach (var c in digits)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
