/*
 * Holds the configuration and runtime state for a battle unit drawn as a Godot Node2D: identity
 * and appearance settings, formation placement, vital stats, and the flags, targets and timers for
 * movement, knockback, dodging, shaking, crossbow flight and self-destruct flashing. It has almost
 * no logic. A few read-only properties expose private labels or wrap public flag fields. One alias
 * property shares its backing value with another field. Because most fields are public and
 * mutable, any code holding the entity can change its state directly.
 */
using Godot;
using System;
using System.Text.Json;

public partial class BattleUnitEntity : Node2D
{
    // ===================== 外部配置 =====================
    public string UnitName { get; set; } = "???";
    public bool IsEnemy { get; set; } = false;
    public bool ForceShowBloodBar { get; set; } = false;
    public bool IsPet { get; set; } = false;
    /// <summary>
    /// Starts at 1; nothing here limits it to particular values.
    /// </summary>
    public int FacingDir { get; set; } = 1;

    public string ModelKey { get; set; } = "";

    public string OfficialWardrobeJson { get; set; } = "";

    public string OfficialWardrobeModel { get; set; } = "None";

    public bool ShowEnemyInfo { get; set; } = true;

    public int FormationSlot { get; set; } = 0;

    /// <summary>
    /// Defaults to -1, as do CharacterId and PetId, while FormationSlot and UnitNumber default to
    /// 0.
    /// </summary>
    public int LayoutIndex { get; set; } = -1;

    public int UnitNumber { get; set; } = 0;
    public string InstanceId { get; set; } = "";
    public int CharacterId { get; set; } = -1;
    public int PetId { get; set; } = -1;

    public string DataModel { get; set; } = "";

    public string WeaponKey { get; set; } = "";
    public string SecondaryWeaponKey { get; set; } = "";

    public int WeaponSubClass { get; set; } = 0;

    public int WeaponLevel { get; set; } = 0;

    public int 攻击方式 { get; set; } = 0;

    public int CaptureRemaining { get; set; } = 0;

    public Node2D BloodBar { get; set; }

    public bool IsHovered { get; set; } = false;

    // ===================== 节点引用 =====================
    private Label _nameLabel;
    private Label _titleLabel;
    private string _battleTitle;
    /// <summary>
    /// Read-only views, so callers cannot swap which Label object is referenced, but they can still
    /// change that Label's contents.
    /// </summary>
    public Label NameLabel => _nameLabel;
    public Label TitleLabel => _titleLabel;

    private Label _formationSlotLabel;
    public Label FormationSlotLabel => _formationSlotLabel;

    private int _bloodBarRevealToken = 0;
    private Tween _bloodBarFadeTween = null;
    private bool _fieldForceShowEnemyHp = false;
    public bool FieldForceShowEnemyHp => _fieldForceShowEnemyHp;
    /// <summary>
    /// The as cast gives null instead of throwing when _動画 is not a Node2D, so callers must check
    /// for null.
    /// </summary>
    public Node2D Model => _動画 as Node2D;
    public bool IsHidden { get; private set; } = false;
    #region 归返家
    /// <summary>
    /// This field is public, but HasHomePosition has a private setter. Writing _homePosition
    /// directly therefore leaves HasHomePosition unchanged.
    /// </summary>
    public Vector2 _homePosition = new Vector2(0, 0);
    public bool HasHomePosition { get; private set; } = false;
    /// <summary>
    /// Vector2 is a struct, so this returns a copy, and changing the result does not move the
    /// stored home.
    /// </summary>
    public Vector2 HomePosition => _homePosition;
    #endregion

    #region 轨迹
    public Vector2 挨打坐标 = new Vector2(0, 0);
    #endregion

    /// <summary>
    /// The default! initializer only silences nullability warnings. The reference stays null until
    /// something assigns it.
    /// </summary>
    public Node2D FloatAnchor = default!;
    #region 躲避倾斜
    public int 敌我 = 1;
    public string 动作 = default!;
    public bool 动作复原 = false;
    #endregion

