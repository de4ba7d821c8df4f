/*
 * Builds a six-set equipment rack window from the equipment_schemes kit and keeps it in step with
 * the client store. _Ready creates one item cell per set and worn part, plus a soul-area container
 * and a title per set, and wires each set's change button. Refresh repaints the cells, rebuilds
 * the soul areas, retitles empty sets and updates the button states; it runs at start and on every
 * PickupChanged event. Cell clicks go either to the pickup controller or to Execute as swap_slot
 * or withdraw, and change buttons send swap_set through Execute, with _swapInFlight blocking a
 * second swap_set until the first ends.
 */
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// 装备方案：6 套，方案全账号共享。
///
/// 交互（方案格）：
///   左键方案格  → 持物则放入，否则采集方案件（`EquipPickupController`，单手持）
///   右键方案格  → 持物则放下；带 ctrl 与穿戴格互换；否则取出到包裹
///   "更换"按钮  → 整套换装
///
/// Kit: `equipment_schemes`：每套一组部位格 + 命魂区 + "第N套" 标题 + "更换" 按钮。
/// </summary>
public partial class EquipmentRackPanel : DataBoundPanel
{
    public new const int WINDOW_ID = 52;

    private OfficialPanelShell _shell;
    /// <summary>
    /// One entry per rack cell: the painted slot, the kit icon node shown while the cell paints
    /// nothing, and the set and part it stands for; Refresh walks this list.
    /// </summary>
    private readonly List<(OfficialItemSlot Slot, Control Body, int Set, int Part)> _slots = new();
    /// <summary>
    /// Per set, the kit's soul-area container, whose children are discarded and rebuilt on every
    /// Refresh.
    /// </summary>
    private readonly List<(Control View, int Set)> _yupo = new();
    private readonly List<(OfficialRichText Title, int Set)> _titles = new();
    private readonly List<OfficialButton> _changeButtons = new();  // 6× "更换" 按钮
    /// <summary>
    /// True from StartSwapSet until its swap_set request finishes; it disables every change button
    /// and makes OnChangeSetClicked and StartSwapSet return early.
    /// </summary>
    private bool _swapInFlight;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    /// <summary>
    /// Characters and party order are listed because the active character, and so the swap target,
    /// is resolved from them.
    /// </summary>
    protected override StoreField[] DependsOn => new[] { StoreField.EquipmentRacks, StoreField.Characters, StoreField.PartyOrder };

    /// <summary>活跃角色：leader → position1 → active → 首个角色。换装按活跃角色结算；方案本身全账号共享。</summary>
    private static CharacterDto ResolveActiveCharacter()
    {
        var store = ClientStore.Instance;
        // A missing store or an empty character list yields null, which CharacterId turns into 0.
        if (store == null || store.Characters.Count == 0) return null;
        var layout = store.PartyLayout;
        // An id that is not found in Characters falls through to the next choice instead of
        // returning null.
        if (layout?.LeaderCharacterId is long lid && lid > 0)
            if (store.Characters.FirstOrDefault(c => c.Id == lid) is { } lc) return lc;
        if (layout?.Position1CharacterId is long p1 && p1 > 0)
            if (store.Characters.FirstOrDefault(c => c.Id == p1) is { } p1c) return p1c;
        // Characters[0] exists here because an empty list already returned above.
        return store.Characters.FirstOrDefault(c => c.IsActive) ?? store.Characters[0];
    }

    /// <summary>
    /// Re-resolved on every read, so it follows party changes; 0 means no character could be
    /// resolved.
    /// </summary>
    private static long CharacterId => ResolveActiveCharacter()?.Id ?? 0;

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsCloseable = IsDraggable = true;
        base._Ready();
        _shell = OfficialPanelShell.Mount(this, "equipment_schemes");
        // Deferred to idle time; FitAndCenter then sizes the panel to the mounted shell and
        // centers it.
        CallDeferred(nameof(FitAndCenter));

