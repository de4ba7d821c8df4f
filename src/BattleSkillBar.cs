/*
 * Shows a 5 by 6 icon grid for one of four command lists, each supplied through the SetActor
 * methods. Open picks which list is current, renders it and shows the panel. Hovering shows a
 * skill tooltip. Clicking hides the panel and hands the choice to BattleCommandPanel for
 * targeting, while right-click or Escape hides it and returns to command waiting. The shared
 * Instance is set in _Ready and cleared on exit only if it still points here.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.BattleProcess.Scene;

// 战斗技能界面 SkillBar — 与 BattleItemBar / BattleSummonBar 同级的战斗子面板
// 一个面板承载四类指令：skill 法术 / special 特技 / fabao 法宝 / lingbao 灵宝；Open(type) 切换内容，同类型再开即关闭
// 点选后关闭并让命令面板进入选目标；auto_submit_no_target 的技能直接提交
public partial class BattleSkillBar : BasePanel
{
    /// <summary>
    /// The grid has 30 slots, so a list longer than that shows only its first 30 entries.
    /// </summary>
    private const int GRID_COLS = 5;
    private const int GRID_ROWS = 6;
    private const int CELL = 50;
    private const int GAP = 1;
    private const float PAD = 12f;
    private const float TITLE_H = 28f;

    public static BattleSkillBar Instance { get; internal set; }

    protected override bool ShowTierBorder => false;

    /// <summary>当前显示的指令类型（skill / special / fabao / lingbao），未打开过为空。</summary>
    public string CurrentCmdType { get; private set; } = "";

    private IReadOnlyList<SkillSummaryData> _skills = Array.Empty<SkillSummaryData>();
    private IReadOnlyList<SkillSummaryData> _specials = Array.Empty<SkillSummaryData>();
    private IReadOnlyList<SkillSummaryData> _fabaos = Array.Empty<SkillSummaryData>();
    private IReadOnlyList<SkillSummaryData> _lingbaos = Array.Empty<SkillSummaryData>();
    private int _lingYuan;

    private OfficialItemGrid _grid;
    private OfficialRichText _title;

    public override void _Ready()
    {
        Instance = this;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        SetProcessInput(true);

        // Example: 5 columns of 50 plus 4 gaps of 1 give 254px, 6 rows give 305px, so with padding
        // and title the panel is 278 by 357.
        float gridW = GRID_COLS * CELL + (GRID_COLS - 1) * GAP;
        float gridH = GRID_ROWS * CELL + (GRID_ROWS - 1) * GAP;
        var size = OfficialSkinPresets.Vec(gridW + PAD * 2f, gridH + TITLE_H + PAD * 2f);
        CustomMinimumSize = size;
        Size = size;

        _title = OfficialModalHelper.CreateRichLabel(this, "SkillBarTitle", PAD, PAD * 0.5f, gridW, TITLE_H, "", 16, 1);
        _grid = OfficialSkinPresets.EnsureKitChild<OfficialItemGrid>(this, "SkillGrid", OfficialSkinPresets.ItemGridScenePath);
        OfficialSkinPresets.ApplyBox(_grid, PAD, PAD + TITLE_H, gridW, gridH);
        _grid.UseSkillSlotSkin = true;
        _grid.ShowEmptySlots = true;
        _grid.AllowSelection = false;
        _grid.SetGridShape(GRID_COLS, GRID_ROWS, CELL, GAP);
        _grid.SlotSelected += OnSlotClicked;
        // Right-clicking any slot, filled or empty, closes the panel and returns to command
        // waiting.
        _grid.SlotRightClicked += _ => CloseAndReturn();
        _grid.SlotHovered += OnSlotHovered;
        _grid.SlotHoverExited += _ => TooltipManager.Instance?.HideTooltip();

        // Starts hidden; Open is the only path here that makes it visible.
        Visible = false;
        GameLog.D("[BattleSkillBar] 战斗技能界面 · 5x6");
    }

    public override void _ExitTree()
    {
        TooltipManager.Instance?.HideTooltip();
        // Only clears the shared reference if no other instance has replaced it.
        if (Instance == this)
            Instance = null;
        base._ExitTree();
    }

    // ==================== 数据注入 ====================

    public void SetActorSkills(IReadOnlyList<SkillSummaryData> skills) { _skills = skills ?? Array.Empty<SkillSummaryData>(); RenderIfShowing("skill"); }
    public void SetActorSpecials(IReadOnlyList<SkillSummaryData> specials) { _specials = specials ?? Array.Empty<SkillSummaryData>(); RenderIfShowing("special"); }
    public void SetActorFabaos(IReadOnlyList<SkillSummaryData> fabaos) { _fabaos = fabaos ?? Array.Empty<SkillSummaryData>(); RenderIfShowing("fabao"); }

    /// <summary>
    /// Each setter replaces its list, turning null into empty, and redraws only when that list is
    /// on screen; hidden lists are drawn on the next Open.
    /// </summary>
    public void SetActorLingBaos(IReadOnlyList<SkillSummaryData> lingbaos, int lingYuan)
    {
        _lingbaos = lingbaos ?? Array.Empty<SkillSummaryData>();
        _lingYuan = lingYuan;
        RenderIfShowing("lingbao");
    }

    /// <summary>
    /// Unknown or empty types fall back to the skill list, so before any Open the empty
    /// CurrentCmdType reads skills.
    /// </summary>
    private IReadOnlyList<SkillSummaryData> ListFor(string type) => type switch
    {
        "special" => _specials,
        "fabao" => _fabaos,
        "lingbao" => _lingbaos,
        _ => _skills,
    };

    private IReadOnlyList<SkillSummaryData> Current => ListFor(CurrentCmdType);

    /// <summary>当前列表第 index 格的技能 id；越界为 null。</summary>
    public string GetMvpSkillIdAt(int index)
    {
        var list = Current;
        return index >= 0 && index < list.Count ? list[index].Id : null;
    }

    /// <summary>当前列表第 index 格技能的目标阵营（"敌方" / "友方" …）；越界为 null。</summary>
    public string GetMvpSkillTargetSide(int index)
    {
        var list = Current;
        return index >= 0 && index < list.Count ? list[index].TargetSide : null;
    }

    /// <summary>第 index 格的全局矩形（新手引导定位用）。</summary>
    public bool TryGetSkillSlotRect(int index, out Rect2 rect)
    {
        rect = default;
        // Fails when the grid isn't built, the slot is missing, or the slot isn't visible, for
        // example while the panel is hidden.
        var slot = _grid?.GetSlot(index);
        if (slot == null || !slot.IsVisibleInTree()) return false;
        rect = new Rect2(slot.GlobalPosition, slot.Size);
        return true;
    }

    // ==================== 开关 ====================

    /// <summary>打开 type 类指令列表；已以同类型打开时关闭。</summary>
    public void Open(string type)
    {
        // A second Open with the same type while visible closes and returns; a different type just
        // swaps content.
        if (Visible && CurrentCmdType == type)
        {
            CloseAndReturn();
            return;
        }
        // A null type becomes skill, and content is rendered and laid out before the panel is
        // shown.
        CurrentCmdType = type ?? "skill";
        Render();
        Relayout();
        Visible = true;
    }

    public void CloseAndReturn()
    {
        // Does nothing when hidden, so a panel already hidden by a click doesn't send a second
        // return-to-waiting on Escape.
        if (!Visible) return;
        TooltipManager.Instance?.HideTooltip();
        Visible = false;
        BattleCommandPanel.Instance?.ReturnToWaitingCmd();
    }

    public override void _Input(InputEvent ev)
    {
        base._Input(ev);
        if (!IsVisibleInTree()) return;
        // Only the initial press counts, not key repeat, and the event is marked handled so other
        // handlers skip it.
        if (ev is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            CloseAndReturn(); GetViewport().SetInputAsHandled();
        }
    }

    // ==================== 渲染 ====================

    private void RenderIfShowing(string type)
    {
        if (Visible && CurrentCmdType == type) Render();
    }

    private static string TitleFor(string type) => type switch
    {
        "special" => "特技",
        "fabao" => "法宝",
        "lingbao" => "灵宝",
        _ => "法术",
    };

    private static string DisplayName(SkillSummaryData s)
    {
        // Numeric ids resolve to an encyclopedia name when one exists; anything else shows the raw
        // id.
        if (int.TryParse(s.Id, out var id) && SkillEncyclopediaSource.TryGetImplementedDisplayById(id, out var name, out _)
            && !string.IsNullOrEmpty(name))
            return name;
        return s.Id;
    }

    private void Render()
    {
        if (_grid == null) return;
        var list = Current;
        string caption = TitleFor(CurrentCmdType);
        // The lingbao title also shows the current _lingYuan value.
        if (CurrentCmdType == "lingbao") caption += $"  灵元 {_lingYuan}";
        _title?.SetContent(caption);
        for (int i = 0; i < GRID_COLS * GRID_ROWS; i++)
        {
            var slot = _grid.GetSlot(i);
            if (slot == null) continue;
            if (i >= list.Count)
            {
                // Clears slots past the list end so icons from a previously shown list don't
                // remain.
                slot.SetRuntimeTexture(null);
                continue;
            }
            var summary = list[i];
            string name = DisplayName(summary);
            string key = SkillEncyclopediaSource.IconKeyForId(summary.Id, name);
            OfficialItemSlot captured = slot;
            // The icon key falls back to the display name when the encyclopedia gives none.
            OfficialSkillIconLoader.BindNode(slot, string.IsNullOrEmpty(key) ? name : key, tex => captured.SetRuntimeTexture(tex, 3f));
        }
    }

    private void OnSlotHovered(int index)
    {
        var list = Current;
        var slot = _grid?.GetSlot(index);
        if (index < 0 || index >= list.Count || slot == null) return;
        var summary = list[index];
        string name = DisplayName(summary);
        // A non-numeric id leaves id at 0, which is still passed to the tooltip builders.
        int.TryParse(summary.Id, out var id);
        TooltipManager.Instance?.Show(
            ItemTooltipFactory.SkillContent(name, SkillEncyclopediaSource.TooltipBodyForId(id, name), id),
            new Rect2(slot.GlobalPosition, slot.Size));
    }

    private void OnSlotClicked(int index)
    {
        var list = Current;
        if (index < 0 || index >= list.Count) return;
        var summary = list[index];
        TooltipManager.Instance?.HideTooltip();
        // Hidden directly rather than through CloseAndReturn, so no return-to-waiting is sent
        // before target selection starts.
        Visible = false;
        var panel = BattleCommandPanel.Instance;
        // Without a command panel the click only hides this panel.
        if (panel == null) return;
        GameLog.D($"[BattleSkillBar] 选择 {CurrentCmdType}: {summary.Id} · side={summary.TargetSide} kind={summary.UiInteractionKind}");
        // Target waiting is entered first, so the auto-submit below has an open selection to
        // submit with a null target.
        panel.EnterWaitTarget(CurrentCmdType, summary.Id);
        // 无需选目标的技能直接提交
        if (summary.UiInteractionKind == "auto_submit_no_target")
            panel.OnTargetClicked(null);
    }
}
