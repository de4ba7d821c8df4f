/*
 * Notice of a character's active title, with account id, a nullable title id and name, and
 * IsHidden.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleEquippedPushDto
{
    public long CharacterId { get; set; }
    public long AccountId { get; set; }
    public string? ActiveTitleId { get; set; }
    public string? ActiveTitleName { get; set; }
    public bool IsHidden { get; set; }
}
