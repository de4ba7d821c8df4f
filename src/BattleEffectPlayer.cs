/*
 * Plays a single-direction WAS frame animation as a Node2D under a battle unit or scene node. It
 * draws one texture per frame and frees itself when a non-looping run ends. The static Spawn
 * helpers create the node, add it to the parent and place it, then call LoadFromPackUid or
 * LoadFromFilePath. Those set the speed mode, resolve the bytes from a resource pack (or from disk
 * for file paths) and decode them through a WasReader cache shared by every instance. A failed
 * load queues the node for deletion, so each helper checks IsInstanceValid and IsQueuedForDeletion
 * afterwards and returns null. _Process advances frames from accumulated time and skips null
 * textures, fires OnDamageFrameReached once, and emits Finished at the end; _Draw paints the
 * current frame.
 */
using System;
using System.Collections.Generic;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.Client.Battle;

/// <summary>
/// 战斗特效播放器 _ 播单帧 WAS 动画后自动消失 · 附着在技能释放点 / 目标单位上。
/// 播完（非循环）时发出 Godot 原生信号 Finished 并自行释放。
/// </summary>
public partial class BattleEffectPlayer : Node2D
{
    /// <summary>整体加速（1.0 / 1.3 / 2.0）· 与战场 BattleSpeedBoost 叠加</summary>
    public float SpeedMultiplier { get; set; } = 1.0f;

    /// <summary>
    /// true → 不叠加 BattleScene.BattleSpeedBoost、不乘 BattleScene.全局速度倍率 · 只按自身速度播放。
    /// </summary>
    public bool UseWorldClock { get; set; }

    /// <summary>
    /// Default seconds per frame when SetFps has not set an interval; with every multiplier at 1
    /// and no boost, a 10-frame effect runs about 1 second.
    /// </summary>
    private const float FRAME_INTERVAL = 0.1f;
    /// <summary>
    /// _frames and _textures are parallel arrays sized to the reader's FrameNum; they stay null
    /// until a load succeeds, which is why _Process and _Draw test for null.
    /// </summary>
    private WasReader.FrameData[] _frames = null!;
    private ImageTexture[] _textures = null!;
    /// <summary>
    /// Index into _textures of the frame being drawn; playback starts on the first non-null slot.
    /// </summary>
    private int _frameIdx;
    /// <summary>
    /// Scaled time accumulated since the last frame advance; it is reset to zero rather than
    /// reduced by the interval, so leftover time is dropped on each advance.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Multiplies delta in normal mode; in fixed-step mode it is the whole amount added per process
    /// tick.
    /// </summary>
    private float _speedFactor = 1.0f;
    /// <summary>自定义帧间隔（秒）· >0 时覆盖默认 FRAME_INTERVAL · 由 SetFps(fps) 设为 1/fps。</summary>
    private float _customFrameInterval = -1f;
    /// <summary>
    /// Set once a non-looping run passes its last frame, so _Process stops advancing while the
    /// deferred free is pending.
    /// </summary>
    private bool _finished;
    private bool _loop;
    private bool _fixedStep;  // true → 每帧固定步进 _speedFactor（不乘 delta）
    /// <summary>
    /// Engine tick time in milliseconds at load; used only for the durations written to the logs.
    /// </summary>
    private long _spawnTimeMs;
    /// <summary>
    /// The label and pack name are kept only for the end-of-playback log line.
    /// </summary>
    private string _hashHexForLog = string.Empty;
    private string _wdfPackForLog = string.Empty;
    private bool _addBlend;  // 加色叠加

    /// <summary>
    /// Shared by all instances and keyed by "pack:0xUID" or the relative path, with "#dye" appended
    /// when dye bands are given, so dyed and undyed decodes of one asset are kept apart. Only
    /// readers that pass validation are stored, and the shown code never removes entries.
    /// </summary>
    private static readonly Dictionary<string, WasReader> _wasFileCache = new Dictionary<string, WasReader>();

    /// <summary>
    /// Emitted once, just before QueueFree, when a non-looping run goes past its last frame;
    /// looping effects never emit it.
    /// </summary>
    [Signal]
    public delegate void FinishedEventHandler();

    /// <summary>
    /// 特效播放到"命中帧"时触发的回调。
    /// CastEffectLayer 在 spawn 时注入此回调用于触发受击。
    /// </summary>
    public System.Action? OnDamageFrameReached;

    /// <summary>
    /// 命中帧索引（-1 = 不触发命中回调 · ≥0 = 播到此帧时触发 OnDamageFrameReached）。
    /// 单位 = 帧索引。
    /// </summary>
    public int DamageFrame { get; set; } = -1;
    /// <summary>
    /// Makes sure OnDamageFrameReached runs at most once per node, even when a looping effect
    /// passes DamageFrame on every cycle.
    /// </summary>
    private bool _damageFrameFired;

