/*
 * Keeps a per-character cache of FaBao/LingBao snapshots and wraps the server requests that read
 * or change them. GetListAsync stores a full snapshot from the server. The equip, unequip,
 * cultivate and aura calls each merge the returned slots and items into the cached entry, keeping
 * the cached exp and silver unless the response supplies new values. A single lock guards the
 * cache, and the cache is emptied whenever the account id in ClientStore changes. After a
 * successful request the code raises SnapshotUpdated on a deferred Godot call, and every call
 * except GetListAsync also starts a character refresh. Failures come back as an OpResult with a
 * message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

public static class FaBaoLingBaoNetClient
{
    /// <summary>
    /// Every read or write of the two fields below happens inside this lock, so the account check
    /// and the dictionary update are seen together.
    /// </summary>
    private static readonly object _cacheGate = new();
    /// <summary>
    /// Keyed by character id, and cleared by EnsureAccountScopeLocked when the account changes.
    /// </summary>
    private static readonly Dictionary<long, FaBaoLingBaoSnapshot> _cacheByCharacter = new();
    /// <summary>
    /// Account the cached entries belong to. A null ClientStore or AccountId also counts as the
    /// null account, so it matches the reset state.
    /// </summary>
    private static long? _cachedAccountId;

    /// <summary>
    /// Receives the character id after a successful request; handlers run later through
    /// CallDeferred, not inside the awaiting method.
    /// </summary>
    public static event Action<long>? SnapshotUpdated;

    /// <summary>
    /// Resets the account scope as well as the entries, so the next access records whichever
    /// account ClientStore then reports.
    /// </summary>
    public static void ClearSessionState()
    {
        lock (_cacheGate)
        {
            _cachedAccountId = null;
            _cacheByCharacter.Clear();
        }
    }

    public static bool TryGetCached(long characterId, out FaBaoLingBaoSnapshot? snapshot)
    {
        // Non-positive ids return false without taking the lock or touching the cache.
        snapshot = null;
        if (characterId <= 0) return false;
        lock (_cacheGate)
        {
            // The scope check runs before the lookup, so a snapshot saved under a previous account
            // is never returned.
            EnsureAccountScopeLocked();
            return _cacheByCharacter.TryGetValue(characterId, out snapshot);
        }
    }

    public static async Task<OpResult> GetListAsync(long characterId, bool force = false)
    {
        if (characterId <= 0)
            return new OpResult(false, "角色未就绪", null);
        // With force set, the cache is skipped here and only used below if the network is down.
        if (!force && TryGetCached(characterId, out var cached) && cached is not null)
            return new OpResult(true, string.Empty, cached);

        var network = NetworkAutoload.Instance;
        // When offline, the cache is used even if force was requested, so a forced refresh still
        // succeeds with the last known data. It fails only if nothing is cached.
        if (network is null || !network.IsOpen)
        {
            if (TryGetCached(characterId, out cached) && cached is not null)
                return new OpResult(true, string.Empty, cached);
            return new OpResult(false, "网络未连接", null);
        }

        try
        {
            var response = await network.SendRequestAsync<GetFaBaoLingBaoListRequestDto, GetFaBaoLingBaoListResponseDto>(
                "get_fabao_lingbao_list_request",
                new GetFaBaoLingBaoListRequestDto { CharacterId = characterId },
                timeoutMs: 6000);

            // SendRequestAsync yielding null is treated as the 6000 ms timeout.
            if (response is null)
                return new OpResult(false, "获取法宝/灵宝列表超时", null);
            if (!response.Success)
                return new OpResult(false, string.IsNullOrWhiteSpace(response.Reason) ? "获取法宝/灵宝列表失败" : response.Reason, null);

            // The server's id wins only when positive. For example, a response with CharacterId 0
            // for a request with id 42 is cached under 42.
            var cid = response.CharacterId > 0 ? response.CharacterId : characterId;
            // Null lists become empty lists, so snapshot consumers never see null collections.
            var snapshot = new FaBaoLingBaoSnapshot(
                cid,
                response.CharacterExp,
                response.AccountSilver,
                response.FaBaoSlots ?? new List<FaBaoLingBaoSlotDto>(),
                response.LingBaoSlots ?? new List<FaBaoLingBaoSlotDto>(),
                response.Items ?? new List<FaBaoLingBaoItemDto>());
            // The cache is saved before the event fires, so handlers calling TryGetCached see the
            // new snapshot.
            SaveSnapshot(snapshot);
            EmitSnapshotUpdated(cid);
            return new OpResult(true, string.Empty, snapshot);
        }
        catch (Exception ex)
        {
            GameLog.W($"[FaBaoLingBaoNetClient] GetListAsync 异常 char={characterId}: {ex.Message}");
            return new OpResult(false, ex.Message, null);
        }
    }

    public static async Task<OpResult> EquipAsync(long characterId, long uid, int slot, bool isLingBao)
    {
        if (characterId <= 0 || uid <= 0)
            return new OpResult(false, "参数无效", null);
        // FaBao slots are 1 to 4 and LingBao uses only slot 1. For example, slot 2 with isLingBao
        // is rejected before any network call.
        var maxSlot = isLingBao ? 1 : 4;
        if (slot < 1 || slot > maxSlot)
            return new OpResult(false, isLingBao ? "灵宝仅支持第 1 佩戴槽" : $"法宝槽位无效: {slot}", null);

        var network = NetworkAutoload.Instance;
        if (network is null || !network.IsOpen)
            return new OpResult(false, "网络未连接", null);

        try
        {
            var response = await network.SendRequestAsync<EquipFaBaoLingBaoRequestDto, EquipFaBaoLingBaoResponseDto>(
                "equip_fabao_lingbao_request",
                new EquipFaBaoLingBaoRequestDto
                {
                    CharacterId = characterId,
                    Uid = uid,
                    Slot = slot,
                    IsLingBao = isLingBao,
                },
                timeoutMs: 6000);

            if (response is null)
                return new OpResult(false, "佩戴请求超时", null);
            if (!response.Success)
                return new OpResult(false, string.IsNullOrWhiteSpace(response.Reason) ? "佩戴失败" : response.Reason, null);

            var cid = response.CharacterId > 0 ? response.CharacterId : characterId;
            // The equip response carries no exp or silver, so the merge keeps the values already
            // cached for this character.
            var snapshot = MergeSlotsAndItems(cid, response.FaBaoSlots, response.LingBaoSlots, response.Items);
            EmitSnapshotUpdated(cid);
            // The refresh is started without awaiting, so its outcome does not affect this result.
            CharacterOpsClient.GetCharacterFullAsync(cid);
            return new OpResult(true, string.Empty, snapshot);
        }
        catch (Exception ex)
        {
            GameLog.W($"[FaBaoLingBaoNetClient] EquipAsync 异常 char={characterId} uid={uid}: {ex.Message}");
            return new OpResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// uid is optional and sent as given, null included.
    /// </summary>
    public static async Task<OpResult> UnequipAsync(long characterId, int slot, bool isLingBao, long? uid = null)
    {
        if (characterId <= 0)
            return new OpResult(false, "角色未就绪", null);
        var maxSlot = isLingBao ? 1 : 4;
        if (slot < 1 || slot > maxSlot)
            return new OpResult(false, isLingBao ? "灵宝仅支持第 1 佩戴槽" : $"法宝槽位无效: {slot}", null);

        var network = NetworkAutoload.Instance;
        if (network is null || !network.IsOpen)
            return new OpResult(false, "网络未连接", null);

        try
        {
            var response = await network.SendRequestAsync<UnequipFaBaoLingBaoRequestDto, UnequipFaBaoLingBaoResponseDto>(
                "unequip_fabao_lingbao_request",
                new UnequipFaBaoLingBaoRequestDto
                {
                    CharacterId = characterId,
                    Slot = slot,
                    IsLingBao = isLingBao,
                    Uid = uid,
                },
                timeoutMs: 6000);

            if (response is null)
                return new OpResult(false, "卸下请求超时", null);
            if (!response.Success)
                return new OpResult(false, string.IsNullOrWhiteSpace(response.Reason) ? "卸下失败" : response.Reason, null);

            var cid = response.CharacterId > 0 ? response.CharacterId : characterId;
            var snapshot = MergeSlotsAndItems(cid, response.FaBaoSlots, response.LingBaoSlots, response.Items);
            EmitSnapshotUpdated(cid);
            CharacterOpsClient.GetCharacterFullAsync(cid);
            return new OpResult(true, string.Empty, snapshot);
        }
        catch (Exception ex)
        {
            GameLog.W($"[FaBaoLingBaoNetClient] UnequipAsync 异常 char={characterId} slot={slot}: {ex.Message}");
            return new OpResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// IsTransportError is set for offline, timeout and thrown exceptions, but not for bad
    /// arguments or a server rejection. This lets callers tell a transport failure apart from a
    /// refusal.
    /// </summary>
    public static async Task<OpResult> CultivateAsync(long characterId, long uid, int levels = 1, string? operationId = null, int? expectedLevel = null)
    {
        if (characterId <= 0 || uid <= 0 || levels <= 0)
            return new OpResult(false, "修炼参数无效", null);

        var network = NetworkAutoload.Instance;
        if (network is null || !network.IsOpen)
            return new OpResult(false, "网络未连接", null, IsTransportError: true);

        // A blank or missing id is replaced by a fresh GUID in "N" form (32 hex digits, no
        // dashes). A supplied id is trimmed, so a caller can resend the same id.
        var opId = string.IsNullOrWhiteSpace(operationId)
            ? Guid.NewGuid().ToString("N")
            : operationId.Trim();
        try
        {
            var response = await network.SendRequestAsync<CultivateFaBaoLingBaoRequestDto, CultivateFaBaoLingBaoResponseDto>(
                "cultivate_fabao_lingbao_request",
                new CultivateFaBaoLingBaoRequestDto
                {
                    CharacterId = characterId,
                    Uid = uid,
                    Levels = levels,
                    OperationId = opId,
                    ExpectedLevel = expectedLevel,
                },
                timeoutMs: 6000);

            if (response is null)
                return new OpResult(false, "修炼请求超时", null, IsTransportError: true);
            if (!response.Success)
                return new OpResult(false, string.IsNullOrWhiteSpace(response.Reason) ? "修炼失败" : response.Reason, null);

            var cid = response.CharacterId > 0 ? response.CharacterId : characterId;
            // Unlike equip, this response supplies remaining exp and silver, which override the
            // cached values. A null value falls back to the cached one.
            var snapshot = MergeSlotsAndItems(
                cid,
                response.FaBaoSlots,
                response.LingBaoSlots,
                response.Items,
                response.RemainingExp,
                response.RemainingSilver);
            EmitSnapshotUpdated(cid);
            CharacterOpsClient.GetCharacterFullAsync(cid);
            return new OpResult(
                true,
                string.Empty,
                snapshot,
                response.RemainingExp,
                response.RemainingSilver,
                response.ExpSpent,
                response.SilverSpent,
                NewLevel: response.NewLevel,
                NewRealm: response.NewRealm,
                UpdatedItem: response.Item);
        }
        catch (Exception ex)
        {
            GameLog.W($"[FaBaoLingBaoNetClient] CultivateAsync 异常 char={characterId} uid={uid}: {ex.Message}");
            return new OpResult(false, ex.Message, null, IsTransportError: true);
        }
    }

    public static async Task<OpResult> ReplenishAuraAsync(long characterId, long uid, int amount)
    {
        if (characterId <= 0 || uid <= 0 || amount <= 0)
            return new OpResult(false, "补充灵气数量无效", null);

        var network = NetworkAutoload.Instance;
        if (network is null || !network.IsOpen)
            return new OpResult(false, "网络未连接", null);

        try
        {
            var response = await network.SendRequestAsync<ReplenishFaBaoAuraRequestDto, ReplenishFaBaoAuraResponseDto>(
                "replenish_fabao_aura_request",
                new ReplenishFaBaoAuraRequestDto
                {
                    CharacterId = characterId,
                    Uid = uid,
                    Amount = amount,
                },
                timeoutMs: 6000);

            if (response is null)
                return new OpResult(false, "补充灵气超时", null);
            if (!response.Success)
                return new OpResult(false, string.IsNullOrWhiteSpace(response.Reason) ? "补充灵气失败" : response.Reason, null);

            var cid = response.CharacterId > 0 ? response.CharacterId : characterId;
            // Only silver is overridden here, so cached exp stays as it was.
            var snapshot = MergeSlotsAndItems(
                cid,
                response.FaBaoSlots,
                response.LingBaoSlots,
                response.Items,
                overrideSilver: response.RemainingSilver);
            EmitSnapshotUpdated(cid);
            CharacterOpsClient.GetCharacterFullAsync(cid);
            return new OpResult(
                true,
                string.Empty,
                snapshot,
                RemainingSilver: response.RemainingSilver,
                SilverSpent: response.SilverSpent,
                AuraGained: response.AuraGained,
                UpdatedItem: response.Item);
        }
        catch (Exception ex)
        {
            GameLog.W($"[FaBaoLingBaoNetClient] ReplenishAuraAsync 异常 char={characterId} uid={uid}: {ex.Message}");
            return new OpResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Both icon helpers delegate to ItemIconLoader and differ only in preferLarge.
    /// </summary>
    public static Texture2D? ResolveIcon(int itemId, string? itemName)
        => ItemIconLoader.LoadItemIconByRef(itemId, itemName, preferLarge: false);

    public static Texture2D? ResolveIconLarge(int itemId, string? itemName)
        => ItemIconLoader.LoadItemIconByRef(itemId, itemName, preferLarge: true);

    private static void SaveSnapshot(FaBaoLingBaoSnapshot snapshot)
    {
        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            _cacheByCharacter[snapshot.CharacterId] = snapshot;
        }
    }

    /// <summary>
    /// Slot and item lists replace the cached ones wholesale, and only exp and silver can carry
    /// over. For example, a cached exp of 500 and silver of 1200 with overrideSilver 900 gives exp
    /// 500 and silver 900. With no cached entry and no overrides, both are 0.
    /// </summary>
    private static FaBaoLingBaoSnapshot MergeSlotsAndItems(
        long characterId,
        List<FaBaoLingBaoSlotDto>? faBaoSlots,
        List<FaBaoLingBaoSlotDto>? lingBaoSlots,
        List<FaBaoLingBaoItemDto>? items,
        long? overrideExp = null,
        long? overrideSilver = null)
    {
        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            // prev stays null when the character has no entry, including right after a scope clear
            // on the line above.
            _cacheByCharacter.TryGetValue(characterId, out var prev);
            var merged = new FaBaoLingBaoSnapshot(
                characterId,
                overrideExp ?? prev?.CharacterExp ?? 0,
                overrideSilver ?? prev?.AccountSilver ?? 0,
                faBaoSlots ?? new List<FaBaoLingBaoSlotDto>(),
                lingBaoSlots ?? new List<FaBaoLingBaoSlotDto>(),
                items ?? new List<FaBaoLingBaoItemDto>());
            _cacheByCharacter[characterId] = merged;
            return merged;
        }
    }

    /// <summary>
    /// The caller must already hold _cacheGate. The account id from ClientStore is compared with
    /// the recorded one, and on any change every entry is dropped. For example, switching from
    /// account 7 to 9 empties the cache on the first access after the switch.
    /// </summary>
    private static void EnsureAccountScopeLocked()
    {
        var accountId = ClientStore.Instance?.AccountId;
        if (_cachedAccountId == accountId) return;
        _cachedAccountId = accountId;
        _cacheByCharacter.Clear();
    }

    private static void EmitSnapshotUpdated(long characterId)
        => Callable.From(() => SnapshotUpdated?.Invoke(characterId)).CallDeferred();

    /// <summary>
    /// The lists are the ones taken from the response DTOs, and record equality compares them by
    /// reference.
    /// </summary>
    public sealed record FaBaoLingBaoSnapshot(
        long CharacterId,
        long CharacterExp,
        long AccountSilver,
        List<FaBaoLingBaoSlotDto> FaBaoSlots,
        List<FaBaoLingBaoSlotDto> LingBaoSlots,
        List<FaBaoLingBaoItemDto> Items);

    /// <summary>
    /// Snapshot is null on every failure. The optional values are filled only by the operations
    /// that receive them: exp figures by cultivation, aura by replenishing, and the level and realm
    /// by cultivation.
    /// </summary>
    public sealed record OpResult(
        bool Success,
        string Message,
        FaBaoLingBaoSnapshot? Snapshot,
        long? RemainingExp = null,
        long? RemainingSilver = null,
        long? ExpSpent = null,
        long? SilverSpent = null,
        int? AuraGained = null,
        int? NewLevel = null,
        int? NewRealm = null,
        FaBaoLingBaoItemDto? UpdatedItem = null,
        bool IsTransportError = false);
}
