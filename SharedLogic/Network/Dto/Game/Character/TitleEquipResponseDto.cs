/*
 * Equip reply using Ok and ErrorMessage rather than Success and Reason, with the active title id,
 * name and IsHidden.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleEquipResponseDto
{
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public long CharacterId { get; set; }
    public string ActiveTitleId { get; set; } = "";
    public string ActiveTitleName { get; set; } = "";
    public bool IsHidden { get; set; }
}
