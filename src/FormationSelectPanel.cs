/*
 * A Godot window that mounts a prebuilt whole-window scene, moves its nodes into a fixed 580×440
 * layout, and lets the player preview and confirm a party formation. BuildOfficial runs once from
 * _Ready. It places the formation toggle buttons, the diagram background, five slot avatars with
 * number labels, three text labels and the confirm button, and wires their events to change
 * _selected or _slot and then call RefreshPreview. RefreshPreview reads the store's current and
 * learned formations. It relabels the buttons, moves the avatars to the chosen formation's ally
 * coordinates scaled into _diagram, and fills the text labels. Refresh runs when the store's
 * PartyFormation changes and resets the preview to the stored formation, and confirming goes
 * through the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic;

/// <summary>
/// 阵法选择整窗（580×440）
///   上左：阵法按钮（三列，显示等级 / 锁定）；上右：阵法说明
///   中：站位图（5 格人物位，按所选阵法定位，悬停显示该位效果）
///   底部：成员效果 / 当前阵法 / 确定。未习得的阵法不可确定。
/// </summary>
public partial class FormationSelectPanel : DataBoundPanel, IPanelView<FormationSelectViewModel>
{
    public const int WINDOW_ID = 32;
    public const int PANEL_W = 580, PANEL_H = 440;
    private const string WholeScenePath = "res://client/scenes/ui/official_compiled/whole-ui-102e97bf2be19a68a6c7bafbb3d46020.tscn";

    /// <summary>
    /// The formation being previewed. It can differ from the store's current formation until
    /// confirm succeeds, and Refresh overwrites it with the stored value.
    /// </summary>
    private string _selected = "普通";
    /// <summary>
    /// Zero-based slot index from 0 to 4, shown to the player as 1 to 5.
    /// </summary>
    private int _slot;
    private FormationSelectViewModel? _vm;
    private OfficialWholeUiHost? _host;
    /// <summary>
    /// Panel-space rectangle spanned by the scene's five avatar positions, shifted by the same
    /// amount as the diagram background. RefreshPreview maps each formation's ally coordinates into
    /// it.
    /// </summary>
    private Rect2 _diagram;
    /// <summary>
    /// Offset of each number label from its avatar, captured before any avatar is moved so the
    /// label can follow it. The offset stays zero when either node is missing.
    /// </summary>
    private readonly Vector2[] _numOffsets = new Vector2[5];
    private string[] _formationNames = Array.Empty<string>();
    /// <summary>
    /// Index i holds scene node ButtonLine{i} and shows _formationNames[i]. An entry stays null if
    /// the scene lacks that node, and RefreshPreview skips nulls.
    /// </summary>
    private readonly OfficialButton[] _lineButtons = new OfficialButton[11];

    /// <summary>
    /// 各阵法效果说明（效果, 提示）。
    /// </summary>
    private static readonly Dictionary<string, (string Effect, string Tip)> DESC = new()
    {
        ["普通"]   = ("无阵法加成", "默认站位 · 无特殊效果。"),
        ["天覆阵"] = ("全员三伤+20%，速度-10%", "暴力输出首选，降速换全队高伤害。"),
        ["地载阵"] = ("1/3/4号位双防+15%，2号位三伤+15%，5号位速度+10%", "纯防御反打阵型，前排抗压护航输出。"),
        ["风扬阵"] = ("1号位三伤+20%，2/3号位三伤+10%，4/5号位速度+10%", "攻速兼备，队长与两翼高伤，阵尾抢速。"),
        ["云垂阵"] = ("1双防+20%/三伤+10%/速-15%，2双防+10%，3三伤+20%，4/5速+10%", "防反兼顾核爆，1号抗压、3号主输出。"),
        ["龙飞阵"] = ("1法防+20%，2物防+20%，3法伤+30%/速-30%，4速+15%，5物伤+20%", "全能通用阵法，各系均有专属增益位。"),
        ["虎翼阵"] = ("1号位三伤+25%，2/3号位双防+10%，4/5号位三伤+10%", "暴力点杀阵，1号高爆发配两翼稳固防御。"),
        ["鸟翔阵"] = ("1号位速度+20%，2/3号位速度+10%，4/5号位速度+15%", "全队抢速阵型，高速封印与先手核心。"),
        ["蛇蟠阵"] = ("1法防+20%，2/3抗封+15%，4/5三伤+15%", "抗封法防专精，前排防控制后排稳输出。"),
        ["鹰啸阵"] = ("1防御+5%，2/3速度+15%，4物伤+20%，5法伤+15%", "高速攻防阵，两翼抢先手后排双核输出。"),
        ["雷绝阵"] = ("全员宠伤+10%，1固伤+15%，2/3速+5%，4双防+10%/物伤+15%，5双防+10%/法伤+15%", "固伤与召唤兽专精，全队宝宝伤+10%。"),
    };

    public FormationSelectViewModel? ViewModel => _vm;

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PANEL_W, PANEL_H);

    protected override bool ShowTierBorder => false;

    protected override bool ShowTierBackground => false;

    protected override StoreField[] DependsOn => new[] { StoreField.PartyFormation };

    public void BindViewModel(FormationSelectViewModel vm)
    {
        // The previous view model is disposed on rebinding. A model bound before _Ready is kept,
        // because _Ready only creates one when none is set.
        _vm?.Dispose();
        _vm = vm;
    }

    public override void _Ready()
    {
        WindowId = WINDOW_ID; Tier = ContainerTier.T1_Core; IsDraggable = IsCloseable = true;
        base._Ready();
        // Fallback model when nothing was bound, so OnConfirmAsync and RefreshPreview have a model
        // to read IsBusy from.
        _vm ??= new FormationSelectViewModel(null);
        BuildOfficial();
    }

    private void BuildOfficial()
    {
        // Field lookups below return nullable nodes, so each node is null-checked and skipped if
        // the scene lacks it.
        _host = OfficialWholeUiHost.Mount(this, WholeScenePath, "TranslatedWindowBackground");
        _host.HideNodes("ButtonQuestion");
        Vector2 panelSize = OfficialSkinPresets.Vec(PANEL_W, PANEL_H);
        CustomMinimumSize = Size = panelSize;
        OfficialSkinPresets.ApplyBox(_host.Dialog, 0, 0, PANEL_W, PANEL_H);
        OfficialNineSlice? background = _host.Field<OfficialNineSlice>("TranslatedWindowBackground");
        if (background != null) { OfficialSkinPresets.ApplyBox(background, 0, 0, PANEL_W, PANEL_H); background.RefreshVisual(); }
        OfficialNineSlice? header = _host.Field<OfficialNineSlice>("SourceDialogHeader");
        if (header != null) { OfficialSkinPresets.ApplyBox(header, 0, 0, PANEL_W, 31); header.RefreshVisual(); }
        OfficialNineSlice? titlePlate = _host.Field<OfficialNineSlice>("SourceDialogTitlePlate");
        if (titlePlate != null)
        {
            // When the scene reports a zero size, 216×27 is used instead and the plate is centred,
            // for example at x = (580 - 216) / 2 = 182.
            float plateWidth = titlePlate.Size.X > 0 ? titlePlate.Size.X : 216;
            float plateHeight = titlePlate.Size.Y > 0 ? titlePlate.Size.Y : 27;
            OfficialSkinPresets.ApplyBox(titlePlate, (PANEL_W - plateWidth) / 2, 0, plateWidth, plateHeight);
            titlePlate.RefreshVisual();
        }
        OfficialRichText? title = _host.Field<OfficialRichText>("SourceDialogTitleText");
        if (title != null) { float titleInset = 40; OfficialSkinPresets.ApplyBox(title, titleInset, 3, PANEL_W - titleInset * 2, 26); title.RefreshText(); }
        OfficialButton? close = _host.Field<OfficialButton>("SourceDialogClose");
        // An x of 554 plus a width of 18 ends at 572, leaving 8 pixels to the right edge.
        if (close != null) { float closeSize = 18; OfficialSkinPresets.ApplyBox(close, 554, 6, closeSize, closeSize); }

        // Names keep the order of BattleFormation.All, drop one named entry and are capped at the
        // 11 buttons, so index i always has a button slot.
        _formationNames = BattleFormation.All
            .Where(x => x.Name != "镇妖关阵法")
            .Select(x => x.Name)
            .Take(_lineButtons.Length)
            .ToArray();

        const float labelX = 14, firstY = 38, buttonWidth = 98, rowHeight = 27, gap = 6, rowGap = 4;
        for (int i = 0; i < _lineButtons.Length; i++)
        {
            OfficialButton? source = _host.Field<OfficialButton>($"ButtonLine{i}");
            if (source == null) continue;
            _lineButtons[i] = source;
            // Buttons beyond the available names are hidden, and RefreshPreview's loop never
            // reaches them.
            if (i >= _formationNames.Length) { source.Visible = false; continue; }
            // Three-column grid. For example, i = 7 gives col 1 and row 2, so x = 14 + 1 × 104 =
            // 118 and y = 38 + 2 × 31 = 100.
            int col = i % 3, row = i / 3;
            OfficialSkinPresets.ApplyBox(source, labelX + col * (buttonWidth + gap), firstY + row * (rowHeight + rowGap), buttonWidth, rowHeight);
            string fName = _formationNames[i];
            source.CheckMode = OfficialButton.ToggleMode.ButtonPressed;
            source.SelectionGroup = "official_formation_lines";
            source.ClipCaption = true;
            source.ColorRgb = 0xFFFFFF;
            source.ColorCheckRgb = 0xFFD966;
            source.EdgeColorRgb = 0x5C3A1E;
            source.EdgeColorCheckRgb = 0x5C3A1E;
            source.EdgeLen = 1;
            // fName is a per-iteration copy, so each handler keeps its own formation name instead
            // of the last one.
            source.Activated += () => { _selected = fName; RefreshPreview(); };
        }

        Vector2 diagramOffset = Vector2.Zero;
        OfficialNineSlice? diagramBg = _host.Field<OfficialNineSlice>("ImageImage1");
        if (diagramBg != null)
        {
            float diagramWidth = diagramBg.Size.X > 0 ? diagramBg.Size.X : 449;
            float diagramHeight = diagramBg.Size.Y > 0 ? diagramBg.Size.Y : 209;
            // With the 449-pixel default width, (580 - 449) / 2 = 65.5 rounds to 66.
            float diagramLeft = Mathf.Round((PANEL_W - diagramWidth) / 2);
            // 38 + 31 × 4 + 6 = 168, which sits just below the four button rows that 11 buttons
            // need.
            float diagramTop = firstY + (rowHeight + rowGap) * 4 + 6;
            // How far the background moved from its scene position. It is added to the avatar
            // bounds below so the slots move with the diagram.
            diagramOffset = OfficialSkinPresets.Vec(diagramLeft, diagramTop) - diagramBg.Position;
            OfficialSkinPresets.ApplyBox(diagramBg, diagramLeft, diagramTop, diagramWidth, diagramHeight);
            diagramBg.RefreshVisual(); diagramBg.MouseFilter = Control.MouseFilterEnum.Pass;
            // Hovering shows the selected formation's name, effect and tip. Formations missing
            // from DESC get no tooltip.
            diagramBg.MouseEntered += () => { if (DESC.TryGetValue(_selected, out var tuple)) TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(new[] { _selected, tuple.Item1, tuple.Item2 }, new[] { ClassicColorRules.INFO, ClassicColorRules.SUCCESS, ClassicColorRules.WHITE }), diagramBg.GetGlobalRect()); };
            diagramBg.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        }

        // A missing avatar node counts as Vector2.Zero here, which pulls the minimum bounds toward
        // the origin.
        Vector2[] allyPositions = Enumerable.Range(0, 5)
            .Select(i => _host.Field<Control>($"ButtonPerson{i}")?.Position ?? Vector2.Zero)
            .ToArray();
        float left = allyPositions.Min(p => p.X), top = allyPositions.Min(p => p.Y);
        // Width and height are at least 1, so the division in RefreshPreview never divides by
        // zero.
        float width = Mathf.Max(1, allyPositions.Max(p => p.X) - left), height = Mathf.Max(1, allyPositions.Max(p => p.Y) - top);
        _diagram = new Rect2(OfficialSkinPresets.Vec(left, top) + diagramOffset, OfficialSkinPresets.Vec(width, height));
        for (int i = 0; i < 5; i++)
        {
            int slot = i;
            OfficialButton? avatar = _host.Field<OfficialButton>($"ButtonPerson{i}");
            OfficialRichText? numberSource = _host.Field<OfficialRichText>($"RichLabelNum{i}");
            if (avatar != null && numberSource != null)
            {
                // Captured while the avatar still has its scene position, before RefreshPreview
                // moves it.
                _numOffsets[i] = numberSource.Position - avatar.Position;
                numberSource.SetContent($"{slot + 1}");
                numberSource.MouseFilter = Control.MouseFilterEnum.Ignore;
            }
            if (avatar == null) continue;
            // Clicking a slot picks which slot the member label describes.
            avatar.Activated += () => { _slot = slot; RefreshPreview(); };
            avatar.MouseEntered += () =>
            {
                // An unlearned formation is previewed at level 10. Level 20 or higher is labelled
                // with the +30% bonus.
                int? level = AccountFormationHelper.GetLevel(ClientStore.Instance?.LearnedFormations, _selected);
                int scaledLevel = level ?? 10;
                string effect = BattleFormation.GetScaledSlotEffect(_selected, slot, scaledLevel);
                string levelText = level == null ? "未习得（Lv.10预览）" : scaledLevel >= 20 ? $"Lv.{scaledLevel}/20 (+30%)" : $"Lv.{scaledLevel}/20";
                TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(new[] { $"{slot + 1}号位置 · {levelText}", effect }, new[] { ClassicColorRules.INFO, ClassicColorRules.WHITE }), avatar.GetGlobalRect());
            };
            avatar.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        }

        OfficialRichText? desc = _host.Field<OfficialRichText>("RichLabelDesc");
        if (desc != null)
        {
            // descX = 14 + 104 × 3 + 4 = 330 and width = 580 - 330 - 14 = 236, filling the space
            // right of the button grid.
            float descX = labelX + (buttonWidth + gap) * 3 + 4, descWidth = 580 - descX - labelX, descHeight = 136;
            OfficialSkinPresets.ApplyBox(desc, descX, firstY, descWidth, descHeight);
            desc.BoundHeight = 0; desc.FontSize = 16; desc.DefaultColorRgb = 0xFFFFFF; desc.EdgeColorRgb = 0x5C3A1E; desc.EdgeLen = 1;
            desc.RefreshText();
        }

        const float bottomY = 404, bottomSideMargin = 18;
        const float confirmButtonW = 104;
        OfficialRichText? memberRich = _host.Field<OfficialRichText>("RichLabelMember");
        if (memberRich != null)
        {
            float memberWidth = 210;
            float memberHeight = 58;
            // x = 580 - 14 - 210 = 356 and y = 404 - 58 - 6 = 340, so the label ends 6 pixels
            // above the bottom line.
            float memberX = PANEL_W - labelX - memberWidth;
            float memberY = bottomY - memberHeight - 6;
            OfficialSkinPresets.ApplyBox(memberRich, memberX, memberY, memberWidth, memberHeight);
            memberRich.BoundHeight = 0; memberRich.FontSize = 16; memberRich.DefaultColorRgb = 0xFFFFFF; memberRich.EdgeColorRgb = 0x5C3A1E; memberRich.EdgeLen = 1;
            memberRich.RefreshText();
        }
        OfficialRichText? restrain = _host.Field<OfficialRichText>("RichLabelRestraint");
        if (restrain != null)
        {
            restrain.Visible = true;
            // The line is 580 - 18 - 14 = 548 wide at y 404 and ends at 430, inside the 440-high
            // panel.
            float restrainWidth = PANEL_W - bottomSideMargin - labelX;
            OfficialSkinPresets.ApplyBox(restrain, bottomSideMargin, bottomY, restrainWidth, 26);
            restrain.FontSize = 16; restrain.SingleLine = true; restrain.BoundHeight = 26.0f; restrain.VerticalBoundAlign = OfficialRichText.VerticalAlign.Center;
            restrain.DefaultColorRgb = 0xFFFFFF; restrain.EdgeColorRgb = 0x5C3A1E; restrain.EdgeLen = 1;
            restrain.RefreshText();
        }
        OfficialButton? confirm = _host.Field<OfficialButton>("ButtonOK");
        if (confirm != null)
        {
            // y = 404 - 38 = 366, so the 28-high button ends 10 pixels above the bottom line.
            float confirmY = bottomY - 28 - 10;
            OfficialSkinPresets.ApplyBox(confirm, bottomSideMargin, confirmY, confirmButtonW, 28);
            // Enabled here only as a starting value. RefreshPreview sets the real state from busy
            // and learned status.
            confirm.IsDisabled = false; confirm.FontSize = 16; confirm.ColorRgb = 0xFFFFFF; confirm.EdgeColorRgb = 0x5C3A1E; confirm.EdgeLen = 1;
            confirm.Activated += () => OnConfirmAsync();
        }

        // Runs after _host exists, so Refresh's RefreshPreview call fills the labels and places
        // the avatars on first show.
        Refresh(); Relayout();
        GameLog.I($"[OfficialFormation] whole-ui=102e97bf2be19a68a6c7bafbb3d46020 ({PANEL_W}x{PANEL_H}) mounted");
    }

    // ===== Store 驱动刷新 =====
    protected override void Refresh()
    {
        // Any unconfirmed preview is discarded. Before BuildOfficial, only the field is set,
        // because RefreshPreview needs _host.
        _selected = ClientStore.Instance?.PartyFormation ?? "普通";
        if (_host != null) RefreshPreview();
    }

    private void RefreshPreview()
    {
        if (_host == null) return;
        // current is what the store has applied, while _selected is only being previewed. Both are
        // compared below.
        string current = ClientStore.Instance?.PartyFormation ?? "普通";
        var learned = ClientStore.Instance?.LearnedFormations;
        for (int i = 0; i < _formationNames.Length && i < _lineButtons.Length; i++)
        {
            OfficialButton? button = _lineButtons[i];
            if (button == null) continue;
            string name = _formationNames[i];
            int? level = AccountFormationHelper.GetLevel(learned, name);
            bool isLearned = level != null;
            bool isCurrent = name == current;
            string lvtext;
            // Captions drop a trailing 阵 and put ✓ before the current formation. For example, 天覆阵
            // unlearned gives 天覆·锁, level 12 not current gives 天覆 Lv.12, and level 20 current
            // gives ✓天覆20★.
            if (name == "普通") lvtext = isCurrent ? "✓普通" : "普通";
            else if (!isLearned) lvtext = (name.EndsWith("阵", StringComparison.Ordinal) ? name[..^1] : name) + "·锁";
            else if (level!.Value >= 20) lvtext = isCurrent ? "✓" + (name.EndsWith("阵", StringComparison.Ordinal) ? name[..^1] : name) + "20★" : (name.EndsWith("阵", StringComparison.Ordinal) ? name[..^1] : name) + " 20★";
            else lvtext = isCurrent ? "✓" + (name.EndsWith("阵", StringComparison.Ordinal) ? name[..^1] : name) + "Lv." + level : (name.EndsWith("阵", StringComparison.Ordinal) ? name[..^1] : name) + " Lv." + level;
            button.CaptionText = lvtext;
            // Unlearned formations use greyed normal and checked colours.
            button.ColorRgb = isLearned ? 0xFFFFFF : 0x8A847C;
            button.ColorCheckRgb = isLearned ? 0xFFD966 : 0x9AA4B2;
            // The highlight follows the previewed formation, not the store's current one.
            button.SetSelectedState(name == _selected);
        }

        BattleFormation.FormationData f = BattleFormation.GetByName(_selected);
        // The first formation's first five ally points give one fixed reference frame. Every
        // formation is mapped through the same origin and span, so different formations keep their
        // relative placement.
        Vector2[] allyPositions = BattleFormation.All[0].Ally.Take(5).ToArray();
        float left = allyPositions.Min(p => p.X), top = allyPositions.Min(p => p.Y);
        Vector2 origin = OfficialSkinPresets.Vec(left, top);
        Vector2 span = OfficialSkinPresets.Vec(Mathf.Max(1, allyPositions.Max(p => p.X) - left), Mathf.Max(1, allyPositions.Max(p => p.Y) - top));
        for (int i = 0; i < 5; i++)
        {
            Control? avatar = _host.Field<Control>($"ButtonPerson{i}");
            Control? number = _host.Field<Control>($"RichLabelNum{i}");
            if (avatar == null) continue;
            // A point equal to origin maps to _diagram.Position, and one at origin + span maps to
            // the far corner. f.Ally must hold at least five points.
            avatar.Position = _diagram.Position + (f.Ally[i] - origin) / span * _diagram.Size;
            if (number != null) number.Position = avatar.Position + _numOffsets[i];
        }

        int? selectedLevel = AccountFormationHelper.GetLevel(learned, _selected);
        bool playerLearned = selectedLevel != null;
        int scaledLevel = selectedLevel ?? 10;
        if (DESC.TryGetValue(_selected, out var tuple))
        {
            // Unlearned formations use level 10 for the percentage, matching the preview text.
            int pct = (int)Math.Round(AccountFormationHelper.ScaleForLevel(scaledLevel) * 100);
            // 普通 shows a default tag, unlearned formations show a not-learned tag, levels below 20
            // show the level and percentage, and 20 or above shows max level.
            string lvLine = _selected == "普通" ? "#W[默认]" : !playerLearned ? "#R[未习得·需鬼谷子]" : scaledLevel < 20 ? $"#W[Lv.{scaledLevel}/20·{pct}%]" : $"#W[Lv.{scaledLevel}·满级130%]";
            string effect = playerLearned ? tuple.Item1 : tuple.Item1 + "（10级预览）";
            _host.SetRichText("RichLabelDesc", $"#Y{_selected} {lvLine}#r#G{effect}");
        }
        string eff = BattleFormation.GetScaledSlotEffect(_selected, _slot, scaledLevel);
        string slotLevel = _selected == "普通" ? "" : !playerLearned ? "未学·10级预览" : scaledLevel < 20 ? $"{scaledLevel}级" : $"{scaledLevel}级 +30%";
        string slotName = string.IsNullOrEmpty(slotLevel) ? $"{_slot + 1}号位" : $"{_slot + 1}号位({slotLevel})";
        _host.SetRichText("RichLabelMember", $"#Y{slotName}#r#G{eff}");
        // When the current formation is not in the learned list, its level reads as 0, shown as
        // Lv.0/20.
        int currentLevel = AccountFormationHelper.GetLevel(learned, current) ?? 0;
        string curLv = current == "普通" ? "" : currentLevel < 20 ? $" Lv.{currentLevel}/20" : $" Lv.{currentLevel}(+30%)";
        _host.SetRichText("RichLabelRestraint", $"#W当前阵法：#Y{current}{curLv} #W（满5人进战生效）");

        OfficialButton? confirmButton = _host.Field<OfficialButton>("ButtonOK");
        // Confirm is disabled while the view model is busy or when the previewed formation is not
        // learned.
        if (confirmButton != null) confirmButton.IsDisabled = (_vm?.IsBusy.Value ?? false) || !playerLearned;
        GameLog.D($"[OfficialFormation] preview={_selected} lv={(selectedLevel?.ToString() ?? "unlearned")} slot={_slot + 1}");
    }

    private async Task OnConfirmAsync()
    {
        // These guards repeat the button's disabled rules and also reject confirming the formation
        // that is already active, giving a warning message.
        if (_vm == null || _vm.IsBusy.Value) return;
        if (!AccountFormationHelper.IsLearned(ClientStore.Instance?.LearnedFormations, _selected))
        { Feedback.Emit(FeedbackEvent.Warning, "阵法", $"尚未习得【{_selected}】，请先使用道具「鬼谷子」学习"); return; }
        string current = ClientStore.Instance?.PartyFormation ?? "普通";
        if (_selected == current) { Feedback.Emit(FeedbackEvent.Warning, "阵法", $"已是 {current}"); return; }
        RefreshPreview();
        var (ok, _) = await _vm.TrySetFormationAsync(_selected);
        // On success, Refresh resets the preview to the new stored formation. On failure, the
        // player's selection is kept and only redrawn.
        if (ok) Refresh(); else RefreshPreview();
    }

    public override void Relayout()
    {
        Vector2 panelSize = OfficialSkinPresets.Vec(PANEL_W, PANEL_H);
        // Can run before BuildOfficial, because the host is null-checked.
        if (_host != null) OfficialSkinPresets.ApplyBox(_host.Dialog, 0, 0, PANEL_W, PANEL_H);
        CustomMinimumSize = Size = panelSize;
        SyncBackgroundNow();
    }

    public override void OnClosed() { base.OnClosed(); TooltipManager.Instance?.HideTooltip(); }

    public override void _ExitTree()
    {
        // Hides any tooltip opened by this panel's hover handlers, then releases the host and the
        // view model.
        TooltipManager.Instance?.HideTooltip();
        _host?.Dispose(); _host = null;
        _vm?.Dispose();
        base._ExitTree();
    }
}
