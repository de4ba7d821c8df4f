/*
 * Defines the JSON-serialized auto-battle plan model. A plan holds one config per unit, matched by
 * owner id and pet flag rather than by slot. Each unit keeps a legacy single-action Actions list
 * plus exactly three stages once normalized. The third stage is the constant one; the first two
 * either hold their own actions or follow it. Callers normalize stages, read them through
 * GetEffectiveStageActions, and after editing push the constant stage's first action back into
 * Actions via SyncLegacyActions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// 单次自动行为：命令类型 + 技能参数 + 目标位置
/// </summary>
public class AutoBattleAction
{
    /// <summary>
    /// 命令类型：attack, magic, special_skill, defend, escape, capture,
    ///          protect, call_pet, return_pet, item
    /// </summary>
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "attack";

    /// <summary>技能/参数值（技能ID、道具ID等）</summary>
    [JsonPropertyName("param")]
    public string Param { get; set; } = "";

    /// <summary>目标位置：0=按技能选单体自定义目标, 1-5=我方从左往右, 6-10=敌方从左往右</summary>
    [JsonPropertyName("target")]
    public int Target { get; set; } = 0;

    /// <summary>
    /// Null Cmd and Param are replaced with defaults, so a clone never carries nulls into
    /// serialization.
    /// </summary>
    public AutoBattleAction Clone()
    {
        return new AutoBattleAction
        {
            Cmd = Cmd ?? "attack",
            Param = Param ?? "",
            Target = Target,
        };
    }
}

/// <summary>
/// 自动战斗阶段配置：前两个阶段可跟随第三阶段的常驻动作。
/// </summary>
public class AutoBattleStage
{
    [JsonPropertyName("actions")]
    public List<AutoBattleAction> Actions { get; set; } = new()
    {
        new AutoBattleAction(),
    };

    [JsonPropertyName("follow_constant")]
    public bool FollowConstant { get; set; } = true;

    /// <summary>
    /// Null actions are dropped and an empty result gets one default attack, so a cloned stage
    /// always has at least one action.
    /// </summary>
    public AutoBattleStage Clone()
    {
        var actions = new List<AutoBattleAction>();
        if (Actions != null)
        {
            foreach (var action in Actions)
            {
                if (action != null)
                    actions.Add(action.Clone());
            }
        }
        if (actions.Count == 0)
            actions.Add(new AutoBattleAction());
        return new AutoBattleStage
        {
            Actions = actions,
            FollowConstant = FollowConstant,
        };
    }
}

/// <summary>
/// 单个角色/宠物的自动战斗配置
/// </summary>
public class AutoBattleUnitConfig
{
    [JsonPropertyName("slot")]
    public int Slot { get; set; }

    [JsonPropertyName("owner_id")]
    public long OwnerId { get; set; }

    [JsonPropertyName("is_pet")]
    public bool IsPet { get; set; }

    [JsonPropertyName("actions")]
    public List<AutoBattleAction> Actions { get; set; } = new()
    {
        new AutoBattleAction(),
    };

    [JsonPropertyName("stages")]
    public List<AutoBattleStage> Stages { get; set; } = new();

    /// <summary>
    /// Pads the list to exactly three stages, trims extras, replaces null stages and fills empty
    /// action lists with a copy of the first legacy action. Example: no stages and Actions = [magic
    /// 5] gives three stages each holding a magic 5 copy, with the first two following the constant
    /// stage.
    /// </summary>
    public void EnsureStagesNormalized()
    {
        Stages ??= new List<AutoBattleStage>();
        var defaultAction = Actions != null && Actions.Count > 0 && Actions[0] != null
            ? Actions[0].Clone()
            : new AutoBattleAction();
        while (Stages.Count < 3)
        {
            Stages.Add(new AutoBattleStage
            {
                FollowConstant = Stages.Count < 2,
                Actions = new List<AutoBattleAction> { defaultAction.Clone() },
            });
        }
        if (Stages.Count > 3)
            Stages.RemoveRange(3, Stages.Count - 3);
        for (var i = 0; i < 3; i++)
        {
            Stages[i] ??= new AutoBattleStage { FollowConstant = i < 2 };
            if (Stages[i].Actions == null)
                Stages[i].Actions = new List<AutoBattleAction>();
            if (Stages[i].Actions.Count == 0)
                Stages[i].Actions.Add(defaultAction.Clone());
        }
        // The constant stage cannot follow itself, so its flag is forced off whatever was loaded.
        Stages[2].FollowConstant = false;
    }

    /// <summary>
    /// Returns the live action list, not a copy, so edits to it change the config. Indices are
    /// clamped to 0..2. Stages 0 and 1 use stage 2's actions when they are null or following and at
    /// least three stages exist. Otherwise the lookup falls back to the legacy Actions and then to
    /// a single default attack.
    /// </summary>
    public List<AutoBattleAction> GetEffectiveStageActions(int stageIndex)
    {
        var index = System.Math.Clamp(stageIndex, 0, 2);
        if (Stages != null && Stages.Count > 0)
        {
            // With fewer than three stages, a high index reads the last stage present; for
            // example, two stages and index 2 read stage 1.
            var fallbackIndex = System.Math.Min(index, Stages.Count - 1);
            var stage = Stages[fallbackIndex];
            if (index is 0 or 1)
            {
                if (stage == null || stage.FollowConstant)
                {
                    if (Stages.Count >= 3)
                        stage = Stages[2];
                }
            }
            if (stage?.Actions != null && stage.Actions.Count > 0)
                return stage.Actions;
        }
        if (Actions != null && Actions.Count > 0)
            return Actions;
        return new List<AutoBattleAction> { new AutoBattleAction() };
    }

    public void SyncLegacyActions()
    {
        // The legacy list mirrors only the first effective action of the constant stage.
        var resolved = GetEffectiveStageActions(2);
        var first = resolved.Count > 0 && resolved[0] != null
            ? resolved[0].Clone()
            : new AutoBattleAction();
        Actions = new List<AutoBattleAction> { first };
    }

    public void ApplyActionsToAllStages(List<AutoBattleAction> sourceActions)
    {
        EnsureStagesNormalized();
        var actions = new List<AutoBattleAction>();
        if (sourceActions != null)
        {
            foreach (var action in sourceActions)
            {
                if (action != null)
                    actions.Add(action.Clone());
            }
        }
        if (actions.Count == 0)
            actions.Add(new AutoBattleAction());

        // Each stage gets its own clones, so later edits to one stage do not leak into the others.
        // Stages 0 and 1 are reset to follow the constant stage.
        for (var i = 0; i < 3; i++)
        {
            Stages[i].Actions = new List<AutoBattleAction>();
            foreach (var action in actions)
                Stages[i].Actions.Add(action.Clone());
            Stages[i].FollowConstant = i < 2;
        }
        SyncLegacyActions();
    }
}

/// <summary>
/// 完整的自动战斗计划（一个计划 = 5角色 + 5宠物的配置）
/// </summary>
public class AutoBattlePlan
{
    /// <summary>
    /// The default id is the first eight characters of a new GUID string.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = System.Guid.NewGuid().ToString().Substring(0, 8);

    [JsonPropertyName("name")]
    public string Name { get; set; } = "新方案";

    /// <summary>该方案下所有单位的配置</summary>
    [JsonPropertyName("units")]
    public List<AutoBattleUnitConfig> Units { get; set; } = new();

    /// <summary>获取或创建单位配置（按 IsPet + OwnerId 匹配，不受位置影响）</summary>
    public AutoBattleUnitConfig GetOrCreateUnit(long ownerId, bool isPet, int slot)
    {
        // 按身份匹配，不依赖 slot（换阵不影响已保存的技能）
        var unit = Units.Find(x => x.OwnerId == ownerId && x.IsPet == isPet);
        // If several units share an owner and pet flag, Find returns the first, and new units are
        // created only when none match.
        if (unit == null)
        {
            unit = new AutoBattleUnitConfig { OwnerId = ownerId, IsPet = isPet, Slot = slot };
            Units.Add(unit);
        }
        else
        {
            // 只更新 slot 记录当前位置，技能不变
            unit.Slot = slot;
        }
        return unit;
    }
}
