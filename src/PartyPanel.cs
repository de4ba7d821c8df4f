/*
 * Shows up to five active party members in a window built on a mounted whole-UI scene: a model
 * thumbnail plus name, faction, level and slot number for each slot, the formation label, and a
 * follower toggle. Data comes from ClientStore, and the overridden Refresh and OnOpened both route
 * to RefreshWholeParty. That method rebinds each slot and queues model loads, which _Process
 * drains a few per frame. Clicking a slot selects it and shows its frame; dropping one slot's card
 * on another passes both ids to OnCardDropped, which asks PartyViewModel to swap them. The window
 * position is kept across closes in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq; // FirstOrDefault
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client.Services;

/// <summary>
/// 队伍 (ActiveParty). 5 张角色立绘图鉴 (CharacterModelThumb) + 队伍阵法 + 队友跟随开关.
/// 点卡 = 选中; 拖卡对调上阵位置. data via ClientStore; ops via PartyViewModel.
/// </summary>
public partial class PartyPanel : DataBoundPanel, IPanelView<PartyViewModel>
{
    public const int WINDOW_ID = 14;
    public const int PANEL_W = 736;
    private const string PartyWholeScenePath = "res://client/scenes/ui/official_compiled/whole-ui-c532a5eccc50e0bb388de3eb79ad044c.tscn";

    /// <summary>
    /// Sizes every per-slot array below, and caps how many members are shown no matter how large
    /// the store's active count is.
    /// </summary>
    private const int PARTY_SLOTS = 5;
    /// <summary>
    /// Upper bound on thumbnail loads started in one _Process call, so a full rebind of five slots
    /// spreads over two frames (three, then two).
    /// </summary>
    private const int MODEL_LOAD_PER_FRAME = 3;

    private readonly Control[] _slotBoxes = new Control[PARTY_SLOTS];
    private readonly OfficialNineSlice[] _slotFrames = new OfficialNineSlice[PARTY_SLOTS];
    private readonly CharacterModelThumb[] _slotThumbs = new CharacterModelThumb[PARTY_SLOTS];

    /// <summary>
    /// Character id bound to each slot; 0 marks an empty slot, and the click, drag and mouse-exit
    /// handlers read it to decide whether the slot is live.
    /// </summary>
    private readonly long[] _slotBoundCharIds = new long[PARTY_SLOTS];
    private readonly string[] _slotBoundModels = new string[PARTY_SLOTS]; // 已渲染的模型路径; null=无
    /// <summary>
    /// A slot's thumbnail is reloaded only when its bound id or this signature changes.
    /// </summary>
    private readonly string[] _slotBoundSignatures = new string[PARTY_SLOTS]; // 外观签名

    private OfficialSelectButton _followToggle;
    /// <summary>
    /// Set while RefreshWholeParty writes widget state, so setting the toggle's IsSelected there
    /// does not run the SelectionChanged handler and send a service call.
    /// </summary>
    private bool _syncingWhole;
    /// <summary>
    /// 0 means nothing selected; RefreshWholeParty clears it when the id is no longer among the
    /// shown members.
    /// </summary>
    private long _selectedId;
    /// <summary>
    /// Static, so the last closed position carries over to later instances; null until the first
    /// close, which makes ApplyOpenPosition centre the window.
    /// </summary>
    private static Vector2? _lastPos;

    /// <summary>
    /// Pending thumbnail loads, consumed from the front; a rebind removes any older entry for the
    /// same thumb before adding a new one.
    /// </summary>
    private readonly List<(CharacterModelThumb thumb, CharacterDto dto, Vector2 size)> _loadQueue = new();
    private PartyViewModel _vm;
    private OfficialWholeUiHost _wholeHost;

    public PartyViewModel ViewModel => _vm;

    /// <summary>
    /// The previous view model is disposed before being replaced.
    /// </summary>
    public void BindViewModel(PartyViewModel vm) { _vm?.Dispose(); _vm = vm; }

    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters,
        StoreField.PartyOrder,
        StoreField.PartyMembership,
        StoreField.PartyFormation,
    };

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = IsCloseable = true;
        base._Ready();
        // Creates a view model only when BindViewModel was not called before _Ready.
        _vm ??= new PartyViewModel(null);
        BuildWholePartyLayout();
        Refresh();
        // FitSize runs after _Ready returns rather than inline.
        CallDeferred(MethodName.FitSize);
    }

    private void BuildWholePartyLayout()
    {
        _wholeHost = OfficialWholeUiHost.Mount(this, PartyWholeScenePath, "ImageBg", Array.Empty<string>());
        SyncBackgroundNow();
        // 原官方搬运 UI 要保留局部名称, 但本窗口不能继承原窗口级关闭/标题/底背景.
        _wholeHost.HideNodes(
            "PanelShucu26Caidan", "PanelShucu26Bg0", "PanelShucu26Bg1", "PanelShucu26Bg2",
            "PanelShucu26Bg3", "PanelShucu26Bg4", "AssemblyPage0", "ButtonQuestionMark",
            "RichLabelRichLabel4", "AnimateToken", "AnimateTokenExt", "EditMinLevel",
            "EditMaxLevel", "RichLabelLevelTxt", "RichLabelListName3", "RichLabelRichLabel6",
            "RichLabelRichLabel7", "ButtonOK", "ButtonReturn", "ButtonReqList", "ButtonLeave",
            "ButtonRecruit", "ButtonCCJoin", "ButtonUpToLeader", "ButtonKick", "ImageImage1",
            "ButtonMusic0", "ButtonMusic1", "ButtonMusic2", "ButtonMusic3", "ButtonMusic4",
            "ImageHint1", "ImageHint2", "ImageHint3", "ImageHint4");
        if (_wholeHost.Field<OfficialButton>("ButtonLine") is OfficialButton lineBtn)
        {
            OfficialSkinPresets.ApplyBox(lineBtn, 13, 38, 54, 26);
            // Clicking the formation button toggles another window by its id.
            lineBtn.Activated += () => UIManager.Instance?.GetWindowManager()?.ToggleWindow(32);
        }
        if (_wholeHost.Field<OfficialInput>("EditPageNum21") is OfficialInput lineEdit)
        {
            lineEdit.Editable = false;
            OfficialSkinPresets.ApplyBox(lineEdit, 73, 38, 96, 24);
        }
        if (_wholeHost.Field<OfficialRichText>("RichLabelLineTxt") is OfficialRichText lineText)
        {
            lineText.FontSize = 16; lineText.SingleLine = true; lineText.BoundHeight = 24;
            lineText.VerticalBoundAlign = 1; lineText.EdgeLen = 0; lineText.DefaultColorRgb = 0x121423; lineText.AlignMode = 1;
            OfficialSkinPresets.ApplyBox(lineText, 75, 38, 92, 24);
        }
        // The toggle may be missing from the scene, so every later use null-checks it.
        _followToggle = _wholeHost.Field<OfficialSelectButton>("SelectButtonCheckCanLeave");
        if (_followToggle is not null)
        {
            _followToggle.Visible = true;
            _followToggle.BtnLeftWidth = 28;
            _followToggle.FontSize = 16;
            _followToggle.TextColorRgb = 0xFFFFFF;
            _followToggle.EdgeColorRgb = 0; _followToggle.EdgeLen = 1;
            _followToggle.CaptionText = OfficialSkinPresets.ColorTag(0xFFFFFF) + "队友跟随";
            OfficialSkinPresets.ApplyBox(_followToggle, 609, 38, 116, 26);
            // Each user change goes both to the local PartyManager and to the character service;
            // the service call is not awaited.
            _followToggle.SelectionChanged += on =>
            {
                if (_syncingWhole) return;
                PartyManager.Instance?.SetShowFollowers(on);
                ServiceLocator.Get<ICharacterService>().SetFollowTeammatesAsync(on);
                GameLog.D($"[Party] 队友跟随 → {on}");
            };
        }

        for (int i = 0; i < PARTY_SLOTS; i++)
        {
            int slotIndex = i;
            // Slot 0's box has no numeric suffix, and frames use suffixes 6 to 10; for i = 2 the
            // box is ImageContentBg2 and the frame ImageContentBg8.
            Control box = _wholeHost.Field<Control>(i == 0 ? "ImageContentBg" : $"ImageContentBg{i}");
            OfficialNineSlice frame = _wholeHost.Field<OfficialNineSlice>($"ImageContentBg{6 + i}");
            _slotBoxes[i] = box;
            _slotFrames[i] = frame;
            if (box is not null && frame is not null)
            {
                // The frame ignores the mouse so clicks and drags reach the box underneath it.
                frame.MouseFilter = Control.MouseFilterEnum.Ignore;
                frame.Visible = false;
                // The frame grows by 3 on every side; a box at (10, 20) sized 100x150 gets a frame
                // at (7, 17) sized 106x156.
                OfficialSkinPresets.ApplyBox(frame, box.Position.X - 3, box.Position.Y - 3, box.Size.X + 6, box.Size.Y + 6);
            }
            if (box is not null)
            {
                // 图鉴保留官方 shorter 卡框尺寸, 模型照原比例向上/左右超出, 不能把布局卡框压高.
                box.ClipContents = false;
                var thumb = new CharacterModelThumb { Name = "PartyModel", MouseFilter = Control.MouseFilterEnum.Ignore, AllowOverflow = true };
                OfficialSkinPresets.ApplyBox(thumb, 0, 0, box.Size.X, box.Size.Y);
                box.AddChild(thumb);
                _slotThumbs[i] = thumb;
                box.GuiInput += ev =>
                {
                    // A left press selects only a bound slot, then a refresh redraws every frame
                    // against the new selection.
                    if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed && _slotBoundCharIds[slotIndex] > 0)
                    {
                        _selectedId = _slotBoundCharIds[slotIndex];
                        RefreshWholeParty();
                    }
                };
                // The three callables are drag start, drop test and drop, in the order
                // SetDragForwarding takes them.
                box.SetDragForwarding(
                    Callable.From<Vector2, Variant>(_ =>
                    {
                        long cid = _slotBoundCharIds[slotIndex];
                        // An empty slot returns a default Variant, so no drag begins; otherwise
                        // the dragged card also becomes the selection.
                        if (cid <= 0) return default;
                        _selectedId = cid;
                        RefreshWholeParty();
                        var ch = ClientStore.Instance?.Characters?.FirstOrDefault(m => m.Id == cid);
                        if (ch != null) box.SetDragPreview(BuildCenteredDragPreview(ch));
                        // The payload is the character id alone; the drop handlers read it back as
                        // an Int Variant.
                        return Variant.From(cid);
                    }),
                    Callable.From<Vector2, Variant, bool>((_, value) =>
                    {
                        long cid = _slotBoundCharIds[slotIndex];
                        // A slot accepts only an integer id that differs from its own, and shows
                        // its frame as a drop highlight while it does.
                        bool accepts = cid > 0 && value.VariantType == Variant.Type.Int && value.AsInt64() != cid;
                        if (accepts && _slotFrames[slotIndex] is not null) _slotFrames[slotIndex].Visible = true;
                        return accepts;
                    }),
                    Callable.From<Vector2, Variant>((_, value) =>
                    {
                        long cid = _slotBoundCharIds[slotIndex];
                        // The dragged id and the id bound to this target slot are passed to
                        // OnCardDropped as source and target.
                        if (cid > 0 && value.VariantType == Variant.Type.Int) OnCardDropped(value.AsInt64(), cid);
                    }));
                box.MouseExited += () =>
                {
                    if (_slotFrames[slotIndex] is not null)
                        _slotFrames[slotIndex].Visible = _slotBoundCharIds[slotIndex] > 0 && _slotBoundCharIds[slotIndex] == _selectedId;
                };
            }
            // Styles the name, faction and level labels for this slot, skipping any that the scene
            // lacks.
            foreach (string prefix in new[] { "RichLabelName", "RichLabelSchool", "RichLabelLevel" })
            {
                if (_wholeHost.Field<OfficialRichText>(prefix + i) is OfficialRichText text)
                {
                    text.FontSize = 16; text.SingleLine = true; text.BoundHeight = 24;
                    text.VerticalBoundAlign = 1; text.EdgeLen = 0; text.DefaultColorRgb = 0x121423;
                }
            }
            if (_wholeHost.Field<OfficialRichText>("RichLabelID" + i) is OfficialRichText shortcut)
            {
                shortcut.EdgeLen = 1; shortcut.EdgeColorRgb = 0xFFFFFF; shortcut.DefaultColorRgb = 0x121423;
            }
        }
        if (_wholeHost.Field<Control>("ImageHint0") is Control hint0) hint0.MouseFilter = Control.MouseFilterEnum.Ignore;
        ClipContents = false;
        if (_wholeHost.Root is Control whole)
        {
            whole.ClipContents = false;
            // 官方原名节点已承载原视觉和兼容旧坐标系统, 不能额外复制标题/格子/按钮造成重影.
            foreach (var n in new[]{"ImageTitleBg","ImageTitleHead","RichLabelTitle","ButtonQuestionMark","ButtonClose","RichLabelRichLabel4","EditPageNum21","RichLabelLineTxt","ButtonLine","ButtonOK","ButtonReturn","ButtonReqList","ButtonLeave","ButtonRecruit","SelectButtonCheckCanLeave","ButtonUpToLeader","ButtonKick","EditMinLevel","EditMaxLevel","RichLabelLevelTxt","RichLabelRichLabel6","RichLabelRichLabel7","RichLabelListName3","RichLabelRichLabel11","ButtonCCJoin","EditPageNum6","EditPageNum7","EditPageNum8","EditPageNum9","EditPageNum10","EditPageNum11","EditPageNum12","EditPageNum13","EditPageNum14","EditPageNum15","EditPageNum16","EditPageNum17","EditPageNum18","EditPageNum19","EditPageNum20","RichLabelID0","RichLabelID1","RichLabelID2","RichLabelID3","RichLabelID4","RichLabelHeadTitle0","RichLabelHeadTitle1","RichLabelHeadTitle2","RichLabelHeadTitle3","RichLabelHeadTitle4","RichLabelName0","RichLabelSchool0","RichLabelLevel0","RichLabelName1","RichLabelSchool1","RichLabelLevel1","RichLabelName2","RichLabelSchool2","RichLabelLevel2","RichLabelName3","RichLabelSchool3","RichLabelLevel3","RichLabelName4","RichLabelSchool4","RichLabelLevel4","AnimateToken","AnimateTokenExt","ImageChunJieTag0","ImageChunJieTag1","ImageChunJieTag2","ImageChunJieTag3","ImageChunJieTag4","ImageHint0","ImageHint1","ImageHint2","ImageHint3","ImageHint4","ImageXunzhang0","ImageXunzhang1","ImageXunzhang2","ImageXunzhang3","ImageXunzhang4","ButtonMusic0","ButtonMusic1","ButtonMusic2","ButtonMusic3","ButtonMusic4","ImageImg_Act0","RichLabelText_Act0","ImageImg_Act1","RichLabelText_Act1","ImageImg_Act2","RichLabelText_Act2","ImageImg_Act3","RichLabelText_Act3","ImageImg_Act4","RichLabelText_Act4","AssemblyPage0","PanelShucu26Caidan"})
            {
                // Only direct children of the root move, each to the end of the child list, so
                // after the loop they come after the other children in the same order as this
                // list.
                if ((whole.GetNodeOrNull<Control>(n) ?? _wholeHost.Field<Control>(n)) is Control c && c.GetParent() == whole)
                    whole.MoveChild(c, -1);
            }
        }
        _wholeHost.SetRichText("RichLabelRichLabel11", ClassicColorRules.Rich(ClassicColorRules.YELLOW, "拖拽可以更换位置"));
        GameLog.I("[OfficialFusion] party entry=whole_ui_736x390 source=ClientStore.Characters drag=PartyViewModel active=5");
    }

    private void FitSize()
    {
        // Minimum size and size both take the mounted layout's bounds, and the background is then
        // synced to the new size.
        if (_wholeHost != null) { CustomMinimumSize = Size = _wholeHost.Bounds; SyncBackgroundNow(); }
    }

    protected override void Refresh() => RefreshWholeParty();

    private void RefreshWholeParty()
    {
        // Does nothing until BuildWholePartyLayout has mounted the host.
        if (_wholeHost == null) return;
        _syncingWhole = true;
        try
        {
            var store = ClientStore.Instance;
            IReadOnlyList<CharacterDto> storeChars = store?.Characters;
            IReadOnlyList<CharacterDto> chars = storeChars ?? Array.Empty<CharacterDto>();
            // The first count store characters fill slots in order; with ActivePartyCount 3 and 7
            // characters, count is 3, and a missing store gives 0.
            int count = Math.Min(PARTY_SLOTS, Math.Min(store?.ActivePartyCount ?? 0, chars.Count));
            // A selection that is not among the shown members is cleared before frames are drawn.
            if (_selectedId > 0)
            {
                bool found = false;
                for (int i = 0; i < count; i++) if (chars[i].Id == _selectedId) { found = true; break; }
                if (!found) _selectedId = 0;
            }
            string formation = store?.PartyFormation;
            _wholeHost.SetRichText("RichLabelLineTxt", string.IsNullOrWhiteSpace(formation) ? "普通阵" : formation, 0x121423);
            // Falls back to selected when PartyManager is missing; _syncingWhole stops this write
            // from reaching the service.
            if (_followToggle is not null) _followToggle.IsSelected = PartyManager.Instance?.ShowFollowers ?? true;
            if (_wholeHost.Field<CanvasItem>("ImageHint0") is CanvasItem hintBg)
                hintBg.Visible = count > 0;
            for (int i = 0; i < PARTY_SLOTS; i++)
            {
                var dto = i < count ? chars[i] : null;
                var box = _slotBoxes[i];
                var frame = _slotFrames[i];
                var thumb = _slotThumbs[i];
                if (dto == null)
                {
                    // Clearing the binding makes the handlers treat the slot as empty, and forces
                    // a reload when a character is bound here again.
                    _slotBoundCharIds[i] = 0; _slotBoundModels[i] = null; _slotBoundSignatures[i] = null;
                    if (box != null)
                    {
                        box.MouseFilter = Control.MouseFilterEnum.Ignore;
                        if (box.HasMeta("official_interactive")) box.RemoveMeta("official_interactive");
                    }
                    if (frame != null) frame.Visible = false;
                    if (thumb != null) thumb.Visible = false;
                    _wholeHost.SetRichText("RichLabelName" + i, ""); _wholeHost.SetRichText("RichLabelSchool" + i, ""); _wholeHost.SetRichText("RichLabelLevel" + i, ""); _wholeHost.SetRichText("RichLabelID" + i, "");
                    continue;
                }
                if (box != null)
                {
                    // Stop lets the box receive the GuiInput and drag events wired in
                    // BuildWholePartyLayout.
                    box.MouseFilter = Control.MouseFilterEnum.Stop;
                    box.SetMeta("official_interactive", true);
                }
                if (frame != null) frame.Visible = dto.Id == _selectedId;
                string model = dto.Model ?? "";
                string appearanceSignature = OfficialWardrobeStageRenderer.BuildAppearanceSignature(dto);
                if (thumb != null)
                {
                    thumb.Visible = !string.IsNullOrEmpty(model);
                    // The same character with an unchanged signature keeps its current thumbnail
                    // and queues nothing.
                    if (_slotBoundCharIds[i] != dto.Id || !string.Equals(_slotBoundSignatures[i], appearanceSignature, StringComparison.Ordinal))
                    {
                        _slotBoundCharIds[i] = dto.Id;
                        _slotBoundModels[i] = model;
                        _slotBoundSignatures[i] = appearanceSignature;
                        // Drops any stale queued load for this thumb so an outdated character
                        // cannot load after the newer one.
                        _loadQueue.RemoveAll(q => q.thumb == thumb);
                        // The box size is captured now and later becomes the load resolution in
                        // _Process.
                        if (!string.IsNullOrEmpty(model) && box != null) _loadQueue.Add((thumb, dto, box.Size));
                    }
                }
                else
                {
                    // Without a thumbnail the binding is still recorded so clicks and drags work
                    // on this slot.
                    _slotBoundCharIds[i] = dto.Id;
                    _slotBoundModels[i] = model;
                    _slotBoundSignatures[i] = appearanceSignature;
                }
                _wholeHost.SetRichText("RichLabelName" + i, dto.Name ?? "", 0x121423);
                _wholeHost.SetRichText("RichLabelSchool" + i, string.IsNullOrWhiteSpace(dto.Faction) ? "无门派" : dto.Faction, 0x121423);
                _wholeHost.SetRichText("RichLabelLevel" + i, $"{dto.Level}级", 0x121423);
                // Slot labels are 1-based: slot index 0 shows 1.
                _wholeHost.SetRichText("RichLabelID" + i, (i + 1).ToString(), 0x121423);
            }
        }
        finally { _syncingWhole = false; }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        RefreshWholeParty();
        CallDeferred(MethodName.ApplyOpenPosition);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Remembered for the next open, including in a new panel instance, since the field is
        // static.
        _lastPos = Position;
        GameLog.D($"[PartyPanel] Closed pos={Position}");
    }

    private void ApplyOpenPosition()
    {
        // With no saved position the window is centred; with Size.X at 736 and a game width W, X
        // becomes (W - 736) / 2.
        Position = _lastPos ?? OfficialSkinPresets.Vec((UIManager.GAME_W - Size.X) * 0.5f, (UIManager.GAME_H - Size.Y) * 0.5f);
    }

    /// <summary>
    /// Builds a standalone preview whose 180x180 model sits at (-90, -90), centred on the root's
    /// origin so it stays centred under the cursor.
    /// </summary>
    private static Control BuildCenteredDragPreview(CharacterDto ch)
    {
        var root = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "PartyDragPreviewRoot");
        // Empty frame paths leave the root without a frame image; ignoring the mouse keeps the
        // preview from taking drop events.
        root.FramePaths = Array.Empty<string>(); root.BlockInput = false; root.MouseFilter = Control.MouseFilterEnum.Ignore;
        root.ClipContents = false;
        var thumb = new CharacterModelThumb { AllowOverflow = true };
        thumb.LoadCharacter(ch, 180, 180, 50);
        thumb.Size = OfficialSkinPresets.Vec(180, 180); thumb.Position = OfficialSkinPresets.Vec(-90, -90);
        root.AddChild(thumb);
        return root;
    }

    public override void _ExitTree()
    {
        // Releases the mounted host and the view model when the panel leaves the tree.
        _wholeHost?.Dispose();
        _vm?.Dispose();
        base._ExitTree();
    }

    public override void _Process(double delta)
    {
        // Takes entries from the front in queue order; with five queued, three load this frame and
        // two the next.
        for (int i = 0; i < MODEL_LOAD_PER_FRAME && _loadQueue.Count > 0; i++)
        {
            var (thumb, dto, size) = _loadQueue[0];
            _loadQueue.RemoveAt(0);
            // Skips thumbs that were freed after being queued and characters whose model is now
            // empty.
            if (GodotObject.IsInstanceValid(thumb) && !string.IsNullOrEmpty(dto.Model))
                thumb.LoadCharacter(dto, (int)size.X, (int)size.Y, 20f);
        }
    }

    /// <summary>拖放: 同 id 或无效 id 时忽略, 否则交由 PartyViewModel 对调.</summary>
    internal void OnCardDropped(long fromId, long toId)
    {
        // Ignores a drop onto itself and any non-positive id.
        if (fromId == toId || fromId <= 0 || toId <= 0) return;
        GameLog.D($"[PartyPanel] source drag {fromId} → {toId}; existing PartyViewModel swap");
        // The swap task is not awaited here.
        _vm.TrySwapPartyMembersAsync(fromId, toId);
    }

}
