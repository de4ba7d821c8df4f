/*
 * Declares one result-stream effect batch, optionally under an action, with its source kind, id
 * and stage, covering event ids from FirstEventId up to but not including EndEventIdExclusive.
 */
namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleEffectBatchDeclaration
{
    public int Id { get; set; }
    public int? ActionId { get; set; }
    public string SourceKind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string? Stage { get; set; }
    public BattleResultReference? Parent { get; set; }
    public BattleResultReference? Cause { get; set; }
    public int FirstEventId { get; set; }
    public int EndEventIdExclusive { get; set; }
}
