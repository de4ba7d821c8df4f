namespace Lordemex.SharedLogic.Battle;

/// <summary>Where a battle_music op goes (the timeline player imports it from this namespace).</summary>
public enum BattleMusicDispatchRoute
{
    None,
    Stop,
    RestoreDefault,
    ByMusicId,
    ByEvent,
}
