namespace DORSAREN.Network;

/// <summary>
/// 异常断线 / 被顶号内并行引起的 DisconnectRequest 载荷（§6.6/§6.7/§10 Peer O(1) 废弃）。
/// <para>
/// <strong>目的</strong>：<c>RequestDisconnect</c> 可能在同一主帧或相邻帧里发生多次（如
/// <c>SendOpAccept</c> 链里 <c>packet=error</c> 已 queue 一次、房间框架后继代码再 queue 一次 Disconnected）。
/// 多条 close 不能是「最后写入者覆盖」语义——A 的 code 4409 不能被 B 的 4401（或队空默认 1000）顶掉，
/// 否则 GDScript <c>_should_attempt_session_rebind_after_peer_retire</c> 看到非 Kicked 会升级为
/// <c>status=2</c>（auth failed → 回登录页）而不是 <c>status=0</c>（房间连接中继续重连）。
/// </para>
/// 事实来源：<c>docs/token-management.md §6.7</c>。
/// </summary>
public readonly record struct PeerRetireRequest(
    long RetiredUpToGen,
    int CloseCode,
    string Reason,
    bool NotifyDisconnected,
    bool IsClientInitiatedClose,
    PeerRetireKind Kind = PeerRetireKind.ExternalTakeover);
