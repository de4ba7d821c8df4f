using Godot;
using System;
using DORSAREN.Autoload;

/// <summary>
/// daynight_client_store.gd 1:1 复刻 · v19 12 时辰昼夜客户端缓存
///
/// 服务端权威 (DayNightSyncDto push, 锚点+周期 · 重启续算 · 客户端按 wall clock 自算当前时辰):
///   AnchorEpochMs    — 服务器固定锚点 epoch_ms (Now - elapsed_so_far, 单例初始化时设定, 运行期不变)
///   ShichenSeconds   — 单时辰秒数 (480 默认)
///   CycleSeconds     — 全循环秒数 (= 12 × ShichenSeconds · 5760 默认)
///   DayStartIdx/DayEndIdx — 白昼闭区间 (卯=3..酉=9)
///
/// 客户端计算 (无 net 依赖 · 离线兜底纯本地):
///   public int CurrentShichenIdx       → 0..11 · 当前所在时辰序号
///   public int ElapsedSecondsInCurrentShichen → 0..ShichenSeconds-1 · 本时辰已过秒数
///   public int CountdownSecondsToNext         → ShichenSeconds - Elapsed
/// </summary>
public partial class DayNightClientStore : Node
{
    public static DayNightClientStore Instance { get; private set; }
    public bool Initialized => _initialized;
    public int ShichenSeconds => _shichenSeconds;
    public int CycleSeconds => _cycleSeconds;
    public int DayStartIdx => _dayStartIdx;
    public int DayEndIdx => _dayEndIdx;

    /// <summary>当前所在时辰序号:
    ///   cycle_pos = (((now_ms - anchor_ms) / 1000) % cycle_sec + cycle_sec) % cycle_sec
    ///   idx       = cycle_pos / shichen_sec</summary>
    public int CurrentShichenIdx
    {
        get
        {
            // The division truncates toward zero, so within the same second a negative offset
            // rounds up rather than down.
            long elapsedSec = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _anchorEpochMs) / 1000L;
            // Adding the cycle length and taking the modulus again keeps the position in
            // 0..cycle-1 when the local clock is behind the anchor. For example, elapsedSec = -100
            // with a 5760 cycle gives 5660, which is index 11.
            long elapsedCycle = ((elapsedSec % _cycleSeconds) + _cycleSeconds) % _cycleSeconds;
            return (int)(elapsedCycle / _shichenSeconds);
        }
    }

    /// <summary>本时辰已过秒数 · 供 HUD 倒计时显示 0..(ShichenSeconds-1).</summary>
    public int ElapsedSecondsInCurrentShichen
    {
        get
        {
            long elapsedSec = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _anchorEpochMs) / 1000L;
            long elapsedCycle = ((elapsedSec % _cycleSeconds) + _cycleSeconds) % _cycleSeconds;
            // With the 480 default, a cycle position of 1000 gives 40 seconds into index 2.
            return (int)(elapsedCycle % _shichenSeconds);
        }
    }

    /// <summary>距下个时辰切换剩余秒数.</summary>
    public int CountdownSecondsToNext => System.Math.Max(0, _shichenSeconds - ElapsedSecondsInCurrentShichen);

    /// <summary>当前是否为夜晚(白昼区间外).</summary>
    public bool IsNight
    {
        get
        {
            int idx = CurrentShichenIdx;
            // The day range is inclusive at both ends. With the defaults 3..9, indices 0-2 and
            // 10-11 count as night.
            return idx < _dayStartIdx || idx > _dayEndIdx;
        }
    }

    // ── 状态字段(与 GDScript 同名) ────────────────────────────
    private long _anchorEpochMs = 0L;
    private int _shichenSeconds = 480;
    private int _cycleSeconds = 5760;
    private int _dayStartIdx = 3;
    private int _dayEndIdx = 9;
    private bool _initialized = false;

    /// <summary>12 时辰中文名 · 仅本地 debug 显示</summary>
    private static readonly string[] ShichenNames =
    {
        "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"
    };

    public static string ShichenName(int idx) =>
        (idx >= 0 && idx < 12) ? ShichenNames[idx] : "?";

    public override void _Ready()
    {
        Instance = this;
        GameLog.D("[DayNightClientStore] _Ready · 离线兜底=白天 卯时(idx=3)· 等服务端推送 day_night_sync");

        // NetworkAutoload._Ready 可能晚于本节点(同 Main scene 下兄弟节点 _Ready 顺序不保证;
        // GDScript 端常用 call_deferred 规避 · 此处同款保险):
        TryRegisterNetworkPush();
    }

    /// <summary>查 NetworkAutoload.Instance 是否已就绪 · 未就绪则 deferred 重试一次.</summary>
    private void TryRegisterNetworkPush()
    {
        var na = NetworkAutoload.Instance;
        if (na == null)
        {
            // Retries only once, after the current frame. If the network node is still absent, no
            // handler is ever registered and the defaults stay in use.
            CallDeferred(MethodName.RetryRegisterNetwork);
            return;
        }
        na.RegisterPushHandler<Lordemex.SharedLogic.Network.Dto.Game.DayNightSyncDto>(
            "day_night_sync", OnSync);
        GameLog.D("[DayNightClientStore] 注册 day_night_sync push handler OK");
    }

    private void RetryRegisterNetwork()
    {
        var na = NetworkAutoload.Instance;
        if (na == null)
        {
            GameLog.D("[DayNightClientStore] NetworkAutoload 仍未就绪 · 离线模式(单机兜底白天)");
            return;
        }
        na.RegisterPushHandler<Lordemex.SharedLogic.Network.Dto.Game.DayNightSyncDto>(
            "day_night_sync", OnSync);
        GameLog.D("[DayNightClientStore] 注册 day_night_sync push handler OK(延迟)");
    }

    /// <summary>push 回调 · 同 GDScript `_on_sync(dto: DayNightSyncDto)`:
    ///  - 仅缓存锚点 + 周期 + 白昼区间
    ///  - CurrentShichenIdx / IsNight 客户端按 wall clock 自算 · 不写缓存.</summary>
    private void OnSync(Lordemex.SharedLogic.Network.Dto.Game.DayNightSyncDto dto)
    {
        if (dto == null) { GameLog.D("[DayNightClientStore] OnSync dto=null · 跳"); return; }
        _anchorEpochMs   = dto.AnchorEpochMs;
        // A zero or negative period length would make the modulus and division above throw, so
        // non-positive values fall back to 480.
        _shichenSeconds  = dto.ShichenSeconds > 0 ? dto.ShichenSeconds : 480;
        // When the cycle length is missing, it is derived as twelve periods, for example 480 × 12
        // = 5760.
        _cycleSeconds    = dto.CycleSeconds > 0 ? dto.CycleSeconds : _shichenSeconds * 12;
        // Day bounds are taken from the server without range checks.
        _dayStartIdx     = dto.DayStartIdx;
        _dayEndIdx       = dto.DayEndIdx;
        _initialized     = true;

        // This logs the server's own index next to the locally computed one so the two can be
        // compared.
        GameLog.D($"[DayNightClientStore] 收 day_night_sync · idx={dto.ShichenIdx}({ShichenName(dto.ShichenIdx)}) " +
            $"夜晚={dto.IsNight} anchor={_anchorEpochMs} 时辰秒数={_shichenSeconds} 全循环={_cycleSeconds} " +
            $"白昼=[{_dayStartIdx},{_dayEndIdx}] · 客户端插值真值=idx={CurrentShichenIdx} 夜晚={IsNight}");
    }
}
