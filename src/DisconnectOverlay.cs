// 断网重连全局蒙层 · autoload
//
// 订阅 NetworkAutoload：
// - ReconnectStarted → 蒙层显示 + 自动重连文案
// - ReconnectProgress → 进度文案更新
// - ConnectionLost → 状态降级（仍挂蒙层 · 等待用户选择）
// - ReconnectAuthenticated / Reconnected → 隐藏蒙层
// - ReconnectCancelled → 重连中则隐藏蒙层
// - ReconnectFailed → 清理并自动跳 LoginScene
// - Kicked → 全局下线弹窗
//
// 按钮：
//   cancel = 去主界面 → 清理战层 / HUD / 缓存 + 断开连接 + 跳 LoginScene
//   confirm = 重新登录 → NetworkAutoload.ResumeReconnect()
//   Kicked 态下两按钮均 → 本地退到 LoginScene（服务端已断开 · 不发 goodbye）
// CloseBtn 始终隐藏。

using System;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 全局断网重连蒙层(autoload · Layer = 200)。
/// </summary>
public partial class DisconnectOverlay : CanvasLayer
{
    /// <summary>
    /// Both exit paths switch to this scene. The Kicked path switches only when the current scene
    /// is not already a LoginScene.
    /// </summary>
    private const string LoginScenePath = "res://client/scenes/ui/login/LoginScene.tscn";
    /// <summary>
    /// Shown as the last paragraph of the message in the Reconnecting and ConnectionLost modes.
    /// SyncModalText swaps it for KickedHintLineText in Kicked mode.
    /// </summary>
    private const string HintLineText = "服务器更新一般需要 60 秒，超时建议重新登录";  // 冗余提示
    private const string KickedHintLineText = "为保障账号安全，当前连接已自动下线，请返回登录界面重新登录";

    /// <summary>
    /// Stays null if BuildUI fails to instantiate the kit. Every later use is null-guarded, so mode
    /// and Visible still change but nothing is drawn.
    /// </summary>
    private OfficialConfirmModal? _modal;

    // ---------- 内部状态机 ----------
    private enum OverlayMode
    {
        None = 0,           // 隐藏
        Reconnecting = 1,   // 网络断 · 自动重连中 · cancel=去主界面 / confirm=重新登录
        ConnectionLost = 2, // 连接丢失 · 状态降级 · 等待用户选
        Kicked = 3,         // 账号被顶号 · 禁重连 / 隐藏 CloseBtn
    }
    /// <summary>
    /// Selects which text SyncModalText renders and what the two buttons do. Kicked is sticky: the
    /// start, progress, lost and reconnected handlers all return early in it. It is left only
    /// through HideOverlay, which runs after the user acknowledges or on ReconnectFailed.
    /// </summary>
    private OverlayMode _mode = OverlayMode.None;

    /// <summary>
    /// These four strings are the overlay's text model. Handlers edit them, and SyncModalText
    /// copies them into the modal.
    /// </summary>
    private string _titleState = "网络连接中断";
    private string _statusState = "正在自动重连…";
    /// <summary>
    /// Never rendered in Kicked mode, because that branch of SyncModalText shows the kick reason
    /// line instead.
    /// </summary>
    private string _elapsedState = "已耗 0s / 120s";  // Kicked 模式下不再刷新 · 保留默认字面
    private string _kickedReason = string.Empty;  // Kicked 分支的原因文本

    // ---------- 1s tick(驱动已耗时) ----------
    private float _tickAcc;

    // ==========================================================================
    // 生命周期
    // ==========================================================================

    public override void _Ready()
    {
        // A higher Layer draws above canvas layers with lower values, so the overlay covers the
        // rest of the UI.
        Layer = 200;   // 高层级 · 断网/全局 Kicked 覆盖一切
        Visible = false;
        // Always keeps _Process running while the tree is paused, so the elapsed counter and the
        // auto-hide on reauthentication keep working.
        ProcessMode = Node.ProcessModeEnum.Always;
        // BuildUI runs before SubscribeNet so _modal exists before any network handler can fire.
        BuildUI();
        SubscribeNet();
    }

    public override void _ExitTree()
    {
        // Without this, the NetworkAutoload events would keep pointing at handlers of a freed
        // node.
        UnsubscribeNet();
        Godot.Viewport? viewport = GetViewport();
        if (viewport != null)
        {
            viewport.SizeChanged -= OnViewportSizeChanged;
        }
    }

