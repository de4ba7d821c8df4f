/*
 * Answers a panel submission with Ok and Duplicate flags, an optional Status and Error, and result
 * fields that stay null unless set. A reply can also carry a refreshed Inventory, a replacement
 * Panel, or new BlindBid, FeedMeter and SealLockBox states, which use the same types that
 * ContentPanelShowDto holds.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentPanelSubmitRespDto
{
    public bool Ok { get; set; }
    public bool Duplicate { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
    public string? BusinessSessionRef { get; set; }
    public string? SummaryToastZh { get; set; }
    public string? RebuttalText { get; set; }
    public string? ReactionText { get; set; }
    public string? MatchResult { get; set; }
    public bool? Matched { get; set; }
    /// <summary>
    /// SlotMatched holds one bool per slot, so a reply can mark matches slot by slot alongside the
    /// overall Matched flag.
    /// </summary>
    public List<bool>? SlotMatched { get; set; }
    public int? AttemptCount { get; set; }
    public int? MaxAttempts { get; set; }
    public int? SelectedIndex { get; set; }
    public bool? BidAccepted { get; set; }
    public long? WinningBid { get; set; }
    public InventoryDto? Inventory { get; set; }
    public ContentPanelShowDto? Panel { get; set; }
    public ContentBlindBidDataDto? BlindBid { get; set; }
    public ContentFeedMeterDataDto? FeedMeter { get; set; }
    public ContentSealLockBoxDataDto? SealLockBox { get; set; }
    public string? LedgerChoice { get; set; }
    public int? SelectedItemId { get; set; }
    public string? StealthOutcome { get; set; }
}
