/*
 * Reply to a life-forge sync, with a success flag and the optional forge state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LifeForgeSyncResponseDto
{
    public bool Success { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
}
