namespace Lordemex.SharedLogic.BattleProcess.Stream;

/// <summary>Points at an action, effect batch or event of a result stream; also an event's own context.</summary>
public class BattleResultReference
{
    public string? StreamId { get; set; }
    public int? ActionId { get; set; }
    public int? EffectBatchId { get; set; }
    public int? EventId { get; set; }
}