    /// <summary>
    /// 装载 OfficialConfirmModal 蒙层。
    /// </summary>
    private void BuildUI()
    {
        // May return null. BuildUI then logs an error and skips the remaining setup, including the
        // SizeChanged hookup and the first text sync.
        _modal = OfficialSkinPresets.InstantiateKit<OfficialConfirmModal>(
            "res://client/scripts/ui/official_kit/OfficialConfirmModal.tscn",
            "DisconnectModal"
        );

        if (_modal == null)
        {
            GameLog.E("[DisconnectOverlay] OfficialConfirmModal 实例化失败");
            return;
        }

        // The button handlers decide when to hide. For example, confirm in Reconnecting keeps the
        // overlay up while ResumeReconnect runs.
        _modal.AutoHideOnAction = false;          // 业务方自接管 Cancelled/Confirmed 后决定何时 Hide
        _modal.ModalWidth = 468f;
        _modal.ModalHeight = 256f;
        _modal.CancelCaption = "去主界面";
        _modal.ConfirmCaption = "重新登录";
        _modal.Cancelled += OnModalCancelled;
        _modal.Confirmed += OnModalConfirmed;

        // As a child of this CanvasLayer, the modal draws at Layer 200 and shows or hides with
        // this layer's Visible.
        AddChild(_modal);

        // 关闭 X 强制隐藏(断网重连 UI 契约禁关闭按钮)
        Control? closeBtn = _modal.GetNodeOrNull<Control>("CloseBtn");
        if (closeBtn != null)
        {
            closeBtn.Visible = false;
        }

        // ---------- 动态 viewport 跟随 ----------
        Viewport? viewport = GetViewport();
        if (viewport != null)
        {
            // Paired with the removal in _ExitTree.
            viewport.SizeChanged += OnViewportSizeChanged;
        }

        // ---------- 初次状态同步 ----------
        SyncModalText();
    }

    // ---------- viewport resize 回调(复用 _modal.RefreshModal()) ----------
    private void OnViewportSizeChanged()
    {
        // CanvasLayer 没 Visible 时跳过
        if (!Visible) return;
        // Re-lays out the modal for the new viewport size. It is skipped while hidden because
        // every show path calls RefreshModal itself.
        _modal?.RefreshModal();
    }


    // ---------- 订阅 NetworkAutoload 信号 ----------

    private void SubscribeNet()
    {
        // If the singleton is missing at _Ready, nothing subscribes. Nothing retries later, so the
        // overlay can then never open.
        NetworkAutoload? net = NetworkAutoload.Instance;
        if (net == null)
        {
            GameLog.E("[DisconnectOverlay] NetworkAutoload.Instance null · 跳订阅");
            return;
        }
        net.ReconnectStarted += OnReconnectStarted;
        net.ReconnectProgress += OnReconnectProgress;
        net.ConnectionLost += OnConnectionLost;
        // Both success events share one handler. Whichever arrives second finds Visible false and
        // only resets the mode to None again.
        net.ReconnectAuthenticated += OnReconnected;
        net.Reconnected += OnReconnected;
        net.ReconnectCancelled += OnReconnectCancelled;
        net.ReconnectFailed += OnReconnectFailed;
        // OnKicked has no mode guard, so a kick overrides any state, including an earlier Kicked.
        net.Kicked += OnKicked;                            // 全局 Kicked 弹窗
        GameLog.D("[DisconnectOverlay] 订阅 ReconnectStarted / Progress / ConnectionLost / ReconnectAuthenticated / Reconnected / ReconnectCancelled / ReconnectFailed / Kicked OK");
    }

    private void UnsubscribeNet()
    {
        NetworkAutoload? net = NetworkAutoload.Instance;
        if (net == null) return;
        net.ReconnectStarted -= OnReconnectStarted;
        net.ReconnectProgress -= OnReconnectProgress;
        net.ConnectionLost -= OnConnectionLost;
        net.ReconnectAuthenticated -= OnReconnected;
        net.Reconnected -= OnReconnected;
        net.ReconnectCancelled -= OnReconnectCancelled;
        net.ReconnectFailed -= OnReconnectFailed;
        net.Kicked -= OnKicked;
    }

