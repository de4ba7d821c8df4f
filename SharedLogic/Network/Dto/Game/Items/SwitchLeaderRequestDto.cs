/*
 * Leader switch request carrying one character id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SwitchLeaderRequestDto
{
    public long CharacterId { get; set; }
}
