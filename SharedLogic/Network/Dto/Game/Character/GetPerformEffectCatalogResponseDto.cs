/*
 * Returns cast and attack effect lists plus the equipped slot for each kind, all nullable, with
 * Success or Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetPerformEffectCatalogResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public List<PerformEffectItemDto>? CastEffects { get; set; }
    public List<PerformEffectItemDto>? AttackEffects { get; set; }
    public EquippedPerformEffectSlotDto? EquippedCast { get; set; }
    public EquippedPerformEffectSlotDto? EquippedAttack { get; set; }
}
