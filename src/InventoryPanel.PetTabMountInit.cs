/*
 * Builds and refreshes the inventory panel's wallet fields, pet subpage and mount subpage. On the
 * pet side, the selected index into _petData drives the list captions, the HP/MP fields, four
 * equipment overlay slots and the model preview. Selecting a row, a completed reload and a local
 * equip change all update the cached index, id or pet, then rerun those refreshes. The mount side
 * starts at InitOfficialMountSubpageHorizontal, which resets mount state and calls helpers that
 * look up scene nodes by name, add preview, icon and hit-test layers, and wire mouse and button
 * events. A node that is not found is skipped, not treated as an error.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DORSAREN.Net;

/// <summary>
/// 背包窗口 - 物品/装备/宠物/坐骑/特殊道具。
/// </summary>
public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>
    /// Fills the three read-only currency fields from the client store's wallet, and does nothing
    /// until _officialHost exists.
    /// </summary>
    private void RefreshOfficialWallet()
    {
        if (_officialHost == null) return;

        // A missing store instance and a missing wallet both leave w null. Each amount then falls
        // back to 0, and hasWallet=false blanks the fields instead of showing zero.
        var w = DORSAREN.Autoload.ClientStore.Instance?.Wallet;
        long silver = w?.Silver ?? 0;
        long xianyu = w?.Xianyu ?? 0;
        long hunyu = w?.HunYu ?? 0;

        // Each field is looked up and skipped on its own, so a layout without one row still
        // updates the other two.
        var silverInput = _officialHost.Field<OfficialInput>("PanelResources/PanelResourceRow0/EditResource0");
        if (silverInput != null)
            ApplyOfficialCurrencyInput(silverInput, silver, w != null);

        var xianyuInput = _officialHost.Field<OfficialInput>("PanelResources/PanelResourceRow1/EditResource1");
        if (xianyuInput != null)
            ApplyOfficialCurrencyInput(xianyuInput, xianyu, w != null);

        var hunyuInput = _officialHost.Field<OfficialInput>("PanelResources/PanelResourceRow2/EditResource2");
        if (hunyuInput != null)
            ApplyOfficialCurrencyInput(hunyuInput, hunyu, w != null);
    }

    /// <summary>
    /// Reapplies the fixed read-only styling on every call before setting text. With a wallet, the
    /// colour comes from ResolveMoneyColorRgb and the text from MoneyText. Without one, a fixed
    /// colour and empty text are used. RefreshVisual runs last so all the property changes show
    /// together.
    /// </summary>
    private static void ApplyOfficialCurrencyInput(OfficialInput input, long amount, bool hasWallet)
    {
        input.IsReadOnly = true;
        input.FontSize = 16;
        input.TextOffset =OfficialSkinPresets.Vec(6, 0);
        input.TextColorRgb = hasWallet ? OfficialSkinPresets.ResolveMoneyColorRgb(amount, true) : 0x121423;
        input.EdgeLen = 0;
        input.SetText(hasWallet ? ClassicColorRules.MoneyText(amount) : string.Empty);
        input.RefreshVisual();
    }

    /// <summary>原客户端 NameColor：当前角色正在使用的宠物为淡绿 #6DF33A。</summary>
    private int ResolveOfficialPetRowColorRgb(int index)
    {
        // An out-of-range index gets the same 0 as an inactive pet, so callers can pass any row
        // index.
        if (index < 0 || index >= _petData.Count)
            return 0;
        long cur = CurCharId();
        var pet = _petData[index];
        // Highlighted only when ActiveByCharacterId has a value equal to the current character id.
        // A pet active on a different character, or on none, returns 0.
        return pet.ActiveByCharacterId.HasValue && pet.ActiveByCharacterId.Value == cur
            ? 0x6DF33A
            : 0;
    }

    /// <summary>
    /// Builds one caption per pet as name plus level, e.g. a level 35 pet shows "Name(35级)". If the
    /// captions match the scroll's current ones, only the selection and row visuals are updated.
    /// Otherwise the virtual rows are rebuilt.
    /// </summary>
    private void RefreshOfficialPetList()
    {
        if (_officialPetScroll == null) return;
        var names = new string[_petData.Count];
        for (int i = 0; i < _petData.Count; i++)
        {
            var p = _petData[i];
            names[i] = $"{p.Name}({p.Level}级)";
        }
        // An out-of-range selection, including the -1 state or an empty list, is passed as -1.
        int sel = _petSelectedIdx >= 0 && _petSelectedIdx < _petData.Count ? _petSelectedIdx : -1;
        // SequenceEqual compares in order, so a reorder, rename or level change forces the full
        // rebuild below.
        if (_officialPetScroll.VirtualRowCaptions != null
            && _officialPetScroll.VirtualRowCaptions.SequenceEqual(names))
        {
            _officialPetScroll.SetSelectedIndex(sel);
            _officialPetScroll.RefreshVirtualRows();
            return;
        }
        // Full rebuild: captions, row frame set and the clamped selection go in together.
        _officialPetScroll.SetVirtualOptions(
            names,
            OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"), sel);
    }

    /// <summary>
    /// Shows HP and MP of the selected pet as "current/max", e.g. CurrentHp 120 and MaxHp 300 give
    /// "120/300". Both fields are cleared when there is no valid selection.
    /// </summary>
    private void RefreshOfficialPetVitals()
    {
        if (_petSubpage == null) return;
        var pet = _petData.Count > 0 && _petSelectedIdx >= 0 && _petSelectedIdx < _petData.Count
            ? _petData[_petSelectedIdx] : null;
        var hp = _petSubpage.GetNodeOrNull<OfficialInput>("EditHP");
        if (hp != null)
        {
            hp.IsReadOnly = true;
            hp.FontSize = 16;
            hp.TextOffset = OfficialSkinPresets.Vec(6, 0);
            hp.TextColorRgb = 0x121423;
            hp.EdgeLen = 0;
            hp.SetText(pet == null ? "" : $"{pet.CurrentHp}/{pet.MaxHp}");
            hp.RefreshVisual();
        }
        var mp = _petSubpage.GetNodeOrNull<OfficialInput>("EditMP");
        if (mp != null)
        {
            mp.IsReadOnly = true;
            mp.FontSize = 16;
            mp.TextOffset =OfficialSkinPresets.Vec(6, 0);
            mp.TextColorRgb = 0x121423;
            mp.EdgeLen = 0;
            mp.SetText(pet == null ? "" : $"{pet.CurrentMp}/{pet.MaxMp}");
            mp.RefreshVisual();
        }
    }

    /// <summary>
    /// Removes the previous overlays before building new ones. RemoveChild detaches each one at
    /// once, while QueueFree only frees it later, so old and new slots never overlap in the same
    /// frame. Freed instances are skipped.
    /// </summary>
    private void RefreshOfficialPetEquipSlots()
    {
        if (_petSubpage == null) return;
        foreach (var c in _officialPetEquipOverlays)
        {
            if (GodotObject.IsInstanceValid(c))
            {
                c.GetParent()?.RemoveChild(c);
                c.QueueFree();
            }
        }
        _officialPetEquipOverlays.Clear();

        // Both stay null when there is no valid selection or parsing fails, and every slot is then
        // drawn empty.
        JsonObject slotsJson = null;
        JsonObject itemsJson = null;
        if (_petData.Count > 0 && _petSelectedIdx >= 0 && _petSelectedIdx < _petData.Count)
        {
            var pet = _petData[_petSelectedIdx];
            // Null or empty JSON is replaced with "{}", so an unequipped pet parses to an empty
            // object instead of throwing.
            string sj = string.IsNullOrEmpty(pet.EquipSlotsJson) ? "{}" : pet.EquipSlotsJson;
            string ij = string.IsNullOrEmpty(pet.EquipItemsJson) ? "{}" : pet.EquipItemsJson;
            // If either string is malformed, both objects are reset to null, even if the first one
            // parsed.
            try
            {
                // The "as JsonObject" cast turns a valid array or scalar into null.
                slotsJson = JsonNode.Parse(sj) as JsonObject;
                itemsJson = JsonNode.Parse(ij) as JsonObject;
            }
            catch { slotsJson = null; itemsJson = null; }
        }

        // 官服：ImageBck1-4 为宠物装备格背景，ImageIconN 为空槽占位。
        for (int i = 0; i < 4; i++)
        {
            // Slot backgrounds are named from 1, so loop index i maps to node i+1. A missing
            // background skips that slot entirely.
            var bck = _petSubpage.GetNodeOrNull<Control>($"ImageBck{i + 1}");
            if (bck == null) continue;
            bck.MouseFilter = Control.MouseFilterEnum.Pass;

            string itemName = null;
            string jsonData = null;
            if (slotsJson != null)
            {
                // Slot keys are the 1-based strings "1" to "4". Each value is an item instance id,
                // which is then looked up in itemsJson by its string form.
                string slotKey = (i + 1).ToString();
                if (slotsJson.TryGetPropertyValue(slotKey, out var iidNode) && iidNode != null)
                {
                    long iid = iidNode.GetValue<long>();
                    // Example: slots {"2":901} and items {"901":{"Name":…}} give slot index 1 the
                    // name and the full item JSON. If no item entry exists but the id is positive,
                    // only a name is looked up from GameData, with the id cast to int, and
                    // jsonData stays null.
                    if (itemsJson?[iid.ToString()] is JsonNode itemObj)
                    {
                        itemName = itemObj["Name"]?.GetValue<string>();
                        jsonData = itemObj.ToJsonString();
                    }
                    else if (iid > 0)
                    {
                        itemName = GameData.Instance?.GetItemNameById((int)iid);
                    }
                }
            }

            // The empty-slot placeholder is shown only when no item name was resolved.
            var watermark = _petSubpage.GetNodeOrNull<CanvasItem>($"ImageIcon{i + 1}");
            if (watermark != null)
                watermark.Visible = string.IsNullOrEmpty(itemName);

            // The new slot fills its background at the background's current size. MouseFilter Pass
            // lets input also reach the background.
            var slot = MakePetEquipSlotV2(i, itemName, jsonData, fillParent: true);
            slot.Position = Vector2.Zero;
            slot.Size = bck.Size;
            slot.MouseFilter = Control.MouseFilterEnum.Pass;
            bck.AddChild(slot);
            _officialPetEquipOverlays.Add(slot);
            // _petEquipSlots is overwritten per index, so it always refers to the overlays built
            // in this pass.
            _petEquipSlots[i] = slot;
        }
    }

    /// <summary>召唤兽装备格：有装备时按名称与实例数据绘制，空格悬浮提示部位。</summary>
    private OfficialItemSlot MakePetEquipSlotV2(int index, string itemName, string jsonData, bool fillParent = false)
    {
        // Parses the item instance JSON once. Clone is needed because the JsonDocument is disposed
        // at the end of the using, which would invalidate RootElement. Malformed JSON just leaves
        // inst null.
        var slot = ItemCellRenderer.CreateItemSlot(null, $"PetEquipSlot_{index}", new ItemSlotConfig(50, fillParent));
        JsonElement? inst = null;
        if (!string.IsNullOrEmpty(jsonData))
        {
            try { using var doc = JsonDocument.Parse(jsonData); inst = doc.RootElement.Clone(); }
            catch (JsonException) { inst = null; }
        }
        // index must be within PET_SLOT_NAMES, and within PET_SLOT_SIL_PART in the non-fill case.
        string partName = PET_SLOT_NAMES[index];
        // An empty slot gets a tooltip with the part name and the not-worn text. Its WornPart is 0
        // when filling the parent, otherwise the silhouette part for that index. A filled slot
        // carries the name, the quality resolved from inst (possibly null) and the instance for
        // its template tooltip.
        ItemCellRenderer.PaintOfficialSlot(slot, string.IsNullOrEmpty(itemName)
            ? new ItemCellInfo(Slot: index, WornPart: fillParent ? 0 : PET_SLOT_SIL_PART[index],
                CustomTooltipFactory: () => ItemTooltipFactory.Info(partName, "(未穿戴)"))
            : new ItemCellInfo(Filled: true, Name: itemName, QualityText: ItemBadgeKit.ResolveQuality(inst), Slot: index,
                TooltipSource: ItemInstanceTooltip.Source.Template, TooltipInstance: inst));
        return slot;
    }

    private void OnPetRowSelected(int index)
    {
        // Out-of-range clicks are ignored. Both the index and the pet id are stored, and the id
        // lets a later reload find the same pet after the list order changes.
        if (index < 0 || index >= _petData.Count) return;
        _petSelectedIdx = index;
        _selectedPetId = _petData[index].Id;
        RefreshOfficialPetList();
        RefreshOfficialPetVitals();
        RefreshOfficialPetEquipSlots();
        RefreshPetModel();
    }

    /// <summary>照片框里的召唤兽模型：按选中宠物的造型、进阶、变异与外观加载；无宠物时隐藏。</summary>
    private void RefreshPetModel()
    {
        // No preview, or a freed one, means nothing to update. No valid selection hides it.
        if (_petModelPreview == null || !GodotObject.IsInstanceValid(_petModelPreview)) return;
        if (_petSelectedIdx < 0 || _petSelectedIdx >= _petData.Count)
        {
            _petModelPreview.Visible = false;
            return;
        }
        var pet = _petData[_petSelectedIdx];
        // A blank or whitespace Model falls back to Kind.
        string model = string.IsNullOrWhiteSpace(pet.Model) ? pet.Kind : pet.Model;
        _petModelPreview.Visible = true;
        // AuthCode is passed only for mutated pets, and null otherwise.
        _petModelPreview.Load(model, pet.IsAdvanced, pet.IsMutated, pet.IsMutated ? pet.AuthCode : null,
            pet.VariantColorIndex, pet.MengyingThemeId, pet.ChildJinyiShapeId, pet.HasAccessory, pet.AccessoryColorIndex);
    }

    /// <summary>拉取当前角色携带的召唤兽并重绘召唤兽页；较新的加载或失败时保留旧列表。</summary>
    private async Task LoadPetTabDataAsync()
    {
        // The version is bumped before any early return or await, so every newer call, including
        // one with no character, invalidates older pending loads. Example: call A takes version 5,
        // call B takes 6, and when A's reply arrives 5≠6 so it is dropped.
        long ver = ++_petTabLoadVersion;
        long charId = CurCharId();
        if (charId <= 0) return;
        var (ok, pets) = await PetOpsClient.TryListPetsAsync(charId);
        // Also drops the result if the panel was freed during the await. A failed fetch keeps the
        // previous list and snapshot.
        if (ver != _petTabLoadVersion || !GodotObject.IsInstanceValid(this) || !ok) return;
        _petData = pets;
        _hasPetTabSnapshot = true;
        _lastPetRefreshCharId = charId;
        // Reselects by id. If the pet is gone, it falls back to index 0. With an empty list, index
        // 0 is out of range, so the id becomes 0 and every refresh shows the empty state.
        int idx = _petData.FindIndex(p => p.Id == _selectedPetId);
        _petSelectedIdx = idx >= 0 ? idx : 0;
        _selectedPetId = _petSelectedIdx < _petData.Count ? _petData[_petSelectedIdx].Id : 0;
        RefreshOfficialPetList();
        RefreshOfficialPetVitals();
        RefreshOfficialPetEquipSlots();
        RefreshPetModel();
    }

    /// <summary>同一会话同一召唤兽只接受更新的背包快照版本；无版本号时总是接受。</summary>
    private static bool ShouldApplyPetEquipSnapshot(long? accountId, string? sessionToken, long petId, long? snapshotVersion)
    {
        // Snapshots with no version are always accepted and not recorded. Otherwise the last
        // applied version is kept per (account, session, pet) in a static map shared by all panel
        // instances. Example: with 7 recorded, version 7 returns false, while version 8 returns
        // true and records 8.
        if (!snapshotVersion.HasValue) return true;
        var key = (accountId, sessionToken, petId);
        if (_petEquipAppliedVer.TryGetValue(key, out long applied) && applied >= snapshotVersion.Value) return false;
        _petEquipAppliedVer[key] = snapshotVersion.Value;
        return true;
    }

    /// <summary>穿戴结果立即写回本地宠物缓存，选中该宠时重绘装备格与模型。</summary>
    private void ApplyPetEquipChangeImmediate(long petId, string equipSlotsJson, string equipItemsJson, string equipUidRefsJson,
        bool hasAccessory, int accessoryColorIndex)
    {
        // Pets not in the local cache are ignored. The cached object is edited in place, so the
        // list and any later selection see the new equipment.
        var pet = _petData.FirstOrDefault(p => p.Id == petId);
        if (pet == null) return;
        pet.EquipSlotsJson = equipSlotsJson;
        pet.EquipItemsJson = equipItemsJson;
        pet.HasAccessory = hasAccessory;
        pet.AccessoryColorIndex = accessoryColorIndex;
        // Only the selected pet is redrawn. Other pets show the change the next time they are
        // selected.
        if (petId != _selectedPetId) return;
        RefreshOfficialPetEquipSlots();
        RefreshPetModel();
    }

    private void InitOfficialMountSubpageHorizontal(Control page)
    {
        // Clears the preview signature, list rows and empty-list label so a repeated init starts
        // from clean mount state.
        _mountPage = page;
        _mountPreviewSig = "";
        _mountListRows.Clear();
        _mountListEmptyRt = null;
        var lockPanel = page.GetNodeOrNull<CanvasItem>("PanelLock");
        if (lockPanel != null)
            lockPanel.Visible = false;
        var done4 = page.GetNodeOrNull<CanvasItem>("ImageDone4");
        if (done4 != null)
            done4.Visible = true;
        var barBg = page.GetNodeOrNull<CanvasItem>("ImageBarBg");
        if (barBg != null)
            barBg.Visible = true;
        var scrollBar = page.GetNodeOrNull<OfficialScrollBar>("VScrollSingleBar");
        if (scrollBar != null)
        {
            scrollBar.Visible = true;
            // The scroll bar found here is passed to InitMountListScroll so the list can bind to
            // it.
            OfficialModalHelper.ConfigureVerticalScrollBar(scrollBar, 302, 146, 136, 14);
        }

        // Event binding runs last, after every helper has created the controls the handlers use.
        InitMountPhotoPreview(page);
        InitMountOrnamentSlot(page);
        InitMountRiderStoneSlot(page);
        InitMountListScroll(page, scrollBar);
        InitMountActionControls(page);
        InitXiangruiControls(page);
        BindMountSubpageEvents(page);
    }

    private void InitMountPhotoPreview(Control page)
    {
        // Without the photo frame, neither the preview nor its click layer is created.
        _mountPhoto = page.GetNodeOrNull<Control>("ImagePhoto");
        if (_mountPhoto == null) return;
        _mountPhoto.Visible = true;
        _mountPhoto.ClipContents = false;

        // Starts hidden and is sized once from the frame's size at init time, rounded to whole
        // pixels.
        _mountModelPreview = new PetModelPreview
        {
            Name = "MountModelPreview",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ClickToCycleAction = false,
            Visible = false,
        };
        _mountModelPreview.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _mountModelPreview.Init(Mathf.RoundToInt(_mountPhoto.Size.X), Mathf.RoundToInt(_mountPhoto.Size.Y));
        _mountPhoto.AddChild(_mountModelPreview);

        // Added after the preview so it is the later child and sits on top of it. Left presses
        // rotate the model only while it is visible, but the event is consumed either way.
        var photoHit = ClassicPanelTemplate.MakeOverlayLayer();
        photoHit.Name = "MountPhotoHit";
        photoHit.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(photoHit, 0, 0, _mountPhoto.Size.X, _mountPhoto.Size.Y);
        photoHit.GuiInput += (ev) =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                if (_mountModelPreview != null && _mountModelPreview.Visible)
                    _mountModelPreview.RotateDirection(1);
                photoHit.AcceptEvent();
            }
        };
        BindDynamicTooltip(photoHit, BuildMountPhotoTooltip);
        _mountPhoto.AddChild(photoHit);
    }

    private void InitMountOrnamentSlot(Control page)
    {
        _mountOrnamentBck = page.GetNodeOrNull<Control>("ImageBck1");
        _mountOrnamentWatermark = page.GetNodeOrNull<CanvasItem>("ImageIcon1");
        // The placeholder ignores the mouse so clicks fall through to the hit layer added below.
        if (_mountOrnamentWatermark is Control wmCtl)
            wmCtl.MouseFilter = Control.MouseFilterEnum.Ignore;

        if (_mountOrnamentBck == null) return;
        _mountOrnamentBck.Visible = true;

        // The icon is inset 2px on each side with a 32px minimum. Example: a 40×40 background
        // gives 36×36, while a 30×30 one still gives 32×32.
        float iconPad = 2f;
        float iconW = Mathf.Max(32f, _mountOrnamentBck.Size.X - iconPad * 2f);
        float iconH = Mathf.Max(32f, _mountOrnamentBck.Size.Y - iconPad * 2f);
        _mountOrnamentIcon = ClassicImage.Of(null, keepAspect: true);
        _mountOrnamentIcon.Name = "OrnamentSlotIcon";
        _mountOrnamentIcon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _mountOrnamentIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _mountOrnamentIcon.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        _mountOrnamentIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
        _mountOrnamentIcon.Visible = false;
        OfficialSkinPresets.ApplyBox(_mountOrnamentIcon, iconPad, iconPad, iconW, iconH);
        _mountOrnamentBck.AddChild(_mountOrnamentIcon);

        var ornHit = ClassicPanelTemplate.MakeOverlayLayer();
        ornHit.Name = "MountOrnamentHit";
        ornHit.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(ornHit, 0, 0, _mountOrnamentBck.Size.X, _mountOrnamentBck.Size.Y);
        // A left or right press unequips only when the selected mount has a positive
        // OrnamentItemId. Otherwise the event is not accepted and keeps propagating. The unequip
        // task is started without awaiting.
        ornHit.GuiInput += (ev) =>
        {
            if (ev is not InputEventMouseButton mb || !mb.Pressed)
                return;
            if (mb.ButtonIndex != MouseButton.Right && mb.ButtonIndex != MouseButton.Left)
                return;
            var mount = CurrentSelectedMount();
            if (mount?.OrnamentItemId is int oid && oid > 0)
            {
                ornHit.AcceptEvent();
                _ = OnUnequipSelectedOrnamentAsync(mount);
            }
        };
        BindDynamicTooltip(ornHit, BuildOrnamentSlotTooltip);
        _mountOrnamentBck.AddChild(ornHit);
    }

    private void InitMountRiderStoneSlot(Control page)
    {
        // Everything below, including both hit layers and the op button, depends on this panel
        // existing.
        _mountRiderPanel = page.GetNodeOrNull<Control>("PanelRiderStone");
        if (_mountRiderPanel == null)
            return;
        _mountRiderPanel.Visible = true;

        var frame = _mountRiderPanel.GetNodeOrNull<CanvasItem>("ImageIconMask");
        if (frame != null)
            frame.Visible = false;
        var openRich = _mountRiderPanel.GetNodeOrNull<CanvasItem>("RichLabelOpen");
        if (openRich != null)
            openRich.Visible = false;

        _mountRiderHover = _mountRiderPanel.GetNodeOrNull<CanvasItem>("ImageHover");
        if (_mountRiderHover != null)
            _mountRiderHover.Visible = false;

        _mountRiderNameBg = _mountRiderPanel.GetNodeOrNull<CanvasItem>("ImageNameBg");
        _mountRiderNameRt = _mountRiderPanel.GetNodeOrNull<OfficialRichText>("RichLabelName");
        if (_mountRiderNameRt != null && _mountRiderNameBg is Control nameBgCtl)
        {
            // The name text is shifted down 2px and kept at least 18px tall. Example: a 24px-high
            // name background gives a 22px box starting 2px lower.
            float nd = 2f;
            OfficialSkinPresets.ApplyBox(_mountRiderNameRt, nameBgCtl.Position.X, nameBgCtl.Position.Y + nd,
                nameBgCtl.Size.X, Mathf.Max(16f + nd, nameBgCtl.Size.Y - nd));
            _mountRiderNameRt.FontSize = 16;
            _mountRiderNameRt.SingleLine = true;
            _mountRiderNameRt.AlignMode = 1;
            _mountRiderNameRt.DefaultColorRgb = 0xFFFFFF;
            _mountRiderNameRt.EdgeColorRgb = 0x1A120B;
            _mountRiderNameRt.EdgeLen = 1;
            _mountRiderNameRt.BoundHeight = nameBgCtl.Size.Y - nd;
            _mountRiderNameRt.VerticalBoundAlign = 1;
        }

        _mountRiderHintRt = _mountRiderPanel.GetNodeOrNull<OfficialRichText>("RichLabelHint");
        if (_mountRiderHintRt != null)
        {
            _mountRiderHintRt.FontSize = 16;
            _mountRiderHintRt.DefaultColorRgb = 0xF5EED8;
            _mountRiderHintRt.EdgeColorRgb = 0x1A120B;
            _mountRiderHintRt.EdgeLen = 1;
            _mountRiderHintRt.SingleLine = true;
        }

        var iconBg = _mountRiderPanel.GetNodeOrNull<Control>("ImageIconBg");
        _mountRiderIconBox = _mountRiderPanel.GetNodeOrNull<Control>("ImageIcon");
        // Only an OfficialNineSlice gets its frames cleared, an inset of 2px inside ImageIconBg
        // (minimum 32px) and a full-rect child texture for the stone icon.
        if (_mountRiderIconBox is OfficialNineSlice iconBox)
        {
            iconBox.FramePaths = Array.Empty<string>();
            if (iconBg != null)
            {
                float innerPad = 2f;
                OfficialSkinPresets.ApplyBox(iconBox,
                    iconBg.Position.X + innerPad,
                    iconBg.Position.Y + innerPad,
                    Mathf.Max(32f, iconBg.Size.X - innerPad * 2f),
                    Mathf.Max(32f, iconBg.Size.Y - innerPad * 2f));
            }

            _mountRiderIconTex = ClassicImage.Of(null, keepAspect: true);
            _mountRiderIconTex.Name = "RiderStoneDynamicIcon";
            _mountRiderIconTex.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            _mountRiderIconTex.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            _mountRiderIconTex.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            _mountRiderIconTex.MouseFilter = Control.MouseFilterEnum.Ignore;
            _mountRiderIconTex.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            iconBox.AddChild(_mountRiderIconTex);
        }

        if (iconBg != null)
        {
            // On enter, shows the hover image and builds a fresh tooltip anchored to this layer's
            // rectangle. On exit, hides both. Pass keeps clicks reaching the controls beneath.
            var iconHit = ClassicPanelTemplate.MakeOverlayLayer();
            iconHit.Name = "RiderStoneIconHit";
            iconHit.MouseFilter = Control.MouseFilterEnum.Pass;
            OfficialSkinPresets.ApplyBox(iconHit, iconBg.Position.X, iconBg.Position.Y,
                iconBg.Size.X, iconBg.Size.Y);
            iconHit.MouseEntered += () =>
            {
                if (_mountRiderHover != null)
                    _mountRiderHover.Visible = true;
                var tip = BuildRiderStoneTooltip();
                TooltipManager.Instance?.Show(tip, new Rect2(iconHit.GlobalPosition, iconHit.Size));
            };
            iconHit.MouseExited += () =>
            {
                if (_mountRiderHover != null)
                    _mountRiderHover.Visible = false;
                TooltipManager.Instance?.HideTooltip();
            };
            _mountRiderPanel.AddChild(iconHit);
        }

        if (_mountRiderNameBg is Control nameBg2)
        {
            // The name area gets its tooltip through BindDynamicTooltip instead of the manual
            // enter/exit pair used for the icon.
            var hintHit = ClassicPanelTemplate.MakeOverlayLayer();
            hintHit.Name = "RiderStoneHintHit";
            hintHit.MouseFilter = Control.MouseFilterEnum.Pass;
            OfficialSkinPresets.ApplyBox(hintHit, nameBg2.Position.X, nameBg2.Position.Y,
                nameBg2.Size.X, nameBg2.Size.Y);
            BindDynamicTooltip(hintHit, BuildRiderStoneTooltip);
            _mountRiderPanel.AddChild(hintHit);
        }

        _mountRiderOpBtn = _mountRiderPanel.GetNodeOrNull<OfficialButton>("ButtonOp");
        if (_mountRiderOpBtn != null)
        {
            OfficialSkinPresets.StylePresetButton(_mountRiderOpBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch);
            _mountRiderOpBtn.RefreshFont();
            // The async handler is started without awaiting.
            _mountRiderOpBtn.Activated += () => _ = OnRiderStoneOpClickedAsync();
        }
    }

    private void InitMountListScroll(Control page, OfficialScrollBar scrollBar)
    {
        _mountListScroll = page.GetNodeOrNull<OfficialScrollList>("ScrollPanelRide");
        if (_mountListScroll == null)
            return;
        _mountListScroll.Visible = true;
        // Binding is skipped when the page has no scroll bar.
        if (scrollBar != null)
            _mountListScroll.BindScrollBar(scrollBar);
        // The row scene is loaded only when a template path is set. Otherwise _mountListRowScene
        // keeps its previous value.
        if (!string.IsNullOrEmpty(_mountListScroll.RowTemplateScenePath))
            _mountListRowScene = ResourceLoader.Load<PackedScene>(_mountListScroll.RowTemplateScenePath);
    }

    private void InitMountActionControls(Control page)
    {
        // 坐骑面板操作按钮
        _mountRideBtn = page.GetNodeOrNull<OfficialButton>("ButtonRide");
        if (_mountRideBtn != null)
        {
            OfficialSkinPresets.StylePresetButton(_mountRideBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch);
            _mountRideBtn.RefreshFont();
            _mountRideBtn.Activated += () => _ = OnMountRideClickedAsync();
        }

        _mountAttrBtn = page.GetNodeOrNull<OfficialButton>("ButtonAttrb");
        if (_mountAttrBtn != null)
        {
            OfficialSkinPresets.StylePresetButton(_mountAttrBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch);
            _mountAttrBtn.RefreshFont();
            _mountAttrBtn.Activated += OnMountDetailClicked;
        }

        _mountFavorInput = page.GetNodeOrNull<OfficialInput>("EditFavor");
        // The returned label, not the input, is what later updates write the value into.
        _mountFavorValRt = ConfigureMountStatInput(_mountFavorInput);

        _mountFullInput = page.GetNodeOrNull<OfficialInput>("EditFull");
        _mountFullValRt = ConfigureMountStatInput(_mountFullInput);

        // Train and eat share one handler, distinguished by isSatiety.
        _mountTrainBtn = page.GetNodeOrNull<OfficialButton>("ButtonTrain");
        if (_mountTrainBtn != null)
        {
            OfficialSkinPresets.StylePresetButton(_mountTrainBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch);
            _mountTrainBtn.RefreshFont();
            _mountTrainBtn.Activated += () => OnMountFeedButtonClicked(isSatiety: false);
        }

        _mountEatBtn = page.GetNodeOrNull<OfficialButton>("ButtonEat");
        if (_mountEatBtn != null)
        {
            OfficialSkinPresets.StylePresetButton(_mountEatBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch);
            _mountEatBtn.RefreshFont();
            _mountEatBtn.Activated += () => OnMountFeedButtonClicked(isSatiety: true);
        }
    }

    /// <summary>
    /// Returns null for a missing input so callers store a null label. Otherwise it hides the inner
    /// line editor and overlays a centered single-line rich text child, sized to the input at call
    /// time and showing "-" until a value is set.
    /// </summary>
    private static OfficialRichText ConfigureMountStatInput(OfficialInput input)
    {
        if (input == null) return null;
        input.IsReadOnly = true;
        input.Editable = false;
        input.HorizonCenter = true;
        input.TextOffset = Vector2.Zero;
        input.TextColorRgb = 0x121423;
        input.EdgeLen = 0;
        input.RefreshVisual();
        input.SetText("");
        if (input.SingleLineEditor != null)
            input.SingleLineEditor.Visible = false;

        // 置中裸字渲染（忠诚/饱食）。
        var rt = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
            input, "CenteredVal",
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        OfficialSkinPresets.ApplyBox(rt, 0, 0, input.Size.X, input.Size.Y);
        rt.SingleLine = true;
        rt.AlignMode = 1;
        rt.BoundHeight = input.Size.Y;
        rt.VerticalBoundAlign = 1;
        rt.FontSize = 16;
        rt.DefaultColorRgb = 0x121423;
        rt.EdgeLen = 0;
        rt.Interactive = false;
        rt.MouseFilter = Control.MouseFilterEnum.Ignore;
        rt.SetContent("-");
        return rt;
    }
}
