/*
 * Request to interact with one NPC in a scene, tagged with a request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcInteractRequestDto
{
    public int SceneId { get; set; }
    public int NpcId { get; set; }
    public string RequestId { get; set; } = "";
}
