/*
 * Asks for one character's FaBao and LingBao slots and items.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetFaBaoLingBaoListRequestDto
{
    public long CharacterId { get; set; }
}
