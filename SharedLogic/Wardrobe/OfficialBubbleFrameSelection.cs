/*
 * Reads and writes the chat bubble choice inside a flat wardrobe JSON string dictionary, encoded
 * as eid and hue joined by a colon. Parsing does not throw on bad input: malformed JSON or values
 * give the default choice. Writing replaces or removes only this key and reserializes the rest.
 */
using System.Globalization;
using System.Text.Json;

namespace Lordemex.SharedLogic.Wardrobe;

/// <summary>
/// 冒泡框选择：存于锦衣 JSON 的 "chat_bubble" 键，值为 "eid:hue"；"0" 表示显式选了默认框。
/// </summary>
public static class OfficialBubbleFrameSelection
{
    private const string WardrobeKey = "chat_bubble";

    public readonly record struct Choice(int Eid, int HueDegrees)
    {
        /// <summary>
        /// Eid zero, the value held by Empty, counts as the default frame.
        /// </summary>
        public bool IsDefault => Eid <= 0;
    }

    public static readonly Choice Empty = default;

    /// <summary>解析 "eid:hue"（eid &gt; 0）；其它形式（含纯数字）返回 false 且不改 choice。</summary>
    public static bool TryParseValue(string? value, ref Choice choice)
    {
        // A lone number such as the explicit default "0" has one part and fails the length check.
        // It therefore parses as no choice and leaves the caller's value unchanged.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Trim().Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var eid)
            || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hue)
            || eid <= 0)
            return false;
        choice = new Choice(eid, NormalizeHue(hue));
        return true;
    }

    public static Choice ParseFromWardrobeJson(string? wardrobeJson)
    {
        var dict = WardrobeJsonDictionary.TryParse(wardrobeJson);
        var choice = Empty;
        if (dict != null && dict.TryGetValue(WardrobeKey, out var value))
            TryParseValue(value, ref choice);
        return choice;
    }

    /// <summary>方案里是否写有冒泡框键（显式默认也算）。</summary>
    public static bool HasExplicitEntry(string? wardrobeJson)
        => WardrobeJsonDictionary.TryParse(wardrobeJson)?.ContainsKey(WardrobeKey) == true;

    public static void StripFromDictionary(Dictionary<string, string>? selection) => selection?.Remove(WardrobeKey);

    public static string StripFromWardrobeJson(string? wardrobeJson) => WardrobeJsonDictionary.StripKey(wardrobeJson, WardrobeKey);

    /// <summary>
    /// 写入冒泡框选择，其它键保持不变。默认框（eid &lt;= 0）在 explicitDefault 时写 "0"，否则删除该键。
    /// </summary>
    public static string WriteIntoWardrobeJson(string? wardrobeJson, int eid, int hueDegrees, bool explicitDefault)
    {
        // Invalid or blank input starts from an empty dictionary, so unparseable existing content
        // is replaced rather than merged.
        var dict = WardrobeJsonDictionary.TryParse(wardrobeJson) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        if (eid > 0)
            dict[WardrobeKey] = string.Create(CultureInfo.InvariantCulture, $"{eid}:{NormalizeHue(hueDegrees)}");
        else if (explicitDefault)
            dict[WardrobeKey] = "0";
        else
            dict.Remove(WardrobeKey);
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// Maps any integer into 0..359: -30 gives (-30 % 360 + 360) % 360 = 330, and 725 gives 5.
    /// </summary>
    private static int NormalizeHue(int hue) => ((hue % 360) + 360) % 360;
}