    /// <summary>被击反馈特效 · 优先按场切片的包 UID · 否则走散装 .was。</summary>
    public static BattleEffectPlayer? SpawnHitAt(Node2D parent, Vector2 globalPos)
    {
        // The pack route is used only when the "被击中" config has both a non-zero UID and a pack
        // name; otherwise the loose .was path is loaded through SpawnAttackEffectAt.
        EffectVisualConfig? slice = BattleVisualRegistry.GetEffect("被击中");
        if (slice != null && slice.EntryUid != 0 && !string.IsNullOrEmpty(slice.PackName))
        {
            // 挂在 target 子节点（相对定位 = 单位脚点）
            var hitEffect = new BattleEffectPlayer { Name = "HitEffect" };
            // The node is added before it is positioned, so (2,-31) is in the parent's local
            // space, the same offset SpawnAttackEffectAt uses.
            parent.AddChild(hitEffect);
            hitEffect.Position = new Vector2(2f, -31f);  // local 绝对 (2,-31) · 局部坐标
            hitEffect.Scale = Vector2.One;                // admin scale 默认 1.0
            // Moving to index -1 makes it the parent's last child, so it draws over siblings that
            // share its z-index.
            parent.MoveChild(hitEffect, -1);
            hitEffect.LoadFromPackUid(slice.PackName, slice.EntryUid, "被击中", loop: false,
                effectType: BattleEffectType.Attack);
            // A failed load only defers freeing, so the node is still valid here;
            // IsQueuedForDeletion is what reveals the failure, and the caller gets null.
            if (!GodotObject.IsInstanceValid(hitEffect) || hitEffect.IsQueuedForDeletion())
            {
                ResourceLoadReporter.Missing("被击中", "攻击特效");
                return null;
            }
            return hitEffect;
        }
        return SpawnAttackEffectAt(parent, "client/assets/技能/特效库/被击中.was", 1.0f,
            "HitEffect", 0);
    }

    /// <summary>
    /// 在指定 Node2D 下创建 attack 特效 ⇒
    /// 挂父节点下用子节点相对定位 (2, -31) + scale（Godot 自动应用父节点位置 / 缩放变换）。
    /// zIndex ≠ 0 时覆盖特效的 ZIndex。
    /// </summary>
    public static BattleEffectPlayer? SpawnAttackEffectAt(Node2D parent, string assetPath, float scale,
        string fxName = "AttackEffect", int zIndex = 0)
    {
        var effect = new BattleEffectPlayer();
        effect.Name = fxName;
        parent.AddChild(effect);
        effect.Position = new Vector2(2f, -31f);  // local 绝对 (2,-31) · Godot 自动应用父节点 scale
        effect.Scale = new Vector2(scale, scale);
        parent.MoveChild(effect, -1);
        // A zIndex of 0 means "keep the default", so this parameter cannot explicitly request
        // z-index 0.
        if (zIndex != 0)
        {
            effect.ZIndex = zIndex;
        }
        // These indices feed only the diagnostic line below and do not change placement.
        int idxAfter = effect.GetIndex();
        int parentChildCount = parent.GetChildCount();
        var modelChild = parent.GetNodeOrNull("BattleUnitModel");
        int modelIdx = modelChild != null ? modelChild.GetIndex() : -1;
        ClientDiag.V($"[BattleEffectPlayer·SpawnAttackEffectAt·吊游偏移放大] parent={parent.Name}(单位子) name={fxName} " +
            $"asset={assetPath} 局部偏移=(2,-31) 放大={scale} fx_idx={idxAfter} model_idx={modelIdx} parent_child_count={parentChildCount} · 沿吊游 添加攻击特效");
        // The Attack type gives a speed factor of 1.3 through InitPlaybackSpeed.
        effect.LoadFromFilePath(assetPath, loop: false, effectType: BattleEffectType.Attack);
        if (!GodotObject.IsInstanceValid(effect) || effect.IsQueuedForDeletion())
        {
            ResourceLoadReporter.Missing(System.IO.Path.GetFileNameWithoutExtension(assetPath), "攻击特效");
            return null;
        }
        return effect;
    }

    /// <summary>
    /// 在指定 Node2D 下创建 counter 特效（反震）
    /// </summary>
    public static BattleEffectPlayer? SpawnCounterAt(Node2D parent, Vector2 globalPos)
    {
        // Goes through the config lookup by name; the Attack type ignores the config offsets and
        // moves the node to the parent's last child.
        return SpawnEffectByName(parent, globalPos, "反震", "CounterEffect", BattleEffectType.Attack);
    }

