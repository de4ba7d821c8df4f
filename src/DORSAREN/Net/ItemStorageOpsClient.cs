/*
 * Sends the player's bag and storage operations to the server through
 * NetworkAutoload.SendRequestAsync and writes each reply into the client state through
 * StateApplier. The operations are query, move, discard, organize, use, auto-heal, deposit-all,
 * lock toggle, sell-bag and page expansion. Every async operation first gets a connection from
 * Net(). It captures the current (account, token) session before awaiting, and after the reply it
 * drops the result when that session is no longer current, so a late reply never touches a newer
 * login. Move, discard, sell-bag and expand keep request ids per session, keyed by what the
 * operation targets, so repeating the same operation after a timeout sends the same RequestId.
 * When the caller omits the expected slot contents, they are filled in from the local ClientStore
 * cache.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Net;

/// <summary>玩家侧背包/仓库操作客户端。请求-响应走 NetworkAutoload.SendRequestAsync。</summary>
public static class ItemStorageOpsClient
{
    /// <summary>
    /// Slots on one bag page. Manifest entries and local snapshot entries whose SlotIndex falls
    /// outside [0, 20) are dropped before selling.
    /// </summary>
    private const int BagPageSlotCapacity = 20;
    /// <summary>
    /// Lowest opened bag count used in clamping. It is also the offset subtracted from the opened
    /// count to index BagExpandCosts.
    /// </summary>
    private const int InitialBagPages = 2;
    /// <summary>
    /// Upper clamp for the opened bag count. With this value GetNextBagExpandCost runs past the end
    /// of BagExpandCosts and returns 0.
    /// </summary>
    private const int MaxBagPages = 10;
    /// <summary>
    /// Upper clamp for opened storage pages. When the opened count reaches it,
    /// GetNextStorageExpandCost returns 0.
    /// </summary>
    private const int MaxStoragePages = 20;

    /// <summary>
    /// Ok, Err and Toast do nothing for a null or empty message. For example, Err("仓库查询失败",
    /// r?.Reason) shows no popup when the reply is null or carries no Reason.
    /// </summary>
    private static void Ok(string title, string msg, string sound = null)
    { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Success, title, msg, sound); }
    private static void Err(string title, string msg, string sound = null)
    { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Fail, title, msg, sound); }
    private static void Toast(string title, string msg)
    { if (!string.IsNullOrEmpty(msg)) Feedback.Emit(FeedbackEvent.Notify, title, msg); }

    /// <summary>
    /// Returns the connection only when the singleton exists and is open. When it is closed, it
    /// starts a reconnect and returns null at once, so the caller aborts and the user has to retry
    /// after reconnecting.
    /// </summary>
    private static NetworkAutoload Net()
    {
        var n = NetworkAutoload.Instance;
        if (n == null) { Toast("操作失败", "网络未就绪"); return null; }
        if (!n.IsOpen)
        {
            n.EnsureReconnect();
            Toast("未连接服务器", "正在自动重连,请稍后再试");
            return null;
        }
        return n;
    }

    /// <summary>
    /// Scans the cached bag list (Kind 0) or storage list (Kind 1) linearly for the entry at the
    /// given page and slot with a positive ItemId and ItemCount. A null slot, a missing store or
    /// list, any other Kind, or an empty slot returns false with all outputs left at zero.
    /// </summary>
    private static bool TryLookupSlotSnapshot(ItemSlotRefDto slot, out long uid, out int itemId, out int itemCount)
    {
        uid = 0L;
        itemId = 0;
        itemCount = 0;
        if (slot == null) return false;
        var store = ClientStore.Instance;
        if (store == null) return false;
        if (slot.Kind == 0)
        {
            var inv = store.Inventory;
            if (inv == null) return false;
            for (int i = 0; i < inv.Count; i++)
            {
                var m = inv[i];
                if (m.PageIndex == slot.PageOrBagIndex && m.SlotIndex == slot.SlotIndex && m.ItemId > 0 && m.ItemCount > 0)
                {
                    uid = m.Uid;
                    itemId = m.ItemId;
                    itemCount = m.ItemCount;
                    return true;
                }
            }
            return false;
        }
        if (slot.Kind == 1)
        {
            var st = store.Storage;
            if (st == null) return false;
            for (int i = 0; i < st.Count; i++)
            {
                var m = st[i];
                if (m.PageIndex == slot.PageOrBagIndex && m.SlotIndex == slot.SlotIndex && m.ItemId > 0 && m.ItemCount > 0)
                {
                    uid = m.Uid;
                    itemId = m.ItemId;
                    itemCount = m.ItemCount;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Identity-only variant of the snapshot lookup. The cached count is discarded.
    /// </summary>
    private static bool TryLookupSlotIdentity(ItemSlotRefDto slot, out long uid, out int itemId)
        => TryLookupSlotSnapshot(slot, out uid, out itemId, out _);

    /// <summary>请求仓库/背包完整状态。</summary>
    public static async Task<bool> QueryAsync()
    {
        var n = Net();
        if (n == null) return false;
        // The session is captured before the await and compared after it. A logout or account
        // switch during the request makes the method return false without applying state or
        // showing an error.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemStorageQueryRequestDto, ItemStorageQueryResponseDto>(
            "item_storage_query_request", new ItemStorageQueryRequestDto());
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return false;
        // The captured account and token are passed into ApplyItemStorage as well, so the apply
        // step is tied to the session that sent the request.
        if (r != null && r.Success) { StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok); return true; }
        Err("仓库查询失败", r?.Reason);
        return false;
    }

    /// <summary>
    /// Guards the pending-move state below. The request-id map belongs to the single (account,
    /// token) pair stored beside it and is emptied whenever a different session touches it.
    /// </summary>
    private static readonly object _pendingMoveSync = new();
    private static long? _pendingMoveAcc;
    private static string _pendingMoveTok;
    private static readonly System.Collections.Generic.Dictionary<string, string> _pendingMoveRequestIds =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Builds the move key from the source slot and its expected identity, the target slot with its
    /// range, the count, and the expected target state. Nullable fields without a value print as
    /// empty, so an omitted expectation and a supplied one give different keys. A whole-slot move
    /// puts -1 at the end of the middle segment.
    /// </summary>
    private static string BuildPendingMoveKey(ItemSlotRefDto from, ItemSlotRefDto to,
        int count, long? expectedFromUid, int? expectedFromItemId,
        long? expectedToUid, int? expectedToItemId, bool? expectedToEmpty, int? expectedFromCount)
    {
        return $"{from.Kind}:{from.PageOrBagIndex}:{from.SlotIndex}:{expectedFromUid}:{expectedFromItemId}:{expectedFromCount}|{to.Kind}:{to.PageOrBagIndex}:{to.SlotIndex}:{to.RangeStart}:{to.RangeCount}:{count}|{expectedToUid}:{expectedToItemId}:{expectedToEmpty}";
    }

    /// <summary>
    /// If the session differs from the one that owns the map, the map is cleared first. A non-blank
    /// explicit id is trimmed and stored, replacing any earlier id for the key. Otherwise an
    /// existing id is reused, or a new Guid in "N" format (32 hex digits) is stored. As a result,
    /// an identical move repeated after a timeout is sent with the same RequestId.
    /// </summary>
    private static string ResolvePendingMoveRequestId(long? acc, string tok, string moveKey, string explicitRequestId)
    {
        lock (_pendingMoveSync)
        {
            if (_pendingMoveAcc != acc || !string.Equals(_pendingMoveTok, tok, StringComparison.Ordinal))
            {
                _pendingMoveAcc = acc;
                _pendingMoveTok = tok;
                _pendingMoveRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var reqId = explicitRequestId.Trim();
                _pendingMoveRequestIds[moveKey] = reqId;
                return reqId;
            }

            if (!_pendingMoveRequestIds.TryGetValue(moveKey, out var existing) || string.IsNullOrEmpty(existing))
            {
                existing = Guid.NewGuid().ToString("N");
                _pendingMoveRequestIds[moveKey] = existing;
            }

            return existing;
        }
    }

    /// <summary>
    /// Removes the entry only when the session still matches and the stored id is the one this call
    /// sent. An id stored later for the same key under a different value is left in place.
    /// </summary>
    private static void ClearPendingMoveRequestId(long? acc, string tok, string moveKey, string reqId)
    {
        lock (_pendingMoveSync)
        {
            if (_pendingMoveAcc == acc && string.Equals(_pendingMoveTok, tok, StringComparison.Ordinal)
                && _pendingMoveRequestIds.TryGetValue(moveKey, out var current)
                && string.Equals(current, reqId, StringComparison.Ordinal))
            {
                _pendingMoveRequestIds.Remove(moveKey);
            }
        }
    }

    /// <summary>背包↔仓库 单格搬运。
    /// count = -1 整格；count > 0 拆分数量。</summary>
    public static async Task<bool> MoveAsync(
        ItemSlotRefDto from,
        ItemSlotRefDto to,
        int count = -1,
        long? expectedFromUid = null,
        int? expectedFromItemId = null,
        long? expectedToUid = null,
        int? expectedToItemId = null,
        bool? expectedToEmpty = null,
        string requestId = null,
        int? expectedFromCount = null)
    {
        var n = Net();
        if (n == null) return false;

        // Fills in missing source expectations from the local cache. The ??= operator keeps
        // whatever the caller supplied and only fills the gaps. If the lookup fails, the values
        // stay as given.
        if ((!expectedFromUid.HasValue || !expectedFromItemId.HasValue)
            && TryLookupSlotIdentity(from, out var snapUid, out var snapItemId))
        {
            expectedFromUid ??= snapUid;
            expectedFromItemId ??= snapItemId;
        }

        // Rejects the move only when both uid and item id are unknown. One of the two is enough to
        // send the request.
        if (!expectedFromUid.HasValue && !expectedFromItemId.HasValue)
        {
            Err("移动失败", "源格道具已变化，请刷新后重新选择");
            return false;
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // The key is built after the cache fill, so the cached uid and item id become part of it.
        // The same move on a slot whose contents have changed therefore gets a new id.
        var moveKey = BuildPendingMoveKey(from, to, count, expectedFromUid, expectedFromItemId, expectedToUid, expectedToItemId, expectedToEmpty, expectedFromCount);
        var resolvedRequestId = ResolvePendingMoveRequestId(reqAcc, reqTok, moveKey, requestId);
        var r = await n.SendRequestAsync<ItemMoveRequestDto, ItemMoveResponseDto>(
            "item_move_request",
            new ItemMoveRequestDto
            {
                From = from,
                To = to,
                Count = count,
                RequestId = resolvedRequestId,
                ExpectedFromUid = expectedFromUid,
                ExpectedFromItemId = expectedFromItemId,
                ExpectedFromCount = expectedFromCount,
                ExpectedToUid = expectedToUid,
                ExpectedToItemId = expectedToItemId,
                ExpectedToEmpty = expectedToEmpty,
            });
        // The session changed while waiting. The pending id is dropped and the method returns
        // silently.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingMoveRequestId(reqAcc, reqTok, moveKey, resolvedRequestId);
            return false;
        }
        // A null reply is treated as a timeout and leaves the pending id stored, so calling again
        // with the same arguments resends the same RequestId.
        if (r == null)
        {
            Err("移动失败", "网络请求超时，请稍后重试");
            return false;
        }
        // Any real reply, whether success or rejection, ends the pending entry. The next identical
        // move starts with a fresh id.
        ClearPendingMoveRequestId(reqAcc, reqTok, moveKey, resolvedRequestId);
        // On rejection only the reason is shown. Unlike discard, a returned State is not applied
        // here.
        if (r.Success) { StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok); return true; }
        Err("移动失败", r.Reason);
        return false;
    }

    // ================================ Discard / Organize / Use ======================

    private static readonly object _pendingDiscardSync = new();
    /// <summary>
    /// Owner session of the discard map. Each record keeps the request id together with the uid,
    /// item id and count that were sent, so a retry can resend the exact same expectations.
    /// </summary>
    private static long? _pendingDiscardAcc;
    private static string _pendingDiscardTok;
    private static readonly System.Collections.Generic.Dictionary<string, (string ReqId, long Uid, int ItemId, int ItemCount)> _pendingDiscardRequestIds =
        new System.Collections.Generic.Dictionary<string, (string ReqId, long Uid, int ItemId, int ItemCount)>(StringComparer.Ordinal);

    /// <summary>
    /// The discard key holds only the slot and the count. The item identity lives in the stored
    /// record, not in the key.
    /// </summary>
    private static string BuildPendingDiscardKey(ItemSlotRefDto slot, int count)
    {
        return $"{slot.Kind}:{slot.PageOrBagIndex}:{slot.SlotIndex}:{count}";
    }

    /// <summary>
    /// Reading also resets the map on a session change and then reports no record. A record whose
    /// id is empty is also reported as absent.
    /// </summary>
    private static bool TryGetPendingDiscardRecord(long? acc, string tok, string discardKey,
        out (string ReqId, long Uid, int ItemId, int ItemCount) record)
    {
        lock (_pendingDiscardSync)
        {
            if (_pendingDiscardAcc != acc || !string.Equals(_pendingDiscardTok, tok, StringComparison.Ordinal))
            {
                _pendingDiscardAcc = acc;
                _pendingDiscardTok = tok;
                _pendingDiscardRequestIds.Clear();
                record = default;
                return false;
            }

            return _pendingDiscardRequestIds.TryGetValue(discardKey, out record) && !string.IsNullOrEmpty(record.ReqId);
        }
    }

    /// <summary>
    /// A non-blank explicit id always overwrites the record with the given snapshot. With
    /// preserveExisting set, a stored record is returned as is, keeping its old uid, item and count
    /// and ignoring the passed ones. Otherwise a new Guid id replaces whatever was stored.
    /// </summary>
    private static (string ReqId, long Uid, int ItemId, int ItemCount) ResolvePendingDiscardRequestId(
        long? acc, string tok, string discardKey, long uid, int itemId, int itemCount,
        string explicitRequestId, bool preserveExisting)
    {
        lock (_pendingDiscardSync)
        {
            if (_pendingDiscardAcc != acc || !string.Equals(_pendingDiscardTok, tok, StringComparison.Ordinal))
            {
                _pendingDiscardAcc = acc;
                _pendingDiscardTok = tok;
                _pendingDiscardRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var reqId = explicitRequestId.Trim();
                var rec = (reqId, uid, itemId, itemCount);
                _pendingDiscardRequestIds[discardKey] = rec;
                return rec;
            }

            if (preserveExisting && _pendingDiscardRequestIds.TryGetValue(discardKey, out var existing)
                && !string.IsNullOrEmpty(existing.ReqId))
                return existing;

            var newRec = (Guid.NewGuid().ToString("N"), uid, itemId, itemCount);
            _pendingDiscardRequestIds[discardKey] = newRec;
            return newRec;
        }
    }

    private static void ClearPendingDiscardRequestId(long? acc, string tok, string discardKey, string reqId)
    {
        lock (_pendingDiscardSync)
        {
            if (_pendingDiscardAcc == acc && string.Equals(_pendingDiscardTok, tok, StringComparison.Ordinal)
                && _pendingDiscardRequestIds.TryGetValue(discardKey, out var rec)
                && string.Equals(rec.ReqId, reqId, StringComparison.Ordinal))
            {
                _pendingDiscardRequestIds.Remove(discardKey);
            }
        }
    }

    public static async Task<bool> DiscardAsync(ItemSlotRefDto slot, int count = -1,
        long? expectedUid = null, int? expectedItemId = null, string requestId = null, int? expectedItemCount = null)
    {
        var n = Net();
        if (n == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var discardKey = BuildPendingDiscardKey(slot, count);
        var hasPending = TryGetPendingDiscardRecord(reqAcc, reqTok, discardKey, out var pending);
        // Reuse is allowed when no id is given, or when the given id, after trimming, equals the
        // pending one.
        var reusePending = string.IsNullOrWhiteSpace(requestId)
            || (hasPending && string.Equals(requestId.Trim(), pending.ReqId, StringComparison.Ordinal));
        // Each expectation the caller supplies must match the pending record. Omitted expectations
        // do not constrain the match.
        var samePending = hasPending
            && (!expectedUid.HasValue || expectedUid.Value == pending.Uid)
            && (!expectedItemId.HasValue || expectedItemId.Value == pending.ItemId)
            && (!expectedItemCount.HasValue || expectedItemCount.Value == pending.ItemCount);

        string resolvedRequestId;
        // Retry path. Example: a discard of bag page 0, slot 5 was sent with uid 42, item 9 and
        // count 3, then timed out. Calling again with no expectations finds that record and
        // resends id, uid 42, item 9 and count 3, even if the cache has changed since.
        if (hasPending && reusePending && samePending)
        {
            resolvedRequestId = pending.ReqId;
            expectedUid = pending.Uid;
            expectedItemId = pending.ItemId;
            expectedItemCount = pending.ItemCount;
        }
        else
        {
            // Recorded before the cache fill. Only a call that gave no expectations at all may
            // keep an existing record below.
            var hadExplicitExpected = expectedUid.HasValue || expectedItemId.HasValue || expectedItemCount.HasValue;
            if (!expectedUid.HasValue || !expectedItemId.HasValue || !expectedItemCount.HasValue)
            {
                if (TryLookupSlotSnapshot(slot, out var snapUid, out var snapItemId, out var snapItemCount))
                {
                    expectedUid ??= snapUid;
                    expectedItemId ??= snapItemId;
                    expectedItemCount ??= snapItemCount;
                }
                // If uid, item id or a positive count is still missing after the cache lookup, the
                // call returns false without any feedback or request.
                if (!expectedUid.HasValue || !expectedItemId.HasValue || !expectedItemCount.HasValue || expectedItemCount.Value <= 0)
                    return false;
            }
            else if (expectedItemCount.Value <= 0)
                return false;

            // From here on the values sent are those stored in the returned record, so the request
            // and the stored retry record always agree.
            var rec = ResolvePendingDiscardRequestId(reqAcc, reqTok, discardKey,
                expectedUid.Value, expectedItemId.Value, expectedItemCount.Value,
                requestId, preserveExisting: !hadExplicitExpected);

            resolvedRequestId = rec.ReqId;
            expectedUid = rec.Uid;
            expectedItemId = rec.ItemId;
            expectedItemCount = rec.ItemCount;
        }

        var r = await n.SendRequestAsync<ItemDiscardRequestDto, ItemDiscardResponseDto>(
            "item_discard_request",
            new ItemDiscardRequestDto
            {
                Slot = slot,
                Count = count,
                ExpectedUid = expectedUid,
                ExpectedItemId = expectedItemId,
                ExpectedItemCount = expectedItemCount,
                RequestId = resolvedRequestId,
            });
        // Same stale-session handling as move: the id is cleared and the method returns silently.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingDiscardRequestId(reqAcc, reqTok, discardKey, resolvedRequestId);
            return false;
        }
        // Timeout keeps the record, so the retry path above can reuse it.
        if (r == null)
        {
            Err("丢弃失败", "网络请求超时，请稍后重试");
            return false;
        }
        // A real reply clears the record whatever the outcome.
        ClearPendingDiscardRequestId(reqAcc, reqTok, discardKey, resolvedRequestId);
        if (r.Success)
        {
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            // The success notice shows the slot kind and its page/slot indices and plays the "丢弃"
            // sound.
            Ok("丢弃成功", $"kind={slot.Kind} idx={slot.PageOrBagIndex}/{slot.SlotIndex}", "丢弃");
            return true;
        }
        // A rejected discard still applies the server's State when one is sent, so the cache
        // matches the slot's actual contents afterwards.
        if (r.State != null) StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
        Err("丢弃失败", r.Reason);
        return false;
    }

    public static async Task<bool> OrganizeAsync(string scope, int pageOrBagIndex = 0,
        string secondaryScope = null, int secondaryPageOrBagIndex = 0)
    {
        // Scope strings and indices are passed through unchanged. No request id is attached, so a
        // repeated call is a separate request.
        var n = Net();
        if (n == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemOrganizeRequestDto, ItemOrganizeResponseDto>(
            "item_organize_request",
            new ItemOrganizeRequestDto
            {
                Scope = scope,
                PageOrBagIndex = pageOrBagIndex,
                SecondaryScope = secondaryScope,
                SecondaryPageOrBagIndex = secondaryPageOrBagIndex,
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return false;
        if (r != null && r.Success)
        {
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            Ok("整理完成", "背包清爽了~", "切换");
            return true;
        }
        // A null reply gives r?.Reason as null, which Err ignores, so a timeout here shows
        // nothing.
        Err("整理失败", r?.Reason);
        return false;
    }

    public static async Task<ItemUseResponseDto> UseAsync(ItemSlotRefDto slot)
    {
        var n = Net();
        if (n == null) return null;
        // Returns the reply on success and null on any failure or stale session.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemUseRequestDto, ItemUseResponseDto>(
            "item_use_request", new ItemUseRequestDto { Slot = slot });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return null;
        if (r != null && r.Success)
        {
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            // A failure while applying the character is logged and swallowed. The storage update
            // already applied and the returned reply are not affected.
            try { StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok); }
            catch (Exception ex) { Godot.GD.PrintErr("[ItemUse] ApplyCharacter 异常(不阻断): " + ex.Message); }
            // Learned formations are updated only when the reply carries a list. The store call is
            // skipped if ClientStore has no instance.
            if (r.LearnedFormations != null)
                ClientStore.Instance?.UpdateLearnedFormations(r.LearnedFormations);
            // On success a non-empty Reason is shown as an informational toast rather than an
            // error.
            if (!string.IsNullOrEmpty(r.Reason)) Toast("使用", r.Reason);
            return r;
        }
        // On failure a toast appears only when there is a reason. A timeout returns null silently.
        if (!string.IsNullOrEmpty(r?.Reason)) Toast("使用失败", r.Reason);
        return null;
    }

    // ================================ AutoHeal ======================

    /// <summary>自动喝药/喂药入口。成功返回回包；失败返回 null。
    /// <paramref name="channel"/> = "hp" / "mp"; <paramref name="target"/> = "leader"（默认）或 "pet"。</summary>
    public static async Task<ItemAutoHealResponseDto> AutoHealAsync(string channel, string target = "leader")
    {
        var n = Net();
        if (n == null) return null;
        // channel and target are passed through unchanged. The reply is returned only on success.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemAutoHealRequestDto, ItemAutoHealResponseDto>(
            "item_auto_heal_request",
            new ItemAutoHealRequestDto { Channel = channel, Target = target });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return null;
        if (r != null && r.Success)
        {
            // Storage is applied outside the try below, so it is kept even if a character or pet
            // apply throws.
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            try
            {
                // A non-empty Characters list takes precedence. Otherwise the single Character
                // field is applied.
                if (r.Characters != null && r.Characters.Count > 0)
                {
                    foreach (var c in r.Characters)
                        StateApplier.ApplyCharacter(c, reqAcc, reqTok);
                }
                else
                {
                    StateApplier.ApplyCharacter(r.Character, reqAcc, reqTok);
                }
                // Pet heals go to the UI only when the list is non-empty and UIManager exists.
                if (r.Pets != null && r.Pets.Count > 0)
                    UIManager.Instance?.ApplyPetHeal(r.Pets);
            }
            catch (Exception ex) { GameLog.E("[AutoHeal] Apply 异常(不阻断): " + ex.Message); }
            return r;
        }
        Err("自动喝药失败", r?.Reason);
        return null;
    }

    public static async Task<bool> DepositAllAsync(int bagIndex)
    {
        var n = Net();
        if (n == null) return false;
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemDepositAllRequestDto, ItemDepositAllResponseDto>(
            "item_deposit_all_request", new ItemDepositAllRequestDto { BagIndex = bagIndex });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return false;
        // The message shows the bag 1-based: bagIndex 0 appears as "包1", together with the
        // server's MovedCount.
        if (r != null && r.Success) { StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok); Ok("全部存入", $"包{bagIndex + 1} · 移入 {r.MovedCount} 物品", "放下"); return true; }
        Err("全部存入失败", r?.Reason);
        return false;
    }

    /// <summary>单格锁定/解锁。targetLocked=null 时按当前状态取反；显式 true/false 强制方向。</summary>
    public static async Task<bool> ToggleLockAsync(int bagIndex, int slotIndex, bool? targetLocked = null,
        long? expectedUid = null, int? expectedItemId = null)
    {
        var n = Net();
        if (n == null) return false;
        // When any of target state, uid or item id is missing, they are taken from the first
        // cached bag entry at this page and slot with a positive ItemId. An omitted target becomes
        // the opposite of the cached Locked flag.
        if (!targetLocked.HasValue || !expectedUid.HasValue || !expectedItemId.HasValue)
        {
            var inv = ClientStore.Instance?.Inventory;
            if (inv != null)
            {
                foreach (var slot in inv)
                {
                    if (slot.PageIndex != bagIndex || slot.SlotIndex != slotIndex || slot.ItemId <= 0) continue;
                    targetLocked ??= !slot.Locked;
                    expectedUid ??= slot.Uid;
                    expectedItemId ??= slot.ItemId;
                    break;
                }
            }
            // If the slot is not found in the cache and the caller did not supply everything, the
            // method returns false with no feedback.
            if (!targetLocked.HasValue || !expectedUid.HasValue || !expectedItemId.HasValue) return false;
        }

        // The request always addresses a bag slot (Kind 0). There is no storage-slot form here.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var r = await n.SendRequestAsync<ItemToggleLockRequestDto, ItemToggleLockResponseDto>(
            "item_toggle_lock_request",
            new ItemToggleLockRequestDto
            {
                Slot = new ItemSlotRefDto { Kind = 0, PageOrBagIndex = bagIndex, SlotIndex = slotIndex },
                TargetLocked = targetLocked,
                ExpectedUid = expectedUid,
                ExpectedItemId = expectedItemId,
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            return false;
        if (r != null && r.Success)
        {
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            // The toast follows the server's r.Locked, not the requested direction.
            Toast(r.Locked ? "已锁定" : "已解锁", r.Locked ? "该道具不会被丢弃/出售/整理" : "已解除锁定");
            return true;
        }
        Err("锁定失败", r?.Reason);
        return false;
    }

    private static readonly object _pendingSellBagSync = new();
    /// <summary>
    /// Owner session of the sell-bag map, which links a manifest key to a request id. Any different
    /// session clears the map on next access.
    /// </summary>
    private static long? _pendingSellBagAcc;
    private static string _pendingSellBagTok;
    private static readonly System.Collections.Generic.Dictionary<string, string> _pendingSellBagRequestIds =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>把传入的期望清单剔除无效条目（格号越界、ItemId/数量非正）后复制为 DTO，按 SlotIndex 升序。</summary>
    private static System.Collections.Generic.List<SellBagExpectedSlotDto> NormalizeSellBagManifest(
        System.Collections.Generic.IReadOnlyList<SellBagExpectedSlotDto> expectedItems)
    {
        // Sorting by SlotIndex makes the same entries in any order produce the same manifest and
        // key. For example, input slots 7 then 2 become 2 then 7. Entries are copied into new DTOs
        // before use.
        var list = new System.Collections.Generic.List<SellBagExpectedSlotDto>();
        if (expectedItems == null) return list;
        for (var i = 0; i < expectedItems.Count; i++)
        {
            var entry = expectedItems[i];
            if (entry == null) continue;
            if (entry.SlotIndex < 0 || entry.SlotIndex >= BagPageSlotCapacity) continue;
            if (entry.ItemId <= 0 || entry.ItemCount <= 0) continue;
            list.Add(new SellBagExpectedSlotDto
            {
                SlotIndex = entry.SlotIndex,
                Uid = entry.Uid,
                ItemId = entry.ItemId,
                ItemCount = entry.ItemCount,
            });
        }
        list.Sort((a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
        return list;
    }

    /// <summary>从本地 store 扫当前页非锁定、非任务的道具，按格序构造期望清单。</summary>
    private static System.Collections.Generic.List<SellBagExpectedSlotDto> SnapshotSellableBagItems(int bagIndex)
    {
        // Includes only entries on this page with an in-range slot and positive id and count, not
        // locked, and not quest items. When GameData has no instance, the quest check is skipped
        // and such items are included.
        var list = new System.Collections.Generic.List<SellBagExpectedSlotDto>();
        var inv = ClientStore.Instance?.Inventory;
        if (inv == null) return list;
        for (var i = 0; i < inv.Count; i++)
        {
            var slot = inv[i];
            if (slot.PageIndex != bagIndex) continue;
            if (slot.SlotIndex < 0 || slot.SlotIndex >= BagPageSlotCapacity) continue;
            if (slot.ItemId <= 0 || slot.ItemCount <= 0) continue;
            if (slot.Locked) continue;
            if (GameData.Instance != null && GameData.Instance.TryGetItemById(slot.ItemId, out var itemData)
                && itemData != null && itemData.IsQuestItem) continue;
            list.Add(new SellBagExpectedSlotDto
            {
                SlotIndex = slot.SlotIndex,
                Uid = slot.Uid,
                ItemId = slot.ItemId,
                ItemCount = slot.ItemCount,
            });
        }
        list.Sort((a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
        return list;
    }

    /// <summary>派生 pending key：bag index + 清单（slot/uid/itemId/count）。清单一变，key 就变，
    /// 从而生成新的 RequestId。</summary>
    private static string BuildSellBagPendingKey(int bagIndex,
        System.Collections.Generic.IReadOnlyList<SellBagExpectedSlotDto> normalizedManifest)
    {
        // Format is "bag|slot:uid:item:count;…". Example: bag 1 with entries (2, 500, 1001, 3) and
        // (7, 501, 1002, 1) gives "1|2:500:1001:3;7:501:1002:1". An empty manifest gives "1|".
        var sb = new System.Text.StringBuilder();
        sb.Append(bagIndex).Append('|');
        for (var i = 0; i < normalizedManifest.Count; i++)
        {
            if (i > 0) sb.Append(';');
            var e = normalizedManifest[i];
            sb.Append(e.SlotIndex).Append(':').Append(e.Uid).Append(':').Append(e.ItemId).Append(':').Append(e.ItemCount);
        }
        return sb.ToString();
    }

    /// <summary>获取（或复用）当前背包出售的 pending RequestId。
    /// <paramref name="expectedItems"/> 为 <c>null</c> 时从本地缓存扫描当前页的可售清单。</summary>
    public static string GetOrCreatePendingSellBagRequestId(int bagIndex,
        System.Collections.Generic.IReadOnlyList<SellBagExpectedSlotDto> expectedItems = null)
    {
        // Derives the key exactly as SellBagAsync does. For an unchanged manifest and session,
        // this id equals the one SellBagAsync resolves when it is given no id.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var normalized = expectedItems != null
            ? NormalizeSellBagManifest(expectedItems)
            : SnapshotSellableBagItems(bagIndex);
        var pendingKey = BuildSellBagPendingKey(bagIndex, normalized);
        return GetOrCreatePendingSellBagRequestId(reqAcc, reqTok, pendingKey);
    }

    /// <summary>
    /// Reuses the id stored for the key, or stores a new Guid. Unlike the move and expand
    /// resolvers, it takes no explicit id.
    /// </summary>
    private static string GetOrCreatePendingSellBagRequestId(long? acc, string tok, string pendingKey)
    {
        lock (_pendingSellBagSync)
        {
            if (_pendingSellBagAcc != acc || !string.Equals(_pendingSellBagTok, tok, StringComparison.Ordinal))
            {
                _pendingSellBagAcc = acc;
                _pendingSellBagTok = tok;
                _pendingSellBagRequestIds.Clear();
            }
            if (!_pendingSellBagRequestIds.TryGetValue(pendingKey, out var existing) || string.IsNullOrEmpty(existing))
            {
                existing = Guid.NewGuid().ToString("N");
                _pendingSellBagRequestIds[pendingKey] = existing;
            }
            return existing;
        }
    }

    /// <summary>把外部传入的 RequestId 登记为当前 pending key 的 id（覆盖已有记录）。</summary>
    private static void RegisterPendingSellBagRequestId(long? acc, string tok, string pendingKey, string reqId)
    {
        // Overwrites unconditionally after the session check, so a caller-supplied id replaces any
        // generated one for the same manifest.
        lock (_pendingSellBagSync)
        {
            if (_pendingSellBagAcc != acc || !string.Equals(_pendingSellBagTok, tok, StringComparison.Ordinal))
            {
                _pendingSellBagAcc = acc;
                _pendingSellBagTok = tok;
                _pendingSellBagRequestIds.Clear();
            }
            _pendingSellBagRequestIds[pendingKey] = reqId;
        }
    }

    /// <summary>
    /// Removes the entry only if the session matches and the stored id is the one that was sent.
    /// </summary>
    private static void ClearPendingSellBagRequestId(long? acc, string tok, string pendingKey, string reqId)
    {
        lock (_pendingSellBagSync)
        {
            if (_pendingSellBagAcc == acc && string.Equals(_pendingSellBagTok, tok, StringComparison.Ordinal)
                && _pendingSellBagRequestIds.TryGetValue(pendingKey, out var existing)
                && string.Equals(existing, reqId, StringComparison.Ordinal))
            {
                _pendingSellBagRequestIds.Remove(pendingKey);
            }
        }
    }

    /// <summary>
    /// 出售当前背包页中的可售道具。请求中附带已排序的期望清单 <c>ExpectedItems</c>。
    ///
    /// 参数约定：
    ///   * <paramref name="requestId"/>：外部显式传 pending id 时登记并复用；传 <c>null</c> 时自动复用/新建。
    ///   * <paramref name="expectedItems"/>：外部显式传期望清单；传 <c>null</c> 时扫描本地当前页快照
    ///     （非锁定、非任务道具）。
    /// </summary>
    public static async Task<bool> SellBagAsync(int bagIndex, string requestId = null,
        System.Collections.Generic.IReadOnlyList<SellBagExpectedSlotDto> expectedItems = null)
    {
        // 取一份规范化后的期望清单；空清单直接拒绝。
        var normalized = expectedItems != null
            ? NormalizeSellBagManifest(expectedItems)
            : SnapshotSellableBagItems(bagIndex);
        // An empty manifest stops here, before any id is stored or the network is checked.
        if (normalized.Count == 0)
        {
            Toast("出售", "当前背包没有可出售的道具");
            return false;
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var pendingKey = BuildSellBagPendingKey(bagIndex, normalized);
        string resolvedRequestId;
        // A given id is trimmed and registered under the manifest key. Otherwise the stored id is
        // reused or a new one is created.
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            resolvedRequestId = requestId.Trim();
            RegisterPendingSellBagRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
        }
        else
        {
            resolvedRequestId = GetOrCreatePendingSellBagRequestId(reqAcc, reqTok, pendingKey);
        }

        // The connection is checked only after the id is resolved. When offline, the id stays
        // stored, and a later call with the same manifest sends it.
        var n = Net();
        if (n == null)
            return false;
        var r = await n.SendRequestAsync<ItemSellBagRequestDto, ItemSellBagResponseDto>(
            "item_sell_bag_request",
            new ItemSellBagRequestDto
            {
                BagIndex = bagIndex,
                RequestId = resolvedRequestId,
                ExpectedItems = normalized,
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingSellBagRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
            return false;
        }
        // A timeout keeps the pending id for a retry with the same manifest.
        if (r == null)
        {
            Toast("出售", "网络请求超时，请稍后重试");
            return false;
        }
        // Success applies storage and wallet, then clears the id. A non-empty Reason is still
        // shown as information.
        if (r.Success)
        {
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
            StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok);
            ClearPendingSellBagRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
            if (!string.IsNullOrEmpty(r.Reason)) Toast("出售", r.Reason);
            return true;
        }
        // A rejection applies any returned State and also clears the id, so the next attempt gets
        // a new id.
        if (r.State != null)
            StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok);
        ClearPendingSellBagRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
        if (!string.IsNullOrEmpty(r.Reason)) Toast("出售", r.Reason);
        return false;
    }

    // ================================ 背包/仓库扩充 ======================

    /// <summary>扩充的 pending key/幂等辅助：仅当「同一目标页 + 同一价格」时复用 RequestId。</summary>
    private static readonly object _pendingExpandSync = new();
    /// <summary>
    /// Owner session of the expand map. Bag keys ("bag:…") and storage keys ("storage:…") share
    /// this one map.
    /// </summary>
    private static long? _pendingExpandAcc;
    private static string _pendingExpandTok;
    private static readonly System.Collections.Generic.Dictionary<string, string> _pendingExpandRequestIds =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Same rules as the move resolver: session change clears, an explicit id is trimmed and
    /// stored, otherwise the stored id is reused or a new Guid is created.
    /// </summary>
    private static string ResolvePendingExpandRequestId(long? acc, string tok, string expandKey, string explicitRequestId)
    {
        lock (_pendingExpandSync)
        {
            if (_pendingExpandAcc != acc || !string.Equals(_pendingExpandTok, tok, StringComparison.Ordinal))
            {
                _pendingExpandAcc = acc;
                _pendingExpandTok = tok;
                _pendingExpandRequestIds.Clear();
            }
            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var reqId = explicitRequestId.Trim();
                _pendingExpandRequestIds[expandKey] = reqId;
                return reqId;
            }
            if (!_pendingExpandRequestIds.TryGetValue(expandKey, out var existing) || string.IsNullOrEmpty(existing))
            {
                existing = Guid.NewGuid().ToString("N");
                _pendingExpandRequestIds[expandKey] = existing;
            }
            return existing;
        }
    }

    /// <summary>
    /// Removes the entry only when the session matches and the stored id is the one sent.
    /// </summary>
    private static void ClearPendingExpandRequestId(long? acc, string tok, string expandKey, string reqId)
    {
        lock (_pendingExpandSync)
        {
            if (_pendingExpandAcc == acc && string.Equals(_pendingExpandTok, tok, StringComparison.Ordinal)
                && _pendingExpandRequestIds.TryGetValue(expandKey, out var existing)
                && string.Equals(existing, reqId, StringComparison.Ordinal))
            {
                _pendingExpandRequestIds.Remove(expandKey);
            }
        }
    }

    /// <summary>背包扩充价目（银两）。索引 = 当前已开通包数 − 初始包数。</summary>
    private static readonly long[] BagExpandCosts = new long[] { 2_000_000L, 5_000_000L, 10_000_000L, 15_000_000L,
                                                                25_000_000L, 40_000_000L, 60_000_000L, 80_000_000L };

    /// <summary>仓库扩充基础价。第 N 页 = 基础价 × N。</summary>
    private const long StorageExpandBaseCost = 3_000_000L;

    /// <summary>根据当前已开通包数推算扩充背包的下一档价格。
    /// <para>参数：<paramref name="openedBagPages"/> = 当前已开通包数，clamp 到 [2, 10]。</para>
    /// <para>返回 0 表示已满。</para>
    /// </summary>
    public static long GetNextBagExpandCost(int openedBagPages)
    {
        // Values of 0 or less become 2, then the result is clamped to [2, 10]. Examples: opened 3
        // gives index 1, cost 5,000,000. Input 1 is clamped to 2, giving index 0 and cost
        // 2,000,000. Opened 10 gives index 8, past the 8-entry table, so the result is 0.
        var oc = Math.Clamp(openedBagPages <= 0 ? InitialBagPages : openedBagPages,
                            InitialBagPages, MaxBagPages);
        var idx = oc - InitialBagPages;
        if (idx < 0 || idx >= BagExpandCosts.Length) return 0L;
        return BagExpandCosts[idx];
    }

    /// <summary>根据当前已开通组数推算扩充仓库的下一档价格：
    /// 1 组 3M / 2 组 6M / 3 组 9M … / 20 组 60M。
    /// <para>参数：<paramref name="openedStoragePages"/> = 当前已开通组数，clamp 到 [0, 20]；已满返回 0。</para>
    /// </summary>
    public static long GetNextStorageExpandCost(int openedStoragePages)
    {
        // Examples: opened 0 gives 3,000,000 × 1 = 3,000,000. Opened 19 gives 60,000,000. Opened
        // 20 or more is clamped to 20 and gives 0.
        var oc = Math.Clamp(openedStoragePages, 0, MaxStoragePages);
        if (oc < MaxStoragePages)
            return StorageExpandBaseCost * (1L + oc);
        return 0L;
    }

    /// <summary>扩充背包一页。成功返回完整 ItemStorage + Wallet；失败根据 Reason 弹提示。</summary>
    public static async Task<ItemExpandBagResponseDto> ExpandBagAsync(int? expectedTargetPage = null,
                                                                       long? expectedCost = null,
                                                                       string requestId = null)
    {
        var n = Net();
        if (n == null) return null;

        var (reqAcc, reqTok2) = StateApplier.CaptureCurrentSession();
        // The cached opened count is clamped to [2, 10]. The defaults target the next page at its
        // table price. Because both page and cost are in the key, a price change leads to a new
        // request id.
        var curOpened = Math.Clamp(StorageData.OpenedBagCount, InitialBagPages, MaxBagPages);
        var targetPage = expectedTargetPage ?? (curOpened + 1);
        var cost = expectedCost ?? GetNextBagExpandCost(curOpened);
        var expandKey = $"bag:{targetPage}:{cost}";
        var resolvedRequestId = ResolvePendingExpandRequestId(reqAcc, reqTok2, expandKey, requestId);

        var r = await n.SendRequestAsync<ItemExpandBagRequestDto, ItemExpandBagResponseDto>(
            "item_expand_bag_request",
            new ItemExpandBagRequestDto
            {
                RequestId = resolvedRequestId,
                ExpectedTargetPage = targetPage,
                ExpectedCost = cost,
            });
        // Stale-session reply: the id is cleared and null is returned without feedback.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok2))
        {
            ClearPendingExpandRequestId(reqAcc, reqTok2, expandKey, resolvedRequestId);
            return null;
        }
        // A timeout keeps the id, so a retry for the same page and cost resends it.
        if (r == null)
        {
            Err("扩充背包失败", "网络请求超时，请稍后重试");
            return null;
        }
        // Any real reply clears the id.
        ClearPendingExpandRequestId(reqAcc, reqTok2, expandKey, resolvedRequestId);

        if (r.Success)
        {
            // State and wallet are applied only when present. The notice uses the server's page
            // count and cost.
            if (r.State != null) StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok2);
            if (r.Wallet != null) StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok2);
            Ok("扩充背包", $"已开通至第 {r.OpenedBagPages} 页 · 扣 {ClassicColorRules.MoneyRich(r.Cost)} 银两",
               "硬币");
            return r;
        }

        // A rejected expansion still returns the reply rather than null, so the caller can inspect
        // it. The fallback text is used when Reason is null.
        if (r.State != null) StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok2);
        Err("扩充背包失败", r.Reason ?? "银两不足或已达上限");
        return r;
    }

    /// <summary>扩充仓库一组。成功返回完整 ItemStorage + Wallet；失败根据 Reason 弹提示。</summary>
    public static async Task<ItemExpandStorageResponseDto> ExpandStorageAsync(int? expectedTargetPage = null,
                                                                                long? expectedCost = null,
                                                                                string requestId = null)
    {
        var n = Net();
        if (n == null) return null;

        var (reqAcc, reqTok2) = StateApplier.CaptureCurrentSession();
        // The cached storage count is clamped to [0, 20]. Example: 4 opened gives target page 5 at
        // 3,000,000 × 5 = 15,000,000. The key "storage:5:15000000" then picks the request id.
        var curOpened = Math.Clamp(StorageData.OpenedPageCount, 0, MaxStoragePages);
        var targetPage = expectedTargetPage ?? (curOpened + 1);
        var cost = expectedCost ?? GetNextStorageExpandCost(curOpened);
        var expandKey = $"storage:{targetPage}:{cost}";
        var resolvedRequestId = ResolvePendingExpandRequestId(reqAcc, reqTok2, expandKey, requestId);

        var r = await n.SendRequestAsync<ItemExpandStorageRequestDto, ItemExpandStorageResponseDto>(
            "item_expand_storage_request",
            new ItemExpandStorageRequestDto
            {
                RequestId = resolvedRequestId,
                ExpectedTargetPage = targetPage,
                ExpectedCost = cost,
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok2))
        {
            ClearPendingExpandRequestId(reqAcc, reqTok2, expandKey, resolvedRequestId);
            return null;
        }
        // A timeout keeps the id for a retry with the same page and cost.
        if (r == null)
        {
            Err("扩充仓库失败", "网络请求超时，请稍后重试");
            return null;
        }
        ClearPendingExpandRequestId(reqAcc, reqTok2, expandKey, resolvedRequestId);

        if (r.Success)
        {
            if (r.State != null) StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok2);
            if (r.Wallet != null) StateApplier.ApplyWallet(r.Wallet, reqAcc, reqTok2);
            Ok("扩充仓库", $"已开通至第 {r.OpenedStoragePages} 组 · 扣 {ClassicColorRules.MoneyRich(r.Cost)} 银两",
               "硬币");
            return r;
        }

        // As with the bag, a rejection applies any returned State and returns the reply with the
        // reason or fallback text.
        if (r.State != null) StateApplier.ApplyItemStorage(r.State, reqAcc, reqTok2);
        Err("扩充仓库失败", r.Reason ?? "银两不足或已达上限");
        return r;
    }
}
