namespace Lordemex.SharedLogic.Character.Data;

public struct ItemData
{
}
