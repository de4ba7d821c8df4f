/*
 * Builds the test-entry window: a vertical tab bar on the left, a scrolled content column on the
 * right paired with a kit scroll bar, and a footer hint, then fills the column for the selected
 * tab. RenderGrid empties the column and mounts either a dedicated form or the selected tab's
 * entries as a button grid, and every tab change reruns it. The native ScrollContainer and the kit
 * bar are kept in step both ways, with _syncingBar stopping the echo between them. The remaining
 * methods open confirm dialogs, the director stage window and a grant-character modal that send
 * requests through ICharacterService.
 */
using System;
using System.Linq;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>测试入口面板：窗口骨架（左侧分组页签 + 右侧滚动内容区）与各分组内容的渲染。</summary>
public partial class TestEntryPanel
{
    /// <summary>
    /// Used both as the entry button's requested height and as its minimum height in
    /// AddEntryButton.
    /// </summary>
    private const float GridBtnHeight = 32f;

    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(this, PanelWidth, PanelHeight, "测试入口", OnCloseRequested, out _titleLabel);

        // FindIndex gives -1 when _curTab matches no tab key; clamping to 0 preselects the first
        // tab instead.
        int initial = Math.Max(0, Array.FindIndex(TabDefs, t => t.Item1 == _curTab));
        (_mainNavTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
            TabDefs.Select(t => t.Item2).ToArray(), vertical: true,
            onChange: idx =>
            {
                // Indexes outside TabDefs are ignored, leaving the current tab and its content
                // unchanged.
                if (idx < 0 || idx >= TabDefs.Length) return;
                // The tab key is stored before RenderGrid runs, because RenderGrid reads _curTab
                // to choose the content.
                _curTab = TabDefs[idx].Item1;
                RenderGrid();
            },
            initialIndex: initial, btnW: LeftNavBtnWidth, btnH: 30f, gap: 4);
        _mainNavTabs.Position = OfficialSkinPresets.Vec(OuterPadX + 6f, ChromeTopY + InsetPad);
        AddChild(_mainNavTabs);

        _contentInset = OfficialModalHelper.CreateDarkInset(this, "ContentInset", ContentLeftX, ChromeTopY, ContentWidth, BodyHeight);

        // The visible scroll height is the body height less the inset padding above and below.
        float viewH = BodyHeight - InsetPad * 2f;
        // Only vertical scrolling is allowed; MouseFilter Pass lets unhandled mouse events
        // continue on to parent controls.
        _scroll = new ScrollContainer
        {
            Name = "EntryScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            // 原生竖条不画，由官方滚动条同步显示
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            MouseFilter = MouseFilterEnum.Pass,
        };
        // 空 stylebox 去掉 ScrollContainer 默认底板，底色由 ContentInset 提供
        var scrollTheme = new Theme();
        scrollTheme.SetStylebox("panel", "ScrollContainer", new StyleBoxEmpty());
        _scroll.Theme = scrollTheme;
        OfficialSkinPresets.ApplyBox(_scroll, ContentLeftX + InsetPad, ChromeTopY + ScrollTopNormal, ScrollViewWidth, viewH);
        AddChild(_scroll);
        // The box's minimum width equals the view width, so content spans the viewport while its
        // height grows with its children and sets the scroll range.
        _scrollBox = MakeVBox(8);
        _scrollBox.Name = "EntryScrollBox";
        _scrollBox.CustomMinimumSize = OfficialSkinPresets.Vec(ScrollViewWidth, 0f);
        _scroll.AddChild(_scrollBox);

        _scrollBar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(this, "EntryScrollBar",
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn");
        // The kit bar sits 6 units to the right of the scroll view and shares its top and height.
        OfficialModalHelper.ConfigureVerticalScrollBar(_scrollBar,
            ContentLeftX + InsetPad + ScrollViewWidth + 6f, ChromeTopY + ScrollTopNormal, viewH, ScrollBarWidth);
        // Dragging the kit bar scrolls the content; the opposite direction is wired just below.
        _scrollBar.RatioChanged += OnScrollBarRatioChanged;
        var v = _scroll.GetVScrollBar();
        // ValueChanged fires when the content is scrolled, Changed when the range or page size
        // changes, for example after a rebuild; both refresh the kit bar.
        v.ValueChanged += _ => SyncScrollBarVisual();
        v.Changed += SyncScrollBarVisual;

        // The hint hugs the bottom edge, using OuterPadX as the bottom margin as well as the side
        // margins.
        var hint = OfficialModalHelper.CreateRichLabel(this, "FooterHint", OuterPadX, PanelHeight - OuterPadX - FooterHintH,
            PanelWidth - OuterPadX * 2f, FooterHintH, "F2 开关本面板 · 悬停入口看说明 · 写操作均由服务端权威处理", 14, 0, true, 0xC3BFDB, 1);
        // Ignore keeps the hint from taking mouse events away from the controls beneath it.
        hint.MouseFilter = MouseFilterEnum.Ignore;

        // Draws the initially selected tab once the scroll column exists.
        RenderGrid();
    }

