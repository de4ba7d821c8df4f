namespace Lordemex.SharedLogic.Wardrobe;

public class OfficialButtonBase
{
}
