/*
 * Snapshot of pet storage, returned by the store, withdraw, switch-active and query responses:
 * paged stored pet ids, per-character carried and active pets, carry limits, expansion counts and
 * the next expansion cost.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetStorageStateDto
{
    public int OwnedPageCount { get; set; }
    public int StoredCount { get; set; }
    /// <summary>各仓库页的宠物 id，下标 0 为第 1 页。</summary>
    public List<List<long>> Pages { get; set; } = new();
    /// <summary>角色 id → 携带的宠物 id。</summary>
    public Dictionary<long, List<long>> CarriedByCharacter { get; set; } = new();
    /// <summary>角色 id → 参战宠物 id。</summary>
    public Dictionary<long, long>? ActiveByCharacter { get; set; }
    /// <summary>
    /// These two maps and ActiveByCharacter may be null, unlike Pages and CarriedByCharacter, which
    /// start empty, so readers must check them.
    /// </summary>
    public Dictionary<long, int>? CarryLimitByCharacter { get; set; }
    public Dictionary<long, int>? ExpandCountByCharacter { get; set; }
    public int CarryLimit { get; set; }
    public int MaxCarryLimit { get; set; }
    public int PetCarryExpandCount { get; set; }
    public long NextExpandCostSilver { get; set; }
}
