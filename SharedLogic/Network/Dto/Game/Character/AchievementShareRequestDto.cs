/*
 * Asks to share one achievement by id through an integer channel code.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementShareRequestDto
{
    public string AchievementId { get; set; } = "";
    public int Channel { get; set; }
}
