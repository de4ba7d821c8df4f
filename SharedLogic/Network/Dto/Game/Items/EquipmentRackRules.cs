namespace Lordemex.SharedLogic.Network.Dto.Game;

public static class EquipmentRackRules
{
    /// <summary>Worn parts an equipment set holds: gear 1-6, ornaments 10-13, yupo 14-15.</summary>
    public static readonly IReadOnlySet<int> Parts = new HashSet<int> { 1, 2, 3, 4, 5, 6, 10, 11, 12, 13, 14, 15 };
}
