namespace Lordemex.SharedLogic.Character.Data;

public static class AttributeCalculator
{
}
