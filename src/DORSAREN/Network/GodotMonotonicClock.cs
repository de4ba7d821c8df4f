using Godot;

namespace DORSAREN.Network;

/// <summary>
/// <see cref="IMonotonicClock"/> 的生产实现，委托 Godot Time.GetTicksMsec()（毫秒单调时钟）。
/// 无内部状态，单例即可。
/// </summary>
public sealed class GodotMonotonicClock : IMonotonicClock
{
    public static GodotMonotonicClock Instance { get; } = new();
    /// <summary>
    /// The tick count is unsigned and converted to long; it counts from engine start, so values are
    /// only comparable within one run.
    /// </summary>
    public long NowMs() => (long)Time.GetTicksMsec();
}
