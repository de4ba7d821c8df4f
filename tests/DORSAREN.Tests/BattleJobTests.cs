/*
 * Checks battle client rules as direct calls with no scene or server. The rules covered are target
 * side filtering, melee standing points and angle helpers, timeline cursor stepping, action bar
 * hiding, status text templates, auto-battle stage plans and their server payload, settlement
 * routing, and formation slot effects. Each test builds its inputs inline and asserts exact
 * outputs, so the expected values also serve as worked numbers for these rules. Tests that change
 * shared state, CurrentCulture or the static plan list, restore it in finally blocks so later
 * tests see it unchanged.
 */
using System.Globalization;
using DORSAREN.Client.Battle;
using DORSAREN.Client.Battle.ATB;
using Godot;
using Lordemex.Client.Battle.Data;
using Lordemex.Client.Battle.Timeline;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;
using Xunit;

namespace DORSAREN.Tests;

// Battle jobs (14-17): target rules, melee placement, timeline and action bar, status text,
// auto-battle plans, settlement routing, formations.
public class BattleJobTests
{
    /// <summary>
    /// Sides are read relative to the caster. With an ally caster, 敌方 accepts an enemy candidate
    /// and 我方 rejects one, while 友方 with an enemy caster accepts another enemy. 自己 needs isSelf, 全体
    /// takes an enemy, and an empty side still accepts a non-enemy candidate for an enemy caster.
    /// </summary>
    [Theory]
    [InlineData("敌方", false, true, false, true)]
    [InlineData("enemy", false, false, false, false)]
    [InlineData("友方", true, true, false, true)]
    [InlineData("我方", false, true, false, false)]
    [InlineData("自己", false, false, true, true)]
    [InlineData("self", false, false, false, false)]
    [InlineData("全体", false, true, false, true)]
    [InlineData("", true, false, false, true)]
    public void Battle_SkillTargetSideDecidesWhichUnitsCanBeClicked(string side, bool casterIsEnemy, bool candidateIsEnemy, bool isSelf, bool expected)
    {
        Assert.Equal(expected, SkillTargetFilter.IsValidTarget(side, casterIsEnemy, candidateIsEnemy, isSelf));
    }

    [Fact]
    public void Battle_MeleeAttackerStandsOnTheSideOfTheTargetItCameFrom()
    {
        // The target is at (100,100) with offset (30,20), and each following line places the
        // attacker at one diagonal of it.
        var target = new Vector2(100, 100);
        var offset = new Vector2(30, 20);
        // From the lower-right (y grows downward in Godot), the stand point is target plus offset:
        // (100+30, 100+20).
        Assert.Equal(new Vector2(130, 120), BattleFormulas.两点算近战攻击坐标(target, new Vector2(200, 200), offset));
        Assert.Equal(new Vector2(75, 120), BattleFormulas.两点算近战攻击坐标(target, new Vector2(0, 200), offset));
        // From the upper-left it is target minus offset, (70,80). The other two diagonals shift by
        // (-25,+20) and (+30,-28) rather than mirroring these.
        Assert.Equal(new Vector2(70, 80), BattleFormulas.两点算近战攻击坐标(target, new Vector2(0, 0), offset));
        Assert.Equal(new Vector2(130, 72), BattleFormulas.两点算近战攻击坐标(target, new Vector2(200, 0), offset));
        // Straight to the right is angle 0, which belongs to the upper-right direction.
        Assert.Equal(new Vector2(130, 72), BattleFormulas.两点算近战攻击坐标(target, new Vector2(200, 100), offset));
        // 角度算四方向 maps 90°, 180°, 270° and 0° to indices 0 to 3 in that order.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { 90f, 180f, 270f, 0f }.Select(BattleFormulas.角度算四方向));
        // The difference (0,9) points straight down the y axis, giving π/2.
        Assert.Equal(MathF.PI / 2, BattleFormulas.取两点弧度(new Vector2(5, 0), new Vector2(5, 9)));
        // Two equal points give -π/2, not 0.
        Assert.Equal(-MathF.PI / 2, BattleFormulas.取两点弧度(new Vector2(5, 0), new Vector2(5, 0)));
    }

