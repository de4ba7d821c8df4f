/*
 * Parses the wardrobe JSON as a string-to-string dictionary, giving callers a fresh ordinal-keyed
 * copy they can mutate. StripKey reserializes only when a key was actually removed.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Wardrobe;

/// <summary>锦衣方案 JSON：扁平的 { 槽位: 值 } 字符串字典。</summary>
internal static class WardrobeJsonDictionary
{
    /// <summary>空串或无效 JSON 返回 null。</summary>
    public static Dictionary<string, string>? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Values that are not strings, such as numbers or nested objects, make deserialization
            // throw JsonException, and such JSON is treated as invalid.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return dict == null ? null : new Dictionary<string, string>(dict, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>去掉一个键；JSON 无效或不含该键时原样返回。</summary>
    public static string StripKey(string? json, string key)
    {
        var dict = TryParse(json);
        if (dict == null || !dict.Remove(key)) return json ?? string.Empty;
        return JsonSerializer.Serialize(dict);
    }
}
