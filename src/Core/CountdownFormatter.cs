/*
 * Turns a remaining time in seconds into a short countdown string in two steps. ComputeDisplayKey
 * reduces the time to an integer key, and FormatFromKey maps that key to text, mostly from
 * prebuilt string tables so common values need no new string. Equal keys and format always give
 * equal text. It also sorts strings into width buckets with a matching sample for each, and
 * lightens a tint toward white.
 */
using System;
using System.Globalization;

namespace EffectTimer.Core;

public static class CountdownFormatter
{
    public const int WidthBucketCount = 5;
    /// <summary>
    /// Keys at or above this value mean whole seconds (the key minus the offset). Keys below it are
    /// tenths, whose largest value, 999, stays far under it.
    /// </summary>
    private const int WholeKeyOffset = 10000;

    /// <summary>
    /// IntStrings covers "0" to "99" and TenthsStrings covers "0.0" to "99.9"; larger values fall
    /// back to invariant-culture ToString, so the separator is always a dot.
    /// </summary>
    private static readonly string[] IntStrings = BuildIntStrings(100);
    private static readonly string[] TenthsStrings = BuildTenthsStrings(1000);
    private static readonly string[] BucketSamples = new[] { "8", "88", "888", "8.8", "88.8" };

    /// <summary>
    /// No dot with 1, 2 or 3+ characters gives buckets 0, 1 and 2. A dot with fewer than 4 or with
    /// 4+ characters gives 3 or 4, e.g. "7.3" gives 3 and "12.5" gives 4. Null or empty gives -1.
    /// The indices match BucketSamples.
    /// </summary>
    public static int GetWidthBucket(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return -1;
        }

        bool hasDot = false;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '.')
            {
                hasDot = true;
                break;
            }
        }

        if (hasDot)
        {
            return text.Length >= 4 ? 4 : 3;
        }

        if (text.Length >= 3)
        {
            return 2;
        }

        return text.Length == 2 ? 1 : 0;
    }

    public static string GetBucketSampleString(int bucket)
    {
        if (bucket < 0 || bucket >= BucketSamples.Length)
        {
            return string.Empty;
        }

        return BucketSamples[bucket];
    }

    /// <summary>
    /// Non-positive, NaN or infinite times give -1, which FormatFromKey turns into an empty string.
    /// </summary>
    public static int ComputeDisplayKey(float remainingSeconds, CountdownFormat format)
    {
        if (float.IsNaN(remainingSeconds) || float.IsInfinity(remainingSeconds) || remainingSeconds <= 0f)
        {
            return -1;
        }

        if (format == CountdownFormat.Tenths)
        {
            // At 99.95 and above, tenths would round to "100.0", so whole seconds take over: 123.4
            // gives key 10123, shown as "123". Math.Round sends midpoints to the even neighbour.
            if (remainingSeconds >= 99.95f)
            {
                return WholeKeyOffset + (int)Math.Round(remainingSeconds);
            }

            // Max(1, …) keeps tiny positive values visible: 0.03 gives round(0.3) = 0, which is
            // raised to 1 and shown as "0.1".
            return Math.Max(1, (int)Math.Round(remainingSeconds * 10f));
        }

        if (format == CountdownFormat.WholeSeconds)
        {
            // Rounds up, so 2.1 shows "3", and the display stays at 1 rather than 0 while any time
            // remains.
            return Math.Max(1, (int)Math.Ceiling(remainingSeconds));
        }

        // Any other format shows tenths below 9.95 and whole seconds from there up: 4.56 gives 46,
        // shown as "4.6", and 12.3 gives 10012, shown as "12".
        if (remainingSeconds >= 9.95f)
        {
            return WholeKeyOffset + (int)Math.Round(remainingSeconds);
        }

        return Math.Max(1, (int)Math.Round(remainingSeconds * 10f));
    }

    public static string FormatFromKey(int displayKey, CountdownFormat format)
    {
        if (displayKey < 0)
        {
            return string.Empty;
        }

        // WholeSeconds keys carry no offset, so the key is the number to print.
        if (format == CountdownFormat.WholeSeconds)
        {
            return displayKey < IntStrings.Length
                ? IntStrings[displayKey]
                : displayKey.ToString(CultureInfo.InvariantCulture);
        }

        if (displayKey >= WholeKeyOffset)
        {
            int whole = displayKey - WholeKeyOffset;
            return whole < IntStrings.Length
                ? IntStrings[whole]
                : whole.ToString(CultureInfo.InvariantCulture);
        }

        return displayKey < TenthsStrings.Length
            ? TenthsStrings[displayKey]
            : (displayKey / 10f).ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static string Format(float remainingSeconds, CountdownFormat format)
    {
        return FormatFromKey(ComputeDisplayKey(remainingSeconds, format), format);
    }

    public static float GetNeonCoreMix(bool isKnockedOut)
    {
        return isKnockedOut ? 0.35f : 0.48f;
    }

    /// <summary>
    /// Moves each channel toward 255 by the mix fraction and keeps alpha unchanged. For example, R
    /// 77 with mix 0.48 gives 77 + 178 × 0.48 = 162.44, which rounds to 162.
    /// </summary>
    public static RgbaColor ComputeNeonCoreColor(RgbaColor tint, bool isKnockedOut)
    {
        float mix = GetNeonCoreMix(isKnockedOut);
        byte r = (byte)Math.Round(tint.R + (255 - tint.R) * mix);
        byte g = (byte)Math.Round(tint.G + (255 - tint.G) * mix);
        byte b = (byte)Math.Round(tint.B + (255 - tint.B) * mix);

        return new RgbaColor(r, g, b, tint.A);
    }

    private static string[] BuildIntStrings(int count)
    {
        var table = new string[count];
        for (int i = 0; i < count; i++)
        {
            table[i] = i.ToString(CultureInfo.InvariantCulture);
        }

        return table;
    }

    private static string[] BuildTenthsStrings(int count)
    {
        var table = new string[count];
        for (int i = 0; i < count; i++)
        {
            int whole = i / 10;
            int frac = i % 10;
            table[i] = whole.ToString(CultureInfo.InvariantCulture) + "." + frac.ToString(CultureInfo.InvariantCulture);
        }

        return table;
    }
}
