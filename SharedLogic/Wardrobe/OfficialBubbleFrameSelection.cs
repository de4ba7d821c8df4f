namespace Lordemex.SharedLogic.Wardrobe;

public static class OfficialBubbleFrameSelection
{
}
