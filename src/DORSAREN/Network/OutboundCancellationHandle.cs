/*
 * Tracks one outbound message up to its wire outcome. The delivery state moves once, by
 * compare-and-swap, from Pending to SentOnWire or DroppedBeforeSend, and the registered callback
 * is swapped to null in the same step, so it is handed out at most once. Separately, a
 * lock-guarded send claim lets only one sender begin, and is refused once cancelled, past the
 * deadline or resolved. The notify methods combine resolving the state with invoking the callback.
 */
using System;
using System.Threading;

namespace DORSAREN.Network
{
    /// <summary>出站消息的取消句柄，并记录其送达状态（待发、已上线路、发送前丢弃）。</summary>
    public sealed class OutboundCancellationHandle
    {
        private readonly object _cancelGate = new object();
        /// <summary>
        /// Volatile so IsCancelled can be read without the lock; Cancel does not change the
        /// delivery state.
        /// </summary>
        private volatile bool _cancelled;
        private bool _sendClaimed;
        /// <summary>
        /// Holds an OutboundWireDeliveryState as int so Interlocked can switch it.
        /// </summary>
        private int _deliveryState;
        private long _sentOnWireMonoMs;
        private Action<OutboundWireDeliveryState, long> _onWireDeliveryResolved;

        public bool IsCancelled => _cancelled;

        public OutboundWireDeliveryState DeliveryState =>
            (OutboundWireDeliveryState)Volatile.Read(ref _deliveryState);

        public long SentOnWireMonoMs => Volatile.Read(ref _sentOnWireMonoMs);

        public OutboundCancellationHandle(Action<OutboundWireDeliveryState, long> onWireDeliveryResolved = null)
        {
            _onWireDeliveryResolved = onWireDeliveryResolved;
        }

        public void Cancel()
        {
            lock (_cancelGate)
            {
                _cancelled = true;
            }
        }

        public bool TryBeginWireSend(long deadlineMonoMs, long nowMonoMs)
        {
            lock (_cancelGate)
            {
                // A deadline of 0 or less means none; otherwise reaching it refuses, e.g. deadline
                // 1000 and now 1000 gives false.
                if (_cancelled || _sendClaimed ||
                    (deadlineMonoMs > 0 && nowMonoMs >= deadlineMonoMs) ||
                    Volatile.Read(ref _deliveryState) != (int)OutboundWireDeliveryState.Pending)
                    return false;
                _sendClaimed = true;
                return true;
            }
        }

        /// <summary>
        /// Does not touch the delivery state, so a resolved handle still refuses new claims.
        /// </summary>
        public void ReleaseWireSendClaim()
        {
            lock (_cancelGate)
            {
                _sendClaimed = false;
            }
        }

        public bool TryLockSentOnWire(long sentMonoMs, out Action<OutboundWireDeliveryState, long> callbackToInvoke)
        {
            // Only the first resolution wins; a handle already sent or dropped returns false with
            // no callback.
            if (Interlocked.CompareExchange(
                    ref _deliveryState,
                    (int)OutboundWireDeliveryState.SentOnWire,
                    (int)OutboundWireDeliveryState.Pending) != (int)OutboundWireDeliveryState.Pending)
            {
                callbackToInvoke = null;
                return false;
            }

            Volatile.Write(ref _sentOnWireMonoMs, sentMonoMs);
            // Swapping to null means neither outcome can hand the callback out a second time; the
            // caller invokes it, with no lock of this class held.
            callbackToInvoke = Interlocked.Exchange(ref _onWireDeliveryResolved, null);
            return true;
        }

        public bool TryLockDroppedBeforeSend(out Action<OutboundWireDeliveryState, long> callbackToInvoke)
        {
            if (Interlocked.CompareExchange(
                    ref _deliveryState,
                    (int)OutboundWireDeliveryState.DroppedBeforeSend,
                    (int)OutboundWireDeliveryState.Pending) != (int)OutboundWireDeliveryState.Pending)
            {
                callbackToInvoke = null;
                return false;
            }

            callbackToInvoke = Interlocked.Exchange(ref _onWireDeliveryResolved, null);
            return true;
        }

        public static void InvokeDeliveryCallbackSafely(
            Action<OutboundWireDeliveryState, long> callback,
            OutboundWireDeliveryState state,
            long timestampMonoMs)
        {
            if (callback == null)
                return;
            try
            {
                callback(state, timestampMonoMs);
            }
            catch
            {
                // 业务回调异常不得改写已锁定的送达状态或阻断 socket 收发循环。
            }
        }

        public bool TryNotifySentOnWire(long sentMonoMs)
        {
            if (!TryLockSentOnWire(sentMonoMs, out var callback))
                return false;
            InvokeDeliveryCallbackSafely(callback, OutboundWireDeliveryState.SentOnWire, sentMonoMs);
            return true;
        }

        /// <summary>
        /// Reports 0 as the timestamp when the caller passes no clock value.
        /// </summary>
        public bool TryNotifyDroppedBeforeSend(long nowMonoMs = 0)
        {
            if (!TryLockDroppedBeforeSend(out var callback))
                return false;
            InvokeDeliveryCallbackSafely(callback, OutboundWireDeliveryState.DroppedBeforeSend, nowMonoMs);
            return true;
        }
    }
}
