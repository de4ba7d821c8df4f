/*
 * Holds one pet's battle load data as init-only properties, set in an object initializer and only
 * read afterwards. Most strings default to empty, and 类型 defaults to "bb". Collection properties
 * stay null when absent, so readers must check them; PetVisualApplier.ExtractFromInfo, for
 * example, substitutes an empty list for a null 染色组. Object-valued dictionaries carry loosely
 * typed data that this type does not constrain.
 */
using System.Collections.Generic;

namespace DORSAREN.Client.Battle;

public sealed class PetLoadInfo
{
    public string InstanceId { get; init; } = string.Empty;
    public int 战斗类型 { get; init; }
    /// <summary>
    /// Id is nullable, so an absent id stays null rather than 0.
    /// </summary>
    public long? Id { get; init; }
    public string 类型 { get; init; } = "bb";
    public string 名称 { get; init; } = string.Empty;
    public string 模型 { get; init; } = string.Empty;
    public bool 显示饰品 { get; init; }
    public Dictionary<string, object>? 锦衣数据 { get; init; }
    public Dictionary<string, int>? 技能冷却 { get; init; }
    public int 等级 { get; init; }
    public int 位置 { get; init; }
    public int 队伍 { get; init; }
    public string? 门派 { get; init; }
    public string? 变身 { get; init; }
    public bool 变异 { get; init; }
    public Dictionary<string, object>? 变身数据 { get; init; }
    public int 气血 { get; init; }
    public int 魔法 { get; init; }
    public int 最大气血 { get; init; }
    public int 最大魔法 { get; init; }
    public int 气血上限 { get; init; }
    public int 伤害 { get; init; }
    public int 防御 { get; init; }
    public int 速度 { get; init; }
    public int 灵力 { get; init; }
    public int 愤怒 { get; init; }
    public int 战意 { get; init; }
    public int 狮魂 { get; init; }
    public int 风灵 { get; init; }
    public int 符咒 { get; init; }
    public int 剑意 { get; init; }
    public Dictionary<string, int>? 灵药 { get; init; }
    public Dictionary<string, int>? 雷法 { get; init; }
    public Dictionary<string, int>? 五行珠 { get; init; }
    public Dictionary<string, int>? 人参娃娃 { get; init; }
    public List<int>? 染色组 { get; init; }
    /// <summary>
    /// 染色方案 is a plain int and defaults to 0, while the accessory and weapon schemes are nullable,
    /// so "not set" can be told apart from 0.
    /// </summary>
    public int 染色方案 { get; init; }
    public List<int>? 饰品染色组 { get; init; }
    public int? 饰品染色方案 { get; init; }
    public List<int>? 武器染色组 { get; init; }
    public int? 武器染色方案 { get; init; }
    public string? 附加阵法 { get; init; }
    public List<Dictionary<string, object>>? 主动技能 { get; init; }
    public List<Dictionary<string, object>>? 特技技能 { get; init; }
    public Dictionary<string, object>? 自动指令 { get; init; }
    public bool 自动战斗 { get; init; }
    public string? 超级进化 { get; init; }
    public string 认证码 { get; init; } = string.Empty;
}
