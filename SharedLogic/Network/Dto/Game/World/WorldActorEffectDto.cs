namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WorldActorEffectDto
{
    public string Operation { get; set; } = "";
    public string ResourceRef { get; set; } = "";
    public float Volume { get; set; } = 1f;
    public float Pitch { get; set; } = 1f;
}
