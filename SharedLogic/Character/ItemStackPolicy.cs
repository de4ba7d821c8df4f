namespace Lordemex.SharedLogic.Character;

public static class ItemStackPolicy
{
}
