/*
 * Turns an auto-battle member's skills into a filtered command menu, looks up skill descriptions
 * and display names, edits the per-stage combo actions of a unit config inside a plan, and formats
 * short text for targets, actions and stages. Stages 0 and 1 may follow the constant stage 2, so
 * display reads the effective actions, while writes first detach the stage so it gets its own
 * copy. Unit configs are matched by owner id (pet id or character id) plus the pet flag.
 * NormalizePlanForSave normalizes stages and syncs legacy actions on every non-null unit.
 */
using System.Collections.Generic;
using DORSAREN.Data;

/// <summary>
/// 简易自动战斗：连击菜单、门派/技能展示名、目标缩写。
/// </summary>
public static class OfficialAutoBattleModel
{
    /// <summary>指令目录项（普攻/防御/保护 + 成员技能，按分类过滤）。</summary>
    public static List<OfficialAutoCommandItem> BuildCommandItems(
        AutoBattleMember member,
        int categoryFilter)
    {
        var items = new List<OfficialAutoCommandItem>();

        // Filter values: 0 gives everything, 1 only the three basic commands, 2 basic plus
        // non-special skills, 3 basic plus special skills only.
        bool wantBasic = categoryFilter == 0 || categoryFilter == 1;
        if (wantBasic)
        {
            items.Add(new OfficialAutoCommandItem
            {
                Cmd = "attack",
                Param = "",
                RawName = "普攻",
                Category = "basic",
                DisplayLabel = "普攻",
                TargetSide = "敌方",
                Desc = "对指定敌方目标发起普通物理攻击。"
            });
            items.Add(new OfficialAutoCommandItem
            {
                Cmd = "defend",
                Param = "",
                RawName = "防御",
                Category = "basic",
                DisplayLabel = "防御",
                TargetSide = "自身",
                Desc = "本回合采取防御姿态，大幅降低受到的物理伤害。"
            });
            items.Add(new OfficialAutoCommandItem
            {
                Cmd = "protect",
                Param = "",
                RawName = "保护",
                Category = "basic",
                DisplayLabel = "保护",
                TargetSide = "友方",
                Desc = "保护指定队友（宠物可选主人），替其承担部分物理伤害。"
            });
        }

        // A null member or null skill list leaves only the basic items, or an empty list when the
        // filter is 2 or 3.
        if (member?.RichSkills != null)
        {
            foreach (var o in member.RichSkills)
            {
                // Entries without an Id are skipped because the Id becomes the command Param.
                if (o == null || string.IsNullOrEmpty(o.Id)) continue;
                bool isSpecial = string.Equals(o.Kind, "special", System.StringComparison.OrdinalIgnoreCase);
                if (categoryFilter == 1) continue;
                if (categoryFilter == 2 && isSpecial) continue;
                if (categoryFilter == 3 && !isSpecial) continue;
                string desc = ResolveSkillDesc(o.Id, o.Name);
                // Rage cost appears in the label only for specials. For example, a special named X
                // with RageCost 30 gets "X (30)", while a normal skill shows just its name.
                // RageCost is still stored either way.
                string rage = o.RageCost > 0 ? $" ({o.RageCost})" : "";
                string label = isSpecial ? (o.Name + rage) : o.Name;
                items.Add(new OfficialAutoCommandItem
                {
                    Cmd = isSpecial ? "special" : "skill",
                    Param = o.Id,
                    RawName = o.Name,
                    Category = isSpecial ? "special" : "skill",
                    DisplayLabel = label,
                    RageCost = o.RageCost,
                    TargetSide = o.TargetSide ?? "",
                    Desc = string.IsNullOrEmpty(desc)
                        ? (isSpecial ? "穿戴装备附带特技，愤怒不足或卸装时自动直转普攻。" : "门派/宠物主动技能，无法释放时自动直转普攻。")
                        : desc
                });
            }
        }

        return items;
    }

    public static string ResolveSkillDesc(string id, string name)
    {
        // Tries a numeric id lookup first, then a lookup by name. A non-numeric id, or an id with
        // no entry, falls through to the name. The result is an empty string when neither lookup
        // matches.
        if (int.TryParse(id, out var sid)
            && SkillEncyclopediaSource.TryGetImplementedDisplayById(sid, out _, out var desc))
            return desc ?? "";
        if (!string.IsNullOrEmpty(name)
            && SkillEncyclopediaSource.TryGetImplementedDisplay(name, out _, out var desc2, out _))
            return desc2 ?? "";
        return "";
    }

