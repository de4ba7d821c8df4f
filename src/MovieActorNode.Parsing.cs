/*
 * Static helpers turn raw strings into values: a colour string into three dye-band channels, a
 * strictly positive integer, optional text trimmed or set to null, and a direction wrapped into
 * 0..7. They share no state. The colour parser first tries ParseColorStrToDyeBands, then hex
 * forms, then a decimal index.
 */
using System;
using System.Globalization;
using Godot;

public partial class MovieActorNode : Node2D
{
    /// <summary>NS color / 染色：0xRRGGBB、#RRGGBB 或十进制索引 1~729，转为染色通道。</summary>
    private static float[] ParseNSColorToDyeBands(string nsColor)
    {
        if (string.IsNullOrWhiteSpace(nsColor))
            return null;
        string t = nsColor.Trim();
        // "0" and pure white count as no dye and give null.
        if (string.Equals(t, "0", StringComparison.Ordinal)
            || string.Equals(t, "0xFFFFFF", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "#FFFFFF", StringComparison.OrdinalIgnoreCase))
            return null;
        // Any non-null result here wins, so the hex and index forms are tried only when it returns
        // null.
        float[] fromColorStr = ParseColorStrToDyeBands(t);
        if (fromColorStr != null)
            return fromColorStr;
        // 0xRRGGBB
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(t.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hx)
            && hx > 0)
        {
            float r = ((hx >> 16) & 0xFF) / 255f;
            float g = ((hx >> 8) & 0xFF) / 255f;
            float b = (hx & 0xFF) / 255f;
            // Each channel has a floor of 0.05, so 0x00FF80 gives {0.05, 1, 0.502}.
            return new[] { MathF.Max(0.05f, r), MathF.Max(0.05f, g), MathF.Max(0.05f, b) };
        }
        // #RRGGBB
        if (t.StartsWith("#", StringComparison.Ordinal) && t.Length == 7
            && int.TryParse(t.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hc)
            && hc > 0)
        {
            float r = ((hc >> 16) & 0xFF) / 255f;
            float g = ((hc >> 8) & 0xFF) / 255f;
            float b = (hc & 0xFF) / 255f;
            return new[] { MathF.Max(0.05f, r), MathF.Max(0.05f, g), MathF.Max(0.05f, b) };
        }
        // 十进制索引：R=v%9+1, G=(v/9)%9+1, B=(v/81)%9+1
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int di) && di > 0)
        {
            // Index channels run from 1 to 9, not 0 to 1 as in the hex forms; 100 gives r=1+1=2,
            // g=(11%9)+1=3, b=(1%9)+1=2.
            float r = (di % 9) + 1;
            float g = ((di / 9) % 9) + 1;
            float b = ((di / 81) % 9) + 1;
            return new[] { r, g, b };
        }
        return null;
    }

    private static bool TryParsePositiveInt(string raw, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // A parsed zero or negative number returns false, but value still holds that number.
        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    private static string NormalizeOptionalText(string raw)
    {
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static int NormalizeDir8(int dir)
    {
        int normalized = dir % 8;
        // C# % keeps the sign of the dividend, so -1 gives -1 and then 7; 9 gives 1.
        return normalized < 0 ? normalized + 8 : normalized;
    }
}
