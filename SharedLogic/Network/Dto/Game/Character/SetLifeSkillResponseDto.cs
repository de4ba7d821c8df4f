/*
 * Life skill outcome: success, an optional wallet, character list and LifeForge data, and a
 * reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetLifeSkillResponseDto
{
    public bool Success { get; set; }
    public WalletDto? Wallet { get; set; }
    public List<CharacterDto>? Characters { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
    public string? Reason { get; set; }
}
