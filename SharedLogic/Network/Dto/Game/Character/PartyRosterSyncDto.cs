/*
 * Party roster as an ordered id array with an optional active count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PartyRosterSyncDto
{
    public long[]? OrderedCharacterIds { get; set; }
    public int? ActiveMemberCount { get; set; }
}
