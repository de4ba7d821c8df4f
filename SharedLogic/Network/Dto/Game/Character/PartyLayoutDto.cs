/*
 * Party layout as a leader id plus five fixed position ids, with an optional active member count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PartyLayoutDto
{
    public long LeaderCharacterId { get; set; }
    public long Position1CharacterId { get; set; }
    public long Position2CharacterId { get; set; }
    public long Position3CharacterId { get; set; }
    public long Position4CharacterId { get; set; }
    public long Position5CharacterId { get; set; }
    public int? ActiveMemberCount { get; set; }
}
