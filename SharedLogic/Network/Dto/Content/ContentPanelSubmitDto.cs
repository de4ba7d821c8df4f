/*
 * Echoes the RunId and BusinessSessionRef of the shown panel. Close is the only non-nullable flag,
 * and every answer field is nullable, so null means the panel did not supply that value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>面板提交；各玩法只填自己的字段。</summary>
public class ContentPanelSubmitDto
{
    public string RunId { get; set; } = "";
    public string BusinessSessionRef { get; set; } = "";
    public bool Close { get; set; }
    public string? Action { get; set; }
    public string? DrawPhase { get; set; }
    public List<ContentItemSelectionDto>? Selections { get; set; }
    public long? PetId { get; set; }
    public int? ClickCount { get; set; }
    public bool? Survived { get; set; }
    public List<string>? SealValues { get; set; }
    public long? BidAmount { get; set; }
    public List<string>? ClueIds { get; set; }
    public string? LedgerChoice { get; set; }
    public int? StealthAlert { get; set; }
    public int? StealthElapsedMs { get; set; }
    /// <summary>
    /// StealthX and StealthY are doubles, matching the double coordinates used by the stealth arena
    /// types.
    /// </summary>
    public double? StealthX { get; set; }
    public double? StealthY { get; set; }
}
