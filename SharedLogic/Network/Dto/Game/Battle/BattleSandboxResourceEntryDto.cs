/*
 * Names one sandbox resource and its Cap value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxResourceEntryDto
{
    public string Name { get; set; } = "";
    public int Cap { get; set; }
}
