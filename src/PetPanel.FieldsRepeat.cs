/*
 * Holds the per-instance state of the pet panel: references to dialogs, buttons, scroll lists and
 * other widgets, along with the current selection, mode flags, counters and cached cosmetic
 * details. Apart from field initializers, the only logic is the CodexStarLevel property, which
 * clamps every value written through it. Most fields start at their type defaults. The exceptions
 * are the two -1 indices, _canToggleBuild, which starts true, and _cosmeticBaseKey, which starts
 * empty.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.UI.Components;

/// <summary>宠物页。</summary>
public partial class PetPanel : DataBoundPanel, DORSAREN.UI.Components.IPanelView<PetPanelViewModel>
{
    private OfficialDialog _carryExpandConfirmDialog;
    private OfficialRichText _carryExpandConfirmBody;
    private OfficialButton _carryExpandConfirmBtn;

    private bool _carryExpandSubmitting;

    private bool _carryExpandStorageRequested;

    /// <summary>
    /// -1 lies outside every zero-based index, so it cannot match any entry until a real index is
    /// stored.
    /// </summary>
    private int _selectedIdx = -1;
    private bool _isViewMode = false;
    private bool _viewOpenPending = false;
    private long _overrideCharId = 0;
    private bool _battleReadOnly = false;
    private bool _charViewOpenPending = false;

    // --- 装备栏 + 内丹栏 ---
    private Control _equipRowNode;
    private Control _neidanBoxNode;
    private VBoxContainer _colBNode;
    private Control _opBoxNode;

    private bool _codexMode;
    private PetModelPreview _modelPreview;
    /// <summary>
    /// Starts at -1 for the same reason as _selectedIdx: no zero-based index can equal it.
    /// </summary>
    private int _actionIdx = -1;
    private Timer _actionTimer;
    private bool _magicBuild;
    private long _currentCharacterId;
    private string _petNameRaw;
    private int[] _petPend;
    private PetQualPanel _qual;

    public int CodexStarLevel
    {
        get => _codexStarLevel;
        // Mathf.Clamp keeps the stored value between 0 and 3. Setting 5 stores 3, setting -2
        // stores 0, and setting 2 stores 2 unchanged.
        set => _codexStarLevel = Mathf.Clamp(value, 0, 3);
    }
    /// <summary>
    /// This is the backing field for CodexStarLevel. Only writes made through the property are held
    /// to the 0 to 3 range, and a direct assignment here skips the clamp.
    /// </summary>
    private int _codexStarLevel;
    /// <summary>
    /// Unlike the other flags in this class, this one starts true.
    /// </summary>
    private bool _canToggleBuild = true;

    private OfficialButton[] _officialAddBtns;
    private OfficialButton[] _officialSubBtns;

    private long _pendingSelectPetId;
    private int _loadOwnedPetsSeq;

    private int _appearanceColorIndex;

    private long _petPreviewSeq;

    private long _petPreviewId;

    private bool _petPreviewLoading;
    private string _petPreviewError;

    private int _releaseConfirmToken;
    private long _releaseConfirmTargetPetId;
    private OfficialConfirmModal _releaseConfirmModal;

    private bool _releaseInFlight;
    private bool _qualBuilt;
    private int _skillPage;
    private GridContainer _skillGrid;
    private OfficialScrollList _officialPetScroll;
    private OfficialButton _officialCanZhanBtn;
    private OfficialButton _officialRenameBtn;
    private OfficialButton _officialConfirmPointBtn;
    private OfficialButton _officialAutoPointBtn;
    private OfficialButton _officialTrainBtn;
    private OfficialButton _officialReleaseBtn;
    private OfficialButton _officialWatchBtn;
    private OfficialButton _officialAppraiseBtn;
    private OfficialButton _officialFusionBtn;
    private OfficialButton _officialShapeBtn;
    private OfficialButton _officialSuitBtn;
    private OfficialButton _officialStarBtn;
    private OfficialButton _officialBuildBtn;
    private OfficialButton _officialLeftShapeBtn;
    private OfficialButton _officialDyeBtn;
    private OfficialNineSlice _officialBuildBox;
    private OfficialRichText _officialBuildLabel;
    private OfficialButton _classicShapeBtn;
    private OfficialButton _classicSuitBtn;
    private bool _officialListHasExpandRow;
    private bool _officialListExpandMaxed;

    private OfficialDialog _mengyingDialog;
    private OfficialScrollList _mengyingScroll;
    private OfficialRichText _mengyingSubHeader;

    private OfficialDialog _childJinyiDialog;
    private OfficialScrollList _childJinyiScroll;
    private OfficialRichText _childJinyiSubHeader;

    /// <summary>
    /// Starts as an empty string rather than null, so it can be read as a string before any key is
    /// assigned.
    /// </summary>
    private string _cosmeticBaseKey = "";
    private bool _cosmeticIsChild;
    private bool _cosmeticHasAdv;
    private bool _cosmeticIsShenshou;
}
