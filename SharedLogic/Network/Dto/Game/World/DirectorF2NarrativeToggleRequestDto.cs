/*
 * Request to change the director narrative switches, where every field is nullable and may be
 * omitted.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2NarrativeToggleRequestDto
{
    public bool? BypassPassTicketGate { get; set; }
    public bool? B17ForceNextWildNarrative { get; set; }
    public string? B17ForcedEncounterId { get; set; }
}
