/*
 * One party member's settlement result: level change, death and any exemption, HP and HP cap
 * before and after, experience gained or lost, silver lost and a dropped item.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementMemberChangeDto
{
    public string? Name { get; set; }
    public int Level { get; set; }
    public bool LevelUp { get; set; }
    public bool Died { get; set; }
    public bool ExemptFromDeathPenalty { get; set; }
    public string? ExemptReason { get; set; }
    public int HpBefore { get; set; }
    public int HpAfter { get; set; }
    public int HpCapBefore { get; set; }
    public int HpCapAfter { get; set; }
    public int MaxHp { get; set; }
    /// <summary>
    /// Experience and silver values are long, unlike the int HP fields.
    /// </summary>
    public long ExpBefore { get; set; }
    public long ExpAfter { get; set; }
    public long ExpGained { get; set; }
    public long ExpLost { get; set; }
    public long SilverLost { get; set; }
    public string? DroppedItemName { get; set; }
    public int DroppedItemCount { get; set; }
}