    /// <summary>按当前分组重建内容区：入口分组铺按钮网格，表单分组挂对应表单。</summary>
    private void RenderGrid()
    {
        // Returns when called before BuildLayout or after the box was freed, since there is
        // nowhere to render.
        if (_scrollBox == null || !GodotObject.IsInstanceValid(_scrollBox)) return;
        foreach (var child in _scrollBox.GetChildren())
        {
            // Removing detaches the old content at once so it is not laid out next to the new
            // content; QueueFree then deletes it at the end of the frame.
            _scrollBox.RemoveChild(child);
            child.QueueFree();
        }
        // Only entry tabs build a grid, so form tabs leave _grid null.
        _grid = null;

        // Four tab keys mount their own form; every other key is treated as an entry tab.
        switch (_curTab)
        {
            case "account_perm": _scrollBox.AddChild(BuildAccountPermTab()); break;
            case "achievement_lab": _scrollBox.AddChild(BuildAchievementLabTab()); break;
            case "item": _scrollBox.AddChild(BuildGrantEquipForm()); break;
            case "pet": _scrollBox.AddChild(BuildPetMgmtForm()); break;
            default:
                // Buttons follow each entry's Index, not the order in which entries were
                // registered.
                var entries = _entries.Where(e => e.Tab == _curTab).OrderBy(e => e.Index).ToList();
                if (_curTab == "role") _scrollBox.AddChild(BuildAcctRow());   // 角色入口按账号ID操作(默认当前账号)
                // An entry tab with no entries shows a text hint in place of the grid.
                if (entries.Count == 0)
                {
                    MakeStatusLabel(_scrollBox, "EmptyHint").SetContent("本分组暂无入口");
                }
                else
                {
                    _grid = MakeGrid(3, 6, 6);
                    foreach (var entry in entries)
                        AddEntryButton(_grid, entry);
                    _scrollBox.AddChild(_grid);
                }
                // The role tab also gets a divider and the skill unlock section after its grid or
                // hint.
                if (_curTab == "role")
                {
                    var box = MakeVBox(8);
                    MakeDivider(box);
                    BuildRoleSkillUnlocksSection(box);
                    _scrollBox.AddChild(box);
                }
                break;
        }

        // Every rebuild starts scrolled to the top.
        if (_scroll != null) _scroll.ScrollVertical = 0;
        // Deferred so the kit bar is synced after the new children have been laid out and the
        // scroll range reflects them.
        Callable.From(SyncScrollBarVisual).CallDeferred();
    }