    // ==========================================================================
    // 1s tick(驱动 已耗{N}s/{预算}s 刷新)
    // ==========================================================================

    public override void _Process(double delta)
    {
        // A hidden overlay does no per-frame work.
        if (!Visible) return;
        if (_mode == OverlayMode.Kicked) return;  // 已踢下线 · 零网络操作 · 零文案刷新

        NetworkAutoload? net = NetworkAutoload.Instance;
        // Polls authentication every frame while visible, so the overlay hides even if neither
        // success event arrives.
        if (net != null && net.IsSessionAuthenticated)
        {
            // 会话已重新认证时自隐蒙层，不等域事件 Reconnected
            HideOverlay();
            return;
        }

        // Resets to 0 instead of subtracting 1, so the remainder is dropped. With 0.3s frames the
        // sum reaches 1.2 and the refresh runs every 1.2s.
        _tickAcc += (float)delta;
        if (_tickAcc < 1.0f) return;  // 每 1.0s 刷一次已耗字符串
        _tickAcc = 0;

        UpdateElapsedLabel();
    }

    private void UpdateElapsedLabel()
    {
        if (_mode == OverlayMode.Kicked) return;  // 防御：Kicked 文案固定不覆写

        NetworkAutoload? net = NetworkAutoload.Instance;
        if (net == null) return;

        // In ConnectionLost, or whenever NetworkAutoload is not reconnecting, the counter line is
        // replaced by a waiting message.
        if (!net.IsReconnecting)
        {
            _elapsedState = "等待用户操作…";
        }
        else
        {
            // Floor, then clamp at zero. For example, 12.7s renders as "已耗 12s", and a negative
            // value renders as 0s.
            int elapsedSec = Math.Max(0, (int)System.Math.Floor(net.ReconnectElapsedSeconds));
            // The budget is truncated to whole seconds for display.
            int budget = (int)net.ReconnectTimeoutSecondsConst;
            _elapsedState = $"已耗 {elapsedSec}s / {budget}s";
        }
        // Every counter refresh rewrites the whole message, not just the elapsed line.
        SyncModalText();
    }

    // ==========================================================================
    // 文案同步（蒙层标题 + 三态文案）
    // ==========================================================================

    private void SyncModalText()
    {
        if (_modal == null) return;

        // 用 OfficialKit 蒙层 MessageBody 装载文案。CloseBtn 始终隐藏（断网重连 UI 契约）
        if (_mode == OverlayMode.Kicked)
        {
            // The Kicked message has three paragraphs joined by the kit's "#r#r" markup: status, a
            // colored reason line, and the fixed kicked hint.
            string kickReasonLine = OfficialSkinPresets.WrapColor(0xA65200, "原因：" + _kickedReason, "#n");
            string kickHintLine = OfficialSkinPresets.WrapColor(0x202336, KickedHintLineText, "#n");
            // Only the confirm button remains. In Kicked mode, both buttons route to
            // CompleteKickedReturnToLogin anyway.
            _modal.ShowCancelButton = false;
            _modal.ConfirmCaption = "返回登录";
            _modal.TitleText = _titleState;
            _modal.MessageMarkup =
                $"{_statusState}" +
                "#r#r" + kickReasonLine +
                "#r#r" + kickHintLine;
        }
        else
        {
            string elapsedLine = OfficialSkinPresets.WrapColor(0xA65200, _elapsedState, "#n");
            string hintLine = OfficialSkinPresets.WrapColor(0x202336, HintLineText, "#n");
            // Restores the cancel button and both captions that the Kicked branch changed. Any
            // later non-Kicked sync must undo that branch.
            _modal.ShowCancelButton = true;
            _modal.CancelCaption = "去主界面";
            _modal.ConfirmCaption = "重新登录";
            _modal.TitleText = _titleState;
            _modal.MessageMarkup =
                $"{_statusState}" +
                "#r#r" + elapsedLine +
                "#r#r" + hintLine;
        }
        // The close button is hidden again on every sync, not only once in BuildUI.
        Control? closeBtn = _modal.GetNodeOrNull<Control>("CloseBtn");
        if (closeBtn != null)
        {
            closeBtn.Visible = false;
        }
    }

    // ==========================================================================
    // 信号处理（OfficialConfirmModal：set Visible + SyncModalText）
    // ==========================================================================

