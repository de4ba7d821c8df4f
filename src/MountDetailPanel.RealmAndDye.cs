/*
 * Handles the mount panel's realm-bag clicks, ornament upgrade, reroll and repair, and the
 * two-part dye dialog. A bag-slot click branches on the item: an ornament goes through a
 * permission check, a shape match and a stat picker; the dye item opens the dye dialog; any other
 * item asks for confirmation and then sends a use request. The ornament actions check the
 * mount_ornament permission and the `_actionInFlight` flag before sending anything through
 * `RunMountMutationAsync`. The dye dialog is built once and then reused. Its picks (`_dyeBodyIdx`,
 * `_dyeOrnIdx`, `_dyeMountIdLoaded`) start from the mount's DyeJson, are re-rendered after each
 * click, and are checked again on confirm before up to two dye requests go out in order.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 坐骑详情面板。动作用 <see cref="MountNetClient"/> 调用服务端。
/// </summary>
public partial class MountDetailPanel : DataBoundPanel
{
    // ════════════════ 领域包里一键操作 ════════════════

    private void OnRealmBagSlotClicked(int idx)
    {
        var m = CurrentMount();
        // Returns early when no mount is selected, a request is pending, the index is outside
        // `_realmSlotDtos` or the slot is empty. This keeps the slot read on the next line in
        // range.
        if (m is null || _actionInFlight || idx < 0 || idx >= _realmSlotDtos.Count || _realmSlotDtos[idx] is null)
        {
            return;
        }
        // The lambdas below capture `slot` and `m` as they are at click time. A later confirm in a
        // modal still acts on this mount and slot, even if the selection has changed since.
        var slot = _realmSlotDtos[idx];

        // 这里只拦 ornament 类，丹药继续走原逻辑。
        MountNetClient.MountOrnamentMeta? orn = MountNetClient.TryGetOrnament(slot.ItemId);
        if (orn is not null)
        {
            if (!AccountPermissionClient.IsEnabled("mount_ornament"))
            {
                ToastManager.Instance?.ShowToast("坐骑饰品", AccountPermissionClient.BuildDenyHint("mount_ornament"), duration: 2.0f);
                return;
            }
            // Ornaments are bound to one mount shape. On a mismatch an alert names both species
            // and no request is sent.
            if (orn.MountShapeId != m.ShapeId)
            {
                string nameOfSp = MountNetClient.GetSpeciesName(orn.MountShapeId);
                OfficialModalHelper.ShowAlert("坐骑专属饰品不匹配", $"【{orn.Name}】为【{nameOfSp}】专属装饰，无法给【{DisplayMountName(m)}】穿戴。");
                return;
            }
            OfficialModalHelper.ShowSelect("装配【" + orn.Name + "】属性选择", MountNetClient.ValidOrnamentStatTypes, statIdx =>
            {
                // Only an index inside `ValidOrnamentStatTypes` sends the equip request. Any other
                // value passed to the callback does nothing.
                if (statIdx >= 0 && statIdx < MountNetClient.ValidOrnamentStatTypes.Length)
                {
                    string stat = MountNetClient.ValidOrnamentStatTypes[statIdx];
                    RunMountMutationAsync(() => MountNetClient.EquipOrnamentAsync(_targetCharId, m.MountId, slot.Uid, null, stat));
                }
            });
            return;
        }

        // 染色丹 13034：打开专属双选弹窗（本体 6 种 + 装饰 6 种）
        if (slot.ItemId == 13034)
        {
            OpenDyeSubDialog();
            return;
        }

        // 其它丹药：确认后调用 use
        string itemName = GameData.Instance is not null && GameData.Instance.TryGetItemById(slot.ItemId, out ItemData iData)
            ? (string.IsNullOrEmpty(iData.ShownName) ? iData.Name : iData.ShownName)
            : $"坐骑丹药#{slot.ItemId}";
        // The name shown is ShownName when it is not empty, otherwise Name. When GameData is
        // missing or the lookup fails, the name falls back to a label built from the item id. The
        // use request always asks for a quantity of 1.
        OfficialModalHelper.ShowConfirm("使用【" + itemName + "】确认", $"确定消耗 1 个【{itemName}】作用于坐骑【{DisplayMountName(m)}】吗？",
            onConfirm: () => RunMountMutationAsync(() => MountNetClient.UseMountItemAsync(_targetCharId, m.MountId, slot.Uid, 1)));
    }

    // ════════════════ 装饰升阶 / 满阶重炼 / 修补 ════════════════

    private void OnRealmUpgradeOrSwitchClicked()
    {
        // ornament 操作受 mount_ornament 权限控制。
        if (!AccountPermissionClient.IsEnabled("mount_ornament"))
        {
            ToastManager.Instance?.ShowToast("坐骑饰品", AccountPermissionClient.BuildDenyHint("mount_ornament"), duration: 2.0f);
            return;
        }
        // The permission is checked before the mount lookup, so a denied account sees the deny
        // toast even when no mount or ornament exists.
        var m = CurrentMount();
        if (m is null || m.OrnamentItemId is null || _actionInFlight)
        {
            return;
        }
        // 满阶 8：弹出「重炼可选模式」
        if (m.OrnamentRealm >= 8)
        {
            // At realm 8 or above the list leaves out the current stat, so a reroll can only pick
            // a different one. For example, with six valid stats and the current stat among them,
            // five are offered. The 100000 silver in the title is display text only; no amount is
            // sent with the request.
            string[] stats = MountNetClient.ValidOrnamentStatTypes.Where(s => s != m.OrnamentStatType).ToArray();
            OfficialModalHelper.ShowSelect(
                "满阶重炼属性（消耗 " + OfficialSkinPresets.FormatXyqCurrency(100000L, true, true, false) + " 银两）",
                stats,
                idx =>
                {
                    // The index is read from the filtered `stats` array, not
                    // `ValidOrnamentStatTypes`, because filtering shifts the positions.
                    if (idx >= 0 && idx < stats.Length)
                    {
                        RunMountMutationAsync(() => MountNetClient.UpgradeOrnamentAsync(_targetCharId, m.MountId, stats[idx]));
                    }
                });
            return;
        }
        // 普通：弹出下一阶 + 当前 realm 的说明与属性选择
        var currentRealm = MountNetClient.TryGetRealm(m.OrnamentRealm);
        var nextRealm = MountNetClient.TryGetRealm(m.OrnamentRealm + 1);
        string hint = nextRealm is not null && currentRealm is not null
            ? $"需坐骑 {nextRealm.RequiredMountLevel} 级、人物经验 {currentRealm.UpgradeExpToNext}"
            : "";
        // The list keeps the same order and length as `ValidOrnamentStatTypes` and only adds a
        // suffix to the current stat. Because of that, the picked index maps straight back and the
        // plain stat name is what gets sent.
        string[] nextStats = MountNetClient.ValidOrnamentStatTypes.Select(s => s == m.OrnamentStatType ? s + "（保持当前）" : s).ToArray();
        OfficialModalHelper.ShowSelect(
            $"提升至 {m.OrnamentRealm + 1} 阶境界（{hint}）",
            nextStats,
            idx =>
            {
                if (idx >= 0 && idx < MountNetClient.ValidOrnamentStatTypes.Length)
                {
                    RunMountMutationAsync(() => MountNetClient.UpgradeOrnamentAsync(_targetCharId, m.MountId, MountNetClient.ValidOrnamentStatTypes[idx]));
                }
            });
    }

    private void OnRepairOrnamentClicked()
    {
        // 修补本质是「补满耐久」——属于坐骑饰品维护，统一走 mount_ornament 开关。
        if (!AccountPermissionClient.IsEnabled("mount_ornament"))
        {
            ToastManager.Instance?.ShowToast("坐骑饰品", AccountPermissionClient.BuildDenyHint("mount_ornament"), duration: 2.0f);
            return;
        }
        var m = CurrentMount();
        if (m is null || m.OrnamentItemId is null || _actionInFlight)
        {
            return;
        }
        // Durability tops out at 100. At or above that, a toast is shown and no request is sent.
        if (m.OrnamentDurability >= 100)
        {
            ToastManager.Instance?.ShowToast("修补耐久", "当前坐骑装饰耐久已满。", duration: 2.2f);
            return;
        }
        // The cost is 1000 silver per missing point, with 1000 as the floor. For example,
        // durability 73 gives (100 − 73) × 1000 = 27000. The figure is only shown in the prompt;
        // the request passes "修补" in the stat argument of the upgrade call.
        long cost = Math.Max(1000L, (100 - m.OrnamentDurability) * 1000L);
        OfficialModalHelper.ShowConfirm(
            "修补坐骑装饰耐久",
            $"当前耐久 {m.OrnamentDurability}/{100}。\n确定消耗 {OfficialSkinPresets.FormatXyqCurrency(cost, true, true, true)} 银两将装饰耐久修补至 {100} 吗？",
            onConfirm: () => RunMountMutationAsync(() => MountNetClient.UpgradeOrnamentAsync(_targetCharId, m.MountId, "修补")));
    }


    // ════════════════ 坐骑染色子弹窗（双选：本体 + 装饰） ════════════════

    private void OpenDyeSubDialog()
    {
        if (CurrentMount() is null)
        {
            return;
        }
        EnsureDyeDialogBuilt();
        // Zeroing the loaded-mount id, together with the reset flag, makes the render seed both
        // picks from the mount's DyeJson rather than from the last session.
        _dyeMountIdLoaded = 0; // 强制首跳时跟服务端对齐
        ShowCenteredSubDialog(_dyeDialog);
        // The render runs after the dialog is shown, so the preview and highlights match the mount
        // at open time.
        RenderDyeSubDialog(resetSelectionToCurrent: true);
    }

    private void EnsureDyeDialogBuilt()
    {
        // `IsInstanceValid` also catches a dialog node that has been freed while the field still
        // points at it. In that case the dialog is rebuilt.
        if (_dyeDialog is not null && GodotObject.IsInstanceValid(_dyeDialog))
        {
            return;
        }

        const int dialogW = 364;
        const int dialogH = 484;
        _dyeDialog = CreatePetStandardDialog("MountDyeDialog", "坐骑染色", dialogW, dialogH, true, true, true);

        OfficialNineSlice stage = CreateNineSlice(_dyeDialog, "DyePreviewStage", 18, 40, dialogW - 36, 174,
            "res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596", OfficialSkinPresets.DialogContentPatch, 3, true);
        // The preview is set up at the stage's pixel size, rounded, so the model fills the content
        // patch.
        int stageUiW = Mathf.RoundToInt(stage.Size.X);
        int stageUiH = Mathf.RoundToInt(stage.Size.Y);
        // AutoPlay is off. Ignoring the mouse lets clicks on the stage pass through the preview to
        // the controls underneath.
        _dyePreview = new PetModelPreview { Name = "MountDyePreview", AutoPlay = false, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        _dyePreview.Init(stageUiW, stageUiH);
        OfficialSkinPresets.ApplyBox(_dyePreview, 0, 0, stageUiW, stageUiH);
        stage.AddChild(_dyePreview);

        _dyeDirBtn = CreatePresetButton(_dyeDialog, "BtnDyeDir", dialogW - 84, 178, 58, 28, "旋转");
        _dyeDirBtn.Activated += () => _dyePreview?.RotateDirection(1);

        // ─ 区 1：本体配色 ─
        CreateLabel(_dyeDialog, "LblBodyDye", 18, 220, 160, 24, "坐骑本体配色", 16, 0xFFFFFF, 0, 1, true);
        CreateNineSlice(_dyeDialog, "BodyDyeBox", 18, 246, dialogW - 36, 60,
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", OfficialSkinPresets.DarkInsetPanelPatch, 3, true);
        // Both rows use the same builder. Each pick only stores the scheme index and re-renders
        // without a reset, so it lasts until the mount changes.
        BuildDyeSwatchRow(_dyeDialog, "BodyDye", 24, 250, _dyeBodyBtns, _dyeBodySwatches, idx =>
        {
            _dyeBodyIdx = idx;
            RenderDyeSubDialog(false);
        });

        // ─ 区 2：专属装饰配色 ─
        CreateLabel(_dyeDialog, "LblOrnDye", 18, 312, 160, 24, "专属装饰配色", 16, 0xFFFFFF, 0, 1, true);
        CreateNineSlice(_dyeDialog, "OrnDyeBox", 18, 338, dialogW - 36, 60,
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", OfficialSkinPresets.DarkInsetPanelPatch, 3, true);
        BuildDyeSwatchRow(_dyeDialog, "OrnDye", 24, 342, _dyeOrnBtns, _dyeOrnSwatches, idx =>
        {
            _dyeOrnIdx = idx;
            RenderDyeSubDialog(false);
        });

        // The placeholder text is replaced by the first render.
        _dyeCostRt = CreateLabel(_dyeDialog, "DyeCostRt", 18, 404, dialogW - 36, 26, "需要颜灵果：0    现有：0", 16, 0xF5EED8, 1, 1, true);
        _dyeOkBtn = CreatePresetButton(_dyeDialog, "BtnDyeOk", 72, 436, 104, 32, "确认染色", isRed: true);
        // The task is not awaited. Repeat clicks are blocked by `_actionInFlight` and by the
        // disabled state set during render.
        _dyeOkBtn.Activated += () => _ = OnConfirmMountDyeAsync();
        CreatePresetButton(_dyeDialog, "BtnDyeCancel", 188, 436, 104, 32, "取 消").Activated += () => HideOneDialog(_dyeDialog);
    }

    /// <summary>为某个配色区生成 6 个色块按钮（点击即以对应索引调用传入的回调）。</summary>
    private static void BuildDyeSwatchRow(Godot.Control parent, string prefix, float startX, float y,
        OfficialButton[] btnsOut, OfficialNineSlice[] swatchesOut, Action<int> onPick)
    {
        // Builds at most six buttons, fewer if `DyeSchemes` is shorter. `btnsOut` and
        // `swatchesOut` must have at least that many slots.
        for (int i = 0; i < MountNetClient.DyeSchemes.Length && i < 6; i++)
        {
            // The callback gets the scheme's own index field, not the loop position, so scheme
            // index and button position can differ.
            int capturedIdx = MountNetClient.DyeSchemes[i].index;
            string schemeLabel = MountNetClient.DyeSchemes[i].name;
            // Buttons are 50 wide and 53 apart, leaving a 3 px gap. From x = 24, the sixth button
            // ends at 24 + 5 × 53 + 50 = 339, inside the 364-wide dialog.
            float x = startX + i * 53;
            OfficialButton btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"{prefix}Btn_{i}");
            OfficialSkinPresets.ApplyBox(btn, x, y, 50, 52);
            btn.StretchFlag = 3;
            btn.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
            btn.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
            btn.CaptionText = "";
            btn.Activated += () => onPick(capturedIdx);
            BindHoverTip(btn, () => (
                schemeLabel,
                $"点击预览【{schemeLabel}】方案（消耗 1 个颜灵果）"));
            parent.AddChild(btn);
            OfficialNineSlice sw = CreateNineSlice(btn, "Swatch", 6, 26, 38, 20,
                "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328", OfficialSkinPresets.LightSilverSlotBarPatch, 3, false);
            // The tint is chosen by button position, wrapping around `DyeSwatchTints` with modulo.
            sw.TintRgb = DyeSwatchTints[i % DyeSwatchTints.Length];
            sw.RefreshVisual();
            // 用方案前 2 字做短标示
            string shortName = schemeLabel.Length > 2 ? schemeLabel.Substring(0, 2) : schemeLabel;
            CreateLabel(btn, "ShortName", 2, 2, 46, 22, shortName, 16, 0x121423, 1, 0, true);
            // The ring starts hidden. `RenderDyeSubDialog` finds it by the node name "SelRing", so
            // the two names must stay the same.
            OfficialNineSlice sel = CreateNineSlice(btn, "SelRing", -4, -4, 58, 60,
                "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432", OfficialSkinPresets.ItemSlotNormalPatch, 3, false);
            sel.Visible = false;
            btnsOut[i] = btn;
            swatchesOut[i] = sw;
        }
    }

    /// <summary>按当前选择刷新：高亮、消耗计数、预览重绘。</summary>
    private void RenderDyeSubDialog(bool resetSelectionToCurrent)
    {
        CharacterDto? target = TargetCharacter();
        var m = CurrentMount();
        // If the mount is gone, the dialog closes instead of showing stale choices.
        if (m is null)
        {
            HideOneDialog(_dyeDialog);
            return;
        }
        // The stored labels map back to scheme indices. A label with no match, or null, becomes
        // index 0.
        var (bodyLabel, ornLabel) = MountNetClient.ParseDyeSummary(m.DyeJson);
        int curBodyIdx = ResolveDyeSchemeIndex(bodyLabel);
        int curOrnIdx = ResolveDyeSchemeIndex(ornLabel);

        // The picks are reseeded when asked, or when the selected mount differs from the one they
        // were loaded for.
        if (resetSelectionToCurrent || _dyeMountIdLoaded != m.MountId)
        {
            _dyeMountIdLoaded = m.MountId;
            _dyeBodyIdx = curBodyIdx;
            _dyeOrnIdx = curOrnIdx;
        }

        // 高亮刷新
        for (int i = 0; i < MountNetClient.DyeSchemes.Length && i < 6; i++)
        {
            int idx = MountNetClient.DyeSchemes[i].index;
            if (_dyeBodyBtns[i] is not null)
            {
                bool bodySel = idx == _dyeBodyIdx;
                var ring = _dyeBodyBtns[i].GetNodeOrNull<Godot.CanvasItem>("SelRing");
                if (ring is not null) ring.Visible = bodySel;
            }
            if (_dyeOrnBtns[i] is not null)
            {
                // The ornament row shows a highlight only when an ornament is equipped; without
                // one, the whole row is disabled.
                bool ornSel = m.OrnamentItemId is not null && idx == _dyeOrnIdx;
                var ring = _dyeOrnBtns[i].GetNodeOrNull<Godot.CanvasItem>("SelRing");
                if (ring is not null) ring.Visible = ornSel;
                _dyeOrnBtns[i].SetDisabledState(m.OrnamentItemId is null);
            }
        }

        bool bodyChanged = _dyeBodyIdx != curBodyIdx;
        bool ornChanged = m.OrnamentItemId is not null && _dyeOrnIdx != curOrnIdx;
        // One fruit is needed per changed part. Changing only the body needs 1; changing body and
        // ornament needs 2. An ornament pick never counts when no ornament is equipped.
        int need = (bodyChanged ? 1 : 0) + (ornChanged ? 1 : 0);
        int bag = CountBagItemById(13034);
        // The bag count gets the #G tag when it is at least max(1, need), otherwise #R. So with
        // nothing changed and an empty bag, the count still shows #R.
        _dyeCostRt?.SetContent($"需要颜灵果：#Y{need}#W    背包已有：{(bag >= Math.Max(1, need) ? $"#G{bag}" : $"#R{bag}")}");
        // Confirm stays disabled while a request is pending, when nothing changed, or when the bag
        // holds too few fruits.
        _dyeOkBtn?.SetDisabledState(_actionInFlight || need == 0 || bag < need);

        // 预览重绘（即时）：把单次子弹窗选定的本体+装饰 组合 JSON
        if (_dyePreview is not null)
        {
            // Without an ornament, the preview uses ornament index 0.
            string combinedDyeJson = BuildCombinedDyeJson(_dyeBodyIdx, m.OrnamentItemId is not null ? _dyeOrnIdx : 0);
            _dyePreview.LoadClassicMount(target, m.ShapeId, m.OrnamentItemId, combinedDyeJson);
        }
    }

    /// <summary>
    /// 玩家点击【确认染色】：
    ///  1) 比较服端 DyeJson 当前方案 vs 选中本体方案，不同才发起本体染色；
    ///  2) 同样比较装饰方案；
    ///  3) 结束后刷新面板。
    /// </summary>
    private async Task OnConfirmMountDyeAsync()
    {
        var m = CurrentMount();
        if (m is null || _actionInFlight)
        {
            return;
        }
        // Change and cost are worked out again from the mount's current DyeJson rather than taken
        // from the last render, which may be out of date.
        var (curBodyLabel, curOrnLabel) = MountNetClient.ParseDyeSummary(m.DyeJson);
        int curBodyIdx = ResolveDyeSchemeIndex(curBodyLabel);
        int curOrnIdx = ResolveDyeSchemeIndex(curOrnLabel);
        bool bodyChanged = _dyeBodyIdx != curBodyIdx;
        bool ornChanged = m.OrnamentItemId is not null && _dyeOrnIdx != curOrnIdx;
        int need = (bodyChanged ? 1 : 0) + (ornChanged ? 1 : 0);
        if (need == 0)
        {
            ToastManager.Instance?.ShowToast("坐骑染色", "尚未选择新的染色方案。", duration: 2.0f);
            return;
        }
        int bag = CountBagItemById(13034);
        if (bag < need)
        {
            ToastManager.Instance?.ShowToast("坐骑染色", $"背包内未锁定的【颜灵果】不足 {need} 个。", duration: 2.5f);
            return;
        }

        // The flag is set and the panel redrawn before the first await, so the controls show the
        // pending state.
        _actionInFlight = true;
        RenderAll();
        try
        {
            if (bodyChanged)
            {
                string bodyLab = FindDyeSchemeLabel(_dyeBodyIdx);
                // The body request sends a scheme_name/color_index object with the ornament flag
                // false. The ornament request below sends the same shape with the flag true.
                string bodyJson = $"{{\"scheme_name\":\"{bodyLab}\",\"color_index\":{_dyeBodyIdx}}}";
                var r1 = await MountNetClient.DyeMountAsync(_targetCharId, m.MountId, bodyJson, false);
                // If body dyeing fails, the ornament request is skipped. The `finally` block still
                // clears the flag and refreshes.
                if (!r1.Success)
                {
                    return;
                }
            }
            if (ornChanged)
            {
                string ornLab = FindDyeSchemeLabel(_dyeOrnIdx);
                string ornJson = $"{{\"scheme_name\":\"{ornLab}\",\"color_index\":{_dyeOrnIdx}}}";
                // The ornament result is not checked; the `finally` refresh shows whatever state
                // the server now holds.
                await MountNetClient.DyeMountAsync(_targetCharId, m.MountId, ornJson, true);
            }
        }
        finally
        {
            _actionInFlight = false;
            Refresh();
        }
    }

    /// <summary>
    /// Uses an ordinal match where the first matching label wins. Anything without a match falls
    /// back to 0.
    /// </summary>
    private static int ResolveDyeSchemeIndex(string? label)
    {
        foreach (var (L, I, _) in MountNetClient.DyeSchemes)
        {
            if (string.Equals(L, label, StringComparison.Ordinal))
            {
                return I;
            }
        }
        return 0;
    }

    /// <summary>
    /// This is the reverse lookup. An index with no matching scheme gets the literal "原色".
    /// </summary>
    private static string FindDyeSchemeLabel(int schemeIdx)
    {
        foreach (var (L, I, _) in MountNetClient.DyeSchemes)
        {
            if (I == schemeIdx)
            {
                return L;
            }
        }
        return "原色";
    }

    /// <summary>合成 {"scheme_name":"本体方案","color_index":N[,"ornament_dye":{...}]}</summary>
    private static string BuildCombinedDyeJson(int bodyIdx, int ornIdx)
    {
        // The nested JSON built here is used only to draw the preview; the confirm step builds its
        // own per-part payloads.
        string bodyLab = FindDyeSchemeLabel(bodyIdx);
        string ornLab = FindDyeSchemeLabel(ornIdx);
        return $"{{\"scheme_name\":\"{bodyLab}\",\"color_index\":{bodyIdx},\"ornament_dye\":{{\"scheme_name\":\"{ornLab}\",\"color_index\":{ornIdx}}}}}";
    }
}
