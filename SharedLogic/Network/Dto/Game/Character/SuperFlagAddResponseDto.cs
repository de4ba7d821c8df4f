/*
 * Add outcome: success, reason, and the record list, which starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagAddResponseDto
{
    public bool Success { get; set; }
    public List<SuperFlagRecordDto> Records { get; set; } = new();
    public string? Reason { get; set; }
}
