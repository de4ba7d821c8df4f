using System.Globalization;

namespace Lordemex.SharedLogic.Text;

/// <summary>Name length rules: colour codes (#R, #n, #cRRGGBB, #RRGGBB, #Rainbow, #Colorful) take no room, "##" is one "#".</summary>
public static class PlayerNameRule
{
    /// <summary>
    /// Counts text elements, not chars, after removing codes, so a surrogate pair or a combined
    /// glyph counts once.
    /// </summary>
    public static int VisibleLength(string? name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        var visible = new System.Text.StringBuilder(name.Length);
        for (int i = 0; i < name.Length;)
        {
            // A lone '#' at the end has no follower and is counted as visible.
            if (name[i] == '#' && i + 1 < name.Length)
            {
                char c = name[i + 1];
                if (c == '#') { visible.Append('#'); i += 2; continue; }
                // "#c" plus six hex is tried first. In "#cafe12" with nothing after, only five hex
                // follow the c, so the plain six-hex rule takes "cafe12" instead.
                if ((c == 'c' || c == 'C') && IsHex6(name, i + 2)) { i += 8; continue; }
                if (IsHex6(name, i + 1)) { i += 7; continue; }
                // The word codes must be checked before the single-letter rule, which would
                // otherwise consume only "#C" or "#R".
                if (string.CompareOrdinal(name, i + 1, "Colorful", 0, 8) == 0) { i += 9; continue; }
                if (string.CompareOrdinal(name, i + 1, "Rainbow", 0, 7) == 0) { i += 8; continue; }
                // Any other letter after '#' is a two-char code. '#' before a digit or symbol that
                // is not six hex stays visible.
                if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z') { i += 2; continue; }
            }
            visible.Append(name[i]);
            i++;
        }
        return new StringInfo(visible.ToString()).LengthInTextElements;
    }

    private static bool IsHex6(string s, int start)
    {
        // Fewer than six chars left means no colour code.
        if (start + 6 > s.Length) return false;
        for (int i = start; i < start + 6; i++)
            if (!Uri.IsHexDigit(s[i])) return false;
        return true;
    }
}