        // Worn parts come from the inventory panel spec: PartId is the rack part sent to the
        // server and SourceSlot selects the kit node names.
        var parts = OfficialProjectSpecs.Panels["inventory"].WornParts;
        const int sets = 6;
        for (var set = 0; set < sets; set++)
        {
            // Fresh copy of the loop variable for the input lambda below, so each cell reports its
            // own set.
            var sc = set;
            var prefix = $"PanelSuitCards.PanelScheme{set}.";
            for (var i = 0; i < parts.Length; i++)
            {
                var partIndex = parts[i].PartId;
                var slotNumber = parts[i].SourceSlot;
                var btn = _shell.Field($"{prefix}ImageBck{slotNumber}");
                var glow = _shell.Field($"{prefix}ImageIcon{slotNumber}");
                // The icon node lies over the cell and must not take the clicks meant for the
                // slot.
                glow.MouseFilter = Control.MouseFilterEnum.Ignore;
                var controlSize = OfficialSkinPresets.Vec(50, 50);
                // Centers the new slot on the kit background node: its position plus half of the
                // size difference.
                var controlPos = btn.Position + (btn.Size - controlSize) * 0.5f;
                var slot = ItemCellRenderer.CreateItemSlot(btn.GetParent<Control>(), $"RackSlot_{set}_{partIndex}",
                    new ItemSlotConfig(Size: 50, TransparentBackdrop: true, Position: controlPos, OnGuiInput: input => OnSlotInput(input, sc, partIndex)));
                // The node itself carries its set and part as metadata.
                slot.SetMeta("equipment_rack_set", set);
                slot.SetMeta("equipment_rack_part", partIndex);
                _slots.Add((slot, glow, set, partIndex));
            }

            var optpt = _shell.Field($"{prefix}RefPanelMinghun");
            foreach (var child in optpt.GetChildren())  // designer-authored body clears; rebuilt in Refresh
            {
                optpt.RemoveChild(child);
                child.QueueFree();
            }
            _yupo.Add((optpt, set));

            // A title is only registered when the kit node is an OfficialRichText; otherwise that
            // set's title is never updated.
            if (_shell.Field($"{prefix}RichLabelTitle") is OfficialRichText title)
            {
                title.FontSize = 16;
                title.SingleLine = true;
                title.BoundHeight = 24f;
                title.VerticalBoundAlign = 1;
                _titles.Add((title, set));
            }

            // "更换" 按钮：套用官服蓝色次级按钮样式，点击后整套换装。
            if (_shell.Field($"{prefix}ButtonChange") is OfficialButton changeBtn)
            {
                OfficialSkinPresets.StylePresetButton(changeBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch, false);
                _changeButtons.Add(changeBtn);
                // Fresh copy of the loop variable so each button sends its own set index.
                var bsc = set;
                changeBtn.Activated += () => OnChangeSetClicked(bsc);
            }
        }

        // 采集态变化时重绘。
        if (EquipPickupController.Instance != null)
            EquipPickupController.Instance.PickupChanged += Refresh;

