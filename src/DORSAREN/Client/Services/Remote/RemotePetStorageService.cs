/*
 * Serves reads from the latest ClientStore pet storage snapshot and starts writes on
 * PetStorageOpsClient without awaiting them. After Store, Withdraw or SwitchActive the getters
 * return new data only once the server result has been written back into the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services.Remote;

/// <summary>
/// 宠物仓库服务：读取 ClientStore.PetStorage 快照，写动作转发 PetStorageOpsClient（结果经 StateApplier 回写快照）。
/// </summary>
public sealed class RemotePetStorageService : IPetStorageService
{
    /// <summary>
    /// Returned for a missing snapshot, character or page, so callers never get null lists.
    /// </summary>
    private static readonly IReadOnlyList<long> Empty = Array.Empty<long>();

    private static PetStorageStateDto? State => ClientStore.Instance?.PetStorage;

    public IReadOnlyList<long> GetCarried(long characterId)
        => State?.CarriedByCharacter != null && State.CarriedByCharacter.TryGetValue(characterId, out var ids) && ids != null
            ? ids
            : Empty;

    /// <summary>
    /// A pet id of zero or less counts as no active pet.
    /// </summary>
    public long? GetActive(long characterId)
        => State?.ActiveByCharacter != null && State.ActiveByCharacter.TryGetValue(characterId, out var petId) && petId > 0
            ? petId
            : null;

    /// <summary>pageIndex 为 1 起的仓库页号。</summary>
    public IReadOnlyList<long> GetStoragePage(int pageIndex)
    {
        var pages = State?.Pages;
        // With 3 pages, indexes 1 to 3 are valid; 0 or 4 return the empty list.
        if (pages == null || pageIndex < 1 || pageIndex > pages.Count)
            return Empty;
        return pages[pageIndex - 1] ?? Empty;
    }

    public int GetOwnedPageCount() => State?.OwnedPageCount ?? 0;

    public int GetStoredCount() => State?.StoredCount ?? 0;

    /// <summary>
    /// The task is discarded; the outcome reaches the caller only through the updated snapshot.
    /// </summary>
    public void Store(long characterId, long petId, int pageIndex)
        => _ = PetStorageOpsClient.StoreAsync(characterId, petId, pageIndex);

    public void Withdraw(long characterId, long petId, int pageIndex)
        => _ = PetStorageOpsClient.WithdrawAsync(characterId, petId, pageIndex);

    public void SwitchActive(long characterId, long? petId)
        => _ = PetStorageOpsClient.SwitchActiveAsync(characterId, petId);

    /// <summary>
    /// cost 为下一页的估价；银两不足返回 0 不发请求，否则发出扩页请求并返回目标页号。
    /// </summary>
    public int BuyExtraPage(long currentSilver, out long cost)
    {
        // Without a snapshot the owned count is 0, so the target page is 1.
        int targetPage = GetOwnedPageCount() + 1;
        cost = PetStorageOpsClient.GetExtraPageCostSilver(targetPage);
        if (currentSilver < cost)
            return 0;
        _ = PetStorageOpsClient.BuyExtraPageAsync(currentSilver, targetPage, cost);
        return targetPage;
    }

    public Task<ExpandPetCarryResponseDto?> ExpandPetCarryAsync(long characterId)
        => PetStorageOpsClient.ExpandPetCarryAsync(characterId);
}
