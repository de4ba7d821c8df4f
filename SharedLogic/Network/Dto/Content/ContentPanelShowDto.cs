/*
 * Describes one content panel shown to the client, keyed by RunId and BusinessSessionRef, the same
 * pair that ContentPanelSubmitDto carries back. Items and Pets default to empty lists. Every
 * per-gameplay section (draw, input, give, organ, seal box, bid, clue board, feed meter, stealth,
 * ledger) is nullable, so a panel carries only the sections it sets.
 */
using Lordemex.SharedLogic.Network.Dto.Save;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>内容面板（交互玩法）展示：会话、能力、关闭策略与各玩法的数据。</summary>
public class ContentPanelShowDto
{
    public string RunId { get; set; } = "";
    public string BusinessSessionRef { get; set; } = "";
    public string? PanelCapabilityRef { get; set; }
    /// <summary>
    /// ClosePolicy is a free string that defaults to empty; nothing here limits its values.
    /// </summary>
    public string ClosePolicy { get; set; } = "";
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? PresentHint { get; set; }
    public string? RebuttalText { get; set; }
    public List<InventorySlotDto> Items { get; set; } = new();
    public List<ContentPanelPetDto> Pets { get; set; } = new();
    public List<ContentDrawItemDto>? DrawItems { get; set; }
    public ContentInputSchemaDto? InputSchema { get; set; }
    public ContentGivePanelDto? GivePanel { get; set; }
    public ContentOrganDataDto? OrganData { get; set; }
    public ContentSealLockBoxDataDto? SealLockBox { get; set; }
    public ContentBlindBidDataDto? BlindBid { get; set; }
    public ContentClueBoardDataDto? ClueBoard { get; set; }
    public ContentFeedMeterDataDto? FeedMeter { get; set; }
    public ContentStealthEscapeDataDto? StealthEscape { get; set; }
    public ContentYinYangLedgerDataDto? LedgerData { get; set; }
}
