/*
 * Request payload for a tower query, carrying an optional gameplay id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerQueryRequestDto
{
    public string? GameplayId { get; set; }
}
