/*
 * Lists achievements, optionally filtered by category and subcategory, or asks for a summary only.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementListRequestDto
{
    public string? CategoryFilter { get; set; }
    public string? SubcategoryFilter { get; set; }
    public bool SummaryOnly { get; set; }
}
