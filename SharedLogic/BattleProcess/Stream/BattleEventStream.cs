/*
 * One round's event list for a battle and turn actor, plus stream metadata that starts non-null
 * but can be set to null.
 */
namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleEventStream
{
    public string BattleId { get; set; } = "";
    public int Round { get; set; }
    public string TurnActorId { get; set; } = "";
    public List<BattleEvent> Events { get; set; } = new();
    public StreamMeta? StreamMeta { get; set; } = new();
}
