/*
 * Declares one result-stream action: its actor, command, parent and cause references, and its
 * event ids from FirstEventId up to but not including EndEventIdExclusive.
 */
namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleActionDeclaration
{
    public int Id { get; set; }
    public string ActorId { get; set; } = "";
    public string CommandId { get; set; } = "";
    public BattleResultReference? Parent { get; set; }
    public BattleResultReference? Cause { get; set; }
    public int FirstEventId { get; set; }
    public int EndEventIdExclusive { get; set; }
}
