/*
 * Sends four item operations to the server and applies the inventory and wallet snapshots that
 * come back: forging an unidentified accessory from a guide book and iron, upgrading one gem-type
 * material in place, identifying an item, and running a trait operation on an accessory. Each
 * method captures the account id and session token before awaiting the request. It drops the
 * result if the session changed while waiting. Forging and gem synthesis keep a request id per
 * request key so a repeat of the same request reuses it. That id is cleared once a response
 * arrives or the session has changed, and kept when the response is null.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using NetSaveDto = Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net
{
    public static partial class CharacterOpsClient
    {
        public static async Task ForgeEquip(
            string part, int level, int bp, int bs,
            long expectedBookUid, int expectedBookItemId,
            int ip, int isn,
            long expectedIronUid, int expectedIronItemId,
            string requestId = null)
        {
            // Checks run before any network lookup, so a bad book, part or template only shows a
            // toast and sends nothing.
            if (string.IsNullOrEmpty(part) || level <= 0) { Toast("打造", "灵饰指南书数据异常"); return; }
            // The part name must map to a sub-class through LingShiPartSub; the sub-class and
            // level then pick the template.
            if (!LingShiPartSub.TryGetValue(part, out int sub))
            {
                Toast("打造", $"灵饰部位「{part}」无效");
                return;
            }
            // A template id of 0 means no model exists for this part and level, and the forge is
            // refused.
            int tpl = ResolveArmorTemplate(sub, level);
            if (tpl == 0) { Toast("打造", $"无 {part} {level}级 灵饰造型"); return; }

            var net = Net();
            if (net == null) return;
            var currentSession = StateApplier.CaptureCurrentSession();
            var requestSessionUid = currentSession.accountId;
            var requestSessionToken = currentSession.sessionToken;
            // The key combines both slots, the expected identities, the enhance flag, the template
            // and the sub-class. Any change to the inputs therefore yields a different key and a
            // different pending request id.
            string pendingKey = BuildForgeEquipPendingKey(bp, bs, expectedBookUid, expectedBookItemId,
                ip, isn, expectedIronUid, expectedIronItemId, false, tpl, 0);
            // Resolved before sending, so a repeated forge with the same inputs in the same
            // session can get back the id stored earlier.
            string normalizedRequestId = ResolvePendingForgeEquipRequestId(
                requestSessionUid, requestSessionToken, pendingKey, requestId);
            var response = await net.SendRequestAsync<ForgeEquipRequestDto, ForgeEquipResponseDto>(
                RequestMessageType.ForgeEquipRequest,
                new ForgeEquipRequestDto
                {
                    BookPage = bp,
                    BookSlot = bs,
                    IronPage = ip,
                    IronSlot = isn,
                    Enhance = false,
                    TemplateId = tpl,
                    SubClass = 0,
                    ExpectedBookUid = expectedBookUid,
                    ExpectedBookItemId = expectedBookItemId,
                    ExpectedIronUid = expectedIronUid,
                    ExpectedIronItemId = expectedIronItemId,
                    RequestId = normalizedRequestId
                });
            // The pending id is cleared without touching state when the session changed
            // mid-request, so nothing is applied to a different account.
            if (!StateApplier.IsCurrentSession(requestSessionUid, requestSessionToken))
            {
                ClearPendingForgeEquipRequestId(requestSessionUid, requestSessionToken, pendingKey, normalizedRequestId, null);
                return;
            }
            // A null response returns before the pending id is cleared, so a retry with the same
            // inputs reuses the same id.
            if (response == null) { Err("打造失败", "网络请求超时，请稍后重试", null); return; }
            ClearPendingForgeEquipRequestId(requestSessionUid, requestSessionToken, pendingKey, normalizedRequestId, null);
            if (response.Success)
            {
                // Inventory and wallet are applied only on success, each only when present, and
                // tied to the session that sent the request.
                if (response.Inventory != null) StateApplier.ApplyInventory(response.Inventory, requestSessionUid, requestSessionToken);
                if (response.Wallet != null) StateApplier.ApplyWallet(response.Wallet, requestSessionUid, requestSessionToken);
                // Picks the snapshot version from the wallet, else the inventory, else 0. For
                // example, no wallet and inventory version 12 gives 12.
                ApplyForgeLifeForge(response.LifeForge, response.Wallet?.SnapshotVersion ?? response.Inventory?.SnapshotVersion ?? 0,
                    requestSessionUid, requestSessionToken);
                Ok("打造成功", $"{part} {level}级 灵饰(未鉴定)入背包", "打造");
            }
            else
                Err("打造失败", response.Reason, null);
        }
        public static async Task GemSynthesize(string slot1Id,
            long? expectedUid1, int? expectedItemId1, string requestId = null)
        {
            var net = Net();
            if (net == null) return;
            // The slot id must parse into a page and slot; otherwise the player is asked to place
            // a material.
            if (!TryParseSlot(slot1Id, out int p1, out int s1))
            {
                Toast("合成", "放一颗宝石、钟灵石或五色灵尘");
                return;
            }
            // The material is looked up in the local inventory store; an empty slot (ItemId 0 or
            // less) counts as changed.
            var slot1 = ClientStore.Instance?.Inventory?
                .FirstOrDefault(x => x.PageIndex == p1 && x.SlotIndex == s1);
            if (slot1 == null || slot1.ItemId <= 0)
            {
                Err("合成没成", "选中合成材料已变化，请刷新后重新放入");
                return;
            }

            // Expected values are optional and are compared only when given, so a caller can pin
            // just the uid, just the item id, or neither.
            if ((expectedUid1.HasValue && slot1.Uid != expectedUid1.Value)
                || (expectedItemId1.HasValue && slot1.ItemId != expectedItemId1.Value))
            {
                Err("合成没成", "选中合成材料已变化，请刷新后重新放入");
                return;
            }

            // Caller-supplied values win; otherwise the identity currently in the slot is sent for
            // the server to check.
            long materialUid = expectedUid1 ?? slot1.Uid;
            int materialItemId = expectedItemId1 ?? slot1.ItemId;
            // This flag and the next only choose which success message is shown.
            bool isBell = slot1.ItemId == 14035;
            bool isFiveColor = slot1.ItemId == FiveColorPowderClientItemId;
            int fiveColorLevel = 0;
            // The level is read only from an object-shaped instance with a numeric "等级" property;
            // any other shape leaves it at 0.
            if (isFiveColor
                && slot1.InstanceData is JsonElement materialState
                && materialState.ValueKind == JsonValueKind.Object
                && materialState.TryGetProperty("等级", out JsonElement materialLevel)
                && materialLevel.ValueKind == JsonValueKind.Number)
            {
                fiveColorLevel = materialLevel.GetInt32();
            }

            var currentSession = StateApplier.CaptureCurrentSession();
            var requestSessionUid = currentSession.accountId;
            var requestSessionToken = currentSession.sessionToken;
            // Example: page 2, slot 5, uid 900, item 20176 gives the key "2:5:900:20176".
            string requestKey = $"{p1}:{s1}:{materialUid}:{materialItemId}";
            string normalizedRequestId;
            // The lock guards the shared session fields and id map, which concurrent calls may
            // reach.
            lock (_gemSynthRetrySync)
            {
                // A different account or token clears every stored id, so ids never carry over
                // between sessions.
                if (_pendingGemSynthAcc != requestSessionUid
                    || !string.Equals(_pendingGemSynthTok, requestSessionToken, StringComparison.Ordinal))
                {
                    _pendingGemSynthAcc = requestSessionUid;
                    _pendingGemSynthTok = requestSessionToken;
                    _pendingGemSynthRequestIds.Clear();
                }
                // An explicit request id is trimmed and overwrites whatever was stored for this
                // key.
                if (!string.IsNullOrWhiteSpace(requestId))
                {
                    normalizedRequestId = requestId.Trim();
                    _pendingGemSynthRequestIds[requestKey] = normalizedRequestId;
                }
                else if (_pendingGemSynthRequestIds.TryGetValue(requestKey, out normalizedRequestId)
                    && !string.IsNullOrEmpty(normalizedRequestId))
                {
                    // keep existing
                }
                else
                {
                    // A new id is a GUID in "N" format, 32 hex digits with no hyphens, and is
                    // stored so a retry after a timeout reuses it.
                    normalizedRequestId = Guid.NewGuid().ToString("N");
                    _pendingGemSynthRequestIds[requestKey] = normalizedRequestId;
                }
            }

            // Page2 and Slot2 set to -1 mark a single-material request.
            var response = await net.SendRequestAsync<GemSynthesizeRequestDto, GemSynthesizeResponseDto>(
                RequestMessageType.GemSynthesizeRequest,
                new GemSynthesizeRequestDto
                {
                    Page1 = p1, Slot1 = s1,
                    Page2 = -1, Slot2 = -1,
                    ExpectedUid1 = materialUid,
                    ExpectedItemId1 = materialItemId,
                    RequestId = normalizedRequestId
                });
            if (!StateApplier.IsCurrentSession(requestSessionUid, requestSessionToken))
            {
                // Clears the pending id without applying state when the session changed while
                // waiting.
                ClearPendingGemSynthRequestId(requestSessionUid, requestSessionToken, requestKey, normalizedRequestId);
                return;
            }
            // On timeout the stored id stays in place for a retry.
            if (response == null) { Err("合成没成", "网络请求超时，请稍后重试", null); return; }
            ClearPendingGemSynthRequestId(requestSessionUid, requestSessionToken, requestKey, normalizedRequestId);
            // Unlike forging, snapshots are applied before the success check, so a failure
            // response can still update inventory and wallet.
            if (response.Inventory != null) StateApplier.ApplyInventory(response.Inventory, requestSessionUid, requestSessionToken);
            if (response.Wallet != null) StateApplier.ApplyWallet(response.Wallet, requestSessionUid, requestSessionToken);
            if (response is { Success: true })
            {
                SfxManager.Instance?.Play("鉴定");
                // A five-color material with a known level shows the next level. For example,
                // level 3 gives "合成为 4 级"; level 0 gives the generic message.
                string rsStr = isFiveColor
                    ? fiveColorLevel > 0 ? $"叮！五色灵尘合成为 {fiveColorLevel + 1} 级 ✨" : "叮！五色灵尘升了一级 ✨"
                    : isBell ? "叮！钟灵石升了一级 ✨" : "叮！宝石升了一级 ✨";
                Ok("合成成功", rsStr, "宝石合成");
            }
            else
                Err("合成没成", response.Reason, null);
        }

        public static async Task IdentifyItemAsync(int pageIndex, int slotIndex,
            long? expectedUid = null, int? expectedItemId = null, int? expectedStaminaCost = null)
        {
            var net = Net();
            if (net == null) return;
            // The local slot is consulted only when at least one expected value was not supplied
            // by the caller.
            if (expectedUid == null || expectedItemId == null || expectedStaminaCost == null)
            {
                var slot = ClientStore.Instance?.Inventory?
                    .FirstOrDefault(s => s.PageIndex == pageIndex
                        && s.SlotIndex == slotIndex
                        && s.ItemId > 0);
                if (slot == null)
                {
                    Err("鉴定", "该格装备已变化，请刷新后重试");
                    return;
                }
                // Supplied values must match the current slot, or the call stops with the same
                // "changed" message as an empty slot.
                if ((expectedUid != null && slot.Uid != expectedUid)
                    || (expectedItemId != null && slot.ItemId != expectedItemId))
                {
                    Err("鉴定", "该格装备已变化，请刷新后重试");
                    return;
                }
                expectedUid ??= slot.Uid;
                expectedItemId ??= slot.ItemId;

                // The stamina cost is derived from the item's LevelRequire. For example,
                // LevelRequire 60 gives a cost of 60, and no LevelRequire property gives 0.
                if (expectedStaminaCost == null)
                {
                    if (slot.InstanceData is not JsonElement data
                        || data.ValueKind != JsonValueKind.Object)
                    {
                        Err("鉴定", "该格无装备实例数据，请刷新后重试");
                        return;
                    }
                    if (data.TryGetProperty("LevelRequire", out JsonElement lvEl))
                    {
                        // A non-number, a value that does not fit in int, or a negative value is
                        // rejected rather than sent.
                        if (lvEl.ValueKind != JsonValueKind.Number
                            || !lvEl.TryGetInt32(out int lv)
                            || lv < 0)
                        {
                            Err("鉴定", "装备等级信息异常，请刷新后重试");
                            return;
                        }
                        expectedStaminaCost = lv;
                    }
                    else
                        expectedStaminaCost = 0;
                }
            }
            // This check also covers a negative cost passed in by the caller, which skips the
            // lookup above.
            if (expectedStaminaCost.Value < 0)
            {
                Err("鉴定", "鉴定活力消耗参数异常，请刷新后重试");
                return;
            }
            var currentSession = StateApplier.CaptureCurrentSession();
            var requestSessionUid = currentSession.accountId;
            var requestSessionToken = currentSession.sessionToken;
            var response = await net.SendRequestAsync<IdentifyItemRequestDto, IdentifyItemResponseDto>(
                RequestMessageType.IdentifyItemRequest,
                new IdentifyItemRequestDto
                {
                    PageIndex = pageIndex,
                    SlotIndex = slotIndex,
                    ExpectedUid = expectedUid,
                    ExpectedItemId = expectedItemId,
                    ExpectedStaminaCost = expectedStaminaCost
                });
            // No request id is kept here, so a stale session just drops the response.
            if (!StateApplier.IsCurrentSession(requestSessionUid, requestSessionToken)) return;
            if (response is { Success: true })
            {
                if (response.Inventory != null)
                    StateApplier.ApplyInventory(response.Inventory, requestSessionUid, requestSessionToken);
                if (response.Wallet != null)
                    StateApplier.ApplyWallet(response.Wallet, requestSessionUid, requestSessionToken);
                Ok("鉴定", $"鉴定成功 · 耗 {response.Cost} 活力", "鉴定");
            }
            else
                Err("鉴定", response?.Reason);
        }

        /// <summary>
        /// Runs one trait operation on an accessory and returns true only when the server reports
        /// success. If the server asks for confirmation and the player agrees, it calls itself once
        /// more with confirmOverwrite set and the identities the server echoed back. A second
        /// confirmation prompt can come up only if that repeat is answered with OverwriteRequired
        /// again.
        /// </summary>
        public static async Task<bool> LingShiTraitOp(
            int equipPage, int equipSlot, int matPage, int matSlot, string equipSource,
            int equippedSlotKey, string op,
            long? expectedTargetUid = null, int? expectedTargetItemId = null, long? expectedMatUid = null,
            bool confirmOverwrite = false, string expectedExistingTraitType = null, int? expectedExistingTraitLevel = null)
        {
            var net = Net();
            if (net == null) return false;
            var currentSession = StateApplier.CaptureCurrentSession();
            var requestSessionUid = currentSession.accountId;
            var requestSessionToken = currentSession.sessionToken;
            var response = await net.SendRequestAsync<LingShiTraitOpRequestDto, LingShiTraitOpResponseDto>(
                RequestMessageType.LingShiTraitOpRequest,
                new LingShiTraitOpRequestDto
                {
                    Page = equipPage,
                    Slot = equipSlot,
                    MatPage = matPage,
                    MatSlot = matSlot,
                    EquipSource = equipSource,
                    EquippedPage = DORSAREN.Autoload.ClientStore.EquippedLingShiPages[0],
                    EquippedSlot = equippedSlotKey,
                    Op = op,
                    ExpectedTargetUid = expectedTargetUid,
                    ExpectedTargetItemId = expectedTargetItemId,
                    ExpectedMatUid = expectedMatUid,
                    ConfirmOverwrite = confirmOverwrite ? true : null,
                    ExpectedExistingTraitType = expectedExistingTraitType,
                    ExpectedExistingTraitLevel = expectedExistingTraitLevel
                });
            if (!StateApplier.IsCurrentSession(requestSessionUid, requestSessionToken)) return false;
            if (response is null)
            {
                Err("灵饰词条", "网络请求超时，请稍后重试", null);
                return false;
            }
            if (response.Success)
                return true;

            // An overwrite request shows a choice popup, and the player's answer decides whether
            // the operation is repeated.
            if (response.OverwriteRequired)
            {
                bool choice = await PopupNotice.ShowChoiceAsync(
                    "灵饰词条",
                    GetLingShiLockedReasonForConfirmation(response),
                    "确认覆盖"
                );

                if (choice)
                {
                    // The server-echoed uid, item id and material uid replace the caller's values
                    // only when greater than 0. The existing trait type and level come from the
                    // response so the server can check that the trait has not changed.
                    return await LingShiTraitOp(
                        equipPage, equipSlot, matPage, matSlot, equipSource,
                        equippedSlotKey, op,
                        response.TargetUid > 0 ? response.TargetUid : expectedTargetUid,
                        response.TargetItemId > 0 ? response.TargetItemId : expectedTargetItemId,
                        response.MatUid > 0 ? response.MatUid : expectedMatUid,
                        confirmOverwrite: true,
                        expectedExistingTraitType: response.ExistingTraitType,
                        expectedExistingTraitLevel: response.ExistingTraitLevel
                    );
                }
                else
                {
                    Toast("灵饰词条", "已取消");
                }
                // A cancelled prompt still returns false, as does an overwrite request the player
                // declines.
                return false;
            }

            // Any other failure shows the server reason, or a generic text when the reason is
            // empty.
            Err("灵饰词条", string.IsNullOrEmpty(response?.Reason) ? "词条操作失败" : response.Reason);
            return false;
        }

        /// <summary>覆盖确认文案：优先用服务端原因，否则按现有特性拼出提示。</summary>
        private static string GetLingShiLockedReasonForConfirmation(LingShiTraitOpResponseDto response)
        {
            // A non-blank server reason is shown as is.
            if (!string.IsNullOrWhiteSpace(response.Reason))
                return response.Reason;
            // A null trait type becomes an empty string before normalizing, so the prompt text
            // always builds.
            var existType = ItemInstanceTooltip.NormalizeZlsTraitType(response.ExistingTraitType ?? "");
            return $"将覆盖现有【{existType} {response.ExistingTraitLevel}级】特性且不返还钟灵石，是否继续？";
        }

        /// <summary>
        /// Item id that GemSynthesize compares against to detect the five-color material and read
        /// its level.
        /// </summary>
        public const int FiveColorPowderClientItemId = 20176;
    }
}
