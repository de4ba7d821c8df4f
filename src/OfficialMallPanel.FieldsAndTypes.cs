/*
 * Holds the state of a wardrobe try-on panel: child-node references, catalog and paging caches,
 * preview settings, static tables for category tabs, preview actions, directions, paperdoll slot
 * paths and dye colors, and tracking for saves per character. Little logic lives here.
 * IsDyeRequestCurrent drops stale dye work by checking that a request's captured state still
 * matches the panel. SelectionFieldsMatch compares one selection field, treating a missing or
 * empty value as "0". PendingSaveCommit keeps the canonical form of a submitted selection so it
 * can be matched exactly later.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;
using DORSAREN.UI.OfficialKit;

public partial class OfficialMallPanel : DataBoundPanel
{
    #region 子节点
    /// <summary>
    /// Tab buttons keyed by category string, compared ordinally, so keys must match the
    /// CategoryTabDefs spelling and case exactly.
    /// </summary>
    private readonly Dictionary<string, OfficialButton> _categoryTabs = new(StringComparer.Ordinal);
    private readonly List<PaperdollBinding> _paperdollSlots = new();
    /// <summary>
    /// Fixed grid of 20 item slots; _gridSlotTips is a parallel array indexed the same way.
    /// </summary>
    private readonly OfficialItemSlot[] _gridSlots = new OfficialItemSlot[20];
    private readonly (string Title, string Body)[] _gridSlotTips = new (string, string)[20];
    private readonly DyeCircleSlot[] _dyeCircleSlots = new DyeCircleSlot[5];
    private readonly bool[] _auxPageBound = new bool[4];

    private OfficialWardrobeLibrary.CharacterChoice[] _characters = Array.Empty<OfficialWardrobeLibrary.CharacterChoice>();
    /// <summary>
    /// IsDyeRequestCurrent compares this field by reference, so assigning a new dictionary here
    /// invalidates in-flight dye requests, while editing the existing one in place does not.
    /// </summary>
    private Dictionary<string, string> _selection = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ImageTexture> _thumbnails = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _thumbnailShas = new(StringComparer.Ordinal);
    private string _leaderModel = "";
    /// <summary>
    /// At most one pending save per character id; a new entry for the same id replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<long, PendingSaveCommit> _pendingSavesByChar = new();
    #endregion

    #region 缓存
    /// <summary>
    /// Starts at -1 so the grouped-category cache counts as not yet built.
    /// </summary>
    private int _groupedCatalogVersion = -1;
    private readonly Dictionary<string, OfficialWardrobeLibrary.Item[][]> _categoryGroupsCache = new(StringComparer.Ordinal);
    private int _filteredCacheVersion = -1;
    private OfficialWardrobeLibrary.Item[] _currentPageItems = Array.Empty<OfficialWardrobeLibrary.Item>();

    private int _serverTotalPages = 1;

    private readonly Dictionary<string, OfficialWardrobeLibrary.Item[]> _mountGroupVariantsCache = new(StringComparer.Ordinal);
    #endregion

    #region 预览器状态与时间驱动
    /// <summary>
    /// The defaults line up with the static tables: "all" is the first tab, "stand"/"站立" is the
    /// first PreviewActionCycle entry, and direction 4 is the first entry of ClockwiseDirs8.
    /// </summary>
    private string _category = "all";
    private string _searchText = "";
    private string _action = "stand";
    private int _direction = 4;
    private string _focusSlot = "suit";
    private string _currentActionLabel = "站立";
    private OfficialWardrobeLibrary.ActionChoice[] _options = Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
    private OfficialWardrobeLibrary.Item[] _variantItems = Array.Empty<OfficialWardrobeLibrary.Item>();
    /// <summary>
    /// Ten dye segment values, all zero until set.
    /// </summary>
    private int[] _dyeSegments = new int[10];
    /// <summary>
    /// Both saturation limits default to 6; TryOnControlsSnapshot carries the same two limits.
    /// </summary>
    private int _mountSaturationMax = 6;
    private int _weaponSaturationMax = 6;
    private OfficialMountAccessoryStyleDto[] _mountAccessoryStyles = Array.Empty<OfficialMountAccessoryStyleDto>();
    private OfficialWeaponStyleDto[] _weaponStyles = Array.Empty<OfficialWeaponStyleDto>();
    private string[] _weaponStyleItems = Array.Empty<string>();
    private readonly List<DyeCandidate> _dyeCandidates = new();
    /// <summary>
    /// Starts completed, so awaiting it before the first wear returns at once.
    /// </summary>
    private Task _pendingWear = Task.CompletedTask;
    /// <summary>
    /// Preview and wear use separate token sources, so cancelling one leaves the other running.
    /// </summary>
    private CancellationTokenSource _previewCts = new();
    private CancellationTokenSource _wearCts = new();
    private Dictionary<string, OfficialWardrobeLibrary.Item> _itemsById = new(StringComparer.Ordinal);
    private Dictionary<string, string> _lastGoodSelection = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (ClassicImage Image, OfficialWardrobeLibrary.Frame Frame)> _componentLayers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ClassicImage> _componentShadows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WasReader.ComponentPlayback> _prewarmedDirectionPlaybacks = new(StringComparer.Ordinal);

    private Dictionary<string, OfficialDunhuangPresetDto> _dunhuangPresets = new(StringComparer.Ordinal);

    /// <summary>
    /// Five mount dye keys: one body color plus style and color keys for head and tail.
    /// </summary>
    private static readonly string[] MountDyeKeys =
    {
        "mount_body_color",
        "mount_head_style",
        "mount_tail_style",
        "mount_head_color",
        "mount_tail_color",
    };
    #endregion

    #region 静态数据
    /// <summary>
    /// Pairs each category key with its display label; the keys match the ones used by
    /// PaperdollSlotDefs and GarmentDyeSlots.
    /// </summary>
    private static readonly (string Category, string Label)[] CategoryTabDefs =
    {
        ("all", "全部"),
        ("suit", "套装"),
        ("mount", "祥瑞"),
        ("head", "头饰"),
        ("upper", "上衣"),
        ("lower", "下衣"),
        ("special", "特殊"),
        ("weapon", "武器"),
        ("war_weapon", "战骑武器"),
        ("pendant", "挂件"),
        ("aura", "光环"),
        ("footprint", "足迹"),
    };

    /// <summary>
    /// Two map-context actions followed by four battle-context actions, each with its display
    /// label.
    /// </summary>
    private static readonly (string Context, string Action, string Label)[] PreviewActionCycle =
    {
        ("map", "stand", "站立"),
        ("map", "walk", "奔跑"),
        ("battle", "guard", "待机"),
        ("battle", "attack", "攻击"),
        ("battle", "magic", "施法"),
        ("battle", "die", "死亡"),
    };

    /// <summary>
    /// Holds each direction 0–7 exactly once, starting at 4, the default _direction.
    /// </summary>
    private static readonly int[] ClockwiseDirs8 = { 4, 1, 5, 2, 6, 3, 7, 0 };
    #endregion

    #region 纸娃娃与染色定义
    /// <summary>
    /// Eight paperdoll panels located by node path; some panels cover two categories
    /// (special/pendant, suit/upper, weapon/war_weapon).
    /// </summary>
    private static readonly (string Path, string[] Slots)[] PaperdollSlotDefs =
    {
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelEquipment/PanelRing", new[] { "aura" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelEquipment/PanelHead", new[] { "head" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelEquipment/PanelSpecial", new[] { "special", "pendant" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelEquipment/PanelCloth", new[] { "suit", "upper" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelEquipmentBottom/PanelWeapon", new[] { "weapon", "war_weapon" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelEquipmentBottom/PanelFoot", new[] { "lower" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelEquipmentBottom/PanelFootprint", new[] { "footprint" }),
        ("PanelBody/PanelPreview/CardInset/CardContent/PanelEquipmentBottom/PanelXiangRui", new[] { "mount" }),
    };

    private static readonly (string Label, int Index, int Cycle)[] ClassicDyePalette =
    {
        ("月白", 155, 1),
        ("朱红", 2, 5),
        ("缃金", 28, 5),
        ("翠微", 96, 5),
        ("沧浪", 160, 5),
        ("紫霞", 205, 5),
        ("桃夭", 235, 5),
    };

    private static readonly string[] GarmentDyeSlots = { "upper", "lower", "head", "special", "suit" };
    #endregion

    #region Save 语义
    /// <summary>
    /// Static, so every panel instance shares the latest save generation per character id.
    /// </summary>
    private static readonly Dictionary<long, long> _latestSaveGenByChar = new();

    private sealed class PendingSaveCommit
    {
        public readonly long Seq;
        public readonly long CharacterId;
        public readonly string SubmittedCanonical;
        public bool EchoObserved;
        public bool DownloadStarted;
        /// <summary>
        /// A commit counts as in flight from the moment it is created.
        /// </summary>
        public bool InFlight = true;

        public PendingSaveCommit(long seq, long characterId, string submittedCanonical)
        {
            Seq = seq;
            CharacterId = characterId;
            SubmittedCanonical = submittedCanonical;
        }

        /// <summary>
        /// Exact ordinal match with the submitted canonical string, so any change in case or
        /// ordering counts as a mismatch.
        /// </summary>
        public bool MatchesCanonical(string canonical) =>
            string.Equals(canonical, SubmittedCanonical, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false if the token was cancelled, the node was freed, the selection dictionary was
    /// replaced, the character switch sequence advanced or the wearer changed after the request
    /// captured its state.
    /// </summary>
    private bool IsDyeRequestCurrent(ref ShowDyeCircleArgs a) =>
        !a.token.IsCancellationRequested
            && GodotObject.IsInstanceValid(this)
            && ReferenceEquals(_selection, a.selected)
            && _switchCharSeq == a.capturedSwitchSeq
            && _wearerId == a.capturedWearerId;

    /// <summary>按 Ordinal 语义比较两份选择中同一字段的值；缺失或空串一律按 "0" 处理。</summary>
    internal static bool SelectionFieldsMatch(
        IReadOnlyDictionary<string, string> current,
        IReadOnlyDictionary<string, string> submitted,
        string key)
    {
        // Example: current has no key and submitted holds "" → both become "0" → match; "12"
        // against "012" → no match, because values are compared as strings.
        string currentValue = current.TryGetValue(key, out string? currentVal) && !string.IsNullOrEmpty(currentVal) ? currentVal : "0";
        string submittedValue = submitted.TryGetValue(key, out string? submittedVal) && !string.IsNullOrEmpty(submittedVal) ? submittedVal : "0";
        return string.Equals(currentValue, submittedValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any id missing from _itemsById counts as unknown, with ordinal (case-sensitive) lookup.
    /// </summary>
    private bool IsUnknownItemId(string id) => !_itemsById.ContainsKey(id);
    #endregion

    /// <summary>
    /// One dye choice: Apply performs the change and IsActive reports whether it is the current
    /// one.
    /// </summary>
    private sealed record DyeCandidate(
        string Key,
        string ShortLabel,
        string FullLabel,
        Texture2D Icon,
        Action Apply,
        Func<bool> IsActive);

    /// <summary>
    /// Ties one paperdoll panel to the categories it shows, its item slot, its placeholder icon and
    /// its tooltip text.
    /// </summary>
    private sealed class PaperdollBinding
    {
        public string[] Slots = null!;
        public OfficialItemSlot ItemSlot = null!;
        public Control PlaceholderIcon = null!;
        public string TipTitle = "";
        public string TipBody = "";
    }

    /// <summary>
    /// One dye circle button, with its icon, a selection ring and tooltip text.
    /// </summary>
    private sealed class DyeCircleSlot
    {
        public Control Root = null!;
        public OfficialButton Button = null!;
        public ClassicImage Icon = null!;
        public Control SelectedRing = null!;
        public string TipTitle = "";
        public string TipBody = "";
    }

    private sealed partial class TryOnControlsSnapshot
    {
        /// <summary>
        /// Init-only values, set once when the snapshot is created.
        /// </summary>
        public int MountSaturationMax { get; init; }
        public int WeaponSaturationMax { get; init; }
        public bool IsWarRide { get; init; }
    }
}
