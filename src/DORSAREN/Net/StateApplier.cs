/*
 * Applies server snapshots (characters, bag, storage, wallet, opened bag pages, equipment racks,
 * reincarnation vault, life forge) to the client store. Most kinds pass through their own version
 * gate, which is bound to the account and session token captured when the request was sent, so
 * late, reordered or cross-session pages are dropped. Overloads without session arguments capture
 * the current session and forward to the gated overload. Applying a bag snapshot also raises
 * item-gain toasts: a bounded per-session key set deduplicates them, and notices that cannot be
 * shown yet wait in a pending list that FlushPendingItemNotices retries. One lock guards all
 * notice state, and toasts are shown outside it.
 */
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Threading;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Autoload;
using System.Text.Json;
using System.Collections.Generic;
using System;
using Godot;
using Lordemex.SharedLogic.Character.Data;

namespace DORSAREN.Net;

/// <summary>
/// All members are static, so the gates and notice state are shared by every thread that delivers
/// snapshots.
/// </summary>
public static class StateApplier
{
    // 背包/仓库快照可能来自本地带数据发送或稍后的服务端权威 3052 响应；
    // 若由 socket 线程重排差分事件前先写入旧整页，会把刚拿起/放下的物品静默回滚。
    // 旧页、乱序响应与少量 socket 线程交错投递时都不能回滚发送线程已经推进的本地显示。
    private static readonly InventorySnapshotVersionGate _inventoryVersionGate = new();
    /// <summary>
    /// ApplyStorage and ApplyItemStorage both feed this gate, so the two storage responses share
    /// one version sequence.
    /// </summary>
    private static readonly InventorySnapshotVersionGate _storageVersionGate = new();
    private static readonly InventorySnapshotVersionGate _walletVersionGate = new();
    /// <summary>
    /// Kept apart from the wallet gate because wallet and item-storage snapshots both pass their
    /// snapshot version here after their own gate has already accepted that version.
    /// </summary>
    private static readonly InventorySnapshotVersionGate _openedBagCountVersionGate = new();
    private static readonly InventorySnapshotVersionGate _rackVersionGate = new();
    private static readonly InventorySnapshotVersionGate _reincarnationVaultVersionGate = new();
    private static readonly InventorySnapshotVersionGate _lifeForgeVersionGate = new();
    /// <summary>
    /// Holds one gate per character id, so versions of different characters never reject each
    /// other.
    /// </summary>
    private static readonly KeyedSnapshotVersionGate<long> _characterVersionGates = new();

    // 获物提示按会话+快照版本去重，
    // 再次登录带来新的会话令牌后可再次显示。
    private static readonly object _noticeDedupSync = new();
    /// <summary>
    /// Identifies the session that the delivered keys and pending notices belong to; a different
    /// account or token clears both.
    /// </summary>
    private static long? _noticeSessionAccountId;
    private static string? _noticeSessionToken;
    /// <summary>
    /// The set and the queue hold the same keys. The queue keeps insertion order, so the oldest key
    /// can be evicted once the window exceeds MaxDeliveredNoticeKeys.
    /// </summary>
    private static readonly HashSet<string> _deliveredNoticeKeys = new(StringComparer.Ordinal);
    private static readonly Queue<string> _deliveredNoticeQueue = new();
    private const int MaxDeliveredNoticeKeys = 256;
    /// <summary>
    /// Incremented atomically so that every notice without a version gets a distinct key and is
    /// never treated as a duplicate.
    /// </summary>
    private static long _unversionedNoticeSeq;
    private const string UnversionedNoticeKeyPrefix = "nodedup:";
    /// <summary>
    /// Notices that could not be shown yet (no toast manager, unresolved item name, or a toast that
    /// threw), tagged with their session.
    /// </summary>
    private static readonly List<PendingItemNotice> _pendingItemNotices = new();

    /// <summary>
    /// Nulls the session identity as well, so the next EnsureNoticeSessionLocked call adopts
    /// whatever session is current.
    /// </summary>
    private static void ResetNoticeDedup()
    {
        lock (_noticeDedupSync)
        {
            _noticeSessionAccountId = null;
            _noticeSessionToken = null;
            _deliveredNoticeKeys.Clear();
            _deliveredNoticeQueue.Clear();
            _pendingItemNotices.Clear();
        }
    }

