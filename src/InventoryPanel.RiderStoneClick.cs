/*
 * Right-clicking the mount slot either removes the rider stone already set there or inlays the
 * first unlocked matching stone from the inventory, sending both through RunMountSlotActionAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

public partial class InventoryPanel : DataBoundPanel, DORSAREN.UI.OfficialKit.IPanelView<InventoryViewModel>
{
	private async Task OnMountSlotRightClick()
	{
		// Drops clicks while an earlier mount action is still running.
		if (_mountActionInFlight)
			return;

		var charId = CurCharId();
		if (charId <= 0)
			return;

		// When either item id is already set, the click removes it.
		if (_mountRiderStoneItemId is 13044 or 13045)
		{
			await RunMountSlotActionAsync(
				charId,
				() => DORSAREN.Net.MountNetClient.RemoveRiderStoneAsync(charId));
			return;
		}

		var invSrc = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
		var stones = invSrc?
			.Where(s => s.ItemCount > 0 && (s.ItemId is 13044 or 13045))
			.OrderBy(s => s.PageIndex)
			.ThenBy(s => s.SlotIndex)
			.ToList();
		// Picks the unlocked stone on the lowest page, then slot; if every match is locked, the
		// toast says so.
		var stoneSlot = stones?.FirstOrDefault(s => !s.Locked);
		if (stoneSlot == null)
		{
			var hint = stones != null && stones.Count > 0
				? "背包内的玄灵珠已锁定，请先 Shift+右击解锁后再镶嵌"
				: "背包内暂无玄灵珠（回春/破军），可在仙缘洞天百兽王处购买";
			ToastManager.Instance?.ShowToast("骑乘石槽", hint, 3.2f, 0.4f, true);
			return;
		}

		await RunMountSlotActionAsync(
			charId,
			() => DORSAREN.Net.MountNetClient.InlayRiderStoneAsync(charId, stoneSlot.Uid));
	}
}
