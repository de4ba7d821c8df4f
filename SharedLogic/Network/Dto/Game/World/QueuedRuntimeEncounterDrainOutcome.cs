/*
 * Drained is 0, so a default outcome reads as Drained.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>排队遇敌的导流结果：已导流、被更高顺序号取代、失败。</summary>
public enum QueuedRuntimeEncounterDrainOutcome
{
    Drained = 0,
    Superseded,
    Failed,
}
