/*
 * Lookup request: a Kind string and a list of Keys, an optional target and action, a direction,
 * and paging through PageIndex and PageSize.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolveRuntimeVisualRequestDto
{
    public string Kind { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    public string? TargetId { get; set; }
    public string? Action { get; set; }
    public int Direction { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
