/*
 * Gathers the mount detail panel's sub-dialog support in one place: it opens deferred feed or dye
 * dialogs, centres sub-dialogs and attaches hover tooltips. It scans the client inventory snapshot
 * for feeding and rank-cultivation items. It also builds the mount skill dialog on first use. Each
 * inventory scan reads ClientStore's inventory, keeps only unlocked stacks with a positive count,
 * and orders them by page and then by slot. The skill dialog's controls are kept in fields and
 * slot arrays so that RenderSkillDialog and the click handlers can refresh them each time the
 * dialog is shown.
 */
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using static DORSAREN.UI.OfficialKit.OfficialSkinPresets;
using NetClient = DORSAREN.Net.MountNetClient;

/// <summary>
/// 坐骑详情面板: 子弹窗定位 / 喂养与位阶培养的背包扫描 / 统御技能子弹窗
/// (5 分系 Tab、8 格技能矩阵、下方详情区、消耗银两重置技能、查看统驭)。
/// </summary>
public partial class MountDetailPanel : DataBoundPanel
{
    /// <summary>
    /// Runs a queued open request only once the UI is built and a mount is selected. If either is
    /// missing, the request stays pending and a later call can run it.
    /// </summary>
    private void TryFlushPendingOpenMode()
    {
        if (_pendingOpenMode == PendingOpenMode.None || !_uiBuilt)
        {
            return;
        }
        if (CurrentMount() == null)
        {
            return;
        }
        // The mode is copied and cleared before dispatch, so the request runs exactly once even if
        // the opened dialog calls back into this method.
        var mode = _pendingOpenMode;
        _pendingOpenMode = PendingOpenMode.None;
        switch (mode)
        {
            case PendingOpenMode.FeedGoodwill:
                OpenFeedSubDialog(false);
                break;
            case PendingOpenMode.FeedSatiety:
                OpenFeedSubDialog(true);
                break;
            case PendingOpenMode.Dye:
                OpenDyeSubDialog();
                break;
        }
    }

    // ---------- 公共 helpers ----------

    /// <summary>子弹窗在主窗 (406 x 556) 区域内居中显示并置顶。</summary>
    private void ShowCenteredSubDialog(OfficialDialog dlg)
    {
        if (dlg == null) return;
        // Centres the dialog in the main window's area and rounds to whole pixels. For example, if
        // MainW is 406 and the dialog is 300x400, left = round(53) = 53 and top = round(78) = 78.
        // The height is fixed at 556 rather than read from a field.
        float left = Mathf.Round((MainW - dlg.Size.X) * 0.5f);
        float top = Mathf.Round((556f - dlg.Size.Y) * 0.5f);
        dlg.Position = Vec(left, top);
        dlg.Show();
        // MoveToFront makes the dialog the last sibling so it draws above the other children.
        dlg.MoveToFront();
    }

    /// <summary>关掉所有子对话框 (技能 + 其他子弹窗)。</summary>
    private void CloseAllChildDialogs()
    {
        HideSkillDialog();
        HideAllSubDialogs();
    }

