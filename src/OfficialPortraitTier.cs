/// <summary>
/// Portrait kind: Large is the full portrait, Avatar prefers the large avatar.
/// </summary>
public enum OfficialPortraitTier
{
    Large,
    Avatar,
}
