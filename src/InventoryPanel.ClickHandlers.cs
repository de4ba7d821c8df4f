/*
 * Sends a use-item-on-pet request for one bag slot and reacts to the server's reply. Before
 * sending, it rechecks the slot against the expected uid and item id. It then reuses or creates a
 * request id, keyed by session and request contents, so a repeated identical attempt carries the
 * same id. One in-flight flag, shared with UseBagItemOnSelectedPet, blocks overlapping pet item
 * operations. When the reply asks for a skill pick or a conflict confirmation, the method calls
 * itself again from the modal callback with the extra argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

public partial class InventoryPanel
{
    /// <summary>
    /// 使用道具到召唤兽身上。
    /// 先校验背包该格道具未变化，再按当前会话 + 请求键复用 requestId(幂等)发起请求；
    /// NeedPick 弹技能菜单、NeedConflictConfirm 冲突二次确认后重试。
    /// </summary>
    private async Task DoUseItemOnPet(long petId, string petName, int bagIdx, int slotIdx,
        string? designated = null, List<string>? targetSkills = null, bool confirmConflict = false,
        long? expectedUid = null, int? expectedItemId = null)
    {
        // While a request is pending, another click only gets a toast, so at most one pet item
        // request is outstanding.
        if (_petUseInFlight)
        {
            ToastManager.Instance?.ShowToast("", "正在处理上一个道具操作，请稍候", 2.0f, 0.4f);
            return;
        }

        // GetSharedBagSlot takes a 1-based bag index, hence bagIdx + 1. On a retry from a modal,
        // the expected values come from the first call, so a slot that changed meanwhile is caught
        // here and the grid is redrawn.
        var current = GetSharedBagSlot(bagIdx + 1, slotIdx);
        if (current == null || (expectedUid.HasValue && current.Uid != expectedUid.Value)
            || (expectedItemId.HasValue && current.ItemId != expectedItemId.Value))
        {
            Feedback.Emit(FeedbackEvent.Fail, "使用", "背包该格道具已变化，请刷新后重试", null);
            PopulateItemGrid();
            return;
        }
        // Explicit expectations take precedence over the live slot, so the request names the item
        // the user originally confirmed.
        var sendUid = expectedUid ?? current.Uid;
        var sendItemId = expectedItemId ?? current.ItemId;

        (long? accountId, string? accountToken) = StateApplier.CaptureCurrentSession();
        // Cached request ids belong to one session, and any change of account or token discards
        // them all.
        if (_pendingPetUseAcc != accountId || !string.Equals(_pendingPetUseTok, accountToken, StringComparison.Ordinal))
        {
            _pendingPetUseAcc = accountId;
            _pendingPetUseTok = accountToken;
            _pendingPetUseRequestIds.Clear();
        }

        var skillsKey = targetSkills == null ? "" : string.Join(",", targetSkills);
        // Every argument that changes the request is part of the key. For example, pet 5, bag 0,
        // slot 3 without a pick gives "5:0:3:<uid>:<itemId>:::False". A retry with a chosen skill
        // or confirmConflict true gets a new id, while repeating the same attempt reuses the
        // cached one.
        var requestKey = $"{petId}:{bagIdx}:{slotIdx}:{sendUid}:{sendItemId}:{designated ?? ""}:{skillsKey}:{confirmConflict}";
        if (!_pendingPetUseRequestIds.TryGetValue(requestKey, out var requestId) || string.IsNullOrEmpty(requestId))
        {
            requestId = Guid.NewGuid().ToString("N");
            _pendingPetUseRequestIds[requestKey] = requestId;
        }

        _petUseInFlight = true;
        try
        {
            var res = await PetOpsClient.UseItemOnPetAsync(petId, bagIdx, slotIdx, designated,
                targetSkills, confirmConflict, sendUid, sendItemId, requestId);
            // A reply that arrives after a session switch is dropped. The cache is cleared only if
            // it still belongs to the captured session.
            if (!StateApplier.IsCurrentSession(accountId, accountToken))
            {
                if (_pendingPetUseAcc == accountId && string.Equals(_pendingPetUseTok, accountToken, StringComparison.Ordinal))
                    _pendingPetUseRequestIds.Clear();
                return;
            }

            // A null reply leaves the cached id in place, so the next identical click resends the
            // same request id.
            if (res == null)
            {
                ToastManager.Instance?.ShowToast("", "使用道具请求失败或超时，请稍后重试", 2.0f, 0.4f);
            }
            else
            {
                // 本次请求已有最终 typed 响应，清掉同键 requestId；新点击再生成新的 UUID。
                if (_pendingPetUseAcc == accountId && string.Equals(_pendingPetUseTok, accountToken, StringComparison.Ordinal)
                    && _pendingPetUseRequestIds.TryGetValue(requestKey, out var consumedRequestId)
                    && string.Equals(consumedRequestId, requestId, StringComparison.Ordinal))
                {
                    _pendingPetUseRequestIds.Remove(requestKey);
                }

                if (res.NeedPick)
                {
                    // 弹技能选择菜单，选定后带 designated 重试
                    OfficialModalHelper.ShowSelect("选择要顶替的技能", res.Skills,
                        selected => DoUseItemOnPet(petId, petName, bagIdx, slotIdx, selected, targetSkills, false, sendUid, sendItemId));
                }
                else if (res.NeedConflictConfirm)
                {
                    // 技能冲突：用户明确确认后以 confirmConflict=true 重试同请求
                    var conflictReason = !string.IsNullOrEmpty(res.Reason) ? res.Reason : "技能冲突,只能随机保留 1 个";
                    OfficialModalHelper.ShowConfirm("技能冲突", $"{conflictReason}\n确定继续打书吗?",
                        () => DoUseItemOnPet(petId, petName, bagIdx, slotIdx, designated, targetSkills, true, sendUid, sendItemId));
                }
                else if (res.Success)
                {
                    // The captured session is passed along with the inventory rather than read
                    // again after the await.
                    if (res.Inventory != null)
                        StateApplier.ApplyInventory(res.Inventory, accountId, accountToken);

                    // 产出提示(炼妖/宝宝金水) + 反馈音
                    var outMsg = string.IsNullOrEmpty(res.SoulName) ? res.Reason : $"炼化成功,获得「{res.SoulName}」";
                    if (!string.IsNullOrEmpty(outMsg))
                        ToastManager.Instance?.ShowToast("", outMsg, 2.0f, 0.4f);
                    SfxManager.Instance?.Play(res.Sfx);
                    GameLog.D($"[InventoryPanel·用道具] {petName} ok 销宠={res.PetDestroyed} 产出={res.SoulName} 技能数={res.Skills.Count} sfx={res.Sfx} · {res.Reason}");

                    // 重拉宝宝列表(销宠/改技能都需) + 刷新宝宝面板与召唤兽HUD
                    _ = LoadPetTabDataAsync();
                    RefreshPetPanelAndHud();
                }
                else if (!string.IsNullOrEmpty(res.Reason))
                {
                    ToastManager.Instance?.ShowToast("", res.Reason, 2.0f, 0.4f);
                }
            }
        }
        catch (Exception ex)
        {
            GameLog.E($"[InventoryPanel·用道具] 异常 petId={petId} bag={bagIdx} slot={slotIdx} · {ex.Message}");
            ToastManager.Instance?.ShowToast("", $"对召唤兽使用道具出错：{ex.Message}", 2.0f, 0.4f);
        }
        finally
        {
            // Runs on every exit, including the early session return and exceptions, so the flag
            // cannot stay set.
            _petUseInFlight = false;
        }
    }
}
