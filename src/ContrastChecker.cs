/*
 * Computes the contrast between foreground and background colors using the WCAG 2.1 formula and
 * tests it against the AA thresholds. Each channel is linearized, then the channels are weighted
 * into relative luminance. The ratio of the lighter to the darker luminance, each offset by 0.05,
 * ranges from 1 to 21. PassAA chooses the 3:1 or 4.5:1 threshold from the font size and weight.
 */
using Godot;

/// <summary>
/// WCAG AA 对比度校验器
/// 基于 ADR-046 · 强制门禁 · 零豁免
/// WCAG 2.1 公式：https://www.w3.org/TR/WCAG21/#contrast-minimum
/// 
/// 阈值：
///   正常文字：>= 4.5 : 1
///   大文字（24px+ 正常 / 19px+ bold）：>= 3 : 1
/// </summary>
public static class ContrastChecker
{
    public const float WCAG_AA_NORMAL = 4.5f;
    public const float WCAG_AA_LARGE = 3.0f;
    public const float WCAG_AAA = 7.0f;

    /// <summary>相对亮度（Y 值）</summary>
    public static float RelativeLuminance(Color c)
    {
        float r = LinearizeChannel(c.R);
        float g = LinearizeChannel(c.G);
        float b = LinearizeChannel(c.B);
        return 0.2126f * r + 0.7152f * g + 0.0722f * b;
    }

    private static float LinearizeChannel(float c)
    {
        // Channels are sRGB values in 0..1; small values use the linear segment, larger ones the
        // power curve, e.g. 0.5 becomes about 0.214.
        return c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>返回对比度（始终 >= 1）</summary>
    public static float Ratio(Color fg, Color bg)
    {
        float l1 = RelativeLuminance(fg);
        float l2 = RelativeLuminance(bg);
        float lighter = Mathf.Max(l1, l2);
        float darker = Mathf.Min(l1, l2);
        // Black on white gives (1+0.05)/(0+0.05)=21; identical colors give 1, whatever the
        // argument order.
        return (lighter + 0.05f) / (darker + 0.05f);
    }

    /// <summary>判定大文字：24px 常规 / 19px bold 视为大文字</summary>
    public static bool IsLargeText(int fontSize, bool bold = false)
    {
        // A 20px bold font counts as large, while 20px regular does not.
        return fontSize >= 24 || (bold && fontSize >= 19);
    }

    /// <summary>AA 达标判定</summary>
    public static bool PassAA(Color fg, Color bg, int fontSize, bool bold = false)
    {
        float ratio = Ratio(fg, bg);
        float required = IsLargeText(fontSize, bold) ? WCAG_AA_LARGE : WCAG_AA_NORMAL;
        return ratio >= required;
    }
}
