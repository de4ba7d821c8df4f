/*
 * Holds status display metadata in a static dictionary keyed by status id; Init rebuilds it from a
 * JSON payload, and Get, Has, GetAll and Count read it. Init clears first, so each call replaces
 * the whole catalog. A null or empty payload leaves it empty, while a parse failure partway
 * through keeps the entries already added and logs an error. Lookups return null rather than
 * throwing for an unknown, null or empty id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Data;

/// <summary>
/// 状态元数据目录 · 显示用。
/// 客户端启动/拉取后调 <see cref="Init(string)"/> 注入。
/// </summary>
public static class ClientStatusCatalog
{
    // key = 状态 Id
    private static readonly Dictionary<string, StatusDisplayMetaDto> _meta = new();

    /// <summary>
    /// 注入状态元数据。
    /// </summary>
    public static void Init(string? statusDefMetaJson)
    {
        // Clearing before the empty check means a missing payload wipes earlier data instead of
        // keeping it.
        _meta.Clear();
        if (string.IsNullOrEmpty(statusDefMetaJson))
        {
            GameLog.E("[ClientStatusCatalog] status_def_meta 未注入(等 StaticDataClient 拉取)· 暂空");
            return;
        }
        try
        {
            // A root object without a "statuses" array adds nothing and logs no error, while
            // malformed JSON or a non-object root throws and is logged by the catch below.
            var doc = JsonDocument.Parse(statusDefMetaJson);
            if (doc.RootElement.TryGetProperty("statuses", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray())
                {
                    // Entries with a missing, null or empty id are skipped, and a later entry with
                    // the same id overwrites the earlier one.
                    var id = e.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
                    if (string.IsNullOrEmpty(id)) continue;
                    // Missing fields get defaults: an empty string, 0 for status_id (also when it
                    // is not an Int32), the fixed unit literal for value_unit, and false for a
                    // flag unless its JSON value is literally true. A non-string value where
                    // GetString is called throws, which ends the loop through the catch.
                    _meta[id] = new StatusDisplayMetaDto
                    {
                        Id = id,
                        StatusId = e.TryGetProperty("status_id", out var sid) && sid.TryGetInt32(out var si) ? si : 0,
                        DurationMode = e.TryGetProperty("duration_mode", out var dm) ? (dm.GetString() ?? "") : "",
                        DisplayName = e.TryGetProperty("display_name", out var dn) ? (dn.GetString() ?? "") : "",
                        Category = e.TryGetProperty("category", out var cat) ? (cat.GetString() ?? "") : "",
                        Tooltip = e.TryGetProperty("tooltip", out var tt) ? (tt.GetString() ?? "") : "",
                        EffectText = e.TryGetProperty("effect_text", out var et) ? (et.GetString() ?? "") : "",
                        ValueField = e.TryGetProperty("value_field", out var vf) ? (vf.GetString() ?? "") : "",
                        ValueUnit = e.TryGetProperty("value_unit", out var vu) ? (vu.GetString() ?? "点") : "点",
                        SourceSkill = e.TryGetProperty("source_skill", out var ss) ? (ss.GetString() ?? "") : "",
                        BuffDebuff = e.TryGetProperty("buff_debuff", out var bd0) ? (bd0.GetString() ?? "") : "",
                        OwnIdentity = e.TryGetProperty("own_identity", out var oi) && oi.ValueKind == JsonValueKind.True,
                        Hidden = e.TryGetProperty("hidden", out var hd) && hd.ValueKind == JsonValueKind.True,
                        IsControl = e.TryGetProperty("is_control", out var isc) && isc.ValueKind == JsonValueKind.True,
                        Kind = e.TryGetProperty("kind", out var kd) ? (kd.GetString() ?? "") : "",
                    };
                }
            }
        }
        catch (Exception ex) { GameLog.E($"[ClientStatusCatalog] status_def_meta 解析失败: {ex.Message}"); }
        // Runs whether parsing succeeded or not, so the count shows how many entries survived.
        GameLog.D($"[ClientStatusCatalog] Init(服务端拉取) · 状态元数据={_meta.Count}(无公式)");
    }

    // 按状态 Id 查询状态显示元数据。
    public static StatusDisplayMetaDto? Get(string? statusName)
    {
        if (string.IsNullOrEmpty(statusName)) return null;
        return _meta.TryGetValue(statusName, out var m) ? m : null;
    }

    /// <summary>全部状态元数据</summary>
    public static IReadOnlyList<StatusDisplayMetaDto> GetAll() => new List<StatusDisplayMetaDto>(_meta.Values);

    /// <summary>便捷判断是否注册</summary>
    public static bool Has(string? statusName) => Get(statusName) != null;

    /// <summary>数据总数(调试用)</summary>
    public static int Count => _meta.Count;
}
