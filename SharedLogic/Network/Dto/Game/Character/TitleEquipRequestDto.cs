/*
 * Equips title TitleId on character CharacterId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleEquipRequestDto
{
    public long CharacterId { get; set; }
    public string TitleId { get; set; } = "";
}
