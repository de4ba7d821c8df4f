namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2NarrativeSceneOptionDto
{
}
