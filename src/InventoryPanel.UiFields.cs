/*
 * Holds the state of an inventory panel: its window id, a bag page count taken from the view
 * model, the scene path for the horizontal layout, and fields for the character, pet and mount
 * pages. Pet-use requests are tracked with an in-flight flag and a token-and-account pair. Mount
 * fetches and mount actions each have their own in-flight flag. The selected bottom-bar slot is an
 * index where any negative value means none.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Public and constant, so other code can name this window by id without needing an instance.
    /// </summary>
    public const int WINDOW_ID = 17;
    /// <summary>背包总页数</summary>
    private const int BAG_COUNT = InventoryViewModel.BAG_COUNT;
    private const string InventoryHorizontalScenePath = "res://client/scenes/ui/official_compiled/project-inventory.tscn";

    private InventoryViewModel _vm;
    private OfficialWholeUiHost _officialHost;
    /// <summary>
    /// Nullable, so "no ride id" is a state of its own and is not confused with any real id.
    /// </summary>
    private long? _mountActiveRideId;
    /// <summary>与 _pendingPetUseTok 成对：请求 id 表所属会话的账号。</summary>
    private long? _pendingPetUseAcc;

    private int _currentTab;
    private bool _wasPickupActive;
    private int _petSelectedIdx;
    private long _selectedPetId;
    private long _petTabLoadVersion;
    private bool _petUseInFlight;
    /// <summary>使用宠物请求最近一次 token；仅当响应携带同 token 时才更新本地等级（排序见解读文档）。</summary>
    private string _pendingPetUseTok = "";
    private bool _hasPetTabSnapshot;
    private long _lastPetRefreshCharId;
    private PetModelPreview _petModelPreview;

    // ─── 官方背包：底部独立格子 ───
    private OfficialItemSlot[] _itemCells = Array.Empty<OfficialItemSlot>();

    // ─── 官方双标签页模式 ───
    private OfficialButton _officialSellPageBtn;
    private Control _charSubpage;
    private Control _petSubpage;
    private Control _mountSubpage;
    /// <summary>K15：宠物页 <see cref="OfficialScrollList"/> 皮肤（@3013+）。</summary>
    private OfficialScrollList _officialPetScroll;
    private CharacterModelThumb _officialAvatar;
    private string _officialAvatarSignature = "";
    private Control _officialYupo; // 屿坡：浪花翻涌装饰

    // ─── 官方水平横排模式字段（K15 文案见 backpack-related.md §1.1）───
    private OfficialTabGroup _horizBagTabGroup;
    /// <summary>
    /// Unlike _itemCells, which starts as an empty array that can be looped over, this field is
    /// null until it is assigned.
    /// </summary>
    private OfficialItemSlot[] _officialBagSlots;

    // ─── K15 坐骑 Tab（@2853，默认 tree/owned_pets ride_* 插槽）───
    private Control _mountPage;
    private Control _mountPhoto;
    private PetModelPreview _mountModelPreview;
    private Control _mountOrnamentBck;
    private CanvasItem _mountOrnamentWatermark;
    private TextureRect _mountOrnamentIcon;
    private OfficialScrollList _mountListScroll;
    private PackedScene _mountListRowScene;
    private OfficialRichText _mountListEmptyRt;
    private Control _mountRiderPanel;
    private Control _mountRiderIconBox;
    private TextureRect _mountRiderIconTex;
    private CanvasItem _mountRiderHover;
    private CanvasItem _mountRiderNameBg;
    private OfficialRichText _mountRiderNameRt;
    private OfficialRichText _mountRiderHintRt;
    // `Slot_EqOperate`：官方背包底栏同款按钮（@2486-2508 OfficialButton）
    private OfficialButton _mountRiderOpBtn;
    private OfficialButton _mountRideBtn;
    private OfficialButton _mountAttrBtn;
    private OfficialInput _mountFavorInput;
    private OfficialInput _mountFullInput;
    private OfficialRichText _mountFavorValRt;
    private OfficialRichText _mountFullValRt;
    private OfficialButton _mountTrainBtn;
    private OfficialButton _mountEatBtn;
    // `yupo_item_icon`：官方背包底栏同款护栏；类型固定为“相瑞的基因”
    private OfficialItemSlot _mountXiangruiSlot;
    private OfficialButton _mountViewBtn;
    private int _mountRiderStoneItemId;
    private int _mountSelectedIdx;
    private long _mountLastCharId;
    /// <summary>
    /// Fetches and actions have separate flags, so one in-flight state does not block the other.
    /// </summary>
    private bool _mountFetchInFlight;
    private bool _mountActionInFlight;
    private bool _mountEventsBound;

    // ─── 背包底栏状态（对齐 SY_BagWnd.lua 的“柜子格 / 宠物格”）───
    /// <summary>
    /// Negative means no slot is selected; only indices zero or above point at a real slot.
    /// </summary>
    private int _selectedBagSlot = -1; // 当前打开扣子窗口的格子索引；<0 表示未选中

    /// <summary>
    /// Overridden to false so this panel opts out of the tier border.
    /// </summary>
    protected override bool ShowTierBorder => false;
    public override string OpenSfx => "";
    public override string CloseSfx => "";

    // ─── 官方模式属性 ───

}
