/*
 * Only SceneKey defaults to empty; the other strings are nullable, and MapId, X and Y default to
 * zero when absent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>演武/叙事目录的一项：场景键、标题、分类与实景片场坐标。</summary>
public class DirectorF2NarrativeSceneOptionDto
{
    public string SceneKey { get; set; } = "";
    public string? TitleZh { get; set; }
    public string? Chapter { get; set; }
    public string? Category { get; set; }
    public string? SubGroup { get; set; }
    public string? Origin { get; set; }
    public string? DescZh { get; set; }
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
