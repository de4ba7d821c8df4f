namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Colour tone of a battle graphic-font tip.
/// </summary>
public enum BattleGraphicTipTone
{
    Neutral,
    MpBlue,
    MaxHpWound,
    Alert,
}
