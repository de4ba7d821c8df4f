/*
 * Returns Success or Reason and the resulting Level.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LevelUpPetResponseDto
{
    public bool Success { get; set; }
    public int Level { get; set; }
    public string? Reason { get; set; }
}
