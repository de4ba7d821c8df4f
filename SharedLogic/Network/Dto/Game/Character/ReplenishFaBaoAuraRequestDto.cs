/*
 * Asks to add Amount aura to a character's FaBao item with the given Uid.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReplenishFaBaoAuraRequestDto
{
    public long CharacterId { get; set; }
    public long Uid { get; set; }
    public int Amount { get; set; }
}
