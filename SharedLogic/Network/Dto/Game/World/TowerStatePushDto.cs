/*
 * Tower state snapshot with an auto-open flag, the active gameplay id, status text and the towers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerStatePushDto
{
    public bool AutoOpenPanel { get; set; }
    public string? ActiveGameplayId { get; set; }
    public string? StatusMessageZh { get; set; }
    public List<TowerInfoDto> Towers { get; set; } = new();
}