    private void OnReconnectStarted()
    {
        if (_mode == OverlayMode.Kicked) return;  // 禁止将已在 Kicked 态的蒙层重置回断连文案

        _mode = OverlayMode.Reconnecting;
        _titleState = "网络连接中断";
        _statusState = "正在自动重连…";
        // 1.0 passes the one-second check on the very next _Process frame, so the counter
        // refreshes immediately.
        _tickAcc = 1.0f;  // 强制下 tick 立即刷一次
        Visible = true;   // 显示蒙层

        // UpdateElapsedLabel ends in SyncModalText, so the title and status set above render now.
        // That happens only when NetworkAutoload.Instance is non-null.
        UpdateElapsedLabel();
        _modal?.RefreshModal();

        // 关闭 X 强制隐藏(断网重连 UI 契约禁关闭按钮)
        Control? closeBtn = _modal?.GetNodeOrNull<Control>("CloseBtn");
        if (closeBtn != null)
        {
            closeBtn.Visible = false;
        }

        GameLog.D("[DisconnectOverlay] 显示蒙层 · OfficialConfirmModal 2 按钮始终可见 · 1s timer 刷已耗");
    }

    private void OnReconnectProgress(string text)
    {
        if (_mode == OverlayMode.Kicked) return;  // 防御：Kicked 文案固定不覆写
        // A null progress text becomes an empty status line.
        _statusState = text ?? "";
        SyncModalText();
    }

    private void OnConnectionLost()
    {
        if (_mode == OverlayMode.Kicked) return;  // 已 Kicked 态的蒙层禁被降级覆写

        // Keeps both buttons with the same handlers as Reconnecting. Only the title and status
        // change, and the counter line shows the waiting text once reconnection stops.
        _mode = OverlayMode.ConnectionLost;
        _titleState = "已断线";
        _statusState = "服务器连接长时间无法恢复，请选择操作：";
        Visible = true;
        SyncModalText();
        _modal?.RefreshModal();

        // 关闭 X 强制隐藏(断网重连 UI 契约禁关闭按钮)
        Control? closeBtn = _modal?.GetNodeOrNull<Control>("CloseBtn");
        if (closeBtn != null)
        {
            closeBtn.Visible = false;
        }
        GameLog.D("[DisconnectOverlay] 升级 ConnectionLost(2 按钮已显)");
    }

    // ==========================================================================
    // 全局 Kicked 弹窗 · 禁重连
    // ==========================================================================

    private void OnKicked(string reason)
    {
        _mode = OverlayMode.Kicked;
        // A blank or whitespace reason falls back to the title text. Otherwise it is trimmed, so "
        // dup  " becomes "dup".
        _kickedReason = string.IsNullOrWhiteSpace(reason) ? "账号在另一处登录" : reason.Trim();
        _titleState = "账号在另一处登录";
        _statusState = "本端已下线，请重新登录。";
        Visible = true;

        SyncModalText();
        _modal?.RefreshModal();

        Control? closeBtn = _modal?.GetNodeOrNull<Control>("CloseBtn");
        if (closeBtn != null)
        {
            closeBtn.Visible = false;
        }

        GameLog.W("[DisconnectOverlay] 全局 Kicked 弹窗已显示（OfficialConfirmModal）· reason=" + _kickedReason);
    }

    private void OnReconnected()
    {
        if (_mode == OverlayMode.Kicked) return;  // Kicked 态蒙层不随重连隐藏

        HideOverlay();
    }

    private void OnReconnectCancelled()
    {
        // Cancellation hides only an auto-reconnect overlay. A ConnectionLost overlay stays until
        // the user picks a button.
        if (_mode != OverlayMode.Reconnecting) return;
        HideOverlay();
    }

    // ==========================================================================
    // 退场 + 双按钮处理
    // ==========================================================================

    private void HideOverlay()
    {
        // The mode is reset even when already hidden, so any HideOverlay call clears Kicked and
        // ConnectionLost.
        _mode = OverlayMode.None;

        if (!Visible) return;

        Visible = false;
        GameLog.D("[DisconnectOverlay] 隐藏蒙层");
    }

    private void OnModalConfirmed()
    {
        // In Kicked mode the buttons do not retry. They acknowledge the kick and leave.
        if (_mode == OverlayMode.Kicked)
        {
            CompleteKickedReturnToLogin();
            return;
        }
        OnManualRetry();
    }

