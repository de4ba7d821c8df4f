namespace Lordemex.SharedLogic.BattleProcess.Scene;

/// <summary>A battle item (medicine / wine) the server lists when the battle starts; callers only pass the list on.</summary>
public class ItemSummaryData
{
}
