namespace Lordemex.SharedLogic.Wardrobe;

public enum OfficialInputBase
{
}
