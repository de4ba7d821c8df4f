/*
 * Returns Success or Reason, the item Name, and an optional default instance as JSON text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DescribeItemResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? DefaultInstanceJson { get; set; }
    public string Name { get; set; } = "";
}
