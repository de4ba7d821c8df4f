/*
 * Leader switch reply with the leader id and an optional ordered id array.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SwitchLeaderResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long LeaderCharacterId { get; set; }
    public long[]? OrderedCharacterIds { get; set; }
}
