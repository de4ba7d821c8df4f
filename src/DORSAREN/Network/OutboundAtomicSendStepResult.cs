using System;

namespace DORSAREN.Network
{
    /// <summary>
    /// 单步原子发送结果：出填 Outcome、出线/剔除 mono 步锁时间戳、
    /// 需在锁外派发的状态回调（避免用户回调穿插队列锁）。
    /// AlreadyDequeued=true 表示原子锁内已完成等效出队，调用方不得再次 dequeue。
    /// </summary>
    public readonly record struct OutboundAtomicSendStepResult(
        OutboundSendOutcome Outcome,
        long ActionMonoMs,
        Action<OutboundWireDeliveryState, long> PendingCallback,
        bool AlreadyDequeued = false
    );
}
