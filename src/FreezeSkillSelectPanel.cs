/*
 * Shows a modal checklist of skill names, where the player picks up to a cap and confirms. Open
 * stores the options, the already-locked names, the cap, the texts and the callback in static
 * pending fields, then asks WindowManager to show the window. _Ready builds the chrome, scroll
 * list and buttons from those fields, and OnOpened rebuilds the rows from them each time. Row
 * toggles go through OnToggle, which enforces the cap. OnConfirm hands the newly picked names to
 * the stored callback and closes the window.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class FreezeSkillSelectPanel : BasePanel
{
    public const int WINDOW_ID = 40;

    /// <summary>
    /// The pending fields are static because Open runs before the panel instance reads them; each
    /// call to Open replaces all of them.
    /// </summary>
    private static List<string> _pendingOptions = new();
    private static HashSet<string> _pendingLocked = new();
    /// <summary>
    /// Open keeps this at 1 or more, so a cap of 0 or below still allows one selection slot.
    /// </summary>
    private static int _pendingCap = 1;
    private static string _pendingTitle = "选择你要锁定的技能";
    private static string _pendingToastLabel = "锁定技能";
    private static Action<List<string>>? _pendingConfirm;

    private const float WIN_W = 326f;
    private const float WIN_H = 336f;
    private const float LIST_ROW_H = 30f;

    private OfficialRichText? _titleLabel;
    private OfficialScrollList? _list;
    private OfficialScrollBar? _scrollBar;

    /// <summary>
    /// Holds only names picked in this session; locked names are never added here, so they are
    /// never returned to the callback.
    /// </summary>
    private readonly HashSet<string> _picked = new();
    /// <summary>
    /// Maps each skill name to its row's selection setter so OnToggle can undo a visual toggle it
    /// rejects; for duplicate names the last row built wins.
    /// </summary>
    private readonly Dictionary<string, Action<bool>> _setters = new();

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    // ==================== 公共入口 ====================
    public static void Open(IEnumerable<string> options, IEnumerable<string> locked,
                            int cap, Action<List<string>> onConfirm,
                            string? title = null, string? toastLabel = null)
    {
        var list = options != null ? options.ToList() : new List<string>();
        _pendingOptions = list;
        _pendingLocked = new HashSet<string>(locked ?? Enumerable.Empty<string>());
        // Example: cap 0 or -2 becomes 1.
        _pendingCap = Math.Max(1, cap);
        _pendingConfirm = onConfirm;
        _pendingTitle = string.IsNullOrEmpty(title) ? "选择你要锁定的技能" : title;
        _pendingToastLabel = string.IsNullOrEmpty(toastLabel) ? "锁定技能" : toastLabel;

        var wm = WindowManager.Instance;
        if (wm == null)
        {
            GameLog.E("[FreezeSkillSelectPanel] WindowManager null");
            return;
        }
        // Closing a visible instance first makes the toggle below reopen it, so OnOpened runs
        // again and picks up the new pending data.
        if (wm.IsWindowVisible(WINDOW_ID))
            wm.CloseWindow(WINDOW_ID);
        wm.ToggleWindow(WINDOW_ID);
    }

    // ==================== _Ready ====================
    public override void _Ready()
    {
        HasTitleBar = false;
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;

        base._Ready();

        // 外框(边条/纸底/拖带/标题行/关闭钮)+ 正文面板,标题行可动态刷新。
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, _pendingTitle, OnCloseRequested,
                                              out _titleLabel, plateW: 192);
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size              = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        const float padX = 16f;
        const float listTopFromBorder = 36f;
        const float listBottomReserve = 46f;
        // 326 - 2*16 = 294 wide; the height below is 336 - 36 - 46 = 254, leaving room for the
        // button row.
        float listW = WIN_W - padX * 2;
        float listH = WIN_H - listTopFromBorder - listBottomReserve;
        (_list, _scrollBar) = OfficialModalHelper.CreateScrollListWithBar(
            this, "SkillSelectList", padX, listTopFromBorder, listW, listH,
            rowH: LIST_ROW_H, barW: 14, withDarkBackdrop: true);

        // 底栏 取消/确定(84×28,16 间距)
        const float btnH = 28f;
        const float btnRowY = 330f - btnH;
        const float btnW = 84f;
        const float btnGap = 16f;
        // Centers both buttons: (326 - (84*2 + 16)) / 2 = 71, so Cancel sits at x 71 and Confirm
        // at 171.
        float rowX = (WIN_W - (btnW * 2 + btnGap)) * 0.5f;
        OfficialModalHelper.CreatePresetButton(this, "CancelBtn", "取 消", rowX, btnRowY, btnW, btnH, OnCloseRequested, primaryRed: false);
        OfficialModalHelper.CreatePresetButton(this, "ConfirmBtn", "确 定", rowX + btnW + btnGap, btnRowY, btnW, btnH, OnConfirm, primaryRed: true);

        SyncBackgroundNow();
        GameLog.D($"[UI] FreezeSkillSelectPanel Ready · ID={WINDOW_ID}");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The title is set again here because _Ready builds it only once, while Open may pass a
        // new title on each call.
        _titleLabel?.SetContent(_pendingTitle);
        RefreshList();
        CenterOnGameArea();
    }

    public override void DiscardTransientState()
    {
        _picked.Clear();
    }

    // ==================== 列表构建 ====================
    private void RefreshList()
    {
        if (_list?.ContentRoot == null) return;
        _picked.Clear();
        _setters.Clear();

        // Children are detached before QueueFree so the old rows leave the list at once, not at
        // the end of the frame.
        var toFree = new List<Node>();
        foreach (var child in _list.ContentRoot.GetChildren())
        {
            _list.ContentRoot.RemoveChild(child);
            toFree.Add(child);
        }
        foreach (var node in toFree) node.QueueFree();

        // Rows are at least 190 wide even if the list is narrower.
        float rowInnerW = Math.Max(190, _list.Size.X - 12);
        const float padX = 6f;
        for (int i = 0; i < _pendingOptions.Count; i++)
        {
            string sk = _pendingOptions[i];
            bool isLocked = _pendingLocked.Contains(sk);
            var row = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", $"Opt_{i}");
            // 勾选框图标
            row.IndicatorFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
            row.IndicatorSize = OfficialSkinPresets.Vec(20f, 20f);
            row.BtnLeftWidth = 24;
            row.LabelGap = 6;
            row.FontSize = 16;
            row.TextColorRgb = isLocked ? 0x8A847C : 0xF5EED8;
            row.EdgeColorRgb = 0x1A120B;
            row.EdgeLen = 1;
            row.CaptionText = isLocked ? sk + " (已锁)" : sk;
            // Locked skills show as checked and disabled, so the player can see them but cannot
            // change them.
            row.IsSelected = isLocked;
            row.IsDisabled = isLocked;
            // Rows stack from a 4-pixel top margin: row i starts at 4 + i*30, so the third row is
            // at y 64.
            OfficialSkinPresets.ApplyBox(row, padX, 4 + i * LIST_ROW_H, rowInnerW, LIST_ROW_H);
            row.SelectionChanged += (ck) => OnToggle(sk, ck);
            _list.ContentRoot.AddChild(row);
            _setters[sk] = (selected) => row.SetSelectedState(selected);
        }

        // With 3 options: 4 + 90 + 4 = 98. The Math.Max below keeps an empty list at height 1.
        float contentH = 4 + _pendingOptions.Count * LIST_ROW_H + 4;
        _list.PrecomputedContentHeight = Math.Max(1f, contentH);
        _list.SyncStaticChildrenVisibility();
        _list.ScrollToOffset(0);
        _list.RefreshScrollMetrics();
        _scrollBar?.RefreshVisual();
    }

    // ==================== 选择回调 ====================
    private void OnToggle(string skill, bool isChecked)
    {
        // A locked row that reports unchecked is forced back to checked, and its state never
        // reaches _picked.
        if (_pendingLocked.Contains(skill))
        {
            if (!isChecked && _setters.TryGetValue(skill, out var reset))
                reset(true);
            return;
        }

        if (isChecked)
        {
            // Locked skills count against the cap: with cap 3, 2 locked and 1 picked, 2 + 1 >= 3
            // rejects a new pick and unchecks the row. If the locked count alone reaches the cap,
            // nothing can be picked.
            if (_pendingLocked.Count + _picked.Count >= _pendingCap)
            {
                if (_setters.TryGetValue(skill, out var reset))
                    reset(false);
                Feedback.Emit(FeedbackEvent.Warning, _pendingToastLabel,
                              $"最多只能选 {_pendingCap} 个哦");
                return;
            }
            _picked.Add(skill);
        }
        else
        {
            _picked.Remove(skill);
        }
    }

    private void OnConfirm()
    {
        // Copied into a new list, so the result does not change if _picked is cleared after the
        // window closes.
        var result = _picked.ToList();
        if (result.Count == 0)
        {
            Feedback.Emit(FeedbackEvent.Warning, _pendingToastLabel,
                          "还没选呢,选一个再确定吧~");
            return;
        }
        // The callback is read into a local and called only after the window is closed.
        var confirm = _pendingConfirm;
        GameLog.D($"[FreezeSkillSelectPanel] 确定 · 锁 {result.Count}: {string.Join(",", result)}");
        WindowManager.Instance?.CloseWindow(WINDOW_ID);
        confirm?.Invoke(result);
    }
}
