/// <summary>召唤兽语音触发场景。</summary>
public enum SummonVoiceTrigger
{
    /// <summary>
    /// With no explicit values, Appear is 0 and each later member adds one.
    /// </summary>
    Appear,
    HostLowHp,
    HostDead,
    Escape,
    Dead,
    Anlei,
    Feed,
    Interact,
    Scene,
    Npc,
    Watch,
    CombatInteract,
    ExploreSpecial,
}
