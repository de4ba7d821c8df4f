/*
 * Builds a random taunt line for a failed capture, using a template pool and a suffix list held in
 * static state. TryParse validates the JSON without touching that state, and ApplyParsed swaps
 * both arrays in together. TryInit chains the two, so a failed parse leaves the current pools
 * unchanged. Pick reduces the monster name to a nickname, using StripName to cut a suffix, and
 * formats a random template with it as argument 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DORSAREN.Network;
using Godot;

/// <summary>
/// 捕获失败吐槽 · 台词由服务端 capture_taunts 配置下发（suffixes + templates）
/// 台词模板含 {0} 占位 · 用怪物昵称填入
/// 昵称：去后缀 → 取末字 x → "小xx"（如"白猪猪悟空" → "小猪猪"）
/// </summary>
public static class CaptureTaunt
{
    private static string[] _suffixes = Array.Empty<string>();
    private static string[] _templates = Array.Empty<string>();

    /// <summary>清空后缀与台词池。</summary>
    public static void Reset()
    {
        _suffixes = Array.Empty<string>();
        _templates = Array.Empty<string>();
    }

    /// <summary>纯解析 · 返回台词配置</summary>
    public static bool TryParse(string json, out ParsedConfig? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank input counts as a valid empty config, so TryInit with blank JSON empties both
            // pools; Init returns early instead.
            parsed = new ParsedConfig(Array.Empty<string>(), Array.Empty<string>());
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("capture_taunts 根节点必须为 JSON 对象");
                }

                var suffixes = ReadStringArrayStrict(root, "suffixes");
                var templates = ReadStringArrayStrict(root, "templates");
                for (var ti = 0; ti < templates.Length; ti++)
                {
                    // A single template that fails this check rejects the whole config.
                    if (!SingleArgCompositeFormatValidator.IsValid(templates[ti]))
                    {
                        throw new InvalidDataException(
                            $"capture_taunts templates[{ti}] 含非法复合格式、越界参数索引或展开超长");
                    }
                }

                parsed = new ParsedConfig(suffixes, templates);
                return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[CaptureTaunt] TryParse 解析失败 · {ex.Message}");
            return false;
        }
    }

    /// <summary>纯赋值 · 需要先 TryParse</summary>
    public static void ApplyParsed(ParsedConfig parsed)
    {
        if (parsed == null) throw new ArgumentNullException(nameof(parsed));
        _suffixes = parsed.Suffixes;
        _templates = parsed.Templates;
        GameLog.D($"[CaptureTaunt] Init · 台词={_templates.Length} 后缀={_suffixes.Length}(服务端权威·可更新)");
    }

    /// <summary>解析成功则赋值并返回 true · 失败无副作用</summary>
    public static bool TryInit(string json)
    {
        if (!TryParse(json, out var parsed) || parsed == null)
            return false;
        ApplyParsed(parsed);
        return true;
    }

    /// <summary>空串直接返回 · 否则同 TryInit（解析失败保留现有池）</summary>
    public static void Init(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        TryInit(json);
    }

    private static string[] ReadStringArrayStrict(JsonElement root, string key)
    {
        // A missing key gives an empty array, but a present key of the wrong type throws and fails
        // the parse.
        if (!root.TryGetProperty(key, out var el)) return Array.Empty<string>();
        if (el.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException($"capture_taunts {key} 必须为数组");
        }

        var list = new List<string>();
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException($"capture_taunts {key} 元素必须为字符串");
            }

            list.Add(item.GetString() ?? "");
        }

        return list.ToArray();
    }

    public static int Count => _templates.Length;

    /// <summary>
    /// Its constructor is internal, so outside the assembly instances come only from TryParse.
    /// </summary>
    public sealed class ParsedConfig
    {
        internal string[] Suffixes { get; }
        internal string[] Templates { get; }

        internal ParsedConfig(string[] suffixes, string[] templates)
        {
            Suffixes = suffixes;
            Templates = templates;
        }
    }

    /// <summary>剪掉名字末尾匹配的后缀 如"白猪猪悟空" → "白猪猪"</summary>
    public static string StripName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return name ?? string.Empty;
        // The first matching suffix in list order wins. The name must be strictly longer than the
        // suffix, so stripping never yields an empty string.
        foreach (var s in _suffixes)
            if (!string.IsNullOrEmpty(s) && name.Length > s.Length && name.EndsWith(s))
                return name[..^s.Length];
        return name;
    }

    /// <summary>"白猪猪" → "小猪猪"（"小" + 末字 ×2）· 剪后为空返回"小宝贝"</summary>
    public static string Nickname(string monsterName)
    {
        var core = StripName(monsterName);        // 白猪猪悟空 → 白猪猪
        // Given StripName's length rule, this happens only for a null or empty name.
        if (string.IsNullOrEmpty(core)) return "小宝贝";
        var last = core[^1..];                     // 猪
        return "小" + last + last;                 // 小猪猪
    }

    /// <summary>随机一条台词 · 无台词池或格式错误返回空</summary>
    public static string Pick(string monsterName)
    {
        if (_templates.Length == 0) return string.Empty;
        var nick = Nickname(monsterName);
        // Index is a random unsigned value modulo the pool size, so it is always in range once the
        // pool is non-empty.
        var i = (int)(GD.Randi() % (uint)_templates.Length);
        // A template that fails to format at runtime yields an empty string instead of throwing.
        try { return string.Format(CultureInfo.InvariantCulture, _templates[i], nick); }
        catch (FormatException) { return string.Empty; }
    }
}