    /// <summary>
    /// Callers must hold _noticeDedupSync. A change of account or token wipes delivered keys and
    /// pending notices, so nothing from the previous login is shown or suppressed in the new one. A
    /// null account with a null token matches the reset state.
    /// </summary>
    private static void EnsureNoticeSessionLocked(long? accountId, string? sessionToken)
    {
        if (_noticeSessionAccountId == accountId &&
            string.Equals(_noticeSessionToken, sessionToken, StringComparison.Ordinal))
        {
            return;
        }

        _noticeSessionAccountId = accountId;
        _noticeSessionToken = sessionToken;
        _deliveredNoticeKeys.Clear();
        _deliveredNoticeQueue.Clear();
        _pendingItemNotices.Clear();
    }

    /// <summary>
    /// Returns false when the key was already recorded. Otherwise it appends the key and trims from
    /// the front: adding the 257th key evicts the first, after which that first key could be shown
    /// again.
    /// </summary>
    private static bool TryMarkNoticeDeliveredLocked(long? accountId, string? sessionToken, string key)
    {
        EnsureNoticeSessionLocked(accountId, sessionToken);
        if (!_deliveredNoticeKeys.Add(key))
            return false;
        _deliveredNoticeQueue.Enqueue(key);
        while (_deliveredNoticeQueue.Count > MaxDeliveredNoticeKeys)
            _deliveredNoticeKeys.Remove(_deliveredNoticeQueue.Dequeue());
        return true;
    }

    private static bool TryMarkNoticeDelivered(long? accountId, string? sessionToken, string key)
    {
        lock (_noticeDedupSync)
            return TryMarkNoticeDeliveredLocked(accountId, sessionToken, key);
    }

    /// <summary>
    /// Requires the lock. A key that is already delivered or already pending is ignored (checked by
    /// a linear scan), so repeated failures never stack copies of the same notice.
    /// </summary>
    private static void EnqueuePendingNoticeLocked(long? accountId, string? sessionToken, string noticeKey, Lordemex.SharedLogic.ContentProcess.RewardItemNotice notice)
    {
        EnsureNoticeSessionLocked(accountId, sessionToken);
        if (_deliveredNoticeKeys.Contains(noticeKey))
            return;
        for (var i = 0; i < _pendingItemNotices.Count; i++)
        {
            if (string.Equals(_pendingItemNotices[i].NoticeKey, noticeKey, StringComparison.Ordinal))
                return;
        }

        _pendingItemNotices.Add(new PendingItemNotice(accountId, sessionToken, noticeKey, notice));
    }

    /// <summary>
    /// Fails while GameData is not loaded, while the id is unknown, or when the template name is
    /// empty; callers then defer the notice.
    /// </summary>
    private static bool TryResolveNoticeItemName(int itemId, out string name)
    {
        name = "";
        var gameData = GameData.Instance;
        if (gameData == null ||
            !gameData.TryGetItemById(itemId, out ItemData item) ||
            string.IsNullOrEmpty(item.Name))
        {
            return false;
        }
        name = item.Name;
        return true;
    }

    private static bool IsNoticeDelivered(long? accountId, string? sessionToken, string key)
    {
        lock (_noticeDedupSync)
        {
            EnsureNoticeSessionLocked(accountId, sessionToken);
            return _deliveredNoticeKeys.Contains(key);
        }
    }

