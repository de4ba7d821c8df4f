/*
 * Auto-heal request with a channel string and a target string, both defaulting to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemAutoHealRequestDto
{
    public string Channel { get; set; } = "";
    public string Target { get; set; } = "";
}