    /// <summary>
    /// 在指定 Node2D 下创建 critical 特效（暴击）
    /// </summary>
    public static BattleEffectPlayer? SpawnCriticalAt(Node2D parent, Vector2 globalPos)
    {
        return SpawnEffectByName(parent, globalPos, "暴击", "CriticalEffect", BattleEffectType.Attack);
    }

    /// <summary>
    /// 物理型攻击特效
    /// </summary>
    public static BattleEffectPlayer? SpawnAttackAt(Node2D parent, Vector2 globalPos, string effectName)
    {
        // The "Attack_" prefix keeps node names apart from the Spell_ and Status_ effects created
        // by the other helpers.
        return SpawnEffectByName(parent, globalPos, effectName, "Attack_" + effectName, BattleEffectType.Attack);
    }

    /// <summary>
    /// 灵力型技能施法特效
    /// </summary>
    public static BattleEffectPlayer? SpawnSpellAt(Node2D parent, Vector2 globalPos, string effectName)
    {
        // The Magic type keeps the config offsets and plays at speed factor 1.
        BattleEffectPlayer? fx = SpawnEffectByName(parent, globalPos, effectName, "Spell_" + effectName,
            effectType: BattleEffectType.Magic);
        return fx;
    }

    /// <summary>
    /// 特效种类的中文标签（缺失上报用）
    /// </summary>
    internal static string KindLabel(BattleEffectType t) => t switch
    {
        BattleEffectType.Status => "状态特效",
        BattleEffectType.Attack => "攻击特效",
        _                        => "施法特效"
    };

    /// <summary>
    /// 状态特效（循环播放）· 中毒类回落到「状态_毒」配置。
    /// </summary>
    public static BattleEffectPlayer? SpawnStatusAt(Node2D parent, Vector2 globalPos, string effectName)
    {
        EffectVisualConfig? cfg = BattleVisualRegistry.GetEffect(effectName);
        // dyeBands stays null in this method, so both load calls below use the undyed cache key.
        float[]? dyeBands = null;
        // Both poison names switch to the "状态_毒" config only when that config has a UID or an
        // asset path; otherwise their own config is used, and it may be null.
        if (effectName == "状态_中毒" || effectName == "状态_中毒超")
        {
            EffectVisualConfig? poison = BattleVisualRegistry.GetEffect("状态_毒");
            if (poison != null && (poison.EntryUid != 0 || !string.IsNullOrEmpty(poison.AssetPath)))
            {
                cfg = poison;
            }
        }
        if (cfg == null)
        {
            ClientDiag.V("[V2-STATUS-FX] SpawnStatusAt cfg miss · effectName=" + effectName + " (按场切片缺该 entry)");
            ResourceLoadReporter.Missing(effectName, "状态特效");
            return null;
        }
        // The pack route needs a non-zero UID and a pack name; without them, an asset path is
        // required.
        bool routeByUid = cfg.EntryUid != 0u && !string.IsNullOrEmpty(cfg.PackName);
        if (!routeByUid && string.IsNullOrEmpty(cfg.AssetPath))
        {
            GameLog.E("[V2-STATUS-FX·MISS] '" + effectName + "' 缺包 UID 与 asset_path · 状态特效缺失");
            ResourceLoadReporter.Missing(effectName, "状态特效");
            return null;
        }

        var fx = new BattleEffectPlayer { Name = "Status_" + effectName };
        parent.AddChild(fx);
        // "状态_中毒超" can share the "状态_毒" config with "状态_中毒", so a Modulate tint made from
        // ClassicColorRules.WHITE with red 0.65, green 0.5 and alpha 0.8 sets it apart.
        if (effectName == "状态_中毒超")
        {
            fx.Modulate = ClassicColorRules.WHITE with { R = 0.65f, G = 0.5f, A = 0.8f };
        }
        // Status effects always add the config offset, applied in global coordinates once the node
        // is in the tree.
        fx.GlobalPosition = globalPos + new Vector2(cfg.OffsetX, cfg.OffsetY);
        if (routeByUid)
        {
            ClientDiag.V($"[V2-STATUS-FX·UidDriven] '{effectName}' pack={cfg.PackName} uid=0x{cfg.EntryUid:X8} · loop");
            // loop is true, so Finished is never emitted and the caller is responsible for
            // removing this node.
            fx.LoadFromPackUid(cfg.PackName!, cfg.EntryUid, effectName, loop: true,
                effectType: BattleEffectType.Status, dyeBands: dyeBands);
        }
        else
        {
            ClientDiag.V($"[V2-STATUS-FX·PathDriven] '{effectName}' assetPath='{cfg.AssetPath}' · loop · 包→散装 · dye={(dyeBands == null ? "无" : "紫")}");
            fx.LoadFromFilePath(cfg.AssetPath!, loop: true,
                effectType: BattleEffectType.Status, dyeBands: dyeBands);
        }
        if (!GodotObject.IsInstanceValid(fx) || fx.IsQueuedForDeletion())
        {
            ResourceLoadReporter.Missing(effectName, "状态特效");
            return null;
        }
        return fx;
    }

