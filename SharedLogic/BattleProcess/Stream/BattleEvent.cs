/*
 * One stream event: its id, a type string, an optional result context, and loosely typed fields
 * keyed by name.
 */
namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleEvent
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public BattleResultReference? Context { get; set; }
    public Dictionary<string, object> Fields { get; set; } = new();
}
