namespace Lordemex.SharedLogic.Character;

public static class ItemBadgeRuleFormatter
{
}
