/*
 * Summarises the formations of both battle sides. It holds attribute headers shared by both sides
 * and, for each side, a formation level, a counter relation with its text, and rows of attribute
 * texts keyed by position.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FormationSummaryDto
{
    public string[]? AttrHeaders { get; set; }
    public FormationSideSummaryDto? Side1 { get; set; }
    public FormationSideSummaryDto? Side2 { get; set; }
}

public class FormationSideSummaryDto
{
    public int FormationLevel { get; set; }
    /// <summary>Positive: this side counters the other; negative: it is countered.</summary>
    public int CounterRelation { get; set; }
    public string? CounterText { get; set; }
    public List<FormationSlotRowDto>? SlotRows { get; set; }
}

public class FormationSlotRowDto
{
    public int Position { get; set; }
    public List<string> AttrTexts { get; set; } = new();
}
