/*
 * Asks to grant an item id and count to an account, with the instance data as a JSON string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantRawItemRequestDto
{
    public int ItemId { get; set; }
    public int Count { get; set; }
    public string InstanceJson { get; set; } = "";
    public long TargetAccountId { get; set; }
}
