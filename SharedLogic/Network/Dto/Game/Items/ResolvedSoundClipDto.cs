/*
 * Sound clip settings: a WAV hash, pitch scale, instance cap and optional layers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolvedSoundClipDto
{
    public string? WavSha256 { get; set; }
    public float PitchScale { get; set; }
    public int MaxInstances { get; set; }
    public List<ResolvedSoundLayerDto>? Layers { get; set; }
}
