/*
 * Presentation timing is described as a tree of immutable records: Sequence and Parallel nest
 * children, Invoke wraps an async step, and marker and frame-wait nodes express synchronization
 * points.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 官方表现一阶段共享的执行算子。
/// 声明算子负责组合时序，全部交给同一调度器执行。
/// </summary>
public abstract record OfficialPresentationOperation
{
    /// <summary>
    /// The base record holds no state, so this copy constructor used by `with` has nothing to copy.
    /// </summary>
    protected OfficialPresentationOperation(OfficialPresentationOperation original)
    {
    }

    protected OfficialPresentationOperation()
    {
    }

    public sealed record Sequence(IReadOnlyList<OfficialPresentationOperation> Children) : OfficialPresentationOperation;

    public sealed record Parallel(IReadOnlyList<OfficialPresentationOperation> Children) : OfficialPresentationOperation;

    /// <summary>
    /// Run receives the scheduler's Execution and returns the Task for the step.
    /// </summary>
    public sealed record Invoke(
        string Name,
        Func<OfficialPresentationScheduler.Execution, Task> Run) : OfficialPresentationOperation;

    public sealed record WaitMarker(string Key) : OfficialPresentationOperation;

    public sealed record SignalMarker(string Key) : OfficialPresentationOperation;

    public sealed record WaitFrames(int Frames, int AxisFps) : OfficialPresentationOperation;
}
