/*
 * Gives a millisecond reading only for ordering and interval checks within one process.
 */
namespace DORSAREN.Network;

/// <summary>单调毫秒时钟；只用于同一进程内的先后与间隔比较。</summary>
public interface IMonotonicClock
{
    long NowMs();
}
