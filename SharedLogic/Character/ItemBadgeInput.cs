namespace Lordemex.SharedLogic.Character;

public class ItemBadgeInput
{
}
