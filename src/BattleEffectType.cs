/// <summary>
/// Battle effect categories; Magic and Spell share value 2, so they compare equal.
/// </summary>
public enum BattleEffectType
{
    Status = 0,
    Attack = 1,
    Magic = 2,
    Spell = 2,
}
