/*
 * Account wallet snapshot: currency balances as longs (Contribution is an int), stamina and
 * vitality each with a maximum, bag page count, and SnapshotVersion with LastUpdatedAt marking the
 * snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WalletDto
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public long Silver { get; set; }
    public long Xianyu { get; set; }
    public long Yuanbao { get; set; }
    public long HunYu { get; set; }
    public int Contribution { get; set; }
    public long ActivityPoints { get; set; }
    public int Stamina { get; set; }
    public int MaxStamina { get; set; }
    public int Vitality { get; set; }
    public int MaxVitality { get; set; }
    public int BagPageCount { get; set; }
    public long SnapshotVersion { get; set; }
    public DateTime LastUpdatedAt { get; set; }
}
