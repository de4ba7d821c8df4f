/*
 * Pushed NPC state that adds a run id, a view token and an optional scope token.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcViewPushDto : ContentNpcStateDto
{
    public string RunId { get; set; } = "";
    public string ViewToken { get; set; } = "";
    public string? ScopeToken { get; set; }
}
