using Godot;

/// <summary>
/// V2-G3 · 反弹 Sprite2D 浮空图片.
///
/// Spawn(unit) 在 unit 的 FloatAnchor 处（缺省为 unit 上方 100px）挂一个节点，显示 反弹.png；
/// 图片前 FLIP_TICK 帧逐帧上移，之后逐帧回落，满 LIFE_TICKS 帧自动 free.
/// 按帧计数，不按 delta.
/// 资源缺失时 Spawn 返回 false，由上层 fallback 走文字显示.
/// </summary>
public partial class ReboundFloatDisplay : Node2D
{
    // OFFSET_X = -29   · 反弹图像相对 spawn 点的 X 偏移
    // OFFSET_Y_BASE = -54  · 反弹图像顶相对 spawn 点 -54 向上
    // LIFE_TICKS = 46  · 46 帧后自动 free
    // FLIP_TICK = 23  · 第 23 帧起由上移转为回落

    private const int OFFSET_X = -29;
    private const int OFFSET_Y_BASE = -54;
    private const int LIFE_TICKS = 46;
    private const int FLIP_TICK = 23;

    private const string TEX_PATH = "res://client/assets/pic/反弹.png";

    /// <summary>
    /// Set before the load attempt, so a missing texture is tried only once per process; later
    /// Spawn calls return false without reloading.
    /// </summary>
    private static bool _texLoaded = false;
    private static Texture2D _texRebound;
    // 资源经 AssetPaths.LoadTexture(TEX_PATH) 加载

    private int _关闭计次 = 0;        // frame counter (46 帧自动 free)
    private int _图片高度 = 0;        // 当前图片高度偏移
    private Sprite2D _sprite;
    private Vector2 _spawnPosition;

    public static bool Spawn(BattleUnitEntity unit)
    {
        if (unit == null || !Godot.GodotObject.IsInstanceValid(unit)) {
            GameLog.D($"[V2-FLOAT-SPAWN-REBOUND-IMG] unit null 早 return");
            return false;
        }
        if (!(unit.GetParent() is Node2D parent2D)) {
            GameLog.D($"[V2-FLOAT-SPAWN-REBOUND-IMG] unit.GetParent() 非 Node2D 早 return · unit={unit.UnitName}");
            return false;
        }
        EnsureLoaded();
        if (_texRebound == null) {
            GameLog.E($"[V2-FLOAT-SPAWN-REBOUND-IMG] 反弹.png 未加载 · 资源缺失 · 上层 fallback 走 SpawnReboundText (Label)");
            return false;
        }

        // The position is read once at spawn, so the picture stays where it appeared even if the
        // unit moves afterwards.
        var spawnPos = (unit.FloatAnchor != null)
            ? unit.FloatAnchor.GlobalPosition
            : unit.GlobalPosition + new Vector2(0, -100f);

        var floatNode = new ReboundFloatDisplay() {
            _spawnPosition = spawnPos,
            _关闭计次 = 0,
            _图片高度 = 0,
        };
        // The node is added to the unit's parent, not the unit, so it survives the unit being
        // freed and keeps its own 46-frame life.
        parent2D.AddChild(floatNode);
        GameLog.D($"[V2-FLOAT-SPAWN-REBOUND-IMG] Spawn 完 · unit={unit.UnitName} · spawnPos={spawnPos}");
        return true;
    }

    private static void EnsureLoaded()
    {
        if (_texLoaded) return;
        _texLoaded = true;
        _texRebound = AssetPaths.LoadTexture(TEX_PATH);
        if (_texRebound == null) {
            GameLog.E($"[ReboundFloatDisplay] 资源加载失败 · res://client/assets/pic/反弹.png 不存在 · 沿千界 主控.lua:224 字面 PM 须拷 反弹.png 到此路径");
            return;
        }
        GameLog.D($"[ReboundFloatDisplay] 反弹.png 加载成功 · res://client/assets/pic/反弹.png");
    }

    public override void _Ready()
    {
        _sprite = new Sprite2D {
            Texture = _texRebound,
            Centered = false,    // 0,0 = sprite 左上角
        };
        AddChild(_sprite);

        // 初始 Y = -54 + _图片高度(0)
        _sprite.Position = new Vector2(OFFSET_X, OFFSET_Y_BASE + _图片高度);

        GlobalPosition = _spawnPosition;
    }

    public override void _Process(double delta)
    {
        // 按帧计数，不按 delta
        _关闭计次++;
        // Frames 1 to 22 move the picture up one pixel each (height reaches -22); frames 23 to 46
        // move it down again, ending at +2, i.e. 52 pixels above the spawn point.
        if (_关闭计次 >= FLIP_TICK) {
            _图片高度++;    // 后半段: 回落
        } else {
            _图片高度--;    // 前半段: 上移
        }
        if (_sprite != null && GodotObject.IsInstanceValid(_sprite)) {
            _sprite.Position = new Vector2(OFFSET_X, OFFSET_Y_BASE + _图片高度);
        }

        // 满 LIFE_TICKS 帧自动 free
        if (_关闭计次 >= LIFE_TICKS) {
            // At 60 fps the full rise and fall lasts about 0.77 s; a faster or slower frame rate
            // changes the duration, not the path.
            QueueFree();
        }
    }
}
