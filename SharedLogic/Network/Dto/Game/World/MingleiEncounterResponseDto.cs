/*
 * Encounter result with the lead monster, the chosen tier and the battle to start, or a failure
 * reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MingleiEncounterResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? EncounterId { get; set; }
    public string? LeadMonsterName { get; set; }
    public int LeadMonsterLevel { get; set; }
    public int ChosenTier { get; set; }
    public StartPartyBattleResponseDto? Battle { get; set; }
}
