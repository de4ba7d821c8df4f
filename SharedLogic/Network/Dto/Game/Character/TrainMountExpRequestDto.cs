/*
 * Spends ExpAmount experience training one mount of a character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TrainMountExpRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public long ExpAmount { get; set; }
}
