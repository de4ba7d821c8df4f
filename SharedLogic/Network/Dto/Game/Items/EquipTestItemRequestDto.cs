/*
 * Carries only the id of the character the test item request targets.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipTestItemRequestDto
{
    public long CharacterId { get; set; }
}
