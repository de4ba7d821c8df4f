/*
 * Stages official-server battle results on a Godot node. Prepare checks a BattleEventStream and
 * throws NotSupportedException for any event type or event shape it cannot stage. Otherwise it
 * builds a Plan holding targets, death states and actor definitions, plus either per-hit packets
 * or a tree of recorded operations. PlayScheduledAsync passes the plan to a child
 * OfficialPresentationScheduler, whose execution calls PlayPreparedAsync to run a melee sequence,
 * a single melee or a magic cast, applying results through OfficialBattleResults at start, hit and
 * end. Magic is frame-driven: PlayMagicAsync fills shared fields and awaits a completion source
 * that _Process resolves. Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.Client.Battle.Visual;

public partial class OfficialBattleReplayer : Node
{
    /// <summary>
    /// Event types that can be applied as results. Together with IgnoredInstructions this is the
    /// whitelist Prepare enforces, and IsAtHit filters against it.
    /// </summary>
    static readonly HashSet<string> ResultTypes = ["damage", "hp_changed", "mp_changed", "max_hp_changed",
        "rage_changed", "floating_text", "skill_banner", "skill_tip", "system_tip", "atb_snapshot",
        "battle_end", "trigger_fired", "death", "unit_removed", "attack_result"];
    /// <summary>
    /// Instructions that are accepted but never applied as results; Prepare still reads
    /// action_start to find the acting skill and actor.
    /// </summary>
    static readonly HashSet<string> IgnoredInstructions = ["action_start", "action_end", "anim_play",
        "fx_play", "sfx_play", "wait_marker"];
    /// <summary>
    /// Raised by Mark with a name and a frame. Release and performance_end pass the absolute cast
    /// frame, while sound, attack_start/end, hit and effect_end pass the frame relative to release.
    /// </summary>
    public event Action<string, int>? MarkerReached;
    /// <summary>
    /// Maps a unit number to its entity; set by Init and dereferenced with !, so preparing or
    /// playing before Init throws.
    /// </summary>
    private Func<int, BattleUnitEntity>? _resolve;
    /// <summary>
    /// Playbacks keyed by unit number. PlayPreparedAsync overwrites entries on each play and never
    /// removes them; only ReleaseActors detaches and clears them.
    /// </summary>
    private readonly Dictionary<int, OfficialActorPlayback> _actors = new();
    /// <summary>
    /// Reset to -1 on each play. Magic stores the release-relative hit frame, single melee stores
    /// the frame its hit callback reports, and the packet sequence path leaves it at -1.
    /// </summary>
    public int LastHitFrame { get; private set; } = -1;
    private OfficialBattleResults? _results;
    /// <summary>
    /// Assigned by Init; the null! placeholder means any use before Init fails.
    /// </summary>
    private OfficialMeleePlayback _melee = null!;

    /// <summary>
    /// Absolute frame at which each target, keyed by unit number, began its hit reaction, so
    /// SampleHit receives frames counted from that start; cleared at each magic cast.
    /// </summary>
    private readonly Dictionary<int, int> _hitStarts = new();
    private float _arenaWidth;
    private OfficialBattleField? _field;
    private OfficialBattleBackground? _background;
    /// <summary>
    /// Awaited by PlayMagicAsync; _Process sets its result or exception, and CancelComponents
    /// cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _completion;
    private OfficialPresentationScheduler? _scheduler;
    /// <summary>
    /// Scaled seconds since the cast started, turned into whole frames by _Process.
    /// </summary>
    private double _elapsed;
    /// <summary>
    /// Last frame already processed; starting at -1 makes frame 0 the first one stepped.
    /// </summary>
    private int _previousFrame;
    /// <summary>
    /// Actor's release frame, subtracted to get effect-relative frames.
    /// </summary>
    private int _releaseFrame;
    /// <summary>
    /// One hidden sprite per effect layer per attach point, with its image cache entry and offset;
    /// freed in PlayMagicAsync's finally block.
    /// </summary>
    private readonly List<(Sprite2D Sprite, OfficialPerformanceDefinition.Layer Layer,
        WasAnimCache.Entry Entry, Vector2 Offset)> _visuals = new();
    /// <summary>
    /// Must run before Prepare or any play call. Each call adds a fresh OfficialMeleePlayback
    /// child.
    /// </summary>
    public void Init(Func<int, BattleUnitEntity> resolve, OfficialBattleResults results,
        float arenaWidth, OfficialBattleField? field = null)
    {
        _resolve = resolve;
        _results = results;
        _arenaWidth = arenaWidth;
        _field = field;
        _melee = new OfficialMeleePlayback();
        AddChild(_melee);
    }

    /// <summary>
    /// Returns "" for a missing key or a null value, so Number on a missing field throws from
    /// int.Parse instead of returning a default.
    /// </summary>
    static string Text(BattleEvent ev, string key) => ev.Fields.TryGetValue(key, out object? value)
        ? value?.ToString() ?? "" : "";
    /// <summary>
    /// Parses with the invariant culture; "12" gives 12 and "" throws FormatException.
    /// </summary>
    static int Number(BattleEvent ev, string key) => int.Parse(Text(ev, key), CultureInfo.InvariantCulture);

    /// <summary>
    /// One prepared presentation. Operation is set only for recorded contexts and replaces the
    /// single action. Hits drives melee sequences, HitResults overrides the hit-time events for
    /// magic, and StartResults overrides the events applied before playback. Actor 0 with empty
    /// Targets means there is no action to animate.
    /// </summary>
    public sealed record Plan(BattleEventStream Stream, OfficialPerformanceDefinition? Definition, int Actor,
        int[] Targets, Dictionary<int, OfficialActorDefinition> Actors, Dictionary<int, int> Deaths,
        OfficialMeleeDefinition? Melee = null, bool Evaded = false, HitPacket[]? Hits = null,
        OfficialMeleePlayback.PhysicalSkill? Physical = null, OfficialResultContext? ResultContext = null,
        BattleEvent[]? HitResults = null, OfficialPresentationOperation? Operation = null,
        BattleEvent[]? StartResults = null);
    /// <summary>
    /// One strike. It holds the target, the damage event (null when evaded), the results applied on
    /// impact, an optional death state, an optional nested operation run after the strike, and the
    /// ward state when defended.
    /// </summary>
    public sealed record HitPacket(int Target, BattleEvent? Damage, BattleEvent[] Results, int? LifeState,
        OfficialPresentationOperation? After = null, bool Evaded = false, int? WardState = null);

    /// <summary>
    /// The whitelist check runs before the recorded branch, so an unknown event type throws even
    /// when an explicit context exists.
    /// </summary>
    public Plan Prepare(BattleEventStream stream)
    {
        var context = OfficialResultAdapter.Read(stream);
        foreach (var e in stream.Events)
            if (!ResultTypes.Contains(e.Type) && !IgnoredInstructions.Contains(e.Type))
                throw new NotSupportedException("官服通道尚未接入事件：" + e.Type);
        if (context.HasExplicitContext) return PrepareRecorded(stream, context);
        var damages = stream.Events.Where(e => e.Type == "damage").ToArray();
        var results = stream.Events.Where(e => e.Type == "attack_result").ToArray();
        // The unrecorded path accepts either no attack_result, or exactly one attack_result with
        // outcome "evaded" and no damage events.
        if (results.Length > 1 || results.Any(e => Text(e, "outcome") != "evaded") ||
            (results.Length > 0 && damages.Length > 0)) throw new NotSupportedException(
            "官服本批只接单次普通物理闪避结果");
        bool evaded = results.Length == 1;
        // Distinct "to" values in first-seen order, damages first; damages to 5, 5 and 7 give [5,
        // 7].
        int[] targets = damages.Concat(results).Select(e => Number(e, "to")).Distinct().ToArray();
        var deaths = OfficialBattleDeaths.Prepare(stream, targets);
        if (damages.Length > 0) OfficialDamageNumber.Preload();
        var starts = stream.Events.Where(e => e.Type == "action_start").ToArray();
        // With no action_start, only damage-free, death-free and evasion-free streams pass. Their
        // plan has no definition and no melee, so PlayPreparedAsync applies every event in one
        // batch.
        if (starts.Length == 0)
        {
            if (damages.Length > 0 || deaths.Count > 0 || evaded)
                throw new NotSupportedException("官服尚未接入行动外的伤害与死亡");
            return new(stream, null, 0, [], [], deaths, null, false, null, null, context, null, null);
        }
        // Only the first action_start chooses the skill, the visuals and the actor.
        var skillId = Text(starts[0], "skill_id");
        var physical = OfficialMeleePlayback.LoadPhysicalSkill(skillId);
        // Melee comes from the skill's own melee definition, or Native when physical skill data
        // loads; null selects magic.
        var melee = OfficialMeleeDefinition.ForSkill(skillId) ??
            (physical == null ? null : OfficialMeleeDefinition.Native);
        // A lone return skill without melee gets a plain apply-all plan.
        if (melee == null && OfficialMeleeDefinition.IsReturnSkill(skillId) && starts.Length == 1)
            return new(stream, null, 0, [], [], deaths, null, false, null, null, context, null, null);
        int actor = Number(starts[0], "actor_id");
        // A second action_start is allowed only for the same actor, and only when it is the melee
        // definition's return skill.
        bool nested = melee != null && starts.Length == 2 && Number(starts[1], "actor_id") == actor &&
            melee.IsReturn(Text(starts[1], "skill_id"));
        if (starts.Length != 1 && !nested) throw new NotSupportedException("嵌套或反应行动尚未接入官服演出");
        // Evasion is staged only for non-physical melee whose attack_result comes from the actor
        // and targets another unit.
        if (evaded && (physical != null || melee == null || Number(results[0], "from") != actor ||
            targets[0] == actor)) throw new NotSupportedException("官服当前闪避入口只支持单次普通近战");
        // Unevaded melee needs at least one damage event, all of them physical and aimed at units
        // other than the actor.
        if (melee != null && !evaded && (damages.Length == 0 || damages.Any(e =>
            Text(e, "kind") != "physical" || Number(e, "to") == actor)))
            throw new NotSupportedException("官服普通近战需要服务端物理命中结果");
        if (damages.Any(e => Number(e, "from") != actor))
            throw new NotSupportedException("反应伤害演出尚未接入官服通道");
        var (definition, actors) = PrepareVisual(skillId, actor, targets, deaths, melee, physical);
        // Per-hit packets are built only for melee with several damages or physical skill data;
        // other melee plays one strike that applies all hit results together.
        var hits = melee != null && (damages.Length > 1 || physical != null) ?
            PreparePhysicalHits(stream, actor, deaths) : null;
        return new(stream, definition, actor, targets, actors, deaths, melee, evaded, hits, physical, context, null, null);
    }
    /// <summary>
    /// Turns the recorded result tree into an operation tree. Actions become PrepareRecordedAction
    /// operations, batches become sequences of their children in order, and loose events become
    /// Invoke steps that apply that event directly. The returned plan drives playback only through
    /// Operation.
    /// </summary>
    Plan PrepareRecorded(BattleEventStream stream, OfficialResultContext context)
    {
        OfficialPresentationOperation PrepareNode(OfficialResultNode node)
        {
            if (node is OfficialActionContext action) return PrepareRecordedAction(context, action);
            if (node is OfficialEffectBatch batch)
                return new OfficialPresentationOperation.Sequence(batch.Children.Select(PrepareNode).ToArray());
            var ev = ((OfficialResultEvent)node).Event;
            // Outside an action, only these four event types may appear.
            if (ev.Type is not ("trigger_fired" or "system_tip" or "atb_snapshot" or "battle_end"))
                throw new NotSupportedException($"官服行动外结果尚未接入：{ev.Id}/{ev.Type}");
            return new OfficialPresentationOperation.Invoke($"stream_result:{ev.Id}",
                execution => { execution.Token.ThrowIfCancellationRequested();
                _results!.Apply(ev); return Task.CompletedTask; });
        }
        var operation = new OfficialPresentationOperation.Sequence(context.Roots.Select(PrepareNode).ToArray());
        return new(stream, null, 0, [], [], new(), null, false, null, null, context, null, operation);
    }

    /// <summary>
    /// Yields actions directly under the given nodes, descending through effect batches but not
    /// into actions; nested actions are handled by the recursive PrepareRecordedAction.
    /// </summary>
    static IEnumerable<OfficialActionContext> ChildActions(IEnumerable<OfficialResultNode> nodes)
    {
        foreach (var node in nodes) if (node is OfficialActionContext action) yield return action;
        else if (node is OfficialEffectBatch batch) foreach (var childAction in ChildActions(batch.Children))
            yield return childAction;
    }

    /// <summary>
    /// Builds the operation for one recorded action. Nested child actions run before it, after it,
    /// or between two of its impacts, decided by comparing event id ranges.
    /// </summary>
    OfficialPresentationOperation PrepareRecordedAction(OfficialResultContext context, OfficialActionContext action)
    {
        var declaration = action.Declaration;
        var actor = int.Parse(declaration.ActorId, CultureInfo.InvariantCulture);
        var actionStream = new BattleEventStream { Events = [.. action.Events] };
        var impacts = OfficialResultAdapter.ReadImpacts(context, declaration.Id);
        // Start results are IsAtStart events plus every event of a batch whose SourceKind is
        // "cost"; they replace the IsAtStart filter during playback.
        var startResults = action.Events.Where(ev => IsAtStart(ev) ||
            (ev.Context?.EffectBatchId is int batchId &&
             context.Batches[batchId].Declaration.SourceKind == "cost")).ToArray();
        var starts = startResults.Select(ev => ev.Id).ToHashSet();
        var children = ChildActions(action.Children).OrderBy(child => child.FirstEventId).ToArray();
        // Actions with no impact are rejected.
        if (impacts.Count == 0) throw new NotSupportedException(
            $"官服无伤害行动或前置失败结果尚未接入：{declaration.CommandId}");
        var targets = impacts.SelectMany(impact => impact.Targets).Select(target => target.Target)
            .Distinct().ToArray();
        var deaths = OfficialBattleDeaths.Prepare(actionStream, targets);
        var physical = OfficialMeleePlayback.LoadPhysicalSkill(declaration.CommandId);
        var melee = OfficialMeleeDefinition.ForSkill(declaration.CommandId) ??
            (physical == null ? null : OfficialMeleeDefinition.Native);
        var (definition, actors) = PrepareVisual(declaration.CommandId, actor, targets,
            deaths, melee, physical);
        if (melee == null && action.Events.Any(ev => ev.Type == "attack_result"))
            throw new NotSupportedException(
                $"官服法术命中反应分派尚未接入：{declaration.CommandId}");
        OfficialDamageNumber.Preload();
        var before = new List<OfficialPresentationOperation>();
        var after = new List<OfficialPresentationOperation>();
        var childrenByImpact = new Dictionary<int, List<OfficialPresentationOperation>>();
        foreach (var child in children)
        {
            // With impacts [10,15) and [20,25), a child ending at or before 10 goes before and one
            // starting at or after 25 goes after. A child spanning [15,20) fits gap 0, while
            // [12,18) finds no gap and throws.
            if (child.EndEventIdExclusive <= impacts[0].FirstEventId)
                before.Add(PrepareRecordedAction(context, child));
            else if (child.FirstEventId >= impacts[^1].EndEventIdExclusive)
                after.Add(PrepareRecordedAction(context, child));
            else
            {
                int impactIndex = -1;
                for (int index = 0; index + 1 < impacts.Count; index++)
                    if (child.FirstEventId >= impacts[index].EndEventIdExclusive &&
                        child.EndEventIdExclusive <= impacts[index + 1].FirstEventId)
                { impactIndex = index; break; }
                // Mid-action children need melee, because only hit packets can carry an After
                // operation.
                if (impactIndex < 0 || melee == null)
                    throw new NotSupportedException(
                        $"官服命中过程中的子行动插入尚未接入：{child.Declaration.CommandId}");
                if (!childrenByImpact.TryGetValue(impactIndex, out var list))
                    childrenByImpact.Add(impactIndex, list = []);
                list.Add(PrepareRecordedAction(context, child));
            }
        }
        HitPacket[]? hits = null;
        BattleEvent[]? sequenceResults = null;
        if (melee != null)
        {
            // Each gap's children run as the After operation of the hit just before that gap;
            // packet indexes match impact indexes.
            hits = PrepareRecordedPhysicalHits(context, declaration.Id, actor, deaths, impacts, starts);
            foreach (var item in childrenByImpact)
                hits[item.Key] = hits[item.Key] with
                { After = new OfficialPresentationOperation.Sequence(item.Value) };
        }
        else
        {
            // Magic supports exactly one impact. Its target events, sorted by id, become
            // HitResults applied at the hit frame.
            if (impacts.Count != 1) throw new NotSupportedException(
                $"官服经典法术多生效点执行尚未接入：{declaration.CommandId}");
            sequenceResults = impacts[0].Targets.SelectMany(target => target.Events)
                .OrderBy(ev => ev.Id).ToArray();
            if (sequenceResults.Where(ev => ev.Type == "damage").Any(ev =>
                Number(ev, "from") != actor)) throw new NotSupportedException(
                "官服法术生效批次包含独立反应伤害");
            var unitResults = sequenceResults.Select(ev => ev.Id).ToHashSet();
            // Every hit-time damage or resource change in the action must belong to the impact or
            // the start set; anything left over throws.
            foreach (var result in action.Events.Where(IsAtHit))
            {
                string type = result.Type;
                if ((type is "damage" or "hp_changed" or "mp_changed" or "max_hp_changed" or "rage_changed")
                    && !unitResults.Contains(result.Id) && !starts.Contains(result.Id))
                    throw new NotSupportedException(
                        $"官服法术行动存在尚未编排的独立结果：{result.Id}/{result.Type}");
            }
        }
        var plan = new Plan(actionStream, definition, actor, targets, actors, deaths,
            melee, false, hits, physical, context, sequenceResults, null, startResults);
        // The before list is reused: the action's own Invoke goes after the earlier children,
        // followed by the later ones.
        var operations = before;
        operations.Add(new OfficialPresentationOperation.Invoke($"action:{declaration.Id}:{declaration.CommandId}",
            execution => PlayPreparedAsync(plan, execution)));
        operations.AddRange(after);
        return new OfficialPresentationOperation.Sequence(operations);
    }

    (OfficialPerformanceDefinition? Definition, Dictionary<int, OfficialActorDefinition> Actors) PrepareVisual(
        string skill, int actor, int[] targets, Dictionary<int, int> deaths, OfficialMeleeDefinition? melee,
        OfficialMeleePlayback.PhysicalSkill? physical)
    {
        // Resolves the caster first and throws if it is not ready, then loads and preloads what
        // playback needs.
        var caster = _resolve!(actor) ?? throw new InvalidOperationException("官服演出施法者未就绪：" + actor);
        // Melee is refused when the caster's 攻击方式 equals 1.
        if (melee != null && caster.攻击方式 == 1)
            throw new NotSupportedException("官服弓弩远程播放器尚未接入，不能走近战");
        // A magic definition is loaded only when there is no melee, keyed by skill and
        // !caster.IsEnemy.
        var definition = melee == null ? OfficialPerformanceDefinition.Load(skill, !caster.IsEnemy) : null;
        if (definition?.Sound is { } sound) OfficialBattleSound.Preload(sound.Key);
        if (definition?.CastSound is { } castSound) OfficialBattleSound.Preload(castSound);
        // Field effects are placed through _field during preparation; with no field this throws.
        if (definition?.IsField == true)
            (_field ?? throw new NotSupportedException("官服全场法术缺少战场上下文")).Place(
                _resolve!(actor), targets.Select(target => _resolve!(target)).ToArray());
        var actors = new Dictionary<int, OfficialActorDefinition>();
        // Appending the actor before Distinct loads a self-targeting actor only once, which keeps
        // Dictionary.Add from throwing on a duplicate key.
        foreach (int number in targets.Append(actor).Distinct())
        {
            var unit = _resolve!(number) ?? throw new InvalidOperationException("官服演出实体未就绪：" + number);
            actors.Add(number, OfficialActorDefinition.Load(unit));
        }
        if (physical != null) OfficialMeleePlayback.PreloadPhysicalActor(physical, actors[actor]);
        if (melee != null)
        {
            var clip = actors[actor].Actions[melee.Attack];
            // The melee attack clip must have exactly one frame with attribute bit 1 and exactly
            // one with bit 2.
            if (clip.Frames.Count(key => (key.Attributes & 1) != 0) != 1 ||
                clip.Frames.Count(key => (key.Attributes & 2) != 0) != 1)
                throw new NotSupportedException("多段攻击描述尚未接入本批官服近战");
        }
        // Deaths under magic are allowed only with exactly one attack entry.
        if (deaths.Count > 0 && definition != null && definition.Attacks.Length != 1)
            throw new NotSupportedException("官服多段受击的死亡时点尚未接入");
        return (definition, actors);
    }

    /// <summary>
    /// Builds one packet per impact in order, so packet indexes line up with the childrenByImpact
    /// keys. Each impact must have exactly one target.
    /// </summary>
    static HitPacket[] PrepareRecordedPhysicalHits(OfficialResultContext context, int actionId, int actor,
        Dictionary<int, int> deaths, IReadOnlyList<OfficialImpactResult> impacts, HashSet<int> startIds)
    {
        var packets = new List<HitPacket>();
        foreach (var impact in impacts)
        {
            if (impact.Targets.Count != 1)
                throw new NotSupportedException("官服同一物理生效批次的多目标执行尚未接入：" + impact.BatchId);
            var parent = context.Batches[impact.BatchId].Declaration.Parent;
            // Walks up the parent batches within the same action. A normal_hit batch from another
            // skill is rejected unless both skills have melee definitions.
            while (parent is not null && parent.ActionId == actionId && parent.EffectBatchId is int batchId)
            {
                var batch = context.Batches[batchId].Declaration;
                if (batch.SourceKind == "normal_hit" &&
                    batch.SourceId != context.Actions[actionId].Declaration.CommandId &&
                    (OfficialMeleeDefinition.ForSkill(batch.SourceId) == null ||
                     OfficialMeleeDefinition.ForSkill(context.Actions[actionId].Declaration.CommandId) == null))
                    throw new NotSupportedException("官服逐击技能身份尚未绑定独立演出：" + batch.SourceId);
                parent = batch.Parent;
            }
            var target = impact.Targets[0];
            var damages = target.Events.Where(ev => ev.Type == "damage").ToArray();
            var reactions = target.Events.Where(ev => ev.Type == "attack_result").ToArray();
            bool evaded = reactions.Length == 1 && Text(reactions[0], "outcome") == "evaded";
            bool defended = reactions.Length == 1 && Text(reactions[0], "outcome") == "defended";
            // At most one reaction is allowed; it must be evaded or defended, and must go from the
            // actor to this target.
            if (reactions.Length > 1 || (reactions.Length == 1 && !evaded && !defended) ||
                reactions.Any(ev => Number(ev, "from") != actor || Number(ev, "to") != target.Target))
                throw new NotSupportedException("官服物理命中反应结果不支持：" + impact.BatchId);
            if (evaded)
            {
                if (damages.Length != 0 ||
                    target.Events.Any(ev => ev.Type is "death" or "unit_removed" or "hp_changed"))
                    throw new NotSupportedException("官服闪避结果不能同时包含伤害/死亡：" + impact.BatchId);
                // An evaded packet carries no damage event, no results and no death.
                packets.Add(new HitPacket(target.Target, null, [], null, null, true));
                continue;
            }
            // A hit needs exactly one physical damage event from the actor to this non-actor
            // target, with no source_passive field.
            if (damages.Length != 1 || Text(damages[0], "kind") != "physical" ||
                Number(damages[0], "from") != actor || Number(damages[0], "to") != target.Target ||
                target.Target == actor || damages[0].Fields.ContainsKey("source_passive"))
                throw new NotSupportedException("官服物理生效批次包含尚未接入的附加或反应结果：" + impact.BatchId);
            var deathEvents = target.Events.Where(ev => ev.Type == "death").ToArray();
            if (deathEvents.Length > 1 || deathEvents.Any(ev => Number(ev, "unit_id") != target.Target))
                throw new NotSupportedException("官服物理生效批次死亡归属不一致：" + impact.BatchId);
            // Life state comes from the deaths map only when this batch has a death event; ward
            // state is read from official_ward_state only when defended.
            int? life = deathEvents.Length == 1 ? deaths[target.Target] : null;
            int? ward = defended ? Number(reactions[0], "official_ward_state") : null;
            if (defended && deathEvents.Length != 0)
                throw new NotSupportedException("官服防御致死反应尚未接入");
            packets.Add(new HitPacket(target.Target, damages[0], target.Events.Where(IsAtHit).ToArray(),
                life, null, false, ward));
        }
        // Cross-checks packed results against all hit-time results of the action.
        var packed = packets.SelectMany(packet => packet.Results).Select(ev => ev.Id).ToHashSet();
        foreach (var result in context.Actions[actionId].Events.Where(IsAtHit))
            if ((result.Type is "damage" or "hp_changed" or "mp_changed" or "max_hp_changed" or "rage_changed")
                && !packed.Contains(result.Id) && !startIds.Contains(result.Id))
                throw new NotSupportedException($"官服物理行动存在尚未编排的独立结果：{result.Id}/{result.Type}");
        // Every dying unit needs a packet that carries its life state.
        if (deaths.Keys.Any(unit => !packets.Any(packet => packet.Target == unit && packet.LifeState.HasValue)))
            throw new NotSupportedException("官服死亡未关联到明确的物理生效批次");
        return packets.ToArray();
    }

    /// <summary>
    /// Unrecorded packet builder. Non-damage hit events collect in pending, and each damage must be
    /// followed immediately by hp_changed for the same target. For example, [rage_changed 7, damage
    /// to 7, hp_changed 7] yields one packet with three results.
    /// </summary>
    static HitPacket[] PreparePhysicalHits(BattleEventStream stream, int actor, Dictionary<int, int> deaths)
    {
        var packets = new List<HitPacket>();
        var pending = new List<BattleEvent>();
        var events = stream.Events;
        for (int index = 0; index < events.Count; index++)
        {
            var ev = events[index];
            if (!IsAtHit(ev)) continue;
            if (ev.Type != "damage") { pending.Add(ev); continue; }
            int target = Number(ev, "to");
            if (Text(ev, "kind") != "physical" || Number(ev, "from") != actor || target == actor ||
                ev.Fields.ContainsKey("source_passive"))
                throw new NotSupportedException("官服连续普攻尚未接入反应或附加伤害");
            if (index + 1 >= events.Count || events[index + 1].Type != "hp_changed" ||
                Number(events[index + 1], "unit_id") != target)
                throw new NotSupportedException("官服逐击结果缺少紧随伤害的目标气血记录：" + ev.Id);
            // The pre-increment consumes the hp event so the loop does not scan it again.
            var hp = events[++index];
            // source_event_ref is optional, but when it is present it must equal the damage id.
            if (hp.Fields.ContainsKey("source_event_ref") && Number(hp, "source_event_ref") != ev.Id)
                throw new NotSupportedException("官服逐击结果的气血关联不一致：" + ev.Id);
            // Pending may hold no hp or mp changes, and no rage or max-hp changes for a unit other
            // than this target.
            if (pending.Any(item => (item.Type is "hp_changed" or "mp_changed") ||
                ((item.Type is "rage_changed" or "max_hp_changed") && Number(item, "unit_id") != target)))
                throw new NotSupportedException("官服连续攻击尚未接入行动内额外资源变化");
            // Life is set only when is_lethal is "true" (case-insensitive) and the target has a
            // death entry.
            int? life = Text(ev, "is_lethal").Equals("true", StringComparison.OrdinalIgnoreCase) &&
                deaths.TryGetValue(target, out int state) ? state : null;
            pending.Add(ev);
            pending.Add(hp);
            packets.Add(new HitPacket(target, ev, pending.ToArray(), life));
            pending.Clear();
        }
        // Resource changes left after the last damage throw; other leftover pending events are
        // dropped.
        if (pending.Any(item => item.Type is "hp_changed" or "mp_changed" or "rage_changed" or "max_hp_changed"))
            throw new NotSupportedException("官服连续攻击尚未接入无命中关联的收尾资源变化");
        if (deaths.Any(pair => !packets.Any(packet => packet.Target == pair.Key && packet.LifeState.HasValue)))
            throw new NotSupportedException("官服连续攻击死亡缺少对应致死一击");
        return packets.ToArray();
    }

    /// <summary>
    /// Creates a scheduler per call and keeps it in _scheduler so CancelPresentation can reach it.
    /// Unrecorded plans are wrapped in one Invoke. The finally block clears the reference and frees
    /// the node if it is still valid.
    /// </summary>
    public async Task PlayScheduledAsync(Plan plan)
    {
        var scheduler = new OfficialPresentationScheduler();
        _scheduler = scheduler;
        AddChild(scheduler);
        try
        {
            var root = plan.Operation ?? new OfficialPresentationOperation.Invoke(
                "existing_action", execution => PlayPreparedAsync(plan, execution));
            await scheduler.PlayAsync(root, plan.ResultContext);
        }
        finally
        {
            _scheduler = null;
            if (GodotObject.IsInstanceValid(scheduler)) scheduler.QueueFree();
        }
    }
    /// <summary>
    /// Also cancels components directly, so a running magic or melee stops even if no scheduler is
    /// active.
    /// </summary>
    public void CancelPresentation()
    {
        _scheduler?.Cancel();
        CancelComponents();
    }
    private void CancelComponents()
    {
        // Canceling the source makes the await in PlayMagicAsync throw, which runs its cleanup.
        _completion?.TrySetCanceled();
        _melee?.CancelPresentation();
    }
    public Task PlayAsync(Plan plan) => PlayScheduledAsync(plan);

    /// <summary>
    /// The registration routes token cancellation to CancelComponents for the whole action and is
    /// disposed on exit.
    /// </summary>
    async Task PlayPreparedAsync(Plan plan, OfficialPresentationScheduler.Execution execution)
    {
        using var cancellation = execution.Token.Register(CancelComponents);
        execution.Token.ThrowIfCancellationRequested(); LastHitFrame = -1;
        foreach (var (number, definition) in plan.Actors)
            _actors[number] = OfficialActorPlayback.Attach(_resolve!(number), definition);
        // Without hit packets, deaths are configured up front; with packets, each strike
        // configures its own death.
        foreach (var death in plan.Hits is null ? plan.Deaths : new())
        {
            var deathDefinition = OfficialDeathDefinition.Current;
            _actors[death.Key].ConfigureNativeDeath(
                deathDefinition, death.Value, deathDefinition.NormalDeadType, _arenaWidth);
        }
        // With neither a definition nor melee, every event is applied at once and no animation
        // plays.
        if (plan.Definition == null && plan.Melee == null)
        {
            _results!.ApplyBatch(plan.Stream.Events);
            return;
        }
        // Recorded actions use StartResults; otherwise the IsAtStart filter picks the events
        // applied before animation.
        foreach (var result in plan.StartResults ?? [.. plan.Stream.Events.Where(IsAtStart)])
            _results!.Apply(result);
        if (plan.Melee is { } melee && plan.Hits is { } packets)
        {
            // Each strike applies its packet results on impact, defends when a ward state exists,
            // configures death when a life state exists, and may run a nested operation through
            // the same execution.
            var strikes = packets.Select(packet => new OfficialMeleePlayback.Strike(
                    _actors[packet.Target], () => _results!.ApplyBatch(packet.Results), packet.Evaded,
                    packet.WardState is { } wardState ? new OfficialActorDefend(
                        _actors[packet.Target], _actors[plan.Actor], wardState) : null,
                    () =>
                    {
                        if (packet.LifeState is { } life)
                            _actors[packet.Target].ConfigureNativeDeath(
                                OfficialDeathDefinition.Current, life,
                                OfficialDeathDefinition.Current.NormalDeadType, _arenaWidth);
                    },
                    packet.After is null ? null : () => execution.RunOperation(packet.After)))
                .ToArray();
            await _melee.PlaySequenceAsync(melee, _actors[plan.Actor],
                strikes, Mark, plan.Physical);
        }
        else if (plan.Melee is { } strict)
        {
            // Single melee hits only the first target; its callback applies hit results and
            // records the frame.
            await _melee.PlayAsync(strict, _actors[plan.Actor], _actors[plan.Targets[0]],
                frame => { _results!.ApplyBatch(plan.HitResults?.Where(IsAtHit) ?? plan.Stream.Events.Where(IsAtHit));
                    LastHitFrame = frame; }, Mark, plan.Evaded);
        }
        else
        {
            // Definition is non-null here, because the no-definition, no-melee case returned
            // earlier.
            await PlayMagicAsync(plan.Definition, _actors[plan.Actor],
                [.. plan.Targets.Select(target => _actors[target])],
                () => _results!.ApplyBatch(plan.HitResults?.Where(IsAtHit) ?? plan.Stream.Events.Where(IsAtHit)));
        }
        // Closing results run in a fixed order: removals, then ATB snapshots, then battle end,
        // each group in stream order.
        foreach (var ev in plan.Stream.Events.Where(e => e.Type == "unit_removed")) _results!.Apply(ev);
        foreach (var ev in plan.Stream.Events.Where(e => e.Type == "atb_snapshot")) _results!.Apply(ev);
        foreach (var ev in plan.Stream.Events.Where(e => e.Type == "battle_end")) _results!.Apply(ev);
    }

    /// <summary>
    /// Drives one cast through the fields shared with _Process, so only one magic cast can run at a
    /// time. It attaches sprites, starts the cast and awaits the completion that _Process sets.
    /// </summary>
    public async Task PlayMagicAsync(OfficialPerformanceDefinition definition, OfficialActorPlayback actor,
        OfficialActorPlayback[] targets, Action hit, OfficialBattleField? field = null)
    {
        if (definition.Sound != null) OfficialBattleSound.Preload(definition.Sound.Key);
        if (definition.CastSound != null) OfficialBattleSound.Preload(definition.CastSound);
        (Node2D Parent, Vector2 Offset)? fieldPlacement = definition.IsField
            ? (field ?? _field ?? throw new NotSupportedException("官服全场法术缺少战场上下文")).Place(
                actor.Unit, targets.Select(target => target.Unit).ToArray()) : null;
        // Resets hit and frame state so _Process starts from frame 0 for this cast.
        LastHitFrame = -1; _magic = new(definition, actor, targets, hit);
        _elapsed = 0; _previousFrame = -1;
        _releaseFrame = actor.ReleaseFrame;
        var backgroundField = field ?? _field;
        if (backgroundField != null)
        {
            // The background end is the At of the first cast-clip frame with attribute bit 2, or
            // null. The background runs until _releaseFrame + EndFrame.
            int? end = actor.Definition.Actions[actor.Definition.Cast].Frames
                .Where(key => (key.Attributes & 2) != 0).Select(key => (int?)key.At).FirstOrDefault();
            _background = new(backgroundField.Root, backgroundField.Size, definition.MagicId, definition.BackgroundColor, definition.BackgroundAlpha, end,
                _releaseFrame + definition.EndFrame);
        }
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // _Process when the result is set.
        _hitStarts.Clear(); _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        GameLog.I($"[OfficialBattle.START] actor={actor.Unit.UnitNumber} id={definition.MagicId} " +
            $"source={definition.SourceSha} release={_releaseFrame} targets={string.Join(',', targets.Select(target => target.Unit.UnitNumber))}");
        try
        {
            // Attach points are each target, offset by Part (Walk uses TopOffset, Stand uses
            // CenterOffset, anything else zero) and drawn behind the parent for Fly, or else the
            // single field placement.
            foreach (var (attachParent, offset, behindParent) in fieldPlacement is null
                ? targets.Select(target =>
                {
                    Node2D parent = target.Unit;
                    Vector2 visualOffset = definition.Part switch
                    {
                        OfficialPerformanceDefinition.AnchorPart.Walk => target.Definition.TopOffset,
                        OfficialPerformanceDefinition.AnchorPart.Stand => target.Definition.CenterOffset,
                        _ => Vector2.Zero
                    };
                    return (parent, visualOffset, definition.Part == OfficialPerformanceDefinition.AnchorPart.Fly);
                }).ToArray()
                : [(fieldPlacement.Value.Parent, fieldPlacement.Value.Offset, false)])
            foreach (var layer in definition.Layers.OrderBy(definitionLayer => definitionLayer.Z))
            {
                // Field or multi-layer effects add LayerBaseZ; for example, base 100 with layer Z
                // 2 gives 102.
                int z = definition.IsField || definition.Layers.Length > 1 ? definition.LayerBaseZ + layer.Z : layer.Z;
                var sprite = new Sprite2D { Centered = false, Visible = false, ZIndex = z,
                    ShowBehindParent = behindParent };
                attachParent.AddChild(sprite);
                _visuals.Add((sprite, layer, definition.Images[layer.Image], offset));
                GameLog.I($"[OfficialBattle.ATTACH] id={definition.MagicId} parent={attachParent.Name} field={definition.IsField} part={definition.Part} offset={offset} source_layer_z={layer.Z} base_z={definition.LayerBaseZ} display_z={sprite.ZIndex} behind={sprite.ShowBehindParent}");
            }
            // BeginCast runs before any frame is sampled; cast_start and cast_sound are marked at
            // frame 0.
            actor.BeginCast(); Mark("cast_start", 0);
            if (definition.CastSound is { } castSound)
            { OfficialBattleSound.Play(this, castSound); Mark("cast_sound", 0);
                GameLog.I($"[OfficialBattle.CAST_SOUND] id={definition.MagicId} side={definition.SelectedSide} key={castSound} frame=0"); }
            await _completion.Task;
            GameLog.I($"[OfficialBattle.DONE] actor={actor.Unit.UnitNumber} id={definition.MagicId} hit={LastHitFrame} " +
                $"duration={_elapsed:F3}s");
        }
        finally
        {
            // Cleanup runs on success, fault or cancel. It stops unfinished participants, frees
            // sprites, releases the background and nulls _magic and _completion so _Process goes
            // idle.
            foreach (var participant in targets.Append(actor))
                if (GodotObject.IsInstanceValid(participant) && (!participant.CastFinished || !participant.HitFinished))
                    participant.CancelPresentation();
            foreach (var visual in _visuals) if (GodotObject.IsInstanceValid(visual.Sprite)) visual.Sprite.QueueFree();
            _visuals.Clear();
            _background?.Release(); _background = null;
            _magic = null; _completion = null;
        }
    }

    /// <summary>
    /// PlayPreparedAsync never detaches playbacks, so this is what releases them.
    /// </summary>
    public void ReleaseActors()
    {
        foreach (var actor in _actors.Values) if (GodotObject.IsInstanceValid(actor)) actor.Detach();
        _actors.Clear();
    }
    /// <summary>
    /// Leaving the tree cancels any running presentation.
    /// </summary>
    public override void _ExitTree() { CancelPresentation(); base._ExitTree(); }
    /// <summary>
    /// Arguments of the active cast, read each frame by _Process.
    /// </summary>
    sealed record MagicPlayback(OfficialPerformanceDefinition Definition, OfficialActorPlayback Actor,
        OfficialActorPlayback[] Targets, Action Hit);
    MagicPlayback? _magic;
    /// <summary>
    /// Steps every whole frame since the previous tick, so slow ticks skip none. At AxisFps 30 with
    /// 0.1 s elapsed, frame is 3 and frames 0 to 3 are processed.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_magic is null || _completion is null || _completion.Task.IsCompleted) return;
        var definition = _magic.Definition;
        // Exceptions while stepping fault the completion, so PlayMagicAsync throws instead of the
        // engine loop.
        try
        {
            _elapsed += delta * BattleScene.全局速度倍率;
            int frame = (int)Math.Floor(_elapsed * definition.AxisFps);
            for (int current = _previousFrame + 1; current <= frame; current++)
            {
                _magic.Actor.SampleCast(current); _background?.Sample(current);
                // Frame relative to release; it is negative before release, so effect events wait
                // for it.
                int released = current - _releaseFrame;
                if (released == 0) Mark("release", current);
                if (definition.Sound is { } cue && released == cue.Frame)
                { OfficialBattleSound.Play(this, cue.Key); Mark("sound", released); }
                foreach (var attack in definition.Attacks)
                {
                    // At an attack's start, every target begins its hit and its start frame is
                    // recorded.
                    if (released == attack.Start)
                    { foreach (var target in _magic.Targets)
                        { target.BeginHit(_magic.Actor.Unit.Position, attack.Duration);
                            _hitStarts[target.Unit.UnitNumber] = current; } Mark("attack_start", released); }
                    if (released == attack.Start + attack.Duration) Mark("attack_end", released);
                }
                foreach (var target in _magic.Targets)
                    if (_hitStarts.TryGetValue(target.Unit.UnitNumber, out int hitStart))
                    { target.SampleHit(current - hitStart);
                        // Each hit target's ZIndex follows its Y position plus ZBoost.
                        target.Unit.ZIndex = (int)target.Unit.Position.Y + target.Unit.ZBoost; }
                // The hit callback fires once, exactly at HitFrame, followed by each target's hit
                // sound.
                if (released == definition.HitFrame) { _magic.Hit();
                    foreach (var target in _magic.Targets) target.PlayHitSound();
                    LastHitFrame = released; Mark("hit", released); }
                if (released == definition.EndFrame) Mark("effect_end", released);
                // Finishes once past EndFrame with the cast, all hits and the background (if any)
                // finished; the break stops further frame stepping.
                if (released >= definition.EndFrame && _magic.Actor.CastFinished && _magic.Targets.All(target => target.HitFinished) &&
                    (_background?.Finished ?? true))
                { Mark("performance_end", current); _completion.TrySetResult(true); break; }
            }
            _previousFrame = frame;
            // A layer shows while Begin <= effectFrame < End. With Begin 2, End 6 and effectFrame
            // 4 it uses ImageFrames[2], positioned at offsets minus that frame's X and Y.
            int effectFrame = frame - _releaseFrame;
            foreach (var visual in _visuals)
            {
                bool active = effectFrame >= visual.Layer.Begin && effectFrame < visual.Layer.End;
                if (active)
                {
                    int imageFrame = visual.Layer.ImageFrames[effectFrame - visual.Layer.Begin];
                    var frameData = visual.Entry.Frames[imageFrame];
                    visual.Sprite.Texture = visual.Entry.Textures[imageFrame];
                    visual.Sprite.Position = visual.Offset + visual.Layer.Offset +
                        new Vector2(-frameData.X, -frameData.Y);
                    // A missing texture keeps the sprite hidden.
                    active = visual.Sprite.Texture != null;
                }
                visual.Sprite.Visible = active;
            }
        }
        catch (Exception exception) { _completion.TrySetException(exception); }
    }

    /// <summary>
    /// Start results are banners and tips, plus mp_changed whose source field matches the listed
    /// text.
    /// </summary>
    static bool IsAtStart(BattleEvent ev) => ev.Type is "skill_banner" or "skill_tip" or "system_tip" ||
        (ev.Type == "mp_changed" && Text(ev, "source") == "技能消耗");
    /// <summary>
    /// Hit results are whitelisted types other than start results and the end or structural types
    /// applied elsewhere.
    /// </summary>
    static bool IsAtHit(BattleEvent ev) => ResultTypes.Contains(ev.Type) && !IsAtStart(ev) &&
        ev.Type is not ("atb_snapshot" or "battle_end" or "trigger_fired" or "death" or "unit_removed" or "attack_result");
    /// <summary>
    /// Every marker is logged and then raised, including those passed in from melee playback.
    /// </summary>
    void Mark(string name, int frame) { GameLog.I($"[OfficialBattle.MARKER] name={name} frame={frame}"); MarkerReached?.Invoke(name, frame); }
}
