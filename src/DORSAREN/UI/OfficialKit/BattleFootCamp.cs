namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Camp of a battle foot indicator; Friendly is another name of Ally.
/// </summary>
public enum BattleFootCamp
{
    Ally,
    Hostile,
    Friendly = Ally,
}
