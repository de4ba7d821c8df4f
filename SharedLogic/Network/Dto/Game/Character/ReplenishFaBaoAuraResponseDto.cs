/*
 * Aura replenish result: success, reason, character id, FaBao and LingBao slots, items, one Item,
 * and nullable silver and aura figures.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReplenishFaBaoAuraResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long CharacterId { get; set; }
    /// <summary>
    /// These lists are nullable yet initialised empty, so null shows up only when assigned.
    /// </summary>
    public List<FaBaoLingBaoSlotDto>? FaBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoSlotDto>? LingBaoSlots { get; set; } = new();
    public List<FaBaoLingBaoItemDto>? Items { get; set; } = new();
    public long? RemainingSilver { get; set; }
    public long? SilverSpent { get; set; }
    public int? AuraGained { get; set; }
    public FaBaoLingBaoItemDto? Item { get; set; }
}
