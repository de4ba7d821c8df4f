/*
 * Routes a bag item used on the currently selected pet. Items whose category data marks them as
 * pet equipment are equipped right away through the equip call, guarded by the shared in-flight
 * flag and the captured session. Every other item is first checked against the live slot.
 * Depending on its name, it then passes through a confirmation dialog or a skill-lock picker
 * before DoUseItemOnPet runs with the expected uid and item id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// 对当前选中的召唤兽使用背包格道具：灵饰/法宝直接穿戴，其余按道具名确认后使用。
    /// </summary>
    private async void UseBagItemOnSelectedPet(int bagIdx, int slotIdx, StorageSlotData data)
    {
        // Same guard and same flag as DoUseItemOnPet, so an equip and a use cannot overlap.
        if (_petUseInFlight)
        {
            ToastManager.Instance?.ShowToast("", "正在处理上一个道具操作，请稍候", 2.0f, 0.4f);
            return;
        }
        // Without a valid selection there is no target, and the click is ignored silently.
        if (_petData.Count == 0 || _petSelectedIdx < 0 || _petSelectedIdx >= _petData.Count)
            return;
        var pet = _petData[_petSelectedIdx];

        // 灵饰/法宝：穿戴到召唤兽装备位
        if (GameData.Instance != null && GameData.Instance.TryGetItem(data.Name, out var equipItem)
            && (equipItem.Category == 149u || (equipItem.Category == 2u
                && (equipItem.SubCategory == 7u || equipItem.SubCategory == 8u || equipItem.SubCategory == 9u))))
        {
            // Store positions combine bag and slot as bagIdx * 2000 + slotIdx + 1; for example,
            // bag 1, slot 4 gives 2005. The matching entry supplies the uid and item id that the
            // equip call sends.
            InventorySlotDto? expected = ClientStore.Instance?.Inventory?.FirstOrDefault(x => x.Pos == bagIdx * 2000 + slotIdx + 1);
            if (expected == null)
            {
                Feedback.Emit(FeedbackEvent.Fail, "穿戴", "背包该格装备已变化，请刷新后重试", null);
                return;
            }

            _petUseInFlight = true;
            try
            {
                (long? capturedAcc, string? capturedTok) = StateApplier.CaptureCurrentSession();
                var res = await PetOpsClient.EquipPetAsync(pet.Id, bagIdx, slotIdx, expected.Uid, expected.ItemId);
                // A reply that arrives after a session switch is dropped, though finally still
                // clears the flag.
                if (!StateApplier.IsCurrentSession(capturedAcc, capturedTok))
                    return;
                if (res != null && res.Success)
                {
                    StateApplier.ApplyInventory(res.Inventory, capturedAcc, capturedTok);
                    Feedback.Emit(FeedbackEvent.Success, "穿戴", $"『{pet.Name}』戴上了『{data.Name}』，威风了不少~", "灵饰穿戴");
                    GameLog.D($"[InventoryPanel·穿戴] {pet.Name}(lv{pet.Level}) 穿 {data.Name} acc={res.HasAccessory}:{res.AccessoryColorIndex}");
                    // Pet equipment is patched in place only when the snapshot check accepts this
                    // session, pet and version. The list reload below runs either way.
                    if (ShouldApplyPetEquipSnapshot(capturedAcc, capturedTok, pet.Id, res.Inventory?.SnapshotVersion))
                        ApplyPetEquipChangeImmediate(pet.Id, res.EquipSlotsJson, res.EquipItemsJson, res.EquipUidRefsJson, res.HasAccessory, res.AccessoryColorIndex);

                    _ = LoadPetTabDataAsync();
                    RefreshPetPanelAndHud();
                }
                else if (res != null && !string.IsNullOrEmpty(res.Reason))
                {
                    Feedback.Emit(FeedbackEvent.Fail, "穿戴", res.Reason, null);
                }
                else if (res == null)
                {
                    ToastManager.Instance?.ShowToast("", "穿戴召唤兽装备请求失败或超时，请稍后重试", 2.0f, 0.4f);
                }
            }
            catch (Exception ex)
            {
                GameLog.E($"[InventoryPanel·穿戴] 异常 petId={pet.Id} bag={bagIdx} slot={slotIdx} · {ex.Message}");
                ToastManager.Instance?.ShowToast("", $"穿戴召唤兽装备出错：{ex.Message}", 2.0f, 0.4f);
            }
            finally
            {
                _petUseInFlight = false;
            }
            return;
        }

        // Slot identity is captured before any dialog opens, so DoUseItemOnPet can reject the
        // request if the slot changes while the dialog is up.
        var current = GetSharedBagSlot(bagIdx + 1, slotIdx);
        if (current == null)
        {
            Feedback.Emit(FeedbackEvent.Fail, "使用", "背包该格道具已变化，请刷新后重试", null);
            return;
        }
        long expectedUid = current.Uid;
        int expectedItemId = current.ItemId;
        var itemName = data.Name;

        switch (itemName)
        {
            case "炼妖石":
                OfficialModalHelper.ShowConfirm("确认炼化", $"确定用炼妖石炼化「{pet.Name}」吗?该召唤兽将被消耗。",
                    () => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId));
                break;
            case "宝宝金水":
                OfficialModalHelper.ShowConfirm("确认炼化", $"确定用宝宝金水炼化「{pet.Name}」吗?该召唤兽将被消耗,产出魂谱。",
                    () => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId));
                break;
            case "魔兽要诀":
            case "高级魔兽要诀":
            case "超级魔兽要诀":
            case "特殊魔兽要诀":
                OfficialModalHelper.ShowConfirm("确认打书", $"确定对「{pet.Name}」使用{itemName}打书吗?可能顶替已有技能。",
                    () => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId));
                break;
            // Checked after the exact-name cases, this matches any name containing 魂谱, as well as
            // 神兽宝典.
            case var s when s.Contains("魂谱") || s == "神兽宝典":
                OfficialModalHelper.ShowConfirm("确认开格", $"确定对「{pet.Name}」使用{itemName}解锁技能格吗?",
                    () => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId));
                break;
            case "太虚玉液":
            case "高级太虚玉液":
            {
                // The advanced variant allows 3 locks and the basic one allows 1. For example, a
                // pet with 1 locked skill can use only the advanced variant, which leaves 2 more
                // locks.
                int maxSlot = itemName == "高级太虚玉液" ? 3 : 1;
                var pickSkills = pet.Skills ?? new List<string>();
                var curLocked = pet.LockedSkills ?? new List<string>();
                if (pickSkills.Count == 0)
                {
                    Feedback.Emit(FeedbackEvent.Warning, "锁定技能", "这只宝宝还没有技能可锁哦", null);
                    break;
                }
                if (curLocked.Count >= maxSlot)
                {
                    ToastManager.Instance?.ShowToast("锁定技能",
                        maxSlot == 1 ? "这只宝宝已经锁了技能啦,普通太虚玉液帮不上忙,试试更高级的?" : $"已经锁满 {maxSlot} 个技能咯~",
                        2.0f, 0.4f);
                    break;
                }
                // The picked skills go out as targetSkills, which also makes them part of the
                // request key.
                FreezeSkillSelectPanel.Open(pickSkills, curLocked, maxSlot,
                    selected => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, selected, false, expectedUid, expectedItemId));
                break;
            }
            case "异兽丹":
                OfficialModalHelper.ShowConfirm("确认变异", $"确定对「{pet.Name}」使用异兽丹吗?它将永久变成变异召唤兽(资质 ×1.08)。",
                    () => DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId));
                break;
            default:
                // Any other item is sent without confirmation, but only when its item data gives
                // pets as the use target. Otherwise nothing happens.
                if (GameData.Instance != null && GameData.Instance.TryGetItem(itemName, out var useItem)
                    && useItem.UseTargetType() == "召唤兽")
                {
                    _ = DoUseItemOnPet(pet.Id, pet.Name, bagIdx, slotIdx, null, null, false, expectedUid, expectedItemId);
                }
                break;
        }
    }
}