    #region 移动死亡参数
    public bool 停止更新 = false;
    public bool 是否显示 = false;
    public int 方向 = 1;
    public int 初始方向 = 1;
    public int _lastMovementPrintMs = 0;
    public bool 移动开关 = false;
    public bool 击退开关 = false;
    public bool 返回开关 = false;
    /// <summary>
    /// These getters only read the public flag fields below and never write them. Setting 移动开关 to
    /// true makes IsMovingForward true immediately.
    /// </summary>
    public bool IsMovingForward => 移动开关;
    public bool IsKnockedBack
    {
        get
        {
            return 击退开关;
        }
    }
    public bool IsReturning
    {
        get
        {
            return 返回开关;
        }
    }
    public bool IsProtecting
    {
        get
        {
            return 保护开关;
        }
    }
    public bool IsFlying
    {
        get
        {
            return 击飞开关;
        }
    }
    public bool DeathPending = false;
    public bool 倒地开关 = false;
    public bool 躲避开关 = false;
    public bool 飞镖开关 = false;
    public bool 弓弩开关 = false;
    public bool 掉血开关 = false;
    public bool 影子返回 = false;
    public bool 影子移动 = false;
    public bool 保护开关 = false;
    /// <summary>
    /// Starts equal to 移动速度 (2000f); the two are separate fields and can be tuned independently.
    /// </summary>
    public float 保护移动速度 = 2000f;
    public Vector2 移动坐标 = new Vector2(0, 0);
    public float 移动速度 = 2000f;
    private Vector2 _移动起点 = new Vector2(0, 0);
    private float _移动经过秒 = 0f;
    private float _currentDelta = 0.0f;

    public Vector2 击退坐标 = new Vector2(0, 0);
    public float 偏移坐标 = 0f;
    public int 死亡参数 = 0;
    private int _偏移类型 = 0;
    public float 击退角度 = 0f;
    /// <summary>
    /// A pass-through alias with no storage of its own. Assigning 击退计时器 = 5 sets 击退等待帧数 to 5, and
    /// reading either one returns the same value.
    /// </summary>
    public int 击退计时器
    {
        get => 击退等待帧数;
        set => 击退等待帧数 = value;
    }
    public Vector2 附加 = new Vector2(0, 0);
    public Vector2 击退目的地 = new Vector2(0, 0);
    public float 击退速度系数 = 1f;
    public int 击退等待帧数 = 0;
    private string _currentKnockbackLifecycleId = "";
    private bool _香蕉转圈Pending = false;
    private bool _香蕉转圈 = false;
    private int _香蕉转圈起始方向 = 1;

    public int 躲避类型 = 0;
    public double 停止躲避 = 0;
    public int 躲避数量 = 0;
    public Vector2 躲避xy = new Vector2(0, 0);
    public float 躲避坐标 = 0;
    public bool 击飞开关 = false;

    public Vector2 速度 = new Vector2(0, 0);
    public float 斜率 = 0f;
    public int 撞击次数 = 0;
    #endregion

    #region 弓弩子物体节点
    private Sprite2D _弓弩Sprite;
    /// <summary>
    /// Created empty, with the frame index at 0 and the elapsed time at 0. A frame lookup before
    /// any texture is added would index an empty array.
    /// </summary>
    private Godot.Collections.Array<ImageTexture> _弓弩Textures = new();
    private int _弓弩FrameIdx = 0;
    private float _弓弩FrameElapsed = 0f;
    private Vector2 _弓弩起点 = Vector2.Zero;
    private Vector2 _弓弩飞行目标 = Vector2.Zero;
    private float _弓弩经过秒 = 0f;
    private Node2D _弓弩攻击方 = default!;
    #endregion

    #region 受击抖动参数
    public Vector2 法术坐标 = new Vector2(0, 0);
    public float 物理抖动幅度 = 0f;
    public int 物理抖动周期帧 = 0;

