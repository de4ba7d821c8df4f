namespace Lordemex.SharedLogic.Presentation;

/// <summary>
/// Normal is member 0, so a default value of this enum means Normal.
/// </summary>
public enum BattleAfterimageStyle
{
    Normal,
    NonDamage,
    Charge,
    JumpAttack,
    FlashMove,
    Teleport,
    MainStateReset,
}
