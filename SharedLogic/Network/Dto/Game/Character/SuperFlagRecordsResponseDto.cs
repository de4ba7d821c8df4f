/*
 * Records reply: success, reason, the record list, MaxRecords, and silver and vitality costs held
 * as long and int.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagRecordsResponseDto
{
    public bool Success { get; set; }
    public long SilverCost { get; set; }
    public int VitalityCost { get; set; }
    public int MaxRecords { get; set; }
    public List<SuperFlagRecordDto> Records { get; set; } = new();
    public string? Reason { get; set; }
}
