/*
 * Equip outcome: success, reason, the equipped cast and attack effect slots, and an optional
 * character, all nullable.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetPerformEffectEquipResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public EquippedPerformEffectSlotDto? EquippedCast { get; set; }
    public EquippedPerformEffectSlotDto? EquippedAttack { get; set; }
    public CharacterDto? Character { get; set; }
}
