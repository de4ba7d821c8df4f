/*
 * Training outcome: success, reason, optional mount, experience spent and levels gained.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TrainMountExpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public long ExpSpent { get; set; }
    public int LevelsGained { get; set; }
}