    public static AutoBattleUnitConfig EnsureUnitConfig(AutoBattlePlan plan, AutoBattleMember member)
    {
        // Pets are keyed by PetId and characters by CharacterId. Unlike FindUnitConfig, a null
        // member is not guarded here.
        long oid = member.IsPet ? member.PetId : member.CharacterId;
        var unit = plan.GetOrCreateUnit(oid, member.IsPet, member.Slot);
        unit.EnsureStagesNormalized();
        return unit;
    }

    public static AutoBattleUnitConfig FindUnitConfig(AutoBattlePlan plan, AutoBattleMember member)
    {
        if (plan?.Units == null || member == null) return null;
        long oid = member.IsPet ? member.PetId : member.CharacterId;
        // Matches on owner id and pet flag only; Slot is not compared. Returns the first match, or
        // null.
        return plan.Units.Find(u => u.OwnerId == oid && u.IsPet == member.IsPet);
    }

    /// <summary>阶段跟随恒定时断开关联，复制恒定阶段的连击以便独立编辑。</summary>
    public static void DetachFollowConstantForEdit(AutoBattleUnitConfig unit, int stageIndex)
    {
        if (unit == null) return;
        unit.EnsureStagesNormalized();
        // Only stages 0 and 1 can follow the constant stage; index 2 is the constant source
        // itself.
        if (stageIndex != 0 && stageIndex != 1)
            return;
        if (!unit.Stages[stageIndex].FollowConstant) return;
        var src = unit.Stages[2];

        var clonedActions = new List<AutoBattleAction>();
        // Each action is cloned so later edits do not change stage 2. A null source list is
        // treated as empty and null entries are dropped.
        foreach (var a in src.Actions ?? new List<AutoBattleAction>())
            if (a != null) clonedActions.Add(a.Clone());
        // An empty copy gets one default action, so the detached stage always has a slot to edit.
        if (clonedActions.Count == 0)
            clonedActions.Add(new AutoBattleAction());

        unit.Stages[stageIndex].Actions = clonedActions;
        unit.Stages[stageIndex].FollowConstant = false;
    }

    /// <summary>当前阶段连击槽位（跟随「全程恒定」时显示恒定指令）。</summary>
    public static AutoBattleAction GetDisplayAction(AutoBattleUnitConfig unit, int stageIndex, int comboIndex)
    {
        // Falls back to a fresh default action instead of null. Changes to that object are not
        // stored in the unit.
        if (unit == null) return new AutoBattleAction();
        unit.EnsureStagesNormalized();
        var list = unit.GetEffectiveStageActions(stageIndex);
        if (comboIndex >= 0 && comboIndex < list.Count && list[comboIndex] != null)
            return list[comboIndex];
        return new AutoBattleAction();
    }

    /// <summary>保证存在可编辑的独立连击位（不足时以首个连击补齐）。</summary>
    public static AutoBattleAction EnsureWritableActionSlot(
        AutoBattleUnitConfig unit, int stageIndex, int comboIndex)
    {
        unit.EnsureStagesNormalized();
        // Detaching first makes writes land in the stage's own list, not in the constant stage it
        // was following.
        if (stageIndex is 0 or 1)
            DetachFollowConstantForEdit(unit, stageIndex);

        // Out-of-range stage indices are clamped, e.g. -1 becomes 0 and 5 becomes 2.
        int si = System.Math.Clamp(stageIndex, 0, 2);
        var stage = unit.Stages[si];
        stage.Actions ??= new List<AutoBattleAction>();
        // Pads the list with clones of the first action. Example: one action and comboIndex 2
        // appends two clones, giving a count of 3.
        while (stage.Actions.Count <= comboIndex)
        {
            var seed = stage.Actions.Count > 0 && stage.Actions[0] != null
                ? stage.Actions[0].Clone()
                : new AutoBattleAction();
            stage.Actions.Add(seed);
        }
        // Replaces a null slot so the caller always gets a non-null action.
        stage.Actions[comboIndex] ??= new AutoBattleAction();
        return stage.Actions[comboIndex];
    }

    public static void NormalizePlanForSave(AutoBattlePlan plan)
    {
        if (plan?.Units == null) return;
        foreach (var u in plan.Units)
        {
            if (u == null) continue;
            u.EnsureStagesNormalized();
            u.SyncLegacyActions();
        }
    }

