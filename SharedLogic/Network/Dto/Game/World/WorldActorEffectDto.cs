/*
 * An effect on a world actor: an operation name, a resource reference, volume and pitch.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WorldActorEffectDto
{
    public string Operation { get; set; } = "";
    public string ResourceRef { get; set; } = "";
    public int Volume { get; set; }
    public int Pitch { get; set; }
}
