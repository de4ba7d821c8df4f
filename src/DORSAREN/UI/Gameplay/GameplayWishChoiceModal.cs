/*
 * Builds and runs a modal overlay that shows weekly wish tracks from a pushed state object. The
 * player picks a track tab and a slot, and the modal sends lock or refresh requests through two
 * async hooks. Open builds the node tree once, then SyncDefaultSelections picks track and slot
 * indices from the state, and RefreshViews redraws every label, list and button from them. Tab and
 * list callbacks, ApplyState and the hook responses all change the shared _state and selection
 * fields and then redraw. One _submitting flag keeps refresh and lock requests from overlapping.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;

namespace DORSAREN.UI.Gameplay;

/// <summary>
/// 【周常许愿面板】· 三套心愿可见 · 右键/Esc 关闭
/// </summary>
public sealed class GameplayWishChoiceModal : IDisposable
{
    /// <summary>
    /// Scene passed to EnsureKitChild for the scrim and window nine-slice nodes.
    /// </summary>
    private const string KitNineSliceScene = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
    /// <summary>
    /// Integer colours passed to CreateRichLabel and WrapColor; DangerColor marks failed lock
    /// responses.
    /// </summary>
    private const int GoldColor = 0xFFD966;
    private const int DangerColor = 0xF81D1D;
    private const int CreamTextColor = 0xF5EED8;
    private const int DarkTextColor = 0x121423;

    /// <summary>
    /// Set only by the constructor; EnsureBuilt attaches the CanvasLayer under it.
    /// </summary>
    private readonly Node _parentLayer;
    /// <summary>
    /// These node fields are assigned in EnsureBuilt and are null until the first Open and again
    /// after Dispose, which is why each use is null-checked.
    /// </summary>
    private CanvasLayer _layer = null!;
    private Control _overlay = null!;
    private OfficialNineSlice _scrim = null!;
    private OfficialNineSlice _windowHost = null!;
    private OfficialRichText _windowTitle = null!;
    private OfficialRichText _bannerLabel = null!;
    private OfficialTabGroup _trackTabs = null!;
    /// <summary>
    /// RefreshViews sets this while it selects a tab from code, so OnTrackTabChanged ignores that
    /// callback and does not reset the slot choice or redraw again.
    /// </summary>
    private bool _suppressTabCallback;
    private OfficialRichText _trackDetailLabel = null!;
    private OfficialRichText _lockedEchoLabel = null!;
    private OfficialScrollList _slotList = null!;
    private OfficialScrollBar _slotBar = null!;
    private OfficialRichText _slotDescLabel = null!;
    private OfficialRichText _feedbackLabel = null!;
    private OfficialButton _lockConfirmBtn = null!;
    private OfficialButton _refreshBtn = null!;

    /// <summary>
    /// Starts as an empty object so the view methods find zero tracks before the first Open; they
    /// read _state.Tracks without a null check on _state.
    /// </summary>
    private WishStatePushDto _state = new();
    /// <summary>
    /// Index into _state.Tracks; RefreshViews clamps it before each use.
    /// </summary>
    private int _selectedTrackIdx;
    /// <summary>
    /// Index into the selected track's Slots; RefreshViews sets it to -1 when that track has no
    /// slots.
    /// </summary>
    private int _selectedSlotIdx;
    /// <summary>
    /// True while a hook call is awaited; it blocks a second request and keeps the lock button
    /// disabled in RefreshViews.
    /// </summary>
    private bool _submitting;

    /// <summary>
    /// False before the first build, after Dispose nulls the overlay, or when the node has been
    /// freed elsewhere.
    /// </summary>
    public bool IsVisible => _overlay != null
        && GodotObject.IsInstanceValid(_overlay)
        && _overlay.Visible;

    /// <summary>Hook: 锁定心愿卡片回调</summary>
    public Func<string, string, System.Threading.Tasks.Task<WishActionResponseDto?>>? OnLockWishRequested { get; set; }

    /// <summary>Hook: 强制刷新许愿状态</summary>
    public Func<System.Threading.Tasks.Task<WishQueryResponseDto?>>? OnRefreshRequested { get; set; }

    /// <summary>
    /// Panel size; EnsureBuilt also derives the fallback screen size from it.
    /// </summary>
    private static float ModalWidth => 668f;
    private static float ModalHeight => 480f;

    public GameplayWishChoiceModal(Node parentLayer) => _parentLayer = parentLayer;

    public void Open(WishStatePushDto state)
    {
        // A null state becomes an empty object, so the rest of the flow sees zero tracks.
        _state = state ?? new WishStatePushDto();
        // The build must run before the selection sync and redraw, since RefreshViews writes into
        // the controls it creates.
        EnsureBuilt();
        SyncDefaultSelections();
        RefreshViews();
        if (_layer != null)
        {
            _layer.Visible = true;
        }
        if (_overlay != null)
        {
            _overlay.Visible = true;
            // Focus lets key events reach the overlay's GuiInput, so Escape can close the modal.
            _overlay.GrabFocus();
        }
    }

    public void ApplyState(WishStatePushDto state)
    {
        _state = state ?? new WishStatePushDto();
        // While hidden, the state is only stored. A later Open replaces it with its own argument.
        if (!IsVisible)
        {
            return;
        }
        SyncDefaultSelections();
        RefreshViews();
    }

    public void Close()
    {
        // Clears the flag so a new request can start after reopening. A hook call still awaiting
        // will still write _state when it completes.
        _submitting = false;
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
        {
            _overlay.Visible = false;
        }
        if (_layer != null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.Visible = false;
        }
    }

    public void Dispose()
    {
        if (_layer != null && GodotObject.IsInstanceValid(_layer))
        {
            // QueueFree removes the layer together with its overlay children. Nulling both fields
            // below makes IsVisible false and makes the next Open rebuild the tree.
            _layer.QueueFree();
        }
        _layer = null!;
        _overlay = null!;
    }

    private void EnsureBuilt()
    {
        // Builds only once while the overlay node is alive.
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
        {
            return;
        }

        // When the game size is not positive, the fallback is 668+190 = 858 by 480+120 = 600.
        float gw = UIManager.GAME_W > 0 ? UIManager.GAME_W : (ModalWidth + 190f);
        float gh = UIManager.GAME_H > 0 ? UIManager.GAME_H : (ModalHeight + 120f);

        // Stays hidden until Open sets Visible.
        _layer = new CanvasLayer { Name = "GameplayWishChoiceLayer", Layer = 92, Visible = false };
        _parentLayer.AddChild(_layer);
        _overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _overlay.Name = "GameplayWishOverlay";
        // Stop keeps clicks from passing through to the game view under the modal.
        _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        _overlay.FocusMode = Control.FocusModeEnum.All;
        OfficialSkinPresets.ApplyBox(_overlay, 0f, 0f, gw, gh);
        // Connected on both the overlay and the scrim, because the full-screen scrim, which blocks
        // input, gets the mouse events first.
        _overlay.GuiInput += OnOverlayGuiInput;
        _layer.AddChild(_overlay);

        // 半透明遮罩 185/255
        _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "WishScrim", KitNineSliceScene);
        _scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _scrim.StretchFlag = 3;
        _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        // 185 of 255 makes the dimming about 73% opaque.
        _scrim.AlphaByte = 185;
        _scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_scrim, 0f, 0f, gw, gh);
        _scrim.RefreshVisual();
        _scrim.GuiInput += OnOverlayGuiInput;

        float panelW = ModalWidth;
        float panelH = ModalHeight;
        // Centres the panel; with the 858x600 fallback it lands at x = (858-668)/2 = 95 and y =
        // (600-480)/2 = 60.
        float panelX = Mathf.Round((gw - panelW) * 0.5f);
        float panelY = Mathf.Round((gh - panelH) * 0.5f);

        _windowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "WishWindowHost", KitNineSliceScene);
        _windowHost.AlphaByte = 255;
        _windowHost.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_windowHost, panelX, panelY, panelW, panelH);
        _windowHost.RefreshVisual();

        // The chrome's close action calls Close, the same as right-click or Escape.
        OfficialModalHelper.BuildWindowChrome(_windowHost, panelW, panelH, "周常许愿三选一 · 心愿锁定", Close, out _windowTitle, 192f);

        const float inset = 24f;
        float innerW = panelW - inset * 2f;
        // Running vertical cursor that each section below advances.
        float curY = 39f;

        // 1. 横幅区
        const float bannerH = 38f;
        OfficialNineSlice bannerBox = OfficialModalHelper.CreateDarkInset(_windowHost, "WishBannerBox", inset, curY, innerW, bannerH);
        _bannerLabel = OfficialModalHelper.CreateRichLabel(bannerBox, "WishBannerLabel", 10f, 4f, innerW - 20f, bannerH - 8f, "", 16, 0, false, GoldColor, 1);
        // 39 + 38 + 8 puts the tabs at y 85.
        curY += bannerH + 8f;

        // 2. 页签区
        float tabW = (innerW - 12f) / 3f;
        // Three fixed tabs, each (620-12)/3 ≈ 202.7 wide. A tab index is used directly as an index
        // into _state.Tracks, and OnTrackTabChanged ignores tabs beyond the track count.
        var (tabGrp, _) = OfficialSkinPresets.MakeOfficialTabBar(new[] { "装备书铁许愿", "灵兽修炼许愿", "上古玉魄许愿" }, false, OnTrackTabChanged, 0, tabW, 28f, 6);
        _trackTabs = tabGrp;
        _trackTabs.Name = "WishTrackTabs";
        _windowHost.AddChild(_trackTabs);
        OfficialSkinPresets.ApplyBox(_trackTabs, inset, curY, innerW, 28f);
        // 28 of tab height plus 8 of gap moves curY to 121.
        curY += 36f;

        // 3. 页签说明 & 部位列表
        float bodyH = panelH - curY - 32f - 36f - 24f;
        // bodyH = 480-121-32-36-24 = 267. The left column is 620*0.52-6 = 316.4 wide, and the
        // right column starts at x 352.4 and is 291.6 wide.
        float leftW = innerW * 0.52f - 6f;
        float rightX = inset + leftW + 12f;
        float rightW = innerW - leftW - 12f;

        // 左侧详情区
        OfficialNineSlice detailBox = OfficialModalHelper.CreateDarkInset(_windowHost, "WishTrackInfoBox", inset, curY, leftW, bodyH);
        float innerPadding = 10f;
        float detailInnerW = leftW - innerPadding * 2f;

        // The label is 267-57.6-20 = 189.4 tall, which leaves space under it for the locked-slot
        // bar.
        _trackDetailLabel = OfficialModalHelper.CreateRichLabel(detailBox, "WishTrackDetail", innerPadding, innerPadding, detailInnerW, bodyH - 57.6f - innerPadding * 2f, "", 16, 0, false, CreamTextColor, 1);

        // The bar sits at y 267-52.8-10 = 204.2 inside the detail box, flush with the bottom
        // padding.
        OfficialNineSlice lockedEchoBar = OfficialModalHelper.CreateLightSlotBar(detailBox, "WishLockedEchoBar", innerPadding, bodyH - 52.8f - innerPadding, detailInnerW, 52.8f);
        _lockedEchoLabel = OfficialModalHelper.CreateRichLabel(lockedEchoBar, "WishLockedEchoLabel", 6f, 4f, detailInnerW - 12f, 48f, "", 16, 0, false, DarkTextColor, 0);

        // 右侧心愿保底档位选择 (ScrollList)
        float rightListH = bodyH - 51.2f - 6f;
        // The list is 267-51.2-6 = 209.8 tall, leaving a 6 gap and the 51.2-high description box
        // under it.
        var (rList, rBar) = OfficialModalHelper.CreateScrollListWithBar(_windowHost, "WishSlot", rightX, curY, rightW, rightListH, 28f, 14f, withDarkBackdrop: true);
        _slotList = rList;
        _slotBar = rBar;
        _slotList.RowActivated += OnSlotSelected;

        // 右侧下方描述区
        OfficialNineSlice slotDescBox = OfficialModalHelper.CreateDarkInset(_windowHost, "WishSlotDescBox", rightX, curY + rightListH + 6f, rightW, 51.2f);
        _slotDescLabel = OfficialModalHelper.CreateRichLabel(slotDescBox, "WishSlotDescLabel", 6f, 4f, rightW - 12f, 46.4f, "", 16, 0, false, CreamTextColor, 1);

        // 4. 状态反馈区
        float feedbackY = panelH - 18f - 32f - 24f;
        // Sits at y 480-18-32-24 = 406, just above the footer at 430.
        _feedbackLabel = OfficialModalHelper.CreateRichLabel(_windowHost, "WishFeedbackLabel", inset, feedbackY, innerW, 24f, "", 16, 0, true, GoldColor, 1);

        // 5. 操作按钮区
        const float footerH = 32f;
        float footerY = panelH - 18f - footerH;
        const float actionW = 190f;
        // Both lambdas discard the returned Task, so the click returns while the handler keeps
        // running. The lock button sits at x 668-24-190 = 454.
        _refreshBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "WishRefreshBtn", "刷新服务端状态", inset, footerY, 136f, footerH, () => _ = HandleRefreshAsync(), primaryRed: false);
        _lockConfirmBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "WishLockConfirmBtn", "锁定心愿并接取", panelW - inset - actionW, footerY, actionW, footerH, () => _ = HandleConfirmLockAsync(), primaryRed: true);
    }

    /// <summary>
    /// Slot choice: the locked slot if it is found, otherwise the first slot. With no lock, the
    /// previous slot is kept but clamped.
    /// </summary>
    private void SyncDefaultSelections()
    {
        var tracks = _state.Tracks;
        if (tracks.Count == 0)
        {
            _selectedTrackIdx = 0;
            _selectedSlotIdx = 0;
            return;
        }
        // Track choice: the track whose GameplayId matches ActiveGameplayId (ignoring case),
        // otherwise the previous index clamped. For example, a stored index 5 with 3 tracks
        // becomes 2.
        if (!string.IsNullOrEmpty(_state.ActiveGameplayId))
        {
            int matchedIndex = tracks.FindIndex(t => string.Equals(t.GameplayId, _state.ActiveGameplayId, StringComparison.OrdinalIgnoreCase));
            if (matchedIndex >= 0)
            {
                _selectedTrackIdx = matchedIndex;
            }
        }
        _selectedTrackIdx = Math.Clamp(_selectedTrackIdx, 0, tracks.Count - 1);
        var track = tracks[_selectedTrackIdx];

        if (!string.IsNullOrEmpty(track.LockedSlotKey) && track.Slots.Count > 0)
        {
            int slotMatch = track.Slots.FindIndex(s => string.Equals(s.SlotKey, track.LockedSlotKey, StringComparison.OrdinalIgnoreCase));
            _selectedSlotIdx = slotMatch >= 0 ? slotMatch : 0;
        }
        else
        {
            // Math.Max keeps the upper bound at 0 or more for an empty Slots list, so Clamp never
            // gets a maximum below its minimum.
            _selectedSlotIdx = Math.Clamp(_selectedSlotIdx, 0, Math.Max(0, track.Slots.Count - 1));
        }
    }

    private void RefreshViews()
    {
        // The banner is updated even with no tracks. The early return below then leaves all other
        // controls showing their previous content.
        _bannerLabel?.SetContent(_state.StatusBannerZh);

        var tracks = _state.Tracks;
        if (tracks.Count == 0)
        {
            return;
        }

        _selectedTrackIdx = Math.Clamp(_selectedTrackIdx, 0, tracks.Count - 1);
        var track = tracks[_selectedTrackIdx];

        _suppressTabCallback = true;
        // The finally block resets the flag even if SelectTab throws, so later user tab clicks
        // still work.
        try { _trackTabs?.SelectTab(_selectedTrackIdx); } finally { _suppressTabCallback = false; }

        if (_trackDetailLabel != null)
        {
            string titleHtml = OfficialSkinPresets.WrapColor(GoldColor, $"【{track.TrackTitleZh}】", "#D");
            // An active run shows ring progress, for example 3/10; otherwise it shows how many
            // rounds were used of the weekly quota.
            string runStatusText = track.IsActiveRun
                ? OfficialSkinPresets.WrapColor(GoldColor, $"状态：进行中（第 {track.CurrentRing}/{track.MaxRings} 环）", "#D")
                : $"状态：本周已完成 {track.WeeklyUsedCount}/{track.WeeklyMaxQuota} 轮";

            string detailStr = $"{titleHtml}\n接取地点：{track.NpcLocationZh}\n{runStatusText}\n{track.RewardSummaryZh}\n\n{track.DescriptionZh}";
            _trackDetailLabel.SetContent(detailStr);
        }

        if (_lockedEchoLabel != null)
        {
            string echoStr = !string.IsNullOrEmpty(track.LockedSlotKey)
                ? $"当前锁定心愿部位：【{track.LockedSlotTitleZh}】\n第 {track.MaxRings} 环完成时必定保底发放该心愿！"
                : "当前尚未锁定心愿部位，请在右侧选取后点击【锁定心愿并接取】。";
            _lockedEchoLabel.SetContent(echoStr);
        }

        if (_slotList != null)
        {
            var labels = new string[track.Slots.Count];
            for (int i = 0; i < track.Slots.Count; i++)
            {
                var s = track.Slots[i];
                bool isLocked = string.Equals(s.SlotKey, track.LockedSlotKey, StringComparison.OrdinalIgnoreCase);
                // The locked slot gets a star and a "locked" suffix, found by a case-insensitive
                // key match.
                labels[i] = isLocked ? $"★ {s.TitleZh}（已锁定）" : s.TitleZh;
            }
            // -1 for an empty track, which shows the prompt text in UpdateSelectedSlotDescription
            // and is rejected by HandleConfirmLockAsync.
            _selectedSlotIdx = track.Slots.Count > 0 ? Math.Clamp(_selectedSlotIdx, 0, track.Slots.Count - 1) : -1;
            _slotList.SetVirtualOptions(labels, null, _selectedSlotIdx);
            _slotList.Visible = true;
            // Every redraw resets the list scroll to the top.
            _slotBar?.SetScrollRatio(0f, false);
        }

        UpdateSelectedSlotDescription(track);

        if (_lockConfirmBtn != null)
        {
            _lockConfirmBtn.SetCaption(track.IsActiveRun ? "切换并锁定心愿" : "锁定心愿并接取");
            // Disabled while a request runs or when the track has no slots.
            _lockConfirmBtn.SetDisabledState(_submitting || track.Slots.Count == 0);
        }
    }

    private void UpdateSelectedSlotDescription(WishTrackOptionDto track)
    {
        if (_slotDescLabel == null)
        {
            return;
        }
        // Also covers the -1 that RefreshViews sets for an empty track.
        if (_selectedSlotIdx < 0 || _selectedSlotIdx >= track.Slots.Count)
        {
            _slotDescLabel.SetContent("请选择一个保底许愿目标。");
            return;
        }
        var s = track.Slots[_selectedSlotIdx];
        string titleHtml = OfficialSkinPresets.WrapColor(GoldColor, $"【{s.TitleZh}】", "#D");
        _slotDescLabel.SetContent(titleHtml + " " + s.DetailZh);
    }

    /// <summary>
    /// Runs for user tab clicks. It selects the track's locked slot, or slot 0 when there is no
    /// lock or the locked key is not in Slots (FindIndex returns -1).
    /// </summary>
    private void OnTrackTabChanged(int index)
    {
        if (_suppressTabCallback || index < 0 || index >= _state.Tracks.Count)
        {
            return;
        }
        _selectedTrackIdx = index;
        var track = _state.Tracks[index];
        int matchedIndex = !string.IsNullOrEmpty(track.LockedSlotKey)
            ? track.Slots.FindIndex(s => string.Equals(s.SlotKey, track.LockedSlotKey, StringComparison.OrdinalIgnoreCase))
            : 0;
        _selectedSlotIdx = matchedIndex >= 0 ? matchedIndex : 0;
        RefreshViews();
    }

    /// <summary>
    /// Updates only the description and index without calling RefreshViews, so the list is not
    /// rebuilt and keeps its scroll position.
    /// </summary>
    private void OnSlotSelected(int index)
    {
        if (_selectedTrackIdx < 0 || _selectedTrackIdx >= _state.Tracks.Count)
        {
            return;
        }
        var track = _state.Tracks[_selectedTrackIdx];
        if (index < 0 || index >= track.Slots.Count)
        {
            return;
        }
        _selectedSlotIdx = index;
        UpdateSelectedSlotDescription(track);
    }

    private async System.Threading.Tasks.Task HandleRefreshAsync()
    {
        if (_submitting || OnRefreshRequested == null)
        {
            return;
        }
        _submitting = true;
        _feedbackLabel?.SetContent("正在同步服务端周常许愿状态…");
        try
        {
            var resp = await OnRefreshRequested();
            // When the response or its State is null, the state is unchanged and the "syncing"
            // message stays in the feedback label.
            if (resp?.State != null)
            {
                _state = resp.State;
                SyncDefaultSelections();
                RefreshViews();
                _feedbackLabel?.SetContent(OfficialSkinPresets.WrapColor(GoldColor, resp.MessageZh, "#D"));
            }
        }
        finally
        {
            _submitting = false;
            // Redraws after clearing the flag, because RefreshViews decides the lock button's
            // disabled state from _submitting.
            RefreshViews();
        }
    }

    private async System.Threading.Tasks.Task HandleConfirmLockAsync()
    {
        if (_submitting || OnLockWishRequested == null)
        {
            return;
        }
        if (_selectedTrackIdx < 0 || _selectedTrackIdx >= _state.Tracks.Count)
        {
            return;
        }
        var track = _state.Tracks[_selectedTrackIdx];
        if (_selectedSlotIdx < 0 || _selectedSlotIdx >= track.Slots.Count)
        {
            return;
        }

        // The track and key are taken before the await, so the request uses what was selected at
        // click time even if _state changes meanwhile.
        string slotKey = track.Slots[_selectedSlotIdx].SlotKey;
        _submitting = true;
        _lockConfirmBtn?.SetDisabledState(true);
        _feedbackLabel?.SetContent("正在向服务端锁定本周心愿并接取环链…");

        try
        {
            var resp = await OnLockWishRequested(track.GameplayId, slotKey);
            if (resp != null)
            {
                // Keeps the current state when the response has none, then re-syncs the selection
                // so it follows a locked slot.
                _state = resp.State ?? _state;
                SyncDefaultSelections();
                RefreshViews();
                // Gold for success, red for a refusal; a null response gets a fixed "connection
                // failed" message instead.
                int color = resp.Success ? GoldColor : DangerColor;
                _feedbackLabel?.SetContent(OfficialSkinPresets.WrapColor(color, resp.MessageZh, "#D"));
            }
            else
            {
                _feedbackLabel?.SetContent(OfficialSkinPresets.WrapColor(DangerColor, "未能连接服务端，请稍后重试。", "#D"));
            }
        }
        finally
        {
            _submitting = false;
            // Re-enables the button after the redraw above, whatever the outcome.
            _lockConfirmBtn?.SetDisabledState(false);
        }
    }

    /// <summary>
    /// Handles input for both the overlay and the scrim. AcceptEvent stops the closing click or key
    /// from reaching other nodes.
    /// </summary>
    private void OnOverlayGuiInput(InputEvent ev)
    {
        if (!IsVisible)
        {
            return;
        }
        if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
        {
            Close();
            _overlay?.AcceptEvent();
            return;
        }
        // Echo is excluded so a held Escape key closes the modal once rather than on each repeat.
        if (ev is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            Close();
            _overlay?.AcceptEvent();
        }
    }
}