    private void AddEntryButton(GridContainer grid, TestEntry entry)
    {
        // For example Name "Heal" with Hotkey "F5" gives "Heal[F5]"; an empty or null hotkey shows
        // only the name.
        string caption = string.IsNullOrEmpty(entry.Hotkey) ? entry.Name : $"{entry.Name}[{entry.Hotkey}]";
        // The node name combines the tab key and index, for example Entry_role_3.
        var btn = CreateActionBtn(grid, $"Entry_{entry.Tab}_{entry.Index}", caption, GridBtnWidth, GridBtnHeight, () =>
        {
            GameLog.D($"[TestEntryPanel] 入口 #{entry.Index} {entry.Name}");
            // An entry without a Launch action only logs the click.
            entry.Launch?.Invoke();
        });
        btn.CustomMinimumSize = OfficialSkinPresets.Vec(GridBtnWidth, GridBtnHeight);
        // The tooltip shows index, name and description, anchored to the button's global
        // rectangle.
        btn.MouseEntered += () => TooltipManager.Instance?.Show(
            ItemTooltipFactory.Info($"#{entry.Index} {entry.Name}", entry.Desc), new Rect2(btn.GlobalPosition, btn.Size));
        btn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    private void OnScrollBarRatioChanged(float ratio)
    {
        // While SyncScrollBarVisual is writing to the kit bar, the bar's ratio changes are not
        // written back to the content.
        if (_syncingBar || _scroll == null) return;
        var v = _scroll.GetVScrollBar();
        // The largest offset is range minus page: content 1000 high with a 400 page gives 600, so
        // ratio 0.5 scrolls to 300.
        double max = Math.Max(0, v.MaxValue - v.Page);
        _scroll.ScrollVertical = (int)Math.Round(max * Mathf.Clamp(ratio, 0f, 1f));
    }

    /// <summary>按 ScrollContainer 的内容/可视高度同步官方滚动条的滑块比例与位置（不回发 RatioChanged）。</summary>
    private void SyncScrollBarVisual()
    {
        if (_scroll == null || _scrollBar == null || !GodotObject.IsInstanceValid(_scroll) || !GodotObject.IsInstanceValid(_scrollBar)) return;
        var v = _scroll.GetVScrollBar();
        double max = Math.Max(0, v.MaxValue - v.Page);
        _syncingBar = true;
        try
        {
            // The bar is hidden when the content fits the view, that is, when at most half a unit
            // could scroll.
            _scrollBar.Visible = max > 0.5;
            // The thumb fraction is page over range, clamped to 0.08..1: a 400 page of 1000 gives
            // 0.4, and a 20 page gives 0.08.
            _scrollBar.PageFraction = v.MaxValue > 1 ? Mathf.Clamp((float)(v.Page / v.MaxValue), 0.08f, 1f) : 1f;
            // Position is offset over the largest offset, for example 300 of 600 gives 0.5; emit
            // false keeps the bar from raising RatioChanged.
            _scrollBar.SetScrollRatio(max > 0.5 ? (float)(v.Value / max) : 0f, emit: false);
            _scrollBar.RefreshVisual();
        }
        finally
        {
            // Reset in finally so an exception in the kit bar cannot leave scrolling from the bar
            // blocked.
            _syncingBar = false;
        }
    }

    /// <summary>打开总导演试演台（窗口 69）并切到指定模块。</summary>
    private void OpenDirectorStage(int moduleIndex)
    {
        var wm = UIManager.Instance?.GetWindowManager();
        var panel = wm?.GetOrCreatePanel<DirectorStagePanel>(DirectorStagePanel.WINDOW_ID);
        // A missing UI manager, window manager or panel all end here with a warning.
        if (panel == null)
        {
            GameLog.W("[TestEntryPanel] 试演台面板不可用");
            return;
        }
        wm.ShowWindow(DirectorStagePanel.WINDOW_ID);
        panel.OpenModule(moduleIndex);
    }

    private void ConfirmClearBag()
    {
        // The clear request is started without being awaited, so this dialog neither waits for its
        // result nor reports it.
        OfficialModalHelper.ShowConfirm("清理背包",
            "确定销毁当前账号背包内的所有道具吗？\n（不含穿戴装备与召唤兽装备，不可撤销）",
            () => _ = ServiceLocator.Get<ICharacterService>().ClearBagAsync(),
            null, "清 理", "取 消");
    }

    private void ConfirmIdentifyAll()
    {
        // As with clearing, the identify request runs unawaited after confirmation.
        OfficialModalHelper.ShowConfirm("一键鉴定", "确定鉴定背包内全部未鉴定装备吗？",
            () => _ = ServiceLocator.Get<ICharacterService>().IdentifyAllAsync(),
            null, "鉴 定", "取 消");
    }

    /// <summary>获得角色：选造型 + 等级 → 目标账号获得角色（已有造型由服务端拒绝）。</summary>
    private void ShowGrantDialog()
    {
        // Closes any earlier grant modal first so that at most one is open.
        CloseGrantModal();
        // Centred in the panel: x is half of the width left over beside the modal, and y is found
        // the same way.
        _grantModal = OfficialModalHelper.CreateSolidContainer(this, "GrantRoleModal",
            (PanelWidth - GrantModalWidth) * 0.5f, (PanelHeight - GrantModalHeight) * 0.5f,
            GrantModalWidth, GrantModalHeight, OfficialSolidContainerStyle.DarkDialog, blockInput: true);
        // ZIndex 10 draws the modal above the panel's other content.
        _grantModal.ZIndex = 10;

        var box = MakeVBox(10);
        // Leaves 16 units of margin on every side of the modal.
        OfficialSkinPresets.ApplyBox(box, 16f, 16f, GrantModalWidth - 32f, GrantModalHeight - 32f);
        _grantModal.AddChild(box);
        MakeSectionTitle(box, "获得角色 · 选造型与等级（已有造型禁建）");
        var model = MakeDropdown(null, "GrantModelDrop", AllModels, FormFieldWidth);
        box.AddChild(EqRow("造型", model.View));
        var level = MakeStepper(null, "GrantLevelStepper", 0, 175, 1, 0, FormFieldWidth);
        box.AddChild(EqRow("等级", level));
        var status = MakeStatusLabel(box, "GrantStatus");

        var row = MakeHBox(12);
        CreateActionBtn(row, "BtnGrantConfirm", "确 定", 100f, 30f, async () =>
        {
            string name = model.GetItemText(model.Selected);
            // Nothing is sent without a model name; the status line asks for one instead.
            if (string.IsNullOrEmpty(name)) { status.SetContent("先选造型"); return; }
            status.SetContent("已发送…");
            try
            {
                // The stepper value is truncated to an int for the level, and TargetAccount picks
                // the receiving account.
                await ServiceLocator.Get<ICharacterService>().GrantCharacterAsync(name, (int)level.Value, TargetAccount());
                // The modal closes only on success; on failure it stays open with the error
                // message.
                CloseGrantModal();
            }
            catch (Exception ex)
            {
                // The status label may have been freed during the await, for example if the modal
                // was closed, so it is checked before use.
                if (GodotObject.IsInstanceValid(status)) status.SetContent("获得角色失败: " + ex.Message);
            }
        }, primaryRed: true);
        CreateActionBtn(row, "BtnGrantCancel", "取 消", 100f, 30f, CloseGrantModal);
        box.AddChild(row);
        // Moving to the front puts the modal after its siblings so it draws on top of them.
        _grantModal.MoveToFront();
    }
}