        // First paint from the current store data.
        Refresh();
        GameLog.I($"[{GetType().Name}] entry=compiled_kit sets={sets} account_shared=true slots=72");
    }

    private void FitAndCenter()
    {
        // Returns early when the deferred call runs without a mounted shell.
        if (_shell == null) return;
        CustomMinimumSize = Size = _shell.Size;
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    /// <summary>
    /// Null when the shared rack holds nothing at that set and part; expects the store and its rack
    /// to exist.
    /// </summary>
    private static EquipmentRackSlotDto Read(int set, int part)
        => ClientStore.Instance.EquipmentRacks.Slots.FirstOrDefault(s => s.SetIndex == set && s.Part == part);

    private static string Name(EquipmentRackSlotDto item)
    {
        // The snapshot's own Name is preferred; a JSON null Name gives an empty string.
        if (item.InstanceData.TryGetProperty("Name", out var value)) return value.GetString() ?? "";
        // 快照不带 Name 时按本地物品表取名。
        return GameData.Instance?.GetItemNameById(item.ItemId) ?? "";
    }

    protected override void Refresh()
    {
        foreach (var (slot, glow, set, part) in _slots)
        {
            var item = Read(set, part);
            // A cell counts as displayed only while it holds an item that the pickup controller is
            // not holding; a missing controller counts as not picked.
            var displayed = item != null && EquipPickupController.Instance?.IsRackSlotPicked(set, part) != true;
            // The kit icon shows through only when the cell paints nothing.
            glow.Visible = !displayed;
            var (bound, locked) = ItemInstanceTooltip.ResolveLockFlags(item?.InstanceData);
            // A shown piece is marked bound when the rack snapshot or its instance data says so,
            // and locked when its instance data says so; an empty or picked-up cell shows neither.
            bool showBound = displayed && (item?.Bound == true || bound);
            bool showLocked = displayed && locked;
            ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                displayed, item == null ? "" : Name(item), "", null, null,
                null, null, 0, part, false, 0, false,
                ItemInstanceTooltip.Source.PanelSuit,
                FooterDesc: "", WornPart: part,
                TooltipInstance: item?.InstanceData,
                Locked: showLocked,
                Uid: item?.Uid ?? 0,
                ItemId: item?.ItemId ?? 0,
                Bound: showBound),
                attachTooltip: true);
        }
        // Picked-up parts are passed as null so the soul area looks empty for them, matching the
        // cells above.
        foreach (var (view, set) in _yupo)
        {
            foreach (var child in view.GetChildren())
            {
                view.RemoveChild(child);
                child.QueueFree();
            }
            // The third callback marks a part bound only from the rack snapshot's Bound flag, and
            // never while that part is picked up.
            var built = InventoryPanel.BuildOfficialYupoBody(
                part => EquipPickupController.Instance?.IsRackSlotPicked(set, part) == true ? null : Read(set, part)?.InstanceData,
                (input, part, _) => OnSlotInput(input, set, part),
                part => EquipPickupController.Instance?.IsRackSlotPicked(set, part) != true && Read(set, part)?.Bound == true);
            view.AddChild(built);
        }

        var racks = ClientStore.Instance?.EquipmentRacks?.Slots;
        foreach (var (title, set) in _titles)
        {
            if (!GodotObject.IsInstanceValid(title)) continue;
            // A set with no rack slot at all is titled as empty in the lighter colour; for example
            // set index 2 reads 第3套(空方案).
            bool isEmpty = racks == null || !racks.Any(s => s.SetIndex == set);
            title.DefaultColorRgb = isEmpty ? 0xF5EED8 : 0xFFFFFF;
            title.SetContent(isEmpty ? $"第{set + 1}套(空方案)" : $"第{set + 1}套");
        }

        UpdateChangeButtonsState();
    }

    /// <summary>6× 更换按钮：换装进行中时禁用，完成/失败后恢复。</summary>
    private void UpdateChangeButtonsState()
    {
        foreach (var btn in _changeButtons)
            if (GodotObject.IsInstanceValid(btn))
                btn.SetDisabledState(_swapInFlight);
    }

    /// <summary>玩家点击方案卡上的"更换"按钮：将该方案整套换到点击时的活跃角色身上。
    /// 方案为空时先弹确认（身上装备会脱下并存入此方案），否则直接换装。</summary>
    private void OnChangeSetClicked(int setIndex)
    {
        // 防连点：换装进行中直接忽略（按钮已显示禁用态）。
        if (_swapInFlight) return;

        // Counts this set's filled parts; a missing store or rack gives 0.
        int rackFilled = (ClientStore.Instance?.EquipmentRacks?.Slots)?.Count(s => s.SetIndex == setIndex) ?? 0;
        var activeChar = ResolveActiveCharacter();
        int wornFilled = activeChar?.EquipmentSlots?.Count ?? 0;
        // Counts worn parts outside EquipmentRackRules.Parts; a wornFilled of 0 skips reading the
        // dictionary.
        int wornSlotsUsed = wornFilled == 0 ? 0 : activeChar.EquipmentSlots.Keys.Count(part => !EquipmentRackRules.Parts.Contains(part));
        // True when the character wears something, every worn part is a rack part and the set is
        // empty: two rack parts worn with an empty set gives true, while one non-rack part worn
        // gives false.
        bool needsStash = wornFilled > 0 && wornSlotsUsed + rackFilled == 0;
        // Captured at click time so StartSwapSet, possibly run later from the dialog, can detect
        // that the active character changed.
        long targetCharId = activeChar?.Id ?? 0;  // 以点击时的当前角色为目标兜底校验
        // 方案为空：先确认再脱下存入并换装；方案有内容：直接执行。
        bool isEmptyScheme = rackFilled == 0;
        // On this path StartSwapSet only runs from the dialog's confirm action; the cancel action
        // is null.
        if (isEmptyScheme || needsStash)
        {
            OfficialModalHelper.ShowConfirm("存入装备方案",
                "该方案当前为空，更换会将当前身上所有装备脱下并存入此方案，确定继续吗？",
                () => StartSwapSet(setIndex, targetCharId, isEmptyScheme), null, "确 定", "取 消");
            return;
        }

        StartSwapSet(setIndex, targetCharId, isEmptyScheme);
    }

    /// <summary>发起一次整套换装（swap_set）。目标角色已切换则取消；
    /// 进行中锁定 _swapInFlight（+ UI 禁用态），完成/失败后在 finally 解锁。</summary>
    private void StartSwapSet(int setIndex, long targetCharId, bool expectedRackEmpty)
    {
        if (_swapInFlight) return;
        // Compares against the character resolved now; a target of 0 skips the check and Execute
        // then falls back to CharacterId.
        if (targetCharId > 0 && CharacterId != targetCharId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "快捷换装", "当前操作角色已切换，请重新确认换装");
            return;
        }
        // Set before the async work starts, so a click during the request is ignored.
        _swapInFlight = true;
        UpdateChangeButtonsState();
        UiAsync.Guard(null, async () =>
        {
            try
            {
                await Execute("swap_set", setIndex, 0, expectedRackEmpty: expectedRackEmpty,
                              characterIdOverride: targetCharId > 0 ? targetCharId : null);
            }
            finally
            {
                _swapInFlight = false;
                // The panel may have been freed while the request ran; the flag above is reset
                // either way.
                if (GodotObject.IsInstanceValid(this)) UpdateChangeButtonsState();
            }
        }, "快捷换装");
    }

    /// <summary>读取活跃角色该部位穿戴件的 uid 与物品 id，供服务端校验。只读。</summary>
    private static void TryLookupActiveWorn(int part, out long? wornUid, out int? wornItemId)
    {
        // Both outputs stay null when there is no active character or nothing is recorded for the
        // part, and the Ctrl-right-click path reads that pair as an empty worn side.
        wornUid = null;
        wornItemId = null;
        var activeChar = ResolveActiveCharacter();
        if (activeChar == null) return;
        if (activeChar.EquipmentSlotUids != null
            && activeChar.EquipmentSlotUids.TryGetValue(part, out var u)) wornUid = u;
        if (activeChar.EquipmentSlots != null
            && activeChar.EquipmentSlots.TryGetValue(part, out var e) && e.ValueKind == JsonValueKind.Object)
        {
            // The item id is tried from ItemId, then item_id, then by looking up Name in the item
            // table; ids of 0 or below are ignored.
            if (e.TryGetProperty("ItemId", out var v) && v.TryGetInt32(out int id) && id > 0)
                wornItemId = id;
            else if (e.TryGetProperty("item_id", out v) && v.TryGetInt32(out id) && id > 0)
                wornItemId = id;
            else if (e.TryGetProperty("Name", out v) && v.ValueKind == JsonValueKind.String && GameData.Instance != null)
            {
                var cfg = GameData.Instance.TryGetItem(v.GetString() ?? "", out var config) ? config : (ItemData?)null;
                if (cfg is { Id: > 0 })
                    wornItemId = cfg.Value.Id;
            }
            // An entry object for the part means the worn side is not empty, so a missing uid
            // becomes 0 and the pair can no longer read as empty.
            wornUid ??= 0;
        }
    }

    /// <summary>方案格鼠标输入：左键放入/采集；右键持物时放下，带 ctrl 与穿戴格互换（swap_slot），否则取出到包裹（withdraw）。</summary>
    private void OnSlotInput(InputEvent input, int set, int part)
    {
        // Only mouse presses act; releases and other input return here without being marked
        // handled.
        if (input is not InputEventMouseButton mb || !mb.Pressed) return;
        var pickup = EquipPickupController.Instance;
        var rackEntry = Read(set, part);
        // 请求附带期望的方案件与穿戴件状态，由服务端校验。
        if (mb.ButtonIndex == MouseButton.Left)
        {
            // While something is held, a left click targets this cell; otherwise a filled cell is
            // picked up and an empty one does nothing.
            if (pickup.Active) pickup.OnTargetRackSlot(set, part);
            else if (rackEntry != null) pickup.PickRack(set, part, Name(rackEntry), rackEntry.Uid, rackEntry.ItemId);
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            if (pickup.Active)
            {
                pickup.Cancel();  // 单手：持物时右键放下
                return;
            }
            if (mb.CtrlPressed)   // 与穿戴格互换
            {
                TryLookupActiveWorn(part, out long? wu, out int? wi);
                // Each side is sent either as empty or with its expected uid and item id.
                bool emptyRackSideNote = rackEntry == null;
                bool emptyWornSideNote = wu == null && wi == null;
                // The task is discarded, so nothing here reacts to its result.
                _ = Execute("swap_slot", set, part, expectedRackUid: rackEntry?.Uid, expectedRackItemId: rackEntry?.ItemId,
                    expectedWornUid: wu, expectedWornItemId: wi,
                    expectedRackEmpty: emptyRackSideNote, expectedWornEmpty: emptyWornSideNote);
            }
            else if (rackEntry != null)
            {
                // A right click without Ctrl on an empty cell sends nothing.
                _ = Execute("withdraw", set, part, expectedRackUid: rackEntry.Uid, expectedRackItemId: rackEntry.ItemId,
                    expectedRackEmpty: false);
            }
        }
        // Every press that reaches here is marked handled, even when it changed nothing; a right
        // click while holding returned earlier.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>发送方案操作。characterIdOverride 非空则以该角色为换装目标，否则按活跃角色；
    /// 方案本身全账号共享，目标仅决定穿脱哪个角色。</summary>
    private static Task<bool> Execute(string operation, int set, int part,
        long? expectedRackUid = null, int? expectedRackItemId = null,
        long? expectedWornUid = null, int? expectedWornItemId = null,
        bool? expectedRackEmpty = null, bool? expectedWornEmpty = null,
        long? characterIdOverride = null)
    {
        // Worn-side expectations go into ExpectedUid and ExpectedItemId, and rack-side ones into
        // their own fields; a CharacterId of 0 is sent when no character resolves.
        return ServiceLocator.Get<IEquipmentRackService>().ExecuteAsync(new EquipmentRackRequestDto
        {
            Operation = operation,
            CharacterId = characterIdOverride ?? CharacterId,
            SetIndex = set, Part = part,
            ExpectedUid = expectedWornUid, ExpectedItemId = expectedWornItemId,
            ExpectedWornEmpty = expectedWornEmpty,
            ExpectedRackUid = expectedRackUid,
            ExpectedRackItemId = expectedRackItemId,
            ExpectedRackEmpty = expectedRackEmpty,
        });
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Sends a request with every field left at its default and does not await it.
        ServiceLocator.Get<IEquipmentRackService>().ExecuteAsync(new EquipmentRackRequestDto());
    }

    public override void _ExitTree()
    {
        // Unsubscribing here stops the controller from calling Refresh on this panel after it
        // leaves the tree.
        if (EquipPickupController.Instance != null)
            EquipPickupController.Instance.PickupChanged -= Refresh;
        _shell?.Dispose();
        base._ExitTree();
    }
}
