/*
 * Swaps two party members by character id, tagged with a RequestId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SwapPartyMembersRequestDto
{
    public long CharacterIdA { get; set; }
    public long CharacterIdB { get; set; }
    public string RequestId { get; set; } = "";
}
