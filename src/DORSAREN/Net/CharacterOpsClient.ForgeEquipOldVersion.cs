/*
 * Sends one forge or enhance request for a book slot and an iron slot. It first checks both slot
 * ids and, for enhancement, that all four expected uid and item ids are present. For non-enhance
 * style books it works with _pendingForgeWeaponStyles under _forgeEquipRetrySync: a lookup in the
 * import payload queues a combo index, and a later call for the same style key writes that queued
 * index back into the loaded import file. The request id is resolved from a retry key built from
 * the request's fields. The reply is applied only if the session captured before sending is still
 * current.
 */
using DORSAREN.Autoload;
using Godot;
using Lordemex.Contracts;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

// Another version of the forge request: its weapon-style branch needs an import file (ImportJson) and style/combo
// helpers that exist nowhere. RemoteCharacterService calls CharacterOpsClient.ForgeAsync (CharacterOpsClient.Forge.cs)
// instead. Kept out of the build (see README).
public static partial class CharacterOpsClient
{
    public static async Task ForgeEquipAsync(
        string bookSlotId,
        string ironSlotId,
        bool enhance,
        long? expectedBookUid = null,
        int? expectedBookItemId = null,
        long? expectedIronUid = null,
        int? expectedIronItemId = null,
        string? requestId = null)
    {
        var net = Net();
        // Without a network instance the call returns with no toast and no request.
        if (net is null) return;

        // Each slot id must parse into a page and slot; a failure shows a toast naming what
        // belongs on that side, and nothing is sent.
        if (!TryParseSlot(bookSlotId, out var bp, out var bs))
        {
            Toast("铸械", "左边放一本矿料谱或灵谱");
            return;
        }

        if (!TryParseSlot(ironSlotId, out var ip, out var isn))
        {
            Toast("铸械", "右边放矿料或灵核");
            return;
        }

        // 强化必须带上两侧 uid，否则服务端会以 0 搜背包，易被判「失败」（流程仍算强化间隔）
        if (enhance &&
            (!expectedBookUid.HasValue || !expectedBookItemId.HasValue || !expectedIronUid.HasValue || !expectedIronItemId.HasValue))
        {
            Err("强化", "请把矿料谱和矿料/灵核放回槽位后再试");
            return;
        }

        ImportJson? json = null;
        var loadedJson = ImportJson.TryLoad();
        json = loadedJson?.Payload;

        int templateId = 0;
        int subClass = 0;
        // Only non-enhance requests whose book slot id starts with 都功: take this branch; enhance
        // requests skip both branches and always send templateId and subClass as 0.
        if (!enhance && bookSlotId.StartsWith("都功:"))
        {
            var bookUid = expectedBookUid ?? 0L;
            // The lookup needs a positive book uid, a loaded payload and a parsed style index;
            // otherwise the request goes out without queuing anything.
            if (bookUid > 0 && json is not null &&
                TryParseForgeWeaponStyleIndex(bookSlotId, out templateId, out subClass))
            {
                if (TryGetForgeWeaponComboIndex(json, bookUid, templateId, subClass, out var comboIndex))
                {
                    // Only combo indexes 0 through 20 are queued; an index outside that range is
                    // dropped, but the request is still sent.
                    if (comboIndex >= 0 && comboIndex <= 20)
                    {
                        lock (_forgeEquipRetrySync)
                        {
                            _pendingForgeWeaponStyles[FormatForgeWeaponStyleKey(templateId, subClass)] =
                                (templateId, comboIndex, requestId ?? string.Empty);
                        }
                    }
                }
                else
                {
                    // A failed combo lookup aborts before sending, with a wait-and-retry toast.
                    Toast("铸械", "本回合刚翻出过铸造段位，请稍后再翻下一式");
                    return;
                }
            }
        }
        else if (!enhance &&
                 loadedJson is not null &&
                 TryParseForgeWeaponStyleIndex(bookSlotId, out templateId, out subClass))
        {
            // For other non-enhance books, a style queued by an earlier call is written into the
            // loaded import file, and its entry is rewritten with this call's requestId while
            // keeping the same combo index.
            var styleKey = FormatForgeWeaponStyleKey(templateId, subClass);
            lock (_forgeEquipRetrySync)
            {
                if (_pendingForgeWeaponStyles.TryGetValue(styleKey, out var queued))
                {
                    WriteForgeComboIndexToImportJson(loadedJson, templateId, subClass, queued.comboIndex);
                    _pendingForgeWeaponStyles[styleKey] = (templateId, queued.comboIndex, requestId ?? string.Empty);
                }
            }
        }

        // Missing uids and item ids count as 0, so two calls with the same slots, flag and style
        // produce the same key.
        var retryKey = BuildForgeEquipPendingKey(
            bp,
            bs,
            expectedBookUid ?? 0,
            expectedBookItemId ?? 0,
            ip,
            isn,
            expectedIronUid ?? 0,
            expectedIronItemId ?? 0,
            enhance,
            templateId,
            subClass);
        // Account and token are captured before sending, so the reply can be checked against the
        // session that made it.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var resolvedReqId = ResolvePendingForgeEquipRequestId(reqAcc, reqTok, retryKey, requestId);
      var rsp =
            await net.SendRequestAsync<ForgeEquipRequestDto, ForgeEquipResponseDto>(
                "forge_equip_request",
                new ForgeEquipRequestDto
                {
                    BookItemPage = bp,
                    BookItemSlot = bs,
                    ExpectedBookUid = expectedBookUid,
                    ExpectedBookItemId = expectedBookItemId,
                    IronItemPage = ip,
                    IronItemSlot = isn,
                    ExpectedIronUid = expectedIronUid,
                    ExpectedIronItemId = expectedIronItemId,
                    Enhance = enhance,
                    RequestId = resolvedReqId,
                    WeaponTemplateId = templateId,
                    SubClass = subClass
                });

            // A reply that arrives after a logout or account switch clears the pending id and
            // changes nothing else.
            if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
            {
                ClearPendingForgeEquipRequestId(reqAcc, reqTok, retryKey, resolvedReqId);
                return;
            }

            // A timeout returns before ClearPendingForgeEquipRequestId, so the pending id for
            // retryKey stays in place.
            if (rsp is null)
            {
                Err("铸械失败", "网络请求超时，请稍后重试");
                return;
            }

            ClearPendingForgeEquipRequestId(reqAcc, reqTok, retryKey, resolvedReqId);

            // Inventory and wallet are applied before Success is examined, so a failed reply still
            // syncs them.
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
                // A positive ReforgeCount marks an enhancement result: with a PerfectNoteAttrLine
                // the server's summary line is shown, otherwise the count, e.g. 3 gives 第 3 次强化.
                if (rsp.ReforgeCount > 0)
                {
                    var hasPerfectNote = !string.IsNullOrEmpty(rsp.PerfectNoteAttrLine);
                    if (hasPerfectNote)
                    {
                        Ok("强化成功", rsp.ForgeSummaryLine ?? "", "强化得失");
                    }
                    else
                    {
                        Ok("强化成功", $"第 {rsp.ReforgeCount} 次强化 ✨", "强化得失");
                    }
                }
                else
                {
                    SfxManager.Instance?.Play("鉴定");
                    Ok("锻造成功", "叮！打造出啦 ✨\n所打物件的人物绑定与是否绑定已固化。", "装备");
                }
            }
            else
            {
                // The failure title follows the enhance flag, and the body is the server's Reason.
                Err(enhance ? "强化失败" : "锻造失败", rsp.Reason);
            }
    }
}
