/*
 * Shows and edits the current leader's ornamental pet, using a prebuilt UI scene whose named nodes
 * are looked up and bound to handlers. The UI mirrors state read from CutePetNetClient. Refresh
 * reads the leader and pet state, reloads the model preview only when the shape or master model
 * changes, and enables the rename, visibility and feed buttons only while a pet is equipped and no
 * request is running. A picker window is built on demand beside the panel. It lists catalog
 * entries merged by name, puts zodiac entries first, and supports search; a double-click or the
 * confirm button calls ExecuteSelectAsync. Network events are subscribed on open and unsubscribed
 * on close or tree exit, _opBusy lets only one request run at a time, and _catalogLoading keeps
 * catalog fetches from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;

public partial class CutePetPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready.
    /// </summary>
    public const int WINDOW_ID = 70;
    public const int PANEL_W = 335;
    /// <summary>
    /// Used only as the fallback when placing the change-pet button, if the GroupButtonOperate node
    /// is missing.
    /// </summary>
    public const int PANEL_H = 216;

    /// <summary>
    /// Mounted by OfficialWholeUiHost in _Ready; every Field, BindButton and HideNodes call looks
    /// up nodes by name inside this scene.
    /// </summary>
    private const string WHOLE_SCENE_PATH =
        "res://client/scenes/ui/official_compiled/whole-ui-5248aa78f24467eec32f3e1c40258017.tscn";

    /// <summary>
    /// These asset specs are passed unchanged to OfficialSkinPresets.Frames, to skin the picker
    /// stage frame and its two rotate buttons.
    /// </summary>
    private const string OFFICIAL_STAGE_BG =
        "res://client/assets/官服原始/88f5c800dffe918c07ea3d62411a457e0d8640b973543c8e6a5bb84dbe0162dc.tp@官服原始_20261027_88:0x00001721:1292";
    private const string OFFICIAL_ROT_BG =
        "res://client/assets/官服原始/43498aa550afaf7dad22cec89e9bd1fd36b6b1b518c406aa2e0b90fc4fe0f9a0.tp@官服原始_20261027_43:0x000006FC:2536";
    private const string OFFICIAL_ROT_LEFT_ARROW =
        "res://client/assets/官服原始/65d1073043db1a5bb7943d8ab5556e0156a1641bf4b5a4245e3746b39d19bfa1.sp@官服原始_20261027_65:0x00001358:676";
    private const string OFFICIAL_ROT_RIGHT_ARROW =
        "res://client/assets/官服原始/c9e361371b11e926c68464e6783b87f9fde2e61a770db51e6a9bbbd0bc0c3dde.sp@官服原始_20261027_c9:0x0000156D:668";

    /// <summary>
    /// Picker layout sizes. The stage is centred inside the left column, so stageX = 16 + (224 -
    /// 174) / 2 = 41.
    /// </summary>
    private const float PICKER_W = 454f;
    private const float PICKER_H = 420f;
    private const float PICKER_LEFT_W = 224f;
    private const float PICKER_STAGE_W = 174f;
    private const float PICKER_STAGE_H = 136f;
    /// <summary>
    /// Both the main preview and the picker preview get this offset through SetFootOffsetY.
    /// </summary>
    private const float MODEL_FOOT_OFFSET_Y = -20f;

    /// <summary>
    /// ResolvePickerRowColorRgb returns this value for the equipped pet's row; every other row gets
    /// 0.
    /// </summary>
    private const int EQUIPPED_ROW_RGB = 0x6DF33A;
    private const int MAX_NAME_LEN = 12;
    /// <summary>
    /// A second activation of the same picker row within this many milliseconds, measured with
    /// Time.GetTicksMsec, counts as a double-click and selects the pet at once.
    /// </summary>
    private const ulong DOUBLE_CLICK_MS = 450;

    private OfficialWholeUiHost? _officialHost;
    private PetModelPreview? _mainPreview;
    private OfficialInput? _editName;
    private OfficialInput? _editLevel;
    private OfficialInput? _editResistance;
    private OfficialButton? _btnConfirm;
    private OfficialButton? _btnView;
    private OfficialButton? _btnFeed;
    private OfficialButton? _btnTips;
    private OfficialButton? _btnPre;
    private OfficialButton? _btnNext;
    private Control? _panelDragonGirlHint;

    /// <summary>
    /// These picker references exist only while the picker window is alive; ClosePickerModal sets
    /// each one back to null.
    /// </summary>
    private OfficialNineSlice? _pickerWin;
    private PetModelPreview? _pickerPreview;
    private OfficialRichText? _pickerNameText;
    private OfficialRichText? _pickerMetaText;
    private OfficialRichText? _pickerDescText;
    private OfficialButton? _pickerConfirmBtn;
    private OfficialButton? _pickerUnequipBtn;
    private OfficialSearchBox? _pickerSearchBox;
    private OfficialScrollList? _pickerList;
    /// <summary>
    /// Rows in source order. The scroll list's display indexes map back into this list through
    /// ResolveSourceIndex, and RefreshPickerList rebuilds it in place.
    /// </summary>
    private readonly List<CutePetCatalogEntryDto> _pickerEntries = new();
    private CutePetCatalogEntryDto? _pickerSelected;
    /// <summary>
    /// -1 means no earlier click to pair a double-click with; ClosePickerModal resets it to -1.
    /// </summary>
    private int _lastPickerRowIndex = -1;
    private ulong _lastPickerRowClickMs;
    private bool _pickerDragging;
    private Vector2 _pickerDragOffset;

    /// <summary>
    /// Cache for Refresh. Setting it to int.MinValue makes the comparison in Refresh differ from
    /// any other shape id, which forces LoadCutePet on the next call.
    /// </summary>
    private int _lastPreviewShapeId = int.MinValue;
    private string _lastMasterModel = string.Empty;
    /// <summary>
    /// Records what was last written into the name input, so that Refresh rewrites it only when the
    /// shape or the computed text changes.
    /// </summary>
    private int _lastInputShapeId = int.MinValue;
    private string _lastInputName = string.Empty;
    /// <summary>
    /// Makes subscribing and unsubscribing idempotent, so repeated OnOpened calls do not attach
    /// OnNetDataUpdated twice.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// True while a rename, visibility or select request is awaited. Handlers return early while it
    /// is set, and Refresh disables the action buttons.
    /// </summary>
    private bool _opBusy;
    /// <summary>
    /// Keeps overlapping fetches out of LoadCatalogOnOpenAsync; UpdatePickerSelection also uses it
    /// to choose between a syncing message and the empty-state text.
    /// </summary>
    private bool _catalogLoading;

    protected override StoreField[] DependsOn =>
        new[] { StoreField.Characters, StoreField.PartyOrder };

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Window flags are set before base._Ready runs. The tier decoration nodes are hidden
    /// afterwards, if they exist. Layout and wiring both need _officialHost, so they come after
    /// Mount, and Refresh runs last so that it sees the bound controls.
    /// </summary>
    public override void _Ready()
    {
        HasTitleBar = false;
        Name = nameof(CutePetPanel);
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;

        base._Ready();

        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        GetNodeOrNull<CanvasItem>("TierBorderOverlay")?.Hide();
        // With clipping off, children drawn beyond the panel's rectangle stay visible.
        ClipContents = false;

        _officialHost = OfficialWholeUiHost.Mount(this, WHOLE_SCENE_PATH, "TranslatedWindowBackground");
        ConfigureCompactLayout();
        WireOfficialControls();
        Refresh();
    }

    /// <summary>
    /// Refreshes against current cached state right away. If no catalog is cached yet, it starts a
    /// fetch without awaiting it; the fetch refreshes the panel itself when it finishes.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();
        SubscribeNetEvents();
        Refresh();
        if (CutePetNetClient.GetCachedCatalog() == null)
        {
            _ = LoadCatalogOnOpenAsync();
        }
    }

    /// <summary>
    /// Closing with false also removes the picker from its parent before it is freed.
    /// </summary>
    public override void OnClosed()
    {
        ClosePickerModal(false);
        UnsubscribeNetEvents();
        base.OnClosed();
    }

    /// <summary>
    /// Passes true so the picker is only queued for freeing, not detached, while the tree is being
    /// exited; the host is disposed last.
    /// </summary>
    public override void _ExitTree()
    {
        ClosePickerModal(true);
        UnsubscribeNetEvents();
        _officialHost?.Dispose();
        base._ExitTree();
    }

    /// <summary>
    /// A preselectShapeId of 0 means no preselection. RefreshPickerList then falls back to the
    /// current picker selection or the equipped shape.
    /// </summary>
    public void OpenPickerForPreview(int preselectShapeId = 0)
    {
        OpenPickerModal(preselectShapeId);
    }

    public void ScrollPickerToBottom()
    {
        // Passes float.MaxValue as the offset to reach the end of the list; it does nothing while
        // the picker is closed.
        _pickerList?.ScrollToOffset(float.MaxValue);
    }

    /// <summary>
    /// Seeds the client cache, then resets the preview cache so that Refresh reloads the model even
    /// if the shape id is unchanged.
    /// </summary>
    public void ApplyPreviewSnapshot(string catalogJson, int shapeId, string petName, bool visible)
    {
        CutePetNetClient.SeedPreviewSnapshot(catalogJson, shapeId, petName, visible);
        _lastPreviewShapeId = int.MinValue;
        Refresh();
        RefreshPickerIfOpen();
    }

    public void RotateMainPreview(int step)
    {
        _mainPreview?.RotateDirection(step);
    }

    public void CycleMainPreviewAction()
    {
        _mainPreview?.CycleNextAction();
    }

    private void SubscribeNetEvents()
    {
        if (_subscribed)
        {
            return;
        }
        CutePetNetClient.CatalogUpdated += OnNetDataUpdated;
        CutePetNetClient.StateUpdated += OnNetDataUpdated;
        _subscribed = true;
    }

    private void UnsubscribeNetEvents()
    {
        if (!_subscribed)
        {
            return;
        }
        CutePetNetClient.CatalogUpdated -= OnNetDataUpdated;
        CutePetNetClient.StateUpdated -= OnNetDataUpdated;
        _subscribed = false;
    }

    /// <summary>
    /// CutePetNetClient raises these events outside this node's lifetime, so a freed panel must
    /// ignore them.
    /// </summary>
    private void OnNetDataUpdated()
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }
        Refresh();
        RefreshPickerIfOpen();
    }

    /// <summary>
    /// Fire-and-forget fetch. Once the fetch finishes, catalog entries may now resolve, so the
    /// preview cache is reset before refreshing.
    /// </summary>
    private async Task LoadCatalogOnOpenAsync()
    {
        if (_catalogLoading)
        {
            return;
        }
        _catalogLoading = true;
        try
        {
            await CutePetNetClient.FetchCatalogAsync();
            if (GodotObject.IsInstanceValid(this))
            {
                _lastPreviewShapeId = int.MinValue;
                Refresh();
                RefreshPickerIfOpen();
            }
        }
        finally
        {
            // Runs even if the fetch throws, so a later open can try again.
            _catalogLoading = false;
        }
    }

    /// <summary>
    /// Sizes the panel to the mounted scene's bounds, sets the title text, and hides the scene
    /// nodes this panel does not use.
    /// </summary>
    private void ConfigureCompactLayout()
    {
        if (_officialHost == null)
        {
            return;
        }
        Vector2 panelSize = _officialHost.Bounds;
        CustomMinimumSize = panelSize;
        Size = panelSize;

        OfficialRichText? titleRich = _officialHost.Field<OfficialRichText>("SourceDialogTitleText");
        if (titleRich != null)
        {
            titleRich.AlignMode = 1;
            titleRich.SetContent("宠  物");
        }

        _officialHost.HideNodes(
            "SourceDialogHeaderExtra",
            "SourceDialogTitlePlateExtra",
            "RichLabelTimeLimit",
            "ButtonLingyou",
            "ImageImage8",
            "ButtonSwitch",
            "RichLabelListName4",
            "EditExp",
            "ButtonOnWar",
            "GroupButtonOperate",
            "PanelDragonGirlHint/ImagePicBookHint",
            "PanelDragonGirlHint/ImageCustomHint");
    }

    private void WireOfficialControls()
    {
        if (_officialHost == null)
        {
            return;
        }

        OfficialNineSlice? previewHost = _officialHost.Field<OfficialNineSlice>("ImageAnimationBG");
        if (previewHost != null)
        {
            // Each side of the preview is at least 60. For example, a 40 x 100 host gives a 60 x
            // 100 preview.
            int bw = Math.Max(60, Mathf.RoundToInt(previewHost.Size.X));
            int bh = Math.Max(60, Mathf.RoundToInt(previewHost.Size.Y));
            _mainPreview = new PetModelPreview { Name = "CutePetMainPreview" };
            _mainPreview.Init(bw, bh);
            _mainPreview.SetFootOffsetY(MODEL_FOOT_OFFSET_Y);
            _mainPreview.ClickToCycleAction = true;
            OfficialSkinPresets.ApplyBox(_mainPreview, 0f, 0f, bw, bh);
            previewHost.AddChild(_mainPreview);
        }

        _editName = _officialHost.Field<OfficialInput>("EditName");
        _editLevel = _officialHost.Field<OfficialInput>("EditLevel");
        _editResistance = _officialHost.Field<OfficialInput>("EditResistance");

        if (_editName != null)
        {
            _editName.MaxLength = MAX_NAME_LEN;
            // Submitting the name input renames the pet, the same as the confirm button.
            _editName.Submitted += _ => OnRenameClicked();
        }
        if (_editLevel != null)
        {
            // Level and resistance are display-only; Refresh writes their values.
            _editLevel.IsReadOnly = true;
            _editLevel.Editable = false;
            _editLevel.RefreshVisual();
        }
        if (_editResistance != null)
        {
            _editResistance.IsReadOnly = true;
            _editResistance.Editable = false;
            _editResistance.RefreshVisual();
        }

        _btnConfirm = _officialHost.BindButton("ButtonConfirm", OnRenameClicked);
        _btnView = _officialHost.BindButton("ButtonView", OnToggleVisibleClicked);
        _btnFeed = _officialHost.BindButton("ButtonFeed", OnFeedClicked);
        _btnTips = _officialHost.BindButton("ButtonTips", OnTipsClicked);
        _btnPre = _officialHost.BindButton("ButtonPre", () => _mainPreview?.RotateDirection(-1));
        _btnNext = _officialHost.BindButton("ButtonNext", () => _mainPreview?.RotateDirection(1));
        AttachTooltip(_btnConfirm, "宠物改名后点此确认");
        AttachTooltip(_btnView, "观看 / 隐藏当前观赏宠");
        AttachTooltip(_btnFeed, "喂养恢复耐力");
        AttachTooltip(_btnTips, "查看观赏宠物说明");
        AttachTooltip(_btnPre, "向左旋转造型");
        AttachTooltip(_btnNext, "向右旋转造型");

        _panelDragonGirlHint = _officialHost.Field<Control>("PanelDragonGirlHint");
        if (_panelDragonGirlHint != null)
        {
            _panelDragonGirlHint.Visible = false;
        }
        // Both hint buttons open the picker with shape 4135 preselected.
        _officialHost.BindButton("PanelDragonGirlHint/ButtonPicBook", () => OpenPickerModal(4135));
        _officialHost.BindButton("PanelDragonGirlHint/ButtonCustom", () => OpenPickerModal(4135));

        const float changeBtnW = 116f;
        const float changeBtnH = 28f;
        // Reuses the top offset of the hidden GroupButtonOperate node. Without that node it falls
        // back to PANEL_H - 28 - 16 = 172.
        float changeBtnY = _officialHost.Field<Control>("GroupButtonOperate")?.OffsetTop ?? PANEL_H - changeBtnH - 16f;
        // Centres the button horizontally; a bounds width of 335 gives x = (335 - 116) / 2 =
        // 109.5.
        float cx = (_officialHost.Bounds.X - changeBtnW) * 0.5f;
        OfficialButton btnOpen = OfficialModalHelper.CreatePresetButton(
            _officialHost.Root,
            "BtnOpenCutePetPicker",
            "更换宠物",
            cx,
            changeBtnY,
            changeBtnW,
            changeBtnH,
            TogglePickerWindow,
            true);
        btnOpen.FontSize = 16;
        btnOpen.RefreshVisual();
    }

    /// <summary>
    /// The tooltip rectangle is read from the control's global position and size each time the
    /// mouse enters, so it follows the control if it moves.
    /// </summary>
    private static void AttachTooltip(Control ctrl, string tip)
    {
        if (ctrl == null)
        {
            return;
        }
        ctrl.MouseEntered += () =>
            TooltipManager.Instance?.Show(ItemTooltipFactory.Info(tip, null), new Rect2(ctrl.GlobalPosition, ctrl.Size));
        ctrl.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    protected override void Refresh()
    {
        // Leader and state are read fresh on every call; nothing here caches network data except
        // the preview and input guards.
        CharacterDto? leader = CutePetNetClient.GetCurrentLeader();
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState(leader);
        // A catalog entry is looked up only while a pet is equipped, so entry is null whenever
        // state.IsEquipped is false.
        CutePetCatalogEntryDto? entry = state.IsEquipped ? CutePetNetClient.FindCatalogEntry(state.ShapeId) : null;
        if (_panelDragonGirlHint != null)
        {
            // The hint shows when the equipped entry is flagged as dragon girl or its category
            // matches "dragon_girl", ignoring case.
            _panelDragonGirlHint.Visible = state.IsEquipped
                && (entry?.IsDragonGirl == true || string.Equals(entry?.Category, "dragon_girl", StringComparison.OrdinalIgnoreCase));
        }

        // Falls back to a fixed model name when the leader is missing or has no model, so a change
        // of leader model also triggers a reload.
        string masterModel = !string.IsNullOrEmpty(leader?.Model) ? leader!.Model! : "剑侠客";
        if (_mainPreview != null
            && (_lastPreviewShapeId != state.ShapeId || !string.Equals(_lastMasterModel, masterModel, StringComparison.Ordinal)))
        {
            _mainPreview.LoadCutePet(state.ShapeId, entry, leader);
            _lastPreviewShapeId = state.ShapeId;
            _lastMasterModel = masterModel;
        }

        if (_editName != null)
        {
            // While the user is typing, the input keeps its text; only its editable state is
            // updated.
            bool editing = _editName.SingleLineEditor?.HasFocus() == true;
            _editName.IsReadOnly = !state.IsEquipped;
            _editName.Editable = state.IsEquipped;
            // Text choice: a placeholder when nothing is equipped, then the custom name, then the
            // catalog name, then "观赏宠#" plus the id. For example, shape 4020 with a blank name and
            // no catalog entry shows 观赏宠#4020.
            string nameText = !state.IsEquipped
                ? "未装备"
                : string.IsNullOrWhiteSpace(state.Name)
                    ? entry?.Name ?? $"观赏宠#{state.ShapeId}"
                    : state.Name;
            if (!editing
                && (_lastInputShapeId != state.ShapeId || !string.Equals(_lastInputName, nameText, StringComparison.Ordinal)))
            {
                _editName.SetValue(nameText);
                _lastInputShapeId = state.ShapeId;
                _lastInputName = nameText;
            }
            _editName.RefreshVisual();
        }

        _editLevel?.SetValue(state.IsEquipped ? $"{state.Level}" : "—");
        _editResistance?.SetValue(state.IsEquipped ? $"{state.Stamina}/100" : "—");

        // All three action buttons share one rule: disabled when no pet is equipped or a request
        // is in flight.
        _btnConfirm?.SetDisabledState(!state.IsEquipped || _opBusy);
        _btnView?.SetDisabledState(!state.IsEquipped || _opBusy);
        _btnFeed?.SetDisabledState(!state.IsEquipped || _opBusy);
    }

    /// <summary>
    /// Async void because it is bound as a UI callback. It re-reads state at click time and sends
    /// the trimmed text as is, even if that text is empty. Setting _opBusy and calling Refresh
    /// before the await disables the buttons during the request; finally clears the flag even on
    /// failure.
    /// </summary>
    private async void OnRenameClicked()
    {
        if (_opBusy || _editName == null)
        {
            return;
        }
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        if (!state.IsEquipped)
        {
            return;
        }
        string newName = _editName.GetValue().Trim();
        _opBusy = true;
        Refresh();
        try
        {
            await CutePetNetClient.RenameAsync(newName);
        }
        finally
        {
            _opBusy = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Sends the inverse of the Visible flag read at click time. A concurrent state update while
    /// the request runs does not change what is sent.
    /// </summary>
    private async void OnToggleVisibleClicked()
    {
        if (_opBusy)
        {
            return;
        }
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        if (!state.IsEquipped)
        {
            return;
        }
        _opBusy = true;
        Refresh();
        try
        {
            await CutePetNetClient.SetVisibleAsync(!state.Visible);
        }
        finally
        {
            _opBusy = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Sends no request. It only shows a toast, with a separate message once stamina is 100 or
    /// more.
    /// </summary>
    private void OnFeedClicked()
    {
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        if (!state.IsEquipped)
        {
            return;
        }
        string msg = state.Stamina >= 100 ? "当前观赏宠耐力已满（100/100），无需喂养" : $"当前耐力 {state.Stamina}/100";
        ToastManager.Instance?.ShowToast("观赏宠物", msg, 2f, 0.4f, true);
    }

    private void OnTipsClicked()
    {
        OfficialModalHelper.ShowAlert(
            "观赏宠物说明",
            "1. 点击「更换宠物」可打开官服图鉴列表并切换观赏宠，支持场景跟随与战斗捕捉变身。\n" +
            "2. 未装备观赏宠时，战斗使用「捕捉」将展现 70% 主人深灰剪影。\n" +
            "3. 左键点击模型可切换站立/行走，左右箭头可旋转 8 方向；改名输入后点确认钮生效；快捷健 Alt+P 开关本窗。",
            null,
            "确 定");
    }

    /// <summary>
    /// Shape 0 is the unequip path used by the picker's unequip button. The visibility argument is
    /// true for a real shape and null for unequip. The picker closes only on a successful response.
    /// In every case finally clears _opBusy and forces a preview reload. A call made while busy
    /// does nothing.
    /// </summary>
    private async Task ExecuteSelectAsync(int shapeId, string? defaultName = null)
    {
        if (_opBusy)
        {
            return;
        }
        _opBusy = true;
        Refresh();
        try
        {
            SelectCutePetResponseDto? response = await CutePetNetClient.SelectAsync(
                shapeId,
                defaultName,
                shapeId > 0 ? true : null);
            if (response != null && response.Success)
            {
                ClosePickerModal();
            }
        }
        finally
        {
            _opBusy = false;
            if (GodotObject.IsInstanceValid(this))
            {
                _lastPreviewShapeId = int.MinValue;
                Refresh();
                RefreshPickerIfOpen();
            }
        }
    }

    private void TogglePickerWindow()
    {
        // Closes the picker only when it exists and is visible; otherwise it opens or reshows it.
        if (_pickerWin != null && GodotObject.IsInstanceValid(_pickerWin) && _pickerWin.Visible)
        {
            ClosePickerModal();
            return;
        }
        OpenPickerModal();
    }

    private void OpenPickerModal(int preselectShapeId = 0)
    {
        // An existing window is reshown and its list is rebuilt instead of being constructed
        // again.
        if (_pickerWin != null && GodotObject.IsInstanceValid(_pickerWin))
        {
            _pickerWin.Visible = true;
            RefreshPickerList(preselectShapeId);
            return;
        }

        Vector2 viewSize = GetViewportRect().Size;
        const float winGap = 6f;
        float screenW = Math.Max(UIManager.GAME_W, viewSize.X);
        // Prefers placing the picker right of the panel, else left of it, never closer than 6 to
        // the edge. For example, a panel at x 100 with width 335 gives preferX 441; 441 + 454 >
        // 794 when maxRight is 794, so winX = max(6, 100 - 454 - 6) = 6.
        float maxRight = screenW > UIManager.GAME_W ? UIManager.GAME_W - winGap : Math.Max(PICKER_W + winGap, viewSize.X - winGap);
        float preferX = Position.X + Size.X + winGap;
        float winX = preferX + PICKER_W <= maxRight ? preferX : Math.Max(winGap, Position.X - PICKER_W - winGap);
        // Clamps the top edge between 6 and the screen height minus 420 minus 6, never below 6.
        float winY = Mathf.Clamp(Position.Y, winGap, Math.Max(winGap, Math.Max(UIManager.GAME_H, viewSize.Y) - PICKER_H - winGap));

        // Attaching the picker to the panel's parent keeps winX and winY, which come from this
        // panel's Position, in the same coordinate space.
        Node parent = GetParent() ?? UIManager.Instance?.HudLayer ?? (Node)this;
        _pickerWin = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "CutePetPickerDialog");
        // Input on the window goes to OnPickerWinGuiInput, which handles right-click close and
        // title-bar dragging.
        _pickerWin.BlockInput = true;
        _pickerWin.ZIndex = 50;
        _pickerWin.GuiInput += OnPickerWinGuiInput;
        OfficialSkinPresets.ApplyBox(_pickerWin, winX, winY, PICKER_W, PICKER_H);
        parent.AddChild(_pickerWin);

        OfficialModalHelper.BuildWindowChrome(
            _pickerWin,
            PICKER_W,
            PICKER_H,
            "更换观赏宠物 · 官服图鉴",
            () => ClosePickerModal(),
            out _,
            192f);

        const float pad = 16f;
        // Content starts at y = 25 + 16 = 41, below the window chrome.
        float contentY = 25f + 16f;
        float stageX = pad + (PICKER_LEFT_W - PICKER_STAGE_W) * 0.5f;

        OfficialNineSlice stage = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            _pickerWin,
            "PickerStageFrame",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        stage.FramePaths = OfficialSkinPresets.Frames(OFFICIAL_STAGE_BG);
        stage.StretchFlag = 3;
        stage.PatchMargins = new Vector4I(8, 9, 11, 8);
        stage.TileCenter = true;
        stage.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(stage, stageX, contentY, PICKER_STAGE_W, PICKER_STAGE_H);
        stage.RefreshVisual();

        _pickerPreview = new PetModelPreview { Name = "CutePetPickerPreview" };
        _pickerPreview.Init(Mathf.RoundToInt(PICKER_STAGE_W), Mathf.RoundToInt(PICKER_STAGE_H));
        _pickerPreview.SetFootOffsetY(MODEL_FOOT_OFFSET_Y);
        _pickerPreview.ClickToCycleAction = true;
        OfficialSkinPresets.ApplyBox(_pickerPreview, 0f, 0f, PICKER_STAGE_W, PICKER_STAGE_H);
        stage.AddChild(_pickerPreview);

        const float arrowSize = 22f;
        // arrowY = 41 + 136 - 22 - 6 = 149, so both arrows sit 6 pixels in from the stage's bottom
        // corners.
        float arrowY = contentY + PICKER_STAGE_H - arrowSize - 6f;
        CreateStageArrowButton(
            _pickerWin,
            "PickerRotateLeftBtn",
            OFFICIAL_ROT_LEFT_ARROW,
            stageX + 6f,
            arrowY,
            arrowSize,
            () => _pickerPreview?.RotateDirection(-1));
        CreateStageArrowButton(
            _pickerWin,
            "PickerRotateRightBtn",
            OFFICIAL_ROT_RIGHT_ARROW,
            stageX + PICKER_STAGE_W - arrowSize - 6f,
            arrowY,
            arrowSize,
            () => _pickerPreview?.RotateDirection(1));

        // The name label sits at y 183, the meta row at 213 after += 30, and the description at
        // 245 after += 32.
        float infoY = contentY + PICKER_STAGE_H + 6f;
        _pickerNameText = OfficialModalHelper.CreateRichLabel(
            _pickerWin,
            "PickerPetNameText",
            pad,
            infoY,
            PICKER_LEFT_W,
            28f,
            string.Empty,
            16,
            1,
            true,
            0xFFD966,
            1);
        infoY += 30f;

        OfficialModalHelper.CreateLightSlotBar(_pickerWin, "PickerMetaSlot", pad, infoY, PICKER_LEFT_W, 26f);
        _pickerMetaText = OfficialModalHelper.CreateRichLabel(
            _pickerWin,
            "PickerPetMetaText",
            pad + 6f,
            infoY,
            PICKER_LEFT_W - 12f,
            26f,
            string.Empty,
            16,
            1,
            true,
            0x121423,
            0);
        infoY += 32f;

        float descY = infoY;
        float leftBtnY = 382f;
        // descH = max(60, 382 - 245 - 6) = 131, which fills the space down to the button row at y
        // 382.
        float descH = Math.Max(60f, leftBtnY - descY - 6f);
        OfficialModalHelper.CreateDarkInset(_pickerWin, "PickerDescBg", pad, descY, PICKER_LEFT_W, descH);
        _pickerDescText = OfficialModalHelper.CreateRichLabel(
            _pickerWin,
            "PickerDescText",
            pad + 10f,
            descY + 6f,
            PICKER_LEFT_W - 20f,
            descH - 12f,
            string.Empty,
            16,
            0,
            false,
            0xF5EED8,
            1);

        const float leftBtnW = 109f;
        const float leftBtnH = 28f;
        // The confirm and unequip buttons sit side by side at x 16 and x 16 + 109 + 6 = 131.
        _pickerConfirmBtn = OfficialModalHelper.CreatePresetButton(
            _pickerWin,
            "PickerConfirmBtn",
            "确认更换",
            pad,
            leftBtnY,
            leftBtnW,
            leftBtnH,
            OnPickerConfirmClicked,
            true);
        _pickerUnequipBtn = OfficialModalHelper.CreatePresetButton(
            _pickerWin,
            "PickerUnequipBtn",
            "卸下(主人剪影)",
            pad + leftBtnW + 6f,
            leftBtnY,
            leftBtnW,
            leftBtnH,
            () => _ = ExecuteSelectAsync(0),
            false);

        // The right column starts at x 16 + 224 + 12 = 252 and is 454 - 252 - 16 = 186 wide.
        float rightX = pad + PICKER_LEFT_W + 12f;
        float rightW = PICKER_W - rightX - pad;
        const float searchH = 28f;
        _pickerSearchBox = OfficialSkinPresets.InstantiateKit<OfficialSearchBox>(
            "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn",
            "CutePetPickerSearchBox");
        _pickerSearchBox.BoxWidth = rightW;
        _pickerSearchBox.BoxHeight = searchH;
        _pickerSearchBox.PlaceholderText = "搜索观赏宠物...";
        OfficialSkinPresets.ApplyBox(_pickerSearchBox, rightX, contentY, rightW, searchH);
        _pickerWin.AddChild(_pickerSearchBox);

        float listY = contentY + searchH + 6f;
        // listY = 41 + 28 + 6 = 75, so listH = max(56, 382 - 75 - 6) = 301.
        float listH = Math.Max(56f, leftBtnY - listY - 6f);
        OfficialScrollList catalogList = OfficialModalHelper.CreateScrollListWithBar(
            _pickerWin,
            "CutePetCatalog",
            rightX,
            listY,
            rightW,
            listH,
            30f,
            14f,
            true).Item1;
        _pickerList = catalogList;
        _pickerList.RowColorRgbResolver = ResolvePickerRowColorRgb;
        // The event gives a display index, which differs from the source index once the search
        // filters rows, so it is mapped back before use.
        _pickerList.RowActivated += displayIdx =>
        {
            if (_pickerList == null)
            {
                return;
            }
            int src = _pickerList.ResolveSourceIndex(displayIdx);
            if (src >= 0)
            {
                OnPickerRowActivated(src);
            }
        };
        // The captions feed both row text and matching; MatchPickerEntry also checks the category
        // and the shape id.
        _pickerList.AttachSearchBox(
            _pickerSearchBox,
            BuildPickerCaptions,
            MatchPickerEntry,
            OnPickerSearchFiltered);

        // The close button is right-aligned at x 454 - 16 - 90 = 348, on the same row as the left
        // buttons.
        OfficialModalHelper.CreatePresetButton(
            _pickerWin,
            "PickerCloseBtn",
            "关 闭",
            PICKER_W - pad - 90f,
            leftBtnY,
            90f,
            28f,
            () => ClosePickerModal(),
            false);

        // Fills the new list, then starts a catalog fetch if none is cached; the fetch refreshes
        // the picker when it finishes.
        RefreshPickerList(preselectShapeId);
        if (CutePetNetClient.GetCachedCatalog() == null)
        {
            _ = LoadCatalogOnOpenAsync();
        }
    }

    /// <summary>
    /// Builds a square icon-only button with the shared rotate background, the given arrow icon and
    /// an empty caption.
    /// </summary>
    private static void CreateStageArrowButton(
        Node parent,
        string name,
        string arrowSpec,
        float x,
        float y,
        float size,
        Action onClick)
    {
        OfficialButton button = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
            parent,
            name,
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        button.FramePaths = OfficialSkinPresets.Frames(OFFICIAL_ROT_BG);
        button.StretchFlag = 0;
        button.IconFramePaths = OfficialSkinPresets.Frames(arrowSpec);
        button.CaptionText = string.Empty;
        OfficialSkinPresets.ApplyBox(button, x, y, size, size);
        button.Activated += () => onClick?.Invoke();
        button.RefreshVisual();
    }

    private void OnPickerWinGuiInput(InputEvent @event)
    {
        if (_pickerWin == null || !GodotObject.IsInstanceValid(_pickerWin))
        {
            return;
        }
        if (@event is InputEventMouseButton mb)
        {
            // A right-press anywhere on the window closes it and marks the input as handled.
            if (mb.ButtonIndex == MouseButton.Right && mb.Pressed)
            {
                ClosePickerModal();
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Left)
            {
                // Only a left-press within the top 31 pixels starts a drag. The offset is the
                // pointer's global position minus the window position, so the window keeps its
                // grip point.
                if (mb.Pressed && mb.Position.Y <= 31f)
                {
                    _pickerDragging = true;
                    _pickerDragOffset = mb.GlobalPosition - _pickerWin.Position;
                    GetViewport()?.SetInputAsHandled();
                }
                else if (!mb.Pressed && _pickerDragging)
                {
                    _pickerDragging = false;
                    GetViewport()?.SetInputAsHandled();
                }
            }
        }
        else if (@event is InputEventMouseMotion mm && _pickerDragging)
        {
            Vector2 viewSize = GetViewportRect().Size;
            float screenW = Math.Max(UIManager.GAME_W, viewSize.X);
            float screenH = Math.Max(UIManager.GAME_H, viewSize.Y);
            // Keeps the window fully on screen. For example, a screen width of 1024 limits x to 0
            // through 570.
            float nx = Mathf.Clamp(mm.GlobalPosition.X - _pickerDragOffset.X, 0f, Math.Max(0f, screenW - PICKER_W));
            float ny = Mathf.Clamp(mm.GlobalPosition.Y - _pickerDragOffset.Y, 0f, Math.Max(0f, screenH - PICKER_H));
            _pickerWin.Position = OfficialSkinPresets.Vec(nx, ny);
            GetViewport()?.SetInputAsHandled();
        }
    }

    /// <summary>
    /// References are cleared first, so callbacks that arrive later see null. With fromExitTree
    /// true the window is not detached from its parent, only queued for freeing.
    /// </summary>
    private void ClosePickerModal(bool fromExitTree = false)
    {
        _pickerDragging = false;
        _pickerSearchBox = null;
        _pickerList = null;
        _pickerPreview = null;
        _pickerNameText = null;
        _pickerMetaText = null;
        _pickerDescText = null;
        _pickerConfirmBtn = null;
        _pickerUnequipBtn = null;
        _pickerSelected = null;
        _lastPickerRowIndex = -1;
        if (_pickerWin != null && GodotObject.IsInstanceValid(_pickerWin))
        {
            if (!fromExitTree)
            {
                _pickerWin.GetParent()?.RemoveChild(_pickerWin);
            }
            _pickerWin.QueueFree();
        }
        _pickerWin = null;
    }

    private void RefreshPickerIfOpen()
    {
        // Skips rebuilding while the picker is closed or hidden.
        if (_pickerWin != null && GodotObject.IsInstanceValid(_pickerWin) && _pickerWin.Visible)
        {
            RefreshPickerList();
        }
    }

    /// <summary>
    /// Returns early when the list or its content root is gone. Entries are then merged by name.
    /// The first entry for a name is kept, and an entry holding the equipped shape is never
    /// replaced. An entry with the equipped shape takes the slot, and otherwise
    /// PreferCandidateEntry decides.
    /// </summary>
    private void RefreshPickerList(int preselectShapeId = 0)
    {
        if (_pickerList?.ContentRoot == null)
        {
            return;
        }

        List<CutePetCatalogEntryDto> entries = CutePetNetClient.GetCachedCatalog()?.Entries ?? new List<CutePetCatalogEntryDto>();
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        _pickerUnequipBtn?.SetDisabledState(!state.IsEquipped || _opBusy);

        var merged = new Dictionary<string, CutePetCatalogEntryDto>(StringComparer.Ordinal);
        foreach (CutePetCatalogEntryDto entry in entries)
        {
            // Blank names get a key of "#" plus the shape id, so entries with no name are never
            // merged with each other; other keys are trimmed names compared ordinally.
            string key = string.IsNullOrWhiteSpace(entry.Name) ? $"#{entry.ShapeId}" : entry.Name!.Trim();
            if (!merged.TryGetValue(key, out CutePetCatalogEntryDto? existing))
            {
                merged[key] = entry;
                continue;
            }
            if (state.IsEquipped && existing.ShapeId == state.ShapeId)
            {
                continue;
            }
            if ((state.IsEquipped && entry.ShapeId == state.ShapeId)
                || PreferCandidateEntry(key, entry.ShapeId, existing.ShapeId))
            {
                merged[key] = entry;
            }
        }

        _pickerEntries.Clear();
        _pickerEntries.AddRange(merged.Values);
        // Zodiac entries come first, then shape id ascending within each group.
        _pickerEntries.Sort((a, b) =>
        {
            int za = IsZodiacPet(a) ? 0 : 1;
            int zb = IsZodiacPet(b) ? 0 : 1;
            int zc = za.CompareTo(zb);
            return zc != 0 ? zc : a.ShapeId.CompareTo(b.ShapeId);
        });

        // Priority is the explicit preselect, then the current picker selection, then the equipped
        // shape. Any id of 0 or below is ignored in the search.
        int pickShape = preselectShapeId > 0 ? preselectShapeId : (_pickerSelected?.ShapeId ?? state.ShapeId);
        int defaultPick = -1;
        for (int i = 0; i < _pickerEntries.Count; i++)
        {
            if (pickShape > 0 && _pickerEntries[i].ShapeId == pickShape)
            {
                defaultPick = i;
                break;
            }
        }
        // Falls back to the first row. The selection is -1 only when the list is empty, and
        // UpdatePickerSelection then shows the empty state.
        if (defaultPick < 0 && _pickerEntries.Count > 0)
        {
            defaultPick = 0;
        }

        UpdatePickerSelection(defaultPick);
        // Re-runs the filter over the rebuilt _pickerEntries.
        _pickerList.RefreshSearchFilter();
    }

    /// <summary>
    /// The filtered array holds source indexes in display order. The loop finds where the selected
    /// shape now appears, giving -1 when the filter hides it; confirm stays disabled in that case.
    /// </summary>
    private void OnPickerSearchFiltered(int[] filtered)
    {
        if (_pickerList == null)
        {
            return;
        }
        int selected = _pickerSelected?.ShapeId ?? 0;
        int displayIdx = -1;
        if (selected > 0 && filtered != null)
        {
            for (int i = 0; i < filtered.Length; i++)
            {
                int src = filtered[i];
                if (src >= 0 && src < _pickerEntries.Count && _pickerEntries[src].ShapeId == selected)
                {
                    displayIdx = i;
                    break;
                }
            }
        }
        _pickerList.SetSelectedIndex(displayIdx);
        _pickerList.RefreshVirtualRows();
        _pickerConfirmBtn?.SetDisabledState(_opBusy || displayIdx < 0);
    }

    /// <summary>
    /// Caption i describes _pickerEntries[i]; the equipped entry gets a star and a current marker.
    /// </summary>
    private string[] BuildPickerCaptions()
    {
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        string[] captions = new string[_pickerEntries.Count];
        for (int i = 0; i < _pickerEntries.Count; i++)
        {
            CutePetCatalogEntryDto entry = _pickerEntries[i];
            bool equipped = state.IsEquipped && state.ShapeId == entry.ShapeId;
            captions[i] = equipped ? $"★ {entry.Name} (当前)" : entry.Name;
        }
        return captions;
    }

    /// <summary>
    /// An empty keyword matches every row. Otherwise a row matches on its caption, the display name
    /// of its category, or the digits of its shape id, all ignoring case; for example, "40" matches
    /// shape 4001.
    /// </summary>
    private bool MatchPickerEntry(string caption, int srcIdx, string keyword)
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return true;
        }
        if (caption.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (srcIdx >= 0 && srcIdx < _pickerEntries.Count)
        {
            CutePetCatalogEntryDto entry = _pickerEntries[srcIdx];
            if (FormatCategory(entry.Category).Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (entry.ShapeId.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for any display index that does not resolve into _pickerEntries.
    /// </summary>
    private int ResolvePickerRowColorRgb(int displayIdx)
    {
        if (_pickerList == null)
        {
            return 0;
        }
        int src = _pickerList.ResolveSourceIndex(displayIdx);
        if (src < 0 || src >= _pickerEntries.Count)
        {
            return 0;
        }
        OfficialCutePetSelection.State state = CutePetNetClient.GetCurrentState();
        return state.IsEquipped && state.ShapeId == _pickerEntries[src].ShapeId ? EQUIPPED_ROW_RGB : 0;
    }

    private void OnPickerRowActivated(int itemIndex)
    {
        if (itemIndex < 0 || itemIndex >= _pickerEntries.Count)
        {
            return;
        }
        ulong now = Time.GetTicksMsec();
        // For example, activating row 3 at 1000 ms and again at 1300 ms is a reselect, since 300 ≤
        // 450. A different row, or a gap over 450 ms, only changes the selection.
        bool isReselect = itemIndex == _lastPickerRowIndex && now - _lastPickerRowClickMs <= DOUBLE_CLICK_MS;
        _lastPickerRowIndex = itemIndex;
        _lastPickerRowClickMs = now;
        UpdatePickerSelection(itemIndex);
        if (isReselect && _pickerSelected != null)
        {
            _ = ExecuteSelectAsync(_pickerSelected.ShapeId, _pickerSelected.Name);
        }
    }

    /// <summary>
    /// An out-of-range index clears the selection and previews shape 0, showing a loading message
    /// while the catalog fetch runs. A valid index loads that entry and enables confirm unless a
    /// request is busy.
    /// </summary>
    private void UpdatePickerSelection(int itemIndex)
    {
        CharacterDto? leader = CutePetNetClient.GetCurrentLeader();
        if (itemIndex < 0 || itemIndex >= _pickerEntries.Count)
        {
            _pickerSelected = null;
            _pickerPreview?.LoadCutePet(0, null, leader);
            _pickerNameText?.SetContent(_catalogLoading ? "正在同步图鉴..." : "未装备");
            _pickerMetaText?.SetContent("剪影模式");
            _pickerDescText?.SetContent("当前暂无可切换观赏宠。");
            _pickerConfirmBtn?.SetDisabledState(true);
            return;
        }

        CutePetCatalogEntryDto entry = _pickerEntries[itemIndex];
        _pickerSelected = entry;
        _pickerPreview?.LoadCutePet(entry.ShapeId, entry, leader);
        _pickerNameText?.SetContent(entry.Name);
        _pickerMetaText?.SetContent($"{FormatCategory(entry.Category)} · #{entry.ShapeId}");
        // Uses the trimmed catalog description, or a generated sentence built from the name when
        // the description is blank.
        string desc = !string.IsNullOrWhiteSpace(entry.Description)
            ? entry.Description.Trim()
            : "官服观赏宠物「" + entry.Name + "」，可用于场景跟随观赏与捕捉战斗变身。";
        _pickerDescText?.SetContent(desc);
        _pickerConfirmBtn?.SetDisabledState(_opBusy);
    }

    private void OnPickerConfirmClicked()
    {
        if (_pickerSelected == null || _opBusy)
        {
            return;
        }
        _ = ExecuteSelectAsync(_pickerSelected.ShapeId, _pickerSelected.Name);
    }

    /// <summary>
    /// An entry counts as zodiac by its category, ignoring case, or by a shape id from 4001 to 4012
    /// inclusive.
    /// </summary>
    private static bool IsZodiacPet(CutePetCatalogEntryDto entry)
    {
        return string.Equals(entry.Category, "zodiac_12", StringComparison.OrdinalIgnoreCase)
            || (4001 <= entry.ShapeId && entry.ShapeId <= 4012);
    }

    /// <summary>
    /// For the three listed names, the candidate wins only if it is the fixed shape, and it loses
    /// if the existing entry holds that shape. Otherwise the lower shape id wins; for example,
    /// candidate 4050 against existing 4020 returns false.
    /// </summary>
    private static bool PreferCandidateEntry(string name, int candidateShape, int existingShape)
    {
        int preferred = name switch
        {
            "小龙女" => 4135,
            "夜光煞" => 4144,
            "小泡泡" => 4071,
            _ => 0
        };
        if (preferred > 0 && candidateShape == preferred)
        {
            return true;
        }
        if (preferred > 0 && existingShape == preferred)
        {
            return false;
        }
        return candidateShape < existingShape;
    }

    /// <summary>
    /// Maps category keys to display labels with exact, case-sensitive matching; unknown or null
    /// categories get the default label.
    /// </summary>
    private static string FormatCategory(string category)
    {
        return category switch
        {
            "zodiac_12" => "十二生肖",
            "dragon_girl" => "小龙女",
            "classic_pet" => "经典观赏宠",
            "special_pet" => "限定珍宠",
            "cloud_composite" => "泡泡换装",
            _ => "官服观赏宠"
        };
    }
}