    public static string FormatTargetShort(int targetCode)
    {
        // Example: code 3 gives "3号". Negative codes other than -1, -2 and -3 (e.g. -4) fall back
        // to "自动".
        return targetCode switch
        {
            0 => "自动",
            -1 => "血最低",
            -2 => "血最高",
            -3 => "自身主人",
            > 0 => $"{targetCode}号",
            _ => "自动"
        };
    }

    public static string FormatCommandShort(AutoBattleAction act, AutoBattleMember member = null)
    {
        // A null action or empty Cmd shows as a basic attack. Unknown commands are shown as their
        // raw Cmd text.
        if (act == null || string.IsNullOrEmpty(act.Cmd)) return "普攻";
        return act.Cmd switch
        {
            "attack" => "普攻",
            "defend" => "防御",
            "protect" => "保护",
            "skill" => ResolveDisplayName(act.Param, member),
            "special" => ResolveDisplayName(act.Param, member),
            _ => act.Cmd
        };
    }

    public static string FormatActionWithTarget(AutoBattleAction act, AutoBattleMember member = null)
    {
        if (act == null) return "普攻(自动)";
        string name = FormatCommandShort(act, member);
        // Defend targets self, so no target suffix is added.
        if (act.Cmd == "defend") return name;
        return name + "(" + FormatTargetShort(act.Target) + ")";
    }

    /// <summary>阶段简讯；成员 HasLihun 且有多个连击时展示前三个连击指令。</summary>
    public static string FormatStageSummary(AutoBattleUnitConfig unit, int stageIndex, AutoBattleMember member)
    {
        if (unit == null) return "普攻(自动)";
        var eff = unit.GetEffectiveStageActions(stageIndex);
        if (eff == null || eff.Count == 0) return "普攻(自动)";
        // With HasLihun and several combos, up to three command names are joined with "+" and no
        // targets, e.g. "A+B+C".
        if (member != null && member.HasLihun && eff.Count > 1)
        {
            var parts = new List<string>();
            for (int i = 0; i < System.Math.Min(3, eff.Count); i++)
                parts.Add(FormatCommandShort(eff[i], member));
            return string.Join("+", parts);
        }
        return FormatActionWithTarget(eff[0], member);
    }

    public static string BuildUnitOverviewSummary(AutoBattlePlan plan, AutoBattleMember member)
    {
        if (member == null) return "未上阵";
        var unit = FindUnitConfig(plan, member);
        if (unit == null) return "全程: 普攻(自动)";

        string s1 = FormatStageSummary(unit, 0, member);
        string s2 = FormatStageSummary(unit, 1, member);
        string s3 = FormatStageSummary(unit, 2, member);

        // All three the same collapse to one 全程 entry of at most 18 characters. When only stages 2
        // and 3 match they share the ②③ marker, and otherwise all three are listed, each case
        // capped at 24 characters.
        if (s1 == s2 && s2 == s3)
            return "全程: " + Truncate(s3, 18);
        if (s2 == s3)
            return Truncate($"①{s1} ②③{s3}", 24);
        return Truncate($"①{s1} ②{s2} ③{s3}", 24);
    }

    private static string ResolveDisplayName(string param, AutoBattleMember member)
    {
        // An empty param gives the generic "技能". The member's own skill option name is preferred,
        // and the id-based name lookup is the fallback.
        if (string.IsNullOrEmpty(param)) return "技能";
        var opt = AutoBattleMemberProvider.FindSkillOption(member, param);
        if (opt != null && !string.IsNullOrEmpty(opt.Name))
            return opt.Name;
        return AutoBattleMemberProvider.SkillNameById(param);
    }

    private static string Truncate(string s, int maxChars)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= maxChars) return s ?? "";
        // Keeps maxChars-1 characters plus an ellipsis, so the result is exactly maxChars long.
        // For example, 30 characters with a cap of 24 become 23 characters plus "…". Null input
        // yields "".
        return s[..(maxChars - 1)] + "…";
    }

    /// <summary>常用打击目标代码。</summary>
    public static readonly (int Code, string Label, string Tip)[] SmartTargets =
    {
        (0, "默认自动", "按技能阵营自动选择存活目标"),
        (-1, "气血最低", "优先选择当前气血绝对值最低的目标"),
        (-2, "气血最高", "优先选择当前气血绝对值最高的目标"),
        (-3, "自身主人", "友方增益/保护/宠技指向自身或主人"),
    };
}
