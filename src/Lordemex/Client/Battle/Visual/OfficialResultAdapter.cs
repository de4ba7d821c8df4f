/*
 * Turns a battle event stream and its optional result-context declarations into a validated tree
 * of actions, effect batches and loose events, and then extracts per-target damage results from
 * that tree. Read checks event order, parses the action and batch declarations, checks every
 * cross-reference and every event's membership, then hands off to BuildTree. BuildTree walks down
 * from a root owner through BuildChildren, with one BuildState passed by ref so that all levels
 * fill the same node dictionaries. ReadImpacts works only on a context that Read produced with its
 * declarations and resolves each target's damage batch to its dispatching batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.Client.Battle.Visual
{
    public static class OfficialResultAdapter
    {
        /// <summary>
        /// Streams whose meta has no version get a flat context with no tree, but only if nothing
        /// in them hints at context data. Versioned streams must be version 1 and fully declared
        /// before validation and tree building run.
        /// </summary>
        public static OfficialResultContext Read(BattleEventStream stream)
        {
            var events = stream.Events.ToArray();
            ValidateEventOrder(events);
            var meta = stream.StreamMeta;
            if (!meta.ResultContextVersion.HasValue)
            {
                // A stream without a version must not carry any per-event context or any result
                // metadata; partial context data is rejected rather than ignored.
                if (events.Any(ev => ev.Context is not null) ||
                    meta.ResultStreamId is not null || meta.ResultActions is not null || meta.ResultBatches is not null)
                    throw new InvalidDataException("官服结果上下文缺少版本声明");
                return new OfficialResultContext("", false, Array.AsReadOnly(events),
                    new ReadOnlyDictionary<int, OfficialActionContext>(new Dictionary<int, OfficialActionContext>()),
                    new ReadOnlyDictionary<int, OfficialEffectBatch>(new Dictionary<int, OfficialEffectBatch>()),
                    Array.Empty<OfficialResultNode>());
            }

            if (meta.ResultContextVersion != 1)
                throw new NotSupportedException("官服结果上下文版本尚未支持：" + meta.ResultContextVersion);
            if (string.IsNullOrWhiteSpace(meta.ResultStreamId) || meta.ResultActions is null || meta.ResultBatches is null)
                throw new InvalidDataException("官服结果上下文声明不完整");
            var streamId = meta.ResultStreamId;
            var actions = ReadActions(meta.ResultActions);
            var batches = ReadBatches(meta.ResultBatches, actions);
            // ValidateEventOrder has already guaranteed unique ids, so ToDictionary cannot fail
            // here on a duplicate key.
            var eventIds = events.ToDictionary(ev => ev.Id, ev => ev);
            foreach (var action in actions.Values)
            {
                ValidateReference(action.Parent, streamId, actions, batches, eventIds, action.Id, null);
                ValidateReference(action.Cause, streamId, actions, batches, eventIds, action.Id, null);
            }
            foreach (var batch in batches.Values)
            {
                ValidateReference(batch.Parent, streamId, actions, batches, eventIds, null, batch.Id);
                ValidateReference(batch.Cause, streamId, actions, batches, eventIds, null, batch.Id);
            }
            // Runs only after the declarations are parsed, because membership checks look actions
            // and batches up by id.
            foreach (var ev in events)
                ValidateMembership(ev, streamId, actions, batches);
            var context = BuildTree(streamId, events, actions, batches);
            GameLog.I($"[OfficialContext.READ] stream={streamId} actions={actions.Count} batches={batches.Count} events={events.Length}; source_order_preserved=true");
            return context;
        }

        /// <summary>
        /// Builds the execution tree from the root key default((bool, int)) = (false, 0).
        /// ReadBatches rejects batch ids below 1, so no real batch can be mistaken for the root.
        /// </summary>
        private static OfficialResultContext BuildTree(string streamId, BattleEvent[] events,
            Dictionary<int, BattleActionDeclaration> actions, Dictionary<int, BattleEffectBatchDeclaration> batches)
        {
            // An action's execution parent must sit in this stream. A reference to another stream
            // is allowed only as Cause, which takes no part in tree placement.
            foreach (var action in actions.Values)
                if (action.Parent is not null && action.Parent.StreamId != streamId)
                    throw new InvalidDataException("行动执行父节点必须在本流；跨流触发只放Cause：" + action.Id);
            // A batch's parent must carry the same ActionId as the batch itself. A batch with no
            // parent therefore passes only when its own ActionId is also null.
            foreach (var batch in batches.Values)
                if (batch.Parent?.ActionId != batch.ActionId || (batch.Parent is not null && batch.Parent.StreamId != streamId))
                    throw new InvalidDataException("结果批次执行父节点与行动不一致：" + batch.Id);
            // Declarations and events are grouped by owner key: (true, id) for an action, (false,
            // id) for a batch, and (false, 0) for the root. A parent reference that names a batch
            // is keyed by that batch even if it also names an action.
            var actionChildren = actions.Values.ToLookup(action => Owner(action.Parent));
            var batchChildren = batches.Values.ToLookup(batch => Owner(batch.Parent));
            var directEvents = events.ToLookup(Owner);
            // Each action node receives every event tagged with its ActionId, including events
            // that also belong to one of its batches. DirectEvents, by contrast, keys each event
            // by its batch when it has one.
            var actionEvents = events.Where(ev => ev.Context?.ActionId.HasValue == true)
                .ToLookup(ev => ev.Context.ActionId!.Value);
            // StreamEnd is one past the last event id, or 1 for an empty stream. With ids 1..5 it
            // is 6, so the root range is [1, 6).
            var state = new BuildState
            {
                StreamEnd = events.Length == 0 ? 1 : events[^1].Id + 1,
                Active = new HashSet<(bool K, int I)>(),
                ActionChildren = actionChildren,
                ActionEvents = actionEvents,
                ActionNodes = new Dictionary<int, OfficialActionContext>(),
                BatchChildren = batchChildren,
                DirectEvents = directEvents,
                BatchNodes = new Dictionary<int, OfficialEffectBatch>()
            };
            var roots = BuildChildren((false, 0), 1, state.StreamEnd, ref state);
            // A declaration that is never reached from the root leaves these counts short and is
            // rejected. This covers a parent chain that never connects to the root, such as a
            // cycle.
            if (state.ActionNodes.Count != actions.Count || state.BatchNodes.Count != batches.Count)
                throw new InvalidDataException("官服结果存在未连接到本流根节点的执行声明");
            return new OfficialResultContext(streamId, true, Array.AsReadOnly(events),
                new ReadOnlyDictionary<int, OfficialActionContext>(state.ActionNodes),
                new ReadOnlyDictionary<int, OfficialEffectBatch>(state.BatchNodes),
                roots);
        }

        /// <summary>
        /// For each target batch of the action with stage damage or outcome, walks up its Parent
        /// chain within that action to the nearest DealDamage dispatch batch. Results are grouped
        /// per dispatch batch, ordered by first event id, and each target's events are checked so
        /// that every damage event has exactly one matching hp change.
        /// </summary>
        public static IReadOnlyList<OfficialImpactResult> ReadImpacts(OfficialResultContext context, int actionId)
        {
            var damageBatches = new List<(OfficialEffectBatch Existing, OfficialEffectBatch Effective)>();
            foreach (var existing in context.Batches.Values.Where(batch =>
                batch.Declaration.ActionId == actionId &&
                batch.Declaration.SourceKind == "target" &&
                batch.Declaration.Stage is "damage" or "outcome"))
            {
                // The declared DealDamage dispatch batch is the authoritative
                // container for HP changes sharing its source, but impact
                // diagnostics still live on the canonical damage/outcome batch.
                var reference = existing.Declaration.Parent;
                OfficialEffectBatch? effective = null;
                // The walk stops at the first parent that leaves this action or names no batch.
                // Only the nearest DealDamage ancestor is kept, but walking on ensures that no
                // subscription batch lies anywhere above it in the action.
                while (reference is not null && reference.ActionId == actionId &&
                    reference.EffectBatchId is int batchId)
                {
                    var candidate = context.Batches[batchId];
                    if (candidate.Declaration.SourceKind == "subscription")
                        throw new NotSupportedException("官服目标反应结果尚未接入：" + candidate.Declaration.SourceId);
                    if (effective is null && candidate.Declaration.SourceKind == "effect_dispatch" &&
                        candidate.Declaration.SourceId == "DealDamage")
                        effective = candidate;
                    reference = candidate.Declaration.Parent;
                }
                // A damage or outcome batch with no DealDamage ancestor inside its action cannot
                // be attributed and is rejected.
                if (effective is null)
                    throw new NotSupportedException("官服伤害结果缺少明确的生效批次：" + existing.Declaration.Id);
                damageBatches.Add((existing, effective));
            }
            var impacts = new List<OfficialImpactResult>();
            // Several target batches can share one dispatch batch, for example one hit on several
            // units. Each group becomes one impact, and targets inside it are ordered by their own
            // first event.
            foreach (var group in damageBatches.GroupBy(pair => pair.Effective.Declaration.Id).OrderBy(group => group.First().Effective.FirstEventId))
            {
                var effective = group.First().Effective;
                var targets = new List<OfficialTargetResult>();
                foreach (var pair in group.OrderBy(pair => pair.Existing.FirstEventId))
                {
                    // SourceId of a target batch is parsed as an integer unit id with the
                    // invariant culture, so a non-numeric id throws here.
                    var targetId = int.Parse(pair.Existing.Declaration.SourceId, CultureInfo.InvariantCulture);
                    // Death-reaction batches are linked to a target through a Cause in this stream
                    // that points at that target's damage batch. Their events are merged into the
                    // target's events in id order.
                    var reactions = context.Batches.Values.Where(batch =>
                        batch.Declaration.ActionId == actionId &&
                        batch.Declaration.SourceKind == "target" &&
                        batch.Declaration.Stage == "death_reactions" &&
                        batch.Declaration.Cause?.StreamId == context.StreamId &&
                        batch.Declaration.Cause.EffectBatchId == pair.Existing.Declaration.Id);
                    var events = pair.Existing.Events.Concat(reactions.SelectMany(batch => batch.Events)).OrderBy(ev => ev.Id).ToArray();
                    var damages = events.Where(ev => ev.Type == "damage").ToDictionary(ev => ev.Id, ev => ev);
                    var hpEvidence = new HashSet<int>();
                    foreach (var hp in events.Where(ev => ev.Type == "hp_changed"))
                    {
                        // Each hp_changed event must name, through source_event_ref, an earlier
                        // damage event aimed at this target and at the same unit. HashSet.Add
                        // returning false rejects a second hp change for the same damage.
                        if (!hp.Fields.TryGetValue("source_event_ref", out var rawSource) ||
                            !int.TryParse(rawSource?.ToString(), out var sourceId) ||
                            !damages.TryGetValue(sourceId, out var damage) || damage.Id >= hp.Id ||
                            damage.Fields["to"].ToString() != targetId.ToString(CultureInfo.InvariantCulture) ||
                            hp.Fields["unit_id"].ToString() != damage.Fields["to"].ToString() ||
                            !hpEvidence.Add(sourceId))
                            throw new NotSupportedException("官服目标气血记录缺少明确伤害引用：" + hp.Id);
                    }
                    var evaded = events.Any(ev => ev.Type == "attack_result" &&
                        ev.Fields.TryGetValue("outcome", out var type) && type?.ToString() == "evaded");
                    // Either the attack was evaded with no damage, or at least one damage occurred
                    // with no evasion, and every damage has its hp change. For example, damages 40
                    // and 42 with hp events 41→40 and 43→42 give two pieces of evidence, which
                    // matches the two damages.
                    if ((!evaded && damages.Count == 0) || (evaded && damages.Count != 0) || hpEvidence.Count != damages.Count)
                        throw new NotSupportedException("官服目标伤害缺少逐笔气血结果：" + pair.Existing.Declaration.Id);
                    targets.Add(new OfficialTargetResult(targetId, pair.Existing.Declaration.Id, Array.AsReadOnly(events)));
                }
                impacts.Add(new OfficialImpactResult(effective.Declaration.Id, effective.FirstEventId,
                    effective.EndEventIdExclusive, targets.AsReadOnly()));
            }
            return impacts.AsReadOnly();
        }

        /// <summary>
        /// Since last starts at 0, ids must be at least 1 and strictly increasing. The sequence 1,
        /// 3, 3 fails at the second 3, and so does any event with an empty type.
        /// </summary>
        private static void ValidateEventOrder(BattleEvent[] events)
        {
            var last = 0;
            foreach (var ev in events)
            {
                if (ev.Id <= last || string.IsNullOrEmpty(ev.Type))
                    throw new InvalidDataException("战斗事件序号不严格递增或缺少类型：" + ev.Id);
                last = ev.Id;
            }
        }

        /// <summary>
        /// Ids must be positive and unique; TryAdd returns false on a duplicate, and that also
        /// throws.
        /// </summary>
        private static Dictionary<int, BattleActionDeclaration> ReadActions(List<BattleActionDeclaration> declarations)
        {
            var actions = new Dictionary<int, BattleActionDeclaration>();
            foreach (var action in declarations)
                if (action.Id <= 0 || string.IsNullOrEmpty(action.ActorId) ||
                    string.IsNullOrEmpty(action.CommandId) || !actions.TryAdd(action.Id, action))
                    throw new InvalidDataException("官服行动声明身份缺失或重复：" + action.Id);
            return actions;
        }

        /// <summary>
        /// A batch's ActionId is optional, but when present it must name a declared action.
        /// </summary>
        private static Dictionary<int, BattleEffectBatchDeclaration> ReadBatches(
            List<BattleEffectBatchDeclaration> declarations, Dictionary<int, BattleActionDeclaration> actions)
        {
            var batches = new Dictionary<int, BattleEffectBatchDeclaration>();
            foreach (var batch in declarations)
                if (batch.Id <= 0 || string.IsNullOrEmpty(batch.SourceKind) ||
                    string.IsNullOrEmpty(batch.SourceId) || string.IsNullOrEmpty(batch.Stage) ||
                    (batch.ActionId is int actionId && !actions.ContainsKey(actionId)) ||
                    !batches.TryAdd(batch.Id, batch))
                    throw new InvalidDataException("官服作用批次声明无效：" + batch.Id);
            return batches;
        }

        /// <summary>
        /// Checks one Parent or Cause reference. childAction or childBatch is the id of the
        /// declaration holding the reference, and is used to require that it points only to smaller
        /// ids of its own kind.
        /// </summary>
        private static void ValidateReference(BattleResultReference? reference, string streamId,
            Dictionary<int, BattleActionDeclaration> actions,
            Dictionary<int, BattleEffectBatchDeclaration> batches,
            Dictionary<int, BattleEvent> events, int? childAction, int? childBatch)
        {
            // A missing reference is allowed here; BuildTree decides whether a missing parent is
            // acceptable.
            if (reference is null) return;
            if (string.IsNullOrEmpty(reference.StreamId) || (reference.ActionId is null &&
                reference.EffectBatchId is null && reference.EventId is null) ||
                reference.ActionId is < 1 || reference.EffectBatchId is < 1 || reference.EventId is < 1)
                throw new InvalidDataException("官服结果来源引用缺少有效身份");
            // References into other streams are checked only for a valid shape, since their
            // targets cannot be resolved here.
            if (reference.StreamId != streamId) return;
            if (reference.ActionId is int actionId && (!actions.ContainsKey(actionId) ||
                (childAction is not null && actionId >= childAction.Value)))
                throw new InvalidDataException("官服结果来源行动不存在或形成后向依赖：" + actionId);
            // A referenced batch must exist, must come before the referring batch, and must belong
            // to the referenced action when one is named.
            if (reference.EffectBatchId is int batchId && (!batches.TryGetValue(batchId, out var batch) ||
                (childBatch is not null && batchId >= childBatch.Value) ||
                (reference.ActionId is not null && batch.ActionId != reference.ActionId)))
                throw new InvalidDataException("官服来源批次不存在或归属不符：" + batchId);
            // A referenced event must carry the same action and batch ids that the reference
            // names.
            if (reference.EventId is int eventId && (!events.TryGetValue(eventId, out var ev) ||
                (reference.ActionId is not null && ev.Context?.ActionId != reference.ActionId) ||
                (reference.EffectBatchId is not null && ev.Context?.EffectBatchId != reference.EffectBatchId)))
                throw new InvalidDataException("官服结果来源事件不存在或归属不符：" + eventId);
        }

        /// <summary>
        /// Under version 1, an event either carries a context that matches this stream or has one
        /// of the listed types that is allowed to stand outside any execution node.
        /// </summary>
        private static void ValidateMembership(BattleEvent ev, string streamId,
            Dictionary<int, BattleActionDeclaration> actions,
            Dictionary<int, BattleEffectBatchDeclaration> batches)
        {
            var context = ev.Context;
            if (context is null)
            {
                // These events have no semantic execution parent.  A silent null
                // would allow an attributed simulation event to disappear from the
                // tree under version 1, so the boundary explicitly names them.
                if (ev.Type is "unit_message" or "atb_snapshot" or "unit_presence" or
                    "trigger_fired" or "battle_drama_beat" or "system_tip" or "battle_end")
                    return;
                throw new InvalidDataException("已声明新版结果上下文，但事件缺少归属：" + ev.Id + "/" + ev.Type);
            }
            // A context must name an action or a batch, and any named action must be declared.
            if (context.StreamId != streamId || (context.ActionId is null && context.EffectBatchId is null) ||
                (context.ActionId is int actionId && !actions.ContainsKey(actionId)))
                throw new InvalidDataException("官服结果行动归属不符：" + ev.Id);
            // The batch's ActionId must equal the event's, and a null on both sides also counts as
            // equal.
            if (context.EffectBatchId is int batchId && (!batches.TryGetValue(batchId, out var batch) ||
                batch.ActionId != context.ActionId))
                throw new InvalidDataException("官服结果批次归属不符：" + ev.Id);
        }

        /// <summary>
        /// Maps a parent reference to its owner key, preferring the batch over the action; a null
        /// parent or one naming neither maps to the root key.
        /// </summary>
        private static (bool K, int I) Owner(BattleResultReference? parent)
        {
            if (parent?.EffectBatchId is int batch) return (false, batch);
            if (parent?.ActionId is int action) return (true, action);
            return default;
        }

        private static (bool K, int I) Owner(BattleEvent ev)
        {
            if (ev.Context?.EffectBatchId is int batch) return (false, batch);
            if (ev.Context?.ActionId is int action) return (true, action);
            return default;
        }

        /// <summary>
        /// Shared state for the recursive build. Its fields hold the lookups and collections that
        /// every level reads and fills.
        /// </summary>
        private ref struct BuildState
        {
            public int StreamEnd;
            /// <summary>
            /// Holds the owners on the current recursion path so that an owner entered twice is
            /// detected.
            /// </summary>
            public HashSet<(bool K, int I)> Active;
            public ILookup<(bool K, int I), BattleActionDeclaration> ActionChildren;
            public ILookup<int, BattleEvent> ActionEvents;
            public Dictionary<int, OfficialActionContext> ActionNodes;
            public ILookup<(bool K, int I), BattleEffectBatchDeclaration> BatchChildren;
            public ILookup<(bool K, int I), BattleEvent> DirectEvents;
            public Dictionary<int, OfficialEffectBatch> BatchNodes;
        }

        /// <summary>
        /// Builds the children of one owner that spans event ids [first, end): its child actions,
        /// its child batches and its direct events, sorted by start and then by end.
        /// </summary>
        private static IReadOnlyList<OfficialResultNode> BuildChildren((bool K, int I) owner, int first, int end, ref BuildState state)
        {
            // The range must lie inside [1, StreamEnd), and Add fails if this owner is already
            // being built further up the path.
            if (first < 1 || end < first || end > state.StreamEnd || !state.Active.Add(owner))
                throw new InvalidDataException("官服结果范围未闭合或执行父节点循环：" + owner);
            var nodes = new List<OfficialResultNode>();
            foreach (var action in state.ActionChildren[owner])
            {
                var events = state.ActionEvents[action.Id].ToArray();
                var node = new OfficialActionContext(action, Array.AsReadOnly(events),
                    BuildChildren((true, action.Id), action.FirstEventId, action.EndEventIdExclusive, ref state));
                // Dictionary.Add would throw if a declaration were placed twice.
                state.ActionNodes.Add(action.Id, node);
                nodes.Add(node);
            }
            foreach (var batch in state.BatchChildren[owner])
            {
                var events = state.DirectEvents[(false, batch.Id)].ToArray();
                var node = new OfficialEffectBatch(batch, Array.AsReadOnly(events),
                    BuildChildren((false, batch.Id), batch.FirstEventId, batch.EndEventIdExclusive, ref state));
                state.BatchNodes.Add(batch.Id, node);
                nodes.Add(node);
            }
            // Batch-independent events remain in source order around batches.
            nodes.AddRange(state.DirectEvents[owner].Select(ev => new OfficialResultEvent(ev)));
            // Siblings must not overlap and must stay inside the parent. With parent [10, 20),
            // children [10, 14) and [14, 18) pass, while [12, 16) after [10, 14) fails because 12
            // < 14.
            var ordered = nodes.OrderBy(node => node.FirstEventId).ThenBy(node => node.EndEventIdExclusive).ToArray();
            var cursor = first;
            foreach (var node in ordered)
            {
                if (node.FirstEventId < cursor || node.EndEventIdExclusive > end)
                    throw new InvalidDataException("官服结果兄弟节点交叉或超出父节点：" + owner);
                cursor = node.EndEventIdExclusive;
            }
            // The owner leaves the active path only on success, so the same owner may appear again
            // elsewhere without being taken for a cycle.
            state.Active.Remove(owner);
            return Array.AsReadOnly(ordered);
        }
    }
}