    /// <summary>
    /// 在目标下播放一段 .was 动画（ZIndex 300）· 按给定 fps 播放
    /// </summary>
    public static BattleEffectPlayer? SpawnContentEnemyAnimation(Node2D target, string assetPath, float fps)
    {
        // Goes through SpawnAttackEffectAt with scale 1 and z-index 300.
        var fx = SpawnAttackEffectAt(target!, assetPath, 1.0f, "ContentEnemyAnimation", 300);
        if (fx == null) return null;
        // SetSpeed(1) replaces the Attack default of 1.3 and turns off fixed-step mode, so the fps
        // alone sets the pace; for example, fps 20 gives 0.05 s per frame when the multipliers are
        // 1.
        fx.SetSpeed(1.0f);
        // fps ≤ 0 时 SetFps 不生效 · 沿默认帧间隔
        fx.SetFps(fps);
        return fx;
    }

    /// <summary>
    /// 按 asset 路径直读 .was 创建特效（全局坐标 · ZIndex 500 绝对层）。
    /// fps > 0 时覆盖帧间隔。
    /// </summary>
    public static BattleEffectPlayer? SpawnEffectByPath(Node2D parent, Vector2 globalPos,
        string nodeName, string assetPath, float? fps,
        BattleEffectType effectType = BattleEffectType.Magic)
    {
        if (string.IsNullOrEmpty(assetPath))
        {
            GameLog.E("[BattleEffectPlayer·SpawnByPath] nodeName='" + nodeName + "' 缺 asset_path · 跳 spawn");
            return null;
        }

        var fx = new BattleEffectPlayer { Name = nodeName };
        parent.AddChild(fx);
        fx.GlobalPosition = globalPos;
        // With ZAsRelative off, 500 is an absolute z-index rather than an offset added to the
        // parent's.
        fx.ZIndex = 500;
        fx.ZAsRelative = false;
        fx.LoadFromFilePath(assetPath, loop: false, effectType: effectType);

        if (!GodotObject.IsInstanceValid(fx) || fx.IsQueuedForDeletion())
        {
            ResourceLoadReporter.Missing(System.IO.Path.GetFileNameWithoutExtension(assetPath), KindLabel(effectType));
            return null;
        }
        // The fps is applied only after a successful load; a null or non-positive value keeps the
        // 0.1 s default.
        if (fps.HasValue && fps.Value > 0)
        {
            fx.SetFps(fps.Value);
        }
        ClientDiag.V($"[BattleEffectPlayer·SpawnByPath] nodeName='{nodeName}' assetPath='{assetPath}' " +
            $"fps={(fps.HasValue ? fps.Value.ToString("F1") : "默10")} effectType={effectType} pos=({globalPos.X:F0},{globalPos.Y:F0}) · 包→散装");
        return fx;
    }

    /// <summary>
    /// 按包名 + entryUid 创建特效。
    /// Attack 不加偏移并提到父节点子序列末尾；其余类型叠加 offsetX/offsetY。
    /// </summary>
    public static BattleEffectPlayer? SpawnPackUidEffect(Node2D parent, Vector2 globalPos,
        string packName, uint entryUid, string nodeName,
        BattleEffectType effectType = BattleEffectType.Magic,
        bool loop = false, int offsetX = 0, int offsetY = 0,
        float[]? dyeBands = null)
    {
        // Bad input returns null before any node is created, so nothing is reported as missing in
        // that case.
        if (parent == null || string.IsNullOrEmpty(packName) || entryUid == 0) return null;
        var fx = new BattleEffectPlayer { Name = nodeName };
        // As in SpawnEffectByName, Attack effects ignore the offsets; other types add them to
        // globalPos.
        Vector2 addOffset = effectType == BattleEffectType.Attack ? Vector2.Zero : new Vector2(offsetX, offsetY);
        parent.AddChild(fx);
        fx.GlobalPosition = globalPos + addOffset;
        if (effectType == BattleEffectType.Attack)
        {
            parent.MoveChild(fx, -1);
        }
        // nodeName is also passed as the log label.
        fx.LoadFromPackUid(packName, entryUid, nodeName, loop: loop, effectType: effectType, dyeBands: dyeBands);
        if (!GodotObject.IsInstanceValid(fx) || fx.IsQueuedForDeletion())
        {
            ResourceLoadReporter.Missing(nodeName, KindLabel(effectType));
            return null;
        }
        return fx;
    }