    [Fact]
    public void Battle_TimelineCursorRunsEachOpOnceInTickOrder()
    {
        // Duration is 45, with ops at ticks 0, 5, 5 and 30; the two ops sharing tick 5 test
        // ordering within one tick.
        var timeline = new ActionTimeline
        {
            Duration = 45,
            Ops = new() { new() { T = 0, Op = "a" }, new() { T = 5, Op = "b" }, new() { T = 5, Op = "c" }, new() { T = 30, Op = "d" } },
        };
        var cursor = new TimelineCursor(timeline);
        var ran = new List<string>();
        // 0.05 s reaches tick 0 but not tick 5, so only a runs.
        cursor.Advance(0.05, op => ran.Add(op.Op));
        Assert.Equal(new[] { "a" }, ran);
        // After 0.55 s in total, tick 30 has been passed; b and c fire in list order and a does
        // not run again.
        cursor.Advance(0.5, op => ran.Add(op.Op));
        Assert.Equal(new[] { "a", "b", "c", "d" }, ran);
        // Every op has run but Completed is still false, so completion comes from advancing
        // further, not from running out of ops.
        Assert.False(cursor.Completed);
        cursor.Advance(0.25, op => ran.Add(op.Op));
        cursor.Advance(1.0, op => ran.Add(op.Op));
        Assert.Equal(4, ran.Count);
        // After 1.8 s in total the tick reads 60 and no op has run twice.
        Assert.Equal(60, cursor.Tick);
        Assert.True(cursor.Completed);
    }

    [Fact]
    public void Battle_ActionBarHidesUnitsAndRestoresThemFromTheLastSnapshot()
    {
        var bar = new ActionBarPredictor();
        // A hide set before any snapshot still applies once the snapshot arrives.
        bar.SetHidden(3, true);
        var snapshot = new ActionBarSnapshot { AllUnitsProgress = new() { [1] = 0.25f, [2] = 0.75f, [3] = 0.5f } };
        bar.OnSnapshot(snapshot, 1000);
        // Unit 3 is hidden, so only 1 and 2 are active and 3 reports zero progress.
        Assert.Equal(new[] { 1, 2 }, bar.AllActiveUnitNumbers.OrderBy(n => n));
        Assert.Equal(0f, bar.GetProgress(3));

        // Unhiding brings 3 back to 0.5 from the stored snapshot with no new one, while hiding 2
        // drops it to zero.
        bar.SetHidden(2, true);
        bar.SetHidden(3, false);
        Assert.Equal((0f, 0.5f), (bar.GetProgress(2), bar.GetProgress(3)));

        // Reset clears the hidden marks as well as the snapshot flag: unit 2 was hidden before,
        // yet after a fresh snapshot it reads 0.75.
        bar.Reset();
        Assert.False(bar.HasReceivedSnapshot);
        bar.OnSnapshot(snapshot, 2000);
        Assert.Equal(0.75f, bar.GetProgress(2));
    }

    [Fact]
    public void Battle_StatusTextFillsContextFirstThenExpressionsThenFields()
    {
        // Both contexts define atk; the first one's 15.7 wins over 99.
        var first = new Dictionary<string, object?> { ["atk"] = 15.7, ["x"] = -2.7, ["hit"] = true, ["none"] = null };
        var second = new Dictionary<string, object?> { ["atk"] = 99, ["lv"] = 7 };
        // 15.7 renders as 15, true as lowercase true, and null as nothing; spaces inside the
        // braces are ignored.
        Assert.Equal("攻击15 true", TemplateInterpolator.Render("攻击{ atk } {hit}{none}", null, first, second));
        // Plain values truncate toward zero (-2.7 gives -2), while floor rounds down (-3).
        Assert.Equal("-2|-3", TemplateInterpolator.Render("{x}|{floor(x)}", null, first));
        // With lv = 7, 7*3 = 21 and 7+7 = 14.
        Assert.Equal("21|14", TemplateInterpolator.Render("{lv*3}|{lv+7}", null, second));
        var fields = new Dictionary<string, string> { ["dmg"] = "lv+5", ["name"] = "火" };
        // Field dmg holds the expression lv+5, which is evaluated against the context to 12, while
        // name holds 火 and renders as it is. The unknown miss and the two-operator lv*lv*lv both
        // render as ?.
        Assert.Equal("12/火/?/?", TemplateInterpolator.Render("{dmg}/{name}/{miss}/{lv*lv*lv}", fields, second));
        // A null template renders as an empty string even when fields are given.
        Assert.Equal("", TemplateInterpolator.Render(null, fields));
    }

