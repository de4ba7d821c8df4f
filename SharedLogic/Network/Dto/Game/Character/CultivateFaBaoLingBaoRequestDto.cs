/*
 * Asks to raise the item with this uid by Levels, with an OperationId string and an optional
 * ExpectedLevel.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CultivateFaBaoLingBaoRequestDto
{
    public long CharacterId { get; set; }
    public long Uid { get; set; }
    public int Levels { get; set; }
    public string OperationId { get; set; } = "";
    public int? ExpectedLevel { get; set; }
}
