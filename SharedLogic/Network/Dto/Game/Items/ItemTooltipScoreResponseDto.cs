/*
 * Score result: success, an integer score and an optional color string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemTooltipScoreResponseDto
{
    public bool Success { get; set; }
    public int Score { get; set; }
    public string? ScoreColor { get; set; }
}
