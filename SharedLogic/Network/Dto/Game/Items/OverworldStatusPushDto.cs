/*
 * Status push with a nullable list of status entries, each holding remaining seconds and stacks,
 * plus optional toast text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OverworldStatusPushDto
{
    public List<OverworldStatusEntryDto>? Statuses { get; set; }
    public string? Toast { get; set; }
}

public class OverworldStatusEntryDto
{
    public int StatusId { get; set; }
    public int RemainingSec { get; set; }
    public int Stacks { get; set; }
}
