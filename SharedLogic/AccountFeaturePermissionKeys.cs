/*
 * Maps a fixed, ordered set of account feature keys to display labels and turns an optional
 * permission snapshot into on/off answers. A null snapshot means every feature is on, while a
 * snapshot that lacks a key means that key is off. The JSON overload parses text into a snapshot
 * and hands it to the dictionary overload, so both follow the same rule.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic;

/// <summary>
/// 账号级功能权限：固定 6 个键（顺序即 F2 面板行序）。尚无快照时全开；快照里未配置的键为关闭。
/// </summary>
public static class AccountFeaturePermissionKeys
{
    /// <summary>
    /// Enumeration order here is the order callers see, and ToEffectiveDictionary fills exactly
    /// these six keys.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> OrderedEntries = new[]
    {
        ("jinyi_xiangrui", "锦衣祥瑞"),
        ("pet_jinyi", "宠物锦衣"),
        ("child_jinyi", "孩子锦衣"),
        ("mount_ornament", "坐骑饰品"),
        ("skill_skin", "技能皮肤"),
        ("chat_bubble_skin", "冒泡框"),
    };

    /// <summary>未知键返回键本身。</summary>
    public static string GetLabel(string key)
    {
        foreach (var (k, label) in OrderedEntries)
            if (string.Equals(k, key, StringComparison.Ordinal)) return label;
        // A null key matches nothing in the loop and yields an empty string, not null.
        return key ?? string.Empty;
    }

    public static string GetDisplayName(string key) => GetLabel(key);

    /// <summary>快照里缺失的键视为关闭；无快照时全开。</summary>
    public static bool IsEnabled(IReadOnlyDictionary<string, bool>? permissions, string key)
        => permissions == null || (key != null && permissions.TryGetValue(key, out var on) && on);

    /// <summary>只保留固定键，每个键都有值：无快照（null）时全开，快照缺失的键为 false。</summary>
    public static Dictionary<string, bool> ToEffectiveDictionary(IReadOnlyDictionary<string, bool>? permissions)
    {
        var result = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (key, _) in OrderedEntries)
            result[key] = permissions == null || (permissions.TryGetValue(key, out var on) && on);
        return result;
    }

    /// <summary>从 JSON 对象（如 {"skill_skin":true}）构建；空串或无效 JSON 视为无快照（全开）。</summary>
    public static Dictionary<string, bool> ToEffectiveDictionary(string? json)
    {
        Dictionary<string, bool>? parsed = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON, a non-boolean value or a literal JSON null all leave parsed null, so
            // every key comes back true.
            try { parsed = JsonSerializer.Deserialize<Dictionary<string, bool>>(json); }
            catch (JsonException) { parsed = null; }
        }
        return ToEffectiveDictionary(parsed);
    }
}
