/*
 * Holds the state of one battle unit node as fields and properties, with no logic of its own.
 * Private fields keep label references, optional tweens, timers, counters and flags, each starting
 * at its C# default unless an initializer is given. Properties marked [Export] are shown by Godot
 * in the inspector and saved in scenes. Godot runs the initializers when the node is built, then
 * applies any values stored in the scene on top of them.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;

public partial class BattleUnitEntity : Node2D
{
    /// <summary>
    /// Declared non-nullable but set to null! only to silence the compiler, so it stays null until
    /// assigned, and any earlier access throws NullReferenceException.
    /// </summary>
    private RichTextDisplay _nameLabel = null!;
    private RichTextDisplay _titleLabel = null!;
    /// <summary>
    /// Starts as an empty string rather than null, so string operations work on it before a title
    /// is set.
    /// </summary>
    private string _battleTitle = "";
    private OfficialRichText _formationSlotLabel = null!;
    private int _bloodBarRevealToken;
    /// <summary>
    /// Nullable: null while no fade tween is held, so code that kills or replaces it has to check
    /// for null first.
    /// </summary>
    private Tween? _bloodBarFadeTween;
    private bool _fieldForceShowEnemyHp;
    /// <summary>
    /// Starts at the origin, which is the same value as an unset HomePosition property.
    /// </summary>
    private Vector2 _homePosition = Vector2.Zero;
    private long _lastMovementPrintMs;
    private bool 移动开关;
    private bool 击退开关;
    private bool 返回开关;
    private bool 倒地开关;
    private bool 躲避开关;
    private bool 飞镖开关;
    private bool 掉血开关;
    private bool 影子返回;
    private bool 影子移动;
    private bool 保护开关;
    private float 保护移动速度;
    private Vector2 移动坐标;
    private float 移动速度;
    private Vector2 _移动起点;
    private double _移动经过秒;
    private double _currentDelta;
    private Vector2 击退坐标;
    private float 偏移坐标;
    private int 死亡参数;
    private int _偏移类型;
    private int 击退计时器;
    private Vector2 附加;
    private Vector2 击退目的地;
    private float 击退速度系数;
    private int 击退等待帧数;
    private string _currentKnockbackLifecycleId = "";
    private bool _香蕉转圈Pending;
    private bool _香蕉转圈;
    private int _香蕉转圈起始方向;
    private int 躲避类型;
    private float 停止躲避;
    private int 躲避数量;
    private Vector2 躲避xy;
    private float 躲避坐标;
    private bool 击飞开关;
    private Vector2 速度;
    private float 斜率;
    private int 撞击次数;
    private Sprite2D? _弓弩Sprite;
    /// <summary>
    /// Starts as the shared empty array rather than null, so a length check or loop over it is
    /// valid before any textures are loaded.
    /// </summary>
    private Texture2D[] _弓弩Textures = Array.Empty<Texture2D>();
    private int _弓弩FrameIdx;
    private double _弓弩FrameElapsed;
    private Vector2 _弓弩起点;
    private Vector2 _弓弩飞行目标;
    private double _弓弩经过秒;
    private BattleUnitEntity? _弓弩攻击方;
    private float 物理抖动幅度;
    private int 物理抖动周期帧;
    private bool _状态抖动开关;
    private int _状态抖动进程;
    private int _物理抖动进程;
    private Vector2 _物理抖动偏移;
    /// <summary>
    /// Starts at 1 rather than the default 0.
    /// </summary>
    private float _抖动步长 = 1f;
    private string _物理抖动绑定 = "";
    private Vector2 浮空偏移;
    /// <summary>
    /// Starts at 1, unlike the float fields around it, which start at 0.
    /// </summary>
    private float 力辟渐隐 = 1f;
    private bool _力辟渐隐已驱动;
    /// <summary>
    /// White tint paired with an intensity of 0 by default.
    /// </summary>
    private Color 视觉染色 = Colors.White;
    private float 视觉染色强度;
    private Tween? _浮空位移Tween;
    /// <summary>
    /// Like the labels above, this model reference is null until assigned, whatever the type says.
    /// </summary>
    private BattleUnitModel _model = null!;
    private Tween? _flashTween;
    private float _flashAlpha;
    private int 色相变身;
    private int _maxCollisions;
    private float _物理抖动计时;
    private float _物理抖动起始延迟剩余;
    private Vector2 _物理抖动基点;
    private bool _自爆开关;
    private float _自爆计时;
    private float _自爆闪烁间隔;
    private float _自爆持续;
    private float _上次闪烁切;
    private bool _闪烁可见;

    /// <summary>
    /// Each [Export] property is a plain auto-property: a value stored in the scene replaces the
    /// initializer, and no range check runs when it is set.
    /// </summary>
    [Export]
    public string UnitName { get; set; } = "未命名单位";

    [Export]
    public bool IsEnemy { get; set; }

    [Export]
    public bool ForceShowBloodBar { get; set; }

    [Export]
    public bool IsPet { get; set; }

    /// <summary>
    /// FacingDir, 方向 and 初始方向 all start at 1, so a unit faces the same way on all three until scene
    /// data or code changes one.
    /// </summary>
    [Export]
    public int FacingDir { get; set; } = 1;

    [Export]
    public string ModelKey { get; set; } = "position_00_sprite";

    [Export]
    public string OfficialWardrobeJson { get; set; } = "";

    [Export]
    public string OfficialWardrobeModel { get; set; } = "";

    [Export]
    public bool ShowEnemyInfo { get; set; }

    /// <summary>
    /// Defaults to -1, which lies outside the non-negative index range, so an unassigned unit is
    /// distinct from slot 0.
    /// </summary>
    [Export]
    public int FormationSlot { get; set; } = -1;

    [Export]
    public int LayoutIndex { get; set; }

    [Export]
    public int UnitNumber { get; set; }

    [Export]
    public string InstanceId { get; set; } = "";

    [Export]
    public long CharacterId { get; set; }

    [Export]
    public long PetId { get; set; }

    [Export]
    public string DataModel { get; set; } = "";

    [Export]
    public string WeaponKey { get; set; } = "";

    [Export]
    public string SecondaryWeaponKey { get; set; } = "";

    [Export]
    public int WeaponSubClass { get; set; }

    [Export]
    public int WeaponLevel { get; set; }

    [Export]
    public int 攻击方式 { get; set; }

    [Export]
    public int CaptureRemaining { get; set; }

    /// <summary>
    /// An exported node reference set to null!, so it stays null unless the scene or code assigns
    /// it.
    /// </summary>
    [Export]
    public OfficialBloodBar BloodBar { get; set; } = null!;

    [Export]
    public bool IsHovered { get; set; }

    [Export]
    public bool IsHidden { get; set; }

    /// <summary>
    /// HomePosition defaults to Vector2.Zero, so a zero position alone cannot show whether a home
    /// was set; this flag, false by default, records that separately.
    /// </summary>
    [Export]
    public bool HasHomePosition { get; set; }

    [Export]
    public Vector2 HomePosition { get; set; }

    [Export]
    public Vector2 挨打坐标 { get; set; }

    /// <summary>
    /// Same as BloodBar: it is null until the scene or code assigns a node.
    /// </summary>
    [Export]
    public Node2D FloatAnchor { get; set; } = null!;

    [Export]
    public string 动作 { get; set; } = "待机";

    [Export]
    public bool 动作复原 { get; set; } = true;

    [Export]
    public bool 停止更新 { get; set; }

    [Export]
    public bool 是否显示 { get; set; } = true;

    [Export]
    public int 方向 { get; set; } = 1;

    [Export]
    public int 初始方向 { get; set; } = 1;

    [Export]
    public bool 弓弩开关 { get; set; }

    [Export]
    public float 击退角度 { get; set; }

    [Export]
    public Vector2 法术坐标 { get; set; }

    [Export]
    public Vector2 抖动数据 { get; set; }

    [Export]
    public int 高度 { get; set; }

    /// <summary>
    /// Non-zero defaults for 攻击帧 (6), 攻击延迟 (0.3 seconds of float) and 攻击次数 (1) apply to any unit
    /// whose scene leaves them unset.
    /// </summary>
    [Export]
    public int 攻击帧 { get; set; } = 6;

    [Export]
    public float 攻击延迟 { get; set; } = 0.3f;

    [Export]
    public int 终极帧 { get; set; }

    [Export]
    public bool 攻击抖动 { get; set; }

    [Export]
    public int 攻击次数 { get; set; } = 1;

    [Export]
    public bool 物理抖动开关 { get; set; } = true;

    [Export]
    public Vector2 攻击偏移 { get; set; }

    [Export]
    public int 战意 { get; set; }

    [Export]
    public string 门派 { get; set; } = "";

    [Export]
    public int 等级 { get; set; }

    [Export]
    public string EntityKey { get; set; } = "";

    [Export]
    public int 单位类型 { get; set; } = 7;

    [Export]
    public bool IsEliteBoss { get; set; }

    [Export]
    public bool IsElf { get; set; }

    [Export]
    public string Kind { get; set; } = "";

    [Export]
    public bool IsChild { get; set; }

    [Export]
    public bool IsMutated { get; set; }

    [Export]
    public string AuthCode { get; set; } = "";

    [Export]
    public bool IsAdvanced { get; set; }

    [Export]
    public int VariantColorIndex { get; set; }

    [Export]
    public int MengyingThemeId { get; set; }

    [Export]
    public int ChildJinyiShapeId { get; set; }

    [Export]
    public bool HasAccessory { get; set; }

    [Export]
    public int AccessoryColorIndex { get; set; }

    [Export]
    public string OfficialCosmeticActor { get; set; } = "";

    [Export]
    public int ZBoost { get; set; }

    /// <summary>
    /// Nothing here keeps 气血 between 0 and 最大气血. Both start at 0, as do 魔法, 愤怒 and their maxima.
    /// </summary>
    [Export]
    public int 气血 { get; set; }

    [Export]
    public int 最大气血 { get; set; }

    [Export]
    public int 魔法 { get; set; }

    [Export]
    public int 最大魔法 { get; set; }

    [Export]
    public int 愤怒 { get; set; }

    [Export]
    public int 最大愤怒 { get; set; }
}
