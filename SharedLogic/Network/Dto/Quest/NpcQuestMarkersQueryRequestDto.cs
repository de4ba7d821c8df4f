/*
 * Asks for the NPC quest markers of one scene, given its id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class NpcQuestMarkersQueryRequestDto
{
    public int SceneId { get; set; }
}
