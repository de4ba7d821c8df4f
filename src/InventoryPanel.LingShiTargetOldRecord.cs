using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using DORSAREN.UI.Primitives;
using DORSAREN.UI.Viewmodels;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using Lordemex.SharedLogic.Network.Table;

// First-commit version of the LingShiTargetOption record of InventoryPanel.Lifecycle.cs, one of three declarations of the type in
// the first commit (also InventoryPanel.CacheFields.cs). The kept one is InventoryPanel.BagItemUse.cs's readonly struct with the same
// properties, which CollectLingShiTargets builds. Kept out of the build (see README).
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Value record for one target choice; TargetItemId is nullable, so an option can exist with no
    /// item id.
    /// </summary>
    private sealed record LingShiTargetOption(string Label, string EquipSource, int EquipPage, int EquipSlot, int EquippedSlotKey, long TargetUid, int? TargetItemId);
}
