/*
 * Requests a scope for a scene by SceneId, InstanceOwnerId and SceneVersion.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneScopeRequestDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public long SceneVersion { get; set; }
}
