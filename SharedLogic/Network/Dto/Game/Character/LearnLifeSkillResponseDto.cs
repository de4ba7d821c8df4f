/*
 * Returns the new level and its silver and contribution cost, with an optional wallet, character
 * list and LifeForgeDto snapshot, plus Success or Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnLifeSkillResponseDto
{
    public bool Success { get; set; }
    public WalletDto? Wallet { get; set; }
    public List<CharacterDto>? Characters { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
    public int NewLevel { get; set; }
    public long CostSilver { get; set; }
    public int CostContribution { get; set; }
    public string? Reason { get; set; }
}
