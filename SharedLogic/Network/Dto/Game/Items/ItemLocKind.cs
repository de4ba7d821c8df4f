namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>ItemSlotRefDto.Kind values (an int on the wire; 1 is the storage).</summary>
public static class ItemLocKind
{
    public const int Inventory = 0;
}
