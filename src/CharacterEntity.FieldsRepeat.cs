/*
 * Holds the per-instance state of a Godot CharacterBody2D character, shared by the other parts of
 * this partial class. The component fields come in matched sets: current, target, and a single
 * pending retry. Version counters let late asynchronous loads be told apart from the current one.
 * The other fields hold sprite and bubble nodes, title effect timers, flight blending, map effect
 * counters and direction smoothing, and they start at fixed defaults.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Godot;
using DORSAREN.UI;

public partial class CharacterEntity : CharacterBody2D
{
    private string _componentModel = "";
    private string _componentJson = "";
    private string _componentCanonical = "";   // 当前生效
    private string _componentAction = "stand";
    /// <summary>
    /// Starts empty, while the requested action starts as "stand", so the loaded action and the
    /// requested one differ at first.
    /// </summary>
    private string _componentLoadedAction = "";
    /// <summary>
    /// Requested appearance, kept apart from the current model, json and canonical fields above, so
    /// the current look stays in place while a target is pending.
    /// </summary>
    private string _targetComponentModel = "";
    private string _targetComponentJson = "";
    private string _targetComponentCanonical = "";
    private int _componentDirection = 4;
    /// <summary>
    /// Starts at -1, while the requested direction starts at 4, so the two begin out of step just
    /// as the loaded and requested actions do.
    /// </summary>
    private int _componentLoadedDirection = -1;

    // 成功戏装版本；外观 key 可复用，版本用于拒绝异步退役响应。
    private int _componentVersion = 0;
    private int _pendingComponentVersion = 0;   // 正在加载的戏装版本
    private int _componentGarmentScope = 0;   // 当前生效：0 角色自备 / 1 服务端已穿戏装 / 2 双重 NPC 服装
    /// <summary>
    /// A scope value is held separately for the current and target garment, the current and target
    /// mount, and the retry.
    /// </summary>
    private int _componentMountScope = 0;     // 当前生效：骑乘范围，与服装范围独立
    private int _targetGarmentScope = 0;      // 目标服装范围
    private int _targetMountScope = 0;        // 目标骑乘范围
    private bool _componentHasFlight = false;
    private bool _preparingAllMapDirections = false;
    private bool _switchingWardrobe = false;
    private bool _lazyDirectionPrewarm = false;
    /// <summary>
    /// Passes straight through to the backing field with no side effects on get or set.
    /// </summary>
    public bool LazyDirectionPrewarm { get => _lazyDirectionPrewarm; set => _lazyDirectionPrewarm = value; }
    private float _remoteMoveSpeedScale = 1.0f;
    private string _classicRideDyeJson = "";
    private bool _classicHasXiangrui = false;
    /// <summary>
    /// One retry slot holds model, json, canonical key, attempt count, both scopes and a tick
    /// timestamp; a new set of values replaces the previous one.
    /// </summary>
    private string _retryPendingModel = "";
    private string _retryPendingJson = "";
    private string _retryPendingCanonical = "";
    private int _retryPendingAttempt = 0;
    private int _retryPendingGarmentScope = 0;
    private int _retryPendingMountScope = 0;
    private long _retryPendingAtTicks = 0;
    private bool _invokingScheduledSwapRetry = false;
    private float _contentJumpHeight = 0f;
    public float Speed = 110f;
    public string ModelKey = "m1051100_1";
    public string WdfPath = "";
    public string WasKey = "LARGEMONS_90_90_21_0";
    // FPS 配置（默认 10）
    public float FrameInterval = 0.1f;
    /// <summary>
    /// Defaults to an empty string, the same as WdfPath, so code that reads it must handle an unset
    /// key.
    /// </summary>
    public string EntityKey { get; set; } = ""; // 用于区分是 Player 还是 Monster

    public bool CosmeticOwner { get; set; }
    /// <summary>
    /// These private auto-properties carry no accessor logic and act as plain fields.
    /// </summary>
    private bool NavigatingToTeleport { get; set; } = false;
    private int CharacterId { get; set; }
    private bool UseOwnShadow { get; set; }
    private bool AllowPlaceholder { get; set; }

    private AStarGrid2D _astarGrid;
    private Rect2I _gridRegion;
    private int _currentPathIndex;

    // 完全由祖先 Node2D（如 PlayerManager）驱动移动，自身不参与移动决策
    public bool ExternallyDriven { get; set; }

    private string _equippedBaseBody = "";
    private bool _bodyShowingWalk = false;
    private string _initialWardrobeModel = "";
    private string _initialWardrobeJson = "";

    private Sprite2D _wardrobeSprite;
    private Node2D _bodyRoot;
    private Node2D _weaponRoot;
    private Sprite2D _shadow;

    private bool _desiredVisible = false;
    private Sprite2D _wpnSprite;
    private Sprite2D _wpn2Sprite;

    private int _currentDir = 4;
    private int _currentFrame = 0;
    private float _frameTimer = 0;

    // 组件外观气泡缓存：仅在装备/皮肤变化时重建 BBCode，避免每帧拼字符串
    private string _cachedComponentBubbleKey = "";

    private bool _moving = false;
    private bool _wasMoving = false;
    private float _stopDebounce = 0f;

    // 氣泡節點
    private RichTextDisplay _titleLabel;
    private RichTextDisplay _nameLabel;

    // _isHuasheng：USE_CHARACTER_TABLE=false 時由 Root.IsHuasheng 傳入，
    // 繞過 CharacterTable 查詢，直接決定名稱是否渲染為花聲字體
    private bool _isHuasheng = false;

    // _rawTitle：PlayerManager 傳入的原始稱號（含顏色標籤），用於 RefreshBubbleColors
    private string _rawTitle = "";

    // 内部使用：已套色的標題純文字
    private string _displayTitlePlain = "";

    // 称号特效。0 = 跟随 _rawTitle；>0 = 指定特效。
    private Node2D _titleEffectRoot;
    private Sprite2D _liuguangSprite;
    /// <summary>
    /// An explicit id of 0 leaves the effect choice to _rawTitle; the active id is tracked
    /// separately from the requested one.
    /// </summary>
    private int _explicitTitleEffectId = 0;
    private int _activeTitleEffectId = 0;

    // double 维持动画相位精度。
    private double _titleEffectElapsed = 0.0;
    private double _liuguangElapsed = 0.0;

    // 飛行狀態
    private bool _flying = false;
    private float _flightBlend = 0.0f;       // 0=地面 1=飛行 平滑過渡
    private int _groundZ = 0;                // 地面姿態 base Z
    private int _mapEffectsVersion = -1;
    /// <summary>
    /// These tick counters start at 1 rather than 0, unlike the remainder and version fields beside
    /// them.
    /// </summary>
    private long _mapEffectTick = 1;
    private long _mapAuraStart = 1;
    private long _nextFootprintTick = 1;
    private double _mapEffectRemainder = 0;
    private int _footprintInterval = 12;
    private Vector2 _mapAuraRoleOffset = Vector2.Zero;

    // 方向平滑：接收服务器下发的瞬时方向，本地做 lerp 过渡
    private Vector2 _smoothedDir = Vector2.Zero;
    /// <summary>
    /// Public so each instance's smoothing factor and hold time can be set from outside; the
    /// defaults are 0.30 and 0.40.
    /// </summary>
    public float DirSmooth = 0.30f;
    public float DirHoldTime = 0.40f;
    /// <summary>
    /// Starts at -1, while the current direction starts at 4, so a pending direction is
    /// distinguishable from any initial one.
    /// </summary>
    private int _pendingDir = -1;
    private float _dirHoldTimer = 0f;
    private float _dirChangeLogTimer = 0f;
    private int _dirChangeCount = 0;
}
