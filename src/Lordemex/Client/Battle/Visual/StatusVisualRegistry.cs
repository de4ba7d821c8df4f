/*
 * Keeps a shared static map from status name to visual entry. Init replaces every entry with those
 * parsed from a full JSON text, IngestSlice merges server slice items in by name and keeps the
 * rest, and ClearBattleScoped empties the map before a battle. GetByPureName prefixes "状态_" before
 * looking up, so stored names must already carry that prefix to be found.
 */
using System.Collections.Generic;
using System.Text.Json;
using Lordemex.Client;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 状态名 → 状态视觉入口的注册表。数据来自服务端下发的 status_visual JSON 或状态视觉切片。
/// </summary>
public static class StatusVisualRegistry
{
    private static readonly Dictionary<string, StatusVisualEntry> _byName = new();
    /// <summary>
    /// Set by Init from whether any entry parsed, set by IngestSlice once it adds at least one
    /// entry, and cleared by ClearBattleScoped.
    /// </summary>
    private static bool _initialized;

    /// <summary>status_visual.json 资源路径。</summary>
    private const string JsonPath = "res://client/battle_database/status_visual.json";

    public static void Init(string statusVisualJson)
    {
        // Cleared before parsing, so a failed parse leaves the registry empty or holding only the
        // entries read before the failure.
        _byName.Clear();
        bool okStatus = ParseStatus(statusVisualJson);
        _initialized = okStatus;
        GameLog.D($"[StatusVisualRegistry] Init · ok={okStatus} · entries={_byName.Count}(服务端源)");
    }

    // 战前清场
    public static void ClearBattleScoped()
    {
        _byName.Clear();
        _initialized = false;
    }

    // 摄入服务端下发的状态视觉切片
    public static void IngestSlice(System.Collections.Generic.IEnumerable<Lordemex.SharedLogic.Network.Dto.Game.StatusVisualSliceItemDto>? statuses)
    {
        if (statuses == null) return;
        int n = 0;
        foreach (var s in statuses)
        {
            if (s == null || string.IsNullOrEmpty(s.Name)) continue;
            // A later item with the same Name replaces the earlier one. WdfPack and Hash are not
            // set from a slice and stay "". Py is copied only when it has exactly two elements,
            // otherwise it is [0,0].
            _byName[s.Name] = new StatusVisualEntry
            {
                Name = s.Name, PackName = s.PackName, EntryUid = s.EntryUid, Cp = s.Cp,
                 Py = s.Py is { Length: 2 } ? new[] { s.Py[0], s.Py[1] } : new int[2],
                 加速 = s.Accel,
                 回合 = s.Turns, 护盾值 = s.Shield, 层数 = s.Stacks,
            };
            n++;
        }
        // An empty or fully skipped slice leaves the flag unchanged rather than clearing it.
        if (n > 0) _initialized = true;
        GameLog.D($"[StatusVisualRegistry] IngestSlice · +{n} · total={_byName.Count}");
    }

    private static bool ParseStatus(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                GameLog.E("[StatusVisualRegistry] status_visual 空 text");
                return false;
            }

            using var doc = JsonDocument.Parse(text);
            // If the root is not a JSON object, TryGetProperty throws InvalidOperationException,
            // which the catch below turns into false.
            if (!doc.RootElement.TryGetProperty("entries", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                GameLog.E("[StatusVisualRegistry] status_visual.json 缺 entries 数组");
                return false;
            }

            int loaded = 0;
            foreach (var item in arr.EnumerateArray())
            {
                var e = new StatusVisualEntry();
                if (item.TryGetProperty("name", out var n)) e.Name = n.GetString() ?? "";
                // Items without a name are skipped and not counted.
                if (string.IsNullOrEmpty(e.Name)) continue;

                if (item.TryGetProperty("wdf_pack", out var wp)) e.WdfPack = wp.GetString() ?? "";
                if (item.TryGetProperty("hash", out var h)) e.Hash = h.GetString() ?? "";
                // GetBoolean and GetInt32 throw on a value of the wrong type; that aborts the
                // whole loop into the catch and returns false, but entries already added stay in
                // _byName.
                if (item.TryGetProperty("cp", out var cp)) e.Cp = cp.GetBoolean();
                if (item.TryGetProperty("py", out var py) && py.ValueKind == JsonValueKind.Array && py.GetArrayLength() == 2)
                    e.Py = new[] { py[0].GetInt32(), py[1].GetInt32() };
                // Set only for a numeric value; otherwise 加速 stays null.
                if (item.TryGetProperty("加速", out var acc) && acc.ValueKind == JsonValueKind.Number)
                    e.加速 = acc.GetSingle();
                if (item.TryGetProperty("回合", out var t)) e.回合 = t.GetInt32();
                if (item.TryGetProperty("护盾值", out var sh)) e.护盾值 = sh.GetInt32();
                if (item.TryGetProperty("层数", out var sk)) e.层数 = sk.GetInt32();

                _byName[e.Name] = e;
                loaded++;
            }

            GameLog.D($"[StatusVisualRegistry] Load · {loaded} entries");
            // True only when at least one entry was loaded, so an empty "entries" array counts as
            // failure.
            return loaded > 0;
        }
        catch (System.Exception ex)
        {
            GameLog.E($"[StatusVisualRegistry] LoadStatus 异常: {ex.GetType().Name} · {ex.Message}");
            return false;
        }
    }

    /// <summary>按状态原名查入口(内部键为 "状态_" + 原名)。</summary>
    public static StatusVisualEntry? GetByPureName(string pureName)
    {
        if (string.IsNullOrEmpty(pureName)) return null;
        // Example: "中毒" is looked up as "状态_中毒".
        string key = "状态_" + pureName;
        return _byName.TryGetValue(key, out var e) ? e : null;
    }

    public static int Count => _byName.Count;
}
