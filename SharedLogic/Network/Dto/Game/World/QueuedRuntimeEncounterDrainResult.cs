/*
 * Immutable sealed record that wraps one drain outcome and compares by value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public sealed record QueuedRuntimeEncounterDrainResult(QueuedRuntimeEncounterDrainOutcome Outcome);
