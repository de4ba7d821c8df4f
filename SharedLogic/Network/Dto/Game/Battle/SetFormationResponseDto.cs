/*
 * Reply to a formation change: a success flag, an optional reason, and optional formation name,
 * learned formations map and formation level.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetFormationResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Formation { get; set; }
    public Dictionary<string, int>? LearnedFormations { get; set; }
    public int? FormationLevel { get; set; }
}
