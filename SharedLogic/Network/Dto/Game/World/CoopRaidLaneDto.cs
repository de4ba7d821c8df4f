/*
 * One raid lane: node id, label and status strings, ProgressPct as an int percentage, and a
 * cleared flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CoopRaidLaneDto
{
    public string? NodeId { get; set; }
    public string? LaneLabelZh { get; set; }
    public string? DisplayName { get; set; }
    public string? StatusZh { get; set; }
    public int ProgressPct { get; set; }
    public bool IsCleared { get; set; }
    public string? AuraStrippedZh { get; set; }
}
