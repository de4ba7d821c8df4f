/*
 * Keeps an editable list of auto-battle plans plus a frozen deep copy, ActiveSnapshot, which
 * auto-battle reads, and syncs both with the server. Every local edit ends in Save, which pushes
 * the whole config through AutoBattleNetClient and then raises Changed. ApplyServerConfig goes the
 * other way: it replaces the plans and the snapshot from a server DTO without pushing anything
 * back. ActiveIndex is only a UI pointer, and ResolveActiveIndex re-derives it from the snapshot
 * whenever list positions may have shifted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

/// <summary>
/// 自动战斗 - 战斗配置方案管理
/// 每个方案包含：出手顺序3人 + 召唤1人 + 每人专属宠物/食物 + 前车 + 宠知灵槽位配置
/// 单一真相源：方案列表 Plans（可编辑）+ ActiveSnapshot（一键自动吃用的快照）
///   碎片精粹挂在方案里，经 BuildServerConfigDto / ActiveSnapshot 随配置下发玩家端。
/// </summary>
public static class AutoBattlePlanStore
{
    /// <summary>可编辑的方案列表（每一项都是完整配置）</summary>
    public static List<AutoBattlePlan> Plans { get; private set; } = new();
    /// <summary>当前自动吃战斗直接引用的方案快照（一键自动吃只读它，绝不从列表现取）</summary>
    public static AutoBattlePlan ActiveSnapshot { get; private set; }
    /// <summary>列表选中项索引，用于 UI 当前选中高亮</summary>
    public static int ActiveIndex { get; set; } = -1;
    /// <summary>
    /// Setting this property directly changes memory only, while SetAutoEnabled also pushes the
    /// value to the server.
    /// </summary>
    public static bool AutoEnabled { get; set; } = false;

    /// <summary>给 UI 用的「当前激活方案」（一键自动吃实际使用的那份，即 ActiveSnapshot）</summary>
    public static AutoBattlePlan ActivePlan => ActiveSnapshot;
    /// <summary>
    /// Raised after each Save and after ApplyServerConfig, so subscribers redraw from the new
    /// state.
    /// </summary>
    public static event Action Changed;
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>根据 ActiveSnapshot 反查它在 Plans 中的索引，保证 ActiveIndex 与快照身份一致</summary>
    public static int ResolveActiveIndex()
    {
        if (ActiveSnapshot == null || Plans == null || Plans.Count == 0) return -1;
        if (!string.IsNullOrEmpty(ActiveSnapshot.Id))
        {
            // The Id is tried first and the Name is only a fallback: a snapshot whose Id is no
            // longer in Plans but whose Name equals Plans[2].Name resolves to 2.
            int i = Plans.FindIndex(p => p != null && p.Id == ActiveSnapshot.Id);
            if (i >= 0) return i;
        }
        if (!string.IsNullOrEmpty(ActiveSnapshot.Name))
        {
            int i = Plans.FindIndex(p => p != null && p.Name == ActiveSnapshot.Name);
            if (i >= 0) return i;
        }
        return -1;
    }

    public static void Save()
    {
        // 服务端托管：不落盘；统一经设置流推送到服务端
        AutoBattleNetClient.PushConfig();
        Changed?.Invoke();
    }

    /// <summary>统一开关入口：更新内存 + 落库 + 通知订阅方下发（UI 勾选框只调这里）</summary>
    public static void SetAutoEnabled(bool enabled)
    {
        AutoEnabled = enabled;
        Save();
    }

    public static void ApplyPlan(int idx)
    {
        if (idx < 0 || idx >= Plans.Count) return;
        ActiveIndex = idx;
        ActiveSnapshot = DeepCopy(Plans[idx]);   // 「保存并应用」：整份快照冻结（含碎片精粹），战斗只读快照
        Save();
        GameLog.D($"[AutoBattle] 保存并应用 · idx={idx} name={Plans[idx].Name} units={ActiveSnapshot?.Units.Count}");
    }

    /// <summary>取得方案的独立副本，避免「保存并应用」冻结的快照与列表编辑对象共享引用</summary>
    public static AutoBattlePlan DeepCopy(AutoBattlePlan src)
    {
        // Null passes through unchanged; otherwise serializing and deserializing builds new
        // objects for every serialized member, so later edits to the list item do not reach the
        // copy.
        if (src == null) return null;
        // 复用 JSON 序列化得到完全独立的拷贝（含嵌套的编队/碎片精粹），无需额外维护克隆器
        return JsonSerializer.Deserialize<AutoBattlePlan>(JsonSerializer.Serialize(src));
    }

    /// <summary>新建方案并落入列表，持久化后返回该方案（供后续填充各槽位）</summary>
    public static AutoBattlePlan CreatePlan(string name = "新方案")
    {
        var p = new AutoBattlePlan { Name = string.IsNullOrWhiteSpace(name) ? "新方案" : name.Trim() };
        Plans.Add(p);
        Save();
        return p;
    }

    /// <summary>复制第 idx 个方案并落入列表，persist 后返回副本</summary>
    public static AutoBattlePlan DuplicatePlan(int idx, string newName = null)
    {
        if (idx < 0 || idx >= Plans.Count) return null;
        var copy = DeepCopy(Plans[idx]) ?? new AutoBattlePlan();
        copy.Id = Guid.NewGuid().ToString().Substring(0, 8); // 刷新 Id 确保唯一
        // The Id was reset above, so Id lookups cannot mistake the copy for its source even when
        // the names match.
        copy.Name = string.IsNullOrWhiteSpace(newName) ? Plans[idx].Name + "_副本" : newName.Trim();
        Plans.Add(copy);
        Save();
        return copy;
    }

    /// <summary>重命名第 idx 个方案，若为当前激活方案则同步快照名称，持久化后返回是否成功</summary>
    public static bool RenamePlan(int idx, string newName)
    {
        if (idx < 0 || idx >= Plans.Count) return false;
        var trimmed = (newName ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;
        // && binds tighter than ||, so this is true if idx is the selected index or if the
        // snapshot shares this plan's Id.
        var active = idx == ActiveIndex || ActiveSnapshot != null && ActiveSnapshot.Id == Plans[idx].Id;
        Plans[idx].Name = trimmed;
        // Keeping the snapshot name in step matters because ResolveActiveIndex falls back to
        // matching by Name.
        if (active && ActiveSnapshot != null) ActiveSnapshot.Name = trimmed;
        Save();
        return true;
    }

    /// <summary>删除第 idx 个方案，若删的是激活方案则清空快照，否则刷新索引</summary>
    public static void DeletePlan(int idx)
    {
        if (idx < 0 || idx >= Plans.Count) return;
        var wasActive = idx == ActiveIndex || ActiveSnapshot != null && Plans[idx]?.Id == ActiveSnapshot.Id;
        Plans.RemoveAt(idx);
        // RemoveAt shifts later items down, so in the other case the index is resolved again: if
        // the active plan sat at 3 and plan 1 is deleted, ActiveIndex becomes 2.
        if (wasActive) { ActiveSnapshot = null; ActiveIndex = -1; }
        else ActiveIndex = ResolveActiveIndex();
        Save();
    }

    /// <summary>构建下发给服务端的自动战斗配置</summary>
    public static Lordemex.SharedLogic.Network.Dto.Game.AutoBattleConfigDto BuildServerConfigDto()
        => new()
        {
            Enabled = AutoEnabled,
            Plans = JsonRoundTrip<System.Collections.Generic.List<Lordemex.SharedLogic.Network.Dto.Game.AutoBattlePlanDto>>(Plans) ?? new(),
            ActiveSnapshot = ActiveSnapshot == null ? null : JsonRoundTrip<Lordemex.SharedLogic.Network.Dto.Game.AutoBattlePlanDto>(ActiveSnapshot),
        };

    /// <summary>服务端配置回灌（服务端即源头）。
    /// 用服务端下发的自动战斗配置灌入，内存生效零落盘；
    /// 旧值直接 Deserialize，不做 JSON 键改名迁移。</summary>
    public static void ApplyServerConfig(
        Lordemex.SharedLogic.Network.Dto.Game.AutoBattleConfigDto cfg)
    {
        if (cfg is null) return;
        AutoEnabled  = cfg.Enabled;
        // A missing plan list becomes an empty list rather than null, which keeps later
        // Plans.Count and FindIndex calls valid.
        Plans        = cfg.Plans is not null
            ? JsonRoundTrip<System.Collections.Generic.List<AutoBattlePlan>>(cfg.Plans) ?? new()
            : new();
        ActiveSnapshot = cfg.ActiveSnapshot is null ? null
            : JsonRoundTrip<AutoBattlePlan>(cfg.ActiveSnapshot);
        // This runs only after Plans and ActiveSnapshot are both replaced, because the index
        // depends on both.
        ActiveIndex    = ResolveActiveIndex();
        Changed?.Invoke();
        GameLog.D($"[AutoBattle] 应用服务端配置(内存·0落盘) · enabled={AutoEnabled} " +
            $"plans={Plans.Count} activeSnap={ActiveSnapshot?.Name ?? "无"} activeIdx={ActiveIndex}");
    }

    /// <summary>
    /// Converts between the client plan types and the shared DTO types by JSON property shape, and
    /// members with no counterpart on the target are ignored.
    /// </summary>
    private static T JsonRoundTrip<T>(object src)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(src));
}
