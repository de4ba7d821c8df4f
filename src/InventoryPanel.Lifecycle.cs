/*
 * Runs the inventory panel's lifecycle. _Ready sets the window flags, creates and activates the
 * view model, and waits on the official build. OnOpened and tab switches redraw the panel and can
 * start a pet-data load without awaiting it. _ExitTree bumps the pet load version, then disposes
 * the view model and the official host. Refresh does nothing until the official host exists.
 */
using System;
using System.Linq;
using DORSAREN.Autoload;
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
    private sealed record XiangruiCachedInfo(string MountId, string Name, bool Flying, ImageTexture Icon);

    public override void _Ready()
    {
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();
        _vm = new InventoryViewModel();
        _vm.Activate();
        WaitForContent(BuildOfficial());
    }

    public override void OnOpened()
    {
        base.OnOpened();
        Refresh();
        // Tab 1 is the pet page, so reopening on it reloads pet data; the returned task is
        // discarded.
        if (_currentTab == 1) _ = LoadPetTabDataAsync();
    }

    public override void _ExitTree()
    {
        _petTabLoadVersion++; // 作废在途加载
        _vm?.Dispose();
        _officialHost?.Dispose();
        base._ExitTree();
    }

    /// <summary>当前角色：优先活动角色，否则第一个；无角色为 0。</summary>
    private static long CurCharId()
    {
        var store = ClientStore.Instance;
        if (store == null || store.Characters.Count == 0) return 0;
        // Example: characters [A inactive, B active] yield B's Id; if none is active, A's Id.
        return (store.Characters.FirstOrDefault(c => c.IsActive) ?? store.Characters[0]).Id;
    }

    /// <summary>切换人物 / 召唤兽 / 坐骑页签；进召唤兽页时按需拉取宠物列表。</summary>
    private void SwitchTab(int idx)
    {
        // Out-of-range indices are clamped, so 5 becomes 2 and -1 becomes 0; -1 for the bag slot
        // means no slot is selected.
        _currentTab = Math.Clamp(idx, 0, 2);
        _selectedBagSlot = -1;
        if (UsesOfficialView) SyncOfficialBagSlotSelection();
        // Reload when there is no pet snapshot yet or the current character changed since the last
        // pet refresh; otherwise only RefreshPetModel runs.
        if (_currentTab == 1 && (!_hasPetTabSnapshot || _lastPetRefreshCharId != CurCharId()))
            _ = LoadPetTabDataAsync();
        else if (_currentTab == 1)
            RefreshPetModel();
    }

    /// <summary>供外部（炼妖、加技能等）刷新召唤兽页。</summary>
    public void RefreshPetTab() => _ = LoadPetTabDataAsync();

    /// <summary>刷新已开的召唤兽面板与出战宠显示。</summary>
    private static void RefreshPetPanelAndHud()
    {
        UIManager.Instance?.GetWindowManager()?.GetPanel<PetPanel>(PetPanel.WINDOW_ID)?.RefreshOwnedPets();
        UIManager.Instance?.RefreshActivePet();
    }

    /// <summary>背包格、钱袋、队长装备（含换队长）任一切片变化都重绘。</summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Inventory, StoreField.Wallet, StoreField.Characters, StoreField.PartyOrder,
    };

    /// <summary>按 BuildOfficial 的刷新顺序重绘：先定当前背包页，再填格子。</summary>
    protected override void Refresh()
    {
        // Nothing is redrawn while _officialHost is still null.
        if (_officialHost == null) return;
        RefreshOfficialBagSelection();
        RefreshOfficialEquipment();
        RefreshWallet();
        PopulateItemGrid();
        RefreshOfficialPetList();
        RefreshOfficialMountSubpage(false);
    }
}
