namespace DORSAREN.Network;

/// <summary>
/// 权限版本倒流防护：decisions / edge-notes 跨通道或热重连乱序时，只允许 (ConnGen, RxSeq) 单调非递减的快照落盘；
/// 同 ConnGen 的更小 RxSeq 为重放/乱序迟到包，必须丢弃，不得穿透 gate 写脏本地缓存。
/// 任意可见副作用（写盘 / 淘汰 / 版本门限 / 激活）都仅当 <see cref="TryAccept"/> 返回 true 后执行。
/// </summary>
public sealed class AccountPermissionVersionGate
{
    private readonly object _gate = new();
    private long _lastConnGen;
    private long _lastRxSeq;

    /// <summary>
    /// 请求接收。Sentinel-0 与正数会话独立比较，不产生跨 sessionless / bound 会话的相对比较（设计 §4.3）。
    /// </summary>
    public bool TryAccept(long connGen, long rxSeq)
    {
        lock (_gate)
        {
            // Non-positive values skip the check and leave the stored high-water mark unchanged.
            if (connGen <= 0 || rxSeq <= 0)
                return true; // 预留默认分配器保证 >0，防御性朝后兼容放行
            if (connGen < _lastConnGen)
                return false;
            // Equal sequence numbers in one generation are treated as a replay and rejected.
            if (connGen == _lastConnGen && rxSeq <= _lastRxSeq)
                return false;
            _lastConnGen = connGen;
            _lastRxSeq = rxSeq;
            return true;
        }
    }

    /// <summary>账号绑定隔阂清空（DestroyAccount 后）。</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _lastConnGen = 0;
            _lastRxSeq = 0;
        }
    }

    /// <summary>
    /// 仅当当前高水位仍属于 <paramref name="maxConnGen"/> 及更早的会话时清空，避免误清更新会话。
    /// 注意：因为入队顺序 = 用户会话顺序 ⇒ 不破坏 sessionless→bound 顺序（设计 §4.3）。
    /// </summary>
    public bool TryResetIfOwnedByOrBefore(long maxConnGen)
    {
        if (maxConnGen <= 0)
            return false;
        lock (_gate)
        {
            // A mark from a newer generation is kept; one from maxConnGen or earlier is cleared so
            // the next snapshot is accepted.
            if (_lastConnGen > maxConnGen)
                return false;
            _lastConnGen = 0;
            _lastRxSeq = 0;
            return true;
        }
    }
}
