/*
 * Holds the kicked, pending-acknowledgement and auto-reconnect suppression flags behind one lock.
 * A kick sets all three, while a manual disconnect or a reconnect timeout sets only suppression.
 * Kicked and suppression are cleared only in OnNewConnectStarted, and only after
 * OnKickedAcknowledged has cleared the pending modal.
 */
namespace DORSAREN.Network;

/// <summary>
/// 全局顶号状态：收到 kicked 后阻止自动重连，直到玩家确认弹窗并发起新连接。
/// </summary>
public sealed class GlobalKickedCoordinator
{
    private const string DefaultKickedReason = "账号在另一处登录";

    private readonly object _gate = new();
    private string _lastKickedReason;

    public bool IsKickedActive { get; private set; }
    /// <summary>顶号弹窗尚未被玩家确认。</summary>
    public bool PendingModalAck { get; private set; }
    /// <summary>顶号、主动断开或重连超时后不再自动重连，直到下一次新连接。</summary>
    public bool SuppressAutoReconnect { get; private set; }

    /// <summary>进入顶号状态并返回给 UI 的原因文本（空原因用默认文本）。</summary>
    public string OnKickedReceived(string reason)
    {
        // A null or blank reason gives the default text; any other reason is trimmed.
        string text = string.IsNullOrWhiteSpace(reason) ? DefaultKickedReason : reason.Trim();
        lock (_gate)
        {
            IsKickedActive = true;
            PendingModalAck = true;
            SuppressAutoReconnect = true;
            _lastKickedReason = text;
        }
        return text;
    }

    public void OnKickedAcknowledged()
    {
        lock (_gate) PendingModalAck = false;
    }

    /// <summary>新连接开始：弹窗已确认时才解除顶号状态。</summary>
    public void OnNewConnectStarted()
    {
        lock (_gate)
        {
            // Until the modal is acknowledged, a new connect leaves the kicked and suppression
            // flags set.
            if (PendingModalAck) return;
            IsKickedActive = false;
            SuppressAutoReconnect = false;
        }
    }

    public void OnManualDisconnect()
    {
        lock (_gate) SuppressAutoReconnect = true;
    }

    public void OnReconnectTimedOut()
    {
        lock (_gate) SuppressAutoReconnect = true;
    }

    public bool ShouldStartAutoReconnect(bool isLoggedIn, bool hasActiveReconnectLoop)
    {
        // Every condition must hold, so after a manual disconnect this returns false even when
        // logged in with no loop running.
        lock (_gate)
            return isLoggedIn && !hasActiveReconnectLoop && !IsKickedActive && !SuppressAutoReconnect;
    }

    /// <summary>读取并清除最近一次顶号原因。</summary>
    public string ConsumeLastKickedReason()
    {
        lock (_gate)
        {
            // A second call returns null until another kick stores a reason.
            string reason = _lastKickedReason;
            _lastKickedReason = null;
            return reason;
        }
    }
}
