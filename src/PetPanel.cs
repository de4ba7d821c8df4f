/*
 * Handles the pet window's carry-limit expansion, its link to the side qualification window, and
 * its open and teardown steps. The current character's pet carry limit is worked out from the
 * client store's pet storage, then from the character record, then from built-in defaults. That
 * limit drives an expand row at the end of the pet list. The row opens a lazily built confirm
 * dialog, whose confirm button sends the expand request and then rebuilds the list. On open, the
 * panel resets its view and codex modes unless a view open was requested first, shows the
 * qualification window beside itself, and reloads the owned pets.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq; using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

[Godot.ScriptPath("res://client/scripts/ui/window/PetPanel.cs")]
public partial class PetPanel : DataBoundPanel, DORSAREN.UI.OfficialKit.IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Name of the expand button node added after the pet rows in the official list.
    /// </summary>
    private const string PetCarryExpandRowNodeName = "PetCarryExpandRow";
    /// <summary>
    /// Fallbacks used by ResolveCurrentCharacterCarryState when neither storage nor the character
    /// record gives a positive value: a base of 3 slots, plus 1 slot for each 20 levels, capped at
    /// 15, with a default expansion cost.
    /// </summary>
    private const int DefaultBaseCarryLimit = 3;
    private const int DefaultCarryLimitLevelStep = 20;
    private const int DefaultMaxCarryLimit = 15;
    private const long DefaultExpandCostSilver = 10000000L;
    private DORSAREN.UI.OfficialKit.OfficialDialog _carryExpandConfirmDialog;
    private DORSAREN.UI.OfficialKit.OfficialRichText _carryExpandConfirmBody;
    private DORSAREN.UI.OfficialKit.OfficialButton _carryExpandConfirmBtn;
    /// <summary>
    /// True while an expand request is awaiting the server; it blocks repeat submits and disables
    /// the expand row button during rebuilds.
    /// </summary>
    private bool _carryExpandSubmitting;
    /// <summary>
    /// True while a storage query started by EnsurePetStorageQueriedForCarryLimit is running; it is
    /// cleared in a finally block so a later rebuild can query again.
    /// </summary>
    private bool _carryExpandStorageRequested;
    public const int WINDOW_ID = 16;
    public const int CODEX_WINDOW_ID = 36;
    const int SKILL_SLOT_SZ = 42;
    const int SKILL_GRID_COLS = 4;
    int _selectedIdx = 0;
    bool _isViewMode = false;
    /// <summary>
    /// If either pending flag is set, OnOpened keeps the current view, codex, override and
    /// read-only state instead of resetting it, then clears both flags.
    /// </summary>
    bool _viewOpenPending = false;
    PetData _viewModePet = null;
    long _overrideCharId = 0;
    bool _battleReadOnly = false;
    bool _charViewOpenPending = false;
    Godot.Control _equipRowNode = null;
    Godot.Control _neidanBoxNode = null;
    Godot.VBoxContainer _colBNode = null;
    Godot.Control _opBoxNode = null;
    bool _codexMode = false;
    PetModelPreview _modelPreview = null;
    int _actionIdx = 0;
    Godot.Timer _actionTimer;
    bool _magicBuild = false;
    System.Collections.Generic.IReadOnlyCollection<string> _curMustHave = null;
    System.Collections.Generic.IReadOnlyCollection<string> _curLocked = null;
    long _currentCharacterId = 0;
    PetData _currentPet = null;
    PetPanelViewModel _vm;
    const float ACTION_CYCLE_SEC = 2.5f;
    const int SKILL_PER_PAGE = 12;
    int _skillPage = 0;
    Godot.GridContainer _skillGrid = null;
    PetQualPanel _qual;
    /// <summary>
    /// OpenQual builds the qualification window's contents only once and uses this flag to skip
    /// later builds.
    /// </summary>
    bool _qualBuilt = false;
    const int QUAL_GAP = 8;
    /// <summary>
    /// Set by RefreshOwnedPetsAndSelect just before a load, so the load can select that pet once
    /// the list arrives.
    /// </summary>
    private long _pendingSelectPetId = 0;

    /// <summary>
    /// Load sequence counter; bumping it makes any load already running see that its result is out
    /// of date.
    /// </summary>
    private int _loadOwnedPetsSeq = 0;

    private int _appearanceColorIndex = 0;

    private long _petPreviewSeq;
    private CancellationTokenSource _petPreviewCts;
    private Lordemex.SharedLogic.Network.Dto.Game.PreviewPetDerivedDto _petPreviewDto;
    private long _petPreviewId;
    private (int c, int m, int s, int t, int a) _petPreviewPend;
    private bool _petPreviewLoading;
    private string _petPreviewError;

    /// <summary>
    /// Release-confirm state; InvalidateReleaseConfirm is called on every open and again when the
    /// panel leaves the tree.
    /// </summary>
    private int _releaseConfirmToken;
    private long _releaseConfirmTargetPetId;
    private DORSAREN.UI.OfficialKit.OfficialConfirmModal _releaseConfirmModal;
    private bool _releaseInFlight;
    private const string CifuEvolveIconSpec =
        "res://client/assets/官服原始/7141cc11d1e6128f6d7f8c09409d4249e140f9d067ff6a146c3589e4def59a36.tp@经典UI:0x7141cc11:2088";
    private const string PetWholeScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-3cd9c9ccbad7f9f825e3e3ad6d3792af.tscn";
    private const string RainbowDyeSpec =
        "res://client/assets/官服原始/bee78f3ddf32192253bb2f475e20ebe3647a019826343a93e9118e9593aa23ba.sp@经典UI:0xbee78f3d:1968";
    private const string StarBtnSpec =
        "res://client/assets/官服原始/71a931c705311339e4fc2bbf5df3a92305828b75dca02a63292c635aedffcbbf.tp@对话立绘:0x51cb1e9e:6372";
    private const string StarIconSpec =
        "res://client/assets/官服原始/4396711ed875a67dea42780da4a83c1aa794ab1e2b050ee1e3c2d9724ce813b2.tp@对话立绘:0x4a8f27a9:1252";
    private const string ModeBgSpec =
        "res://client/assets/官服原始/49aa78385974e2dd6671e146969e74093babc3b06f977d86f04266f5ef96caf6.tp@对话立绘:0x416f0791:1292";
    private const string BuildToggleSpec =
        "res://client/assets/官服原始/c8c97367354848c3fdbc70ca327a7d59461af834161cf47fcb84b7bd6c266465.tp@对话立绘:0xd8d7af35:2852";
    private const string StageBtnSpec =
        "res://client/assets/官服原始/d2f91e6941bf8d00697003308a9efe59615ff79de0efa45cebd0807ab16340f6.tp@对话立绘:0x0bb8e16b:3604";
    /// <summary>
    /// Colours stored as 0xRRGGBB integers, the same form the ColorRgb properties take.
    /// </summary>
    private const int DangerTextRgb = 0xD92B2B;
    private const int SuccessTextRgb = 0x0E7A2B;
    private const int BattlingRowRgb = 0x168A2E;
    OfficialWholeUiHost _officialHost;
    OfficialScrollList _officialPetScroll;
    OfficialButton _officialCanZhanBtn;
    OfficialButton _officialRenameBtn;
    OfficialButton _officialConfirmPointBtn;
    OfficialButton _officialAutoPointBtn;
    OfficialButton _officialTrainBtn;
    OfficialButton _officialReleaseBtn;
    OfficialButton _officialWatchBtn;
    OfficialButton _officialAppraiseBtn;
    OfficialButton _officialFusionBtn;
    OfficialButton _officialShapeBtn;
    OfficialButton _officialSuitBtn;
    OfficialButton _officialStarBtn;
    OfficialButton _officialBuildBtn;
    OfficialButton _officialLeftShapeBtn;
    OfficialButton _officialDyeBtn;
    OfficialNineSlice _officialBuildBox;
    OfficialRichText _officialBuildLabel;
    private OfficialButton _classicShapeBtn;
    private OfficialButton _classicSuitBtn;
    private bool _officialListHasExpandRow = false;
    private bool _officialListExpandMaxed = false;
    private DORSAREN.UI.OfficialKit.OfficialDialog _mengyingDialog;
    private DORSAREN.UI.OfficialKit.OfficialScrollList _mengyingScroll;
    private DORSAREN.UI.OfficialKit.OfficialRichText _mengyingSubHeader;
    private DORSAREN.UI.OfficialKit.OfficialDialog _childJinyiDialog;
    private DORSAREN.UI.OfficialKit.OfficialScrollList _childJinyiScroll;
    private DORSAREN.UI.OfficialKit.OfficialRichText _childJinyiSubHeader;
    private bool _cosmeticIsChild = false;
    private bool _cosmeticHasAdv = false;
    private bool _cosmeticIsShenshou = false;
    private int _codexStarLevel = 0;
    private bool _canToggleBuild = false;

    private void EnsurePetStorageQueriedForCarryLimit()
    {
        // Allows only one storage query at a time.
        if (_carryExpandStorageRequested)
        {
            return;
        }

        // Storage data is already loaded, so the limit can be worked out without asking the
        // server.
        if (ClientStore.Instance?.PetStorage != null)
        {
            return;
        }

        // The "!= true" check treats a missing store instance the same as not being logged in.
        if (ClientStore.Instance?.IsLoggedIn != true)
        {
            return;
        }

        // The flag is set before the task starts, so list rebuilds during the wait return early;
        // the task runs on its own and this method returns at once.
        _carryExpandStorageRequested = true;
        QueryPetStorageForCarryLimitAsync();
    }

    private async Task QueryPetStorageForCarryLimitAsync()
    {
        try
        {
            await PetStorageOpsClient.QueryAsync();
            // The panel may have been freed, hidden or switched views while the query was awaited,
            // so the list is rebuilt only if it still shows the official view. The rebuilt expand
            // row then reads the new storage.
            if (IsInstanceValid(this) && Visible && UsesOfficialView)
            {
                RefreshOfficialPet(rebuildList: true);
            }
        }
        finally
        {
            // Cleared even if the query throws. After a successful query, PetStorage is non-null,
            // so later calls stop at the storage check anyway.
            _carryExpandStorageRequested = false;
        }
    }

    /// <summary>
    /// Each value is taken from the first source that has it: per-character storage maps, then the
    /// CharacterDto, then storage-wide fields, then the Default constants. The cost is 0 once the
    /// limit has reached the cap.
    /// </summary>
    private (int CurrentLimit, int ExpandCount, int MaxLimit, long NextCostSilver) ResolveCurrentCharacterCarryState()
    {
        ClientStore store = ClientStore.Instance;
        PetStorageStateDto storage = store?.PetStorage;
        long charId = EffectiveCharId();
        CharacterDto character = charId > 0 && store?.Characters != null
            ? store.Characters.FirstOrDefault(c => c.Id == charId)
            : null;
        // The "is > 0" pattern sends a missing storage and a zero or negative cap to the same
        // fallback of 15.
        int maxLimit = storage?.MaxCarryLimit is > 0
            ? storage.MaxCarryLimit
            : DefaultMaxCarryLimit;
        int expandCount = 0;
        // Expansion count order: the per-character storage map, then the character record, then
        // the storage-wide count. Negative values are clamped to 0, and the result stays 0 if no
        // source exists.
        if (storage?.ExpandCountByCharacter != null
            && charId > 0
            && storage.ExpandCountByCharacter.TryGetValue(charId, out int expandCountForChar))
        {
            expandCount = Math.Max(0, expandCountForChar);
        }
        else if (character != null)
        {
            expandCount = Math.Max(0, character.PetCarryExpandCount);
        }
        else if (storage != null)
        {
            expandCount = Math.Max(0, storage.PetCarryExpandCount);
        }

        int currentLimit;
        // A stored per-character limit is used only when positive; zero falls through to the next
        // source.
        if (storage?.CarryLimitByCharacter != null
            && charId > 0
            && storage.CarryLimitByCharacter.TryGetValue(charId, out int currentLimitForChar)
            && currentLimitForChar > 0)
        {
            currentLimit = currentLimitForChar;
        }
        else if (character != null && character.PetCarryLimit > 0)
        {
            currentLimit = character.PetCarryLimit;
        }
        else if (character != null)
        {
            // Worked example: level 45 with 1 expansion gives 45/20 = 2 (integer division), plus
            // 3, plus 1, which is 6; min(15, 6) is 6. Level 300 with 5 expansions gives 15 + 3 + 5
            // = 23, which is capped to 15.
            currentLimit = Math.Min(
                maxLimit,
                Math.Max(0, character.Level) / DefaultCarryLimitLevelStep + DefaultBaseCarryLimit + expandCount);
        }
        else if (storage != null && storage.CarryLimit > 0)
        {
            currentLimit = storage.CarryLimit;
        }
        else
        {
            currentLimit = DefaultBaseCarryLimit;
        }

        long nextCostSilver = 0;
        // At or above the cap, the cost stays 0; otherwise the storage's quoted next cost is used
        // if positive, else the default.
        if (currentLimit < maxLimit)
        {
            nextCostSilver = storage?.NextExpandCostSilver is > 0
                ? storage.NextExpandCostSilver
                : DefaultExpandCostSilver;
        }

        return (currentLimit, expandCount, maxLimit, nextCostSilver);
    }

    private int ResolveCurrentCharacterCarryLimit()
    {
        var carryState = ResolveCurrentCharacterCarryState();
        // Never reports fewer slots than pets on display, so a list holding more pets than the
        // resolved limit still counts every row.
        return Math.Max(carryState.CurrentLimit, _displayPets.Count);
    }

    /// <summary>
    /// Returns false and adds nothing in view, codex or battle read-only mode; when it returns
    /// true, the button sits at row rowIndex, rowIndex * rowH pixels down.
    /// </summary>
    private bool AppendOfficialPetCarryExpandRow(Godot.Control content, int rowIndex, float rowW, int rowH)
    {
        if (_isViewMode || _codexMode || _battleReadOnly)
        {
            return false;
        }

        // May start a storage query. The row is built from the data on hand now and drawn again by
        // the rebuild that follows the query.
        EnsurePetStorageQueriedForCarryLimit();
        var carryState = ResolveCurrentCharacterCarryState();
        int currentLimit = carryState.CurrentLimit;
        int maxLimit = carryState.MaxLimit;
        long nextCostSilver = carryState.NextCostSilver;
        bool full = currentLimit >= maxLimit;

        var expandBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", PetCarryExpandRowNodeName);
        OfficialSkinPresets.ApplyBox(expandBtn, 0, rowIndex * rowH, rowW, rowH);
        expandBtn.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228");
        expandBtn.StretchFlag = 3;
        expandBtn.PatchMargins = OfficialSkinPresets.GoldButtonPatch;
        expandBtn.CheckMode = 0;
        expandBtn.CaptionAlign = 0;
        expandBtn.ClipCaption = true;
        expandBtn.FontSize = WINDOW_ID;
        expandBtn.EdgeLen = 1;
        expandBtn.EdgeColorRgb = 0x1A120B;
        // A full row is greyed and disabled with the cap in its caption. Otherwise the row is
        // enabled unless a submit is in flight, and clicking it opens the confirm dialog.
        if (full)
        {
            expandBtn.CaptionText = $"已满 {maxLimit} 格";
            expandBtn.ColorRgb = 0x8A847C;
            expandBtn.ColorDisableRgb = 0x8A847C;
            expandBtn.SetDisabledState(true);
        }
        else
        {
            expandBtn.CaptionText = "扩充 (+1栏 · 1000万银两)";
            expandBtn.ColorRgb = 0xFFFFFF;
            expandBtn.ColorEnterRgb = 0xFFD966;
            expandBtn.ColorDisableRgb = 0x8A847C;
            expandBtn.SetDisabledState(_carryExpandSubmitting);
            expandBtn.Activated += OpenPetCarryExpandConfirmDialog;
        }
        // The tooltip text is built once, when the row is made, and is captured by the hover
        // lambdas, so it changes only when the row is rebuilt.
        string tipTitle = full ? "召唤兽携带上限" : "扩充召唤兽携带栏";
        string costText = OfficialSkinPresets.FormatXyqCurrency(nextCostSilver, useThousandsSeparator: true);
        string tipBody = full
            ? $"当前角色携带上限已达封顶（{currentLimit}/{maxLimit} 格），无法继续扩充。"
            : $"当前上限 {currentLimit}/{maxLimit} 格（每升 20 级自动 +1 格）。点击消耗 {costText} 银两立即扩充 1 格，封顶 {maxLimit} 格。";
        expandBtn.MouseEntered += () => TooltipManager.Instance?.Show(ItemTooltipFactory.Info(tipTitle, tipBody), new Rect2(expandBtn.GlobalPosition, expandBtn.Size));
        expandBtn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        content.AddChild(expandBtn);
        return true;
    }

    private void HidePetCarryExpandDialog()
    {
        // Only hides; the dialog stays cached for reuse.
        _carryExpandConfirmDialog?.Hide();
    }

    /// <summary>
    /// Built once and cached, and rebuilt only if the cached node has been freed. The 374x212
    /// window is centred in OfficialBounds but kept at least 24 px from the left and 32 px from the
    /// top.
    /// </summary>
    private DORSAREN.UI.OfficialKit.OfficialDialog EnsurePetCarryExpandConfirmDialog()
    {
        if (_carryExpandConfirmDialog != null && IsInstanceValid(_carryExpandConfirmDialog))
        {
            return _carryExpandConfirmDialog;
        }

        const float windowWidth = 374f;
        const float windowHeight = 212f;
        float windowLeft = Mathf.Max(24f, (OfficialBounds.X - windowWidth) * 0.5f);
        float windowTop = Mathf.Max(32f, (OfficialBounds.Y - windowHeight) * 0.5f);

        const float titleBarHeight = 32f;
        const float titleHeadWidth = 190f;
        const float titleHeadHeight = 28f;
        const float closeButtonSize = 22f;
        const float closeTopMargin = 6f;
        const float closeRightMargin = 6f;
        const float bodyPadding = 12f;
        const float buttonWidth = 120f;
        const float buttonHeight = 28f;
        float titleHeight = titleBarHeight;
        float bodyTop = titleHeight + 6f;
        float bodyWidth = windowWidth - bodyPadding * 2;
        // Worked layout: bodyTop is 32 + 6 = 38; bodyHeight is 212 - 38 - 28 - 24 = 122, so the
        // body ends at 160; buttonRowTop is 212 - 28 - 12 = 172, leaving a 12 px gap.
        float bodyHeight = windowHeight - bodyTop - buttonHeight - bodyPadding * 2;
        float buttonRowTop = windowHeight - buttonHeight - bodyPadding;

        var dialog = OfficialSkinPresets.InstantiateKit<OfficialDialog>(
            "res://client/scripts/ui/official_kit/OfficialDialog.tscn", "OfficialPetCarryExpandDialog");
        OfficialSkinPresets.ApplyBox(dialog, windowLeft, windowTop, windowWidth, windowHeight);
        dialog.WindowSourceId = "OfficialPetCarryExpandDialog";
        dialog.WindowTitle = "扩充召唤兽栏位";
        dialog.Draggable = true;
        dialog.DragBarHeight = titleHeight;
        dialog.RightClickClose = true;
        dialog.ShellBgFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        dialog.ShellBgStretchFlag = 3;
        dialog.ShellBgMargins = OfficialSkinPresets.DialogShellPatch;
        dialog.TitleBarFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        dialog.TitleBarRect = new Rect2(OfficialSkinPresets.Vec(0f, 0f), OfficialSkinPresets.Vec(windowWidth, titleHeight));
        dialog.TitleHeadFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        dialog.TitleHeadRect = new Rect2(
            OfficialSkinPresets.Vec((windowWidth - titleHeadWidth) * 0.5f, 0f),
            OfficialSkinPresets.Vec(titleHeadWidth, titleHeadHeight));
        dialog.TitleTextRect = new Rect2(
            OfficialSkinPresets.Vec((windowWidth - titleHeadWidth) * 0.5f + 12f, 2f),
            OfficialSkinPresets.Vec(titleHeadWidth - 24f, 24f));
        dialog.TitleFontSize = WINDOW_ID;
        dialog.TitleColorRgb = 0xFFFFFF;
        dialog.BuiltinCloseFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068");
        dialog.BuiltinCloseRect = new Rect2(
            OfficialSkinPresets.Vec(windowWidth - closeButtonSize - closeRightMargin, closeTopMargin),
            OfficialSkinPresets.Vec(closeButtonSize, closeButtonSize));
        // The dialog is a child of the panel, so it is freed along with the panel.
        AddChild(dialog);

        var body = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ConfirmBodyBg");
        OfficialSkinPresets.ApplyBox(body,
            bodyPadding,
            bodyTop,
            bodyWidth,
            bodyHeight);
        body.StretchFlag = 3;
        body.PatchMargins = OfficialSkinPresets.ConfirmContentLightPatch;
        body.SetFrames(OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/3e5d5283f1a111f9ac460a35c675071325865a3a92daa7e08072a45faedc0c91.sp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000036:7060"));
        dialog.AddChild(body);

        var content = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "ConfirmBodyText");
        // The text is inset 12 px inside the 350x122 body, giving a 326x98 text area.
        OfficialSkinPresets.ApplyBox(content, 12f, 12f, bodyWidth - 24f, bodyHeight - 24f);
        content.FontSize = WINDOW_ID;
        content.DefaultColorRgb = 0x202336;
        content.EdgeLen = 0;
        content.Interactive = false;
        body.AddChild(content);

        // 两按钮并排层居中
        float actionGap = 12f;
        // Worked: the button row is 120 * 2 + 12 = 252 wide, so confirmX is (374 - 252) / 2 = 61
        // and cancelX is 61 + 120 + 12 = 193.
        float actionRowWidth = buttonWidth * 2f + actionGap;
        float confirmX = (windowWidth - actionRowWidth) * 0.5f;
        float cancelX = confirmX + buttonWidth + actionGap;

        var confirmButton = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnConfirmExpandCarry");
        OfficialSkinPresets.ApplyBox(confirmButton, confirmX, buttonRowTop, buttonWidth, buttonHeight);
        confirmButton.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084");
        confirmButton.StretchFlag = 3;
        confirmButton.PatchMargins = OfficialSkinPresets.RedButtonPatch;
        confirmButton.CaptionText = "确认扩充";
        confirmButton.FontSize = WINDOW_ID;
        confirmButton.ColorRgb = 0xFFFFFF;
        confirmButton.ColorEnterRgb = 0xFFD966;
        confirmButton.ColorDisableRgb = 0x8A847C;
        confirmButton.EdgeLen = 1;
        confirmButton.EdgeColorRgb = 0x1A120B;
        // The returned task is discarded; ExecutePetCarryExpandAsync guards against repeat clicks
        // through _carryExpandSubmitting.
        confirmButton.Activated += () => ExecutePetCarryExpandAsync();
        dialog.AddChild(confirmButton);

        var cancelButton = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnCancelExpandCarry");
        OfficialSkinPresets.ApplyBox(cancelButton, cancelX, buttonRowTop, buttonWidth, buttonHeight);
        cancelButton.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040");
        cancelButton.StretchFlag = 3;
        cancelButton.PatchMargins = OfficialSkinPresets.BlueSecondaryButtonPatch;
        cancelButton.CaptionText = "取消";
        cancelButton.FontSize = WINDOW_ID;
        cancelButton.ColorRgb = 0xFFFFFF;
        cancelButton.ColorEnterRgb = 0xFFD966;
        cancelButton.EdgeLen = 1;
        cancelButton.EdgeColorRgb = 0x1A120B;
        cancelButton.Activated += HidePetCarryExpandDialog;
        dialog.AddChild(cancelButton);

        dialog.RefreshShell();
        // Starts hidden; OpenPetCarryExpandConfirmDialog fills in the text and shows it.
        dialog.Hide();

        // Cached so the open and execute methods can set the body text and the confirm button's
        // state later.
        _carryExpandConfirmDialog = dialog;
        _carryExpandConfirmBody = content;
        _carryExpandConfirmBtn = confirmButton;

        return dialog;
    }

    /// <summary>
    /// Works out the carry state again at click time instead of using the values from when the row
    /// was built, and warns instead of opening once the cap is reached.
    /// </summary>
    private void OpenPetCarryExpandConfirmDialog()
    {
        if (_carryExpandSubmitting)
        {
            return;
        }

        var carryState = ResolveCurrentCharacterCarryState();
        int currentLimit = carryState.CurrentLimit;
        int maxLimit = carryState.MaxLimit;
        long costSilver = carryState.NextCostSilver;
        if (currentLimit >= maxLimit)
        {
            Feedback.Emit(FeedbackEvent.Warning, "携带上限", $"召唤兽携带上限已达封顶（{maxLimit} 格）。");
            return;
        }

        string costText = OfficialSkinPresets.FormatXyqCurrency(costSilver, useThousandsSeparator: true);
        long silverBalance = ClientStore.Instance?.Wallet?.Silver ?? 0L;
        string currencyText = OfficialSkinPresets.FormatXyqCurrency(silverBalance, useThousandsSeparator: true);
        var dialog = EnsurePetCarryExpandConfirmDialog();
        // Example: at 6 of 15 the text reads 6/15 → 7/15; Math.Min keeps the target at the cap.
        // The balance shows 0 if the wallet is missing.
        _carryExpandConfirmBody?.SetContent(
            $"确认消耗 {costText} 银两，为当前角色扩充 1 个召唤兽携带栏位？\n"
            + $"携带上限：{currentLimit}/{maxLimit} → {Math.Min(maxLimit, currentLimit + 1)}/{maxLimit}\n"
            + $"当前持有银两：{currencyText}");
        // Resets the button, because a previous submit leaves it in whatever state its finally
        // block set.
        _carryExpandConfirmBtn?.SetDisabledState(false);
        _carryExpandConfirmBtn?.SetCaption("确认扩充");
        dialog.Show();
        dialog.MoveToFront();
    }

    /// <summary>
    /// Sends the expand request for the effective character. On success it hides the dialog,
    /// rebuilds the list and reloads the owned pets, and it always re-enables the confirm button at
    /// the end.
    /// </summary>
    private async Task ExecutePetCarryExpandAsync()
    {
        if (_carryExpandSubmitting)
        {
            return;
        }

        long charId = EffectiveCharId();
        // The character is checked before the submit flag is set, so a failure here leaves no
        // state to undo.
        if (charId <= 0)
        {
            Feedback.Emit(FeedbackEvent.Fail, "扩充失败", "未找到当前角色");
            return;
        }

        // Set before the await, so clicks that arrive during the request return at the guard
        // above.
        _carryExpandSubmitting = true;
        _carryExpandConfirmBtn?.SetDisabledState(true);
        _carryExpandConfirmBtn?.SetCaption("扩充中...");
        try
        {
            var response = await PetStorageOpsClient.ExpandPetCarryAsync(charId);
            // The panel can be freed while the request is pending; if so, no UI is touched.
            if (!IsInstanceValid(this))
            {
                return;
            }

            // A null or unsuccessful response leaves the dialog open, and this method shows no
            // message for it.
            if (response != null && response.Success)
            {
                HidePetCarryExpandDialog();
                RefreshOfficialPet(rebuildList: true);
                LoadOwnedPetsAsync();
            }
        }
        finally
        {
            // Runs even if the request throws, so the panel never stays stuck in the submitting
            // state.
            _carryExpandSubmitting = false;
            if (IsInstanceValid(this))
            {
                _carryExpandConfirmBtn?.SetDisabledState(false);
                _carryExpandConfirmBtn?.SetCaption("确认扩充");
            }
        }
    }

    public PetPanelViewModel ViewModel { get { return _vm; } }

    /// <summary>
    /// A null view model is ignored; the panel disposes the one it held before taking the new one.
    /// </summary>
    public void BindViewModel(PetPanelViewModel vm)
    {
        if (vm == null) return;
        _vm?.Dispose();
        _vm = vm;
    }

    public void AttachQual(PetQualPanel q)
    {
        // Only stores the reference; OpenQual builds the window's contents the first time it is
        // shown.
        _qual = q;
    }

    /// <summary>
    /// Places the qualification window QUAL_GAP px to the right of the panel. In codex mode with a
    /// star level, it aligns the two bottom edges when the qualification window is taller: for a
    /// 400 px panel and a 460 px window, y = min(0, -60) = -60. A shorter window stays top-aligned.
    /// </summary>
    private void SyncQualPos()
    {
        if (_qual == null || !_qual.Visible) return;
        float y;
        bool alignTop;
        if (_codexMode)
        {
            // With no star level stored, the star level is taken from the codex entry for the
            // viewed pet's name, and false is used when there is no entry.
            if (_codexStarLevel <= 0)
                alignTop = _viewModePet != null && (PetCodexSource.Get(_viewModePet.Name) is not { } ec ? false : ec.StarLevel > 0);
            else
                alignTop = true;
        }
        else
        {
            alignTop = false;
        }
        if (alignTop) y = Mathf.Min(0f, Size.Y - _qual.Size.Y);
        else y = 0f;
        _qual.Position = Position + new Godot.Vector2(Size.X + QUAL_GAP, y);
    }

    private void OpenQual()
    {
        if (_qual == null) return;
        if (!_qualBuilt)
        {
            BuildQualContent(_qual);
            _qualBuilt = true;
            GameLog.D("[PetPanel] 资质窗内容首次构建");
        }
        // Refit runs on every open, not only on the first build, so the window's size follows the
        // current contents.
        _qual.Refit();
        _qual.Visible = true;
        SyncQualCifuAndAdvance();
        // z-order: 资质窗口移到父节点的最后一个子节点, 避免被遮盖
        var p = _qual.GetParent();
        if (p != null) p.MoveChild(_qual, p.GetChildCount() - 1);
        // Deferred to idle time, so the position is read from sizes that are final once this call
        // chain ends.
        CallDeferred(MethodName.SyncQualPos);
    }

    /// <summary>
    /// The window defaults are set before base._Ready runs, and WindowId is kept if already
    /// assigned. WaitForContent receives the build task before it is awaited, and centring is
    /// deferred until the build finishes.
    /// </summary>
    public override async void _Ready()
    {
        if (WindowId == 0)
            WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();
        _vm = new PetPanelViewModel();
        GameLog.D("[UI] PetPanel._Ready · MVVM v0.3");

        var build = BuildOfficial();
        WaitForContent(build);
        await build;
        CallDeferred(MethodName.FitAndCenter);
    }

    public override void _ExitTree()
    {
        GameLog.D("[UI] PetPanel._ExitTree");
        // Paired with the release-confirm reset and view-model disposal, so nothing left over from
        // this panel acts after it leaves the tree.
        _loadOwnedPetsSeq++; // 作废在途加载
        InvalidateReleaseConfirm();
        _vm?.Dispose();
        base._ExitTree();
    }

    /// <summary>
    /// Client store fields declared to the base panel as this panel's data dependencies.
    /// </summary>
    protected override StoreField[] DependsOn => new[] {
        StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership,
        StoreField.PetStorage,
    };
    protected override void Refresh()
    {
        // Reloads only when visible and showing the player's own pets; view and codex modes show a
        // single given pet instead.
        if (Visible && !_isViewMode && !_codexMode)
            LoadOwnedPetsAsync();
    }

    public void RefreshOwnedPets()
    {
        if (_isViewMode || _codexMode) return;
        LoadOwnedPetsAsync();
    }

    public void RefreshOwnedPetsAndSelect(long petId)
    {
        if (_isViewMode || _codexMode) return;
        // Stored before loading, so the new list can select this pet after it arrives.
        _pendingSelectPetId = petId;
        LoadOwnedPetsAsync();
    }

    /// <summary>
    /// Order matters: stale release confirms are dropped first, then the mode state is reset or
    /// kept, and the qualification window is opened before the visibility update and the full
    /// rebuild. Owned pets are loaded only in normal mode, and centring is deferred last.
    /// </summary>
    public override void OnOpened()
    {
        InvalidateReleaseConfirm();
        if (!_viewOpenPending && !_charViewOpenPending)
        {
            _isViewMode = false;
            _codexMode = false;
            _viewModePet = null;
            _overrideCharId = 0;
            _battleReadOnly = false;
            FreeOpBox();
        }
        _viewOpenPending = false;
        _charViewOpenPending = false;
        GameLog.D($"[UI] PetPanel.OnOpened isViewMode={_isViewMode} codex={_codexMode} battleRO={_battleReadOnly} overrideChar={_overrideCharId}");
        OpenQual();
        ApplyViewModeVisibility();
        RefreshAll(rebuildList: true);
        if (!_isViewMode && !_codexMode)
            LoadOwnedPetsAsync();
        CallDeferred(MethodName.FitAndCenter);
    }


    /// <summary>
    /// Moves the qualification window with the panel during a drag.
    /// </summary>
    protected override void OnDragMove(Godot.Vector2 delta)
    {
        base.OnDragMove(delta);
        SyncQualPos();
    }
    static long CurAccountId()
    {
        // Returns 0 when there is no store instance or no account id.
        return ClientStore.Instance?.AccountId ?? 0L;
    }
}
