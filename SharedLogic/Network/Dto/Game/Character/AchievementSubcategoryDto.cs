/*
 * One achievement subcategory, tied to its parent category by id, with a Name and a SortOrder
 * value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementSubcategoryDto
{
    public string? Id { get; set; }
    public string? ParentCategoryId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}
