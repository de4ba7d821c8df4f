/*
 * Pairs an NPC id with the marker tier shown over that NPC.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class NpcQuestMarkerDto
{
    public int NpcId { get; set; }
    public NpcQuestMarkerTier Tier { get; set; }
}
