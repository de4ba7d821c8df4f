/*
 * HUD snapshot of an extraction run, covering the timer, nearby chests and patrols, the noise
 * level, and the temporary loot held so far.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>摸金秘境 HUD 状态。</summary>
public class ExtractionHudStateDto
{
    public long RunId { get; set; }
    public bool HasActiveRun { get; set; }
    public bool IsFrozen { get; set; }
    public string? TierLabelZh { get; set; }
    public string? StatusZh { get; set; }
    public string? MessageZh { get; set; }
    /// <summary>
    /// RemainingSeconds over TotalSeconds gives the timer fraction; for example, 90 of 600 is 15%.
    /// </summary>
    public int RemainingSeconds { get; set; }
    public int TotalSeconds { get; set; }
    public string? NearestPortalNameZh { get; set; }
    public int UnopenedChestsCount { get; set; }
    public int ActivePatrolsCount { get; set; }
    /// <summary>
    /// A percentage, so it is read on a scale from 0 to 100.
    /// </summary>
    public int NoiseAlertPct { get; set; }
    public string? NoiseStatusZh { get; set; }
    /// <summary>
    /// PendingLootCount against MaxLootSlots shows how full the temporary bag is, and TempLootItems
    /// may be null.
    /// </summary>
    public int PendingLootCount { get; set; }
    public int MaxLootSlots { get; set; }
    public List<ExtractionTempLootSlotDto>? TempLootItems { get; set; }
}
