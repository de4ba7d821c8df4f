/*
 * Proficiency grant result with success, reason and optional life-forge state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantProficiencyResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
}
