/*
 * Computes the badge texts for an item slot: a stack count, a bottom strip that prefers level over
 * type, and a top-right quality text. Equipment short-circuits to no badges. The Extract helpers
 * pull raw type, level and quality out of instance JSON by trying several keys in order, and
 * Resolve then strips disambiguation suffixes and cuts type and level to MaxBadgeChars.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Character;

/// <summary>Badge texts of one slot: top-left stack, bottom spec strip, top-right quality.</summary>
public readonly record struct ItemBadgeFormat(
    string? Stack,
    string NormalizedType,
    string NormalizedLevel,
    string NormalizedQuality,
    bool IsQuest,
    string? BottomText,
    string? TopRightText);

/// <summary>Engine-free badge rules shared by every item grid.</summary>
public static class ItemBadgeRuleFormatter
{
    /// <summary>Longest text the bottom strip holds.</summary>
    public const int MaxBadgeChars = 4;

    public static ItemBadgeFormat Resolve(ItemBadgeInput input)
    {
        // Equipment shows neither a stack count nor type/level/quality badges.
        if (input.IsEquipment)
            return new ItemBadgeFormat(null, "", "", "", input.IsQuestItem, null, null);

        string? stack = null;
        string raw = (input.RawStack ?? "").Trim();
        // A count shows only when the text is non-empty and the item stacks or is a stock badge.
        // For ordinary stacks, "1" or "0" is hidden, while a stock badge shows even "1";
        // non-numeric text always shows.
        if ((input.IsStackable || input.IsStockBadge) && raw.Length > 0
            && !(int.TryParse(raw, out int n) && n <= 1 && !input.IsStockBadge))
            stack = raw;

        string type = Shorten(StripDisambiguationSuffix(input.RawType ?? ""));
        string level = NormalizeLevel(input.RawLevel);
        string quality = (input.RawQuality ?? "").Trim();
        // Level wins the bottom strip: level "5" gives "5级" whatever the type; with no level, the
        // shortened type shows instead.
        string? bottom = level.Length > 0 ? level : type.Length > 0 ? type : null;
        return new ItemBadgeFormat(stack, type, level, quality, input.IsQuestItem, bottom, quality.Length > 0 ? quality : null);
    }

    /// <summary>Drops a trailing "(…)" or "（…）" that only tells same-named entries apart: "玄铁剑(乾)" → "玄铁剑".</summary>
    public static string StripDisambiguationSuffix(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        string t = s.TrimEnd();
        char last = t.Length > 0 ? t[^1] : '\0';
        char open = last == ')' ? '(' : last == '）' ? '（' : '\0';
        if (open != '\0')
        {
            int i = t.LastIndexOf(open);
            // The check i > 0 leaves a string that is only a bracket group, such as "(乾)",
            // unchanged; an unmatched closing bracket also leaves the string as is.
            if (i > 0) return t[..i].TrimEnd();
        }
        return t;
    }

    public static string ExtractRawType(JsonElement? inst) => ReadText(inst, "类型", "Type");

    public static string ExtractRawLevel(JsonElement? inst) => ReadText(inst, "等级", "Level", "LevelRequire");

    public static string ExtractRawQuality(JsonElement? inst) => ReadText(inst, "品质", "Quality");

    private static string NormalizeLevel(string? raw)
    {
        string t = StripDisambiguationSuffix((raw ?? "").Trim());
        // Numeric levels become "N级" and zero or negative levels vanish: "30" gives "30级", "0"
        // gives ""; other text is cut to four characters.
        if (int.TryParse(t, out int lv)) return lv > 0 ? lv + "级" : "";
        return Shorten(t);
    }

    private static string Shorten(string s) => s.Length <= MaxBadgeChars ? s : s[..MaxBadgeChars];

    /// <summary>First of <paramref name="keys"/> present as a non-empty string or a number.</summary>
    private static string ReadText(JsonElement? inst, params string[] keys)
    {
        if (inst is not JsonElement el || el.ValueKind != JsonValueKind.Object) return "";
        foreach (var key in keys)
        {
            if (!el.TryGetProperty(key, out var v)) continue;
            // Keys are tried in order, so a blank string under the first key falls through to the
            // next key.
            if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())) return v.GetString()!.Trim();
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
        }
        return "";
    }
}
