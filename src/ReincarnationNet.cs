/*
 * Static request helpers for the reincarnation vault, each sending one typed message through
 * NetworkAutoload and returning null when no network instance exists. The two memory calls,
 * deposit and withdraw, fill any missing expected identifiers from the ClientStore snapshot and
 * build a key from every request parameter. They then obtain a request id that stays the same
 * across retries of the identical call in the same session. That id is dropped once a response
 * arrives or the session has changed. The query, HunYu withdraw and execute calls are plain
 * one-shot sends with no request id or session check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

public static class ReincarnationNet
{
    /// <summary>同会话重复 deposit/withdraw 复用 RequestId，避免服务端无记录重放。</summary>
    private static readonly object _pendingReincSync = new();
    /// <summary>
    /// Maps a pending key, which is the operation plus all its parameters, to the request id issued
    /// for it. Keys and ids are compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, string> _pendingReincRequestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Together with the token below, records which session the dictionary's ids belong to. A
    /// different account or token on the next resolve empties the dictionary.
    /// </summary>
    private static long? _pendingReincAcc;
    private static string? _pendingReincTok;

    /// <summary>
    /// Returns the request id for a pending key. A non-blank explicit id is trimmed, stored and
    /// wins over any stored one. Otherwise the stored id is reused, or a new GUID is generated and
    /// stored. For example, a first deposit with no explicit id gets a fresh id; if it returns
    /// null, an identical retry finds the same key and resends that same id.
    /// </summary>
    private static string ResolvePendingRequestId(
        long? acc, string? tok, string pendingKey, string? explicitRequestId)
    {
        lock (_pendingReincSync)
        {
            // Comparing nullable longs with != also treats null against a value as a change, so
            // logging out or switching accounts discards every pending id.
            if (_pendingReincAcc != acc
                || !string.Equals(_pendingReincTok, tok, StringComparison.Ordinal))
            {
                _pendingReincAcc = acc;
                _pendingReincTok = tok;
                _pendingReincRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var trimmed = explicitRequestId.Trim();
                _pendingReincRequestIds[pendingKey] = trimmed;
                return trimmed;
            }

            if (!_pendingReincRequestIds.TryGetValue(pendingKey, out var resolved)
                || string.IsNullOrEmpty(resolved))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                resolved = Guid.NewGuid().ToString("N");
                _pendingReincRequestIds[pendingKey] = resolved;
            }

            return resolved;
        }
    }

    /// <summary>
    /// Removes the entry only if the session is unchanged and the stored id is still the one this
    /// call used. A newer explicit id stored for the same key, or an entry from another session, is
    /// left alone.
    /// </summary>
    private static void ClearPendingRequestId(
        long? acc, string? tok, string pendingKey, string resolvedRequestId)
    {
        lock (_pendingReincSync)
        {
            if (_pendingReincAcc == acc
                && string.Equals(_pendingReincTok, tok, StringComparison.Ordinal)
                && _pendingReincRequestIds.TryGetValue(pendingKey, out var current)
                && string.Equals(current, resolvedRequestId, StringComparison.Ordinal))
                _pendingReincRequestIds.Remove(pendingKey);
        }
    }

    public static async Task<ReincarnationVaultResponseDto?> QueryAsync()
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return null;
        return await net.SendRequestAsync<ReincarnationVaultQueryRequestDto, ReincarnationVaultResponseDto>(
            "reincarnation_vault_query_request",
            new ReincarnationVaultQueryRequestDto());
    }

    public static async Task<ReincarnationVaultResponseDto?> DepositMemoryAsync(
        int bagPage, int bagSlot, int count = 0,
        long? expectedUid = null, int? expectedItemId = null, string? requestId = null,
        int? expectedSourceCount = null)
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return null;
        // Only the missing values are taken from the inventory, using the first entry at that page
        // and slot with a positive item id and count.
        if (expectedUid is null || expectedItemId is null || expectedSourceCount is null)
        {
            var inv = ClientStore.Instance?.Inventory;
            if (inv is not null)
                for (var i = 0; i < inv.Count; i++)
                {
                    var s = inv[i];
                    if (s.PageIndex != bagPage || s.SlotIndex != bagSlot) continue;
                    if (s.ItemId <= 0 || s.ItemCount <= 0) continue;
                    expectedUid ??= s.Uid;
                    expectedItemId ??= s.ItemId;
                    expectedSourceCount ??= s.ItemCount;
                    break;
                }
            // The expected source count may still be null here. The request is sent anyway, and
            // the key then ends with an empty segment.
            if (expectedUid is null || expectedItemId is null) return null;
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // Because every argument is in the key, changing the count or item produces a new id.
        // Example: page 1, slot 4, uid 77, item 1002, count 0, source 5 gives
        // "deposit:1:4:77:1002:0:5".
        var pendingKey = $"deposit:{bagPage}:{bagSlot}:{expectedUid.Value}:{expectedItemId.Value}:{count}:{expectedSourceCount?.ToString() ?? ""}";
        var resolvedRequestId = ResolvePendingRequestId(reqAcc, reqTok, pendingKey, requestId);
        var resp = await net.SendRequestAsync<ReincarnationMemoryDepositRequestDto, ReincarnationVaultResponseDto>(
            "reincarnation_memory_deposit_request",
            new ReincarnationMemoryDepositRequestDto
            {
                FromBagPage = bagPage,
                FromBagSlot = bagSlot,
                Count = count,
                ExpectedUid = expectedUid,
                ExpectedItemId = expectedItemId,
                ExpectedSourceCount = expectedSourceCount,
                RequestId = resolvedRequestId,
            });
        // If the session changed during the await, the response is discarded and the caller gets
        // null.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
            return null;
        }

        // A null response keeps the id, so the next identical call resends it instead of creating
        // a new one.
        if (resp is not null)
            ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
        return resp;
    }

    /// <summary>
    /// Mirrors the deposit flow. The slot is looked up in the vault's memory slots by slot index,
    /// and the entry id takes the place of the bag uid.
    /// </summary>
    public static async Task<ReincarnationVaultResponseDto?> WithdrawMemoryAsync(
        int memorySlot, int count = 0,
        long? expectedEntryId = null, int? expectedItemId = null, string? requestId = null,
        int? expectedSourceCount = null)
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return null;
        if (expectedEntryId is null || expectedItemId is null || expectedSourceCount is null)
        {
            var mems = ClientStore.Instance?.ReincarnationVault?.MemorySlots;
            if (mems is not null)
                for (var i = 0; i < mems.Count; i++)
                {
                    var s = mems[i];
                    if (s.SlotIndex != memorySlot) continue;
                    if (s.ItemId <= 0 || s.ItemCount <= 0) continue;
                    expectedEntryId ??= s.EntryId;
                    expectedItemId ??= s.ItemId;
                    expectedSourceCount ??= s.ItemCount;
                    break;
                }
            if (expectedEntryId is null || expectedItemId is null) return null;
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var pendingKey = $"withdraw:{memorySlot}:{expectedEntryId.Value}:{expectedItemId.Value}:{count}:{expectedSourceCount?.ToString() ?? ""}";
        var resolvedRequestId = ResolvePendingRequestId(reqAcc, reqTok, pendingKey, requestId);
        var resp = await net.SendRequestAsync<ReincarnationMemoryWithdrawRequestDto, ReincarnationVaultResponseDto>(
            "reincarnation_memory_withdraw_request",
            new ReincarnationMemoryWithdrawRequestDto
            {
                MemorySlot = memorySlot,
                Count = count,
                ExpectedEntryId = expectedEntryId,
                ExpectedItemId = expectedItemId,
                ExpectedSourceCount = expectedSourceCount,
                RequestId = resolvedRequestId,
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
            return null;
        }

        if (resp is not null)
            ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
        return resp;
    }

    /// <summary>从指定栏位取出</summary>
    public static async Task<ReincarnationVaultResponseDto?> WithdrawHunYuAsync(int hunyuSlot)
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return null;
        return await net.SendRequestAsync<ReincarnationHunYuWithdrawRequestDto, ReincarnationVaultResponseDto>(
            "reincarnation_hunyu_withdraw_request",
            new ReincarnationHunYuWithdrawRequestDto { HunYuSlot = hunyuSlot });
    }

    public static async Task<ReincarnationExecuteResponseDto?> ExecuteAsync()
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return null;
        // The execute request always carries Confirmed = true.
        return await net.SendRequestAsync<ReincarnationExecuteRequestDto, ReincarnationExecuteResponseDto>(
            "reincarnation_execute_request",
            new ReincarnationExecuteRequestDto { Confirmed = true });
    }
}
