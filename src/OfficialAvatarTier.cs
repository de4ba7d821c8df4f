/// <summary>
/// Avatar size tier of a model view; New is the new-style photo, loaded like Small.
/// </summary>
public enum OfficialAvatarTier
{
    Small,
    Medium,
    Large,
    New,
}
