/*
 * Plays a five-segment skill animation on its own Godot node. It hides the normal models of the
 * units taking part and draws replacement sprites, effects and sounds from exported assets. Damage
 * values arrive as input and are only announced through events, never computed. PlayAsync
 * validates the event, loads the cached JSON metadata and the actor configurations, builds one 演员
 * per unit, then calls 播放, which runs two 三荒段 calls and then 分身三段. Every timed step is a 采样任务
 * queued by 采样 and advanced in _Process against the shared _time clock at 30 samples per second,
 * and per-actor Generation counters let a newer animation silence an older one. Effects and
 * delayed sounds collect in _tails, which 播放 drains before it returns, and 恢复模型 restores the
 * hidden models afterwards or when the node exits the tree.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DORSAREN;
using DORSAREN.Network;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Visual;

/// <summary>用导出的官服图元、特效和图档演出九黎三连；伤害结果由服务端给出，本类不做计算。</summary>
public partial class JiuLiSanLianPlayback : Node2D
{
    public const string SkillName = "九黎三连";
    /// <summary>
    /// Raised by 展示 with the segment index (0 to 4), the target id and the damage value taken from
    /// the input results.
    /// </summary>
    public event Action<int, int, int>? 命中结果展示;
    /// <summary>
    /// Raised with true when 浮空 lifts a target and with false when the last clone round drops it
    /// again.
    /// </summary>
    public event Action<int, bool>? 浮空结果展示;
    /// <summary>
    /// Root of the metadata JSON, cloned so it stays readable after the JsonDocument in PlayAsync
    /// is disposed; graph nodes, asset refs and hit tables are all read from it.
    /// </summary>
    private JsonElement _source;
    /// <summary>
    /// Logical clock in seconds, advanced in _Process by delta times the global speed multiplier;
    /// job start points and idle loops are measured against it.
    /// </summary>
    private double _time;
    /// <summary>
    /// Increasing sequence number given to each job, so that jobs due at the same moment run in the
    /// order they were queued.
    /// </summary>
    private long _order;
    private bool _playing;
    /// <summary>
    /// Decoded images keyed by asset key, with "#pp" appended for the clone-palette variant so both
    /// versions of one image can be cached together.
    /// </summary>
    private readonly Dictionary<string, 图像> _images = new();
    /// <summary>
    /// Actors keyed by unit number; clones are added temporarily under ids -100, -101 and so on.
    /// </summary>
    private readonly Dictionary<int, 演员> _actors = new();
    private readonly List<采样任务> _jobs = new();
    /// <summary>
    /// Tasks that nothing awaits directly (delayed sounds, hit effects, landings); 播放 waits for all
    /// of them before it reports completion.
    /// </summary>
    private readonly List<Task> _tails = new();
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Live players per sound key, used by 播声音 to enforce each clip's instance limit.
    /// </summary>
    private readonly Dictionary<string, List<AudioStreamPlayer>> _soundInstances = new();
    /// <summary>
    /// Each unit's model visibility and processing state from before the animation, so 恢复模型 can put
    /// back exactly what was there.
    /// </summary>
    private readonly List<(BattleUnitEntity unit, bool visible, bool processing)> _bindings = new();
    private 音频解码? _audio;
    private const int 逻辑帧率 = 30;
    private int _casterId;
    private Vector2 _fieldSize;
    /// <summary>
    /// Side of the caster; it mirrors the rush offset used in 三荒段.
    /// </summary>
    private bool _enemy;
    public sealed record 目标结果(int 目标, int 伤害);
    /// <summary>
    /// 各段 holds five arrays, one per segment, each listing results in the same target order;
    /// 第二段浮空成功 holds one flag per target.
    /// </summary>
    public sealed record 行动结果(目标结果[][] 各段, bool[] 第二段浮空成功);
    /// <summary>
    /// Reads the caster and target ids from the event fields, resolves them to units, builds actors
    /// and runs the animation; models are restored in the finally block even when validation or
    /// playback throws.
    /// </summary>
    public async Task PlayAsync(BattleEvent ev, Func<int, BattleUnitEntity?> resolve, Vector2 fieldSize)
    {
        // Targets arrive as a comma-separated id list; empty entries are dropped and int.Parse
        // throws on any non-numeric entry.
        var ids = ev.Fields["targets"].ToString()!.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(int.Parse).ToArray();
        _casterId = int.Parse(ev.Fields["actor_id"].ToString()!);
        // Rejects an empty list, more than three targets, repeated ids, or a list that includes
        // the caster, such as targets "3,5" with actor 3.
        if (ids.Length is < 1 or > 3 || ids.Distinct().Count() != ids.Length || ids.Contains(_casterId))
            throw new ArgumentException("九黎三连须有1至3个不同敌方目标");
        // Exact string comparison: with targets "5,7", a float_targets value of "7,5" is rejected
        // even though it names the same units.
        if (ev.Fields["float_targets"].ToString() != string.Join(',', ids))
            throw new ArgumentException("当前九黎三连只接受服务端指定全部目标第二段浮空的演出");
        _fieldSize = fieldSize;
        // The caster is prepended, so units[0] is the caster and the actor order matches the
        // target order later checked by 校验输入.
        var units = ids.Prepend(_casterId).Select(id => resolve(id) ?? throw new InvalidOperationException($"战斗单位不存在：{id}")).ToArray();
        _enemy = units[0].IsEnemy;
        try
        {
            var json = BattleVisualCache.JiuLiSanLianJson;
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("服务端未随回合下发九黎三连演出元数据");
            using var document = JsonDocument.Parse(json);
            // Parsing happens before the audio decoder and actors are created, so missing or
            // invalid metadata fails before any model is hidden.
            _source = document.RootElement.Clone();
            // Loading the native audio library happens here, so a missing library fails before any
            // model is hidden.
            _audio = new 音频解码();
            foreach (var unit in units)
            {
                var config = 读演员配置(unit);
                var shape = config.GetProperty("shape").GetInt32();
                // Enemy units start with Direction 0 and others with 16; ToLocal converts the
                // unit's global position into this node's space.
                _actors.Add(unit.UnitNumber, 建演员(unit.UnitNumber, shape,
                    ToLocal(unit.GlobalPosition), unit.IsEnemy ? 0 : 16, config));
            }
            // 隐藏普通模型并停止其处理，演出结束后恢复。
            foreach (var unit in units)
            {
                // The current state is captured before the model is hidden, otherwise the restore
                // would record the hidden state.
                _bindings.Add((unit, unit.Model.Visible, unit.Model.IsProcessing()));
                unit.Model.Visible = false;
                unit.Model.SetProcess(false);
            }
            GD.Print("[九黎三连.READY] independent=true existing_skill_calls=0 existing_director_calls=0");
            // Builds five segments that each list every target with damage 0, plus all-true float
            // flags, which is exactly the shape 校验输入 accepts.
            var demo = Enumerable.Range(0, 5).Select(_ => ids.Select(id => new 目标结果(id, 
                0)).ToArray()).ToArray();
            await 播放(new 行动结果(demo, ids.Select(_ => true).ToArray()));
        }
        finally { 恢复模型(); }
    }

    /// <summary>
    /// Runs the three phases in order and refuses to start while another run is in progress;
    /// validation happens before _playing is set, so bad input never leaves the flag stuck.
    /// </summary>
    public async Task 播放(行动结果 input)
    {
        校验输入(input);
        if (_playing) throw new InvalidOperationException("九黎三连正在播放");
        _playing = true;
        GD.Print("[九黎三连.START] source=official external_results=true");
        try
        {
            // Segment 0 plays plain hits, segment 1 launches the targets, and the slice 各段[2..]
            // gives the three clone rounds.
            await 三荒段(input.各段[0], 0, false);
            await 三荒段(input.各段[1], 1, true);
            await 分身三段(input.各段[2..]);
            // 浮空恢复 delayed tail 可能在分身段之后才加入。以任务集与计数的稳定性为封口条件。
            int tailCount;
            // A tail that is being awaited can add more tails (落地 adds smoke effects), so the loop
            // waits again until the count before and after a wait match; for example a snapshot of
            // 4 that grows to 6 repeats once.
            do
            {
                tailCount = _tails.Count;
                await Task.WhenAll(_tails.ToArray());
            }
            while (_tails.Count != tailCount);
            GD.Print($"[九黎三连.DONE] hits={input.各段.Sum(r => r.Length)} source_actors_restored=true time={_time:F6}");
        }
        finally { _playing = false; }
    }

    /// <summary>
    /// Target ids are the actor keys minus the caster, which must be called before clones are
    /// added; every segment must list exactly those ids in that order with no negative damage.
    /// </summary>
    private void 校验输入(行动结果 input)
    {
        var ids = _actors.Keys.Where(id => id != _casterId).ToArray();
        if (input.各段.Length != 5 || input.第二段浮空成功.Length != ids.Length || input.第二段浮空成功.Any(s => !s))
            throw new ArgumentException("九黎三连须有5段、第二段全部目标浮空的服务端结果");
        if (input.各段.Any(s => !s.Select(r => r.目标).SequenceEqual(ids) || s.Any(r => r.伤害 < 0)))
            throw new ArgumentException("九黎三连各段目标必须与服务端选择一致");
    }

    /// <summary>
    /// The caster rushes to a point near the field centre, plays its magic action with a self
    /// effect and a sound, and a parallel 命中 applies the target effects; only the second call
    /// returns the caster home.
    /// </summary>
    private async Task 三荒段(目标结果[] results, int index, bool floatResult)
    {
        GD.Print($"[九黎三连.SEGMENT] kind=sanhuang index={index} time={_time:F6}");
        var actor = _actors[_casterId];
        // Frame counts below come from named nodes of the metadata's Storyline graph.
        var node = _source.GetProperty("graph").GetProperty("Storyline").GetProperty("nodeData");
        // 图末帧 gives the largest keyframe frame of the node, used here as the duration in samples.
        var rushEnd = 图末帧(node, "rush_action");
        // 前两段先奔袭到场地中央附近；第二段结束后回到本体位。
        var 奔袭位 = _fieldSize / 2f + new Vector2(_enemy ? -54 : 54, _enemy ? -30 : 30);
        // Skips the rush when the caster is already within 2 px on both axes, which is the case
        // for the second call because the first one does not return home.
        if (Math.Abs(actor.Root.Position.X - 奔袭位.X) > 2f || Math.Abs(actor.Root.Position.Y - 奔袭位.Y) > 2f)
            await 移动(actor, 奔袭位, "rusha", rushEnd, false);
        var attackEnd = 图末帧(node, "attack_action");
        var selfEnd = 图末帧(node, "self_effect_action");
        var targetEnd = 图末帧(node, "victim_effect_action");
        // Number of frames to wait before the target effects start, read from the delay_20 node.
        var delay = node.GetProperty("delay_20").GetProperty("Data").GetProperty("arg_delay").GetProperty("value").GetInt32();
        // Draws the magic action from frame 1 up to the attack node's end frame.
        var main = 轨道人物(actor, "magic", 1, attackEnd);
        // Queued as a tail so the one-frame-delayed sound does not hold up this segment.
        _tails.Add(延后声音("sound/fx:skill_perform/jiulicheng/1981", 1));
        var effect = 特效(AssetPathFromRef(FxRef("1981_self")), () => actor.Root.Position, selfEnd, 1);
        var deferred = 命中();
        await Task.WhenAll(main, effect, deferred);
        // face is true so the caster turns toward home before walking back.
        if (index == 1) await 移动(actor, actor.Home, "rusha", 图末帧(node, "return_action"), true);
        待战(actor);

        // After the delay, spawns one target effect per result in parallel; its per-frame callback
        // compares the effect frame with the graph's hit_point and damage_point frames to start
        // the reaction and announce the result.
        async Task 命中()
        {
            await 等帧(delay);
            await Task.WhenAll(results.Select(async result =>
            {
                var target = _actors[result.目标];
                Task? reaction = null;
                await 特效(AssetPathFromRef(FxRef("1981")), () => target.Root.Position, targetEnd, 1, f =>
                {
                    if (f == 图事件帧(node, "victim_effect_action", "hit_point"))
                    {
                        播声音("sound/common_impact:common_impact/common_impact_magic");
                        // The reaction is captured here and awaited after the effect finishes, so
                        // the segment ends only when both are done.
                        reaction = floatResult ? 浮空(target) : 受击(target, false);
                    }
                    if (f == 图事件帧(node, "victim_effect_action", "damage_point"))
                        展示(index, result);
                });
                if (reaction != null) await reaction;
            }));
        }
    }

    /// <summary>
    /// The caster casts and fades out while one translucent clone per target appears, rushes to its
    /// target, attacks in three rounds, returns, and is freed once the caster has faded back in.
    /// </summary>
    private async Task 分身三段(目标结果[][] results)
    {
        GD.Print($"[九黎三连.SEGMENT] kind=clone_group time={_time:F6}");
        var actor = _actors[_casterId];
        // 分身在施法动作首个带 1 号属性的帧出现。
        var cast = 自然动作(actor, "magic", 1);
        // First throws if no magic row has attribute bit 1 set.
        var spawn = 动作(actor, "magic").GetProperty("rows")
            .EnumerateArray().First(r => (r.GetProperty("attributes").GetInt32() & 1) != 0).GetProperty("at").GetInt32();
        await 等帧(spawn);
        // Fades the caster to alpha 0 over 20 samples while the clones act.
        var fade = 渐变(actor, 0, 20);
        var shadows = results[0].Select((r, i) =>
        {
            // Clones share the caster's shape, direction and config; passing clone state through
            // Clone makes 取图 load the recoloured image.
            var shadow = 建演员(-100 - i, actor.Shape, actor.Root.Position,
                actor.Direction, actor.Config);
            shadow.Clone = true;
            shadow.Sprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 2f / 3f);
            _actors.Add(shadow.Id, shadow);
            return shadow;
        }).ToArray();
        // results[0] is the first clone round, so clone i rushes toward the i-th target; all
        // clones arrive before any attack starts.
        await Task.WhenAll(shadows.Select((shadow, i) => 移动(shadow, 近身点(shadow, _actors[results[0][i].目标]), "rusha", 奔袭帧数(shadow), true)));
        for (var segment = 0; segment < 3; segment++)
        {
            var round=segment;
            // Rounds run one after another, while the clones within a round attack in parallel.
            await Task.WhenAll(shadows.Select((shadow, i) =>
                单个分身(shadow, results[round][i], round)));
        }
        await Task.WhenAll(shadows.Select(shadow => 移动(shadow, actor.Root.Position, "rusha", 奔袭帧数(shadow), true)));
        await 渐变(actor, 1, 20); // 三段分身演出整体必须先还原。
        // Deleted stops _Process from redrawing the guard pose on a node that is being freed, and
        // removing the id keeps later lookups from finding it.
        foreach (var shadow in shadows) { shadow.Deleted = true; shadow.Root.QueueFree(); _actors.Remove(shadow.Id); }
        await cast; await fade;
        待战(actor);
    }

    /// <summary>
    /// One clone attack: it plays at speed 1.2, and each row with attribute bit 2 spawns a hit
    /// effect at the target, announces the result, and either knocks the target back or, in the
    /// last round, drops it.
    /// </summary>
    private async Task 单个分身(演员 shadow, 目标结果 result, int segment)
    {
        var target = _actors[result.目标];
        // Lifting the clone 90 px while the target floats keeps the attack level with the raised
        // target.
        shadow.Height = target.Floating ? 90 : 0;
        播声音("sound/magic:skill_perform/jiulicheng/1983");
        Task? reaction = null;
        await 自然动作(shadow, "attack", 1.2, (attributes, _) =>
        {
            if ((attributes & 2) != 0)
            {
                if (segment == 2) shadow.Height = 0;
                // end -1 makes the effect show each image for three samples; z 8888 is clamped to
                // 4096 by 特效.
                _tails.Add(特效(AssetPathFromRef(FxRef($"jlc_{segment}_0")),
                    () => target.Root.Position - new Vector2(0, target.Height), -1, 8888));
                if (segment < 2) reaction = 受击(target, true);
                // Rounds 0 to 2 are reported as segments 2 to 4, after the two 三荒段 segments.
                展示(segment + 2, result);
                if (segment == 2)
                {
                    target.Floating = false;
                    浮空结果展示?.Invoke(target.Id, false);
                    // The landing is both awaited by this clone and added to the tails.
                    reaction = 落地(target);
                    _tails.Add(reaction);
                }
            }
        });
        if (reaction != null) await reaction;
    }

    /// <summary>
    /// Marks the target as floating and bumps Generation so older animations stop drawing it, then
    /// raises it over 6 samples.
    /// </summary>
    private Task 浮空(演员 actor)
    {
        actor.Floating = true; actor.Generation++;
        // 采样(6, …) calls back with f = 0 through 6, seven calls, one per table entry; the target
        // ends at height 90.
        int[] heights = [0, 40, 65, 85, 105, 100, 90];
        浮空结果展示?.Invoke(actor.Id, true);
        // Zip with two depths uses only the first two float image refs, one in front (1) and one
        // behind (-1).
        foreach (var (path, depth) in
            _source.GetProperty("float_image_refs").EnumerateArray().Select(AssetPathFromRef).ToArray()
            .Zip([1, -1]))
            _tails.Add(特效(path, () => actor.Root.Position, 6, depth));
        return 采样(6, f =>
        {
            actor.Height = heights[f];
            画人物(actor, "hit", f != 0 ? 1 : 0);
        });
    }

    /// <summary>
    /// Plays a 14-sample landing: f 0, 1 and 2 use heights 64, -6 and 0 with hit frame 1, after
    /// that the last die frame is shown, and at f 3 two smoke effects start at depths -1000 and
    /// 1000.
    /// </summary>
    private async Task 落地(演员 actor)
    {
        actor.Generation++;
        float[] heights = [64, -6, 0];
        var smoke = _source.GetProperty("drop_image_refs").EnumerateArray().Select(AssetPathFromRef).ToArray();
        await 采样(14, f =>
        {
            actor.Height = heights[Math.Min(f, 2)];
            if (f < 3) 画人物(actor, "hit", 1); else 画人物(actor, "die", 动作(actor, "die").GetProperty("frames").GetInt32() - 1);
            if (f == 3)
                foreach (var (path, depth) in smoke.Zip([-1000, 1000]))
                    _tails.Add(特效(path, () => actor.Root.Position, -1, depth));
        });
        actor.Height = 0;
        待战(actor);
    }

    /// <summary>
    /// Knockback driven by a table whose rows hold an amount and a duration in samples; floating
    /// targets use a fixed up-left offset scaled by a percent, grounded targets slide along (-100,
    /// -50) by a pixel distance.
    /// </summary>
    private Task 受击(演员 actor, bool fast)
    {
        if (actor.Floating)
        {
            var origin = actor.Root.Position;
            var floatRows = _source.GetProperty(fast ? "fast_hit_rows" : "hit_rows").EnumerateArray().ToArray();
            // With rows [[0,2],[50,3],[100,1]], duration is 2+3+1=6; f 0–1 use row 0, f 2–4 row 1,
            // f 5 row 2, and f 6 falls through to the last row and then resets the position.
            var duration = floatRows.Take(floatRows.Length - 1).Sum(r => r[1].GetInt32()) + 1;
            return 采样(duration, f =>
            {
                var sum = 0;
                var source = floatRows[^1];
                foreach (var row in floatRows)
                {
                    if (sum + row[1].GetInt32() > f) { source = row; break; }
                    sum += row[1].GetInt32();
                }
                var percent = source[0].GetInt32() / 100f;
                // 浮空受击按表中百分比向左上 (-35, -55) 偏移。
                actor.Root.Position = origin + (new Vector2(-35, -55)) * percent;
                if (f == duration) actor.Root.Position = origin;
                画人物(actor, "hit", 1);
            });
        }
        // Grounded branch: the end is the sum of all durations, and the third column of each row
        // chooses the hit image.
        var home = actor.Root.Position;
        var rows = _source.GetProperty("hit_rows").EnumerateArray().ToArray();
        var generation = ++actor.Generation; var end = rows.Sum(r => r[1].GetInt32());
        return 采样(end, f =>
        {
            // A newer animation on this actor has bumped Generation, so this knockback stops
            // drawing.
            if (generation != actor.Generation) return;
            var sum = 0;
            var source = rows[^1];
            foreach (var row in rows) { if (sum + row[1].GetInt32() > f) { source = row; break; } sum += row[1].GetInt32(); }
            actor.Root.Position = home + new Vector2(-100, -50).Normalized() * source[0].GetInt32();
            画人物(actor, "hit", source[2].GetInt32());
            // The final sample puts the actor back where it started and returns it to the guard
            // loop.
            if (f == end) { actor.Root.Position = home; 待战(actor); }
        });
    }

    private void 展示(int segment, 目标结果 result)
    {
        GD.Print($"[九黎三连.RESULT] segment={segment} target={result.目标} amount={result.伤害} calculated_here=false time={_time:F6}");
        命中结果展示?.Invoke(segment, result.目标, result.伤害);
    }

    /// <summary>
    /// Rush length is one and a half times the rusha row count, using integer division: 6 rows give
    /// 9 samples and 5 rows give 7.
    /// </summary>
    private int 奔袭帧数(演员 actor)
    {
        var count = 动作(actor, "rusha").GetProperty("rows").GetArrayLength();
        return count * 3 / 2;
    }

    private Vector2 近身点(演员 shadow, 演员 victim)
    {
        // 落点先取受击者斜侧 (±100, ±50)，再按攻击距离向受击者收拢。
        var rawPoint = victim.Root.Position+new Vector2(
            shadow.Root.Position.X>victim.Root.Position.X?100:-100,
            shadow.Root.Position.Y>victim.Root.Position.Y?50:-50);
        // The raw point sits about 111.8 px from the victim, truncated here to 111.
        var target=(int)rawPoint.DistanceTo(victim.Root.Position);
        var action=动作(shadow,"attack"); 
        var attackSpace=action.GetProperty("attack_space").GetInt32();
        // Moves (111 − attack_space)/111 of the way toward the victim; with attack_space 60 the
        // clone stops about 60 px away, then the point is truncated to whole pixels.
        var point=rawPoint+(victim.Root.Position-rawPoint)*((target-attackSpace)/(float)target);
        return new Vector2((int)point.X, (int)point.Y);
    }

    /// <summary>
    /// Straight-line move over frames samples that optionally turns the actor toward the
    /// destination; bumping Generation cancels any older animation on the actor.
    /// </summary>
    private Task 移动(演员 actor, Vector2 destination, string action, int frames, bool face)
    {
        var origin = actor.Root.Position;
        if (face) actor.Direction = 朝向(destination - origin);
        var generation = ++actor.Generation;
        var images = 动作(actor, action).GetProperty("frames").GetInt32();
        return 采样(frames, f =>
        {
            if (actor.Generation != generation) return;
            // The destination is reached at f = frames − 1; the final sample f = frames stays
            // there.
            actor.Root.Position = origin.Lerp(destination, Math.Min(1f,
                f / (float)Math.Max(1, frames - 1)));
            // Spreads the action's images over the move: with 9 samples and 5 images, f 4 shows
            // image 4·4/8 = 2.
            画人物(actor, action, Math.Min(images - 1, f * (images - 1) / Math.Max(1, frames - 1)));
        });
    }

    /// <summary>
    /// Linear alpha change from the current alpha to the target; the last sample f = frames lands
    /// exactly on the target, and RGB is reset to white.
    /// </summary>
    private Task 渐变(演员 actor, float to, int frames)
    {
        var from = actor.Sprite.Modulate.A;
        return 采样(frames, f => actor.Sprite.Modulate = new Color(1, 1, 1,
            Mathf.Lerp(from, to, f / (float)frames)));
    }

    /// <summary>
    /// Maps samples start..end onto the action's images; with 8 images, start 1 and end 17, f 9
    /// shows image 8·8/16 = 4 and f 17 clamps to 7.
    /// </summary>
    private Task 轨道人物(演员 actor, string action, int start, int end)
    {
        var generation = ++actor.Generation;
        var frames = 动作(actor, action).GetProperty("frames").GetInt32();
        return 采样(end, f =>
        {
            if (generation != actor.Generation || f < start) return;
            var image = Math.Min(frames - 1, (int)((double)((f - start) * frames) / (end - start)));
            画人物(actor, action, image);
        });
    }

    /// <summary>
    /// Plays an action at a speed factor, firing only the action's frame-"0" sounds at the start
    /// and calling marker with the attributes of each row that is crossed.
    /// </summary>
    private Task 自然动作(演员 actor, string action, double speed, Action<int, int>? marker = null)
    {
        var config = 动作(actor, action); var frames = config.GetProperty("rows").EnumerateArray().ToArray();
        var generation = ++actor.Generation; var previous = -1;
        foreach (var sound in actor.Config.GetProperty("sounds").EnumerateArray().Where(s => s[0].GetString() == action && s[1].GetString() == "0"))
        {
            var key = sound[2].GetString()!;
            // A key containing ':' is used as is; otherwise it is prefixed with the character
            // folder named by the shape, zero-padded to four digits.
            播声音(key.Contains(':', StringComparison.Ordinal) ? key : $"sound/fx:char/{actor.Shape:0000}/{key}");
        }
        return 采样((int)Math.Ceiling(config.GetProperty("end").GetInt32() / speed), f =>
        {
            if (actor.Generation != generation) return;
            // At speed 1.2, f 4 gives tick 4 and f 5 gives tick 6, so a row at 5 is reported at f
            // 5; the (previous, tick] window ensures skipped ticks still fire.
            var tick = (int)(f * speed);
            foreach (var row in frames.Where(r => r.GetProperty("at").GetInt32() > previous && r.GetProperty("at").GetInt32() <= tick))
                marker?.Invoke(row.GetProperty("attributes").GetInt32(), tick);
            previous = tick;
            // Last throws unless some row starts at or before the tick, so rows are expected to
            // begin at 0.
            var image = frames.Last(r => r.GetProperty("at").GetInt32() <= tick).GetProperty("image").GetInt32();
            画人物(actor, action, image);
        });
    }

    /// <summary>
    /// Shows an image sequence on its own sprite, re-reading the position each sample so it follows
    /// a moving target, and frees the sprite in finally even when the wait is cancelled.
    /// </summary>
    private async Task 特效(string key, Func<Vector2> position, int end, int z, Action<int>? callback = null)
    {
        var image = 取图(key);
        var count = image.Reader.FrameNum;
        // A negative end means "each image for three samples": 6 images run for 18 samples.
        var last = end < 0 ? count * 3 : end;
        var sprite = new Sprite2D { Centered = false, ZIndex = Math.Clamp(z, -4096, 4096), ZAsRelative = false };
        AddChild(sprite); try
        {
            await 采样(last, f=>{
            // With a fixed end the images are spread evenly: 6 images over end 12 show image
            // 5·6/12 = 2 at f 5.
            var index = end < 0 ? Math.Min(count - 1, f / 3) : Math.Min(count - 1, f * count / Math.Max(1, last));
            var frame = image.Reader.GetFrame(0, index).Value;
            sprite.Texture = 纹理(image, 0, index); sprite.Position = position() - new Vector2(frame.X, frame.Y); callback?.Invoke(f);
            });
        }
        finally { sprite.QueueFree(); }
    }

    /// <summary>
    /// Creates a root node with a child sprite under this node and draws the guard pose
    /// immediately, so the actor is never shown blank.
    /// </summary>
    private 演员 建演员(int id, int shape, Vector2 position, int direction, JsonElement config)
    {
        var root = new Node2D { Position = position }; var sprite = new Sprite2D { Centered = false };
        root.AddChild(sprite); AddChild(root);
        var actor = new 演员 { Id = id, Shape = shape, Root = root, Sprite = sprite, Home = position, Direction = direction, Config = config };
        待战(actor);
        return actor;
    }

    /// <summary>
    /// Bumps Generation to silence pending animations and records IdleSince so _Process loops the
    /// guard action from its first frame.
    /// </summary>
    private void 待战(演员 actor)
    {
        actor.Generation++; actor.Pose = "guard"; actor.IdleSince = _time; 画人物(actor, "guard", 0);
    }

    /// <summary>
    /// Draws one frame of an action for the actor, lifting every sprite by Height and syncing the
    /// extra layer sprites, which are created on demand and hidden when the action has fewer
    /// layers.
    /// </summary>
    private void 画人物(演员 actor, string action, int frame)
    {
        actor.Pose = action;
        var imageKey = 动作(actor, action).GetProperty("image").GetString()!;
        // 图方向 reduces the actor's 32-step direction to the image's own direction count.
        var image = 取图(imageKey, actor.Clone); var direction = 图方向(actor.Direction, image.Reader.DirectionNum);
        frame = Math.Clamp(frame, 0, image.Reader.FrameNum - 1);
        var data = image.Reader.GetFrame(direction, frame).Value;
        actor.Sprite.Texture = 纹理(image, direction, frame);
        actor.Sprite.Position = new Vector2(-data.X, -data.Y - actor.Height);
        if (动作(actor, action).TryGetProperty("layers", out var layers))
        {
            while (actor.Layers.Count < layers.GetArrayLength()) { var node = new Sprite2D { Centered = false }; actor.Root.AddChild(node); actor.Layers.Add(node); }
            for (var i = 0; i < actor.Layers.Count; i++)
            {
                var node = actor.Layers[i]; node.Visible = i < layers.GetArrayLength();
                if (!node.Visible) continue;
                var layer = layers[i]; var layerImage = 取图(layer.GetProperty("path").GetString()!); var layerDirection = 图方向(actor.Direction, layerImage.Reader.DirectionNum);
                var layerData = layerImage.Reader.GetFrame(layerDirection, frame).Value;
                node.Texture = 纹理(layerImage, layerDirection, frame); node.Position = new Vector2(-layerData.X, -layerData.Y - actor.Height);
                // Layers copy the body sprite's Modulate so fades and clone tint apply to them
                // too.
                node.ZIndex = layer.GetProperty("z").GetInt32(); node.Modulate = actor.Sprite.Modulate;
            }
        }
        // Sorting by Y draws actors lower on screen in front of those above them.
        actor.Root.ZIndex = (int)actor.Root.Position.Y;
    }

    private JsonElement 动作(演员 actor, string action) => actor.Config.GetProperty("actions").GetProperty(action);

    private JsonElement FxRef(string slot) => _source.GetProperty("fx_refs").GetProperty(slot);

    /// <summary>
    /// Uses the asset library's path for the hash when it has one; otherwise builds a path from the
    /// hash and the ref's format, defaulting to "sp".
    /// </summary>
    private static string AssetPathFromRef(JsonElement refEl)
    {
        var sha = refEl.GetProperty("sha256").GetString() ?? string.Empty;
        var format = refEl.TryGetProperty("format", out var f) ? f.GetString() ?? "sp" : "sp";
        var path = OfficialAssetLibrary.Describe(sha).AssetPath;
        return string.IsNullOrWhiteSpace(path)
            ? $"client/assets/官服原始/{sha}.{format}"
            : path;
    }

    /// <summary>
    /// Turns the battle cache's clip for a unit into the JSON shape the rest of the class reads:
    /// shape, an actions map (image, rows, end, frames, attack_space, layers) and a sounds list of
    /// [action, frame, key].
    /// </summary>
    private JsonElement 读演员配置(BattleUnitEntity unit)
    {
        // The actor id comes from the "official_actor" meta when present, else from
        // OfficialCosmeticActor, else stays null.
        var actorId = unit.HasMeta("official_actor") ? unit.GetMeta("official_actor").AsString()
            : (!string.IsNullOrEmpty(unit.OfficialCosmeticActor) ? unit.OfficialCosmeticActor : null);
        if (!BattleVisualCache.TryGetActorClip(unit.UnitNumber, actorId, unit.ModelKey, out var clip))
            throw new NotSupportedException($"九黎三连缺少参战单位官服演员定义：unit={unit.UnitNumber} model={unit.ModelKey}");
        var actorDirectory = string.IsNullOrEmpty(actorId)
            ? null
            : actorId.Replace('\\', '/').TrimStart('/');
        var actions = new Dictionary<string, object>();
        var sounds = new List<string[]>();
        foreach (var (name, action) in clip.Actions)
        {
            var rows = action.Frames.Select(f => new { at = f.At, image = f.Image, wait = f.Wait, attributes = f.Attributes }).ToArray();
            var slotHandle = string.Empty;
            // A resolved slot handle is stored as "handle:" plus the handle, a prefix that 取图
            // recognises.
            var handled = !string.IsNullOrEmpty(actorDirectory)
                && BaseModelHd.TryGetActorSlotHandle(actorDirectory, name, out slotHandle);
            var imagePath = handled
                ? "handle:" + slotHandle
                : BattleVisualCache.BuildAssetPath(action.AssetRef, "sp");
            // The image is loaded now to read its frame count, which also fills the cache for
            // later drawing.
            var image = 取图(imagePath);
            // 槽位图已合成附层，不再叠加。
            object[] layers = handled
                ? Array.Empty<object>()
                : action.Layers
                    .Select(layer => new { path = BattleVisualCache.BuildAssetPath(layer.AssetRef, "sp"), z = layer.Z })
                    .ToArray();
            actions.Add(name, new { image = imagePath, rows, end = action.End, frames = image.Reader.FrameNum, attack_space = action.AttackSpace, layers });
            // The frame is stored as text, and 自然动作 plays only entries whose frame is "0".
            foreach (var sound in action.Sounds) sounds.Add([name, sound.ImageFrame.ToString(), sound.SoundKey]);
        }
        return JsonSerializer.SerializeToElement(new { shape = clip.ShapeId, actions, sounds });
    }

    /// <summary>
    /// Paths under client/assets/ are read as library references or from the file system; any other
    /// value is treated as a hash and looked up in the asset library; missing data throws
    /// FileNotFoundException.
    /// </summary>
    private byte[] 读原件(string assetPathOrSha)
    {
        if (assetPathOrSha.StartsWith("client/assets/", StringComparison.Ordinal))
        {
            if (OfficialAssetLibrary.IsReference(assetPathOrSha))
                return OfficialAssetLibrary.ReadReference(assetPathOrSha)
                    ?? throw new FileNotFoundException(assetPathOrSha);
            return ModelFS.ReadBytes(AssetPaths.FromRes("res://" + assetPathOrSha))
                ?? throw new FileNotFoundException(assetPathOrSha);
        }
        return OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(assetPathOrSha))
            ?? throw new FileNotFoundException(assetPathOrSha);
    }

    /// <summary>
    /// Resolves a key to a cached reader, trying in order a "handle:" key, an assembled key, the
    /// clone-palette recolour (only for clones), and finally a layered file reader; an invalid
    /// result throws and is not cached.
    /// </summary>
    private 图像 取图(string key, bool clone = false)
    {
        var cacheKey = key + (clone ? "#pp" : "");
        if (_images.TryGetValue(cacheKey, out var image)) return image;
        WasReader? reader = null;
        if (key.StartsWith("handle:", StringComparison.Ordinal)
            && BaseModelHd.TryLoadHandle(key["handle:".Length..], null, out var exported))
            reader = exported;
        if (reader == null)
        {
            if (BaseModelHd.TryResolveAssemblyKey(ResourcePackRegistry.KeyFromAssetPath(key), out var assemblyKey)
                && BaseModelHd.TryLoadHandle(assemblyKey, null, out var assembled))
                reader = assembled;
            else if (clone)
            {
                var bytes = 读原件(key);
                var source = WasReader.ReadSourcePalette(bytes);
                // The recolour program comes from the metadata's clone_palette_ref.
                var clonePaletteRef = _source.GetProperty("clone_palette_ref").GetProperty("sha256").GetString();
                var programBytes = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(clonePaletteRef!))
                    ?? throw new FileNotFoundException("clone_palette缺失: " + clonePaletteRef);
                var entries = WasReader.ApplyOfficialPaletteProgram(source, programBytes,
                    new int[1], 0, true, 0);
                reader = WasReader.WithOfficialPalette(bytes, entries, Array.Empty<float>(), null);
            }
            else reader = LayeredWasStack.LoadCachedReader(AssetPaths.FromRes("res://" + key));
        }
        if (reader is not { IsValid: true }) throw new InvalidDataException("原图不能解码：" + key);
        image = new 图像(reader); _images.Add(cacheKey, image); return image;
    }

    /// <summary>
    /// Returns null for frames with no image or zero size, which leaves the sprite blank for that
    /// frame.
    /// </summary>
    private static Texture2D? 纹理(图像 image, int direction, int frame)
    {
        var data = image.Reader.GetFrame(direction, frame).Value;
        return data.Img == null || data.Width == 0 || data.Height == 0 ? null : LayeredWasStack.GetCachedFrameTexture(image.Reader, direction, frame);
    }

    private async Task 延后声音(string key, int frame)
    {
        await 等帧(frame);
        播声音(key);
    }

    /// <summary>同一声音键的同时发声数受 MaxInstances 限制，超出时先停掉最早的一组。</summary>
    private void 播声音(string key)
    {
        // Sounds the battle cache lacks are logged and skipped instead of failing the animation.
        if (!BattleVisualCache.TryGetSound(key, out var clip))
        {
            GameLog.D("[九黎三连.SOURCE_SOUND_ABSENT] " + key);
            return;
        }
        var max = clip.MaxInstances;
        // A clip with a WAV hash and no layers plays one voice; otherwise each layer plays one
        // voice.
        var single = !string.IsNullOrEmpty(clip.WavSha256) && clip.Layers.Count == 0;
        var voices = single ? 1 : clip.Layers.Count;
        if (voices == 0)
        {
            GameLog.D("[九黎三连.SOURCE_SOUND_ABSENT] " + key);
            return;
        }
        if (!_soundInstances.TryGetValue(key, out var instances))
            _soundInstances.Add(key, instances = []);
        instances.RemoveAll(p => !GodotObject.IsInstanceValid(p) || p.IsQueuedForDeletion());
        // The cap is MaxInstances times the voices per play: with max 2 and 3 layers, a seventh
        // play first stops the three oldest players.
        if (max > 0 && instances.Count >= max * voices)
            foreach (var old in instances.Take(voices).ToArray())
            {
                old.Stop(); old.QueueFree(); instances.Remove(old);
            }
        // The stored volume is on a 0–100 scale and is converted to a linear factor, then to dB
        // for the player.
        var volume = (SfxManager.Instance?.GetVolume() ?? ClientConfig.GetSfxVolume()) / 100f;
        if (single)
        {
            var bytes = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(clip.WavSha256));
            if (bytes == null) return;
            var stream = BattleSoundManager.ParseWavBytes(bytes);
            if (stream == null) return;
            var player = new AudioStreamPlayer { Stream = stream, VolumeDb = Mathf.LinearToDb(volume) };
            AddChild(player); instances.Add(player);
            player.Finished += () => { instances.Remove(player); player.QueueFree(); };
            player.Play();
            return;
        }
        foreach (var layer in clip.Layers)
        {
            var samples = layer.Samples;
            if (samples.Count == 0) continue;
            // Weighted pick: with weights 2 and 3 the ticket is 1–5, and ticket 3 gives 3−2=1 and
            // then 1−3=−2, so the second sample is chosen.
            var ticket = GD.RandRange(1, Math.Max(1, samples.Sum(s => s.Weight)));
            var sample = samples.FirstOrDefault(s => (ticket -= s.Weight) <= 0) ?? samples[0];
            var bank = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(sample.BankSha256));
            if (bank == null) continue;
            var player = new AudioStreamPlayer
            {
                Stream = _audio!.Decode(bank, sample.SampleIndex),
                VolumeDb = Mathf.LinearToDb(volume * layer.Volume),
            };
            AddChild(player); instances.Add(player);
            player.Finished += () => { instances.Remove(player); player.QueueFree(); };
            player.Play();
        }
    }

    /// <summary>
    /// Waits for n samples, which is n/30 of a logical second.
    /// </summary>
    private Task 等帧(int frames) => 采样(frames, _ => { });

    /// <summary>
    /// Queues a job starting at the current _time that calls back with f = 0 through end; the
    /// returned task also ends when the node's cancellation token fires.
    /// </summary>
    private Task 采样(int end, Action<int> callback)
    {
        var job=new 采样任务{起点=_time,末帧=end,回调=callback,次序=++_order};
        _jobs.Add(job); return job.完成.Task.WaitAsync(_cancel.Token);
    }

    /// <summary>
    /// Runs every job sample that falls due up to the new time, always taking the earliest due job
    /// first, then redraws idle actors.
    /// </summary>
    public override void _Process(double delta)
    {
        var time=_time+delta*BattleScene.全局速度倍率;
        while (true)
        {
            var job = _jobs.OrderBy(j => j.下一时刻).ThenBy(j => j.次序).FirstOrDefault();
            if (job == null || job.下一时刻 > time) break;
            // _time is set to the sample's own moment before the callback, so jobs queued inside
            // it start at that exact instant and can still run in this loop.
            _time=job.下一时刻;
            // A throwing callback fails and removes only its own job; the other jobs continue.
            try{job.回调(++job.已采样); if(job.已采样>=job.末帧){_jobs.Remove(job);job.完成.TrySetResult(true);}}
            catch(Exception e){_jobs.Remove(job);job.完成.TrySetException(e);}
        }
        _time=time;
        foreach (var actor in _actors.Values)
            if (!actor.Deleted && actor.Pose == "guard")
            {
                // 待机动作按逻辑帧率循环取帧。
                var config = 动作(actor, "guard");
                // With IdleSince 2.0, _time 2.5 and a guard end of 12, frame is 15 % 12 = 3.
                var frame = (int)((_time - actor.IdleSince) * 30) % config.GetProperty("end").GetInt32();
                var row = config.GetProperty("rows").EnumerateArray().Last(r => r.GetProperty("at").GetInt32() <= frame);
                var image = row.GetProperty("image").GetInt32();
                画人物(actor, "guard", image);
            }
    }

    private void 恢复模型()
    {
        foreach (var (unit, visible, processing) in _bindings)
            if (GodotObject.IsInstanceValid(unit) && GodotObject.IsInstanceValid(unit.Model))
            { unit.Model.Visible = visible; unit.Model.SetProcess(processing); }
        _bindings.Clear();
    }

    /// <summary>
    /// Cancelling first ends every pending wait, so playback unwinds before the models are restored
    /// and the audio decoder is released.
    /// </summary>
    public override void _ExitTree() { _cancel.Cancel(); 恢复模型(); _audio?.Dispose(); _cancel.Dispose(); }
    /// <summary>
    /// The result is masked to the range 0–31.
    /// </summary>
    private static int 朝向(Vector2 delta) => (((9813 - (int)(Math.Atan2(delta.X, delta.Y) * 10000)) % 62800) + 62800) % 62800 / 1962 & 31;
    /// <summary>
    /// Eight-direction images: direction 16 gives 17/8 = 2 plus 4·(17 % 8 / 4) = 0, so index 2; for
    /// four directions, direction 16 gives 51 % 32 / 8 = 2.
    /// </summary>
    private static int 图方向(int direction, int count) => count == 8
        ? (direction + 1) % 32 / 8 + 4 * ((direction + 1) % 8 / 4)
        : (direction + 31 + 16 / count) % 32 / (32 / count);
    private static JsonElement 轨道(JsonElement nodes, string node) =>
        nodes.GetProperty(node).GetProperty("Data").GetProperty("timelineTracks")[0];
    /// <summary>
    /// Largest keyframe frame across all child tracks of the node's first timeline track.
    /// </summary>
    private static int 图末帧(JsonElement nodes, string node) =>
        轨道(nodes, node).GetProperty("__children__").EnumerateArray().SelectMany(t => t.GetProperty("__keyframes__").EnumerateArray()).Max(k => k.GetProperty("frame").GetInt32());
    /// <summary>
    /// Single throws unless exactly one process-track keyframe has the given port name.
    /// </summary>
    private static int 图事件帧(JsonElement nodes, string node, string port) =>
        轨道(nodes, node).GetProperty("__children__").EnumerateArray().Where(t => t.GetProperty("trackType").GetString() == "process").SelectMany(t => t.GetProperty("__keyframes__").EnumerateArray()).Single(k => k.GetProperty("portName").GetString() == port).GetProperty("frame").GetInt32();

    private sealed class 采样任务
    {
        public double 起点;
        public int 末帧;
        public long 次序;
        public Action<int> 回调 = null!;
        /// <summary>
        /// With 起点 1.0 the first sample is due at 1.0 and, after three samples, the next is due at
        /// 1.1.
        /// </summary>
        public double 下一时刻 => 起点 + (已采样 + 1) / 30d;
        public int 已采样 = -1;
        public TaskCompletionSource<bool> 完成 = new();
    }

    private sealed record 图像(WasReader Reader);

    /// <summary>
    /// Per-actor state: Home is the starting position, Height lifts sprites, and Generation is
    /// bumped by each new animation so older sampling callbacks stop drawing.
    /// </summary>
    private sealed class 演员
    {
        public int Id;
        public int Shape;
        public Node2D Root = null!;
        public Sprite2D Sprite = null!;
        public Vector2 Home;
        public int Direction;
        public float Height;
        public int Generation;
        public bool Floating;
        public bool Clone;
        public bool Deleted;
        public double IdleSince;
        public JsonElement Config;
        public string Pose = "guard";
        public readonly List<Sprite2D> Layers = new();
    }

    /// <summary>
    /// Wraps the native FMOD library loaded from the client folder; the constructor creates and
    /// initialises a system, Decode converts one subsound of a sound bank into 16-bit PCM, and
    /// Dispose releases the system and unloads the library.
    /// </summary>
    private sealed class 音频解码 : IDisposable
    {
        private readonly nint _dll;
        private readonly nint _system;
        private readonly Dictionary<string, AudioStreamWav> _cache = new();

        public 音频解码()
        {
            _dll = NativeLibrary.Load(Path.Combine(AssetPaths.Root, "client/native/audio/fmodex64.dll"));
            Check(F<Create>("System_Create")(out _system));
            Check(F<Output>("System_SetOutput")(_system, 2));
            Check(F<Init>("System_Init")(_system, 1, 0, IntPtr.Zero));
        }

        /// <summary>
        /// Looks up the export named "FMOD_" plus the name each time it is called.
        /// </summary>
        private T F<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_dll, "FMOD_" + name));

        private static void Check(int code)
        {
            if (code != 0) throw new InvalidDataException("FMOD=" + code);
        }

        /// <summary>
        /// Decodes one subsound into an AudioStreamWav, cached by the SHA-256 of the bank plus the
        /// index; the bank is written to a temp file named by the hash and loaded from that path.
        /// </summary>
        public AudioStreamWav Decode(byte[] bytes, int index)
        {
            var key = Convert.ToHexString(SHA256.HashData(bytes)) + "/" + index;
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var path = Path.Combine(Path.GetTempPath(), "jiuli-" + key.Split('/')[0] + ".fsb");
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            var name = Marshal.StringToCoTaskMemUTF8(path);
            var sound = IntPtr.Zero;
            try
            {
                Check(F<NewSound>("System_CreateSound")(_system, name, 0, IntPtr.Zero, out sound));
                Check(F<SubSound>("Sound_GetSubSound")(sound, index, out var child));
                Check(F<Format>("Sound_GetFormat")(child, out _, out var format, out var channels, out var bits));
                // Only 16-bit mono or stereo data is accepted; anything else throws before the
                // sample data is locked.
                if (format != 2 || bits != 16 || channels is not (1 or 2))
                    throw new NotSupportedException("FSB解码格式");
                Check(F<Length>("Sound_GetLength")(child, out var length, 2));
                Check(F<Defaults>("Sound_GetDefaults")(child, out var rate, out _, out _, out _));
                // Requests length × channels × 2 bytes from offset 0; the data may come back split
                // into two regions.
                Check(F<Lock>("Sound_Lock")(child, 0, length * (uint)channels * 2, out var first, out var second, out var firstLength, out var secondLength));
                var data = new byte[(int)(firstLength + secondLength)];
                try
                {
                    Marshal.Copy(first, data, 0, (int)firstLength);
                    if (secondLength != 0) Marshal.Copy(second, data, (int)firstLength, (int)secondLength);
                }
                finally { Check(F<Unlock>("Sound_Unlock")(child, first, second, firstLength, secondLength)); }
                var wav = new AudioStreamWav
                {
                    Data = data,
                    MixRate = (int)rate,
                    Stereo = channels == 2,
                    Format = AudioStreamWav.FormatEnum.Format16Bits,
                };
                _cache.Add(key, wav);
                return wav;
            }
            finally
            {
                // The parent sound is released and the path string freed whether decoding
                // succeeded or threw.
                if (sound != IntPtr.Zero) F<Release>("Sound_Release")(sound);
                Marshal.FreeCoTaskMem(name);
            }
        }

        public void Dispose()
        {
            F<Release>("System_Release")(_system);
            NativeLibrary.Free(_dll);
        }

        /// <summary>
        /// Cdecl delegate for the library's exports; each returns a result code that Check turns
        /// into an exception when it is not zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Create(out nint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Defaults(nint sound, out float rate, out float volume, out float pan, out int priority);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Format(nint sound, out int type, out int format, out int channels, out int bits);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Init(nint system, int channels, uint flags, nint data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Length(nint sound, out uint size, uint unit);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Lock(nint sound, uint offset, uint size, out nint first, out nint second, out uint n, out uint m);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NewSound(nint system, nint memory, uint mode, nint info, out nint sound);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Output(nint system, int kind);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Release(nint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SubSound(nint sound, int index, out nint child);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Unlock(nint sound, nint first, nint second, uint n, uint m);
    }
}
