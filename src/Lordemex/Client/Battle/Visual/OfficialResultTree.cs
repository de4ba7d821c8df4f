/*
 * Describes battle results as a tree of half-open event-id ranges. Single events are the leaves,
 * while action contexts and effect batches take their ranges from their declarations and hold
 * child nodes. Separate records group events by batch and by target.
 */
using System.Collections.Generic;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.Client.Battle.Visual;

public abstract record OfficialResultNode(
    int FirstEventId,
    int EndEventIdExclusive);

/// <summary>
/// A single event covers exactly one id, for example Id 7 gives the range [7, 8).
/// </summary>
public sealed record OfficialResultEvent(BattleEvent Event) :
    OfficialResultNode(Event.Id, Event.Id + 1);

/// <summary>
/// Range comes from the declaration, not from Events or Children.
/// </summary>
public sealed record OfficialActionContext(
    BattleActionDeclaration Declaration,
    IReadOnlyList<BattleEvent> Events,
    IReadOnlyList<OfficialResultNode> Children) :
    OfficialResultNode(Declaration.FirstEventId, Declaration.EndEventIdExclusive);

public sealed record OfficialEffectBatch(
    BattleEffectBatchDeclaration Declaration,
    IReadOnlyList<BattleEvent> Events,
    IReadOnlyList<OfficialResultNode> Children) :
    OfficialResultNode(Declaration.FirstEventId, Declaration.EndEventIdExclusive);

/// <summary>
/// Collects the events for one target within one batch.
/// </summary>
public sealed record OfficialTargetResult(
    int Target,
    int BatchId,
    IReadOnlyList<BattleEvent> Events);

/// <summary>
/// Groups per-target results for one batch under that batch's half-open range [FirstEventId,
/// EndEventIdExclusive).
/// </summary>
public sealed record OfficialImpactResult(
    int BatchId,
    int FirstEventId,
    int EndEventIdExclusive,
    IReadOnlyList<OfficialTargetResult> Targets);
