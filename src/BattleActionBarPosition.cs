/// <summary>
/// Three placements for the battle action bar: top, left or bottom.
/// </summary>
public enum BattleActionBarPosition
{
    Top = 0,
    Left = 1,
    Bottom = 2,
}
