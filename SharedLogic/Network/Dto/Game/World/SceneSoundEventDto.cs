namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SceneSoundEventDto
{
    public string SoundKey { get; set; } = "";
}
