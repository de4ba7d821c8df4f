/*
 * Reports a scene as ready, naming its scene, instance owner, version and optional ScopeToken.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneReadyRequestDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public long SceneVersion { get; set; }
    public string? ScopeToken { get; set; }
}
