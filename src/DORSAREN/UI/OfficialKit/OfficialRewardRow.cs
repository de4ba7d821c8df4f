/*
 * Builds and lays out one reward row as a Godot control: it creates its kit children once in
 * _Ready, then RefreshRewardRow computes every child's box from the row size, the reward count and
 * MaxVisibleRewards. Exported setters store the new value and, once the row is ready, rerun either
 * the full layout or only SyncClaimAreaState, which switches the claim button, red dot and claimed
 * stamp by ClaimState. Slot events from the reward grid and clicks on the claim button are
 * re-emitted as row signals tagged with RowId, so a parent can tell rows apart.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 可领取的奖励行：左侧标题、右侧 4 格奖励、"领取"按钮。
/// </summary>
[GlobalClass]
public partial class OfficialRewardRow : Control
{
    /// <summary>
    /// Raised only from OnClaimButtonActivated, and only while the row is Claimable.
    /// </summary>
    [Signal] public delegate void ClaimRequestedEventHandler(string rowId);
    /// <summary>
    /// These four signals forward the reward grid's slot events, pairing the slot index with this
    /// row's RowId.
    /// </summary>
    [Signal] public delegate void RewardItemSelectedEventHandler(string rowId, int slotIndex);
    [Signal] public delegate void RewardItemRightClickedEventHandler(string rowId, int slotIndex);
    [Signal] public delegate void RewardItemHoveredEventHandler(string rowId, int slotIndex);
    [Signal] public delegate void RewardItemHoverExitedEventHandler(string rowId, int slotIndex);

    [Export] public string RowId { get; set; } = "";
    private string _titleMarkup = "";
    /// <summary>
    /// Null becomes empty, and an ordinally equal value returns early, so setting the same markup
    /// again does no layout work. Before _Ready, or while a refresh is running, the value is only
    /// stored.
    /// </summary>
    [Export] public string TitleMarkup { get => _titleMarkup; set { var next = value ?? ""; if (string.Equals(_titleMarkup, next, StringComparison.Ordinal)) return; _titleMarkup = next; if (_readyDone && !_inRefresh) RefreshRewardRow(); } }
    private string _subtitleMarkup = "";
    [Export] public string SubtitleMarkup { get => _subtitleMarkup; set { var next = value ?? ""; if (string.Equals(_subtitleMarkup, next, StringComparison.Ordinal)) return; _subtitleMarkup = next; if (_readyDone && !_inRefresh) RefreshRewardRow(); } }
    private string _claimButtonCaption = "领取";
    /// <summary>
    /// Caption changes only touch the claim area, so they call SyncClaimAreaState rather than a
    /// full relayout.
    /// </summary>
    [Export] public string ClaimButtonCaption { get => _claimButtonCaption; set { var next = value ?? "领取"; if (string.Equals(_claimButtonCaption, next, StringComparison.Ordinal)) return; _claimButtonCaption = next; if (_readyDone && !_inRefresh) SyncClaimAreaState(); } }
    private string _unreachedButtonCaption = "未达成";
    [Export] public string UnreachedButtonCaption { get => _unreachedButtonCaption; set { var next = value ?? "未达成"; if (string.Equals(_unreachedButtonCaption, next, StringComparison.Ordinal)) return; _unreachedButtonCaption = next; if (_readyDone && !_inRefresh) SyncClaimAreaState(); } }
    private OfficialRewardClaimState _claimState = OfficialRewardClaimState.Unreached;
    [Export]
    public OfficialRewardClaimState ClaimState
    {
        get => _claimState;
        set
        {
            if (_claimState == value) return;
            _claimState = value;
            // Layout does not depend on the state, so only the claim-area visuals are synced.
            if (_readyDone && !_inRefresh) SyncClaimAreaState();
        }
    }
    private float _rowWidth = 468f;
    [Export]
    public float RowWidth
    {
        get => _rowWidth;
        set
        {
            // The approximate float comparison keeps tiny rounding differences from triggering a
            // relayout.
            if (Mathf.IsEqualApprox(_rowWidth, value)) return;
            _rowWidth = value;
            if (_readyDone && !_inRefresh) RefreshRewardRow();
        }
    }
    private float _rowHeight = 79f;
    [Export]
    public float RowHeight
    {
        get => _rowHeight;
        set
        {
            if (Mathf.IsEqualApprox(_rowHeight, value)) return;
            _rowHeight = value;
            if (_readyDone && !_inRefresh) RefreshRewardRow();
        }
    }
    private int _rewardCellSize = 51;
    [Export]
    public int RewardCellSize
    {
        get => _rewardCellSize;
        set
        {
            if (_rewardCellSize == value) return;
            _rewardCellSize = value;
            if (_readyDone && !_inRefresh) RefreshRewardRow();
        }
    }
    private int _maxVisibleRewards = 4;
    [Export]
    public int MaxVisibleRewards
    {
        get => _maxVisibleRewards;
        set
        {
            if (_maxVisibleRewards == value) return;
            _maxVisibleRewards = value;
            if (_readyDone && !_inRefresh) RefreshRewardRow();
        }
    }
    private bool _showCardBackground = true;
    [Export]
    public bool ShowCardBackground
    {
        get => _showCardBackground;
        set
        {
            if (_showCardBackground == value) return;
            _showCardBackground = value;
            if (_readyDone && !_inRefresh) RefreshRewardRow();
        }
    }

    /// <summary>
    /// Exposes the field that is assigned only in EnsureChildren, so it is null until _Ready has
    /// run.
    /// </summary>
    public OfficialItemGrid RewardGrid => _rewardGrid;

    /// <summary>
    /// The row keeps its own copy of the reward list filled by Configure, so later changes to the
    /// caller's list do not reach the grid.
    /// </summary>
    private readonly List<OfficialGridItemData> _rewards = new();
    private OfficialNineSlice? _cardBg;
    private OfficialNineSlice? _titleTagBg;
    private OfficialRichText? _titleText;
    private OfficialRichText? _subtitleText;
    private OfficialItemGrid? _rewardGrid;
    private OfficialButton? _claimBtn;
    private OfficialNineSlice? _redDot;
    private OfficialNineSlice? _claimedStamp;
    /// <summary>
    /// Gates every setter-driven refresh, because the child fields are null until EnsureChildren
    /// has run.
    /// </summary>
    private bool _readyDone;
    /// <summary>
    /// Re-entrancy guard: setters that fire while a refresh is running skip their own refresh.
    /// </summary>
    private bool _inRefresh;

    public override void _Ready()
    {
        // The row itself ignores the mouse, so input goes to the grid and the claim button.
        MouseFilter = MouseFilterEnum.Ignore;
        // Children must exist before _readyDone is set, because refresh and sync dereference them
        // with the null-forgiving operator.
        EnsureChildren();
        _readyDone = true;
        RefreshRewardRow();
    }

    /// <summary>
    /// Each property assignment below may start a relayout as soon as the row is ready, while the
    /// old reward list is still in place. The final refresh then lays out the new rewards.
    /// </summary>
    public void Configure(string rowId, string titleMarkup, IReadOnlyList<OfficialGridItemData> rewards,
        OfficialRewardClaimState claimState, string subtitleMarkup = "")
    {
        RowId = rowId ?? "";
        TitleMarkup = titleMarkup ?? "";
        SubtitleMarkup = subtitleMarkup ?? "";
        ClaimState = claimState;
        // A null reward list leaves the row empty rather than throwing.
        _rewards.Clear();
        if (rewards != null)
            for (int i = 0; i < rewards.Count; i++)
                _rewards.Add(rewards[i]);
        if (_readyDone)
            RefreshRewardRow();
    }

    /// <summary>
    /// The explicit sync below still runs when the state is unchanged, because then the setter
    /// returns early without syncing.
    /// </summary>
    public void SetClaimState(OfficialRewardClaimState state)
    {
        ClaimState = state;
        if (_readyDone)
            SyncClaimAreaState();
    }

    /// <summary>
    /// Each EnsureKitChild result is kept in a field used by the layout code. The event handlers
    /// are subscribed here, so this method runs once per ready.
    /// </summary>
    private void EnsureChildren()
    {
        _cardBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "CardBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titleTagBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitleTagBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _subtitleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "SubtitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _rewardGrid = OfficialSkinPresets.EnsureKitChild<OfficialItemGrid>(this, "RewardGrid", "res://client/scripts/ui/official_kit/OfficialItemGrid.tscn");
        _claimBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ClaimBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _redDot = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "RedDotBadge", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _claimedStamp = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ClaimedStamp", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");

        _claimBtn.Activated += OnClaimButtonActivated;
        // The lambdas read RowId at emit time, so a later Configure call with a new id is
        // reflected in forwarded events.
        _rewardGrid.SlotSelected += idx => EmitSignal(SignalName.RewardItemSelected, RowId ?? "", idx);
        _rewardGrid.SlotRightClicked += idx => EmitSignal(SignalName.RewardItemRightClicked, RowId ?? "", idx);
        _rewardGrid.SlotHovered += idx => EmitSignal(SignalName.RewardItemHovered, RowId ?? "", idx);
        _rewardGrid.SlotHoverExited += idx => EmitSignal(SignalName.RewardItemHoverExited, RowId ?? "", idx);
    }

    public void RefreshRewardRow()
    {
        // Returns silently before ready, and during a nested call from a setter.
        if (!_readyDone || _inRefresh) return;
        _inRefresh = true;
        try
        {
        // Sizes are clamped to at least 320 by 64, and both the layout and the final control size
        // use the clamped values.
        float rw = Math.Max(320f, RowWidth);
        float rh = Math.Max(64f, RowHeight);
        _cardBg!.Visible = ShowCardBackground;
        if (ShowCardBackground)
        {
            _cardBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
            _cardBg.StretchFlag = 3;
            _cardBg.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
            OfficialSkinPresets.ApplyBox(_cardBg, 0, 0, rw, rh);
            _cardBg.RefreshVisual();
        }

        float btnW = 89f;
        float btnH = 28f;
        // Right-aligned with a 14 margin and vertically centred. With the defaults of 468 by 79
        // this gives btnX 365 and btnY 25.5.
        float btnX = rw - btnW - 14f;
        float btnY = (rh - btnH) * 0.5f;

        // With no rewards the grid still reserves MaxVisibleRewards slots. Otherwise it shows the
        // smaller of the count and that cap, and never fewer than 1: 2 rewards with a cap of 4
        // gives 2, and a cap of 0 with no rewards gives 1.
        int slots = Math.Max(1, _rewards.Count > 0 ? Math.Min(MaxVisibleRewards, _rewards.Count) : MaxVisibleRewards);
        int cellSize = Math.Max(40, RewardCellSize);
        const float gap = 6f;
        // Four 51-pixel cells with three 6-pixel gaps give 222.
        float gridW = slots * cellSize + Math.Max(0, slots - 1) * gap;
        const float titleLeft = 14f;
        const float titleW = 104f;
        // With at most two reward slots, the grid is pushed right against the button and the text
        // area widens to fill the space. For two 51-pixel cells at the default width, gridW is
        // 108, textRight is max(134, 365-108-24) = 233, and textW is max(104, 233-14-12) = 207.
        // Otherwise the grid starts at 130 and the text stays 104 wide.
        bool rewardRowDense = MaxVisibleRewards <= 2;
        float textRight = rewardRowDense
            ? Math.Max(titleLeft + titleW + 16f, btnX - gridW - 24f)
            : titleLeft + titleW + 12f;
        float textW = rewardRowDense ? Math.Max(titleW, textRight - titleLeft - 12f) : titleW;

        bool hasSubtitle = !string.IsNullOrWhiteSpace(SubtitleMarkup);
        const float titleH = 25f;
        // With a subtitle, the title sits just above the vertical centre: 79*0.5-25-1 = 13.5.
        // Without one, it is centred: (79-25)/2 = 27.
        float titleY = hasSubtitle ? (rh * 0.5f - titleH - 1f) : ((rh - titleH) * 0.5f);

        _titleTagBg!.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d00ce1406cce77a54c5964b9a7f5a05eb32f8e4e776d240d18ce0270a49f5ed3.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000033C:1548");
        _titleTagBg.StretchFlag = 3;
        OfficialSkinPresets.ApplyBox(_titleTagBg, titleLeft, titleY, titleW, titleH);
        _titleTagBg.RefreshVisual();

        _titleText!.FontSize = 16;
        _titleText.SingleLine = true;
        _titleText.AlignMode = 1;
        _titleText.DefaultColorRgb = 0xF5EED8;
        _titleText.EdgeColorRgb = 0x4A1808;
        _titleText.EdgeLen = 1;
        _titleText.BoundHeight = titleH;
        _titleText.VerticalBoundAlign = 1;
        OfficialSkinPresets.ApplyBox(_titleText, titleLeft, titleY, titleW, titleH);
        _titleText.SetContent(TitleMarkup);
        _subtitleText!.Visible = hasSubtitle;
        if (hasSubtitle)
        {
            const float subH = 22f;
            // The subtitle sits 3 pixels below the title, at 41.5 with the defaults. In the dense
            // layout it is inset by 4 and uses alignment mode 0 instead of 1.
            float subY = titleY + titleH + 3f;
            float subLeft = rewardRowDense ? titleLeft + 4f : titleLeft;
            float subW = rewardRowDense
                ? Math.Max(80f, textW - 4f)
                : textW;
            _subtitleText.FontSize = 16;
            _subtitleText.SingleLine = true;
            _subtitleText.AlignMode = rewardRowDense ? 0 : 1;
            _subtitleText.DefaultColorRgb = 0x5C3A1E;
            _subtitleText.BoundHeight = subH;
            _subtitleText.VerticalBoundAlign = 1;
            OfficialSkinPresets.ApplyBox(_subtitleText, subLeft, subY, subW, subH);
            _subtitleText.SetContent(SubtitleMarkup);
        }

        _rewardGrid!.AllowSelection = false;
        _rewardGrid.ShowEmptySlots = false;
        // The gap passed here matches the gap constant used above to compute gridW, so the grid's
        // width and textRight stay consistent.
        _rewardGrid.SetGridShape(slots, 1, cellSize, 6, -1);
        _rewardGrid.SetItems(_rewards);
        // The grid is vertically centred, at (79-51)/2 = 14 with the defaults.
        float gridTop = (rh - cellSize) * 0.5f;
        _rewardGrid.Position = OfficialSkinPresets.Vec(textRight, gridTop);

        _claimBtn!.StretchFlag = 3;
        _claimBtn.PatchMargins = OfficialSkinPresets.RedClaimButtonPatch;
        _claimBtn.FontSize = 16;
        _claimBtn.ColorRgb = 0xF5EED8;
        _claimBtn.EdgeColorRgb = 0x4A1808;
        _claimBtn.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(_claimBtn, btnX, btnY, btnW, btnH);
        _claimBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/46a964c0369a834ffc2780b3963ef7eb8da10bc9433d49697220795b192d24e9.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000115:6032"));

        const float rdSize = 14f;
        _redDot!.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/a0be81930dcc2e365297fe4a4cafbc4cdaec58f69272c91efed93a7cce3f72d8.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000083:1256");
        _redDot.StretchFlag = 0;
        // The badge overlaps the button's top-right corner by 65% of its width and sits 35% of its
        // height above the button: x 444.9, y 20.6 with the defaults.
        OfficialSkinPresets.ApplyBox(_redDot, btnX + btnW - rdSize * 0.65f, btnY - rdSize * 0.35f, rdSize, rdSize);
        _redDot.RefreshVisual();

        const float stampW = 68f;
        const float stampH = 32f;
        _claimedStamp!.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/35f79c740bf72a68049615fa6dd2359942864bf88a76541c01067c97fe937ba6.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000008A:2816");
        _claimedStamp.StretchFlag = 0;
        // The stamp is centred on the button's column and on the row's height, at (375.5, 23.5)
        // with the defaults, so it takes the button's place when claimed.
        OfficialSkinPresets.ApplyBox(_claimedStamp, btnX + (btnW - stampW) * 0.5f, (rh - stampH) * 0.5f, stampW, stampH);
        _claimedStamp.RefreshVisual();

        // The claim-area visibility is applied after the boxes, so a relayout never leaves a
        // hidden child shown.
        SyncClaimAreaState();

        var wholeSz = OfficialSkinPresets.Vec(rw, rh);
        // Both are set, so containers reserve the clamped row size and the control itself matches
        // it.
        CustomMinimumSize = wholeSz;
        Size = wholeSz;
        }
        finally
        {
            // Cleared in finally, so a throw during layout does not block every later refresh.
            _inRefresh = false;
        }
    }

    /// <summary>
    /// This relies on EnsureChildren having run, and every caller checks _readyDone first. Only
    /// Claimable shows the red dot and an enabled button.
    /// </summary>
    private void SyncClaimAreaState()
    {
        switch (ClaimState)
        {
            case OfficialRewardClaimState.Claimable:
                _claimBtn!.Visible = true;
                _claimBtn.IsDisabled = false;
                _claimBtn.CaptionText = ClaimButtonCaption;
                _claimBtn.RefreshAll();
                _redDot!.Visible = true;
                _redDot.RefreshVisual();
                _claimedStamp!.Visible = false;
                break;
            case OfficialRewardClaimState.Claimed:
                _claimBtn!.Visible = false;
                _redDot!.Visible = false;
                _claimedStamp!.Visible = true;
                _claimedStamp.RefreshVisual();
                break;
            // Unreached, and any other state value, shows a disabled button with the unreached
            // caption.
            default:
                _claimBtn!.Visible = true;
                _claimBtn.IsDisabled = true;
                _claimBtn.CaptionText = UnreachedButtonCaption;
                _claimBtn.RefreshAll();
                _redDot!.Visible = false;
                _claimedStamp!.Visible = false;
                break;
        }
    }

    private void OnClaimButtonActivated()
    {
        // This check applies even if the button still raises Activated, so a disabled or hidden
        // button never requests a claim.
        if (ClaimState != OfficialRewardClaimState.Claimable)
            return;
        EmitSignal(SignalName.ClaimRequested, RowId ?? "");
    }
}
