namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum OfficialBubbleFrameAssets
{
}
