/*
 * Blueprint launch request: gameplay id, tier preset, benchmark tier and a prerequisite auto-grant
 * flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2LaunchBlueprintRequestDto
{
    public string? GameplayId { get; set; }
    public string? TierPresetId { get; set; }
    public string? BenchmarkTier { get; set; }
    public bool AutoGrantPrerequisites { get; set; }
}
