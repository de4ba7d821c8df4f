/*
 * Returns both slot lists and the item list, all starting empty, with the character's exp and
 * account silver alongside Success or Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetFaBaoLingBaoListResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long CharacterId { get; set; }
    public long CharacterExp { get; set; }
    public long AccountSilver { get; set; }
    public List<FaBaoLingBaoSlotDto> FaBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoSlotDto> LingBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoItemDto> Items { get; set; } = new();
}
