/*
 * Asks for the NPC projection of one scene and instance owner.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcRefreshRequestDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
}
