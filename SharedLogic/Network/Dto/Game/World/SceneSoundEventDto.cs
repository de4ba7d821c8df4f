/*
 * One ambient sound cue on a map, whose SoundKey defaults to empty and can match a SoundClips key.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SceneSoundEventDto
{
    public string SoundKey { get; set; } = "";
    /// <summary>发声点（地图坐标）与可闻半径；半径 ≤ 0 为全图可闻。</summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float Radius { get; set; }
}
