/*
 * Returns the cultivation outcome: Success or Reason, slot and item lists, nullable remaining and
 * spent exp and silver, new level and realm, and the single Item.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CultivateFaBaoLingBaoResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long CharacterId { get; set; }
    /// <summary>
    /// These three lists are nullable but start as empty lists, so they are null only when
    /// explicitly set to null.
    /// </summary>
    public List<FaBaoLingBaoSlotDto>? FaBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoSlotDto>? LingBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoItemDto>? Items { get; set; } = new();
    public long? RemainingExp { get; set; }
    public long? RemainingSilver { get; set; }
    public long? ExpSpent { get; set; }
    public long? SilverSpent { get; set; }
    public int? NewLevel { get; set; }
    public int? NewRealm { get; set; }
    public FaBaoLingBaoItemDto? Item { get; set; }
}
