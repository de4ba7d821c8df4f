namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSchoolGaugeSnapshotDto
{
    public int UnitNumber { get; set; }
    public string? Mode { get; set; }
    public string? SchoolKey { get; set; }
    public string? HudWidget { get; set; }
    public string? ResourceId { get; set; }
    public string? Label { get; set; }
    public int Value { get; set; }
    public int MaxValue { get; set; }
    public int? SubValue { get; set; }
    public bool Visible { get; set; } = true;
}
