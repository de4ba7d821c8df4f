/*
 * Per-map ambient view; for example, with a CoordinateScale of 20, a placement at 15 lands at
 * pixel 300.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>地图环境特效与环境音（坐标 × CoordinateScale 得像素）。</summary>
public class SceneVisualViewDto
{
    public int MapId { get; set; }
    public float CoordinateScale { get; set; }
    public List<SceneEffectPlacementDto>? Placements { get; set; }
    /// <summary>
    /// Clips keyed by string, where each sound event's SoundKey is the key.
    /// </summary>
    public Dictionary<string, ResolvedSoundClipDto>? SoundClips { get; set; }
    public List<SceneSoundEventDto>? SoundEvents { get; set; }
}
