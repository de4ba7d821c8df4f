using System;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 当前天气 C# autoload:
/// - 事件:WeatherChanged(int weather):任意天气变化时触发
/// - 初始化:_Ready 时尝试注册 NetworkAutoload 推给 'weather_sync' · 若网络未就绪 CallDeferred 重试一次
/// - 离线/未拉包:Weather=0(晴)兜底
/// 天气代码:
///   Weather: 0晴 1风 2雨 3雪
/// </summary>
public partial class WeatherClientStore : Node {
    /// <summary>
    /// Indexed directly by the weather code, so the order must stay 0 晴, 1 风, 2 雨, 3 雪 to match the
    /// range check in OnSync.
    /// </summary>
    private static readonly string[] Names = { "晴", "风", "雨", "雪" };

    /// <summary>
    /// Assigned in _Ready, so it stays null until this node has entered the tree.
    /// </summary>
    public static WeatherClientStore Instance { get; private set; }

    private int   _weather = 0;
    /// <summary>
    /// Stays false until the first push arrives, so the first sync always raises WeatherChanged
    /// even when it carries the default 0.
    /// </summary>
    private bool  _initialized = false;

    public int  Weather      => _weather;
    public bool Initialized  => _initialized;

    public event Action<int>? WeatherChanged;

    public override void _Ready() {
        Instance = this;
        GameLog.D("[WeatherClientStore] _Ready · 离线兜底=晴(0)· 等服务端推送 weather_sync");
        TryRegisterNetworkPush();
    }

    private void TryRegisterNetworkPush() {
        var net = NetworkAutoload.Instance;
        if (net == null) {
            // 网络 autoload 还没起来 · 延迟一帧重试(autoload 顺序可能让此处先于 NetworkAutoload 就绪)
            CallDeferred(MethodName.RetryRegisterNetwork);
            return;
        }
        // OnSync runs for each "weather_sync" push the network layer delivers.
        net.RegisterPushHandler<WeatherSyncDto>("weather_sync", OnSync);
        GameLog.D("[WeatherClientStore] 注册 weather_sync push handler OK");
    }

    /// <summary>
    /// Only one deferred retry happens; if NetworkAutoload is still missing, no handler is
    /// registered and Weather stays 0.
    /// </summary>
    private void RetryRegisterNetwork() {
        var net = NetworkAutoload.Instance;
        if (net == null) {
            GameLog.D("[WeatherClientStore] NetworkAutoload 仍未就绪 · 离线模式(单机兜底晴)");
            return;
        }
        net.RegisterPushHandler<WeatherSyncDto>("weather_sync", OnSync);
        GameLog.D("[WeatherClientStore] 注册 weather_sync push handler OK(延迟)");
    }

    private void OnSync(WeatherSyncDto dto) {
        if (dto == null) { GameLog.D("[WeatherClientStore] OnSync dto=null · 跳"); return; }
        var w = dto.Weather;
        // 服务端越界值兜底 · 经 GameLog.E 上报
        if (w < 0 || w > 3) {
            // Example: a pushed 5 is logged, then stored as 0.
            GameLog.E($"[WeatherClientStore] 收到越界天气值 {w} · 按晴兜底");
            w = 0;
        }
        // Example: first push 2 gives changed true; a later push 2 gives false; a later 3 gives
        // true.
        bool changed = (w != _weather) || !_initialized;
        _weather     = w;
        _initialized = true;
        GameLog.D($"[WeatherClientStore] 收 weather_sync · 天气={w}({WeatherName(w)}) · 变化={changed}");
        if (changed) {
            // State is stored before invoking, so a subscriber exception cannot leave Weather
            // stale; only its message is logged.
            try { WeatherChanged?.Invoke(w); }
            catch (Exception e) { GameLog.E("[WeatherClientStore] WeatherChanged 订阅方异常: " + e.Message); }
        }
    }

    /// <summary>天气代码 → 名称(CN)· 给 UI 用。0晴/1风/2雨/3雪</summary>
    public static string WeatherName(int w) => (w >= 0 && w < Names.Length) ? Names[w] : Names[0];
}
