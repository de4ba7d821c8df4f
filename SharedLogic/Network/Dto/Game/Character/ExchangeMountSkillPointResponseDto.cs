/*
 * Exchange result with Success or Reason, the mount, the silver and exp spent, and extra points
 * exchanged.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExchangeMountSkillPointResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public long SilverSpent { get; set; }
    public long ExpSpent { get; set; }
    public int ExtraExchangedPoints { get; set; }
}
