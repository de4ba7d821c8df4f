/*
 * Accepts a composite format template only if its sole placeholder is index 0, with optional
 * alignment and format specifier, and its worst-case expanded length stays within 512. Literal
 * characters and escaped braces count one each. Each placeholder counts its alignment or 16,
 * whichever is larger. Templates with a format specifier are also test-formatted.
 */
using System.Globalization;

namespace DORSAREN.Network;

/// <summary>氛围气泡模板：仅允许单参数 {0} 或转义大括号，确保 string.Format 恒定输出且上界可控。</summary>
public static class SingleArgCompositeFormatValidator
{
    public const int MaxExpandedBubbleLength = 512;
    /// <summary>
    /// The assumed argument length when no larger alignment is given.
    /// </summary>
    public const int EstimatedMaxArgLength = 16;

    private const int MaxFormatSpecifierLength = 64;

    public static bool IsValid(string? template)
    {
        if (template is null)
            return false;

        var i = 0;
        var len = template.Length;
        long worstCaseLength = 0;
        var hasFormatSpecifier = false;
        while (i < len)
        {
            var c = template[i];
            if (c == '}')
            {
                if (i + 1 < len && template[i + 1] == '}')
                {
                    worstCaseLength++;
                    if (worstCaseLength > MaxExpandedBubbleLength)
                        return false;
                    i += 2;
                    continue;
                }

                return false;
            }

            if (c != '{')
            {
                worstCaseLength++;
                if (worstCaseLength > MaxExpandedBubbleLength)
                    return false;
                i++;
                continue;
            }

            if (i + 1 < len && template[i + 1] == '{')
            {
                worstCaseLength++;
                if (worstCaseLength > MaxExpandedBubbleLength)
                    return false;
                i += 2;
                continue;
            }

            i++;
            if (i >= len || template[i] is < '0' or > '9')
                return false;

            long index = 0;
            while (i < len && template[i] is >= '0' and <= '9')
            {
                // Any digit run whose value goes above zero is rejected, so "{0}" and "{00}" pass
                // but "{1}" and "{01}" fail.
                index = index * 10 + (template[i] - '0');
                if (index > 0)
                    return false;
                i++;
            }

            while (i < len && template[i] == ' ')
                i++;

            long alignment = 0;
            if (i < len && template[i] == ',')
            {
                i++;
                while (i < len && template[i] == ' ')
                    i++;
                if (i < len && template[i] == '-')
                    i++;
                if (i < len && template[i] is >= '0' and <= '9')
                {
                    while (i < len && template[i] is >= '0' and <= '9')
                    {
                        alignment = alignment * 10 + (template[i] - '0');
                        if (alignment > MaxExpandedBubbleLength)
                            return false;
                        i++;
                    }
                }
                else
                {
                    return false;
                }

                while (i < len && template[i] == ' ')
                    i++;
            }

            if (i < len && template[i] == ':')
            {
                hasFormatSpecifier = true;
                i++;
                var specifierLen = 0;
                while (i < len && template[i] != '}')
                {
                    if (template[i] == '{')
                        return false;
                    if (++specifierLen > MaxFormatSpecifierLength)
                        return false;
                    i++;
                }
            }

            if (i >= len || template[i] != '}')
                return false;

            i++;
            // For example, "Hi {0,-20}!" counts 3, then max(20, 16) = 20, then 1, for 24 in all.
            worstCaseLength += Math.Max(alignment, EstimatedMaxArgLength);
            if (worstCaseLength > MaxExpandedBubbleLength)
                return false;
        }

        if (!hasFormatSpecifier)
            return true;

        // The scan does not bound what a format specifier produces, so one sample format is run. A
        // FormatException or an output longer than 512 rejects the template.
        try
        {
            var sampleOutput = string.Format(CultureInfo.InvariantCulture, template, "小龟龟");
            return sampleOutput.Length <= MaxExpandedBubbleLength;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
