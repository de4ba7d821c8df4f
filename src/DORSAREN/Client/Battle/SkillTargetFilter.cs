namespace DORSAREN.Client.Battle;

/// <summary>
/// 技能目标合法性判定 · 全局 ▼ + 高亮共享.
/// 一次性算 candidateUnitNumber 是否合法 target.
///
/// Mirror 服务器 dorsaren SkillTargetSide（"友方" / "我方" 已校准为固定己方阵线）：
///   "敌方" / "enemy"   → candidate.IsEnemy != caster.IsEnemy
///   "友方" / "我方" / "ally" → candidate.IsEnemy == caster.IsEnemy
///   "自己" / "自身" / "self"   → candidate.UnitNumber == caster.UnitNumber
///   "全体" / "all"    → 都合法
///   空字符串          → 都合法（向后兼容）
/// </summary>
public static class SkillTargetFilter
{
    /// <summary>
    /// 静态工具 · 仅校验 candidate 与 caster 关系.
    /// targetSide = "" 时永远返 true · 向后兼容老路径.
    /// </summary>
    public static bool IsValidTarget(
        string targetSide,
        bool casterIsEnemy,
        bool candidateIsEnemy,
        bool candidateIsSelf)
    {
        // A null or empty side accepts every candidate.
        if (string.IsNullOrEmpty(targetSide))
            return true;

        switch (targetSide)
        {
            case "敌方":
            case "enemy":
                return candidateIsEnemy != casterIsEnemy;  // 跨阵营
            case "友方":
            case "我方":
            case "ally":
                return candidateIsEnemy == casterIsEnemy;  // 同阵营
            case "自己":
            case "自身":
            case "self":
                return candidateIsSelf;
            case "全体":
            case "all":
                return true;
            // Unknown tokens accept every candidate rather than block a skill; only the logged
            // line shows the mismatch.
            default:
                // 未知 token · 落 true 兜底（老路径 fail-open）
                GameLog.D($"[SkillTargetFilter] 未知 targetSide='{targetSide}' · fallback true");
                return true;
        }
    }

    /// <summary>
    /// 重载 · 直接吃 caster + candidate · 自算 candidateIsSelf.
    /// targetSide 取自 BattleSkillBar.GetMvpSkillTargetSide · caster 或 candidate 为空时返 true.
    /// </summary>
    public static bool IsValidTargetForSkill(int skillIdx, BattleUnitEntity? caster, BattleUnitEntity? candidate)
    {
        if (caster == null || candidate == null)
            return true;

        // With no skill bar instance the side is null, which becomes empty and so allows every
        // target.
        var targetSide = BattleSkillBar.Instance?.GetMvpSkillTargetSide(skillIdx);
        // Self is matched by unit number alone, so a caster is also a valid "ally" target.
        bool candidateIsSelf = candidate.UnitNumber == caster.UnitNumber;
        bool valid = IsValidTarget(targetSide ?? string.Empty, caster.IsEnemy, candidate.IsEnemy, candidateIsSelf);
        if (!valid)
        {
            ClientDiag.V($"[SkillTargetFilter·统一过滤] skillIdx={skillIdx} targetSide='{targetSide}' caster={caster.UnitName}(IsEnemy={caster.IsEnemy}) candidate={candidate.UnitName}(IsEnemy={candidate.IsEnemy}) → 不可点(PM 2026-07-19)");
        }
        return valid;
    }
}
