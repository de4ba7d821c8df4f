/*
 * Wire form of a gauge update. ApplySchoolGaugeOp turns it into a SchoolGaugeEntry, and Mode,
 * HudWidget and SchoolKey together pick the gauge mode.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"school_gauge" op.</summary>
public class SchoolGaugeOpPayload
{
    public int Unit { get; set; }
    public string? Mode { get; set; }
    public string? SchoolKey { get; set; }
    /// <summary>
    /// Tried after Mode and before SchoolKey when choosing the mode.
    /// </summary>
    public string? HudWidget { get; set; }
    public string? ResourceId { get; set; }
    public string? Label { get; set; }
    public int Value { get; set; }
    public int MaxValue { get; set; }
    public int? SubValue { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Clear does not remove the entry; it stores the entry hidden.
    /// </summary>
    public bool Clear { get; set; }
}
