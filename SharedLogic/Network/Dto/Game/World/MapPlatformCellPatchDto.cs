namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformCellPatchDto
{
}
