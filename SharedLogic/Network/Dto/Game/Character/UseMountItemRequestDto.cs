/*
 * Uses Count of item ItemUid on a mount, with an Action string that starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UseMountItemRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public long ItemUid { get; set; }
    public int Count { get; set; }
    public string Action { get; set; } = "";
}
