/*
 * Holds one battle-script command and reads its arguments as trimmed strings, integers or doubles.
 * All readers go through TryGetArg, so a missing, blank or unparseable value falls back to the
 * caller's value.
 */
using System.Globalization;

namespace Lordemex.SharedLogic.MovieScript;

/// <summary>一条战中剧本指令：指令字 + 键值参数（键不区分大小写）。</summary>
public sealed class WarScriptCommand
{
    public string Cmd { get; set; } = "";
    public WarScriptCommandKind Kind { get; set; }
    public Dictionary<string, string> Args { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>参数存在且非空白时取其去空白的值。</summary>
    public bool TryGetArg(string key, out string value)
    {
        if (Args.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            value = raw.Trim();
            return true;
        }
        value = "";
        return false;
    }

    public string GetString(string key, string fallback) => TryGetArg(key, out var v) ? v : fallback;

    /// <summary>整数参数；带小数的值截断取整，无法解析时取 fallback。</summary>
    public int GetInt(string key, int fallback)
    {
        if (!TryGetArg(key, out var v)) return fallback;
        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
        // Example: "3.9" fails integer parsing, parses as 3.9 and truncates to 3; "-2.5" gives -2;
        // "1e10" parses but lies outside the int range, so fallback is returned.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= int.MinValue && d <= int.MaxValue
            ? (int)d
            : fallback;
    }

    /// <summary>
    /// Invariant double parsing accepts "NaN" and "Infinity", so IsFinite rejects them and fallback
    /// is used.
    /// </summary>
    public double GetDouble(string key, double fallback)
        => TryGetArg(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d)
            ? d
            : fallback;
}
