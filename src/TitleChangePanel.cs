/*
 * Shows the first stored character's owned titles, its current title and the selected title's
 * description, and sends equip or hide requests through TitleNetClient. Refresh seeds state from
 * the client's title cache or the character record, and OnOpened then asks the server for a fresh
 * list. Two server events, TitlesUpdated and ActiveTitleChanged, overwrite the panel's fields and
 * are subscribed only between OnOpened and OnClosed or tree exit. Every state change ends in the
 * same redraw helpers: rebuild the filtered list, re-mark the selection, rewrite the current
 * title, and usually the description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 称谓改变面板：拥有称谓列表 + 搜索 + 说明 + 更改/隐藏 + CloseBtn。
/// </summary>
public partial class TitleChangePanel : DataBoundPanel
{
    public const int WINDOW_ID = 11;
    public const int PANEL_W = 372;
    public const int PANEL_H = 440;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    /// <summary>
    /// Store fields this panel watches; characters supply the leader whose titles are shown.
    /// </summary>
    protected override StoreField[] DependsOn => new[] { StoreField.Characters, StoreField.PartyOrder };

    /// <summary>
    /// Zero means no character; every request and server-event filter checks for a positive id.
    /// </summary>
    private long _characterId = 0L;
    private string _activeTitleId = string.Empty;
    private string _activeTitleName = string.Empty;
    /// <summary>
    /// Kept beside _selectedIdx so a new snapshot can find the same title again after the list
    /// order changes.
    /// </summary>
    private string _selectedTitleId = string.Empty;
    private bool _isHidden = false;
    /// <summary>
    /// False until a server snapshot or active-title event arrives; until then RefreshCurrentTitle
    /// may fall back to the character record.
    /// </summary>
    private bool _hasAuthoritativeSync = false;
    /// <summary>
    /// Guards against subscribing twice to the static TitleNetClient events, which would run each
    /// handler twice per event.
    /// </summary>
    private bool _eventsBound = false;
    /// <summary>
    /// True only while base.OnOpened runs, so that a Refresh called from there does not send a
    /// second fetch beside the one OnOpened sends.
    /// </summary>
    private bool _isOpeningRefresh = false;
    private readonly List<TitleEntryDto> _titles = new();

    private OfficialRichText _currentTitleValue;
    private OfficialSearchBox _searchBox;
    private OfficialScrollList _titleList;
    private OfficialScrollBar _titleScrollBar;
    private OfficialRichText _descLabel;
    /// <summary>
    /// Index into _titles (source order), not into the filtered display rows; -1 means nothing is
    /// selected.
    /// </summary>
    private int _selectedIdx = -1;

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();
        BuildLayout();
        Refresh();
        // Deferred so the box size is applied again after the node's first layout pass, then the
        // background is redrawn to match.
        CallDeferred(MethodName.FitSize);
    }

    private void FitSize()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);
        SyncBackgroundNow();
    }

    public override void OnOpened()
    {
        // Push handlers are registered before the events are bound, so server updates reach the
        // handlers below once the panel is open.
        TitleNetClient.EnsurePushHandlersRegistered();
        BindTitleEvents();
        _isOpeningRefresh = true;
        // The finally block clears the flag even if base.OnOpened throws, so later Refresh calls
        // can still fetch on a character switch.
        try
        {
            base.OnOpened();
        }
        finally
        {
            _isOpeningRefresh = false;
        }
        FitSize();
        CenterOnGameArea();
        // Fetches fresh titles on each open when a leader exists; the result comes back through
        // OnTitlesUpdated.
        if (_characterId > 0)
            TitleNetClient.FetchTitlesAsync(_characterId);
    }

    public override void OnClosed()
    {
        // Unsubscribing here means a closed panel no longer reacts to server title pushes.
        UnbindTitleEvents();
        base.OnClosed();
        GameLog.D("[UI] TitleChangePanel Closed");
    }

    public override void _ExitTree()
    {
        // Also unbinds when the node leaves the tree without OnClosed, so the static events keep
        // no handler on a freed panel.
        UnbindTitleEvents();
        base._ExitTree();
    }

    protected override void Refresh()
    {
        // The leader is always the first character in the store list; an empty or missing list
        // gives id 0 and the empty state.
        var leader = ResolveLeaderCharacter();
        var prevCharId = _characterId;
        var nextCharId = leader?.Id ?? 0L;
        var characterSwitched = nextCharId != prevCharId;
        _characterId = nextCharId;
        if (_characterId <= 0)
        {
            ApplyEmptyCharacterState();
            return;
        }

        // A cached response is applied as if it came from the server, including its hidden flag
        // and selection rules.
        if (TitleNetClient.TryGetCachedTitles(_characterId, out var cached) && cached != null)
        {
            ApplyTitleSnapshot(cached);
        }
        else
        {
            // With no cache the list stays empty and the current title comes from the character
            // record until a fetch answers.
            _titles.Clear();
            _hasAuthoritativeSync = false;
            _activeTitleId = leader?.ActiveTitleId ?? string.Empty;
            _activeTitleName = leader?.ActiveTitleName ?? string.Empty;
            // A non-null but empty name is read as hidden: ActiveTitleName "" gives hidden, while
            // null or any text gives not hidden.
            _isHidden = leader?.ActiveTitleName != null && leader.ActiveTitleName.Length == 0;
            _selectedIdx = -1;
            _selectedTitleId = string.Empty;
            RefreshListItems();
            RefreshCurrentTitle();
            RefreshListVisuals();
            RefreshDescription();
        }

        // Fetches only when the leader changed while the panel is visible and outside the opening
        // pass, so plain data refreshes of the same character send no request.
        if (!_isOpeningRefresh && characterSwitched && Visible)
            TitleNetClient.FetchTitlesAsync(_characterId);
    }

    private void BuildLayout()
    {
        // Sets the panel box before the children are laid out; FitSize applies it again after the
        // first frame.
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);

        var shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "WindowShell",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        shell.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        shell.StretchFlag = 3;
        shell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        shell.TileCenter = true;
        shell.MouseFilter = Control.MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(shell, 0, 0, PANEL_W, PANEL_H);
        shell.RefreshVisual();

        var titleBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitleBar",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        titleBar.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        titleBar.StretchFlag = 1;
        titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
        titleBar.TileCenter = true;
        titleBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titleBar, 0, 0, PANEL_W, 31);
        titleBar.RefreshVisual();

        var titlePlate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitlePlate",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        titlePlate.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        titlePlate.StretchFlag = 1;
        titlePlate.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        titlePlate.TileCenter = true;
        titlePlate.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titlePlate, 90, 0, 192, 27);
        titlePlate.RefreshVisual();

        var titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        titleLabel.FontSize = 16;
        titleLabel.SingleLine = true;
        titleLabel.AlignMode = 1;
        titleLabel.DefaultColorRgb = 0xFFFFFF;
        titleLabel.EdgeColorRgb = 0x1A120B;
        titleLabel.EdgeLen = 1;
        titleLabel.BoundHeight = 26;
        titleLabel.VerticalBoundAlign = 1;
        titleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titleLabel, 40, 3, 292, 26);
        titleLabel.SetContent("更改称谓");

        var closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "CloseBtn",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        closeBtn.StretchFlag = 0;
        // Close button sits at x = 372 - 26 = 346, six pixels down, as an 18 by 18 square.
        OfficialSkinPresets.ApplyBox(closeBtn, PANEL_W - 26, 6, 18, 18);
        closeBtn.SetFrames(OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        closeBtn.Activated += OnCloseRequested;

        const int labelColW = 76;
        // The value slot starts after the 76-pixel label column: 18 + 76 + 2 = 96, and runs to 18
        // pixels from the right edge, so slotW = 372 - 18 - 96 = 258.
        const int slotX = 18 + labelColW + 2;
        const int slotW = PANEL_W - 18 - slotX;
        const int slotY = 40;
        const int slotH = 28;
        const int labelH = 28;
        const int listBottom = 282;

        var curTitleTag = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "CurTitleTag",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        curTitleTag.FontSize = 16;
        curTitleTag.SingleLine = true;
        curTitleTag.AlignMode = 0;
        curTitleTag.DefaultColorRgb = 0xF5EED8;
        curTitleTag.EdgeColorRgb = 0x1A120B;
        curTitleTag.EdgeLen = 1;
        curTitleTag.BoundHeight = labelH;
        curTitleTag.VerticalBoundAlign = 1;
        curTitleTag.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(curTitleTag, 18, 40, labelColW, labelH);
        curTitleTag.SetContent("当前称谓");

        var curTitleSlotBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "CurTitleSlotBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        curTitleSlotBg.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
        curTitleSlotBg.StretchFlag = 3;
        curTitleSlotBg.PatchMargins = OfficialSkinPresets.LightSilverSlotBarPatch;
        curTitleSlotBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(curTitleSlotBg, slotX, slotY, slotW, slotH);
        curTitleSlotBg.RefreshVisual();

        _currentTitleValue = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "CurTitleVal",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _currentTitleValue.FontSize = 16;
        _currentTitleValue.SingleLine = true;
        _currentTitleValue.AlignMode = 1;
        _currentTitleValue.DefaultColorRgb = 0x121423;
        _currentTitleValue.EdgeLen = 0;
        _currentTitleValue.BoundHeight = slotH;
        _currentTitleValue.VerticalBoundAlign = 1;
        _currentTitleValue.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The value text is inset six pixels on each side of the slot: x 102, width 246.
        OfficialSkinPresets.ApplyBox(_currentTitleValue, slotX + 6, slotY, slotW - 12, slotH);

        var listHeader = OfficialSkinPresets.EnsureKitChild<OfficialSectionHeader>(this, "ListHeader",
            "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn");
        listHeader.TitleMarkup = "拥有称谓";
        OfficialSkinPresets.ApplyBox(listHeader, 18, 74, PANEL_W - 36, 26);

        const int contentX = 18;
        const int contentW = PANEL_W - 36;
        const int rowSpacing = 14;
        const int searchY = 102;
        const int searchH = 28;
        _searchBox = OfficialSkinPresets.EnsureKitChild<OfficialSearchBox>(this, "TitleSearchBox",
            "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn");
        _searchBox.BoxWidth = contentW;
        _searchBox.BoxHeight = searchH;
        _searchBox.PlaceholderText = "搜索称谓名称或说明...";
        OfficialSkinPresets.ApplyBox(_searchBox, contentX, searchY, contentW, searchH);

        // The list begins four pixels below the search box (102 + 28 + 4 = 134) and ends at
        // listBottom, giving 282 - 134 = 148 pixels of height.
        var listTopWithSearch = searchY + searchH + 4;
        var listHeightWithSearch = listBottom - listTopWithSearch;
        var listPair = OfficialModalHelper.CreateScrollListWithBar(
            this, "TitleScroll",
            contentX, listTopWithSearch, contentW, listHeightWithSearch,
            28, rowSpacing, true);
        _titleList = listPair.list;
        _titleScrollBar = listPair.bar;
        // Row colours and activation are resolved through source indices because the list shows
        // filtered display rows.
        _titleList.RowColorRgbResolver = ResolveTitleRowColor;
        _titleList.RowActivated += OnTitleRowActivated;
        // The search box filters rows using captions from BuildTitleCaptions and the test in
        // MatchTitleSearch; after each filter change the highlighted row is mapped again.
        _titleList.AttachSearchBox(_searchBox,
            BuildTitleCaptions,
            MatchTitleSearch,
            _ => SyncTitleSelectionVisual());

        var descInset = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "DescInsetBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        descInset.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        descInset.StretchFlag = 3;
        descInset.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        descInset.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(descInset, contentX, 288, contentW, 104);
        descInset.RefreshVisual();

        _descLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "DescLabel",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _descLabel.FontSize = 16;
        _descLabel.SingleLine = false;
        _descLabel.AlignMode = 0;
        _descLabel.LineSpace = 4;
        _descLabel.DefaultColorRgb = 0xF5EED8;
        _descLabel.EdgeColorRgb = 0x1A120B;
        _descLabel.EdgeLen = 1;
        _descLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_descLabel, 28, 296, contentW - 20, 88);

        const int actionW = 90;
        const int actionH = 28;
        const int actionGap = 12;
        // Both action buttons sit 12 pixels above the bottom edge: y = 440 - 28 - 12 = 400.
        var actionY = PANEL_H - actionH - 12;
        var hideBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "HideBtn",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(hideBtn,
            "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            OfficialSkinPresets.BlueSecondaryButtonPatch);
        hideBtn.CaptionText = "隐 藏";
        // Hide sits one button width plus a 12-pixel gap left of Change: x = 372 - 18 - 180 - 12 =
        // 162, while Change starts at 372 - 18 - 90 = 264.
        OfficialSkinPresets.ApplyBox(hideBtn, PANEL_W - 18 - actionW * 2 - actionGap, actionY, actionW, actionH);
        hideBtn.Activated += OnHidePressed;

        var changeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ChangeBtn",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(changeBtn,
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
            OfficialSkinPresets.RedButtonPatch);
        changeBtn.CaptionText = "改 变";
        OfficialSkinPresets.ApplyBox(changeBtn, PANEL_W - 18 - actionW, actionY, actionW, actionH);
        changeBtn.Activated += OnChangePressed;

        _selectedIdx = -1;
    }

    private void BindTitleEvents()
    {
        if (_eventsBound)
            return;
        TitleNetClient.TitlesUpdated += OnTitlesUpdated;
        TitleNetClient.ActiveTitleChanged += OnActiveTitleChanged;
        _eventsBound = true;
    }

    private void UnbindTitleEvents()
    {
        if (!_eventsBound)
            return;
        TitleNetClient.TitlesUpdated -= OnTitlesUpdated;
        TitleNetClient.ActiveTitleChanged -= OnActiveTitleChanged;
        _eventsBound = false;
    }

    private static CharacterDto? ResolveLeaderCharacter()
    {
        var list = ClientStore.Instance?.Characters;
        return list is { Count: > 0 } ? list[0] : null;
    }

    /// <summary>
    /// Resets every title field, including the authoritative flag, so the panel shows "none" and
    /// the no-character description.
    /// </summary>
    private void ApplyEmptyCharacterState()
    {
        _titles.Clear();
        _activeTitleId = string.Empty;
        _activeTitleName = string.Empty;
        _selectedTitleId = string.Empty;
        _isHidden = false;
        _hasAuthoritativeSync = false;
        _selectedIdx = -1;
        RefreshListItems();
        RefreshCurrentTitle();
        RefreshListVisuals();
        RefreshDescription();
    }

    /// <summary>
    /// Replaces the whole list and active state with the server snapshot and marks the state as
    /// authoritative.
    /// </summary>
    private void ApplyTitleSnapshot(TitleListResponseDto resp)
    {
        _titles.Clear();
        if (resp.Titles != null)
            _titles.AddRange(resp.Titles);
        _activeTitleId = resp.ActiveTitleId ?? string.Empty;
        _activeTitleName = resp.ActiveTitleName ?? string.Empty;
        _isHidden = resp.IsHidden;
        _hasAuthoritativeSync = true;
        // Selection keeps, in order: the previously selected id, then the active id, then the
        // first row flagged IsEquipped, then row 0. For example, with rows A, B, C, a prior
        // selection of C and active B, C stays selected even if its position moved.
        var nextIdx = -1;
        if (_titles.Count > 0)
        {
            if (!string.IsNullOrEmpty(_selectedTitleId))
                nextIdx = _titles.FindIndex(t => string.Equals(t.TitleId, _selectedTitleId, StringComparison.Ordinal));
            if (nextIdx < 0 && !string.IsNullOrEmpty(_activeTitleId))
                nextIdx = _titles.FindIndex(t => string.Equals(t.TitleId, _activeTitleId, StringComparison.Ordinal));
            if (nextIdx < 0)
                nextIdx = _titles.FindIndex(t => t.IsEquipped);
            if (nextIdx < 0)
                nextIdx = 0;
        }
        _selectedIdx = nextIdx;
        // The id is taken again from the chosen row, so an empty list leaves both index -1 and an
        // empty id.
        _selectedTitleId = _selectedIdx >= 0 && _selectedIdx < _titles.Count
            ? _titles[_selectedIdx].TitleId
            : string.Empty;
        RefreshListItems();
        RefreshCurrentTitle();
        RefreshListVisuals();
        RefreshDescription();
    }

    private void OnTitlesUpdated(TitleListResponseDto resp)
    {
        // Ignored while hidden or freed; OnOpened fetches again on the next open, so no update is
        // lost from view.
        if (resp == null || !GodotObject.IsInstanceValid(this) || !Visible)
            return;
        // Responses for another character are dropped; a response with id 0 is accepted for
        // whichever character is shown.
        if (_characterId > 0 && resp.CharacterId > 0 && resp.CharacterId != _characterId)
            return;
        // With no leader known, the response's character is adopted so later requests and filters
        // use it.
        if (_characterId <= 0 && resp.CharacterId > 0)
            _characterId = resp.CharacterId;
        ApplyTitleSnapshot(resp);
    }

    /// <summary>
    /// Applies an equip or hide result without a full list; the IsEquipped flags are rewritten in
    /// place to match.
    /// </summary>
    private void OnActiveTitleChanged(long characterId, string? titleId, string? titleName, bool isHidden)
    {
        if (!GodotObject.IsInstanceValid(this) || !Visible)
            return;
        if (_characterId > 0 && characterId > 0 && characterId != _characterId)
            return;

        _activeTitleId = titleId ?? string.Empty;
        _activeTitleName = titleName ?? string.Empty;
        _isHidden = isHidden;
        _hasAuthoritativeSync = true;
        // Each row's flag is true only for the row whose id equals the new active id, and false
        // for all rows when hidden.
        for (var i = 0; i < _titles.Count; i++)
            _titles[i].IsEquipped = !isHidden &&
                                    !string.IsNullOrEmpty(_activeTitleId) &&
                                    string.Equals(_titles[i].TitleId, _activeTitleId, StringComparison.Ordinal);

        // An active id missing from the list, such as a title granted after the last fetch,
        // triggers a full refetch for this character.
        if (!isHidden && !string.IsNullOrEmpty(_activeTitleId) &&
            !_titles.Any(t => string.Equals(t.TitleId, _activeTitleId, StringComparison.Ordinal)) &&
            _characterId > 0)
        {
            TitleNetClient.FetchTitlesAsync(_characterId);
        }

        // The description is not redrawn here, since the selection itself does not change.
        RefreshListItems();
        RefreshCurrentTitle();
        RefreshListVisuals();
    }

    /// <summary>
    /// Hidden overrides everything; otherwise a row counts as equipped if its own flag is set or
    /// its id matches the active id, so stale flags still show as equipped.
    /// </summary>
    private bool IsTitleEquipped(TitleEntryDto entry)
    {
        return !_isHidden &&
               (entry.IsEquipped ||
                (!string.IsNullOrEmpty(_activeTitleId) &&
                 string.Equals(entry.TitleId, _activeTitleId, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Captions line up with _titles by index; the equipped row gets a star prefix and a
    /// current-title suffix.
    /// </summary>
    private string[] BuildTitleCaptions()
    {
        var captions = new string[_titles.Count];
        for (var i = 0; i < _titles.Count; i++)
        {
            var title = _titles[i];
            var name = title.Name ?? string.Empty;
            captions[i] = IsTitleEquipped(title) ? "★ " + name + " (当前)" : name;
        }

        return captions;
    }

    /// <summary>
    /// Matching ignores case and tests the display caption first, then the raw name and
    /// description, so a keyword found only in a description still keeps the row.
    /// </summary>
    private bool MatchTitleSearch(string caption, int srcIdx, string keyword)
    {
        if (string.IsNullOrEmpty(keyword))
            return true;
        if (caption.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            return true;
        if (srcIdx >= 0 && srcIdx < _titles.Count)
        {
            var title = _titles[srcIdx];
            return (!string.IsNullOrEmpty(title.Name) && title.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrEmpty(title.Description) && title.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for the list's default colour and a fixed highlight colour for the equipped row;
    /// out-of-range indices also get 0.
    /// </summary>
    private int ResolveTitleRowColor(int displayIdx)
    {
        if (_titleList == null)
            return 0;
        var srcIdx = _titleList.ResolveSourceIndex(displayIdx);
        if (srcIdx < 0 || srcIdx >= _titles.Count)
            return 0;
        return IsTitleEquipped(_titles[srcIdx])
            ? 0x6DF33A
            : 0;
    }

    /// <summary>
    /// Display rows are mapped back to source rows before selecting, so a click stays correct while
    /// a search filter is active.
    /// </summary>
    private void OnTitleRowActivated(int displayIdx)
    {
        if (_titleList == null)
            return;
        var srcIdx = _titleList.ResolveSourceIndex(displayIdx);
        if (srcIdx < 0 || srcIdx >= _titles.Count)
            return;
        OnTitleSelected(srcIdx);
    }

    private void RefreshListItems()
    {
        if (_titleList == null)
            return;
        // Reapplying the filter rebuilds rows from fresh captions, then the selection is re-marked
        // in the new display order.
        _titleList.RefreshSearchFilter();
        SyncTitleSelectionVisual();
    }

    /// <summary>
    /// Finds the display position of the selected source row among the filtered rows; if the search
    /// hides it, no row is marked but _selectedIdx is kept.
    /// </summary>
    private void SyncTitleSelectionVisual()
    {
        if (_titleList == null)
            return;
        var displayIdx = -1;
        if (_selectedIdx >= 0 && _selectedIdx < _titles.Count)
        {
            var filtered = _titleList.FilteredSourceIndices;
            // For example, with filtered rows [4, 7, 9] and _selectedIdx 7, the marked display row
            // is 1.
            for (var d = 0; d < filtered.Length; d++)
            {
                if (filtered[d] == _selectedIdx)
                {
                    displayIdx = d;
                    break;
                }
            }
        }
        _titleList.SetSelectedIndex(displayIdx);
        _titleList.RefreshVirtualRows();
    }

    /// <summary>
    /// Order of precedence: hidden state (with the name if known), then the active name, then, only
    /// before any server sync, the name from the character record, and finally the "none" text.
    /// </summary>
    private void RefreshCurrentTitle()
    {
        string titleText;
        if (_isHidden)
            titleText = string.IsNullOrWhiteSpace(_activeTitleName) ? "已隐藏" : _activeTitleName + "（已隐藏）";
        else if (!string.IsNullOrWhiteSpace(_activeTitleName))
            titleText = _activeTitleName;
        else if (_characterId > 0 && !_hasAuthoritativeSync)
        {
            var fromProfile = ResolveLeaderCharacter();
            var display = fromProfile != null ? TitleNetClient.ResolveDisplayTitle(fromProfile) : string.Empty;
            titleText = string.IsNullOrWhiteSpace(display) ? "无" : display;
        }
        else
            titleText = "无";

        // The null check covers a call before BuildLayout has created the value label.
        _currentTitleValue?.SetContent(titleText);
    }

    /// <summary>
    /// Only changes local selection; nothing is sent until the change button is pressed.
    /// </summary>
    private void OnTitleSelected(int idx)
    {
        if (idx < 0 || idx >= _titles.Count) return;
        _selectedIdx = idx;
        _selectedTitleId = _titles[idx].TitleId ?? string.Empty;
        RefreshListVisuals();
        RefreshDescription();
    }

    private void RefreshListVisuals()
    {
        SyncTitleSelectionVisual();
    }

    /// <summary>
    /// Messages are chosen in order: no character, empty list, no selection, then the selected
    /// row's description or a placeholder when it is blank.
    /// </summary>
    private void RefreshDescription()
    {
        if (_descLabel == null) return;
        if (_characterId <= 0)
        {
            _descLabel.SetContent("暂未获得称谓，当前未检测到可用角色。");
            return;
        }
        if (_titles.Count == 0)
        {
            _descLabel.SetContent("暂未获得称谓，完成成就或奇遇后可在此更换或隐藏。");
            return;
        }
        if (_selectedIdx < 0 || _selectedIdx >= _titles.Count)
        {
            _descLabel.SetContent("请在上方列表选择一个称谓查看说明。");
            return;
        }
        var desc = _titles[_selectedIdx].Description;
        _descLabel.SetContent(string.IsNullOrWhiteSpace(desc) ? "暂无称谓说明" : desc);
    }

    /// <summary>
    /// Checks for a character, a valid selected row and a non-empty title id before sending the
    /// equip request.
    /// </summary>
    private void OnChangePressed()
    {
        if (_characterId <= 0)
        {
            _descLabel?.SetContent("暂未获得称谓，当前未检测到可用角色。");
            return;
        }
        if (_titles.Count == 0 || _selectedIdx < 0 || _selectedIdx >= _titles.Count)
        {
            _descLabel?.SetContent("暂未获得称谓，当前无可穿戴条目。");
            return;
        }
        var selected = _titles[_selectedIdx];
        if (string.IsNullOrEmpty(selected.TitleId))
        {
            _descLabel?.SetContent("当前称谓缺少有效标识，暂无法佩戴。");
            return;
        }
        // The panel's fields are not changed here; the display only changes when a server event
        // handler runs.
        TitleNetClient.EquipTitleAsync(_characterId, selected.TitleId);
        GameLog.D($"[UI] TitleChangePanel · 称谓改变请求: charId={_characterId} titleId={selected.TitleId} name={selected.Name}");
    }

    private void OnHidePressed()
    {
        if (_characterId <= 0)
        {
            _descLabel?.SetContent("暂未获得称谓，当前未检测到可用角色。");
            return;
        }
        // An empty title id is sent as the hide request; the list keeps all its rows.
        TitleNetClient.EquipTitleAsync(_characterId, string.Empty);
        // The description is rewritten only when the list is empty, since otherwise it still shows
        // the selected title's text.
        if (_titles.Count == 0)
            _descLabel?.SetContent("暂未获得称谓，已请求隐藏头顶称谓。");
        GameLog.D($"[UI] TitleChangePanel · 称谓隐藏请求(列表不删项): charId={_characterId}");
    }

    private void OnCloseRequested()
    {
        // Closing goes through the window manager by id, which leads to OnClosed and the event
        // unbinding.
        UIManager.Instance?.CloseWindow(WINDOW_ID);
    }
}
