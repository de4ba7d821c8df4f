/*
 * Routes log calls from the battle logic into Godot: on ready, the node stores itself as Instance
 * and installs a logger that holds a reference back to it. Each Log call tags the message by
 * level, writes Warning and Error through GameLog.E and other levels through GameLog.D, then
 * defers EmitBattleError for Warning and Error. That method raises BattleError and, for Error
 * only, shows a toast.
 */
using Godot;
using Lordemex.SharedLogic.BattleProcess.Diagnostics;

/// <summary>
/// 战斗日志 Godot 桥（autoload · R5.103）
///
/// **D+C 双模式**：
/// - **D 真值路径**：通过 `BattleLog.IBattleLogger` 接口显式分级（Warning/Error→GameLog/Toast）
/// - **C firehose**：`GameLog.D(string)` 默认全量捕获（MOD 作者 print 全进 godot.log）
///
/// 逻辑库保持 Godot-free（chain-os 共享），此 autoload 仅作为 Debug 实现的桥接。
/// </summary>
public partial class BattleLogClient : Node
{
    /// <summary>
    /// Carries level "Error" or "Warning" and the raw message, without the tag or the exception
    /// text.
    /// </summary>
    [Signal]
    public delegate void BattleErrorEventHandler(string level, string message);

    public static BattleLogClient? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        BattleLog.SetLogger(new GodotBattleLoggerImpl(this));
        // R5.103：启动注册一行确认，方便用户 godot.log 一眼看到桥已装上
        GameLog.D("[BattleLogClient] 战斗日志桥已注册 · Warn/Error 自动进 godot.log + 红字");
    }

    /// <summary>跨线程安全：通过 CallDeferred 进主线程触发信号（Toast）。</summary>
    private void EmitBattleError(string level, string message)
    {
        EmitSignal(SignalName.BattleError, level, message);
        if (level == "Error" && ToastManager.Instance != null)
        {
            // Trims to 60 characters plus "...": a 75-character message becomes 63 characters,
            // while 60 or fewer stay unchanged.
            string briefMsg = message.Length > 60 ? message[..60] + "..." : message;
            ToastManager.Instance.ShowToast(
                "⚠️ 战斗异常",
                "#R" + briefMsg + "#W\n详见 godot.log · F12→[导出日志]",
                duration: 4f, fadeSeconds: 0.4f, playSfx: true);
        }
    }

    /// <summary>
    /// IBattleLogger 实现：每个等级精准路由到 GameLog（持久化到 godot.log）。
    /// Error / Warning 额外触发信号，Error 另进 Toast 横幅（让用户立即可见）。
    /// </summary>
    private sealed class GodotBattleLoggerImpl : IBattleLogger
    {
        private readonly BattleLogClient _owner;
        public GodotBattleLoggerImpl(BattleLogClient owner) { _owner = owner; }

        public void Log(BattleLogLevel level, string message, System.Exception? exception)
        {
            // Unknown enum values fall through to the plain "[BATTLE]" tag.
            string composed = level switch
            {
                BattleLogLevel.Debug => "[BATTLE·DBG]",
                BattleLogLevel.Info => "[BATTLE·INF]",
                BattleLogLevel.Warning => "[BATTLE·WRN]",
                BattleLogLevel.Error => "[BATTLE·ERR]",
                _ => "[BATTLE]"
            };
            // Appends the exception's ToString, so a stack trace can follow " · ".
            string fullMessage = exception != null
                ? $"{composed} {message} · {exception}"
                : $"{composed} {message}";

            // godot.log + 控制台（持久化 · F12 导出可见）
            if (level == BattleLogLevel.Error || level == BattleLogLevel.Warning)
            {
                GameLog.E(fullMessage);
            }
            else
            {
                GameLog.D(fullMessage);
            }

            // 信号 / Toast 横幅（仅 Warning 及以上 · 跨线程安全）
            if (level == BattleLogLevel.Error || level == BattleLogLevel.Warning)
            {
                string levelStr = level == BattleLogLevel.Error ? "Error" : "Warning";
                // Deferring queues the signal and the toast for the node's main-thread call rather
                // than running them on the logging thread; the nameof string must match the
                // private method's name.
                _owner.CallDeferred(
                    method: nameof(BattleLogClient.EmitBattleError),
                    levelStr,
                    message);
            }
        }
    }
}
