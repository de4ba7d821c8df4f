namespace Lordemex.SharedLogic.BattleProcess.Scene;

/// <summary>A battle item (medicine / wine) the server lists when the battle starts.</summary>
public class ItemSummaryData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public string TargetSide { get; set; } = "";
    public string Description { get; set; } = "";
}
