/*
 * Full vault snapshot: a SnapshotVersion, the team's top level beside three level gates, lock and
 * unlocked-slot counts, silver and Xianyu balances each next to its reincarnation cost, and three
 * slot lists.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>轮回宝库：遗珍（Relic）、记忆（Memory）、魂玉（HunYu）三区，及轮回门槛与花费。</summary>
public class ReincarnationVaultStateDto
{
    public long SnapshotVersion { get; set; }
    public int TeamMaxLevel { get; set; }
    /// <summary>轮回所需的队伍最高等级。</summary>
    public int GateReinc { get; set; }
    /// <summary>记忆区解锁所需等级。</summary>
    public int GateMemory { get; set; }
    /// <summary>魂玉区解锁所需等级。</summary>
    public int GateHunYu { get; set; }
    public int ReincLockCount { get; set; }
    public int MemoryUnlockedSlots { get; set; }
    public long SilverBalance { get; set; }
    public long ReincCostSilver { get; set; }
    public long XianyuBalance { get; set; }
    public long ReincCostXianyu { get; set; }
    /// <summary>
    /// All three slot lists start empty rather than null, so a freshly built state can be iterated
    /// without checks.
    /// </summary>
    public List<ReincarnationVaultSlotDto> RelicSlots { get; set; } = new();
    public List<ReincarnationVaultSlotDto> MemorySlots { get; set; } = new();
    public List<ReincarnationVaultSlotDto> HunYuSlots { get; set; } = new();
}