    [Fact]
    public void Battle_StatusTextReadsDecimalsTheSameUnderAnyLocale()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so passing here shows the literal 0.5 and
        // the string 1.5 are read the same either way: 10*0.5 = 5 and 10*1.5 = 15.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var ctx = new Dictionary<string, object?> { ["atk"] = 10, ["rate"] = "1.5" };
            Assert.Equal("5|15", TemplateInterpolator.Render("{atk*0.5}|{atk*rate}", null, ctx));
        }
        finally
        {
            // CurrentCulture is per-thread state, so restoring it keeps later tests on this thread
            // unaffected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AutoBattle_UnitStagesFollowTheConstantStage()
    {
        // The unit starts with only a flat action list and no stages.
        var unit = new AutoBattleUnitConfig { Actions = new() { new AutoBattleAction { Cmd = "magic", Param = "101", Target = 6 } } };
        // Normalizing builds three stages from that list: the first two follow the constant stage
        // and the third is that stage. Each stage holds its own copy of the actions.
        unit.EnsureStagesNormalized();
        Assert.Equal(new[] { true, true, false }, unit.Stages.Select(s => s.FollowConstant));
        Assert.All(unit.Stages, s => Assert.Equal("magic", s.Actions.Single().Cmd));
        Assert.NotSame(unit.Stages[0].Actions[0], unit.Stages[2].Actions[0]);
        // A following stage hands back the constant stage's list itself, not a copy.
        Assert.Same(unit.Stages[2].Actions, unit.GetEffectiveStageActions(0));

        unit.Stages[0].FollowConstant = false;
        unit.Stages[0].Actions = new() { new AutoBattleAction { Cmd = "defend" } };
        // Once stage 0 stops following, it yields its own actions.
        Assert.Equal("defend", unit.GetEffectiveStageActions(0).Single().Cmd);
        // An index past the stages (7) falls back to the constant stage.
        Assert.Same(unit.Stages[2].Actions, unit.GetEffectiveStageActions(7));

        // The null entry is skipped. Every stage and the flat Actions list get capture, and the
        // follow flags stay as they were.
        unit.ApplyActionsToAllStages(new() { null!, new AutoBattleAction { Cmd = "capture" } });
        Assert.Equal(new[] { true, true, false }, unit.Stages.Select(s => s.FollowConstant));
        Assert.All(unit.Stages, s => Assert.Equal("capture", s.Actions.Single().Cmd));
        Assert.Equal("capture", unit.Actions.Single().Cmd);

        // Fewer than three stages: nothing to follow, the stage present is used.
        var partial = new AutoBattleUnitConfig { Stages = new() { new AutoBattleStage { FollowConstant = true, Actions = new() { new AutoBattleAction { Cmd = "defend" } } } } };
        Assert.Equal("defend", partial.GetEffectiveStageActions(0).Single().Cmd);
        // An empty action list falls back to a single attack action.
        Assert.Equal("attack", new AutoBattleUnitConfig { Actions = new() }.GetEffectiveStageActions(1).Single().Cmd);
    }

    [Fact]
    public void AutoBattle_PlanReachesTheServerConfigWithItsUnits()
    {
        var plan = new AutoBattlePlan { Name = "刷怪" };
        // Units are keyed by owner and pet flag, so owner 42 gets a leader unit and a separate pet
        // unit.
        var leader = plan.GetOrCreateUnit(42, false, 1);
        plan.GetOrCreateUnit(42, true, 2);
        // Asking again for the same key returns the existing unit and moves it to slot 3.
        Assert.Same(leader, plan.GetOrCreateUnit(42, false, 3));
        Assert.Equal((2, 3), (plan.Units.Count, leader.Slot));

        // The copy keeps the plan Id but has its own unit objects, so changing its slot leaves the
        // leader at 3.
        var copy = AutoBattlePlanStore.DeepCopy(plan);
        copy.Units[0].Slot = 9;
        Assert.Equal((plan.Id, 3), (copy.Id, leader.Slot));

        // Plans is a static store; the plan is removed in finally so other tests do not see it.
        AutoBattlePlanStore.Plans.Add(plan);
        try
        {
            var request = new AutoBattleConfigSetRequestDto { Config = AutoBattlePlanStore.BuildServerConfigDto() };
            // The server DTO serializes with snake_case names such as owner_id and is_pet.
            var json = NetworkSerializer.SerializeToElement(request).GetProperty("config");
            var sent = json.GetProperty("plans").EnumerateArray().Single(p => p.GetProperty("id").GetString() == plan.Id);
            Assert.Equal("刷怪", sent.GetProperty("name").GetString());
            var units = sent.GetProperty("units").EnumerateArray().ToList();
            Assert.Equal(42, units[0].GetProperty("owner_id").GetInt64());
            Assert.Equal((3, true), (units[0].GetProperty("slot").GetInt32(), units[1].GetProperty("is_pet").GetBoolean()));
            // A unit created without actions is sent with a default attack command.
            Assert.Equal("attack", units[0].GetProperty("actions")[0].GetProperty("cmd").GetString());
        }
        finally
        {
            AutoBattlePlanStore.Plans.Remove(plan);
        }
    }

    [Fact]
    public void BattleResults_OnlyPlainWinsGoToTheBannerOthersOpenThePanel()
    {
        // A plain win has victory, settlement status 0, no flags and no exempt reason; it stays on
        // the banner, and so does null.
        static BattleSettlementSummaryDto Win() => new() { BattleId = "b1", IsVictory = true, SettlementStatus = 0 };
        Assert.False(OfficialSettlementNoticeBanner.ShouldDirectOpenPanel(Win()));
        Assert.False(OfficialSettlementNoticeBanner.ShouldDirectOpenPanel(null!));
        // Each entry differs from the plain win in one way: a loss, status 2, a revive prompt, the
        // dungeon category, the statue type, or one of two exempt reasons.
        var direct = new[]
        {
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = false },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, SettlementStatus = 2 },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, NeedsRevivePrompt = true },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, BattleType = OfficialSettlementNoticeBanner.BattleCategoryDungeon },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, BattleType = OfficialSettlementNoticeBanner.BattleTypeWuShenTanStatue },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, ExemptReason = "Story chapter 3" },
            new BattleSettlementSummaryDto { BattleId = "b1", IsVictory = true, ExemptReason = "副本首通" },
        };
        Assert.All(direct, s => Assert.True(OfficialSettlementNoticeBanner.ShouldDirectOpenPanel(s)));
        var daily = Win();
        daily.ExemptReason = "daily";
        // Not every exempt reason opens the panel: daily stays on the banner.
        Assert.False(OfficialSettlementNoticeBanner.ShouldDirectOpenPanel(daily));
    }

    [Fact]
    public void BattleFormation_SlotEffectsScaleWithLevelAndUnknownsHaveNone()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture fixes the decimal point in 11.5.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 天覆阵 slot 0 at level 20 gives 26% and -13%, 地载阵 slot 4 at level 10 gives 11.5%, and
            // 雷绝阵 slot 0 at level 0 still carries 15% and 10%.
            Assert.Equal("物伤/法伤/固伤+26% 速度-13%", BattleFormation.GetScaledSlotEffect("天覆阵", 0, 20));
            Assert.Equal("速度+11.5%", BattleFormation.GetScaledSlotEffect("地载阵", 4, 10));
            Assert.Equal("固伤+15% 宠伤+10%", BattleFormation.GetScaledSlotEffect("雷绝阵", 0, 0));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        // Unknown names, the empty name, and slots outside 0 to 4 all yield 无特效.
        Assert.All(new[] { ("普通", 0), ("镇妖关阵法", 0), ("", 0), ("乱阵", 0), ("天覆阵", 5), ("天覆阵", -1) },
            c => Assert.Equal("无特效", BattleFormation.GetScaledSlotEffect(c.Item1, c.Item2, 20)));
        // A null name falls back to 普通.
        Assert.Equal(("普通", "龙飞阵"), (BattleFormation.GetByName(null!).Name, BattleFormation.GetByName("龙飞阵").Name));
        // Every formation places 22 units a side and has an effect for each of its five slots.
        Assert.All(BattleFormation.All, f =>
        {
            Assert.Equal((22, 22, 5), (f.Ally.Length, f.Enemy.Length, f.SlotEffects.Length));
            // At level 20, no slot of any formation yields an empty string.
            for (var slot = 0; slot < 5; slot++) Assert.NotEmpty(BattleFormation.GetScaledSlotEffect(f.Name, slot, 20));
        });
    }
}
