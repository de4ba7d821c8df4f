/*
 * Watches one script file for changes by polling its last-write time and restarts the bound player
 * from that file when the time changes. StartWatching must run first, because it sets the watched
 * path, the baseline timestamp and the watching flag. After that, _Process feeds each frame's
 * delta into PollStep. PollStep checks the file once every 0.25s of accumulated time and skips
 * reloads during a cooldown. Without a valid bound player, a change is still counted and logged,
 * but nothing plays.
 */
using System;
using System.IO;
using Godot;
using Environment = System.Environment;

/// <summary>
/// 编辑器/开发模式文件监控热重载：
/// - 固定间隔 0.25s 轮询 <see cref="WatchFilePath"/> 的 LastWriteTimeUtc；
/// - 文件修改后立即停止当前播放并从头重新执行；
/// - 内建 250ms 重载冷却，防止编辑器一次保存产生多次脏写导致连环重载。
///
/// 注意：这是开发者预览模式专用，绝不能在线上正常剧情流程里生效。
/// </summary>
public partial class MovieScriptHotReloadPreview : Node
{
    public const double PollIntervalSec = 0.25;

    private MovieScriptPlayer _player;
    private double _pollAccumSec;
    private double _debounceCooldownSec;
    private bool _hasObservedTimestamp;

    public string WatchFilePath { get; private set; }
    public bool IsWatching { get; private set; }
    public int ReloadCount { get; private set; }
    public DateTime LastObservedWriteUtc { get; private set; }

    // 绑定剧情播放器：外部通过此方法把编辑器监控对象挂到当前 player 上。
    public void BindPlayer(MovieScriptPlayer player)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
    }

    // 开始监控指定文件。可选 triggerInitialPlayback 立即从头跑一次，方便
    // “编辑器打开脚本 → 看到实时效果”。
    public bool StartWatching(string filePath, bool triggerInitialPlayback = true)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // The path is resolved against the current directory once, here, so later polls use the
        // same absolute path.
        string resolvedPath = Path.GetFullPath(filePath.Trim());
        if (!File.Exists(resolvedPath))
        {
            GameLog.W($"[MovieHotReload] 目标文件不存在，跳过监控: {resolvedPath}");
            return false;
        }

        WatchFilePath = resolvedPath;
        // Taking the current write time as the baseline means an unchanged file never triggers a
        // reload on the first poll.
        LastObservedWriteUtc = File.GetLastWriteTimeUtc(resolvedPath);
        _hasObservedTimestamp = true;
        _pollAccumSec = 0;
        _debounceCooldownSec = 0;
        IsWatching = true;

        if (triggerInitialPlayback && _player != null && GodotObject.IsInstanceValid(_player))
        {
            _player.Stop("hot_reload_init");
            _player.StartPlayback(resolvedPath);
        }
        return true;
    }

    public void StopWatching()
    {
        IsWatching = false;
        _pollAccumSec = 0;
        _debounceCooldownSec = 0;
    }

    // 读取环境变量 MXY_MOVIE_PREVIEW_FILE，若已设置则开始监控该文件并立即播放一次。
    public bool CheckEnvironmentAndStart()
    {
        string envPath = Environment.GetEnvironmentVariable("MXY_MOVIE_PREVIEW_FILE");
        if (string.IsNullOrWhiteSpace(envPath))
        {
            return false;
        }
        return StartWatching(envPath, true);
    }

    public override void _Process(double delta) => PollStep(delta);

    // Exposed for tests: 直接推进一次轮询（跳过 _Process）。返回 true 表示本 tick 触发了热重载。
    public bool PollStep(double deltaSec)
    {
        // A zero or negative delta neither advances the timer nor drains the cooldown.
        if (!IsWatching || deltaSec <= 0 || string.IsNullOrWhiteSpace(WatchFilePath))
        {
            return false;
        }

        if (_debounceCooldownSec > 0)
        {
            // The cooldown drains on every call, before the interval check, so it tracks elapsed
            // time rather than poll count.
            _debounceCooldownSec = Math.Max(0, _debounceCooldownSec - deltaSec);
        }

        _pollAccumSec += deltaSec;
        if (_pollAccumSec < PollIntervalSec)
        {
            return false;
        }

        // The remainder is kept, so a long frame is not lost. For example, 0.6s of accumulated
        // time gives one check and leaves 0.1s. A long frame still yields only one check.
        _pollAccumSec %= PollIntervalSec;

        if (!File.Exists(WatchFilePath))
        {
            // 编辑器临时把文件搬走时跳过这轮，等下一轮再看。
            return false;
        }

        DateTime observed = File.GetLastWriteTimeUtc(WatchFilePath);

        if (!_hasObservedTimestamp)
        {
            LastObservedWriteUtc = observed;
            _hasObservedTimestamp = true;
            return false;
        }

        // Only a difference counts, so a write time that moves backwards also reloads.
        if (observed == LastObservedWriteUtc)
        {
            return false;
        }

        // The remainder kept after a reload can make the next check come early. For example, with
        // 0.05s carried over, the check comes after another 0.2s, when 0.05s of cooldown is still
        // left. The change stays pending and fires on the following check.
        if (_debounceCooldownSec > 0)
        {
            // 内建去抖窗口内不记录新时间戳也不重播，
            // 冷却结束后的下一轮轮询再触发一次重播。
            return false;
        }

        LastObservedWriteUtc = observed;
        _debounceCooldownSec = PollIntervalSec;
        ReloadCount++;

        if (_player != null && GodotObject.IsInstanceValid(_player))
        {
            _player.Stop("hot_reload");
            _player.StartPlayback(WatchFilePath);
        }
        GameLog.I($"[MovieHotReload] 检测到剧本变更，第 {ReloadCount} 次热重载重播: {WatchFilePath}");
        return true;
    }
}
