/*
 * Holds the state of a Godot Node2D battle unit: public values that outside code reads or sets,
 * and private values kept for the class's own use. No logic lives here, and every value starts
 * from its initializer.
 */
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Battle;
using System.Collections.Generic;

public partial class BattleUnitEntity : Node2D
{
    public string UnitName { get; set; } = "单位";
    private string _battleTitle = string.Empty;
    /// <summary>
    /// The private setter means only code inside this partial class, in any of its files, can
    /// change the value.
    /// </summary>
    public string 动作 { get; private set; } = "待战";
    public bool 是否显示 { get; private set; } = true;
    public int FacingDir { get; set; } = -1;
    public string OfficialWardrobeJson { get; set; } = "{}";

    private float 击退速度系数 = 0.13f;
    private int 击退等待帧数 = 18;
    private string _currentKnockbackLifecycleId = "knockback";
    public string InstanceId { get; set; } = string.Empty;
    public int CaptureRemaining { get; set; } = -1;
    private float 斜率 = 0.1f;
    public Vector2 法术坐标 { get; set; } = Vector2.Zero;
    private float 物理抖动幅度 = 1.0f;
    private int 物理抖动周期帧 = 4;
    public Vector2 抖动数据 { get; private set; } = Vector2.Zero;
    public int 高度 { get; set; } = 90;
    public float 攻击延迟 { get; private set; } = 1.25f;
    /// <summary>
    /// Getter-only, so each unit gets its own registry when constructed and the reference can't be
    /// replaced, though its contents can change.
    /// </summary>
    public LifecycleRegistry Lifecycles { get; } = new LifecycleRegistry();

    private Vector2 _物理抖动偏移 = Vector2.Zero;
    private float _抖动步长 = 0.18f;
    private string _物理抖动绑定 = string.Empty;
    /// <summary>
    /// This is a public field rather than a property, so callers can assign it or change its
    /// components in place.
    /// </summary>
    public Vector2 浮空偏移 = Vector2.Zero;

    public float 力辟渐隐 = 1f;

    public Color 视觉染色 = Colors.White;

    /// <summary>
    /// Both dictionaries start empty, and their references are fixed while their entries stay open
    /// to changes.
    /// </summary>
    public Dictionary<string, int> 门派资源 { get; } = new Dictionary<string, int>();
    public Dictionary<string, int> 门派资源上限 { get; } = new Dictionary<string, int>();
    public string 门派 { get; set; } = string.Empty;

    public string EntityKey { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;

    public string AuthCode { get; set; } = string.Empty;

    public int VariantColorIndex { get; set; } = -1;

    public string OfficialCosmeticActor { get; set; } = string.Empty;

    private readonly Dictionary<string, StatusVisualState> _状态特效 =
        new Dictionary<string, StatusVisualState>();
    private bool _闪烁可见 = true;

    private int _maxCollisions = 2;
    private Vector2 _物理抖动基点 = Vector2.Zero;
    private float _自爆闪烁间隔 = 0.1f;
    private float _自爆持续 = 0.8f;

    /// <summary>
    /// Because it is static, this one value is shared by every BattleUnitEntity instead of being
    /// kept per unit.
    /// </summary>
    private static double _击飞计时基准 = -1;
}
