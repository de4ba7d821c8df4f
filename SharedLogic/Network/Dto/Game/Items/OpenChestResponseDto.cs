/*
 * Chest open result: a string ResultType plus tier, item name, quantity, instance description and
 * a long Amount; Reason is a nullable string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OpenChestResponseDto
{
    public bool Success { get; set; }
    public string? ResultType { get; set; }
    public int Tier { get; set; }
    public string? ItemName { get; set; }
    public int Qty { get; set; }
    public string? InstanceDesc { get; set; }
    public long Amount { get; set; }
    public string? Reason { get; set; }
}