    /// <summary>
    /// Builds text such as "name X 3" for a count of 3. Tip notices try an item toast with an icon
    /// built from the instance data and fall back to a plain toast when no icon is produced. Any
    /// exception is logged and reported as false so the caller can requeue the notice.
    /// </summary>
    private static bool ShowNoticeToast(ToastManager toastMgr, string name, Lordemex.SharedLogic.ContentProcess.RewardItemNotice notice)
    {
        string toastText = $"{name} X {notice.Count}";
        try
        {
            if (notice.Tip)
            {
                var content = ItemTooltipFactory.ItemContent(name, ItemInstanceTooltip.Compose(name, notice.InstanceData), null, null, name, notice.Uid ?? 0, false);
                if (content != null && content.Icon != null)
                    toastMgr.ShowItemToast(content, "获得", toastText, 3f, 0.5f);
                else
                    toastMgr.ShowToast("", $"获得{toastText}");
            }
            else
            {
                toastMgr.ShowToast("", $"获得{toastText}");
            }
            return true;
        }
        catch (Exception e)
        {
            GameLog.E($"[ItemNotice] 展示获物提示失败 id={notice.ItemId} name={name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs in two phases. Under the lock it drops pending notices from other sessions and
    /// already-delivered keys, and moves the notices whose names resolve into a local list. It then
    /// shows that list outside the lock, so toast code never runs while the lock is held.
    /// </summary>
    public static void FlushPendingItemNotices()
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        var toastMgr = ToastManager.Instance;
        // Stays null when nothing is ready, which lets the method return before touching the toast
        // manager.
        List<(string key, string name, Lordemex.SharedLogic.ContentProcess.RewardItemNotice notice)>? ready = null;
        lock (_noticeDedupSync)
        {
            if (_pendingItemNotices.Count == 0)
                return;

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = _pendingItemNotices.Count - 1; i >= 0; i--)
            {
                var pending = _pendingItemNotices[i];
                if (pending.AccountId != capturedAccountId ||
                    !string.Equals(pending.SessionToken, capturedSessionToken, StringComparison.Ordinal))
                {
                    _pendingItemNotices.RemoveAt(i);
                }
            }

            // Without a toast manager the remaining notices stay pending for a later flush.
            if (toastMgr == null || _pendingItemNotices.Count == 0)
                return;
            EnsureNoticeSessionLocked(capturedAccountId, capturedSessionToken);
            // The index only advances when an entry stays in the list; removals reuse the same
            // index.
            for (var i = 0; i < _pendingItemNotices.Count; )
            {
                var pending = _pendingItemNotices[i];
                if (_deliveredNoticeKeys.Contains(pending.NoticeKey))
                {
                    _pendingItemNotices.RemoveAt(i);
                    continue;
                }

                // An item template that is not loaded yet leaves the notice pending instead of
                // dropping it.
                if (!TryResolveNoticeItemName(pending.Notice.ItemId, out var name))
                {
                    i++;
                    continue;
                }

                _pendingItemNotices.RemoveAt(i);
                ready ??= new List<(string key, string name, Lordemex.SharedLogic.ContentProcess.RewardItemNotice notice)>();
                ready.Add((pending.NoticeKey, name, pending.Notice));
            }
        }

        if (ready == null)
            return;

        for (var i = 0; i < ready.Count; i++)
        {
            var item = ready[i];
            // Unversioned keys are never checked against or added to the delivered set; only the
            // pending scan deduplicates them.
            bool hasVersion = !item.key.StartsWith(UnversionedNoticeKeyPrefix, StringComparison.Ordinal);
            // Checked again outside the lock because another thread may have shown the same
            // versioned key after this batch was taken.
            if (hasVersion && IsNoticeDelivered(capturedAccountId, capturedSessionToken, item.key))
                continue;

            // toastMgr cannot be null here, since the locked phase returned early when it was.
            if (!ShowNoticeToast(toastMgr!, item.name, item.notice))
            {
                lock (_noticeDedupSync)
                {
                    // 会话失效后不得搬运已无会话账号记录的旧 pending 进新 session。
                    if (IsCurrentSession(capturedAccountId, capturedSessionToken))
                        EnqueuePendingNoticeLocked(capturedAccountId, capturedSessionToken, item.key, item.notice);
                }
                continue;
            }

            // Marked only after a toast succeeds, so a failed toast can still be retried.
            if (hasVersion)
                TryMarkNoticeDelivered(capturedAccountId, capturedSessionToken, item.key);
        }
    }

    /// <summary>
    /// Resets only the bag gate and the notice state; the other gates keep their last versions.
    /// </summary>
    public static void ResetInventorySnapshotVersionGate()
    {
        // Socket 会话重连时，新服务端库存快照自 0 开始，
        // 不这样做，客户端会把低版本整包永久丢弃。
        _inventoryVersionGate.Reset();
        ResetNoticeDedup();
    }

    /// <summary>
    /// Returns every gate, including all per-character gates, to its initial state and clears the
    /// notice session, so the next snapshot of each kind is accepted from any starting version.
    /// </summary>
    public static void ResetAllSnapshotVersionGates()
    {
        _inventoryVersionGate.Reset();
        _storageVersionGate.Reset();
        _walletVersionGate.Reset();
        _openedBagCountVersionGate.Reset();
        _rackVersionGate.Reset();
        _reincarnationVaultVersionGate.Reset();
        _lifeForgeVersionGate.Reset();
        _characterVersionGates.Reset();
        ResetNoticeDedup();
    }

    // 已开背包页数属于账号钱包快照，按 snapshotVersion 独立门控。
    private static void ApplyOpenedBagCount(int bagCount, long snapshotVersion, long? expectedAccountId, string? expectedSessionToken)
    {
        // A count of zero or less is ignored without consulting the gate, so a later valid count
        // at the same version can still apply.
        if (bagCount <= 0)
            return;
        var store = ClientStore.Instance;
        if (!_openedBagCountVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, snapshotVersion))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧背包页数快照 count={bagCount} ver={snapshotVersion} last={_openedBagCountVersionGate.LastAppliedVersion}");
            return;
        }
        // Clamped to 1 through 10, so a count of 15 is stored as 10.
        StorageData.OpenedBagCount = Math.Clamp(bagCount, 1, 10);
    }

    public static (long? accountId, string? sessionToken) CaptureCurrentSession()
    {
        var store = ClientStore.Instance;
        return (store?.AccountId, store?.SessionToken);
    }

    // 校验调度点状态仍属于发起发送之前的账号和会话; 已退出/切号后适配器线程不得误更新任务标记。
    public static bool IsCurrentSession(long? expectedAccountId, string? expectedSessionToken)
    {
        var store = ClientStore.Instance;
        // With no store both sides are null, so this is true only when the expected account and
        // token are also null.
        return store?.AccountId == expectedAccountId &&
               string.Equals(store?.SessionToken, expectedSessionToken, StringComparison.Ordinal);
    }

    public static void NotifyQuestsChanged()
    {
        ClientStore.Instance?.NotifyQuestsChanged();
    }

    public static void NotifyContentMinimapChanged()
    {
        ClientStore.Instance?.NotifyContentMinimapChanged();
    }

    // 会话同步时只播种角色 snapshotVersion 门控，忽略无效 id 的项。
    public static void SeedCharacterSnapshotVersions(long accountId, string sessionToken, System.Collections.Generic.IReadOnlyList<CharacterDto>? characters)
    {
        // Records the versions without applying data, so older character snapshots that arrive
        // after the sync are rejected. Entries that are null or have a non-positive id are
        // skipped.
        if (characters == null || characters.Count == 0)
            return;
        for (var i = 0; i < characters.Count; i++)
        {
            var ch = characters[i];
            if (ch != null && ch.Id > 0)
                _characterVersionGates.TryAccept(ch.Id, accountId, sessionToken, ch.SnapshotVersion);
        }
    }

    public static void ApplyCharacter(CharacterDto ch)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyCharacter(ch, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyCharacter(CharacterDto ch, long? expectedAccountId, string? expectedSessionToken)
    {
        if (ch == null) return;
        var store = ClientStore.Instance;
        // The account check runs only when the DTO carries a positive account id and the store has
        // an active account; otherwise only the version gate decides.
        if (ch.AccountId > 0 && store?.AccountId is long activeAcc && ch.AccountId != activeAcc)
        {
            GameLog.D($"[StateApplier] 丢弃跨账号角色快照 cid={ch.Id} dtoAcc={ch.AccountId} activeAcc={activeAcc}");
            return;
        }
        // The gate is keyed by the character id, so this compares the version only with earlier
        // snapshots of the same character.
        if (!_characterVersionGates.TryAcceptForSession(ch.Id, expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, ch.SnapshotVersion))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧角色快照 cid={ch.Id} ver={ch.SnapshotVersion} last={_characterVersionGates.LastAppliedVersion(ch.Id)}");
            return;
        }

        // 先摄入权威站位。
        BaseModelHd.IngestView(ch.ModelView, ch.ModelBindings);
        BaseModelHd.RegisterEntityAlias(ch.Model, ch.ModelView); // 把 DTO 里的模型 id 注册到站位上
        store?.ApplyCharacter(ch);
    }

    /// <summary>按序逐个应用角色快照，每个都走同一会话与版本闸门。</summary>
    public static void ApplyCharacters(IEnumerable<CharacterDto> characters, long? expectedAccountId, string? expectedSessionToken)
    {
        if (characters == null) return;
        foreach (var ch in characters)
            ApplyCharacter(ch, expectedAccountId, expectedSessionToken);
    }

    /// <summary>
    /// Battle results bypass every version and session gate and go straight to the store.
    /// </summary>
    public static void ApplyBattleCharResult(BattleCharResultDto r)
    {
        if (r == null) return;
        ClientStore.Instance?.ApplyBattleCharResult(r.CharacterId, r.Hp, r.Mp, r.Rage, r.HpCap, r.Exp);
    }

    public static void ReorderCharacters(long[] orderedIds)
    {
        // Passes null for the active member count, whereas ApplyPartyRoster supplies the roster's
        // count.
        ClientStore.Instance?.ReorderByIds(orderedIds, null);
    }

    public static void ApplyPartyRoster(PartyRosterSyncDto roster)
    {
        ClientStore.Instance?.ReorderByIds(roster.OrderedCharacterIds, roster.ActiveMemberCount);
    }

    public static void ApplyInventory(InventoryDto inv)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyInventory(inv, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyInventory(InventoryDto inv, long? expectedAccountId, string? expectedSessionToken)
    {
        if (inv == null) return;
        var store = ClientStore.Instance;
        // This session check runs before the slots and the notices are processed, so notices
        // belonging to another login are never shown or queued.
        if (store == null ||
            store.AccountId != expectedAccountId ||
            !string.Equals(store.SessionToken, expectedSessionToken, StringComparison.Ordinal))
        {
            GameLog.D($"[StateApplier] 丢弃跨会话背包快照 ver={inv.SnapshotVersion}");
            return;
        }
        // A DTO without slots skips the gate entirely and is used only for its item notices.
        if (inv.Slots != null)
        {
            if (_inventoryVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store.AccountId, store.SessionToken, inv.SnapshotVersion))
            {
                store.ApplyInventory(inv.Slots);
            }
            else
            {
                GameLog.D($"[StateApplier] 跳过乱序旧背包 Slots 覆写 ver={inv.SnapshotVersion} last={_inventoryVersionGate.LastAppliedVersion}");
            }
        }
        // Flushed first so that older deferred notices appear before the ones in this snapshot.
        FlushPendingItemNotices();
        if (inv.ItemNotices != null && inv.ItemNotices.Count > 0)
        {
            GameLog.D($"[ITEM-NOTICE-APPLY] slots={inv.Slots?.Count ?? 0} notices={inv.ItemNotices.Count} toast_ready={ToastManager.Instance != null}");
            for (int i = 0; i < inv.ItemNotices.Count; i++)
            {
                var notice = inv.ItemNotices[i];
                // Notices that are neither logged nor tipped produce nothing.
                if (notice.Log || notice.Tip)
                {
                    // Version 12, index 0, item 5, count 3 and no uid give a key starting
                    // "12:0:5:3:0:", followed by the flags and the raw instance JSON. Re-delivery
                    // of the same page is therefore suppressed, while two notices at different
                    // indexes both show.
                    bool hasVersion = inv.SnapshotVersion > 0 || (notice.Uid ?? 0) > 0;
                    string noticeKey = hasVersion
                        ? $"{inv.SnapshotVersion}:{i}:{notice.ItemId}:{notice.Count}:{notice.Uid ?? 0}:{notice.Log}:{notice.Tip}:{notice.InstanceData?.GetRawText() ?? ""}"
                        : $"{UnversionedNoticeKeyPrefix}{Interlocked.Increment(ref _unversionedNoticeSeq)}:{i}:{notice.ItemId}:{notice.Count}";
                    var toastMgr = ToastManager.Instance;
                    bool nameReady = TryResolveNoticeItemName(notice.ItemId, out var name);
                    // Deferred before the delivered check; the pending queue skips keys that are
                    // already delivered.
                    if (toastMgr == null || !nameReady)
                    {
                        lock (_noticeDedupSync)
                            EnqueuePendingNoticeLocked(expectedAccountId, expectedSessionToken, noticeKey, notice);
                        GameLog.D($"[ItemNotice] ToastManager/物品模板未就绪，已入待补投队列 id={notice.ItemId} toast_ready={toastMgr != null} name_ready={nameReady}");
                        continue;
                    }
                    if (hasVersion && IsNoticeDelivered(expectedAccountId, expectedSessionToken, noticeKey))
                        continue;
                    if (ShowNoticeToast(toastMgr, name, notice))
                    {
                        if (hasVersion)
                            TryMarkNoticeDelivered(expectedAccountId, expectedSessionToken, noticeKey);
                    }
                    else
                    {
                        // A toast that throws is queued for a retry on the next flush.
                        lock (_noticeDedupSync)
                            EnqueuePendingNoticeLocked(expectedAccountId, expectedSessionToken, noticeKey, notice);
                    }
                }
            }
            GameLog.D($"[ITEM-NOTICE-RESULT] toast_children={ToastManager.Instance?.GetChildCount()}");
        }
    }

    public static void ApplyStorage(StorageDto storage)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyStorage(storage, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyStorage(StorageDto storage, long? expectedAccountId, string? expectedSessionToken)
    {
        // A null DTO or a null slot list returns before the gate, leaving its last version
        // unchanged.
        if (storage?.Slots == null)
            return;
        // 仅当版本高于最近应用的快照时，才写入 Slots，以防旧仓格覆盖较新的显示，或在切换会话后恢复它。
        var store = ClientStore.Instance;
        if (!_storageVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, storage.SnapshotVersion))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧仓库快照 ver={storage.SnapshotVersion} last={_storageVersionGate.LastAppliedVersion}");
            return;
        }
        store?.ApplyStorage(storage.Slots);
    }

    public static void ApplyWallet(WalletDto wallet)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyWallet(wallet, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyWallet(WalletDto wallet, long? expectedAccountId, string? expectedSessionToken)
    {
        if (wallet == null) return;
        var store = ClientStore.Instance;
        // Rejects wallets that name a different active account before the version gate can record
        // their version.
        if (wallet.AccountId > 0 && store?.AccountId is long activeAcc && wallet.AccountId != activeAcc)
        {
            GameLog.D($"[StateApplier] 丢弃跨账号钱包快照 dtoAcc={wallet.AccountId} activeAcc={activeAcc}");
            return;
        }
        if (!_walletVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, wallet.SnapshotVersion))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧钱包快照 ver={wallet.SnapshotVersion} last={_walletVersionGate.LastAppliedVersion}");
            return;
        }
        // The bag page count reuses the wallet version but goes through its own gate.
        ApplyOpenedBagCount(wallet.BagPageCount, wallet.SnapshotVersion, expectedAccountId, expectedSessionToken);
        store?.ApplyWallet(wallet);
    }

    /// <summary>
    /// Pet storage is not version gated.
    /// </summary>
    public static void ApplyPetStorage(PetStorageStateDto state)
    {
        ClientStore.Instance?.ApplyPetStorage(state);
    }

    public static void ApplyReincarnationVault(ReincarnationVaultStateDto state)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyReincarnationVault(state, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyReincarnationVault(ReincarnationVaultStateDto state, long? expectedAccountId, string? expectedSessionToken)
    {
        if (state == null)
            return;
        var store = ClientStore.Instance;
        if (!_reincarnationVaultVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, state.SnapshotVersion))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧轮回仓库快照 ver={state.SnapshotVersion} last={_reincarnationVaultVersionGate.LastAppliedVersion}");
            return;
        }
        store?.ApplyReincarnationVault(state);
    }

    public static void ApplyItemStorage(ItemStorageStateDto state)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyItemStorage(state, capturedAccountId, capturedSessionToken);
    }

    /// <summary>
    /// Storage, bag page count and bag slots are each gated on their own, so a rejected storage
    /// page does not stop the bag parts from applying.
    /// </summary>
    public static void ApplyItemStorage(ItemStorageStateDto state, long? expectedAccountId, string? expectedSessionToken)
    {
        if (state == null)
            return;
        var store = ClientStore.Instance;
        if (_storageVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, state.SnapshotVersion))
        {
            // The storage page count is updated only together with accepted storage slots.
            StorageData.OpenedPageCount = state.StoragePageCount;
            if (state.StorageSlots != null)
                store?.ApplyStorage(state.StorageSlots);
        }
        else
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧道具仓仓库快照 ver={state.SnapshotVersion} last={_storageVersionGate.LastAppliedVersion}");
        }
        ApplyOpenedBagCount(state.BagCount, state.SnapshotVersion, expectedAccountId, expectedSessionToken);
        if (state.BagSlots != null)
            ApplyInventory(new InventoryDto { Slots = state.BagSlots, SnapshotVersion = state.SnapshotVersion }, expectedAccountId, expectedSessionToken);
    }

    public static void ApplyEquipmentRacks(EquipmentRackResponseDto response)
    {
        var sessionCaptured = CaptureCurrentSession();
        long? capturedAccountId = sessionCaptured.accountId;
        string? capturedSessionToken = sessionCaptured.sessionToken;
        ApplyEquipmentRacks(response, capturedAccountId, capturedSessionToken);
    }

    public static void ApplyEquipmentRacks(EquipmentRackResponseDto response, long? expectedAccountId, string? expectedSessionToken)
    {
        if (response == null)
            return;
        // The session is checked up front. The character and bag parts are then gated
        // individually, and a rejected rack state returns only after they have been applied.
        if (!IsCurrentSession(expectedAccountId, expectedSessionToken))
        {
            GameLog.D("[StateApplier] 丢弃跨会话装备方案快照");
            return;
        }
        if (response.Character != null)
            ApplyCharacter(response.Character, expectedAccountId, expectedSessionToken);
        if (response.Inventory != null)
            ApplyInventory(response.Inventory, expectedAccountId, expectedSessionToken);
        if (response.State != null)
        {
            var store = ClientStore.Instance;
            if (!_rackVersionGate.TryAcceptForSession(expectedAccountId, expectedSessionToken, store?.AccountId, store?.SessionToken, response.State.SnapshotVersion))
            {
                GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧方案架快照 ver={response.State.SnapshotVersion} last={_rackVersionGate.LastAppliedVersion}");
                return;
            }
            store?.ApplyEquipmentRacks(response.State);
        }
    }

    /// <summary>
    /// Exposes the life-forge gate so callers can test a version without applying a DTO.
    /// </summary>
    public static bool TryAcceptLifeForge(long snapshotVersion, long? expectedAccountId, string? expectedSessionToken)
    {
        var store = ClientStore.Instance;
        return _lifeForgeVersionGate.TryAcceptForSession(
            expectedAccountId,
            expectedSessionToken,
            store?.AccountId,
            store?.SessionToken,
            snapshotVersion);
    }

    public static bool TryAcceptLifeForge(LifeForgeDto? lifeForge, long snapshotVersion, long? expectedAccountId, string? expectedSessionToken)
    {
        if (lifeForge == null)
            return false;
        // The DTO's own version wins when it is positive; with a DTO version of 0 and a response
        // version of 40, the gate sees 40.
        return TryAcceptLifeForge(lifeForge.SnapshotVersion > 0 ? lifeForge.SnapshotVersion : snapshotVersion, expectedAccountId, expectedSessionToken);
    }

    public static void ApplyLifeForge(LifeForgeDto lifeForge, long snapshotVersion, long? expectedAccountId, string? expectedSessionToken)
    {
        if (lifeForge == null)
            return;
        long gateVersion = lifeForge.SnapshotVersion > 0 ? lifeForge.SnapshotVersion : snapshotVersion;
        if (!TryAcceptLifeForge(gateVersion, expectedAccountId, expectedSessionToken))
        {
            GameLog.D($"[StateApplier] 丢弃乱序/跨会话旧生活打造快照 ver={gateVersion} last={_lifeForgeVersionGate.LastAppliedVersion}");
            return;
        }
        // The data is applied to the skill panel only when the window manager returns it.
        var panel = UIManager.Instance?.GetWindowManager()?.GetPanel<SkillPanel>((int)UIWindowId.GongfaPanel);
        panel?.ApplyLifeForge(lifeForge);
    }

    /// <summary>
    /// Records the session that was current when the notice was queued, so a flush under a
    /// different session drops it.
    /// </summary>
    private sealed record PendingItemNotice(long? AccountId, string? SessionToken, string NoticeKey, Lordemex.SharedLogic.ContentProcess.RewardItemNotice Notice);
}
