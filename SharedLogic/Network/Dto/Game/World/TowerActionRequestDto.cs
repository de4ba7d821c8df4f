/*
 * Tower action for a gameplay id, with a target floor.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerActionRequestDto
{
    public string? GameplayId { get; set; }
    public string? Action { get; set; }
    public int TargetFloor { get; set; }
}