    /// <summary>
    /// Unlike the physical shake fields, the state shake flag and its progress counter are public,
    /// so outside code can start or reset them directly.
    /// </summary>
    public Vector2 抖动数据 = new Vector2(0, 0);
    public bool _状态抖动开关 = false;
    public int _状态抖动进程 = 0;
    public int 高度 = 0;
    public int 攻击帧 = 0;
    public float 攻击延迟 = 0.0f;
    /// <summary>
    /// 终极帧 and 攻击次数 both start at 3, while 攻击帧 starts at 0.
    /// </summary>
    public int 终极帧 = 3;
    public bool 攻击抖动 = false;
    public int 攻击次数 = 3;
    public bool 物理抖动开关 = false;
    public int _物理抖动进程 = 0;
    public Vector2 _物理抖动偏移 = Vector2.Zero;
    public float _抖动步长 = 0f;
    private string _物理抖动绑定 = "";
    #endregion

    #region 特殊武器持有者贴图参数
    public Vector2 攻击偏移 = new Vector2(0, 0);
    public Vector2 浮空偏移 = new Vector2(0, 0);
    public float 力辟渐隐 = 0f;
    public bool _力辟渐隐已驱动 = false;

    /// <summary>
    /// White tint at intensity 0 is the neutral starting point. A colour has no visible weight
    /// until the intensity is raised.
    /// </summary>
    public Color 视觉染色 = Colors.White;
    public float 视觉染色强度 = 0f;
    #endregion

    #region 浮空入场与神识
    private Tween _浮空位移Tween = default!;
    #endregion

    #region 子物体动作与辅助节点
    private Node2D _model = default!;
    private Tween _flashTween = default!;
    private float _flashAlpha = 0f;         // 当前期望的 alpha
    public int 色相变身 { get; set; } = 0;
    public int 战意 = 0;
    public string 门派 = "";
    public int 等级 = 0;
    public string EntityKey { get; set; } = default!;
    public int 单位类型 = 0;
    public bool IsEliteBoss { get; set; } = false;
    public bool IsElf { get; set; } = false;
    public string Kind { get; set; } = "";
    public bool IsChild { get; set; } = false;
    public bool IsMutated { get; set; } = false;
    public string AuthCode { get; set; } = "";
    public bool IsAdvanced { get; set; } = false;
    public int VariantColorIndex { get; set; } = 0;
    public int MengyingThemeId { get; set; } = 1;
    public int ChildJinyiShapeId { get; set; } = 212;
    public bool HasAccessory { get; set; } = false;
    public int AccessoryColorIndex { get; set; } = 0;
    public string OfficialCosmeticActor { get; set; } = "";
    public int ZBoost { get; set; } = 0;
    /// <summary>
    /// These stats have no initializer and start at 0. IsDownDead starts false. No maximum is
    /// enforced against its current value here.
    /// </summary>
    public int 气血 { get; set; }

    public int 最大气血 { get; set; }

    public int 魔法 { get; set; }

    public int 最大魔法 { get; set; }

    public int 愤怒 { get; set; }

    public int 最大愤怒 { get; set; }

    public bool IsDownDead { get; set; }

    /// <summary>
    /// Starts at 1, while 撞击次数 starts at 0.
    /// </summary>
    private int _maxCollisions = 1; // 最大碰撞次数
    private float _物理抖动计时 = 0f;
    /// <summary>
    /// The delay remainder and the base point start at zero alongside the timer, so a shake begins
    /// from the origin until they are set.
    /// </summary>
    private float _物理抖动起始延迟剩余 = 0f;
    private Vector2 _物理抖动基点 = Vector2.Zero;
    #endregion

    #region 自爆闪烁逻辑
    /// <summary>
    /// Defaults are off, with a flash interval of 0 and a duration of 1. _闪烁可见 starts false, so the
    /// first toggle would make the unit visible.
    /// </summary>
    private bool _自爆开关 = false;
    private float _自爆计时 = 0;
    private float _自爆闪烁间隔 = 0.0f;
    private float _自爆持续 = 1;
    private float _上次闪烁切 = 0;
    private bool _闪烁可见 = false;
    #endregion

}
