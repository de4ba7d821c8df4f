/*
 * Swap outcome: success, reason, and a nullable ordered array of character ids.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SwapPartyMembersResponseDto
{
    public bool Success { get; set; }
    public long[]? OrderedCharacterIds { get; set; }
    public string? Reason { get; set; }
}
