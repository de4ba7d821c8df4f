/*
 * Bundles one stream's ordered battle events with lookups for its actions and effect batches, plus
 * result root nodes.
 */
using Lordemex.SharedLogic.BattleProcess.Stream;
using System.Collections.Generic;

namespace Lordemex.Client.Battle.Visual;

public sealed record OfficialResultContext(
    string StreamId,
    bool HasExplicitContext,
    IReadOnlyList<BattleEvent> OrderedEvents,
    IReadOnlyDictionary<int, OfficialActionContext> Actions,
    IReadOnlyDictionary<int, OfficialEffectBatch> Batches,
    IReadOnlyList<OfficialResultNode> Roots);