    /// <summary>
    /// 按特效名查按场切片配置创建特效 · 有包 UID 走包 · 否则走 asset 路径。
    /// </summary>
    public static BattleEffectPlayer? SpawnEffectByName(Node2D parent, Vector2 globalPos,
        string effectName, string nodeName,
        BattleEffectType effectType = BattleEffectType.Magic)
    {
        EffectVisualConfig? cfg = BattleVisualRegistry.GetEffect(effectName);
        if (cfg == null)
        {
            GameLog.E("[BattleEffectPlayer·BUG-C] 按场切片 miss '" + effectName + "'");
            ResourceLoadReporter.Missing(effectName, KindLabel(effectType));
            return null;
        }
        // Same routing rule as SpawnStatusAt: the pack when UID and pack name are both present,
        // otherwise the asset path.
        bool routeByUid = cfg.EntryUid != 0 && !string.IsNullOrEmpty(cfg.PackName);
        if (!routeByUid && string.IsNullOrEmpty(cfg.AssetPath))
        {
            GameLog.E("[BattleEffectPlayer·SpawnByName·MISS] '" + effectName + "' 缺包 UID 与 asset_path · 特效缺失");
            ResourceLoadReporter.Missing(effectName, KindLabel(effectType));
            return null;
        }

        var fx = new BattleEffectPlayer { Name = nodeName };
        // Attack 不加配置偏移
        Vector2 addOffset = effectType == BattleEffectType.Attack
            ? Vector2.Zero
            : new Vector2(cfg.OffsetX, cfg.OffsetY);
        parent.AddChild(fx);
        fx.GlobalPosition = globalPos + addOffset;
        if (effectType == BattleEffectType.Attack)
        {
            parent.MoveChild(fx, -1);
        }
        if (routeByUid)
        {
            ClientDiag.V($"[BattleEffectPlayer·SpawnByName·UidDriven] '{effectName}' pack={cfg.PackName} uid=0x{cfg.EntryUid:X8} effectType={effectType} finalOffset=({addOffset.X:F0},{addOffset.Y:F0})");
            // Effects spawned by name never loop, so they always end with Finished and free
            // themselves.
            fx.LoadFromPackUid(cfg.PackName!, cfg.EntryUid, effectName, loop: false, effectType: effectType);
        }
        else
        {
            ClientDiag.V($"[BattleEffectPlayer·SpawnByName·PathDriven] '{effectName}' assetPath='{cfg.AssetPath}' effectType={effectType} finalOffset=({addOffset.X:F0},{addOffset.Y:F0}) · 包→散装");
            fx.LoadFromFilePath(cfg.AssetPath!, loop: false, effectType: effectType);
        }
        if (!GodotObject.IsInstanceValid(fx) || fx.IsQueuedForDeletion())
        {
            ResourceLoadReporter.Missing(effectName, KindLabel(effectType));
            return null;
        }
        return fx;
    }

    /// <summary>
    /// 设特效播放帧率 · fps > 0 时帧间隔 = 1/fps 秒 · 覆盖默认 FRAME_INTERVAL。
    /// fps ≤ 0 记错误并保持原帧间隔。
    /// </summary>
    public void SetFps(float fps)
    {
        if (fps <= 0f)
        {
            GameLog.E($"[BattleEffectPlayer·SetFps] fps={fps} 非法 · 跳 set · 沿默 FRAME_INTERVAL");
            return;
        }
        // For example, fps 12.5 gives 0.08 s per frame; the speed factor and multipliers in
        // _Process still scale how quickly time reaches this interval.
        _customFrameInterval = 1f / fps;
        ClientDiag.V($"[BattleEffectPlayer·SetFps·T22] fps={fps:F1} → frameInterval={_customFrameInterval:F4}s · 沿 SkillJson.拼接段[].fps 真值");
    }

    /// <summary>
    /// 设 delta 倍率 · speed ≤ 0 按 1 处理 · 取消固定步进。
    /// </summary>
    public void SetSpeed(float speed)
    {
        if (speed <= 0f)
        {
            speed = 1f;
        }
        // Speed then multiplies delta in _Process; speed 2 makes a 0.1 s frame take about 0.05 s
        // when the other multipliers are 1.
        _speedFactor = speed;
        _fixedStep = false;
    }

