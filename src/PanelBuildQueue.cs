using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

/// <summary>Runs queued build steps in order within a per-frame time budget.  Steps added while a step
/// runs are executed right after it, ahead of later work.</summary>
public partial class PanelBuildQueue : Node
{
    public static PanelBuildQueue? Current { get; private set; }
    private readonly LinkedList<Action> pending = new();
    private readonly TaskCompletionSource completion = new();
    private List<Action>? children;
    private int frames;
    private double maxSlice;
    public const double FrameBudgetMs = 3;

    public Task Completion => completion.Task;

    public void Add(Action step)
    {
        // After completion there is no frame loop left to drain the queue, so the step runs at
        // once.
        if (completion.Task.IsCompletedSuccessfully) { step(); return; }
        // A nested Add belongs to the currently running parent and stays ahead of later work.
        if (children != null) children.Add(step); else pending.AddLast(step);
    }

    public override void _Process(double delta)
    {
        var slice = Stopwatch.StartNew();
        try
        {
            // The first frame only counts, so work starts on the frame after the node enters
            // processing.
            if (frames++ == 0) return; // one quiet frame before the first step
            // The budget is checked only between steps, so one long step can overrun the 3 ms
            // slice.
            while (pending.First != null && slice.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                var step = pending.First.Value;
                pending.RemoveFirst();
                // Steps added during this step are collected here, then pushed to the front in
                // reverse so they run next in their added order.
                children = [];
                Current = this;
                try { step(); }
                finally { Current = null; }
                for (int i = children.Count - 1; i >= 0; i--) pending.AddFirst(children[i]);
                children = null;
            }
            maxSlice = Math.Max(maxSlice, slice.Elapsed.TotalMilliseconds);
            if (pending.Count > 0) return;
            SetProcess(false);
            GameLog.I($"[PanelBuildQueue] frames={frames} max_slice_ms={maxSlice:F1} budget_ms={FrameBudgetMs}");
            completion.SetResult();
        }
        catch (Exception ex)
        {
            SetProcess(false);
            children = null;
            pending.Clear();
            completion.SetException(ex);
            GameLog.E("[PanelBuildQueue] " + ex);
        }
    }

    public override void _ExitTree()
    {
        // Leaving the tree before finishing cancels waiters instead of leaving them pending
        // forever.
        if (!completion.Task.IsCompleted) completion.SetCanceled();
    }
}