    private void OnModalCancelled()
    {
        // Cancel in Kicked mode takes the same acknowledge path as confirm, which avoids the
        // Disconnect in OnExitToLogin.
        if (_mode == OverlayMode.Kicked)
        {
            CompleteKickedReturnToLogin();
            return;
        }
        OnExitToLogin();
    }

    // ---------- confirm → 重新登录（立即重连） ----------

    private void OnManualRetry()
    {
        GameLog.D("[DisconnectOverlay] 用户点击 · 重新登录(立即重连 · 3s 冷却内静默)");

        // The overlay stays visible because AutoHideOnAction is false. _Process or a success event
        // hides it once the session reauthenticates.
        _mode = OverlayMode.Reconnecting;
        _titleState = "网络连接中断";
        _statusState = "用户手动恢复重连…";
        SyncModalText();

        // If the instance is null, the text changes but no reconnect is requested.
        NetworkAutoload.Instance?.ResumeReconnect();
    }

    // ---------- cancel → 去主界面 ----------

    private void OnExitToLogin()
    {
        GameLog.D("[DisconnectOverlay] 用户点击 · 去主界面 → LoginScene");
        // Hides first so the mode is None before the scene is torn down.
        HideOverlay();
        CleanupWorldAndReturnToLogin("exit_to_login");
    }

    // ---------- ReconnectFailed 兜底 · 自动跳 LoginScene ----------

    private void OnReconnectFailed(string reason)
    {
        // Runs in every mode, Kicked included, so a failed reconnect also hides the overlay and
        // disconnects.
        GameLog.D($"[DisconnectOverlay] ReconnectFailed · reason={reason} · 自动跳 LoginScene");
        HideOverlay();
        CleanupWorldAndReturnToLogin("reconnect_failed");
    }

    // ==========================================================================
    // Kicked 弹窗「返回登录」（服务端已断 · 禁 goodbye · 本地退到 Login）
    // ==========================================================================

    private void CompleteKickedReturnToLogin()
    {
        string reason = _kickedReason;
        GameLog.I("[DisconnectOverlay] 确认全局 Kicked 弹窗 · reason=" + reason + " → 清理战层与 HUD 并返回 LoginScene");
        // Lets NetworkAutoload know the kick dialog was acknowledged before local teardown starts.
        NetworkAutoload.Instance?.AcknowledgeKickedModal();
        HideOverlay();
        // Runs the same teardown as CleanupWorldAndReturnToLogin but omits the Disconnect call.
        SceneManager.Instance?.CleanupStaleBattleOnReconnect(true, false, true, 0L);
        // 顶号兜底清理战斗/地图气泡
        BubbleManager.Instance?.ClearAllBattleBubbles();
        BubbleManager.Instance?.ClearAllMapBubbles();
        UIManager.Instance?.TeardownHUD();
        ClientStore.Instance?.Clear();

        // 当前已在 LoginScene 时由其处理确认，否则切换到 LoginScene
        LoginScene? loginScene = GetTree().CurrentScene as LoginScene;
        // The IsInstanceValid check keeps a freed scene object from being called.
        if (loginScene != null && GodotObject.IsInstanceValid(loginScene))
        {
            // Passes the captured kick reason so the already-loaded LoginScene handles the
            // acknowledgement instead of being reloaded.
            loginScene.OnGlobalKickedAcknowledged(reason);
        }
        else
        {
            GetTree().ChangeSceneToFile(LoginScenePath);
        }
    }

    // ---------- 退 LoginScene 同一组缓存清理 + 断开连接 ----------
    private void CleanupWorldAndReturnToLogin(string reason)
    {
        // Local state is cleared before Disconnect and the scene change, so LoginScene starts
        // without leftover battle state, bubbles, HUD or cached client data.
        SceneManager.Instance?.CleanupStaleBattleOnReconnect(true, false, true, 0L);
        // 退登兜底清理战斗/地图气泡
        BubbleManager.Instance?.ClearAllBattleBubbles();
        BubbleManager.Instance?.ClearAllMapBubbles();
        UIManager.Instance?.TeardownHUD();
        ClientStore.Instance?.Clear();
        // The reason string passed here is either "exit_to_login" or "reconnect_failed", depending
        // on the caller.
        NetworkAutoload.Instance?.Disconnect(1000, reason);
        GetTree().ChangeSceneToFile(LoginScenePath);
    }
}
