using Godot;

/// <summary>
/// 技能格统一工厂 — 建格 + 从 SkillEncyclopedia 解析 tooltip。
/// </summary>
public static class SkillCellFactory
{
    /// <summary>
    /// 建一个技能格 — 经 SkillEncyclopediaSource 解析图标 key + tooltip body。
    ///
    /// 行为约定：
    ///   - skillName 非空：
    ///     · loadIcon=true（默认）→ 加载图标 + tooltip
    ///     · loadIcon=false       → 只解析 tooltip，不加载图标
    ///   - skillName 空：不加载图标，tooltip 为空
    ///
    /// tooltipOverride != null 时直接用它，否则查 SkillEncyclopedia。
    /// </summary>
    public static ClassicSkillCell Make(
        string skillName,
        int cellSize,
        int skillId = 0,
        bool mustHave = false,
        bool locked = false,
        bool skillLocked = false,
        System.Func<(string, string)> gateInfo = null,
        bool selected = false,
        string tooltipOverride = null,
        bool loadIcon = true,
        string iconKey = null)
    {
        // Null and empty names are treated the same: no icon, no tooltip, and no must-have or
        // skill-lock flag.
        bool hasText = !string.IsNullOrEmpty(skillName);
        // iconKey 优先；否则 SkillEncyclopediaSource.IconKeyForId(skillId, text) 兜底
        string key = iconKey ?? DORSAREN.Data.SkillEncyclopediaSource.IconKeyForId(skillId, skillName);
        // The icon key is resolved even when no icon will be loaded; HoverSkillName is set only
        // when the icon is loaded.
        return new ClassicSkillCell
        {
            CellSize = cellSize,
            SkillName = skillName ?? "",
            // 无文字或 loadIcon = false ⇒ 不加载图标
            StaticIcon = (hasText && loadIcon) ? OfficialSkillIconLoader.Load(key) : null,
            HoverSkillName = (hasText && loadIcon) ? key : "",
            SkillId = skillId,
            // 无文字 ⇒ tooltip 保持空
            TooltipText = !hasText ? "" : (tooltipOverride ?? DORSAREN.Data.SkillEncyclopediaSource.ResolveTooltipBody(skillName)),
            FallbackChar = hasText ? skillName.Substring(0, 1) : "",
            MustHave = mustHave && hasText,
            Locked = locked,
            SkillLocked = skillLocked && hasText,
            GateInfo = gateInfo,
            Selected = selected,
        };
    }

}
