/*
 * Share result: Ok or an ErrorMessage, plus the FormattedText.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementShareResponseDto
{
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public string? FormattedText { get; set; }
}
