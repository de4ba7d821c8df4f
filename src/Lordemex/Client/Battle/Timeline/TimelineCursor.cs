/*
 * Walks a timeline's ops in list order, firing each one once when elapsed time reaches its tick.
 */
using System;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public sealed class TimelineCursor
{
    private readonly ActionTimeline _timeline;
    private int _next;

    public int Tick { get; private set; }
    public bool Completed => Tick >= _timeline.Duration && _next == _timeline.Ops.Count;

    public TimelineCursor(ActionTimeline timeline)=>_timeline=timeline;
    public void Advance(double elapsedSeconds,Action<TimelineOp> execute)
    {
        // Tick comes from total elapsed time, so 0.5 s at 30 ticks per second gives 15; the loop
        // stops at the first op later than Tick.
        Tick=(int)Math.Floor(elapsedSeconds*_timeline.TickRate);
        while(_next<_timeline.Ops.Count&&_timeline.Ops[_next].T<=Tick)execute(_timeline.Ops[_next++]);
    }
}