    public override void _Ready()
    {
        // Each node gets its own CanvasItemMaterial, so changing one effect's blend mode leaves
        // the others unchanged.
        var material = new CanvasItemMaterial();
        material.BlendMode = _addBlend ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Mix;
        Material = material;
    }

    /// <summary>切换加色叠加</summary>
    public void 置加色(bool 加色 = true)
    {
        _addBlend = 加色;
        // The material is replaced immediately and the flag is recorded, so the call takes effect
        // whether it comes before or after _Ready.
        var material = new CanvasItemMaterial();
        material.BlendMode = 加色 ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Mix;
        Material = material;
    }

    /// <summary>
    /// Both load paths call this first, so loop and speed mode are reset even when the load then
    /// fails.
    /// </summary>
    private void InitPlaybackSpeed(bool loop, float? acceleration, BattleEffectType effectType)
    {
        _loop = loop;
        // An explicit acceleration switches to fixed-step mode, where each tick adds that amount
        // regardless of delta; at acceleration 0.05 with no boost and multipliers of 1, a 0.1 s
        // frame advances about every 2 ticks, whatever the frame rate.
        if (acceleration.HasValue)
        {
            _speedFactor = acceleration.Value;
            _fixedStep = true;
            return;
        }
        _fixedStep = false;
        switch (effectType)
        {
            case BattleEffectType.Status:
                _speedFactor = 1f;
                return;
            case BattleEffectType.Attack:
                // Attack effects run 1.3× faster, so a 0.1 s frame takes about 0.077 s.
                _speedFactor = 1.3f;
                return;
            case BattleEffectType.Magic:
            default:
                _speedFactor = 1f;
                return;
        }
    }

    public void LoadFromPackUid(string packName, uint entryUid, string label, bool loop,
        float? acceleration = null, BattleEffectType effectType = BattleEffectType.Magic, float[]? dyeBands = null)
    {
        InitPlaybackSpeed(loop, acceleration, effectType);
        // Invalid pack input frees the node, which the Spawn helpers detect afterwards.
        if (string.IsNullOrEmpty(packName) || entryUid == 0u)
        {
            GameLog.E($"[BattleEffectPlayer·LoadFromPackUid] pack/uid 无效 · pack={packName} uid=0x{entryUid:X8}");
            QueueFree();
            return;
        }
        // For example, pack "P" and UID 0x1A give the key "P:0x0000001A", or "P:0x0000001A#dye"
        // when dye bands are passed.
        string cacheKey = $"{packName}:0x{entryUid:X8}" + (dyeBands == null ? "" : "#dye");
        // The lookup is wrapped in a lambda so the pack is read only on a cache miss.
        LoadCoreWithResolver(cacheKey, $"{label}(0x{entryUid:X8})", packName,
            () => ResourcePackRegistry.GetByUid(packName, entryUid), dyeBands);
    }

    public void LoadFromFilePath(string relativePath, bool loop,
        float? acceleration = null, BattleEffectType effectType = BattleEffectType.Magic, float[]? dyeBands = null)
    {
        InitPlaybackSpeed(loop, acceleration, effectType);
        if (string.IsNullOrEmpty(relativePath))
        {
            GameLog.E("[BattleEffectPlayer·LoadFromFilePath] relativePath 空 · 跳");
            QueueFree();
            return;
        }
        string cacheKey = dyeBands == null ? relativePath : relativePath + "#dye";
        LoadCoreWithResolver(cacheKey, relativePath, "<file_path>", () =>
        {
            string fileName = System.IO.Path.GetFileName(relativePath);
            // The pack is chosen from the file name: names that start with "状态_" or contain
            // "_状态动画" go to "状态动画", and everything else goes to "技能特效".
            string packName = fileName.StartsWith("状态_") || fileName.Contains("_状态动画") ? "状态动画" : "技能特效";
            byte[]? bytes = ResourcePackRegistry.Get(packName, ResourcePackRegistry.KeyFromAssetPath(relativePath));
            if (bytes == null)
            {
                // When the pack lacks the key, the file is read from disk under AssetPaths.Root.
                string fullPath = AssetPaths.Root + relativePath;
                if (System.IO.File.Exists(fullPath))
                {
                    bytes = System.IO.File.ReadAllBytes(fullPath);
                }
            }
            return bytes;
        }, dyeBands);
    }

