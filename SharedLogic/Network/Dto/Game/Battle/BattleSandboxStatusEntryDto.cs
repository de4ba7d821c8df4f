/*
 * One status row in the sandbox catalog, with its id, names, category and default turn count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxStatusEntryDto
{
    public int StatusId { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Category { get; set; } = "";
    public int DefaultDurationTurns { get; set; }
}
