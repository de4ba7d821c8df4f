using System;
using System.Collections.Generic;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

// First-commit version of the LingShiTargetOption record of InventoryPanel.CacheFields.cs, one of three declarations of the type in
// the first commit (also InventoryPanel.Lifecycle.cs). The kept one is InventoryPanel.BagItemUse.cs's readonly struct with the same
// properties, which CollectLingShiTargets builds. Kept out of the build (see README).
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel> {
    /// <summary>灵石弹窗目标选项。</summary>
    private sealed partial record LingShiTargetOption(string Label, string EquipSource, int EquipPage, int EquipSlot, int EquippedSlotKey, long TargetUid, int? TargetItemId);
}
