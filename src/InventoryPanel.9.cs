using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using DORSAREN.UI.Primitives;
using DORSAREN.UI.Viewmodels;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using Lordemex.SharedLogic.Network.Table;

/// <summary>
/// 背包面板。
/// 数据：InventoryViewModel；刷新：Refresh()。
/// </summary>
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Sealed record, so two cached entries compare equal only when every field matches, Icon
    /// included.
    /// </summary>
    private sealed record XiangruiCachedInfo(string MountId, string Name, bool Flying, ImageTexture Icon);
    /// <summary>
    /// Value record for one target choice; TargetItemId is nullable, so an option can exist with no
    /// item id.
    /// </summary>
    private sealed record LingShiTargetOption(string Label, string EquipSource, int EquipPage, int EquipSlot, int EquippedSlotKey, long TargetUid, int? TargetItemId);
}
