/*
 * Sets out pet carry, active-pet and paged-storage operations. Carried and active pets are looked
 * up per character id, while storage pages and counts take no character. The carry-expansion
 * method has a default body that completes with null, so implementations that don't override it
 * report no result.
 */
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services;

/// <summary>宠物携带/仓库统一协议（复用 CharacterService 鉴权 + 页极限持久化）。</summary>
public interface IPetStorageService
{
    System.Collections.Generic.IReadOnlyList<long> GetCarried(long characterId);
    long? GetActive(long characterId);
    System.Collections.Generic.IReadOnlyList<long> GetStoragePage(int pageIndex);
    int GetOwnedPageCount();
    int GetStoredCount();
    void Store(long characterId, long petId, int pageIndex);
    void Withdraw(long characterId, long petId, int pageIndex);
    void SwitchActive(long characterId, long? petId);
    /// <summary>
    /// The cost comes back through the out parameter alongside the int return value.
    /// </summary>
    int BuyExtraPage(long currentSilver, out long cost);

    /// <summary>宠物栏单次扩容（PetBag_Expansions 定价，仅 connected 支持）。</summary>
    Task<ExpandPetCarryResponseDto?> ExpandPetCarryAsync(long characterId) => Task.FromResult<ExpandPetCarryResponseDto?>(null);
}
