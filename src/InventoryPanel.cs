/*
 * Builds the items and equipment page of a character panel, and handles the clicks on it. The yupo
 * widget is made from Godot nodes placed by coordinates read from a JSON profile. Worn-equipment
 * slots read the first character's equipment from the client store, and the 20-cell bag grid is
 * repainted for the current page. Clicks on cells go to the pickup controller (pick, place,
 * cancel), to event-bus signals, or to async network calls that lock, organize or sell items.
 * _currentBag is 1-based: store lookups and network calls subtract one, while event-bus signals
 * carry the 1-based number.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 个人面板道具/装备页
/// </summary>
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    // ==================== 左右玉珮 ====================

    /// <summary>
    /// 构造单个官方玉珮 Control：槽底、图标、中心贴图、悬停光与命中按钮。
    /// </summary>
    /// <param name="root">玉珮配置根（含 assets.yupo_* 素材坐标与 yupo 槽口几何）。</param>
    /// <param name="part">本槽部位。</param>
    /// <param name="yang">true=yang 面；false=yin 面。</param>
    /// <param name="read">部位 → 本槽穿戴 JsonElement（未穿 null）。</param>
    /// <param name="input">输入回调（事件、部位、穿戴数据）。</param>
    /// <param name="readBound">「已绑定」判定；null = 视为未绑定。</param>
    private static Control BuildOfficialYupoPart(System.Text.Json.JsonElement root, int part, bool yang,
        Func<int, System.Text.Json.JsonElement?> read, Action<InputEvent, int, System.Text.Json.JsonElement?> input,
        Func<int, bool> readBound = null)
    {
        // The closures below capture this value, so the tooltip and the input handler report the
        // slot as it was when the part was built.
        var worn = read(part);
        bool hasWorn = worn.HasValue;
        // 已穿戴道具名（无则空）
        string wornName = worn.HasValue && worn.Value.TryGetProperty("Name", out var nmE) ? nmE.GetString() ?? "" : "";
        string scheme = yang ? "yang" : "yin";
        var layout = root.GetProperty("yupo").GetProperty(scheme);
        // Reads the part number of the opposite face. If that part is worn, an empty center on
        // this face moves to the alternate position chosen below.
        int otherPart = root.GetProperty("yupo").GetProperty(yang ? "yin" : "yang").GetProperty("part").GetInt32();
        bool otherBlocked = read(otherPart).HasValue;
        // 本面布局里的 [x, y] 坐标。
        Vector2 Sb(string key)
        {
            // Layout entries are [x, y] arrays. GetProperty throws KeyNotFoundException if a key
            // is missing from the profile, so every key used here must exist.
            var p = layout.GetProperty(key);
            return OfficialSkinPresets.Vec(p[0].GetInt32(), p[1].GetInt32());
        }
        // The body ignores the mouse, so only the hit button added last receives input.
        var bodyControl = CreateYupoControl(false);
        bodyControl.MouseFilter = Control.MouseFilterEnum.Ignore;
        var holeTex = CreateYupoTexture(ItemCellRenderer.YupoButtonTex(yang, 3));
        holeTex.Name = "YupoSlot";
        holeTex.Position = Sb("slot_position");
        bodyControl.AddChild(holeTex);
        var img = CreateYupoTexture(ItemCellRenderer.YupoButtonTex(yang, 0));
        img.Name = "YupoIcon";
        img.Position = Sb("icon_position");
        // The icon layer is built every time but shown only while something is worn.
        img.Visible = hasWorn;
        bodyControl.AddChild(img);
        var centerTex = CreateYupoTexture(ItemCellRenderer.YupoCenterTex(yang, hasWorn));
        centerTex.Name = "YupoCenter";
        var centerSrc = root.GetProperty("assets").GetProperty("yupo_" + scheme + (hasWorn ? "_center" : "_empty")).GetProperty("source_key");
        // Picks one of three layout keys (filled, empty while the other face is worn, or plain
        // empty), then subtracts the source_key offset of the matching asset. For example,
        // filled_center_position [100, 50] with source_key [10, 5] places the center at (90, 45).
        centerTex.Position = Sb(hasWorn ? "filled_center_position" : otherBlocked ? "empty_center_when_other_worn" : "empty_center_position") - OfficialSkinPresets.Vec(centerSrc[0].GetInt32(), centerSrc[1].GetInt32());
        bodyControl.AddChild(centerTex);
        var hover = CreateYupoTexture(ItemCellRenderer.YupoGlowTex(yang));
        hover.Name = "YupoHover";
        hover.Position = Sb("hover_position");
        // The glow layer starts hidden.
        hover.Visible = false;
        bodyControl.AddChild(hover);
        var additive = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        // hit_rect is [x, y, width, height] in body coordinates. It is the only area of this face
        // that takes mouse input.
        var hit = layout.GetProperty("hit_rect");
        var btn = CreateYupoControl(false);
        btn.MouseFilter = Control.MouseFilterEnum.Stop;
        // Records the part number as node metadata on the hit button.
        btn.SetMeta("native_yupo_part", part);
        btn.Position = OfficialSkinPresets.Vec(hit[0].GetInt32(), hit[1].GetInt32());
        btn.Size = OfficialSkinPresets.Vec(hit[2].GetInt32(), hit[3].GetInt32());
        // 已绑定判定：未提供 readBound 时视为未绑定。
        bool explicitBound = readBound != null && readBound(part);
        btn.MouseEntered += () => ItemTooltipFactory.RefreshYupoTooltipForNativeHost(btn, worn, wornName, explicitBound);
        btn.MouseExited += () => ItemTooltipFactory.HideYupoTooltipIfAway();
        // Every GUI event on the button goes to the caller's callback with this part and the
        // captured worn data. Filtering happens in the callback.
        btn.GuiInput += (ev) => input(ev, part, worn);
        bodyControl.AddChild(btn);
        return bodyControl;
    }

    /// <summary>玉珮主体：底图 + 阴、阳两面（部位号取自玉珮配置）；最小尺寸为底图尺寸。</summary>
    public static Control BuildOfficialYupoBody(Func<int, System.Text.Json.JsonElement?> read,
        Action<InputEvent, int, System.Text.Json.JsonElement?> input, Func<int, bool> readBound = null)
    {
        // Both faces read their part numbers and geometry from this one profile root.
        var root = OfficialYupoProfile.Value.RootElement;
        var body = CreateYupoControl(false);
        body.Name = "NativeYupoBody";
        var baseTex = ItemCellRenderer.YupoBaseTex();
        var baseRect = CreateYupoTexture(baseTex);
        baseRect.Name = "YupoBase";
        body.AddChild(baseRect);
        // Yin is added before yang, so the yang face and its hit button draw on top where the two
        // overlap.
        foreach (bool yang in new[] { false, true })
        {
            int part = root.GetProperty("yupo").GetProperty(yang ? "yang" : "yin").GetProperty("part").GetInt32();
            body.AddChild(BuildOfficialYupoPart(root, part, yang, read, input, readBound));
        }
        // Size comes from the base texture alone. A null texture leaves the body at zero size.
        body.CustomMinimumSize = baseTex?.GetSize() ?? Vector2.Zero;
        body.Size = body.CustomMinimumSize;
        return body;
    }

    /// <summary>玉珮点击：只处理按下，交给装备位同款的拾起 / 落下 / 卸下逻辑。</summary>
    private void OnYupoClickedInput(InputEvent ev, int part, System.Text.Json.JsonElement? worn)
    {
        // Only presses of any mouse button pass; releases and motion are ignored.
        if (ev is not InputEventMouseButton { Pressed: true }) return;
        OnWornSlotMouse(ev, part, worn);
        // Marks the event handled so it does not continue to other nodes after the slot logic has
        // run.
        GetViewport()?.SetInputAsHandled();
    }

    private static Control CreateYupoControl(bool mousePass)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        // With false the control ignores the mouse entirely, and with true it passes events on to
        // its parent.
        c.MouseFilter = mousePass ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Ignore;
        return c;
    }

    private static TextureRect CreateYupoTexture(Godot.Texture2D tex)
    {
        var r = (TextureRect)ClassDB.Instantiate("TextureRect").AsGodotObject();
        r.Texture = tex;
        r.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Nearest filtering with Keep stretch draws textures at native pixel size, so the profile
        // coordinates map one-to-one onto screen pixels.
        r.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        r.StretchMode = TextureRect.StretchModeEnum.Keep;
        return r;
    }

    /// <summary>玉珮容器：按当前角色穿戴数据构造官方玉珮主体。</summary>
    private Control MakeYupoWidget()
    {
        var widget = CreateYupoControl(false);
        widget.Name = "NativeYupoWidget";
        var child = BuildOfficialYupoBody(
            part =>
            {
                // 手持中的绿框那件不显示在珮位上，取下手持才归位
                if (EquipPickupController.Instance?.IsWornPicked(part) == true) return null;
                var cs = DORSAREN.Autoload.ClientStore.Instance?.Characters;
                // Only the first character is read. With no characters, or no entry for the part,
                // the face is empty.
                return cs is { Count: > 0 } && cs[0].EquipmentSlots.TryGetValue(part, out var cd) ? cd : null;
            },
            (ev, part, worn) => OnYupoClickedInput(ev, part, worn), null);
        // Sizes the wrapper to the body's minimum size at the origin, so layout code sees the true
        // widget size.
        OfficialSkinPresets.ApplyBox(widget, 0, 0, child.CustomMinimumSize.X, child.CustomMinimumSize.Y);
        widget.AddChild(child);
        return widget;
    }

    /// <summary>官方装备位槽：读取当前角色该部位的穿戴数据与 uid，绘制已穿或空槽，并挂接输入。</summary>
    private OfficialItemSlot MakeWornSlot(int part, string partName, bool official = false)
    {
        // 已穿装备：从 ClientStore 读取 EquipmentSlots[part].
        var store = DORSAREN.Autoload.ClientStore.Instance;
        // Worn data and the item uid are looked up separately. A missing uid leaves 0 while the
        // data may still be present.
        System.Text.Json.JsonElement? worn = null;
        if (store?.Characters is { Count: > 0 } chars)
        {
            var slots = chars[0].EquipmentSlots;
            if (slots != null && slots.TryGetValue(part, out var v)) worn = v;
        }
        // A part held by the pickup controller overrides the store and paints as an empty slot.
        if (EquipPickupController.Instance?.IsWornPicked(part) == true) worn = null;
        long wornUid = 0;
        if (store?.Characters is { Count: > 0 } uidChars)
        {
            var slotUids = uidChars[0].EquipmentSlotUids;
            if (slotUids != null && slotUids.TryGetValue(part, out long wu)) wornUid = wu;
        }
        var slot = ItemCellRenderer.CreateItemSlot(null, $"WornSlot_{part}",
            new ItemSlotConfig(50, official));
        bool hasWorn = worn.HasValue;
        string wornName = "";
        // The handler object keeps the slot state for input and the empty tooltip. wornName is
        // filled in later because it is only known after the worn branch runs.
        var handlers = new EquipSlotHandlers { partName = partName, slot = slot, part = part, hasWorn = hasWorn, store = store, owner = this };
        if (worn.HasValue)
        {
            var data = worn.Value;
            // Only a JSON string counts as a name. Any other kind, or a missing property, gives an
            // empty name.
            wornName = data.TryGetProperty("Name", out var nameE) && nameE.ValueKind == System.Text.Json.JsonValueKind.String
                ? nameE.GetString() ?? "" : "";
            // Lock and bound flags come from the worn instance data itself, not from a separate
            // store field.
            var (isBound, isLocked) = ItemInstanceTooltip.ResolveLockFlags(worn);
            ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                Filled: true,
                Name: wornName,
                FallbackDesc: "",
                QualityText: ItemBadgeKit.ResolveQuality(worn),
                Slot: part,
                TooltipSource: ItemInstanceTooltip.Source.Worn,
                WornPart: official ? 0 : part,
                TooltipInstance: data,
                Locked: isLocked,
                Uid: wornUid,
                Bound: isBound));
        }
        else
        {
            // An empty slot builds its tooltip lazily through the handler object instead of using
            // a fixed text.
            ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                Slot: part,
                CustomTooltipFactory: handlers.BuildEmptyTooltip,
                WornPart: official ? 0 : part));
        }
        handlers.wornName = wornName;
        // All clicks on this slot go to the handler object, which already holds the part, the
        // store and this panel.
        slot.GuiInput += handlers.OnSlotInput;
        return slot;
    }

    private void PopulateItemGrid()
    {
        PaintItemCells(_itemCells, UsesOfficialView);
    }

    /// <summary>道具页格子重绘：按当前背包页绘制 20 格，并刷新出售按钮状态。</summary>
    private void PaintItemCells(OfficialItemSlot[] cells, bool official)
    {
        if (cells == null) return;
        bool active = EquipPickupController.Instance?.Active == true;
        // Clears the highlight when a pickup has ended since the last repaint. For example, after
        // picking slot 5 and dropping it elsewhere, active is false and _wasPickupActive is true,
        // so slot 5 stops showing as selected.
        if (_wasPickupActive && !active) _selectedBagSlot = -1;
        _wasPickupActive = active;
        // 1-based → 0-based
        int bagIdx = _currentBag - 1;
        // The loop indexes cells 0 to 19, so the array must have at least 20 entries; null entries
        // are skipped.
        int cellCount = 20;
        for (int i = 0; i < cellCount; i++)
        {
            if (cells[i] == null) continue;
            // In the official view, a logged-out player sees blank cells. The other view falls
            // back to offline storage through ResolveSlotData.
            var data = official && !(DORSAREN.Autoload.ClientStore.Instance?.IsLoggedIn ?? false)
                ? new ItemData("", "", "") : ResolveSlotData(bagIdx, i);
            // This lookup does not consult the pickup controller, so a picked-up slot paints blank
            // but still passes its lock, bound, uid and item id.
            var slotDto = DORSAREN.Autoload.ClientStore.Instance?.Inventory?.FirstOrDefault(x => x.PageIndex == bagIdx && x.SlotIndex == i);
            bool isLocked = slotDto?.Locked == true;
            bool isBound = slotDto?.Bound == true;
            long slotUid = slotDto?.Uid ?? 0;
            // The selection frame is drawn here only in the non-official view. The official view
            // syncs its selection after the loop.
            bool isSelected = !official && i == _selectedBagSlot;
            ItemCellRenderer.PaintOfficialSlot(cells[i], new ItemCellInfo(
                Filled: data.Filled,
                Name: data.Name,
                FallbackDesc: data.Desc ?? "",
                StackText: data.StackText,
                TypeText: data.TypeText,
                LevelText: data.LevelText,
                QualityText: data.QualityText,
                Page: bagIdx,
                Slot: i,
                Disabled: data.Disabled,
                Selection: isSelected ? 1 : 0,
                TooltipSource: ItemInstanceTooltip.Source.Bag,
                TooltipInstance: null,
                Locked: isLocked,
                Uid: slotUid,
                IsQuestItem: data.IsQuestItem,
                ItemId: slotDto?.ItemId ?? 0,
                Bound: isBound));
        }
        // Runs after every repaint, so the sell button follows the page now shown.
        UpdateSellBagButtonState(bagIdx);
        if (official) SyncOfficialBagSlotSelection();
    }

    private static ItemData ResolveSlotData(int bagIdx, int slotIdx)
    {
        var cs = DORSAREN.Autoload.ClientStore.Instance;
        if (cs != null && cs.IsLoggedIn)
        {
            var invSlot = cs.Inventory?.FirstOrDefault(x => x.PageIndex == bagIdx && x.SlotIndex == slotIdx);
            // A bag slot held by the pickup controller draws as empty while it is held.
            if (EquipPickupController.Instance?.IsBagSlotPicked(bagIdx, slotIdx) == true)
                return new ItemData("", "", "");
            if (invSlot is { ItemId: > 0 })
            {
                var name = ResolveItemName(invSlot);
                // A count of 1 shows no stack number; only counts above 1 do.
                var stack = invSlot.ItemCount > 1 ? invSlot.ItemCount.ToString() : null;
                var inst = invSlot.InstanceData;
                bool questItem = IsSlotQuestItem(invSlot);
                return new ItemData("", name, "", stack, ItemBadgeKit.ResolveLevel(inst), true, false, ItemBadgeKit.ResolveType(inst), ItemBadgeKit.ResolveQuality(inst), questItem);
            }
            return new ItemData("", "", "");
        }
        // 离线/未登录回退 StorageData
        if (bagIdx < 0 || bagIdx >= StorageData.Bags.Count) return new ItemData("", "", "");
        var bag = StorageData.Bags[bagIdx];
        if (slotIdx < 0 || slotIdx >= bag.Count) return new ItemData("", "", "");
        var d = bag[slotIdx];
        // Only Item entries are shown; any other storage slot type renders as empty.
        if (d.Type != StorageSlotType.Item) return new ItemData("", "", "");
        return new ItemData(
            d.Icon ?? "",
            d.Name ?? "",
            d.Tooltip ?? "",
            d.Stack > 1 ? d.Stack.ToString() : null,
            null,
            true);
    }

    /// <summary>装备部位解析：分类 149 返回 149，装备分类返回子类，其余返回 0。</summary>
    private static int ResolveItemPart(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot)
    {
        // With no game data loaded or an unknown id, the part is 0.
        if (GameData.Instance == null
            || !GameData.Instance.TryGetItemById(slot.ItemId, out var def))
            return 0;
        // Category 149 returns 149 itself, category 2 returns its subcategory as the part, and
        // every other category returns 0.
        if (def.Category == 149) return 149;
        if (def.Category != 2) return 0;
        return (int)def.SubCategory;
    }

    /// <summary>道具展示名解析（instanceData.Name 优先，回退配置表）。</summary>
    private static string ResolveItemName(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot)
    {
        var raw = slot.InstanceData;
        // Order of precedence: a non-empty string Name in the instance data, then the config table
        // name, then "#" plus the id. For example, an unknown id 1234 with no instance name gives
        // "#1234".
        if (raw.HasValue
            && raw.Value.ValueKind == System.Text.Json.JsonValueKind.Object
            && raw.Value.TryGetProperty("Name", out var nameEl)
            && nameEl.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var n = nameEl.GetString();
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return GameData.Instance?.GetItemNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    /// <summary>道具格输入：左键拾取/放置；右键取消拾取、Shift 切锁、使用或装备。</summary>
    private void OnItemCellInput(InputEvent e, int slotIdx)
    {
        if (e is not InputEventMouseButton mb || !mb.Pressed) return;
        // Stops the press from reaching other controls, since this handler acts on it fully.
        _itemCells?[slotIdx]?.AcceptEvent();
        int page = _currentBag - 1;
        var ctrl = EquipPickupController.Instance;
        var invSlot = DORSAREN.Autoload.ClientStore.Instance?.Inventory?.FirstOrDefault(x => x.PageIndex == page && x.SlotIndex == slotIdx);
        bool hasItem = invSlot != null && invSlot.ItemId > 0;
        bool active = ctrl?.Active == true;

        if (mb.ButtonIndex == MouseButton.Left)
        {
            if (active)
            {
                // During a pickup, a left click places into this slot whether or not it is
                // occupied. The controller is told whether it is occupied, and the selection
                // resets.
                ctrl.OnTargetBagSlot(page, slotIdx, hasItem);
                _selectedBagSlot = -1;
                _wasPickupActive = false;
            }
            else if (hasItem)
            {
                // Without a controller, clicking the selected slot again clears it. With one, the
                // slot is always selected and the pickup starts.
                _selectedBagSlot = ctrl == null && _selectedBagSlot == slotIdx ? -1 : slotIdx;
                ctrl?.PickBag(page, slotIdx, ResolveItemName(invSlot), ResolveItemPart(invSlot), IsSlotQuestItem(invSlot));
                // Records whether the pick started a pickup, so the next repaint can tell when it
                // ends.
                _wasPickupActive = ctrl?.Active == true;
            }
            else
            {
                _selectedBagSlot = -1;
                // An empty slot with no pickup only broadcasts the click, with the 1-based bag
                // number.
                UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.ItemSlotClicked, _currentBag, slotIdx);
            }
            if (UsesOfficialView) SyncOfficialBagSlotSelection();
            else PaintItemCells(_itemCells, false);
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            // A right click always clears the selection and repaints before deciding what else to
            // do.
            _selectedBagSlot = -1;
            _wasPickupActive = false;
            if (UsesOfficialView) SyncOfficialBagSlotSelection();
            else PaintItemCells(_itemCells, false);
            // Right-clicking during a pickup only cancels it; no use, equip or lock action
            // follows.
            if (ctrl?.Active == true)
            {
                ctrl.Cancel();
                return;
            }
            if (!hasItem) return;
            if (mb.ShiftPressed)
            {
                // Shift+右击 = 切换锁定状态
                long? slotUid = null;
                int? slotItemId = null;
                // Takes the first entry on this page and slot that holds an item, and flips its
                // stored lock flag. If no entry matches, nothing is sent.
                bool? newValue = null;
                var inv = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
                if (inv != null)
                {
                    for (int i = 0; i < inv.Count; i++)
                    {
                        var s = inv[i];
                        if (s.PageIndex == page && s.SlotIndex == slotIdx && s.ItemId > 0)
                        {
                            slotUid = s.Uid;
                            slotItemId = s.ItemId;
                            newValue = !s.Locked;
                            break;
                        }
                    }
                }
                if (slotUid == null || slotItemId == null || newValue == null) return;
                GameLog.D($"[InventoryPanel] Shift+右击切锁 · page={page} slot={slotIdx} target={newValue} uid={slotUid}");
                // The call runs without being awaited. Nothing here changes the local Locked flag,
                // so the cell shows the new state only after the store's inventory changes.
                _ = DORSAREN.Net.ItemStorageOpsClient.ToggleLockAsync(page, slotIdx, newValue, slotUid, slotItemId);
                return;
            }
            // Broadcast for every right click on an item without Shift, before any mount, use or
            // equip handling.
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.ItemSlotRightClicked, _currentBag, slotIdx);
            // 骑宠包右键弹出骑宠菜单；命中后跳过通用使用，避免双触发。
            if (TryHandleMountBagItemRightClick(invSlot, page, slotIdx)) return;
            // 道具页右击即使用；其余页先尝试装备，失败再使用。
            if (_currentTab == 1) { TryUseItemFromBag(slotIdx, mb.CtrlPressed); return; }
            // On tabs other than tab 1, equipping is tried first and the item is used only if
            // equipping fails. Ctrl is passed through to the use call.
            if (!TryEquipFromBag(page, slotIdx)) TryUseItemFromBag(slotIdx, mb.CtrlPressed);
        }
    }

    /// <summary>切换当前背包页（1-based），重绘并广播 InventoryBagSwitched。</summary>
    private void SwitchBag(int bagNum)
    {
        // The sound and the selection reset happen only when the page really changes. Choosing the
        // current page again still repaints and broadcasts.
        if (bagNum != _currentBag)
        {
            SfxManager.Instance?.Play("切换");
            _selectedBagSlot = -1;
        }
        _currentBag = bagNum;
        PopulateItemGrid();
        RefreshOfficialBagSelection();
        // The doubled braces write literal braces inside the interpolated log string.
        GameLog.D($"[EventBus] InventoryBagSwitched args={{bagIdx={bagNum}}}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.InventoryBagSwitched, bagNum);
    }

    /// <summary>任务关键道具判定：先按 ItemId 查配置，查不到再按名称查。</summary>
    private static bool IsSlotQuestItem(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot)
    {
        // A null slot, an empty item id or missing game data all count as not a quest item.
        if (slot == null || slot.ItemId <= 0 || GameData.Instance == null) return false;
        // An id found in the config decides the result even when its flag is false. The name
        // lookup runs only when the id is unknown.
        if (GameData.Instance.TryGetItemById(slot.ItemId, out var byId))
            return byId.IsQuestItem;
        string name = ItemInstanceTooltip.NameOf(slot);
        return !string.IsNullOrEmpty(name)
            && GameData.Instance.TryGetItem(name, out var byName)
            && byName.IsQuestItem;
    }

    /// <summary>检查背包页：是否含任务关键物、是否含未锁定的可售道具。
    /// 走 ClientStore.Inventory（服务端快照）。bagIdx 传 0-based（与 inv.PageIndex 一致）。</summary>
    private static void InspectBagPageSellability(int bagIdx, out bool hasQuestItem, out bool hasSellableItem)
    {
        hasQuestItem = false;
        hasSellableItem = false;
        var inv = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
        if (inv == null) return;
        int cellCount = 20;
        // Only the first 20 slots of the given page with a positive id and count are counted.
        // Quest items never count as sellable, and a locked non-quest item counts as neither. For
        // example, one quest item plus one locked item gives quest true and sellable false.
        foreach (var slot in inv)
        {
            if (slot.PageIndex != bagIdx) continue;
            if (slot.SlotIndex < 0 || slot.SlotIndex >= cellCount) continue;
            if (slot.ItemId <= 0 || slot.ItemCount <= 0) continue;
            if (IsSlotQuestItem(slot)) hasQuestItem = true;
            else if (!slot.Locked) hasSellableItem = true;
        }
    }

    /// <summary>刷新「出售」按钮：仅含任务关键物而无可售道具时禁用，其余情况启用。</summary>
    private void UpdateSellBagButtonState(int bagIdx)
    {
        InspectBagPageSellability(bagIdx, out var hasQuestItem, out var hasSellableItem);
        // 任务关键物 + 无可售 → 禁用；任务关键物 + 有可售 → 仍启用（出售时跳过任务关键物）。
        bool sellDisabled = hasQuestItem && !hasSellableItem;
        _officialSellPageBtn?.SetDisabledState(sellDisabled);
    }

    private void RefreshWallet()
    {
        RefreshOfficialWallet();
    }

    /// <summary>整理当前包（bag_page，传 0-based 包号）。</summary>
    private void HandleOrganizeCurrentBag()
    {
        GameLog.D($"[InventoryPanel] 整理当前包 bag={_currentBag - 1}(1-based={_currentBag})");
        // The organize request takes the 0-based page number and runs without being awaited.
        _ = DORSAREN.Net.ItemStorageOpsClient.OrganizeAsync("bag_page", _currentBag - 1);
    }

    /// <summary>出售当前包：跳过锁定与任务关键物，确认后提交。</summary>
    private void HandleSellCurrentBag()
    {
        int targetBag = _currentBag - 1;
        InspectBagPageSellability(targetBag, out var hasQuestItem, out var hasSellableItem);
        // 纯任务关键物包（无可售物）→ 出售按钮禁用，这里只是防御性保护
        if (hasQuestItem && !hasSellableItem)
        {
            Feedback.Emit(FeedbackEvent.Warning, "出售", "任务关键信物，不可出售");
            ToastManager.Instance?.ShowToast("", "任务关键信物，不可出售", 2.0f, 0.4f, true);
            return;
        }
        var expectedItems = new System.Collections.Generic.List<Lordemex.SharedLogic.Network.Dto.Game.SellBagExpectedSlotDto>();
        var inv = DORSAREN.Autoload.ClientStore.Instance?.Inventory;
        int cellCount = 20;
        // Uses the same filters as InspectBagPageSellability, plus locked and quest checks, so the
        // list holds only items that will be sold.
        if (inv != null)
        {
            for (int i = 0; i < inv.Count; i++)
            {
                var slot = inv[i];
                if (slot.PageIndex != targetBag) continue;
                if (slot.SlotIndex < 0 || slot.SlotIndex >= cellCount) continue;
                if (slot.ItemId <= 0 || slot.ItemCount <= 0) continue;
                if (slot.Locked) continue;
                if (IsSlotQuestItem(slot)) continue;
                expectedItems.Add(new Lordemex.SharedLogic.Network.Dto.Game.SellBagExpectedSlotDto
                {
                    SlotIndex = slot.SlotIndex,
                    Uid = slot.Uid,
                    ItemId = slot.ItemId,
                    ItemCount = slot.ItemCount,
                });
            }
        }
        // Sorts by ascending slot index, so the expected list has a fixed order whatever the
        // store's order.
        expectedItems.Sort((a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
        if (expectedItems.Count == 0)
        {
            Feedback.Emit(FeedbackEvent.Warning, "出售", "当前背包没有可出售的道具");
            ToastManager.Instance?.ShowToast("", "当前背包没有可出售的道具", 2.0f, 0.4f, true);
            return;
        }
        // The request id is obtained before confirmation and sent unchanged when the player
        // confirms.
        var sellRequestId = DORSAREN.Net.ItemStorageOpsClient.GetOrCreatePendingSellBagRequestId(targetBag, expectedItems);
        string msg = hasQuestItem
            ? "当前背包中的任务关键信物将自动保留，仅出售其余可售道具,确认?"
            : "将会出售当前背包所有道具,确认?";
        // The confirm callback sends the list captured now. Inventory changes made between opening
        // and confirming the dialog are not reflected in the request.
        OfficialModalHelper.ShowConfirm("出售", msg, () =>
        {
            GameLog.D($"[InventoryPanel] 出售当前包 bag={targetBag}(1-based={targetBag + 1}) cnt={expectedItems.Count} reqId={sellRequestId}");
            _ = DORSAREN.Net.ItemStorageOpsClient.SellBagAsync(targetBag, sellRequestId, expectedItems);
        }, null, "确 认", "取 消", 0, null);
    }

    private static void AttachTooltip(Control host, string name, string desc)
    {
        // The tooltip is anchored to the host's global rectangle as it is when the mouse enters.
        host.MouseEntered += () => TooltipManager.Instance?.Show(ItemTooltipFactory.Info(name, desc, null, null), new Rect2(host.GlobalPosition, host.Size));
        host.MouseExited  += () => TooltipManager.Instance?.HideTooltip();
    }
}
