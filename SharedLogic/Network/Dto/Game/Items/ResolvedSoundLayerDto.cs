/*
 * One sound layer with a selection string, a volume and its weighted samples.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolvedSoundLayerDto
{
    public string? Selection { get; set; }
    public float Volume { get; set; }
    public List<ResolvedSoundSampleDto> Samples { get; set; } = new();
}
