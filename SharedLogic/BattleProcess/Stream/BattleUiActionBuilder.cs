/*
 * Builds a BattleAction by normalizing the command type and routing the panel parameter into
 * SkillId, ItemId or TargetInstanceId according to that type. ParseLingBaoParam splits lingbao
 * parameters into a skill id and an optional lingbao id.
 */
using Lordemex.SharedLogic.BattleProcess.Entities;

namespace Lordemex.SharedLogic.BattleProcess.Stream;

/// <summary>Turns a command-panel selection (command, parameter, target) into a <see cref="BattleAction"/>.</summary>
public static class BattleUiActionBuilder
{
    public static BattleAction Build(string cmdType, string param, string? targetInstanceId)
    {
        // Lower-casing and trimming let " Skill " match the "skill" case below.
        var type = (cmdType ?? string.Empty).Trim().ToLowerInvariant();
        var action = new BattleAction
        {
            Type = type,
            TargetInstanceId = string.IsNullOrEmpty(targetInstanceId) ? null : targetInstanceId,
            IsAuto = type == "auto",
        };
        // Types with no case here, such as attack or defend, ignore the parameter.
        switch (type)
        {
            case "skill":
            case "fabao":
            case "special":
                action.SkillId = param;
                break;
            case "lingbao":
                var (skillId, lingBaoId) = ParseLingBaoParam(param);
                action.SkillId = skillId;
                action.ItemId = lingBaoId;
                break;
            case "item":
                action.ItemId = param;
                break;
            case "summon":
                // For summon, the parameter overwrites any target passed in.
                action.TargetInstanceId = param;
                break;
        }
        return action;
    }

    /// <summary>A lingbao parameter is "skillId" or "skillId|lingbaoId".</summary>
    public static (string SkillId, string? LingBaoId) ParseLingBaoParam(string param)
    {
        if (string.IsNullOrEmpty(param)) return (string.Empty, null);
        // The split is at the first bar: "s1|b2|x" gives ("s1", "b2|x"), and "s1|" gives ("s1",
        // null).
        int bar = param.IndexOf('|');
        if (bar < 0) return (param.Trim(), null);
        var lingBaoId = param[(bar + 1)..].Trim();
        return (param[..bar].Trim(), lingBaoId.Length == 0 ? null : lingBaoId);
    }
}
