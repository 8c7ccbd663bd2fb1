/*
 * Parses colour settings written as #RRGGBB or #RRGGBBAA into an immutable RgbaColor that holds
 * byte channels plus 0..1 float views. HexColorParser checks the shape first, then reads each
 * two-character pair as hex. A missing alpha pair means opaque 255. RgbaColor compares all four
 * channels, and its == operator and hash follow the same rule.
 */
using System;
using System.Globalization;

namespace EffectTimer.Core
{
    /// <summary>
    /// Immutable RGBA color.
    /// </summary>
    public readonly struct RgbaColor : IEquatable<RgbaColor>
    {
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        /// <summary>
        /// The float views divide by 255, so 128 becomes about 0.502.
        /// </summary>
        public float Rf => R / 255f;
        public float Gf => G / 255f;
        public float Bf => B / 255f;
        public float Af => A / 255f;

        public RgbaColor(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public bool Equals(RgbaColor other)
        {
            return R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override bool Equals(object obj)
        {
            return obj is RgbaColor other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 and XORing mixes the channels, and unchecked lets the
                // multiply wrap.
                int hash = R;
                hash = hash * 397 ^ G;
                hash = hash * 397 ^ B;
                hash = hash * 397 ^ A;
                return hash;
            }
        }

        public static bool operator ==(RgbaColor left, RgbaColor right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RgbaColor left, RgbaColor right)
        {
            return !left.Equals(right);
        }
    }

    public static class HexColorParser
    {
        public static bool TryParse(string input, out RgbaColor color)
        {
            color = default;

            // Null, empty and blank input fail here, so the trimmed text has at least one
            // character when text[0] is read.
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string text = input.Trim();
            if (text[0] != '#')
            {
                return false;
            }

            // Only 6 or 8 hex digits after the '#' are accepted, so a shorthand form such as #FFF
            // fails.
            if (text.Length != 7 && text.Length != 9)
            {
                return false;
            }

            if (!TryParseByte(text, 1, out byte r)
                || !TryParseByte(text, 3, out byte g)
                || !TryParseByte(text, 5, out byte b))
            {
                return false;
            }

            byte a = 255;
            // Alpha is parsed only in the 9-character form; the 7-character form keeps 255.
            if (text.Length == 9 && !TryParseByte(text, 7, out a))
            {
                return false;
            }

            color = new RgbaColor(r, g, b, a);
            return true;
        }

        private static bool TryParseByte(string text, int startIndex, out byte value)
        {
            // AllowHexSpecifier accepts upper- or lower-case hex digits but no sign or 0x prefix,
            // so "#0x1234" fails on its first pair.
            return byte.TryParse(text.Substring(startIndex, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }
    }
}