    private void LoadCoreWithResolver(string cacheKey, string labelForLog, string packForLog,
        Func<byte[]?> resolveBytes, float[]? dyeBands)
    {
        // A cache hit skips both the resolver and validation, and goes straight to building
        // textures.
        if (!_wasFileCache.TryGetValue(cacheKey, out WasReader? reader))
        {
            byte[]? bytes = resolveBytes();
            // Failed loads are not cached, so each later spawn calls resolveBytes again. QueueFree
            // only defers freeing, so callers check IsQueuedForDeletion after loading.
            if (bytes == null)
            {
                GameLog.E("[BattleEffectPlayer·LoadCore] 资源缺失 · pack=" + packForLog + " key=" + labelForLog);
                QueueFree();
                return;
            }
            reader = dyeBands == null ? new WasReader(bytes) : new WasReader(bytes, dyeBands);
            // A reader with zero frames is rejected, so a cached reader always has at least one
            // frame slot.
            if (!reader.IsValid || reader.FrameNum == 0)
            {
                GameLog.E($"[BattleEffectPlayer·LoadFromFilePath] WAS 无效 · {labelForLog} · IsValid={reader.IsValid} · FrameNum={reader.FrameNum}");
                QueueFree();
                return;
            }
            // The reader is cached only after it passes validation.
            _wasFileCache[cacheKey] = reader;
        }

        // Only direction 0 is read, so a file with several directions plays just its first one.
        int direction = 0;
        _frames = new WasReader.FrameData[reader.FrameNum];
        _textures = new ImageTexture[reader.FrameNum];
        for (int i = 0; i < reader.FrameNum; i++)
        {
            // A frame with no value or no image leaves a null texture slot, which playback skips.
            WasReader.FrameData? frame = reader.GetFrame(direction, i);
            if (frame.HasValue)
            {
                _frames[i] = frame.Value;
                if (frame.Value.Img != null)
                {
                    _textures[i] = ImageTexture.CreateFromImage(frame.Value.Img);
                }
            }
        }
        // If every slot is null, the index stays 0, _Draw draws nothing, and a non-looping effect
        // finishes after its first frame interval.
        _frameIdx = 0;
        for (int i = 0; i < _textures.Length; i++)
        {
            if (_textures[i] != null)
            {
                _frameIdx = i;
                break;
            }
        }
        // Redrawing now shows the first frame without waiting for the first frame advance.
        QueueRedraw();
        _spawnTimeMs = (long)Time.GetTicksMsec();
        _hashHexForLog = labelForLog;
        _wdfPackForLog = packForLog;
        int frameCount = _textures?.Length ?? 0;
        // Estimate for the log only; for example, 12 frames, SpeedMultiplier 1 and factor 1.3 give
        // 12×0.1/1.3 ≈ 0.92 s. It ignores a SetFps interval, BattleSpeedBoost and 全局速度倍率.
        float speedup = SpeedMultiplier > 0f ? SpeedMultiplier : 1f;
        float expectedSec = frameCount * FRAME_INTERVAL / (speedup * (_speedFactor > 0f ? _speedFactor : 1f));
        ClientDiag.V($"[FX·START·{packForLog}={labelForLog}] t={_spawnTimeMs}ms frames={frameCount} firstNonNull={_frameIdx} fps={_speedFactor:F2} speedup={speedup:F2} loop={_loop} 预计时长={expectedSec:F2}s");
    }

    /// <summary>单次循环时长（秒）· 无帧时 0</summary>
    public float 取单次循环时长()
    {
        // Counts every slot, null ones included, and uses FRAME_INTERVAL rather than a SetFps
        // interval; 8 slots with SpeedMultiplier 2 and factor 1 give 0.4 s.
        int frameCount = _textures?.Length ?? 0;
        if (frameCount <= 0)
        {
            return 0f;
        }
        float speedup = SpeedMultiplier > 0f ? SpeedMultiplier : 1f;
        float factor = _speedFactor > 0f ? _speedFactor : 1f;
        return frameCount * FRAME_INTERVAL / (speedup * factor);
    }

    /// <summary>从指定帧（或其后第一个非空帧）开始播放</summary>
    public void 设置起始帧(int frame)
    {
        // A frame of 0 or less does nothing, because playback already starts on the first non-null
        // slot.
        if (_textures == null || _textures.Length == 0 || frame <= 0)
        {
            return;
        }
        // The start is clamped to the last index, so frame 20 on 10 slots searches from slot 9; if
        // no non-null slot follows, the current index is kept.
        for (int i = Math.Min(frame, _textures.Length - 1); i < _textures.Length; i++)
        {
            if (_textures[i] != null)
            {
                _frameIdx = i;
                QueueRedraw();
                return;
            }
        }
    }

