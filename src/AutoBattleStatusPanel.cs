/*
 * A small draggable window shown while auto battle is on, letting the player pick a saved plan
 * from a dropdown, open the settings window, or switch auto battle off. Activate, Deactivate and
 * SyncVisibility write or read AutoBattlePlanStore.AutoEnabled and show or hide the panel to
 * match. The store's Changed event and each show path call RefreshPlanLabel to rebuild the
 * dropdown from the stored plans. Picking a plan applies it through the store and notifies
 * BattleScene, while a suppression flag keeps the rebuild itself from counting as a pick.
 * Placement is deferred to FitSize, which docks the window bottom-right until the player drags it.
 */
using System;
using Godot;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服样式「自动战斗」小配置窗（与自动寻路无关）。
/// 展示「方案选择下拉 + 设置 / 取消」；右键或点击取消即退出自动战斗并收起本窗。
/// 采用官服窗口边框 + 暗色内凹 + 方案下拉菜单。
/// </summary>
public partial class AutoBattleStatusPanel : BasePanel
{
    /// <summary>
    /// Window size used for FixedSize and for all layout math in BuildLayout and FitSize.
    /// </summary>
    private const float WinWidth = 272f;
    private const float WinHeight = 132f;
    /// <summary>
    /// Default gaps from the bottom and right edges of the UIManager game area, ignored once the
    /// window has been dragged.
    /// </summary>
    private const float DefaultBottomClearance = 128f;
    private const float DefaultRightMargin = 16f;
    /// <summary>
    /// Height of the open list area below the dropdown header.
    /// </summary>
    private const float PlanDropPopupH = 128f;
    /// <summary>
    /// Left and right padding for the dropdown and buttons, leaving innerW = 272 - 2 * 22 = 228.
    /// </summary>
    private const float ContentSidePad = 22f;

    /// <summary>
    /// Frame specs for the dropdown header, arrow button and option rows, resolved through
    /// OfficialSkinPresets.Frames.
    /// </summary>
    private const string DropHeaderSpec =
        "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332";
    private const string DropArrowBtnSpec =
        "res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";
    private const string DropOptionRowSpec =
        "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";

    private OfficialDropdown _planDropdown;
    /// <summary>
    /// True while RefreshPlanLabel rewrites the dropdown, so OnPlanDropdownSelected ignores
    /// selection events raised by that rewrite.
    /// </summary>
    private bool _suppressPlanDropdown;
    /// <summary>
    /// Set by a drag; while true FitSize keeps the current position instead of docking
    /// bottom-right.
    /// </summary>
    private bool _hasDraggedPos;

