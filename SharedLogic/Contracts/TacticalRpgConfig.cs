namespace Lordemex.Contracts;

public static class TacticalRpgConfig
{
    /// <summary>How long a centre-screen RPG message (e.g. a respawn countdown or a fetch failure) stays up.</summary>
    public const float RespawnCountdownMessageDurationSeconds = 3f;
}
