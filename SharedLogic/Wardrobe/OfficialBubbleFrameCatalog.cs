namespace Lordemex.SharedLogic.Wardrobe;

public static class OfficialBubbleFrameCatalog
{
}
