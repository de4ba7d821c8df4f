/*
 * Carries only a slot reference, which starts as a new ItemSlotRefDto.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemUseRequestDto
{
    public ItemSlotRefDto Slot { get; set; } = new();
}
