/*
 * Keeps one process-wide table that maps fighttxz names to speed multipliers, built from a JSON
 * object whose "speeds" member holds the numbers. TryParse checks and builds a ParsedConfig
 * without touching the live table, and ApplyParsed then swaps that config in. TryInit runs both
 * steps, and Init adds a guard so that blank input leaves the current table in place. TryGetSpeed
 * reads whichever table was applied last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// fighttxz_speed 速率表加载器。
/// 配置来源：服务端权威。
/// key = 表现名（CR/HIT/BEATD 等），value = speed 倍率。
/// </summary>
public static class FighttxzTable
{
    public sealed class ParsedConfig
    {
        internal Dictionary<string, float> SpeedTable { get; }

        internal ParsedConfig(Dictionary<string, float> speedTable)
        {
            SpeedTable = speedTable;
        }
    }

    private static Dictionary<string, float>
        _speedTable = new Dictionary<string, float>();

    /// <summary>
    /// Replaces the table rather than clearing it, so a ParsedConfig applied earlier keeps its own
    /// dictionary.
    /// </summary>
    public static void Reset() => _speedTable = new Dictionary<string, float>();

    public static bool TryParse(string json, out ParsedConfig? parsed)
    {
        parsed = null;
        // Blank input counts as a valid, empty config, so calling TryInit directly with "" empties
        // the table; Init returns before reaching this.
        if (string.IsNullOrWhiteSpace(json))
        {
            parsed = new ParsedConfig(new Dictionary<string, float>());
            return true;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("fighttxz_speed 根节点必须为 JSON 对象");
            }
            if (!root.TryGetProperty("speeds", out var speedsEl) ||
                speedsEl.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("fighttxz_speed 缺少合法 speeds 对象");
            }
            var table = new Dictionary<string, float>();
            foreach (var kv in speedsEl.EnumerateObject())
            {
                // Keys beginning with an underscore, such as "_note", are skipped without being
                // checked.
                if (kv.Name.StartsWith("_", StringComparison.Ordinal))
                {
                    continue;
                }
                if (kv.Value.ValueKind != JsonValueKind.Number ||
                    !kv.Value.TryGetDouble(out var d))
                {
                    throw new InvalidDataException("fighttxz_speed 条目非数字: " + kv.Name);
                }
                var f = (float)d;
                // The float cast can overflow, for example 1e39 becomes infinity and is rejected
                // here; zero and negative values are rejected too.
                if (!float.IsFinite(f) || f <= 0f)
                {
                    throw new InvalidDataException(
                        $"fighttxz_speed 条目倍率非法: {kv.Name}={d}");
                }
                // If a key appears twice, the indexer keeps the later value.
                table[kv.Name] = f;
            }
            parsed = new ParsedConfig(table);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including malformed JSON, is logged and reported as false, with
            // parsed left null and the live table unchanged.
            GameLog.E("[FighttxzTable] TryParse 解析失败 · " + ex.Message);
            return false;
        }
    }

    public static void ApplyParsed(ParsedConfig parsed)
    {
        if (parsed is null)
        {
            throw new ArgumentNullException(nameof(parsed));
        }
        // The config's dictionary becomes the live table itself; nothing is copied.
        _speedTable = parsed.SpeedTable;
        GameLog.D($"[FighttxzTable] Init · 速率条目={_speedTable.Count}(服务端权威·可更新)");
    }

    public static bool TryInit(string json)
    {
        if (!TryParse(json, out var parsed) || parsed is null)
        {
            return false;
        }
        ApplyParsed(parsed);
        return true;
    }

    /// <summary>
    /// 初始化（从服务端权威 JSON 注入，不读本地文件）。
    /// 重新调用时替换旧数据。
    /// </summary>
    public static void Init(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // 空配置：不覆盖旧表。
            return;
        }
        TryInit(json);
    }

    /// <summary>查速率。未登记返回 1.0（正常速度）。</summary>
    public static bool TryGetSpeed(string name, out float speed)
    {
        // Lookups use the dictionary's default case-sensitive comparer; on a miss the caller still
        // gets 1.0 alongside false.
        if (_speedTable.TryGetValue(name, out speed)) return true;
        speed = 1.0f;
        return false;
    }

    public static int Count => _speedTable.Count;
}