    public override void _Process(double delta)
    {
        // Nothing advances before a successful load or after a non-looping run has finished.
        if (_finished || _textures == null || _textures.Length == 0)
        {
            return;
        }
        float step = _fixedStep ? _speedFactor : (float)delta * _speedFactor;
        if (!UseWorldClock)
        {
            // Unless UseWorldClock is set, the battle boost adds its own delta-based amount on top
            // of the effect's step.
            step += (float)delta * BattleScene.BattleSpeedBoost;
        }
        // For example, delta 0.016, factor 1.3, boost 0 and both multipliers at 1 add about 0.0208
        // per tick, so the 0.1 s interval is reached on the fifth tick.
        _elapsed += step * (UseWorldClock ? 1f : BattleScene.全局速度倍率) * SpeedMultiplier;
        float interval = _customFrameInterval > 0f ? _customFrameInterval : FRAME_INTERVAL;
        if (_elapsed < interval)
        {
            return;
        }

        // At most one frame advances per tick, so a long delta delays the animation instead of
        // skipping frames.
        _elapsed = 0f;
        _frameIdx++;
        while (_frameIdx < _textures.Length && _textures[_frameIdx] == null)
        {
            _frameIdx++;
        }
        if (_frameIdx >= _textures.Length)
        {
            if (_loop)
            {
                // Looping restarts at the first non-null slot; the damage callback is not
                // re-armed.
                _frameIdx = 0;
                for (int i = 0; i < _textures.Length; i++)
                {
                    if (_textures[i] != null)
                    {
                        _frameIdx = i;
                        break;
                    }
                }
            }
            else
            {
                _finished = true;
                long now = (long)Time.GetTicksMsec();
                long duration = now - _spawnTimeMs;
                // This branch only logs; it does not fire the damage callback.
                if (DamageFrame >= 0)
                {
                    GameLog.D($"[FX·特效播完·BUG1诊断] name={Name} 整段真播完={duration}ms(共{_textures?.Length ?? 0}帧·命中帧={DamageFrame}) · 受击应早于此刻(在命中帧·非此末尾)");
                }
                ClientDiag.V($"[FX·END·hash={_hashHexForLog}] t={now}ms wdf={_wdfPackForLog} name={Name} duration={duration}ms 真时长={duration / 1000f:F2}s");
                // The signal is emitted before QueueFree, while the node is still valid for
                // listeners. Returning here skips the damage check, so a DamageFrame at or past
                // the slot count never fires.
                EmitSignal(SignalName.Finished);
                QueueFree();
                return;
            }
        }
        // The check runs only after a frame advance and uses >=, so a DamageFrame of 0, or one
        // that falls on a null slot, fires on the next frame actually reached.
        if (DamageFrame >= 0 && !_damageFrameFired && _frameIdx >= DamageFrame)
        {
            _damageFrameFired = true;
            int frameCount = _textures?.Length ?? 0;
            float frameInterval = _customFrameInterval > 0f ? _customFrameInterval : FRAME_INTERVAL;
            // realFps is the product SpeedMultiplier × speed factor; 10 slots at 0.1 s with a
            // product of 1.3 give expectedMs ≈ 769 ms.
            float realFps = (SpeedMultiplier > 0f ? SpeedMultiplier : 1f) * (_speedFactor > 0f ? _speedFactor : 1f);
            long sinceSpawn = (long)Time.GetTicksMsec() - _spawnTimeMs;
            float expectedMs = frameCount > 0 ? frameCount * frameInterval / realFps * 1000f : 0f;
            float percent = expectedMs > 0f ? sinceSpawn / expectedMs * 100f : 0f;
            GameLog.D($"[FX·命中帧解锁·BUG1诊断] name={Name} 受击在第{_frameIdx}帧/共{frameCount}帧(声明命中帧={DamageFrame}) · 距特效spawn={sinceSpawn}ms · 真fps={realFps:F1}(帧间隔{frameInterval:F3}s) · 整段预计={expectedMs:F0}ms · 受击占整段={percent:F0}%(2/3应≈67%·末尾=100%) → 解cast_effect_landing(受击触发)");
            // The callback runs after the diagnostic log and only on this first crossing.
            OnDamageFrameReached?.Invoke();
        }
        // Redraws after each advance, including a loop restart.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The bounds check covers a draw that happens before any load or while the index is past
        // the end.
        if (_textures == null || _frameIdx >= _textures.Length)
        {
            return;
        }
        ImageTexture? texture = _textures[_frameIdx];
        if (texture == null)
        {
            return;
        }
        WasReader.FrameData frame = _frames[_frameIdx];
        // The frame's X/Y act as an anchor: drawing the texture at (-X,-Y) puts that anchor on the
        // node's origin.
        DrawTexture(texture, new Vector2(-frame.X, -frame.Y));
    }
}
