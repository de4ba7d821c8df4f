/*
 * Gives monotonic milliseconds from Stopwatch timestamps, shared through one static instance.
 */
using System.Diagnostics;

namespace DORSAREN.Network;

/// <summary>系统时钟无关的 Stopwatch 实现；进程内各 <see cref="NetworkManager"/> 复用同一单例。</summary>
public sealed class StopwatchMonotonicClock : IMonotonicClock
{
    public static StopwatchMonotonicClock Instance { get; } = new StopwatchMonotonicClock();

    /// <summary>
    /// Ticks times (1000 / Frequency); at 10,000,000 ticks per second, one tick equals 0.0001 ms.
    /// </summary>
    public long NowMs() => (long)(Stopwatch.GetTimestamp() * TicksToMs);

    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    public StopwatchMonotonicClock()
    {
    }
}
