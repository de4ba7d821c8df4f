/*
 * Names a scene by SceneId and InstanceOwnerId and carries nothing else.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneScopeNeededDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
}
