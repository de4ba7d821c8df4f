/*
 * Holds the state of a control that shows three sub-tabs for skill skins, cast effects and attack
 * effects. It stores the active tab, the selection and preview hue and saturation-index values for
 * each tab, references to UI nodes, and preview playback and sound state. Public read-only
 * properties either mirror these values or compute their result from the private fields each time
 * they are read. The UI node references are nullable, so they are null until assigned.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;

public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// The member order fixes the integer values used by ActiveSubTabIndex: SkillSkin is 0,
    /// CastEffect is 1 and AttackEffect is 2, so reordering changes every index derived from it.
    /// </summary>
    private enum SubTabMode
    {
        SkillSkin,
        CastEffect,
        AttackEffect,
    }

    private SubTabMode _activeSubTab = SubTabMode.SkillSkin;

    /// <summary>
    /// The selected tab pairs a bright amber background with near-black text, while unselected tabs
    /// use a dark background with light text, keeping the label readable in both states.
    /// </summary>
    private static readonly Color SubTabNormalBg = new Color(0.09f, 0.12f, 0.17f, 0.95f);
    private static readonly Color SubTabSelectedBg = new Color(0.97f, 0.76f, 0.36f, 0.96f);
    private static readonly Color SubTabNormalText = new Color(0.78f, 0.85f, 0.92f, 1f);
    private static readonly Color SubTabSelectedText = new Color(0.11f, 0.09f, 0.07f, 1f);

    /// <summary>
    /// Always false for this control.
    /// </summary>
    public bool BlocksRightClickClose => false;

    [Export] public int LoadedSetCount { get; private set; }
    [Export] public string SelectedSetId { get; private set; } = string.Empty;
    [Export] public string SelectedSkillId { get; private set; } = string.Empty;
    [Export] public bool IsPreviewPlaying { get; private set; }
    /// <summary>
    /// False when the label is null as well as when it is hidden, so this is safe to read before
    /// the label exists.
    /// </summary>
    public bool EmptyHintVisible => _emptyHintLabel is { Visible: true };
    private int ActiveSubTabIndex => (int)_activeSubTab;
    [Export] public int LoadedCastEffectCount { get; private set; }
    [Export] public int LoadedAttackEffectCount { get; private set; }
    [Export] public float PreviewHue { get; private set; }
    [Export] public float PreviewHsIndex { get; private set; }
    [Export] public float CastPreviewHue { get; private set; }
    [Export] public float CastPreviewHsIndex { get; private set; }
    [Export] public float AttackPreviewHue { get; private set; }
    [Export] public float AttackPreviewHsIndex { get; private set; }
    /// <summary>
    /// Totals the entries of all three preview sprite collections, for example 3 skill, 2 cast and
    /// 0 attack sprites give 5.
    /// </summary>
    public int ActivePreviewTextureCount => _previewSprites.Count + _castPreviewSprites.Count + _attackPreviewSprites.Count;
    /// <summary>
    /// A paused stream also counts as playing, but a player that has been detached from its parent
    /// does not.
    /// </summary>
    public bool IsPreviewSoundPlaying => _activeSound != null
                                         && (_activeSound.Playing || _activeSound.StreamPaused)
                                         && _activeSound.GetParent() != null;
    /// <summary>
    /// True only on the cast tab, so the skill-skin and attack tabs both give false.
    /// </summary>
    public bool IsCastTab => _activeSubTab == SubTabMode.CastEffect;
    /// <summary>
    /// These three values are computed from the getters on every read, not cached.
    /// </summary>
    public string CurrentPeSlotKey => GetCurrentPeSlotKey();
    public float CurrentPeHue => GetCurrentPeHue();
    public float CurrentPeHsIndex => GetCurrentPeHsIndex();

    private string _characterId = string.Empty;
    private string _loadedSkillSkinCharacterId = string.Empty;
    private string _loadedPerformCharacterId = string.Empty;
    private bool _peCatalogLoading;

    private string _selectedSetId = string.Empty;
    private string _selectedSkillId = string.Empty;

    private string _selectedCastBaseSid = string.Empty;
    private string _selectedCastSid = string.Empty;
    private float _castPreviewHue;
    /// <summary>
    /// The cast preview starts with hue 0 and a saturation index of 1.
    /// </summary>
    private float _castPreviewHsIndex = 1f;

    private string _selectedAttackBaseSid = string.Empty;
    private string _selectedAttackSid = string.Empty;
    private float _attackPreviewHue;
    /// <summary>
    /// The attack preview uses the same defaults as the cast preview: hue 0 and saturation index 1.
    /// </summary>
    private float _attackPreviewHsIndex = 1f;

    private int _requestVersion;
    private bool _equipBusy;

    private bool _uiBuilt;
    private ColorRect? _headerBg;
    private Label? _headerHintLabel;
    private Button? _tabSkillSkinBtn;
    private Button? _tabCastEffectBtn;
    private Button? _tabAttackEffectBtn;

    private ColorRect? _previewBg;
    private Control? _previewStageClip;
    private Control? _previewStageRoot;
    private Vector2 _previewOrigin = Vector2.Zero;
    private Label? _previewTitleLabel;
    private Label? _previewSubLabel;
    private Label? _emptyHintLabel;
    private MarginContainer? _peControlsRoot;
    private HBoxContainer? _peVariantHost;
    private RalbeVex.UI.HueSlider? _peHueSlider;
    private RalbeVex.UI.HueSlider? _peSatSlider;
    private Label? _peInfoLabel;
    private Button? _peResetColorBtn;
    private Button? _peEquipBtn;
    private bool _peSyncingSliders;

    private ColorRect? _productBg;
    private ScrollContainer? _setGridRoot;
    private ColorRect? _dividerBanner;
    private ScrollContainer? _skillGridScroll;
    private Control? _skillGridContent;
    private VScrollBar? _skillScrollBar;
    private bool _syncingScroll;

    private ScrollContainer? _peGridRoot;
    private ColorRect? _peBanner;
    private Label? _peBannerLabel;
    private ScrollContainer? _peGridScroll;
    private Control? _peGridContent;
    private VScrollBar? _peScrollBar;
    private bool _peSyncingScroll;

    private FeaturedCardScroller? _previewFeather;

    private bool _previewPlaying;
    private int _previewDurationTicks;
    private double _previewTickAcc;
    /// <summary>
    /// Starts at -1, which differs from any tick index of zero or more.
    /// </summary>
    private int _lastRenderedTick = -1;
    private string _activeSoundKey = string.Empty;
    private AudioStreamPlayer? _activeSound;
}
