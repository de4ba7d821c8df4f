/*
 * Plays battle timeline steps described by JSON, all on one battle clock that each Godot frame
 * advances by the scaled delta. Play dispatches on "kind" and starts cast, clip and hit steps
 * without waiting for them. Each step registers named lifecycle entries on the caster and
 * unregisters them at marker frames or when it ends. The clock orders waits and frame sampling by
 * time and then by registration order, and runs the callbacks synchronously inside Advance. A
 * failure is stored, every open entry is finished, and the next Play rethrows it; leaving the tree
 * cancels everything and frees sprites, entries and actors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Net;
using Godot;

namespace Lordemex.Client.Battle.Visual;

// 官服时间轴固定公式的原图播放器。它不生成帧、不平均时间，也不计算战斗结果。
public partial class OfficialTimelinePlayer : Node
{
    /// <summary>
    /// Shared by every running step, so their frames interleave in a single time order.
    /// </summary>
    private readonly OfficialBattleClock _clock = new();
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Keyed by UnitNumber. Entries are created lazily by Actor and reused by later steps until
    /// ReleaseActors or exit.
    /// </summary>
    private readonly Dictionary<int, OfficialActorPlayback> _actors = new();
    /// <summary>
    /// Lifecycle entries that are registered but not yet finished, kept so they can all be closed
    /// on failure or exit.
    /// </summary>
    private readonly List<(BattleUnitEntity Owner, string Id)> _gates = new();
    private readonly List<Sprite2D> _sprites = new();
    /// <summary>
    /// Never cleared: once it is set, every later Play throws.
    /// </summary>
    private Exception? _failure;
    /// <summary>
    /// 0 means not loaded yet. The first Actor call sets it and it is kept for the node's lifetime,
    /// including the fallback of 30.
    /// </summary>
    private int _actorFps;
    public OfficialBattleField Field { get; set; } = null!;

    public void Play(JsonElement data, BattleUnitEntity caster, BattleUnitEntity[] targets)
    {
        // A stored failure surfaces here, before any new step starts.
        ThrowIfFailed();
        var kind = data.GetProperty("kind").GetString();
        GameLog.I($"[OfficialTimeline.PLAY] kind={kind} actor={caster.UnitNumber} source={data.GetProperty("source_sha256").GetString()}");
        switch (kind)
        {
            case "cast":
                // Start returns at its first await, so Play does not wait for the step to finish.
                Start(() => Cast(data, caster));
                break;
            case "clip":
                Start(() => Clip(data, caster, targets));
                break;
            case "hit":
                Start(() => Hit(data, caster, targets));
                break;
            case "impact":
                // Impact plays hit sounds synchronously and uses neither the clock nor lifecycle
                // entries.
                foreach (var target in targets)
                {
                    Actor(target).PlayHitSound();
                }

                GameLog.I($"[OfficialTimeline.IMPACT] frame={data.GetProperty("source_frame").GetInt32()} presentation_only=true damage_not_calculated=true");
                break;
            default:
                // An unknown kind throws straight out of Play, so it is not stored in _failure.
                throw new NotSupportedException($"官服时间轴原语未接入：{kind}");
        }
    }

    private OfficialActorPlayback Actor(BattleUnitEntity unit)
    {
        if (_actors.TryGetValue(unit.UnitNumber, out var existing))
        {
            return existing;
        }

        if (_actorFps == 0)
        {
            // 时间轴动作没有 axis_fps；取包内唯一挂载主机 actor 的实际采样率。
            if (RuntimeDataStore.TryReadText("official_battle/actor_rules.json", out var rulesJson)
                && !string.IsNullOrEmpty(rulesJson))
            {
                using var rules = JsonDocument.Parse(rulesJson);
                _actorFps = rules.RootElement.GetProperty("axis_fps").GetInt32();
            }
            else
            {
                // 规则文件尚未缓存时以 30 兜底。
                GameLog.W("[OfficialTimeline] actor_rules.json 尚未缓存，暂用默认 axis_fps=30");
                _actorFps = 30;
            }
        }

        // The actor is cached only after Attach and Load succeed; if either throws, the next call
        // tries again.
        var actor = OfficialActorPlayback.Attach(unit, OfficialActorDefinition.Load(unit));

        _actors.Add(unit.UnitNumber, actor);
        return actor;
    }

    private void Register(BattleUnitEntity owner, string id)
    {
        owner.Lifecycles.Register(id, null);
        _gates.Add((owner, id));
    }

    private void Finish(BattleUnitEntity owner, string id)
    {
        owner.Lifecycles.Unregister(id);
        // Removes the first equal (owner, id) pair, so duplicate registrations are removed one at
        // a time.
        _gates.Remove((owner, id));
        GameLog.I($"[OfficialTimeline.MARKER] actor={owner.UnitNumber} id={id} time={_clock.Time:F6}");
    }

    private async Task Cast(JsonElement data, BattleUnitEntity caster)
    {
        var actor = Actor(caster);
        // The cast action needs exactly one frame with attribute bit 1 set. With zero or two such
        // frames this throws before any entry is registered.
        if (actor.Definition.Actions[actor.Definition.Cast].Frames
                .Count(static frame => (frame.Attributes & 1) != 0) != 1)
        {
            throw new NotSupportedException("此官服时间轴施法动作需要单个Attr1释放标记");
        }

        var release = data.GetProperty("release").GetString()!;
        var finish = data.GetProperty("finish").GetString()!;
        // Both entries open before sampling: release closes at ReleaseFrame partway through, and
        // finish closes after CastFinished.
        Register(caster, release);
        Register(caster, finish);
        actor.BeginCast();
        // The callback runs first for frame 0 inside SampleAsync, then once per 1/fps seconds of
        // clock time until it returns true.
        await _clock.SampleAsync(_actorFps, frame =>
        {
            actor.SampleCast(frame);
            if (frame == actor.ReleaseFrame)
            {
                Finish(caster, release);
            }

            return actor.CastFinished;
        }, _cancel.Token);
        Finish(caster, finish);
    }

    private async Task Clip(JsonElement data, BattleUnitEntity caster, BattleUnitEntity[] targets)
    {
        // Maps each clip frame to an image frame index. It must have end+1 entries; for example,
        // end=11 needs 12.
        var frames = data.GetProperty("image_frames").EnumerateArray().Select(static x => x.GetInt32()).ToArray();
        var end = data.GetProperty("end").GetInt32();
        var fps = data.GetProperty("fps").GetInt32();
        // Marker keys are frame numbers written as property names; int.Parse throws on a name that
        // is not a number.
        var markers = data.GetProperty("markers").EnumerateObject().ToDictionary(
            static x => int.Parse(x.Name), static x => x.Value.GetString()!);
        var image = WasAnimCache.GetOrDecodeSkillFx(
            data.GetProperty("asset").GetString()!);
        // Checked before the sprite is created or any marker is registered, so a bad mapping
        // leaves nothing to clean up.
        if (!image.IsValid || frames.Length != end + 1
            || frames.Any(x => x < 0 || x >= image.Frames.Length))
        {
            throw new NotSupportedException("官服时间轴图像帧映射无效");
        }

        var (parent, position) = Field.Place(caster, targets);
        var sprite = new Sprite2D
        {
            Centered = false,
            ZAsRelative = false,
            ZIndex = data.GetProperty("z").GetInt32(),
        };
        parent.AddChild(sprite);
        _sprites.Add(sprite);
        foreach (var marker in markers.Values)
        {
            Register(caster, marker);
        }

        OfficialBattleSound.Play(this, data.GetProperty("sound").GetString()!);
        try
        {
            await _clock.SampleAsync(fps, frame =>
            {
                var index = frames[frame];
                var meta = image.Frames[index];
                sprite.Texture = image.Textures[index];
                // Shifts the sprite by the frame's X and Y offsets so that each image lines up
                // relative to the placed position.
                sprite.Position = position - new Vector2(meta.X, meta.Y);
                if (frame == end)
                {
                    // The last frame hides the sprite, and returning true below ends the sampling.
                    sprite.Visible = false;
                }

                if (markers.TryGetValue(frame, out var marker))
                {
                    Finish(caster, marker);
                }

                return frame == end;
            }, _cancel.Token);
        }
        finally
        {
            // 正常结束、取消或失败都必须释放本句柄。
            sprite.QueueFree();
            _sprites.Remove(sprite);
        }
    }

    private async Task Hit(JsonElement data, BattleUnitEntity caster, BattleUnitEntity[] targets)
    {
        var finish = data.GetProperty("finish").GetString()!;
        var hold = data.GetProperty("hold").GetInt32();
        // Targets that have no actor yet are attached here, which can load the axis fps.
        var actors = targets.Select(Actor).ToArray();
        Register(caster, finish);
        foreach (var actor in actors)
        {
            actor.BeginHit(caster.Position, hold);
        }

        // With no targets, All is true at frame 0, so the step finishes immediately.
        await _clock.SampleAsync(_actorFps, frame =>
        {
            foreach (var actor in actors)
            {
                actor.SampleHit(frame);
            }

            return actors.All(actor => actor.HitFinished);
        }, _cancel.Token);
        foreach (var actor in actors)
        {
            actor.FinishAction();
        }

        Finish(caster, finish);
    }

    /// <summary>
    /// async void means that exceptions are caught here. Cancellation is swallowed only when this
    /// node's token was cancelled; any other exception is stored as the failure.
    /// </summary>
    private async void Start(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            _failure = e;
            GameLog.E($"[OfficialTimeline.FAIL] {e}");
            // A copy is needed because Finish removes from _gates. This closes the entries of
            // every running step, not only the step that failed.
            foreach (var gate in _gates.ToArray())
            {
                Finish(gate.Owner, gate.Id);
            }
        }
    }

    public void ThrowIfFailed()
    {
        if (_failure is not null)
        {
            throw new InvalidOperationException("官服时间轴播放失败", _failure);
        }
    }

    /// <summary>
    /// Later Actor calls attach fresh playbacks.
    /// </summary>
    public void ReleaseActors()
    {
        foreach (var actor in _actors.Values)
        {
            actor.Detach();
        }

        _actors.Clear();
    }

    // 战斗时钟按全局速度倍率推进。
    public override void _Process(double delta) => _clock.Advance(delta * BattleScene.全局速度倍率);

    public override void _ExitTree()
    {
        // Cancelling first makes the steps' pending waits end with cancellation, which Start
        // swallows.
        _cancel.Cancel();
        foreach (var sprite in _sprites.ToArray())
        {
            // A sprite may already be freed by Godot.
            if (GodotObject.IsInstanceValid(sprite))
            {
                sprite.QueueFree();
            }
        }

        foreach (var gate in _gates.ToArray())
        {
            // Entries whose owner has been freed are skipped.
            if (GodotObject.IsInstanceValid(gate.Owner))
            {
                Finish(gate.Owner, gate.Id);
            }
        }
        foreach (var actor in _actors.Values)
        {
            if (GodotObject.IsInstanceValid(actor))
            {
                actor.Detach();
            }
        }
        _actors.Clear();
        _cancel.Dispose();
    }
}

// 以战斗帧时间排序唤醒等待者；同时刻按注册顺序确定，不吸附采样点。
public sealed class OfficialBattleClock
{
    /// <summary>
    /// Until is an absolute clock time, and Order breaks ties between events at the same time.
    /// </summary>
    private sealed record Wait(double Until, long Order, TaskCompletionSource<bool> Completion);

    private sealed class Sampling(
        double started, int fps, long order, Func<int, bool> sample)
    {
        public double Started { get; } = started;
        public int Fps { get; } = fps;
        public long Order { get; } = order;
        public Func<int, bool> Sample { get; } = sample;
        public int Previous { get; set; } = -1;
        public TaskCompletionSource<bool> Completion { get; } = new();
        /// <summary>
        /// Computed from Started rather than accumulated, so frames do not drift. For example,
        /// Started=2.0 and Fps=30 with Previous=0 give 2.0+1/30 ≈ 2.0333.
        /// </summary>
        public double Next => Started + (double)(Previous + 1) / Fps;
    }

    private readonly List<Wait> _waits = new();
    private readonly List<Sampling> _samples = new();
    /// <summary>
    /// Increases on every Delay and SampleAsync, so it orders events that share a time.
    /// </summary>
    private long _order;
    public double Time { get; private set; }

    public Task Delay(double seconds, CancellationToken cancellation)
    {
        // A zero delay completes at once and never enters the queue.
        if (seconds == 0)
        {
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource<bool>();
        var wait = new Wait(Time + seconds, ++_order, completion);
        _waits.Add(wait);
        // Watch removes the wait whether it completes or is cancelled.
        return Watch(completion.Task);

        async Task Watch(Task task)
        {
            try
            {
                await task.WaitAsync(cancellation);
            }
            finally
            {
                _waits.Remove(wait);
            }
        }
    }

    // 采样周期进入时钟事件队列，所有帧和等待器都按同一 Godot 帧推进。
    public Task SampleAsync(int fps, Func<int, bool> sample, CancellationToken cancellation)
    {
        // Started is the current Time, so frame 0 belongs to the present moment.
        var sampling = new Sampling(Time, fps, ++_order, sample);
        _samples.Add(sampling);
        // Frame 0 runs synchronously; if it returns true, the returned task is already complete.
        Step(sampling);
        return Watch();

        async Task Watch()
        {
            try
            {
                await sampling.Completion.Task.WaitAsync(cancellation);
            }
            finally
            {
                _samples.Remove(sampling);
            }
        }
    }

    private static void Step(Sampling sampling)
    {
        try
        {
            // Previous is incremented before the call, so frames are numbered 0, 1, 2 and so on.
            // An exception faults the task, which the awaiting step then rethrows.
            if (sampling.Sample(++sampling.Previous))
            {
                sampling.Completion.TrySetResult(true);
            }
        }
        catch (Exception e)
        {
            sampling.Completion.TrySetException(e);
        }
    }

    public void Advance(double seconds)
    {
        // Each loop pass takes the earliest event at or before target, sets Time to its moment and
        // runs it. Events that callbacks add are seen on the next pass.
        var target = Time + seconds;
        while (true)
        {
            Wait? nextWait = null;
            Sampling? nextSample = null;
            var next = double.PositiveInfinity;
            long order = long.MaxValue;
            foreach (var wait in _waits)
            {
                // Waits are scanned first; a sampling replaces the current choice only if it is
                // strictly earlier, or at the same time with a lower Order.
                if (wait.Until < next || (wait.Until == next && wait.Order < order))
                {
                    nextWait = wait;
                    nextSample = null;
                    next = wait.Until;
                    order = wait.Order;
                }
            }

            foreach (var sample in _samples)
            {
                // Completed samplings stay in the list until their Watch continuation removes
                // them, so they are skipped here.
                if (!sample.Completion.Task.IsCompleted
                    && (sample.Next < next || sample.Next == next && sample.Order < order))
                {
                    nextWait = null;
                    nextSample = sample;
                    next = sample.Next;
                    order = sample.Order;
                }
            }

            // Later events wait for a future Advance. For example, at Time 1.0 with seconds 0.016,
            // a frame due at 1.02 stays pending.
            if (next > target)
            {
                break;
            }

            Time = next;
            if (nextWait is not null)
            {
                _waits.Remove(nextWait);
                nextWait.Completion.TrySetResult(true);
                continue;
            }

            Step(nextSample!);
        }

        // Time always ends at target, even when no event fired.
        Time = target;
    }
}
