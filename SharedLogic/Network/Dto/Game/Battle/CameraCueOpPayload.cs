namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// "camera_cue" op: zoom / offset / focus on a unit / shake for DurationTicks, then return;
/// with no duration and no shake it is a static transform; CueType "reset" returns at once.
/// </summary>
public class CameraCueOpPayload
{
    public string? CueType { get; set; }
    public int FocusUnit { get; set; }
    public float Zoom { get; set; } = 1f;
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float ShakeAmplitude { get; set; }
    public int DurationTicks { get; set; }
}
