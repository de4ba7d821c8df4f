/*
 * Describes a view rectangle by its float Left, Top, Width and Height.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentWorldViewDto
{
    public float Left { get; set; }
    public float Top { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
