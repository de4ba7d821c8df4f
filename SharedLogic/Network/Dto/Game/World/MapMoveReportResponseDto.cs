/*
 * Reply to a movement report that carries position corrections, a possible battle, a map
 * transition and platform state.
 */
using Lordemex.SharedLogic.Network.Dto.Dialogue;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>走图上报回包：权威纠偏、遇敌、跨图与平台状态。</summary>
public class MapMoveReportResponseDto
{
    public string? AuthorityError { get; set; }
    public int CorrectedMapId { get; set; }
    /// <summary>
    /// Each corrected coordinate and the layer are nullable, so any of them can be absent, while
    /// CorrectedMapId is a plain int.
    /// </summary>
    public int? CorrectedX { get; set; }
    public int? CorrectedY { get; set; }
    public int? CorrectedNavLayer { get; set; }
    public bool EncounterTriggered { get; set; }
    public StartPartyBattleResponseDto? Battle { get; set; }
    public TeleportEventDto? Transition { get; set; }
    public MapPlatformStateDto? PlatformState { get; set; }
}