    /// <summary>
    /// The provider runs on every mouse-enter, so the tooltip reflects the current state rather
    /// than the state at bind time. When both title and body are empty, nothing is shown. The
    /// tooltip is anchored to the control's global rectangle.
    /// </summary>
    private static void BindHoverTip(Control ctrl, Func<(string title, string body)> tipProvider)
    {
        if (ctrl == null)
        {
            return;
        }
        ctrl.MouseEntered += () =>
        {
            var (ttl, body) = tipProvider();
            if (string.IsNullOrEmpty(ttl) && string.IsNullOrEmpty(body))
            {
                return;
            }
            var data = ItemTooltipFactory.Info(ttl, body);
            TooltipManager.Instance?.Show(data, new Rect2(ctrl.GlobalPosition, ctrl.Size));
        };
        ctrl.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    // ---------- 背包辅助 ----------

    /// <summary>按 ItemId 查找未锁定且有数量的背包槽 (按页、槽位排序)。</summary>
    private static List<InventorySlotDto> FindUnlockedBagSlotsById(int itemId)
    {
        // With no client store or inventory, the result is an empty list rather than null, so
        // callers can iterate or sum it directly.
        var snap = ClientStore.Instance?.Inventory;
        if (snap == null)
        {
            return new List<InventorySlotDto>();
        }
        // Each matching stack is a separate entry, so the first element is the earliest page/slot
        // holding this item.
        return snap.Where(s => s.ItemId == itemId && s.ItemCount > 0 && !s.Locked)
            .OrderBy(s => s.PageIndex)
            .ThenBy(s => s.SlotIndex)
            .ToList();
    }

    /// <summary>
    /// Counts only unlocked stacks, so locked copies of the item are not included in the total.
    /// </summary>
    private static int CountBagItemById(int itemId)
    {
        return FindUnlockedBagSlotsById(itemId).Sum(s => s.ItemCount);
    }

    /// <summary>扫描背包中可用作喂好感的物品:
    ///  category 2 或 149 的物品, 但 ItemId 13001-13045 段与坐骑饰品除外。
    /// </summary>
    private static List<(InventorySlotDto Slot, string Name)> FindFeedGoodwillSlots()
    {
        // The checks run in a fixed order: the ItemId 13001-13045 range first, then the ornament
        // lookup, then GameData category 2 or 149. Items that GameData does not know are dropped.
        // Both the inventory and GameData must exist, or the list is empty.
        var list = new List<(InventorySlotDto, string)>();
        var snap = ClientStore.Instance?.Inventory;
        var gd = GameData.Instance;
        if (snap == null || gd == null)
        {
            return list;
        }
        foreach (var s in snap.Where(x => x.ItemCount > 0 && !x.Locked).OrderBy(x => x.PageIndex).ThenBy(x => x.SlotIndex))
        {
            // ItemId 13001-13045 段不参与喂好感
            if (s.ItemId >= 13001 && s.ItemId <= 13045)
            {
                continue;
            }
            // 坐骑饰品本身不能当喂好感饲料
            if (NetClient.TryGetOrnament(s.ItemId) != null)
            {
                continue;
            }
            if (gd.TryGetItemById(s.ItemId, out ItemData item))
            {
                uint cat = item.Category;
                if (cat == 2u || cat == 149u)
                {
                    // The display name prefers ShownName and falls back to Name when ShownName is
                    // null or empty.
                    string nm = string.IsNullOrEmpty(item.ShownName) ? item.Name : item.ShownName;
                    list.Add((s, nm));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Satiety feed is any unlocked stack whose GameData category is 1 or 10. Unlike the goodwill
    /// scan, this one has no ItemId range or ornament exclusion. Unknown items are skipped.
    /// </summary>
    private static List<(InventorySlotDto Slot, string Name)> FindFeedSatietySlots()
    {
        var list = new List<(InventorySlotDto, string)>();
        var snap = ClientStore.Instance?.Inventory;
        var gd = GameData.Instance;
        if (snap == null || gd == null)
        {
            return list;
        }
        foreach (var s in snap.Where(x => x.ItemCount > 0 && !x.Locked).OrderBy(x => x.PageIndex).ThenBy(x => x.SlotIndex))
        {
            if (!gd.TryGetItemById(s.ItemId, out ItemData item))
            {
                continue;
            }
            uint cat = item.Category;
            bool isFood = cat == 1u || cat == 10u;
            if (!isFood)
            {
                continue;
            }
            string nm = string.IsNullOrEmpty(item.ShownName) ? item.Name : item.ShownName;
            list.Add((s, nm));
        }
        return list;
    }

    /// <summary>位阶培养投入物: 坐骑饰品 + ItemId 13034-13039 道具。
    /// 同 ItemId 可加进列表多次 (每条带各自背包 slot 索引)。</summary>
    private static List<(InventorySlotDto slot, string name)> FindRealmCultivationSlots()
    {
        // Only the inventory is required here. GameData is optional and supplies only the display
        // names. Ornaments are checked first, so an ornament is listed under its ornament name and
        // never reaches the ItemId range test.
        var list = new List<(InventorySlotDto, string)>();
        var snap = ClientStore.Instance?.Inventory;
        var gd = GameData.Instance;
        if (snap == null)
        {
            return list;
        }
        foreach (var s in snap.Where(x => x.ItemCount > 0 && !x.Locked).OrderBy(x => x.PageIndex).ThenBy(x => x.SlotIndex))
        {
            // 1) 坐骑饰品
            var orn = NetClient.TryGetOrnament(s.ItemId);
            if (orn != null)
            {
                list.Add((s, orn.Name));
                continue;
            }
            // 2) ItemId 13034-13039 道具
            if (s.ItemId >= 13034 && s.ItemId <= 13039)
            {
                // Without GameData, or for an id it lacks, a generated label is used. For example,
                // ItemId 13036 becomes "坐骑道具#13036".
                string nm = (gd != null && gd.TryGetItemById(s.ItemId, out ItemData item))
                    ? (string.IsNullOrEmpty(item.ShownName) ? item.Name : item.ShownName)
                    : $"坐骑道具#{s.ItemId}";
                list.Add((s, nm));
            }
        }
        return list;
    }

    private static string DisplayMountName(MountInfoDto m)
    {
        // A null, empty or whitespace-only custom name falls back to the species name looked up by
        // ShapeId.
        if (!string.IsNullOrWhiteSpace(m.Name))
        {
            return m.Name;
        }
        return NetClient.GetSpeciesName(m.ShapeId);
    }

    // ---------- 技能子面板 (宽 344) ----------

    private void ToggleSkillDialog()
    {
        // A visible dialog is hidden. A missing or hidden one goes through ShowSkillDialog, which
        // builds it if needed.
        if (_skillDialog != null && _skillDialog.Visible)
        {
            HideSkillDialog();
            return;
        }
        ShowSkillDialog();
    }

    private void ShowSkillDialog()
    {
        // Without a current mount, the skill dialog is neither built nor shown.
        var mount = CurrentMount();
        if (mount == null)
        {
            return;
        }

        EnsureSkillDialogBuilt();

        // 技能弹窗贴在主窗右侧 (间隔 4px)；视口够宽时若主窗太靠右则左移，保证子弹窗在屏幕内。
        const float mainW = 406f;
        const float mainGap = 4f;
        const float skillW = 344f;
        var vpSize = GetViewportRect().Size;
        // The shift is applied only when the viewport is wider than 758. limitX = max(8, width -
        // 754 - 8). For a 1280 viewport, limitX = 518, so a main window at x=600 moves to 518 and
        // the pair ends at 518+406+4+344 = 1272, leaving 8px at the right edge.
        if (vpSize.X > mainW + skillW + 8f)
        {
            var limitX = Mathf.Max(8f, vpSize.X - (mainW + mainGap + skillW) - 8f);
            if (Position.X > limitX)
            {
                Position = Vec(limitX, Position.Y);
            }
        }

        // x = 406 + 4 = 410 places the dialog one gap past the main window width, top-aligned.
        _skillDialog.Position = Vec(mainW + mainGap, 0f);
        _skillDialog.Show();
        _skillDialog.MoveToFront();
        // Rendering happens on every show, so the slots, badges and points reflect the mount that
        // is current at that moment.
        RenderSkillDialog();
    }

    private void HideSkillDialog()
    {
        // IsInstanceValid guards against a dialog node that has already been freed, so hiding it
        // never touches a disposed object.
        if (_skillDialog != null && GodotObject.IsInstanceValid(_skillDialog))
        {
            _skillDialog.Hide();
        }
    }

    private void EnsureSkillDialogBuilt()
    {
        // The dialog is built once and reused. It is rebuilt only if the node has been freed, and
        // the rebuild reassigns every field and slot array below.
        if (_skillDialog != null && GodotObject.IsInstanceValid(_skillDialog))
        {
            return;
        }

        _skillDialog = CreatePetStandardDialog("MountSkillDialog", "坐骑技能", SkillW, 556f, true, true, true);

        // 顶部技能点区: 左侧标签 + pill + 右侧 + 按钮
        CreateLabel(_skillDialog, "LblSkPts", 16f, 42f, 92f, 28f, "可用技能点", 16, 0xFFFFFF, 0, 1, true);
        _skPointsValRt = CreateStatPill(_skillDialog, "PillSkPts", 112f, 42f, 160f, 28f, "0 (已用0/30)", 1, 16);
        // The tooltip is attached to the pill's parent control, so the whole pill area responds to
        // hover, not only the text.
        AttachPillAction(_skPointsValRt.GetParent<Control>(), "SkPtsTipHit", BuildSkillPointsTooltip);
        _skExchangeBtn = InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnSkillPtAdd");
        ApplyBox(_skExchangeBtn, 280f, 42f, 32f, 28f);
        StylePresetButton(_skExchangeBtn, "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916", BlueSquareButtonPatch, false);
        _skExchangeBtn.FontSize = 16;
        _skExchangeBtn.CaptionText = "+";
        _skExchangeBtn.Activated += () => OpenSkillPointSubDialog();
        BindHoverTip(_skExchangeBtn, () => ("兑换额外技能点", "坐骑达 100 级后可消耗银两与人物经验兑换额外技能点（上限 24 点，全骑总计 30 点上限）。"));
        _skillDialog.AddChild(_skExchangeBtn);

        // 5 分系 Tab, 从 x=15 开始
        var (skBranchTs, skSetTs) = MakeOfficialTabBar(
            SkillBranches.Select(b => b.Item1).ToArray(),
            false,
            idx =>
            {
                // The clamp keeps the index valid for SkillBranches. When the current selection is
                // not in the new branch, the branch's first skill id is selected. For an empty
                // branch, the previous selection is kept.
                _activeSkillBranchIdx = Math.Clamp(idx, 0, SkillBranches.Length - 1);
                int[] bIds = SkillBranches[_activeSkillBranchIdx].Item2;
                if (bIds.Length > 0 && !bIds.Contains(_selectedSkillId))
                {
                    _selectedSkillId = bIds[0];
                }
                RenderSkillDialog();
            },
            _activeSkillBranchIdx,
            49f,
            28f,
            4);
        ApplyBox(skBranchTs, 15f, 78f, 314f, 28f);
        _skillDialog.AddChild(skBranchTs);
        _skBranchTabs = skBranchTs;
        _skSetTabSelected = skSetTs;

        // 技能矩阵底板 — 放在 (15, 114), 314 宽, 142 高
        CreateNineSlice(_skillDialog, "SkillMatrixBox", 15f, 114f, 314f, 142f, "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", DarkInsetPanelPatch, 3, true);

        // 8 格技能矩阵 (4x2) — 起点 (35, 122), 列距 72, 行距 64
        for (int i = 0; i < 8; i++)
        {
            // The loop variable is copied because a C# for-loop variable is shared across
            // iterations. Without the copy, every click and tooltip lambda would see the final
            // value 8.
            int capturedSlot = i;
            // For a 4x2 grid: with i = 5, col = 1 and row = 1, so the slot sits at x = 35 + 72 =
            // 107 and y = 122 + 64 = 186.
            int col = i % 4;
            int row = i / 4;
            float x = 35f + col * 72f;
            float y = 122f + row * 64f;

            var slot = InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", $"MountSkillSlot{i}");
            ApplyBox(slot, x, y, 52f, 52f);
            slot.BkFramePaths = Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
            slot.BkStretchFlag = 3;
            slot.BkPatchMargins = SkillSlotNormalPatch;
            slot.BkSize = Vec(52f, 52f);
            slot.HoverFramePaths = Frames("res://client/assets/官服原始/0f786025b958b12198c4aabf17f68063e14db00e1fd03e9a4127c9bd44bcea94.tp@官服原始_20261027_0f:0x00000B40:2012");
            slot.SelectedFramePaths = Frames("res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012");
            slot.OverlaySize = ItemSlotOverlaySize50;
            slot.SelOffset = ItemSlotOverlayOffset50;
            slot.SlotGroup = "mount_skill_slots";
            slot.AllowSelect = true;
            slot.IconFramePaths = Array.Empty<string>();
            // Slots start with no icon and no frames. Icons are supplied later at runtime.
            slot.SetRuntimeTexture(null, 4f);
            slot.SlotClicked += () => OnSkillSlotClicked(capturedSlot);
            BindHoverTip(slot, () => BuildSkillSlotTooltip(capturedSlot));
            _skillDialog.AddChild(slot);

            // 技能等级 badge (x=3, y=1, 宽 46), 格式 "X/3"
            var lvBadge = CreateLabel(slot, $"SkillLvBadge{i}", 3f, 1f, 46f, 22f, "0/3", 16, 0xFFFFFF, 0, 2, true);
            lvBadge.EdgeColorRgb = 0x000000;
            // The slot, badge and add-button arrays are indexed 0-7 by slot position and must hold
            // at least eight entries.
            _skLvBadges[i] = lvBadge;
            _skSlots[i] = slot;

            // 方形 + 按钮 (22x22, 叠放在技能格右下角)
            var addBtn = InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"BtnLearnSkill{i}");
            // The button spans from x+34 to x+56, so it overhangs the 52px slot by 4px to the
            // right and below. It is added to the dialog, not the slot, so it is not clipped to
            // the slot.
            ApplyBox(addBtn, x + 34f, y + 34f, 22f, 22f);
            StylePresetButton(addBtn, "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916", BlueSquareButtonPatch, false);
            addBtn.FontSize = 16;
            addBtn.CaptionText = "+";
            addBtn.Activated += () => OnLearnSlotSkillClicked(capturedSlot);
            _skillDialog.AddChild(addBtn);
            _skAddBtns[i] = addBtn;
        }

        // 下方技能详情区: 标题横幅 + 可滚动说明
        CreateNineSlice(_skillDialog, "SkillDescBox", 15f, 264f, 314f, 232f, "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", DarkInsetPanelPatch, 3, true);
        CreateNineSlice(_skillDialog, "SkillDescBanner", 25f, 272f, 294f, 28f, "res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140", SectionHeaderBannerPatch, 3, true);
        _skDetailTitle = CreateLabel(_skillDialog, "SkillDetailTitle", 25f, 273f, 294f, 26f, "请选择统御技能", 16, 0xFFD966, 1, 1, true);

        // 说明滚动框: 280 x 180, 右侧 10px 滚动条
        CreateNineSlice(_skillDialog, "SkillDescScrollBg", 309f, 306f, 10f, 180f, PetScrollBarBgSpec, PetScrollBarBgPatch, 2, true);
        var sd = InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "SkillDescScrollBar");
        // The bar at x=309 sits 4px right of the list's 25-305 span. Both are 180 tall from y=306,
        // so the bar matches the list's height.
        ApplyBox(sd, 309f, 306f, 10f, 180f);
        sd.ThumbButtonFrames = Frames(PetScrollThumbSpec);
        sd.ThumbPatchMargins = PetScrollThumbPatch;
        _skillDialog.AddChild(sd);

        _skDescScroll = InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "SkillDescScroll");
        ApplyBox(_skDescScroll, 25f, 306f, 280f, 180f);
        _skDescScroll.ClipViewport = true;
        _skDescScroll.BindScrollBar(sd);
        _skillDialog.AddChild(_skDescScroll);

        // The description text is created only when the scroll list exposes a content root.
        // Otherwise _skDescRt is not assigned here.
        if (_skDescScroll.ContentRoot != null)
        {
            _skDescRt = InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "SkillDescContent");
            ApplyBox(_skDescRt, 2f, 2f, 272f, 24f);
            _skDescRt.SingleLine = false;
            _skDescRt.BoundHeight = 0f;
            _skDescRt.LineSpace = 5;
            _skDescRt.FontSize = 16;
            _skDescRt.DefaultColorRgb = 0xF5EED8;
            _skDescRt.EdgeColorRgb = 0x1A120B;
            _skDescRt.EdgeLen = 1;
            _skDescRt.Interactive = false;
            // With the mouse filter set to Ignore, this control takes no mouse events, so they go
            // to the controls beneath it.
            _skDescRt.MouseFilter = Control.MouseFilterEnum.Ignore;
            _skDescScroll.ContentRoot.AddChild(_skDescRt);
        }

        // 重置技能 + 查看统驭 双按钮 (y=508)
        _skResetBtn = CreatePresetButton(_skillDialog, "ButtonResetSkills", 32f, 508f, 116f, 30f, "重置技能", false, 16);
        _skResetBtn.Activated += OnResetSkillsClicked;
        // The tooltip text is formatted on each hover from the fixed 500000 amount through
        // FormatXyqCurrency.
        BindHoverTip(_skResetBtn, () => ("重置统御技能", $"消耗 {FormatXyqCurrency(500000L, true, true, false)} 银两重置全部已学统御技能并返还技能点。"));
        _skViewSummonBtn = CreatePresetButton(_skillDialog, "ButtonViewSummon", 196f, 508f, 116f, 30f, "查看统驭", true, 16);
        _skViewSummonBtn.Activated += () => OpenSummonSubDialog();
    }
}
