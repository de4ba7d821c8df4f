/*
 * Unequip reply with the character id, both slot lists and an item list, all nullable, plus
 * success and reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UnequipFaBaoLingBaoResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long CharacterId { get; set; }
    public List<FaBaoLingBaoSlotDto>? FaBaoSlots { get; set; }
    public List<FaBaoLingBaoSlotDto>? LingBaoSlots { get; set; }
    public List<FaBaoLingBaoItemDto>? Items { get; set; }
}
