/*
 * Sends equipment-rework requests to the server and applies the results to the client stores.
 * Before sending, each method works out the expected uid and item id of the slots involved from
 * the local inventory, then captures the current session and awaits the reply. A reply that
 * arrives after the session has changed is dropped. Accepted replies are applied through
 * StateApplier under the captured session, and an Ok, Err or Toast message is shown. For the
 * reroll op, a per-session map from a request fingerprint to a request id makes repeated triggers
 * during a pending request share one id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN.Net;

/// <summary>
/// 角色与装备打造：
///   - 装备转换术
///   - 元身重洗 / 幻化
///   - 废装回炉 / 废玉分解 / 奇袭洗炼（EquipReforgePanel 面板）
/// 本类只处理"基于已有装备/玉胚的二次加工"。
/// </summary>
public static partial class CharacterOpsClient
{
    // ==================== 装备域 ====================

    /// <summary>转换术：按目标 ItemId 转换同子类装备（仅背包/武器箱格）。</summary>
    /// <param name="pageIndex">源格页</param>
    /// <param name="slotIndex">源格下标</param>
    /// <param name="targetTemplateId">目标同子类模板 ItemId</param>
    /// <param name="subClass">武器/防具/首饰（1/2/3）</param>
    public static async Task ConvertEquip(int pageIndex, int slotIndex,
        long? expectedUid, int? expectedItemId, int targetTemplateId, int subClass)
    {
        // With no network client the call ends silently, with no message.
        var net = Net();
        if (net == null) return;

        // 发送前核源格仍是预览的实例，防转换期间掉落/拆解后仍转陈旧实例
        var __srcPrev = ClientStore.Instance?.Inventory?.FirstOrDefault(s =>
            s.PageIndex == pageIndex && s.SlotIndex == slotIndex && s.ItemId > 0);
        // The lookup requires ItemId > 0, so an emptied slot counts as changed. Each expectation
        // is checked only when the caller supplied it.
        if (__srcPrev == null ||
            (expectedUid.HasValue && __srcPrev.Uid != expectedUid.Value) ||
            (expectedItemId.HasValue && __srcPrev.ItemId != expectedItemId.Value))
        {
            Err("转换", "该格装备已变化，请刷新后重新放入");
            return;
        }
        // When the caller gave no expectation, the instance now in the slot is used, so the server
        // always receives both values.
        var expectUid = expectedUid ?? __srcPrev.Uid;
        var expectItemId = expectedItemId ?? __srcPrev.ItemId;
        // The session is captured before the await so the check after it can tell whether the
        // account or token changed while the request was out; a stale reply is discarded with no
        // message.
        var (accountId, token) = StateApplier.CaptureCurrentSession();

        var resp = await net.SendRequestAsync<ConvertEquipRequestDto, ConvertEquipResponseDto>(
            "convert_equip_request",
            new ConvertEquipRequestDto
            {
                PageIndex = pageIndex, SlotIndex = slotIndex,
                TargetTemplateId = targetTemplateId, SubClass = subClass,
                ExpectedUid = expectUid, ExpectedItemId = expectItemId
            });
        if (!StateApplier.IsCurrentSession(accountId, token)) return;

        // A null reply and a refused one both go to Err, and Reason may itself be null.
        if (resp != null && resp.Success)
        {
            if (resp.Inventory != null)
                StateApplier.ApplyInventory(resp.Inventory, accountId, token);
            Ok("转换",
               $"转换成功{(resp.ConsumedStone ? " · 耗1转换石" : " · 免费")}",
               "打造");
        }
        else
        {
            Err("转换", resp?.Reason);
        }
    }

    /// <summary>
    /// 装备强化/洗练面板（EquipReforgePanel）对应的通用服务端操作入口。
    /// 下发意图操作码 <see cref="EquipCraftExOpRequestDto"/>，结果由服务端裁决。
    /// </summary>
    public static async Task<bool> ExecuteEquipCraftExOp(
        int targetPage, int targetSlot, int matPage, int matSlot, string op,
        long? expectedTargetUid = null, int? expectedTargetItemId = null,
        long? expectedMatUid = null, int? expectedMatItemId = null,
        int? expectedReforgeCount = null,
        // 奇袭洗炼：调用方可传入稳定的 request_id。
        // 为 null 时由客户端自行生成，并在本次同槽请求返回后清除。
        string? requestId = null,
        // 奇袭洗炼无符文时是否用银两兜底
        bool useSilverFallback = false)
    {
        // Returns false with no message when there is no network client.
        var net = Net();
        if (net == null) return false;
        // A null op becomes empty and so takes the default label and the default result branch.
        op ??= "";

        var actionName = op switch
        {
            "huanhua" => "元身幻化",
            "reforge_yuanshen" => "元身重洗",
            "recycle_equip" => "废装回炉",
            "decompose_yupo" => "废玉分解",
            "reroll_yupo_qixi" => "奇袭洗炼",
            _ => "装备进阶"
        };

        // Only missing values are filled; explicit ones survive the ??. This lookup does not
        // require ItemId > 0, so an empty slot's values are taken as they are.
        if (!expectedTargetUid.HasValue || !expectedTargetItemId.HasValue)
        {
            var targetSlot2 = ClientStore.Instance?.Inventory?.FirstOrDefault(x =>
                x.PageIndex == targetPage && x.SlotIndex == targetSlot);
            if (targetSlot2 == null)
            {
                Err(actionName, "目标格道具已变化，请刷新后重试"); return false;
            }
            expectedTargetUid = expectedTargetUid ?? targetSlot2.Uid;
            expectedTargetItemId = expectedTargetItemId ?? targetSlot2.ItemId;
        }
        // A negative page or slot means no material, and the material expectations then stay as
        // passed, possibly null.
        if (matPage >= 0 && matSlot >= 0 &&
            (!expectedMatUid.HasValue || !expectedMatItemId.HasValue))
        {
            var materialSlot2 = ClientStore.Instance?.Inventory?.FirstOrDefault(x =>
                x.PageIndex == matPage && x.SlotIndex == matSlot);
            if (materialSlot2 == null)
            {
                Err(actionName, "材料格道具已变化，请刷新后重试"); return false;
            }
            expectedMatUid = expectedMatUid ?? materialSlot2.Uid;
            expectedMatItemId = expectedMatItemId ?? materialSlot2.ItemId;
        }
        if (op == "reforge_yuanshen")
        {
            // The count is read from the target slot, which is re-checked against the expectations
            // just settled; any mismatch or unreadable count aborts before a request is sent.
            if (!expectedReforgeCount.HasValue)
            {
                var targetReforgePreview = ClientStore.Instance?.Inventory?.FirstOrDefault(x =>
                    x.PageIndex == targetPage && x.SlotIndex == targetSlot);
                if (targetReforgePreview == null ||
                    (expectedTargetUid.HasValue &&
                     targetReforgePreview.Uid != expectedTargetUid.Value) ||
                    (expectedTargetItemId.HasValue &&
                     targetReforgePreview.ItemId != expectedTargetItemId.Value) ||
                    !TryReadYuanShenReforgeCount(targetReforgePreview,
                        out var exactReforgeCount))
                {
                    Err(actionName, "元身重洗次数数据异常或槽位已变化，请刷新后重试");
                    return false;
                }
                expectedReforgeCount = exactReforgeCount;
            }
            // A negative count passed in by the caller, such as -1, is rejected the same way.
            if (expectedReforgeCount.Value < 0)
            {
                Err(actionName, "元身重洗次数参数非法，请刷新后重试");
                return false;
            }
        }

        var (accountId, token) = StateApplier.CaptureCurrentSession();
        // 奇袭同槽请求在首次发出前就是稳定身份：使用坐标加参数指纹，
        // 应答到达前 UI 可重新交互，不能等响应后才建立身份。
        string? rollIdentity = null,
            stableRequestId = string.IsNullOrWhiteSpace(requestId) ? null : requestId.Trim();
        // Example fingerprint: target 0:5, no fallback, no material (-1,-1), target uid 77 and
        // item 300 gives "0:5:False:-1:-1:77:300::".
        if (op == "reroll_yupo_qixi")
        {
            // 是否显式同意银两兜底必须进身份：否则先拒绝后同意会复用旧身份，拿回旧的拒绝结果。
            rollIdentity = $"{targetPage}:{targetSlot}:{useSilverFallback == true}:{matPage}:{matSlot}" +
                           $":{expectedTargetUid?.ToString() ?? ""}:{expectedTargetItemId?.ToString() ?? ""}" +
                           $":{expectedMatUid?.ToString() ?? ""}:{expectedMatItemId?.ToString() ?? ""}";
            lock (_yuPoQixiRetrySync)
            {
                // A different session (account id or token) makes every stored id stale, so the
                // map is reset before use. Otherwise ids from before a wipe or reconnect could be
                // reused.
                if (_pendingYuPoQixiAcc != accountId ||
                    !string.Equals(_pendingYuPoQixiTok, token, StringComparison.Ordinal))
                {
                    _pendingYuPoQixiAcc = accountId;
                    _pendingYuPoQixiTok = token;
                    _pendingYuPoQixiRequestIds.Clear();
                }
                // A caller-supplied id overwrites whatever was stored for this fingerprint.
                if (!string.IsNullOrEmpty(stableRequestId))
                    _pendingYuPoQixiRequestIds[rollIdentity] = stableRequestId;
                else if (_pendingYuPoQixiRequestIds.TryGetValue(rollIdentity,
                    out var stored) && !string.IsNullOrEmpty(stored))
                    // 等待期间同一身份的重复触发复用 stored。
                    stableRequestId = stored;
                else
                {
                    // Format "N" gives 32 hex digits without hyphens.
                    stableRequestId = Guid.NewGuid().ToString("N");
                    _pendingYuPoQixiRequestIds[rollIdentity] = stableRequestId;
                }
            }
        }
        var resp = await net.SendRequestAsync<EquipCraftExOpRequestDto, EquipCraftExOpResponseDto>(
            "equip_craft_ex_op_request",
            new EquipCraftExOpRequestDto
            {
                Op = op,
                TargetPage = targetPage, TargetSlot = targetSlot,
                MatPage = matPage, MatSlot = matSlot,
                UseSilverFallback = useSilverFallback,
                ExpectedTargetUid = expectedTargetUid,
                ExpectedTargetItemId = expectedTargetItemId,
                ExpectedMatUid = expectedMatUid,
                ExpectedMatItemId = expectedMatItemId,
                ExpectedReforgeCount = expectedReforgeCount,
                RequestId = stableRequestId
            });
        // 请求可能跨越清档/重连：旧应答只能丢弃，并清除本次的 request_id。
        if (!StateApplier.IsCurrentSession(accountId, token))
        {
            // The entry is cleared under the captured session, not the new one.
            if (rollIdentity != null && stableRequestId != null)
                ClearPendingYuPoQixiRequestId(accountId, token, rollIdentity, stableRequestId);
            return false;
        }
        // On a null reply, the pending id is left in place, so a later trigger with the same
        // fingerprint in the same session sends the same id again.
        if (resp == null) { Err(actionName, "网络请求超时，请稍后再试"); return false; }
        if (rollIdentity != null && stableRequestId != null)
            ClearPendingYuPoQixiRequestId(accountId, token, rollIdentity,
                stableRequestId);
        // The id is already cleared here, so after a refusal the next trigger gets a fresh id.
        if (!resp.Success) { Err(actionName, resp.Reason ?? "操作失败"); return false; }

        // Each part is applied only when present, all under the captured session. The forge state
        // that follows takes its version from the wallet snapshot, then the inventory snapshot,
        // then 0.
        if (resp.Inventory != null) StateApplier.ApplyInventory(resp.Inventory, accountId, token);
        if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet, accountId, token);
        // 响应携带炉状态时一并应用。
        if (resp.LifeForge != null)
            ApplyForgeLifeForge(resp.LifeForge,
                // 0 表示尚未见到服务端版本。
                resp.Wallet?.SnapshotVersion ?? resp.Inventory?.SnapshotVersion ?? 0L,
                accountId, token);

        // Only the message depends on op; every path past the success check returns true.
        switch (op)
        {
            case "huanhua":
                // A destroyed item is reported through Err even though the request succeeded and
                // the method returns true.
                if (resp.Destroyed)
                    Err(actionName, $"幻化未能成功，装备与陨铁已碎毁（返还拆解熟练度 +{resp.ProficiencyDelta}）");
                else
                {
                    // The fixed name is used when GameData is missing or the lookup yields null.
                    var huanHuaName = GameData.Instance?.GetItemNameById(resp.ResultItemId) ?? "160元身";
                    Ok(actionName, $"幻化成功！获得【{huanHuaName}】入背包", "鉴定");
                }
                break;

            case "reforge_yuanshen":
                if (resp.Destroyed)
                    Err(actionName, "重洗触发炸胚，元身与陨铁已碎毁！");
                else
                    Ok(actionName, "元身重洗成功！属性与良胚增幅已刷新", "鉴定");
                break;

            case "recycle_equip":
            {
                var n = GameData.Instance?.GetItemNameById(resp.ResultItemId) ?? $"#{resp.ResultItemId}";
                // A negative CostSilver is read as silver returned: -500 shows +500, while 0 or
                // more adds no silver text.
                var silverBack = resp.CostSilver < 0 ? -resp.CostSilver : 0;
                var silverTail = silverBack > 0 ? $"、银两 +{ClassicColorRules.MoneyText(silverBack)}" : "";
                Ok(actionName, $"废装回炉完成：返还【{n}】、熟练度 +{resp.ProficiencyDelta}{silverTail}", "鉴定");
                break;
            }

            case "decompose_yupo":
                // The text is fixed and is not read from the reply.
                Ok(actionName, "废玉分解完成：获得 3 颗 1 级【五色灵尘】入背包", "鉴定");
                break;

            case "reroll_yupo_qixi":
            {
                // A positive CostSilver means silver was paid; otherwise the material text is
                // shown.
                var cost = resp.CostSilver > 0
                    ? $"（消耗银两 {ClassicColorRules.MoneyText(resp.CostSilver)}）"
                    : $"（消耗女娲材料×1）";
                // A hit needs both the flag and a non-empty AffixType; anything else is shown as a
                // Toast.
                if (resp.HitBlueAffix && !string.IsNullOrEmpty(resp.AffixType))
                {
                    var tXX = ItemInstanceTooltip.FormatAffixValue(resp.AffixType, resp.AffixValue);
                    Ok(actionName, $"洗出奇袭蓝字【{resp.AffixType} {tXX} · {resp.AffixTier}档】{cost}", "鉴定");
                }
                else
                {
                    Toast(actionName, $"本次未命中奇袭蓝字，白字主副属性已完整保留{cost}");
                }
                break;
            }

            default:
                // Covers every unlisted op, including the empty one.
                Ok(actionName, "操作完成", "鉴定"); break;
        }
        return true;
    }
}
