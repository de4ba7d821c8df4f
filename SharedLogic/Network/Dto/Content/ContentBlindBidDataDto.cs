/*
 * Blind bid round data: floor price, quick bid amounts, lot text, round counters, the player's
 * silver and a cap hint.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentBlindBidDataDto
{
    public long FloorPrice { get; set; }
    public List<long>? QuickBids { get; set; }
    public string? LotTitle { get; set; }
    public string? LotDesc { get; set; }
    public int RoundNumber { get; set; }
    public int MaxRounds { get; set; }
    public long PlayerSilver { get; set; }
    public long PsychologicalCapHint { get; set; }
}
