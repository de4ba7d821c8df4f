using System;
using DORSAREN.Config.UI;
using DORSAREN.UI.BackendPage;
using DORSAREN.UI.OfficialKit;
using Godot;

// First-commit versions of fields and properties of InventoryPanel.UiFields.cs (a two-slot _petEquipSlots, mount preview and tip
// strings, _currentBag and _tabContents with no starting values, an OfficialBounds from UiLayoutContract, which exists nowhere):
// they clash with the kept fields of InventoryPanel.CacheFields.cs and properties of InventoryPanel.BagItemUse.cs. Kept out of the build (see README).
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Holds exactly two pet equipment slots, so any index used on it must be 0 or 1.
    /// </summary>
    private readonly OfficialItemSlot[] _petEquipSlots = new OfficialItemSlot[2];

    /// <summary>
    /// Null until a mount preview signature is first set, unlike the empty-string avatar signature.
    /// </summary>
    private string _mountPreviewSig;
    private string _mountXiangruiTipTitle;
    private string _mountXiangruiTipBody;

    private int _currentBag; // 当前背包格：UiAssetRoutes.BackpackStorageItemBag 或 UiAssetRoutes.BackpackStorageItemPrimary

    public bool IsOfficialHorizontalMode => true;
    /// <summary>
    /// IsOfficialHorizontalMode is always true, so this always yields the official backpack width
    /// and height from UiLayoutContract.
    /// </summary>
    public Vector2 OfficialBounds => IsOfficialHorizontalMode
        ? new Vector2(UiLayoutContract.BackpackOfficialPanelWidth,
            UiLayoutContract.BackpackOfficialPanelHeight)
        : new Vector2(UiLayoutContract.BagWidth, UiLayoutContract.BagHeight);
    /// <summary>
    /// Follows IsOfficialHorizontalMode, so the official view path is always the one taken.
    /// </summary>
    private bool UsesOfficialView =>
        IsOfficialHorizontalMode;

    // ─── Tab 内容区 ───
    private Control[] _tabContents;
}
