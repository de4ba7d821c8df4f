/*
 * Handles mount actions started from the inventory panel: bag-item right-clicks by item id,
 * ornament unequip, rider-stone inlay and a jump to the mall's mount category. Every server-side
 * mount change goes through RunMountSlotActionAsync, which sets the shared _mountActionInFlight
 * flag, re-renders the mount UI, awaits the request plus a grid refresh, then clears the flag and
 * reapplies the character's mount cache. Entry points check that flag first, so clicks during a
 * pending request are dropped. Separately, the equipped Xiangrui id is read from the character's
 * wardrobe JSON, and its display info is resolved through a static cache that a late thumbnail
 * load can overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;

/// <summary>Inventory panel with bag grid and mount actions.</summary>
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{

    /// <summary>
    /// Returns quietly when another mount action is pending or no character id is positive;
    /// otherwise unequips from the given mount and refreshes the grid inside the guarded wrapper.
    /// </summary>
    private async Task OnUnequipSelectedOrnamentAsync(Lordemex.SharedLogic.Network.Dto.Game.MountInfoDto selected)
    {
        if (_mountActionInFlight)
        {
            return;
        }

        long charId = CurCharId();
        if (charId <= 0)
        {
            return;
        }

        await RunMountSlotActionAsync(charId, async () =>
        {
            await MountNetClient.UnequipOrnamentAsync(charId, selected.MountId);
            PopulateItemGrid();
        });
    }

    /// <summary>
    /// Without a window manager it only toggles the mall window. Otherwise it creates or reuses the
    /// mall panel, shows it, selects page 0 and clicks the child named "MallCat_mount", found
    /// recursively. The null-conditional calls mean a missing panel or button just ends the chain.
    /// </summary>
    private void OnXiangruiViewClicked()
    {
        var mgr = UIManager.Instance?.GetWindowManager();
        if (mgr is null)
        {
            UIManager.Instance?.ToggleWindow(WindowType.OfficialMall);
            return;
        }
        var page = mgr.GetOrCreatePanel<OfficialMallPanel>(WindowType.OfficialMall);
        mgr.ShowWindow(WindowType.OfficialMall);
        page?.SelectPage(0);
        var btn = page?.FindChild("MallCat_mount", true, false) as OfficialButton;
        btn?.TriggerClick();
    }

    /// <summary>
    /// The flag is set before rendering so the stats, buttons and rider stone redraw in their busy
    /// state. The finally block clears the flag and reapplies the cache even when the action
    /// throws, and the exception still reaches the caller.
    /// </summary>
    private async Task RunMountSlotActionAsync(long charId, Func<Task> action)
    {
        _mountActionInFlight = true;
        RenderMountStatsAndButtons(CurrentSelectedMount());
        RenderMountRiderStone();
        try
        {
            await action();
        }
        finally
        {
            _mountActionInFlight = false;
            ApplyMountCacheFor(charId);
        }
    }

    /// <summary>
    /// Returns true when the click is consumed. Order matters: ids 13040–13043 and 13044/13045 are
    /// handled on any tab, and everything else only on tab 2 and only within 13001–13039. For
    /// example, 13034 on tab 2 with a mount opens dyeing, but on another tab it returns false.
    /// </summary>
    private bool TryHandleMountBagItemRightClick(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto inv, int page, int slotIdx)
    {
        int itemId = inv.ItemId;
        // 13040-13043：右键直接作为消耗道具使用
        if (itemId >= 13040 && itemId <= 13043)
        {
            _ = UseMountConsumableFromBagAsync(page, slotIdx);
            return true;
        }
        // 骑术石：tab=2 右键镶嵌骑术石；其余 tab 走通用消耗道具使用
        if (itemId is 13044 or 13045)
        {
            if (_currentTab == 2) _ = InlayRiderStoneFromBagAsync(inv.Uid);
            else _ = UseMountConsumableFromBagAsync(page, slotIdx);
            return true;
        }
        if (_currentTab != 2)
        {
            return false;
        }
        if (itemId < 13001 || itemId > 13039)
        {
            return false;
        }

        long charId = CurCharId();
        var selected = ResolveSelectedMountForBagAction(charId);
        // The click is still consumed here, with a toast, so it is not passed on to generic
        // handling.
        if (charId <= 0 || selected is null)
        {
            ToastManager.Instance?.ShowToast("坐骑", "请先拥有并选中一只坐骑后再使用该坐骑道具。", 2.8f, 0.4f);
            return true;
        }

        if (itemId is >= 13001 and <= 13033)
        {
            _ = EquipOrnamentFromBagAsync(charId, selected.MountId, inv.Uid);
            return true;
        }
        if (itemId == 13034)
        {
            MountDetailPanel.OpenDyeFor(charId, selected.MountId); // 调色剂：打开染色面板
            return true;
        }

        // Only ids 13035–13039 reach this point, and each is used on the mount with quantity 1.
        _ = UseMountCultivateItemFromBagAsync(charId, selected.MountId, inv.Uid);
        return true;
    }

    /// <summary>
    /// Prefers the panel's list and clamps the selected index, so index 5 with 3 mounts picks index
    /// 2 and -1 picks 0. With an empty list it falls back to the first cached mount, or null.
    /// </summary>
    private Lordemex.SharedLogic.Network.Dto.Game.MountInfoDto? ResolveSelectedMountForBagAction(long charId)
    {
        if (_mountList.Count > 0)
        {
            var idx = Math.Clamp(_mountSelectedIdx, 0, _mountList.Count - 1);
            return _mountList[idx];
        }
        var cached = MountNetClient.GetCachedMounts(charId);
        return cached.Count > 0 ? cached[0] : null;
    }

    /// <summary>
    /// This path does not use the in-flight wrapper. A result is acted on only if it is non-null
    /// and the panel is still in the tree; then mounts are re-fetched with the second argument true
    /// (when a character exists) and the grid is rebuilt.
    /// </summary>
    private async Task UseMountConsumableFromBagAsync(int page, int slotIdx)
    {
        var ok = await ItemStorageOpsClient.UseAsync(new Lordemex.SharedLogic.Network.Dto.Game.ItemSlotRefDto
        {
            Kind = 0,
            PageOrBagIndex = page,
            SlotIndex = slotIdx,
        });
        if (ok is not null && IsInsideTree())
        {
            long charId = CurCharId();
            if (charId > 0)
            {
                await MountNetClient.GetMountsAsync(charId, true);
            }
            PopulateItemGrid();
        }
    }

    private async Task InlayRiderStoneFromBagAsync(long itemUid)
    {
        if (_mountActionInFlight) return;
        long charId = CurCharId();
        if (charId <= 0) return;
        await RunMountSlotActionAsync(charId, async () =>
        {
            await MountNetClient.InlayRiderStoneAsync(charId, itemUid);
            PopulateItemGrid();
        });
    }

    private async Task EquipOrnamentFromBagAsync(long charId, long mountId, long itemUid)
    {
        // Permission is checked before the in-flight flag, so a denied account sees the hint even
        // while another action is pending.
        if (!AccountPermissionClient.IsEnabled("mount_ornament"))
        {
            ToastManager.Instance?.ShowToast("坐骑饰品", AccountPermissionClient.BuildDenyHint("mount_ornament"), 2.0f, 0.4f);
            return;
        }
        if (_mountActionInFlight)
        {
            return;
        }

        await RunMountSlotActionAsync(charId, async () =>
        {
            await MountNetClient.EquipOrnamentAsync(charId, mountId, itemUid, null, null);
            PopulateItemGrid();
        });
    }

    private async Task UseMountCultivateItemFromBagAsync(long charId, long mountId, long itemUid)
    {
        if (_mountActionInFlight)
        {
            return;
        }

        await RunMountSlotActionAsync(charId, async () =>
        {
            await MountNetClient.UseMountItemAsync(charId, mountId, itemUid, 1);
            PopulateItemGrid();
        });
    }

    /// <summary>
    /// Returns false, with an empty id, for a null character, blank or "{}" JSON, a non-object
    /// root, a missing "mount", an empty or "0" value, or any parse exception. Strings are trimmed
    /// and other kinds use their raw text, so {"mount":42} gives "42" and {"mount":" 7 "} gives
    /// "7".
    /// </summary>
    private static bool TryGetEquippedXiangruiId(Lordemex.SharedLogic.Network.Dto.Game.CharacterDto character, out string mountId)
    {
        mountId = string.Empty;
        if (character is null || string.IsNullOrWhiteSpace(character.OfficialWardrobeJson) || character.OfficialWardrobeJson == "{}")
        {
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(character.OfficialWardrobeJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (!doc.RootElement.TryGetProperty("mount", out var m))
            {
                return false;
            }
            var s = m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "").Trim() : m.ToString().Trim();
            if (string.IsNullOrEmpty(s) || s == "0")
            {
                return false;
            }
            mountId = s;
            return true;
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// The key joins the model name and the id, e.g. "A" and "12" give "A|12". On a miss it starts
    /// from a placeholder named "祥瑞#" plus the id, not flying and without a texture. It matches the
    /// named wardrobe character, else the first one, and caches that character's library by id. It
    /// prefers an item in slot "mount" with the id, then any slot with it. The result is cached
    /// even when lookup fails, so later calls return it without retrying.
    /// </summary>
    private static XiangruiCachedInfo ResolveXiangruiInfo(string modelName, string mountId, Action<ImageTexture>? onReady = null)
    {
        string key = modelName + "|" + mountId;
        if (_xiangruiInfoCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var info = new XiangruiCachedInfo(mountId, "祥瑞#" + mountId, false, null);
        try
        {
            var chars = OfficialWardrobeLibrary.Characters();
            if (chars.Length > 0)
            {
                var ch = !string.IsNullOrEmpty(modelName)
                    ? chars.FirstOrDefault(c => c.Name == modelName) ?? chars[0]
                    : chars[0];
                if (!_xiangruiLibCache.TryGetValue(ch.Id, out var lib))
                {
                    lib = OfficialWardrobeLibrary.Current(ch.Id);
                    _xiangruiLibCache[ch.Id] = lib;
                }
                var match = lib.Data.Items.FirstOrDefault(x => x.Slot == "mount" && x.Id == mountId)
                         ?? lib.Data.Items.FirstOrDefault(x => x.Id == mountId);
                if (match is not null)
                {
                    ImageTexture? tex = null;
                    try
                    {
                        // These are copied into locals so the callback, which may run later,
                        // captures only plain values. A non-null loaded texture replaces the cache
                        // entry and is passed to onReady.
                        string captureKey = key;
                        string itemName = match.Name;
                        bool itemFlying = match.Flying;
                        tex = OfficialComponentTextures.LoadItemThumbnail(lib, match, loadedTex =>
                        {
                            if (loadedTex is null) return;
                            _xiangruiInfoCache[captureKey] = new XiangruiCachedInfo(mountId, itemName, itemFlying, loadedTex);
                            onReady?.Invoke(loadedTex);
                        });
                    }
                    catch (Exception e)
                    {
                        GameLog.W("[InventoryMount] 祥瑞缩略图加载跳过 id=" + mountId + ": " + e.Message);
                    }
                    info = new XiangruiCachedInfo(mountId, match.Name, match.Flying, tex);
                }
            }
        }
        catch (Exception e)
        {
            GameLog.W("[InventoryMount] 解析祥瑞元数据失败 id=" + mountId + ": " + e.Message);
        }
        _xiangruiInfoCache[key] = info;
        return info;
    }

    /// <summary>
    /// Matches the character whose Id equals CurCharId and otherwise falls back to the first stored
    /// character; returns null when the store or its list is missing or empty.
    /// </summary>
    private Lordemex.SharedLogic.Network.Dto.Game.CharacterDto? CurrentInventoryCharacter()
    {
        var store = DORSAREN.Autoload.ClientStore.Instance;
        if (store?.Characters is null || store.Characters.Count == 0)
        {
            return null;
        }
        long id = CurCharId();
        return store.Characters.FirstOrDefault(c => c.Id == id) ?? store.Characters[0];
    }

    /// <summary>
    /// A blank or whitespace name falls back to the species name looked up by ShapeId.
    /// </summary>
    private static string DisplayMountName(Lordemex.SharedLogic.Network.Dto.Game.MountInfoDto m)
    {
        if (!string.IsNullOrWhiteSpace(m.Name))
        {
            return m.Name;
        }
        return MountNetClient.GetSpeciesName(m.ShapeId);
    }
}
