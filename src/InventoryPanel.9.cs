using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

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

    /// <summary>背包格、钱袋、队长装备（含换队长）任一切片变化都重绘。</summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Inventory, StoreField.Wallet, StoreField.Characters, StoreField.PartyOrder,
    };

    /// <summary>按 BuildOfficial 的刷新顺序重绘：先定当前背包页，再填格子。</summary>
    protected override void Refresh()
    {
        if (_officialHost == null) return;
        RefreshOfficialBagSelection();
        RefreshOfficialEquipment();
        RefreshWallet();
        PopulateItemGrid();
        RefreshOfficialPetList();
        RefreshOfficialMountSubpage(false);
    }
}
