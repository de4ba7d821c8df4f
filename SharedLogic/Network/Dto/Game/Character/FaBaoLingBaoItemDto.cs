/*
 * One item record whose IsLingBao flag tells the two item kinds apart. It carries equip state and
 * slot, level against MaxLevel, realm, aura against MaxAura, upgrade costs, replenish silver per
 * aura, a passive summary, and required level and school limits.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FaBaoLingBaoItemDto
{
    public bool IsLingBao { get; set; }
    public long Uid { get; set; }
    public bool IsEquipped { get; set; }
    public int EquippedSlot { get; set; }
    public int ItemId { get; set; }
    public string? Name { get; set; }
    public int Level { get; set; }
    public int MaxLevel { get; set; }
    public int Realm { get; set; }
    public int Aura { get; set; }
    public bool IsPassive { get; set; }
    public string? Desc { get; set; }
    public string? RealmName { get; set; }
    public long UpgradeExpCost { get; set; }
    public long UpgradeSilverCost { get; set; }
    public int MaxAura { get; set; }
    public int Tier { get; set; }
    public long ReplenishSilverPerAura { get; set; }
    public string? PassiveStatSummary { get; set; }
    public int RequiredCharLevel { get; set; }
    public string? SchoolLimit { get; set; }
}
