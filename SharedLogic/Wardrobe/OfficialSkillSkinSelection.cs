/*
 * Reads the skill-to-skin map stored as a JSON string nested inside one wardrobe key, and can
 * strip that key; nothing here writes the map.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Wardrobe;

/// <summary>
/// 技能皮肤选择：存于锦衣 JSON 的 "skill_skins" 键，值为 { 技能规则 id: 皮肤套 id } 的 JSON 字符串。
/// </summary>
public static class OfficialSkillSkinSelection
{
    private const string WardrobeKey = "skill_skins";

    /// <summary>无该键或值无效时返回空字典；空键、空值的条目被丢弃。</summary>
    public static Dictionary<string, string> ParseFromWardrobeJson(string? wardrobeJson)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var dict = WardrobeJsonDictionary.TryParse(wardrobeJson);
        if (dict == null || !dict.TryGetValue(WardrobeKey, out var raw) || string.IsNullOrWhiteSpace(raw))
            return result;
        Dictionary<string, string>? map;
        // The value is a second JSON document carried as a string, so it is deserialized
        // separately, and bad inner JSON yields an empty map instead of an exception.
        try { map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw); }
        catch (JsonException) { return result; }
        if (map == null) return result;
        foreach (var (skill, set) in map)
            if (!string.IsNullOrWhiteSpace(skill) && !string.IsNullOrWhiteSpace(set))
                result[skill] = set;
        return result;
    }

    public static void StripFromDictionary(Dictionary<string, string>? selection) => selection?.Remove(WardrobeKey);

    public static string StripFromWardrobeJson(string? wardrobeJson) => WardrobeJsonDictionary.StripKey(wardrobeJson, WardrobeKey);
}
