/*
 * Builds a smaller PetVisualConfig from a PetLoadInfo, then checks that config against a battle
 * entity. ExtractFromInfo copies only the appearance fields. ApplyToEntity reads the config for
 * pet entities and records which appearance cases are present through GameLog.D. It does not
 * modify the entity.
 */
using System.Collections.Generic;

namespace DORSAREN.Client.Battle;

public sealed class PetVisualConfig
{
    /// <summary>
    /// Unlike in PetLoadInfo, this list is never null by default, so callers can read Count
    /// directly.
    /// </summary>
    public List<int> 染色组 { get; init; } = new();
    public int 染色方案 { get; init; }
    public List<int>? 饰品染色组 { get; init; }
    public int? 饰品染色方案 { get; init; }
    public string? 变身 { get; init; }
    public Dictionary<string, object>? 变身数据 { get; init; }
    public bool 变异 { get; init; }
    public string 认证码 { get; init; } = string.Empty;
}

public static class PetVisualApplier
{
    public static PetVisualConfig ExtractFromInfo(PetLoadInfo info)
    {
        if (info == null)
        {
            GameLog.D("[PetVisualApplier·ExtractFromInfo] WARN · info null · 返空 config");
            // A null info returns a default config instead of throwing, with an empty 染色组 and 染色方案
            // 0.
            return new PetVisualConfig();
        }

        // Lists and dictionaries are assigned by reference, so the config shares them with info,
        // and a change to one is visible through the other.
        var cfg = new PetVisualConfig
        {
            染色组 = info.染色组 ?? new List<int>(),
            染色方案 = info.染色方案,
            饰品染色组 = info.饰品染色组,
            饰品染色方案 = info.饰品染色方案,
            变身 = info.变身,
            变身数据 = info.变身数据,
            变异 = info.变异,
            认证码 = info.认证码
        };

        // A null accessory group is logged as count 0, and a null accessory scheme as "null".
        GameLog.D($"[PetVisualApplier·ExtractFromInfo] config · 染色组 cnt={cfg.染色组.Count} " +
                  $"染色方案={cfg.染色方案} 饰品染色组 cnt={cfg.饰品染色组?.Count ?? 0} " +
                  $"饰品染色方案={cfg.饰品染色方案?.ToString() ?? "null"} 变身='{cfg.变身 ?? "无"}'");

        return cfg;
    }

    /// <summary>
    /// 应用到 BattleUnitEntity · 仅对 pet 记录视觉配置日志.
    /// </summary>
    public static void ApplyToEntity(BattleUnitEntity entity, PetVisualConfig config)
    {
        // Either argument being null ends the call after a warning log.
        if (entity == null || config == null)
        {
            GameLog.D($"[PetVisualApplier·ApplyToEntity] WARN · entity={entity?.UnitName ?? "null"} config={(config == null ? "null" : "ok")} · 跳");
            return;
        }

        // Non-pet entities are skipped, so the later branches run only for pets.
        if (!entity.IsPet)
        {
            GameLog.D($"[PetVisualApplier·ApplyToEntity] WARN · entity={entity.UnitName} IsPet=false · 非 pet · 跳");
            return;
        }

        GameLog.D($"[PetVisualApplier·ApplyToEntity] BEGIN · entity={entity.UnitName} 模型={entity.ModelKey} " +
                  $"染色组 cnt={config.染色组.Count} 染色方案={config.染色方案} 变身='{config.变身 ?? "无"}'");

        // 变身
        if (!string.IsNullOrEmpty(config.变身))
        {
            // This runs only when 变身 is non-empty; null and "" both skip it.
            GameLog.D($"[PetVisualApplier·ApplyToEntity] 变身 trait · entity.ModelKey 沿 BattleUnitModel 后续 IC 应用真变身模型 · 当前留日志");
        }

        // 变异
        if (config.变异)
        {
            GameLog.D($"[PetVisualApplier·ApplyToEntity] 官服变异色板由 OfficialCosmeticActor 驱动 · 认证码='{config.认证码}'");
        }

        // 饰品染色组
        if (config.饰品染色组 != null && config.饰品染色组.Count > 0)
        {
            // This requires a non-null, non-empty accessory list, so an empty list logs nothing
            // here.
            GameLog.D($"[PetVisualApplier·ApplyToEntity] 饰品染色 · 沿后续 IC · cnt={config.饰品染色组.Count} 方案={config.饰品染色方案}");
        }

        GameLog.D($"[PetVisualApplier·ApplyToEntity] DONE · entity={entity.UnitName}");
    }
}
