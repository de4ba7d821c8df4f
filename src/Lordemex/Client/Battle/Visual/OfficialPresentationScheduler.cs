/*
 * Runs a tree of presentation operations (sequences, parallel groups, named invocations, marker
 * waits and signals, and frame waits) as one asynchronous action on a Godot node. PlayAsync
 * validates the whole tree, then creates an Execution that holds the result context, a
 * cancellation token, named markers and a game-time clock. Execute walks the tree recursively,
 * while _Process advances the clock every frame to finish frame waits. Only one action runs at a
 * time, and Cancel, leaving the scene tree or a failing parallel child stops its pending waits.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lordemex.Client.Battle.Visual
{
    public partial class OfficialPresentationScheduler : Node
    {
        private CancellationTokenSource? _cancellation;
        private Execution? _execution;

        public async Task PlayAsync(OfficialPresentationOperation operation, OfficialResultContext? results = null)
        {
            // A second call while a run is still pending throws instead of sharing the running
            // execution's markers and clock.
            if (_execution != null) throw new InvalidOperationException("官服调度器已有未结束行动");
            // The whole tree is checked before anything plays, so a bad operation deep inside
            // fails before any visible step starts.
            Validate(operation);
            using var cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            var execution = new Execution(results, cancellation.Token);
            // Invoked operations can run further subtrees through this delegate, and those
            // subtrees share the same token, markers and clock.
            execution.RunOperation = child => Execute(child, execution);
            _execution = execution;
            GameLog.I($"[OfficialScheduler.START] stream={results?.StreamId} explicit_context={results?.HasExplicitContext}");
            try
            {
                await Execute(operation, execution);
                // A run that was cancelled while an operation ignored the token can return
                // normally, so this check keeps it from being logged as finished.
                execution.Token.ThrowIfCancellationRequested();
                GameLog.I("[OfficialScheduler.DONE] all_operations_finished=true");
            }
            finally
            {
                // Cancelling before the state is cleared ends any marker or frame wait still
                // pending on this execution, so none of them stays pending.
                cancellation.Cancel();
                _execution = null;
                _cancellation = null;
            }
        }

        private async Task Execute(OfficialPresentationOperation operation, Execution execution)
        {
            var token = execution.Token;
            // Because this check runs at every node, no further operation in a sequence starts
            // after a cancel.
            token.ThrowIfCancellationRequested();
            switch (operation)
            {
                case OfficialPresentationOperation.Sequence sequence:
                    foreach (var child in sequence.Children) await Execute(child, execution);
                    break;
                case OfficialPresentationOperation.Parallel parallel:
                    // All children start together, and WhenAll finishes only when each child has
                    // finished.
                    await Task.WhenAll(parallel.Children.Select(child => ExecuteParallelChild(child, execution)));
                    break;
                case OfficialPresentationOperation.Invoke invoke:
                    GameLog.I($"[OfficialScheduler.OP] name={invoke.Name}");
                    await invoke.Run(execution);
                    break;
                case OfficialPresentationOperation.WaitMarker wait:
                    // If the matching signal already fired, the marker is already complete and
                    // this returns at once.
                    await execution.Wait(wait.Key);
                    break;
                case OfficialPresentationOperation.SignalMarker signal:
                    execution.Signal(signal.Key);
                    break;
                case OfficialPresentationOperation.WaitFrames wait:
                    await execution.WaitFrames(wait.Frames, wait.AxisFps);
                    break;
            }
        }

        private async Task ExecuteParallelChild(OfficialPresentationOperation operation, Execution execution)
        {
            // Cancelling the shared source makes sibling children stuck on waits end too, and the
            // original error is rethrown.
            try { await Execute(operation, execution); }
            catch { _cancellation?.Cancel(); throw; }
        }

        private static void Validate(OfficialPresentationOperation operation)
        {
            switch (operation)
            {
                case OfficialPresentationOperation.Sequence sequence:
                    foreach (var child in sequence.Children) Validate(child);
                    break;
                case OfficialPresentationOperation.Parallel parallel:
                    foreach (var child in parallel.Children) Validate(child);
                    break;
                // A null or empty name or key fails these patterns and falls through to the
                // exception below.
                case OfficialPresentationOperation.Invoke { Name.Length: > 0 }:
                case OfficialPresentationOperation.WaitMarker { Key.Length: > 0 }:
                case OfficialPresentationOperation.SignalMarker { Key.Length: > 0 }:
                // Zero frames is allowed and costs no wait. AxisFps must be positive because
                // WaitFrames divides by it.
                case OfficialPresentationOperation.WaitFrames wait when wait.Frames >= 0 && wait.AxisFps > 0:
                    break;
                default:
                    throw new NotSupportedException($"官服调度操作无效或未注册：{operation.GetType().Name}");
            }
        }

        public void Cancel() => _cancellation?.Cancel();
        /// <summary>
        /// Time is scaled by the global speed. For example, a delta of 1/60 s at speed 2 advances
        /// the clock by 1/30 s.
        /// </summary>
        public override void _Process(double delta) => _execution?.Advance(delta * BattleScene.全局速度倍率);
        public override void _ExitTree() { Cancel(); base._ExitTree(); }

        public sealed class Execution
        {
            internal Execution(OfficialResultContext? results, CancellationToken token)
            {
                Results = results;
                Token = token;
            }

            public OfficialResultContext? Results { get; }
            public CancellationToken Token { get; }
            /// <summary>
            /// Each marker is created by whichever of Signal or Wait asks first. It completes once,
            /// so repeated signals have no effect.
            /// </summary>
            private readonly Dictionary<string, TaskCompletionSource<bool>> _markers = [];
            private readonly List<FrameWait> _frameWaits = [];
            /// <summary>
            /// Seconds of scaled time since this execution started. Only Advance moves it forward.
            /// </summary>
            private double _time;
            private sealed record FrameWait(double EndTime, TaskCompletionSource<bool> Completion);

            public void Signal(string key) { GetMarker(key).TrySetResult(true); GameLog.I($"[OfficialScheduler.MARKER] key={key}"); }
            /// <summary>
            /// When the token cancels, the wait ends with a cancellation exception, while the
            /// marker itself stays incomplete.
            /// </summary>
            public Task Wait(string key) => GetMarker(key).Task.WaitAsync(Token);
            internal Func<OfficialPresentationOperation, Task>? RunOperation { get; set; }
            private TaskCompletionSource<bool> GetMarker(string key)
            { if (!_markers.TryGetValue(key, out var completion)) _markers.Add(key, completion = new()); return completion; }
            internal Task WaitFrames(int frames, int fps)
            {
                if (frames == 0) return Task.CompletedTask;
                var completion = new TaskCompletionSource<bool>();
                // For example, 12 frames at 24 fps with _time 3.0 ends at 3.5 and completes on the
                // first Advance that reaches 3.5.
                _frameWaits.Add(new FrameWait(_time + (double)frames / fps, completion));
                return completion.Task.WaitAsync(Token);
            }
            internal void Advance(double delta)
            {
                _time += delta;
                // Due waits are copied out and removed before any is completed, so the list is not
                // changed while the filter enumerates it.
                var due = _frameWaits.Where(wait => wait.EndTime <= _time).ToArray();
                foreach (var wait in due) _frameWaits.Remove(wait);
                foreach (var wait in due) wait.Completion.TrySetResult(true);
            }
        }
    }
}
