/*
 * Notice that a scene's NPC projection for an instance owner needs refreshing, with a reason, a
 * revision, and optional bindings and views.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcRefreshNeededDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public string? Reason { get; set; }
    public long ProjectionRevision { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public List<ContentNpcStateDto>? Views { get; set; }
}
