/*
 * Opens a dialogue with an NPC in a scene, both given by id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

public class DialogueOpenRequestDto
{
    public int SceneId { get; set; }
    public int NpcId { get; set; }
}
