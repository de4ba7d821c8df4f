/*
 * Response that reports the director narrative switches as concrete, non-nullable values, along
 * with a success flag and message text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2NarrativeToggleResponseDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public bool BypassPassTicketGate { get; set; }
    public bool B17ForceNextWildNarrative { get; set; }
    public string? B17ForcedEncounterId { get; set; }
}
