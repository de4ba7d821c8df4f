/*
 * Client-side wrappers send item, skill, gem, trait and equipment-crafting requests over the game
 * network and apply the returned inventory, wallet and character snapshots to local state. Each
 * stateful operation captures the current session (account and token) before awaiting the request
 * and drops the reply if the session changed meanwhile, so a late response cannot overwrite a
 * newer login's data. Move, gem synthesis and gem inlay keep lock-guarded, per-session
 * dictionaries that map a key built from slot positions and expected item identities to a request
 * id, so repeating the same operation reuses the id until a response arrives. Results reach the
 * player through Toast, Ok and Err messages and sound effects.
 */
using DORSAREN.Autoload;
using Godot;
using Lordemex.Contracts;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

/// <summary>角色操作：装备、学技、商店、强化/锻造/宝石。</summary>
public static partial class CharacterOpsClient
{
    /// <summary>
    /// Discards or sells one item, identified by worn flag, bag page/slot or equip slot, and sends
    /// the optional expected uid, item id and count along with it. The toast wording depends on
    /// whether the server reports silver gained.
    /// </summary>
    public static async Task DiscardItemAsync(
        long charId,
        bool isWorn,
        int pageIndex,
        int slotIndex,
        int equipSlot,
        long? expectedUid = null,
        int? expectedItemId = null,
        int? expectedItemCount = null)
    {
        // A null client means no usable connection, and the call returns without any message.
        var net = Net();
        if (net is null)
        {
            return;
        }

        // The session is captured before the await so it can be compared with the one still active
        // after the response arrives.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var rsp = await net.SendRequestAsync<DiscardItemRequestDto, EquipItemResponseDto>(
            "discard_item_request",
            new DiscardItemRequestDto
            {
                CharacterId = charId,
                IsWorn = isWorn,
                PageIndex = pageIndex,
                SlotIndex = slotIndex,
                EquipSlot = equipSlot,
                ExpectedUid = expectedUid,
                ExpectedItemId = expectedItemId,
                ExpectedItemCount = expectedItemCount
            });
        // If the player logged out or switched accounts while waiting, the reply is ignored
        // entirely, with no state change and no message.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            return;
        }

        // On success, character and wallet are applied only when present, while the inventory is
        // always handed to ApplyInventory.
        if (rsp is { Success: true })
        {
            if (rsp.Character is not null)
            {
                StateApplier.ApplyCharacter(rsp.Character, reqAcc, reqTok);
            }

            StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
            if (rsp.Wallet is not null)
            {
                StateApplier.ApplyWallet(rsp.Wallet, reqAcc, reqTok);
            }

            // For example, Gained = 120 shows the sold message with 120 silver, and Gained = 0 or
            // less shows the plain discarded message.
            Toast("出售", rsp.Gained > 0 ? $"已出售，获得 {rsp.Gained} 银两" : "已丢弃");
        }
        else
        {
            // A failed reply may still carry an inventory, which is applied so the bag view
            // matches the server before the error is shown.
            if (rsp?.Inventory is not null)
            {
                StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
            }
            // When the request returned null, both the inventory step and the reason are skipped
            // or null.
            Err("丢弃失败", rsp?.Reason);
        }
    }

    /// <summary>
    /// Builds the retry key for a move, with null expectations written as empty segments. For
    /// example, from 0:3 with uid 77 and item 1001 to 1:5 with no expectations gives
    /// "0:3:77:1001|1:5:::". A change in any expected value yields a different key and therefore a
    /// new request id.
    /// </summary>
    private static string BuildPendingMoveItemKey(
        int fromPage,
        int fromSlot,
        int toPage,
        int toSlot,
        long? expectedFromUid,
        int? expectedFromItemId,
        long? expectedToUid,
        int? expectedToItemId,
        bool? expectedToEmpty)
    {
        return $"{fromPage}:{fromSlot}:{expectedFromUid?.ToString() ?? ""}" +
               $":{expectedFromItemId?.ToString() ?? ""}" +
               $"|{toPage}:{toSlot}:{expectedToUid?.ToString() ?? ""}" +
               $":{expectedToItemId?.ToString() ?? ""}" +
               $":{expectedToEmpty?.ToString() ?? ""}";
    }

    /// <summary>
    /// Returns the request id for a move key. An explicit id takes precedence, then a cached id for
    /// the same key, then a fresh GUID. All reads and writes of the shared cache happen under
    /// _pendingMoveItemSync.
    /// </summary>
    private static string ResolvePendingMoveItemRequestId(
        long? acc,
        string? tok,
        string moveKey,
        string? explicitRequestId)
    {
        lock (_pendingMoveItemSync)
        {
            // Any change of account or token (compared ordinally) empties the cache, so an id from
            // a previous session is never reused.
            if (_pendingMoveItemAcc != acc || !string.Equals(_pendingMoveItemTok, tok, StringComparison.Ordinal))
            {
                _pendingMoveItemAcc = acc;
                _pendingMoveItemTok = tok;
                _pendingMoveItemRequestIds.Clear();
            }

            // A non-blank explicit id is trimmed and overwrites whatever is cached for this key,
            // so later calls without an id reuse it.
            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var pinned = explicitRequestId.Trim();
                _pendingMoveItemRequestIds[moveKey] = pinned;
                return pinned;
            }

            // A missing or empty cached entry gets a new 32-character hex GUID (format "N"). An
            // existing one is returned unchanged, so retries of the same move send the same id.
            if (!_pendingMoveItemRequestIds.TryGetValue(moveKey, out var reqId) || string.IsNullOrEmpty(reqId))
            {
                reqId = Guid.NewGuid().ToString("N");
                _pendingMoveItemRequestIds[moveKey] = reqId;
            }

            return reqId;
        }
    }

    /// <summary>
    /// Removes the cached id only if the session is unchanged and the stored id is exactly the one
    /// this request used. A newer id pinned for the same key is therefore left alone.
    /// </summary>
    private static void ClearPendingMoveItemRequestId(long? acc, string? tok, string moveKey, string reqId)
    {
        lock (_pendingMoveItemSync)
        {
            if (_pendingMoveItemAcc == acc
                && string.Equals(_pendingMoveItemTok, tok, StringComparison.Ordinal)
                && _pendingMoveItemRequestIds.TryGetValue(moveKey, out var id)
                && string.Equals(id, reqId, StringComparison.Ordinal))
            {
                _pendingMoveItemRequestIds.Remove(moveKey);
            }
        }
    }

    /// <summary>重新登录/显式登出时清空移动请求缓存。</summary>
    public static void ClearPendingMoveItemCache()
    {
        // Only the id map is cleared. The remembered account and token stay, which is harmless
        // because the next resolve simply finds no entry.
        lock (_pendingMoveItemSync)
        {
            _pendingMoveItemRequestIds.Clear();
        }
    }

    /// <summary>
    /// Moves an item between bag slots, optionally with expectations for both ends, and reuses a
    /// request id across retries via the pending-move cache.
    /// </summary>
    public static async Task MoveItemAsync(
        int fromPage,
        int fromSlot,
        int toPage,
        int toSlot,
        long? expectedFromUid = null,
        long? expectedToUid = null,
        string? requestId = null,
        int? expectedFromItemId = null,
        int? expectedToItemId = null,
        bool? expectedToEmpty = null)
    {
        var net = Net();
        if (net is null) return;

        // 网络慢/重试时用旧 uid 发请求，服务端必然「来源已变」；未传则在发送瞬间用当前背包快照
        if (!expectedFromUid.HasValue || !expectedFromItemId.HasValue)
        {
            // Scans the store's inventory for the first entry at the source page and slot with a
            // positive item id. The ??= operators fill only the values the caller left null, and
            // if nothing matches both stay null.
            var inv = ClientStore.Instance?.Inventory;
            if (inv is not null)
            {
                for (var i = 0; i < inv.Count; i++)
                {
                    var s = inv[i];
                    if (s.PageIndex != fromPage || s.SlotIndex != fromSlot || s.ItemId <= 0)
                    {
                        continue;
                    }
                    expectedFromUid ??= s.Uid;
                    expectedFromItemId ??= s.ItemId;
                    break;
                }
            }
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // The key is built after the snapshot fill-in, so auto-filled uid and item id become part
        // of it.
        var moveKey = BuildPendingMoveItemKey(
            fromPage,
            fromSlot,
            toPage,
            toSlot,
            expectedFromUid,
            expectedFromItemId,
            expectedToUid,
            expectedToItemId,
            expectedToEmpty);
        var resolvedRequestId = ResolvePendingMoveItemRequestId(reqAcc, reqTok, moveKey, requestId);
        var rsp = await net.SendRequestAsync<MoveItemRequestDto, EquipItemResponseDto>(
            "move_item_request",
            new MoveItemRequestDto
            {
                FromPage = fromPage,
                FromSlot = fromSlot,
                ToPage = toPage,
                ToSlot = toSlot,
                ExpectedFromUid = expectedFromUid,
                ExpectedFromItemId = expectedFromItemId,
                ExpectedToUid = expectedToUid,
                ExpectedToItemId = expectedToItemId,
                ExpectedToEmpty = expectedToEmpty,
                RequestId = resolvedRequestId
            });
        // On a session change the cached id is dropped and nothing is shown, since the reply
        // belongs to another login.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingMoveItemRequestId(reqAcc, reqTok, moveKey, resolvedRequestId);
            return;
        }
        // A null reply is reported as a timeout. The cached id is not cleared here, so retrying
        // the same move sends the same request id.
        if (rsp is null)
        {
            Err("移动失败", "网络请求超时，请稍后重试");
            return;
        }

        // Any non-null reply ends the pending request, so its id is released before the result is
        // applied.
        ClearPendingMoveItemRequestId(reqAcc, reqTok, moveKey, resolvedRequestId);

        if (rsp.Success)
        {
            // 背包 JSON 里是权威数据，优先直接应用
            StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
        }
        else
        {
            // A failed reply may carry the server's inventory, which is applied to resync the bag
            // before the error.
            if (rsp.Inventory is not null)
            {
                StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
            }
            // A null reason becomes an empty string for Err.
            Err("移动失败", rsp.Reason ?? "");
        }
    }

    /// <summary>修炼：学会或升级技能。</summary>
    public static async Task<CharSkillResponseDto?> CharSkillAsync(string op, string skillName, long targetAccountId = 0, int skillId = 0, string? sourceType = null)
    {
        var net = Net();
        if (net is null) return null;
        var rsp = await net.SendRequestAsync<CharSkillRequestDto, CharSkillResponseDto>(
            "char_skill_request",
            new CharSkillRequestDto
            {
                Op = op,
                SkillName = skillName,
                TargetAccountId = targetAccountId,
                SkillId = skillId,
                SourceType = sourceType
            });
        return rsp;
    }

    /// <summary>
    /// Builds a retry key from book and iron positions, uids and item ids, the enhance flag as 1 or
    /// 0, and the template and subclass. For example, enhance = true with template 5 and subclass 2
    /// ends in ":1:5:2". All inputs are non-nullable, so no segment is empty.
    /// </summary>
    private static string BuildForgeEquipPendingKey(
        int bp,
        int bs,
        long bookUid,
        int bookItemId,
        int ip,
        int isn,
        long ironUid,
        int ironItemId,
        bool enhance,
        int templateId,
        int subClass)
    {
        return $"{bp}:{bs}:{bookUid}:{bookItemId}:{ip}:{isn}:{ironUid}:{ironItemId}:{(enhance ? 1 : 0)}:{templateId}:{subClass}";
    }

    /// <summary>
    /// Follows the same precedence as the move resolver (explicit id, then cached id, then new
    /// GUID) under _forgeEquipRetrySync. A session change also empties the queued weapon-style map.
    /// </summary>
    private static string ResolvePendingForgeEquipRequestId(
        long? acc,
        string? tok,
        string retryKey,
        string? explicitRequestId)
    {
        lock (_forgeEquipRetrySync)
        {
            if (_pendingForgeEquipAcc != acc || !string.Equals(_pendingForgeEquipTok, tok, StringComparison.Ordinal))
            {
                _pendingForgeEquipAcc = acc;
                _pendingForgeEquipTok = tok;
                _pendingForgeEquipRequestIds.Clear();
                _pendingForgeWeaponStyles.Clear();
            }

            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                var pinned = explicitRequestId.Trim();
                _pendingForgeEquipRequestIds[retryKey] = pinned;
                return pinned;
            }

            if (!_pendingForgeEquipRequestIds.TryGetValue(retryKey, out var reqId) || string.IsNullOrEmpty(reqId))
            {
                reqId = Guid.NewGuid().ToString("N");
                _pendingForgeEquipRequestIds[retryKey] = reqId;
            }

            return reqId;
        }
    }

    /// <summary>
    /// Releases a forge request id under the same session and exact-id checks as the other clear
    /// helpers. It can also drop a queued weapon style.
    /// </summary>
    private static void ClearPendingForgeEquipRequestId(
        long? acc,
        string? tok,
        string retryKey,
        string reqId,
        string? styleKey = null)
    {
        lock (_forgeEquipRetrySync)
        {
            if (_pendingForgeEquipAcc == acc
                && string.Equals(_pendingForgeEquipTok, tok, StringComparison.Ordinal))
            {
                var cleared = _pendingForgeEquipRequestIds.TryGetValue(retryKey, out var id)
                              && string.Equals(id, reqId, StringComparison.Ordinal);
                if (cleared)
                {
                    _pendingForgeEquipRequestIds.Remove(retryKey);
                }

                // The style entry is removed only when this call actually released the request id
                // and the queued style was recorded under that same id, so a style queued by a
                // newer request survives.
                if (!string.IsNullOrEmpty(styleKey) && cleared
                    && _pendingForgeWeaponStyles.TryGetValue(styleKey, out var queued)
                    && string.Equals(queued.requestId, reqId, StringComparison.Ordinal))
                {
                    _pendingForgeWeaponStyles.Remove(styleKey);
                }
            }
        }
    }

    /// <summary>
    /// Releases a gem synthesis id only when the session matches and the stored id is the one this
    /// request used.
    /// </summary>
    private static void ClearPendingGemSynthRequestId(long? acc, string? tok, string retryKey, string reqId)
    {
        lock (_gemSynthRetrySync)
        {
            if (_pendingGemSynthAcc == acc
                && string.Equals(_pendingGemSynthTok, tok, StringComparison.Ordinal)
                && _pendingGemSynthRequestIds.TryGetValue(retryKey, out var id)
                && string.Equals(id, reqId, StringComparison.Ordinal))
            {
                _pendingGemSynthRequestIds.Remove(retryKey);
            }
        }
    }

    /// <summary>
    /// Requests synthesis of the gem in the first slot into a higher tier, reusing a request id per
    /// key across retries. Only slot1Id and the first gem's expectations are sent in the request.
    /// </summary>
    public static async Task GemSynthesizeAsync(
        string slot1Id,
        string slot2Id,
        long? expectedUid1 = null,
        int? expectedItemId1 = null,
        string? requestId = null)
    {
        var net = Net();
        if (net is null) return;

        // At least one of uid or item id must be known for the first gem, otherwise the player is
        // asked to put the gem back in the left slot.
        if (!expectedUid1.HasValue && !expectedItemId1.HasValue)
        {
            Err("宝石合成", "请把宝石放回左边槽位后再合成");
            return;
        }

        // For example, slot1Id "0:4" with no uid and item id 2001 gives "0:4::2001".
        var retryKey = $"{slot1Id}:{expectedUid1?.ToString() ?? ""}:{expectedItemId1?.ToString() ?? ""}";
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        string resolvedReqId;
        // The id is resolved inline with the same precedence as the move resolver: trimmed
        // explicit id, then cached id, then new GUID. The cache resets when the session differs.
        lock (_gemSynthRetrySync)
        {
            if (_pendingGemSynthAcc != reqAcc || !string.Equals(_pendingGemSynthTok, reqTok, StringComparison.Ordinal))
            {
                _pendingGemSynthAcc = reqAcc;
                _pendingGemSynthTok = reqTok;
                _pendingGemSynthRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(requestId))
            {
                resolvedReqId = requestId.Trim();
                _pendingGemSynthRequestIds[retryKey] = resolvedReqId;
            }
            else if (_pendingGemSynthRequestIds.TryGetValue(retryKey, out var queued) && !string.IsNullOrEmpty(queued))
            {
                resolvedReqId = queued;
            }
            else
            {
                resolvedReqId = Guid.NewGuid().ToString("N");
                _pendingGemSynthRequestIds[retryKey] = resolvedReqId;
            }
        }

        var rsp = await net.SendRequestAsync<GemSynthesizeRequestDto, GemInlayResponseDto>(
            "gem_synthesize_request",
            new GemSynthesizeRequestDto
            {
                Slot1Id = slot1Id,
                ExpectedUid1 = expectedUid1,
                ExpectedItemId1 = expectedItemId1,
                RequestId = resolvedReqId
            });
        // A session change releases the id and discards the reply silently.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingGemSynthRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
            return;
        }
        // A null reply keeps the cached id so a retry reuses it.
        if (rsp is null)
        {
            Err("宝石合成", "网络请求超时，请稍后重试");
            return;
        }
        ClearPendingGemSynthRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
        // Inventory and wallet are applied before checking success, so failed attempts still sync
        // whatever the server returned.
        if (rsp.Inventory is not null)
        {
            StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
        }

        if (rsp.Wallet is not null)
        {
            StateApplier.ApplyWallet(rsp.Wallet, reqAcc, reqTok);
        }

        if (rsp is { Success: true })
        {
            SfxManager.Instance?.Play("鉴定");
            Ok("宝石合成", "叮！更高阶的宝石诞生啦 ✨");
        }
        else
        {
            Err("宝石合成", rsp.Reason);
        }
    }

    /// <summary>
    /// Releases a gem inlay id only when the session matches and the stored id is the one this
    /// request used.
    /// </summary>
    private static void ClearPendingGemInlayRequestId(long? acc, string? tok, string retryKey, string reqId)
    {
        lock (_gemInlayRetrySync)
        {
            if (_pendingGemInlayAcc == acc
                && string.Equals(_pendingGemInlayTok, tok, StringComparison.Ordinal)
                && _pendingGemInlayRequestIds.TryGetValue(retryKey, out var id)
                && string.Equals(id, reqId, StringComparison.Ordinal))
            {
                _pendingGemInlayRequestIds.Remove(retryKey);
            }
        }
    }

    /// <summary>
    /// Inlays the gem at gemId into the equipment at equipId, both given as slot ids, with retry
    /// ids cached per key like synthesis.
    /// </summary>
    public static async Task GemInlayAsync(
        string equipId,
        string gemId,
        long? expectedEquipUid = null,
        int? expectedEquipItemId = null,
        long? expectedGemUid = null,
        int? expectedGemItemId = null,
        string? requestId = null)
    {
        var net = Net();
        if (net is null) return;

        // An equip slot id that cannot be parsed into page and slot stops the operation with a
        // hint to place equipment on the left.
        if (!TryParseSlot(equipId, out var equipPage, out var equipSlot))
        {
            Toast("宝石镶嵌", "左边放一件装备");
            return;
        }

        if (!TryParseSlot(gemId, out var gemPage, out var gemSlot))
        {
            Toast("宝石镶嵌", "右边放一颗宝石");
            return;
        }

        // Each side needs at least a uid or an item id. If either side has neither, the player is
        // told the slots changed and should re-place the items.
        if ((!expectedEquipUid.HasValue && !expectedEquipItemId.HasValue) ||
            (!expectedGemUid.HasValue && !expectedGemItemId.HasValue))
        {
            Err("镶嵌没成", "装备或宝石槽位道具已变化，请刷新后重新放入");
            return;
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // For example, equipment at 0:2 and gem at 1:7 with gem item 3005 and no other
        // expectations gives "0:2:1:7:::::3005".
        var retryKey = $"{equipPage}:{equipSlot}:{gemPage}:{gemSlot}" +
                       $":{expectedEquipUid?.ToString() ?? ""}:{expectedEquipItemId?.ToString() ?? ""}" +
                       $":{expectedGemUid?.ToString() ?? ""}:{expectedGemItemId?.ToString() ?? ""}";
        string resolvedReqId;
        // Resolution order matches synthesis: trimmed explicit id, then cached id, then a new
        // GUID. The cache is cleared when the session differs.
        lock (_gemInlayRetrySync)
        {
            if (_pendingGemInlayAcc != reqAcc || !string.Equals(_pendingGemInlayTok, reqTok, StringComparison.Ordinal))
            {
                _pendingGemInlayAcc = reqAcc;
                _pendingGemInlayTok = reqTok;
                _pendingGemInlayRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(requestId))
            {
                resolvedReqId = requestId.Trim();
                _pendingGemInlayRequestIds[retryKey] = resolvedReqId;
            }
            else if (_pendingGemInlayRequestIds.TryGetValue(retryKey, out var queued) && !string.IsNullOrEmpty(queued))
            {
                resolvedReqId = queued;
            }
            else
            {
                resolvedReqId = Guid.NewGuid().ToString("N");
                _pendingGemInlayRequestIds[retryKey] = resolvedReqId;
            }
        }

        var rsp = await net.SendRequestAsync<GemInlayRequestDto, GemInlayResponseDto>(
            "gem_inlay_request",
            new GemInlayRequestDto
            {
                EquipPage = equipPage,
                EquipSlot = equipSlot,
                GemPage = gemPage,
                GemSlot = gemSlot,
                ExpectedEquipUid = expectedEquipUid,
                ExpectedEquipItemId = expectedEquipItemId,
                ExpectedGemUid = expectedGemUid,
                ExpectedGemItemId = expectedGemItemId,
                RequestId = resolvedReqId
            });
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingGemInlayRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
            return;
        }
        // As with moves, a timeout leaves the id cached so a retry reuses it.
        if (rsp is null)
        {
            Err("镶嵌没成", "网络请求超时，请稍后重试");
            return;
        }
        ClearPendingGemInlayRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
        // Inventory and wallet from the reply are applied whether or not the inlay succeeded.
        if (rsp.Inventory is not null)
        {
            StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
        }

        if (rsp.Wallet is not null)
        {
            StateApplier.ApplyWallet(rsp.Wallet, reqAcc, reqTok);
        }

        if (rsp.Success)
        {
            SfxManager.Instance?.Play("鉴定");
            Ok("镶嵌成功", "叮！宝石镶上啦 ✨", "宝石镶嵌");
        }
        else
        {
            Err("镶嵌没成", rsp.Reason);
        }
    }

    /// <summary>
    /// Releases a cached id from the _pendingYuPoQixi map under the same session and exact-id
    /// checks as the other clear helpers.
    /// </summary>
    private static void ClearPendingYuPoQixiRequestId(
        long? acc,
        string? tok,
        string retryKey,
        string reqId)
    {
        lock (_yuPoQixiRetrySync)
        {
            if (_pendingYuPoQixiAcc == acc
                && string.Equals(_pendingYuPoQixiTok, tok, StringComparison.Ordinal)
                && _pendingYuPoQixiRequestIds.TryGetValue(retryKey, out var id)
                && string.Equals(id, reqId, StringComparison.Ordinal))
            {
                _pendingYuPoQixiRequestIds.Remove(retryKey);
            }
        }
    }

        /// <summary>
        /// Looks up what the first character in the store wears in equipSlot. It returns true when
        /// either the uid map or an object-valued slot entry exists, and false when there is no
        /// character with a positive id.
        /// </summary>
        private static bool TryLookupLeaderWornLingShi(
        int equipSlot,
        out long? wornUid,
        out int? wornItemId)
    {
        wornUid = null;
        wornItemId = null;
        var cl = ClientStore.Instance?.Characters;
        var c0 = cl is { Count: > 0 } ? cl[0] : null;
        if (c0 is null || c0.Id <= 0)
        {
            return false;
        }

        var hasManifestEntry = false;
        if (c0.EquipmentSlotUids is not null &&
            c0.EquipmentSlotUids.TryGetValue(equipSlot, out var uid))
        {
            wornUid = uid;
            hasManifestEntry = true;
        }

        // The slot entry is raw JSON. Only an object counts, and any object marks the slot as
        // present even if no item id can be read from it.
        if (c0.EquipmentSlots is not null &&
            c0.EquipmentSlots.TryGetValue(equipSlot, out var slotObj) &&
            slotObj.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            hasManifestEntry = true;
            // The item id is taken from "ItemId", then "item_id", then by resolving "Name" through
            // GameData. Only positive ids are accepted.
            if (slotObj.TryGetProperty("ItemId", out var idp) && idp.TryGetInt32(out var id) && id > 0)
            {
                wornItemId = id;
            }
            else if (slotObj.TryGetProperty("item_id", out var idp2) && idp2.TryGetInt32(out var id2) && id2 > 0)
            {
                wornItemId = id2;
            }
            else if (slotObj.TryGetProperty("Name", out var np) &&
                     np.ValueKind == System.Text.Json.JsonValueKind.String &&
                     GameData.Instance is { } gd &&
                     gd.TryGetItem(np.GetString() ?? "", out var item) &&
                     item.Id > 0)
            {
                wornItemId = item.Id;
            }

            // When the slot object exists but the uid map had no entry, the uid is reported as 0
            // rather than null.
            if (!wornUid.HasValue)
            {
                wornUid = 0L;
            }
        }

        return hasManifestEntry;
    }

    /// <summary>左侧灵饰放在身上=穿戴槽，放背包=穿戴位置，谱盘左侧放尚未穿戴的灵饰=背包索引。</summary>
    public static Task<bool> LingShiTraitOpAsync(string op, string equipSlotId, string matSlotId,
        bool confirmOverwrite = false,
        long? expectedTargetUid = null, int? expectedTargetItemId = null,
        long? expectedMatUid = null)
    {
        // Both slot ids must parse into page and slot. Otherwise a hint is shown and false is
        // returned without contacting the server.
        if (!TryParseSlot(equipSlotId, out var ep, out var es))
        {
            Toast("灵饰特性", "请在左边放入灵饰");
            return Task.FromResult(false);
        }

        if (!TryParseSlot(matSlotId, out var mp, out var ms))
        {
            Toast("灵饰特性", "请在右边放入灵箓 / 钟灵石 / 淬灵石");
            return Task.FromResult(false);
        }

        // Forwards with source "bag", equipped slot key 0 and no expected existing trait, so only
        // bag-held targets go through this overload.
        return LingShiTraitOpAsync(
            op, "bag", ep, es, 0, mp, ms, confirmOverwrite,
            expectedTargetUid, expectedTargetItemId, null, null,
            expectedMatUid: expectedMatUid);
    }

        /// <summary>
        /// Sends a trait operation for a ring-type item (灵饰) and returns whether the server
        /// reported success. Every failure path, including no client or a changed session, returns
        /// false without an error message.
        /// </summary>
        public static async Task<bool> LingShiTraitOpAsync(string op, string equipSource, int equipPage, int equipSlot, int equippedSlotKey,
                                                              int matPage, int matSlot,
                                                              bool confirmOverwrite = false,
                                                              long? expectedTargetUid = null, int? expectedTargetItemId = null,
                                                              string? expectedExistingTraitType = null, int? expectedExistingTraitLevel = null,
                                                              long? expectedMatUid = null)
    {
        var net = Net();
        if (net is null) return false;

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var rsp = await net.SendRequestAsync<LingShiTraitRequestDto, LingShiTraitResponseDto>(
            "lingshi_trait_request",
            new LingShiTraitRequestDto
            {
                Op = op,
                EquipSource = equipSource,
                EquipPage = equipPage,
                EquipSlot = equipSlot,
                EquippedSlotKey = equippedSlotKey,
                MatPage = matPage,
                MatSlot = matSlot,
                ConfirmOverwrite = confirmOverwrite,
                ExpectedTargetUid = expectedTargetUid,
                ExpectedTargetItemId = expectedTargetItemId,
                ExpectedExistingTraitType = expectedExistingTraitType,
                ExpectedExistingTraitLevel = expectedExistingTraitLevel,
                ExpectedMatUid = expectedMatUid
            });

        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            return false;
        }

        var success = rsp is { Success: true };
        // A character in the reply is applied directly, even on failure.
        if (rsp?.Character is not null)
        {
            StateApplier.ApplyCharacter(rsp.Character, reqAcc, reqTok);
        }
        else if (success)
        {
            // On success without a character, the first character's context is fetched again. Its
            // result is applied only if the session is still current after this second await.
            var cl = ClientStore.Instance?.Characters;
            var c0 = cl is { Count: > 0 } ? cl[0] : null;
            var firstLeaderId = c0?.Id ?? 0L;
            if (firstLeaderId > 0)
            {
                var ctx = await RequestCharacterContextAsync(firstLeaderId);
                if (StateApplier.IsCurrentSession(reqAcc, reqTok) && ctx?.Character is not null)
                {
                    StateApplier.ApplyCharacters(new List<CharacterDto> { ctx.Character }, reqAcc, reqTok);
                }
            }
        }

        return success;
    }

    private static void ClearPendingRepairEquipRequestId(
        long? acc,
        string? tok,
        string retryKey,
        string reqId)
    {
        lock (_repairEquipRetrySync)
        {
            if (_pendingRepairEquipAcc == acc
                && string.Equals(_pendingRepairEquipTok, tok, StringComparison.Ordinal)
                && _pendingRepairEquipRequestIds.TryGetValue(retryKey, out var id)
                && string.Equals(id, reqId, StringComparison.Ordinal))
            {
                _pendingRepairEquipRequestIds.Remove(retryKey);
            }
        }
    }

    /// <summary>
    /// Runs one equipment crafting operation selected by op and returns true only on a successful
    /// reply. The request id is passed through as given, with no retry cache here.
    /// </summary>
    public static async Task<bool> EquipCraftExOpAsync(
        string op,
        int targetPage,
        int targetSlot,
        int matPage = -1,
        int matSlot = -1,
        bool useSilverFallback = false,
        long? expectedTargetUid = null,
        int? expectedTargetItemId = null,
        long? expectedMatUid = null,
        int? expectedMatItemId = null,
        int? expectedReforgeCount = null,
        string? requestId = null)
    {
        var net = Net();
        if (net is null) return false;

        // Socketing a sacred jewel plays its sound as soon as the request starts, before any
        // reply. A successful reply adds the "鉴定" sound from the switch below.
        if (op == "equip_socket_sacred_jewel")
        {
            SfxManager.Instance?.Play(AssetPaths.SfxSacredJewelSocket);
        }

        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var rsp = await net.SendRequestAsync<EquipCraftExRequestDto, EquipCraftExResponseDto>(
            "equip_craft_ex_request",
            new EquipCraftExRequestDto
            {
                Op = op,
                TargetPage = targetPage,
                TargetSlot = targetSlot,
                MatPage = matPage,
                MatSlot = matSlot,
                UseSilverFallback = useSilverFallback,
                ExpectedTargetUid = expectedTargetUid,
                ExpectedTargetItemId = expectedTargetItemId,
                ExpectedMatUid = expectedMatUid,
                ExpectedMatItemId = expectedMatItemId,
                ExpectedReforgeCount = expectedReforgeCount,
                RequestId = requestId
            });
        // A changed session returns false and applies nothing from the reply.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            return false;
        }
        // Inventory and wallet are applied even for failed replies so the view matches the server.
        if (rsp?.Inventory is not null)
        {
            StateApplier.ApplyInventory(rsp.Inventory, reqAcc, reqTok);
        }

        if (rsp?.Wallet is not null)
        {
            StateApplier.ApplyWallet(rsp.Wallet, reqAcc, reqTok);
        }

        // A null or unsuccessful reply returns false with no message, so the caller decides how to
        // report it.
        if (rsp is not { Success: true })
        {
            return false;
        }

        // Picks the success sound by op. Ops not listed fall back to the same sound as grade
        // promotion.
        switch (op)
        {
            case "equip_repair":
                SfxManager.Instance?.Play("强化失败1");
                break;
            case "equip_socket_base_gem":
                SfxManager.Instance?.Play("强化洗石宝石");
                break;
            case "equip_promote_grade":
                SfxManager.Instance?.Play("强化成功1");
                break;
            case "equip_upgrade_rank":
            case "equip_enhance":
                SfxManager.Instance?.Play("强化成功2");
                break;
            case "equip_socket_sacred_jewel":
                SfxManager.Instance?.Play("鉴定");
                break;
            default:
                SfxManager.Instance?.Play("强化成功1");
                break;
        }

        return true;
    }
}
