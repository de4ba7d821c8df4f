/*
 * One leaderboard row, where IsSelf marks the caller's own row and the elapsed time comes as text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TimedRaceLeaderboardRowDto
{
    public int Rank { get; set; }
    public string? PlayerNameZh { get; set; }
    public int ClearedStages { get; set; }
    public int ScorePoints { get; set; }
    public string? ElapsedTextZh { get; set; }
    public bool IsSelf { get; set; }
}
