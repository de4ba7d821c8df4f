/*
 * Chooses a dialogue option by scene, NPC, node and option id, with an optional RewardChoiceId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

public class DialogueChooseRequestDto
{
    public int SceneId { get; set; }
    public int NpcId { get; set; }
    public string NodeId { get; set; } = "";
    public string OptionId { get; set; } = "";
    public string? RewardChoiceId { get; set; }
}