    /// <summary>
    /// Ally data from Activate, SetAllies or SyncVisibility; only stored and exposed through the
    /// properties below, not read elsewhere in this class.
    /// </summary>
    private string[] _cachedAllyNames;
    private string[] _cachedAllyInstanceIds;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points at this panel, so a newer
    /// instance is not wiped.
    /// </summary>
    public static AutoBattleStatusPanel Instance { get; private set; }

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WinWidth, WinHeight);

    public string[] CachedAllyNames => _cachedAllyNames;
    public string[] CachedAllyInstanceIds => _cachedAllyInstanceIds;

    /// <summary>
    /// Reads the persisted store flag rather than Visible, so it reflects auto battle state even if
    /// the window was hidden some other way.
    /// </summary>
    public bool IsActive => AutoBattlePlanStore.AutoEnabled;

    public override void _Ready()
    {
        Instance = this;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = false;
        base._Ready();
        // MouseFilter and Visible are assigned after base._Ready, so these values hold whatever
        // the base setup did.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        BuildLayout();

        // The event is static, so the handler is removed again in _ExitTree to keep a freed panel
        // from being called.
        AutoBattlePlanStore.Changed += OnPlanStoreChanged;
        RefreshPlanLabel();

        // Deferred so FitSize runs after the node finishes this frame's setup.
        CallDeferred(MethodName.FitSize);
    }

    public override void _ExitTree()
    {
        AutoBattlePlanStore.Changed -= OnPlanStoreChanged;
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    protected override void OnDragMove(Vector2 delta)
    {
        // Marks the position as player-chosen so later FitSize calls keep it.
        _hasDraggedPos = true;
        base.OnDragMove(delta);
    }

    public override void _GuiInput(InputEvent ev)
    {
        // 右键关闭自动战斗小面板并退出自动战斗
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            // The right click is consumed and return skips base._GuiInput for this event.
            Deactivate();
            AcceptEvent();
            return;
        }
        base._GuiInput(ev);
    }

    public override void Relayout()
    {
        _hasDraggedPos = false; // 缩放或语言刷新时重置到默认右下角
        FitSize();
    }

    private void BuildLayout()
    {
        // 使用官方风格窗口外框，获得自带凸框外观、标题外观及关闭按钮
        OfficialModalHelper.BuildWindowChrome(this, WinWidth, WinHeight, "自动战斗", Deactivate, out _, 168f);

        // 暗色内凹底框（与移动确认窗一致）
        float bodyX = 10f;
        // The inset starts below the title area and spans 272 - 20 = 252 wide and 132 - 35 - 6 =
        // 91 tall, ending at y 126.
        float bodyY = 35f;
        OfficialModalHelper.CreateDarkInset(this, "BodyInset", bodyX, bodyY, WinWidth - bodyX * 2f, WinHeight - bodyY - 6f);

        // 方案下拉菜单
        float innerW = WinWidth - ContentSidePad * 2f;
        // The dropdown sits 6 below the inset top, at y 41, 28 tall.
        float y = bodyY + 6f;
        float ddH = 28f;
        _planDropdown = BuildPlanDropdown("PlanDropdown", ContentSidePad, y, innerW, ddH);
        _planDropdown.OptionSelected += OnPlanDropdownSelected;

        // 设置 / 取消双列按钮
        float btnY = y + ddH + 6f;
        float btnGap = 12f;
        // Two equal buttons share innerW: (228 - 12) / 2 = 108 each; settings at x 22, cancel at
        // 142, both at y 75 and ending at 103, inside the inset.
        float btnW = (innerW - btnGap) * 0.5f;
        float settingsX = ContentSidePad;
        float cancelX = settingsX + btnW + btnGap;

        OfficialModalHelper.CreatePresetButton(this, "SettingsBtn", "设 置", settingsX, btnY, btnW, 28f, OpenSettings, false);
        // Cancel, the chrome close callback and a right click all go through Deactivate.
        OfficialModalHelper.CreatePresetButton(this, "CancelAutoBtn", "取 消", cancelX, btnY, btnW, 28f, Deactivate, true);
    }

    private OfficialDropdown BuildPlanDropdown(string name, float x, float y, float w, float h)
    {
        var dd = OfficialSkinPresets.EnsureKitChild<OfficialDropdown>(this, name, "res://client/scripts/ui/official_kit/OfficialDropdown.tscn");
        OfficialSkinPresets.ApplyBox(dd, x, y, w, h);

        // 折叠头部（顶头行：顶对齐、高度比下拉框矮 2px）
        dd.HeaderFrames = OfficialSkinPresets.Frames(DropHeaderSpec);
        // The header is offset 1 down and 2 shorter than the dropdown; with h 28 it covers y 1 to
        // 27.
        dd.HeaderBgRect = new Rect2(OfficialSkinPresets.Vec(0f, 1f), OfficialSkinPresets.Vec(w, h - 2f));
        dd.HeaderStretchFlag = 3;
        dd.HeaderPatchMargins = OfficialSkinPresets.DarkInputBgPatch;

        // 折叠头箭头小按钮
        float ab = h - 2f;
        dd.ArrowButtonFrames = OfficialSkinPresets.Frames(DropArrowBtnSpec);
        // The arrow button is a square of side ab = 26 at the right end, x = 228 - 26 = 202, with
        // the same 1 px offset.
        dd.ArrowButtonRect = new Rect2(OfficialSkinPresets.Vec(w - ab, 1f), OfficialSkinPresets.Vec(ab, ab));
        dd.ArrowButtonStretchFlag = 0;
        dd.ArrowButtonPatchMargins = Vector4I.Zero;
        
        float gs = 12f;
        float ih = 6f;
        // Up and down glyphs share one 12 x 6 rect centred on the arrow button: x = 215 - 6 = 209,
        // y = 1 + (26 - 6) / 2 = 11, which is its top edge.
        float gizmoCenterX = w - ab * 0.5f;
        float gizmoCenterY = 1f + (ab - ih) * 0.5f;
        float gizmoX = gizmoCenterX - gs * 0.5f;
        float gizmoY = gizmoCenterY;
        
        dd.ArrowUpFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        dd.ArrowUpRect = new Rect2(OfficialSkinPresets.Vec(gizmoX, gizmoY), OfficialSkinPresets.Vec(gs, ih));
        
        dd.ArrowDownFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dd.ArrowDownRect = new Rect2(OfficialSkinPresets.Vec(gizmoX, gizmoY), OfficialSkinPresets.Vec(gs, ih));

        // Label area starts 10 in and stops 6 before the arrow button: width 228 - 26 - 16 = 186.
        dd.SelectedLabelRect = new Rect2(OfficialSkinPresets.Vec(10f, 5f), OfficialSkinPresets.Vec(w - ab - 16f, h - 10f));
        // Placeholder until RefreshPlanLabel supplies the active plan's name.
        dd.InitialSelectedText = "未选择方案";
        dd.FontSize = 16;
        dd.TextColorRgb = 0xF5EED8;
        dd.PopupTextColorRgb = 0xF5EED8;

        // 下拉面板
        dd.PopupFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/dfccc649cabf87197f9aee96257726bc72b7f0c987d525339babeb936095b772.tp@官服原始_20261027_df:0x0000135D:1588");
        dd.PopupStretchFlag = 3;
        dd.PopupPatchMargins = OfficialSkinPresets.DropdownPopupPatch;

        float sbW = 12f;
        // The popup opens 2 below the header at y 30; the list is inset 4 left and is 228 - 12 -
        // 10 = 206 wide, leaving room for the scroll bar at x 212.
        dd.PopupRect = new Rect2(OfficialSkinPresets.Vec(0f, h + 2f), OfficialSkinPresets.Vec(w, PlanDropPopupH));
        dd.ListRect = new Rect2(OfficialSkinPresets.Vec(4f, h + 6f), OfficialSkinPresets.Vec(w - sbW - 10f, PlanDropPopupH - 8f));
        dd.ScrollBarRect = new Rect2(OfficialSkinPresets.Vec(w - sbW - 4f, h + 6f), OfficialSkinPresets.Vec(sbW, PlanDropPopupH - 8f));

        var popSb = dd.PopupScrollBar;
        // The scroll bar skin is applied only when the dropdown exposes a scroll bar.
        if (popSb != null)
        {
            popSb.TrackFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
            popSb.TrackStretchFlag = 2;
            popSb.UpButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
            popSb.UpButtonSize = OfficialSkinPresets.Vec(sbW, 8f);
            popSb.DownButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
            popSb.DownButtonSize = OfficialSkinPresets.Vec(sbW, 8f);
            popSb.ThumbButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
            popSb.ThumbStretchFlag = 2;
        }

        // 行样式
        dd.OptionRowFrames = OfficialSkinPresets.Frames(DropOptionRowSpec);
        dd.OptionRowHeight = 24f;

        // The dropdown starts collapsed.
        dd.SetExpanded(false);
        return dd;
    }

    // ─────────────────────────────────────────────────────────────
    //  尺寸与定位
    // ─────────────────────────────────────────────────────────────

    private void FitSize()
    {
        // 位置：未拖动时靠右下，并为底部留出空间
        float x = _hasDraggedPos ? Position.X : Mathf.Max(10f, UIManager.GAME_W - WinWidth - DefaultRightMargin);
        // Default docking: x = GAME_W - 272 - 16, y = GAME_H - 132 - 128, clamped to at least 10
        // and 8 so a small game area keeps the window on screen.
        float y = _hasDraggedPos ? Position.Y : Mathf.Max(8f, UIManager.GAME_H - WinHeight - DefaultBottomClearance);
        OfficialSkinPresets.ApplyBox(this, x, y, WinWidth, WinHeight);
        SyncBackgroundNow();
    }

    // ─────────────────────────────────────────────────────────────
    //  激活 / 收起
    // ─────────────────────────────────────────────────────────────

    public void Activate(string[] allyNames, string[] allyInstanceIds = null)
    {
        _cachedAllyNames = allyNames;
        // A null id array becomes a ten-element array of nulls, so the cached ids are never null
        // after Activate.
        _cachedAllyInstanceIds = allyInstanceIds ?? new string[10];
        AutoBattlePlanStore.AutoEnabled = true;
        // The flag is saved before showing, so the on state persists even if the panel is later
        // rebuilt.
        AutoBattlePlanStore.Save();
        RefreshPlanLabel();

        Visible = true;
        CallDeferred(MethodName.FitSize);
    }

    public void Deactivate()
    {
        // The flag is cleared and saved first, then the open list and any tooltip are closed so
        // they don't outlast the hidden panel.
        AutoBattlePlanStore.AutoEnabled = false;
        AutoBattlePlanStore.Save();
        _planDropdown?.SetExpanded(false);
        Visible = false;
        TooltipManager.Instance?.HideTooltip();
        var mgr = UIManager.Instance;
        // Window 57 is closed through UIManager when it exists; otherwise OfficialAutoBattlePanel
        // is hidden directly.
        if (mgr != null)
            mgr.CloseWindow(57);
        else
            OfficialAutoBattlePanel.Instance?.Hide();
    }

    public void SetAllies(string[] allyNames, string[] allyInstanceIds)
    {
        _cachedAllyNames = allyNames;
        // Unlike Activate and SyncVisibility, the arrays are stored as given, nulls included.
        _cachedAllyInstanceIds = allyInstanceIds;

        if (IsActive)
            RefreshPlanLabel();
    }

    /// <summary>按 <see cref="AutoBattlePlanStore.AutoEnabled"/> 显示/隐藏本面板。</summary>
    public void SyncVisibility(string[] allyNames, string[] allyInstanceIds)
    {
        _cachedAllyNames = allyNames;
        _cachedAllyInstanceIds = allyInstanceIds ?? new string[10];
        // Visibility follows the store flag, so this can show or hide the panel depending on saved
        // state.
        Visible = AutoBattlePlanStore.AutoEnabled;
        if (Visible)
        {
            RefreshPlanLabel();
            CallDeferred(MethodName.FitSize);
        }
        else
        {
            _planDropdown?.SetExpanded(false);
            TooltipManager.Instance?.HideTooltip();
        }
    }

    public void SyncVisibilityCurrent()
    {
        // Both arrays fall back to ten-element arrays when nothing is cached yet, so neither is
        // null when passed on.
        SyncVisibility(_cachedAllyNames ?? new string[10], _cachedAllyInstanceIds ?? new string[10]);
    }

    public void RefreshPlanLabelPublic() => RefreshPlanLabel();

    private void OnPlanStoreChanged() => RefreshPlanLabel();

    private void RefreshPlanLabel()
    {
        if (_planDropdown == null) return;

        // The flag covers the whole rewrite and is reset in finally even if a setter throws, so
        // later genuine picks are not ignored.
        _suppressPlanDropdown = true;
        try
        {
            var plans = AutoBattlePlanStore.Plans;
            if (plans == null || plans.Count == 0)
            {
                // 无方案时清空选项，显示未配置状态
                _planDropdown.OptionLabels = Array.Empty<string>();
                // With no plans the list is emptied and disabled, but the header still shows
                // ActivePlan's name if the store reports one.
                _planDropdown.InitialSelectedText = AutoBattlePlanStore.ActivePlan?.Name ?? "未选择方案";
                _planDropdown.SelectedIndex = -1;
                _planDropdown.IsDisabled = true;
            }
            else
            {
                // 填充方案列表
                string[] names = new string[plans.Count];
                for (int i = 0; i < plans.Count; i++)
                {
                    // Blank or null names fall back to a 1-based label: the third unnamed plan
                    // shows "方案3".
                    names[i] = string.IsNullOrWhiteSpace(plans[i]?.Name) ? $"方案{i + 1}" : plans[i].Name;
                }

                int activeIndex = AutoBattlePlanStore.ResolveActiveIndex();
                
                _planDropdown.InitialSelectedText = AutoBattlePlanStore.ActivePlan?.Name ?? "未选择方案";
                // Labels are assigned before SelectedIndex so the index is set against the new
                // list.
                _planDropdown.OptionLabels = names;
                _planDropdown.SelectedIndex = activeIndex;
                _planDropdown.IsDisabled = false;
            }

            // Redraws once after all properties are set.
            _planDropdown.RefreshVisual();
        }
        finally
        {
            _suppressPlanDropdown = false;
        }
    }

    private void OnPlanDropdownSelected(int index, string label)
    {
        if (_suppressPlanDropdown) return;
        // Guards against an index outside the store's current plan list.
        if (index < 0 || index >= AutoBattlePlanStore.Plans.Count) return;

        AutoBattlePlanStore.ApplyPlan(index);
        _planDropdown?.SetExpanded(false);
        // Refreshed so the header shows the applied plan, then BattleScene is told to act on it.
        RefreshPlanLabel();

        BattleScene.Instance?.OnAutoBattleActivated();
    }

    private void OpenSettings()
    {
        var mgr = UIManager.Instance;
        // Toggles window 57, so pressing Settings again closes it; Deactivate closes the same
        // window.
        mgr?.ToggleWindow(57);
    }
}
