namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Battle intent pin kind; TacticsFocus is the commander's focus mark.
/// </summary>
public enum BattleIntentPinMode
{
    TacticsFocus,
    WarningTelegraph,
    SupportMark,
}
