/*
 * Panel snapshot for a raid room: HasRoom with RoomId, display strings, GrandBossTotalHp as an
 * absolute long beside GrandBossHpPct as a double, a shadow squad flag, and lane and squad lists
 * that start empty rather than null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>多小队团本面板状态。</summary>
public class CoopRaidPanelStateDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public bool HasRoom { get; set; }
    public string? RoomId { get; set; }
    public string? RaidTitleZh { get; set; }
    public string? ModeLabelZh { get; set; }
    public string? StatusZh { get; set; }
    public string? RatingZh { get; set; }
    public long GrandBossTotalHp { get; set; }
    public double GrandBossHpPct { get; set; }
    public string? ActiveAurasSummaryZh { get; set; }
    public bool ShadowSquadsEnabled { get; set; }
    public List<CoopRaidLaneDto> Lanes { get; set; } = new();
    public List<CoopRaidSquadDto> Squads { get; set; } = new();
}
