/*
 * Push message naming the encounter whose battle starts; the id may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentBattleStartPushDto
{
    public string? EncounterId { get; set; }
}
