/*
 * Result of a unit dump: success or a reason, the unit's name, and its fields as pairs of a label
 * and a numeric value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleUnitDumpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string UnitName { get; set; } = "";
    public List<BattleUnitDumpFieldDto> Fields { get; set; } = new();
}

public class BattleUnitDumpFieldDto
{
    public string Label { get; set; } = "";
    public double Value { get; set; }
}
