namespace Lordemex.SharedLogic.Network.Dto.Game;

public static class ItemTooltipScoreClient
{
}
