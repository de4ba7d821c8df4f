/*
 * Returns encyclopedia tabs and item tags as JSON strings; TabsJson may be null, while
 * ItemTagsJson starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EncyclopediaConfigResponseDto
{
    public bool Success { get; set; }
    public string? TabsJson { get; set; }
    public string ItemTagsJson { get; set; } = "";
    public string? Reason { get; set; }
}
