/*
 * Targets one slot reference with a nullable TargetLocked, plus optional expected uid and item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemToggleLockRequestDto
{
    public ItemSlotRefDto Slot { get; set; } = new();
    public bool? TargetLocked { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
