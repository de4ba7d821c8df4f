/*
 * Names one action, direction and loop slice of an appearance bundle. The empty constructor leaves
 * Action empty, Direction 0 and Loop false.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AppearanceBundleSliceDto
{
    public AppearanceBundleSliceDto() { }

    public AppearanceBundleSliceDto(string action, int direction, bool loop)
    {
        Action = action;
        Direction = direction;
        Loop = loop;
    }

    public string Action { get; set; } = "";
    public int Direction { get; set; }
    public bool Loop { get; set; }
}
