/*
 * Builds and refreshes the mount detail panel for one target character. Small factory helpers
 * create stat pills, skinned buttons and invisible click and hover overlays. RenderAll redraws the
 * list header, mount list, fields, preview, ornament slot, controlled-pet avatars and dialogs from
 * shared state. SyncMountsFromCache copies MountNetClient's cache into _mounts and _activeRideId,
 * while _targetCharId and _selectedMountId choose what is shown. Button handlers send server calls
 * through RunMountMutationAsync, whose _actionInFlight flag keeps the rendered action buttons
 * disabled until the call ends and Refresh runs; separate fetch flags keep one mount fetch and one
 * pet fetch running at a time.
 */
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 坐骑 UI：官方版式。
/// 获取坐骑（祥瑞商城）·改名 / 放生 / 选择（主属性）之外：骑乘装饰、统驭召唤兽 0..4。
/// </summary>
public partial class MountDetailPanel : DataBoundPanel
{
    #region UI 构建

    /// <summary>
    /// Creates a nine-slice pill at the given box under parent and places a rich-text label inside
    /// it. The label is inset 6 px and made 12 px narrower than the pill, but never narrower than
    /// 12 px, so a pill with w = 20 still gets a 12-wide label. The return value is the label, not
    /// the pill host.
    /// </summary>
    private static OfficialRichText CreateStatPill(Control parent, string name, float x, float y, float w, float h, string initialText,
        int alignMode = 0, int fontSize = 16)
    {
        OfficialNineSlice pillHost = CreateNineSlice(parent, name, x, y, w, h, PetStatPillSpec, PetStatPillPatch);
        return CreateLabel(pillHost, "Val", 6, 0, Mathf.Max(12f, w - 12f), h, initialText, fontSize, 0x121423, alignMode);
    }

    /// <summary>
    /// Instantiates the kit button scene, sets its box, and skins it as red or blue-secondary
    /// depending on isRed. It then sets the font size and caption and adds the button to parent
    /// before returning it.
    /// </summary>
    private static OfficialButton CreatePresetButton(Control parent, string name, float x, float y, float w, float h,
        string caption, bool isRed = false, int fontSize = 16)
    {
        OfficialButton button = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
        OfficialSkinPresets.ApplyBox(button, x, y, w, h);
        OfficialSkinPresets.StylePresetButton(button,
            isRed
                ? "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084"
                : "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            isRed ? OfficialSkinPresets.RedButtonPatch : OfficialSkinPresets.BlueSecondaryButtonPatch,
            false);
        button.FontSize = fontSize;
        button.CaptionText = caption;
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// Lays a drawless overlay over the whole pill so that hover tips and left clicks are caught on
    /// one control instead of on the pill's children. A null host does nothing. The overlay's size
    /// is read from pillHost.Size at this call, so the host must already have its final size.
    /// </summary>
    private static void AttachPillAction(Control pillHost, string overlayName,
        System.Func<(string title, string body)> tipProvider, System.Action onClick = null)
    {
        if (pillHost == null)
        {
            return;
        }
        // The host also stops mouse events, so clicks over the pill do not fall through to
        // controls beneath it.
        pillHost.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialNineSlice hit = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", overlayName);
        // An empty frame list means the overlay draws nothing and only catches input.
        hit.FramePaths = System.Array.Empty<string>();
        hit.MouseFilter = Control.MouseFilterEnum.Stop;
        if (onClick != null)
        {
            // The pointing-hand cursor is shown only when there is a click action.
            hit.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }
        OfficialSkinPresets.ApplyBox(hit, 0, 0, pillHost.Size.X, pillHost.Size.Y);
        if (tipProvider != null)
        {
            BindHoverTip(hit, tipProvider);
        }
        if (onClick != null)
        {
            hit.GuiInput += ev =>
            {
                // Only a left-button press fires the action; releases and other buttons are
                // ignored. AcceptEvent marks the event handled so it goes no further.
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    onClick();
                    hit.AcceptEvent();
                }
            };
        }
        pillHost.AddChild(hit);
    }

    #endregion

    #region 渲染

    /// <summary>
    /// Does nothing until _uiBuilt is set. The character and mount are resolved once and passed
    /// down. CurrentMount may reset _selectedMountId to the first mount, and this happens before
    /// RenderMountList reads it, so the highlighted row matches the mount shown in the fields.
    /// </summary>
    private void RenderAll()
    {
        if (!_uiBuilt)
        {
            return;
        }
        CharacterDto ch = TargetCharacter();
        MountInfoDto m = CurrentMount();
        RenderListHeader(ch);
        RenderMountList();
        RenderMainFields(ch, m);
        RenderMainPreview(ch, m);
        RenderOrnamentDisplay(m);
        RenderControlledPetSlots(m);
        RenderSkillDialog();
        RefreshOpenSubDialogs();
    }

    private void RenderListHeader(CharacterDto ch)
    {
        if (_listHeaderLabel == null)
        {
            return;
        }
        ClientStore store = ClientStore.Instance;
        // The character name is added only when more than one character exists. Names longer than
        // 4 characters are cut to their first 4, so a 6-character name shows only its first 4. The
        // count is shown against 10, the same cap SyncMountsFromCache applies.
        if ((store?.Characters?.Count ?? 0) > 1 && ch != null)
        {
            string shortName = ch.Name.Length > 4 ? ch.Name.Substring(0, 4) : ch.Name;
            _listHeaderLabel.SetContent($"坐骑列表·{shortName} ({_mounts.Count}/10)");
        }
        else
        {
            _listHeaderLabel.SetContent($"坐骑列表 ({_mounts.Count}/10)");
        }
    }

    /// <summary>行字色规则：骑乘中=出战色，受控=金黄，否则返回 0（空行同样返回 0）。</summary>
    private int ResolveMountRowColorRgb(int index)
    {
        // Out-of-range indices give 0, the same value as an unmarked row.
        if (index < 0 || index >= _mounts.Count)
        {
            return 0;
        }
        MountInfoDto mt = _mounts[index];
        // A mount counts as ridden if either the cached active-ride id matches it or its own
        // IsActiveRide flag is set. The riding colour wins over the controlled colour.
        bool isRiding = (_activeRideId.HasValue && _activeRideId.Value == mt.MountId) || mt.IsActiveRide;
        if (isRiding)
        {
            return BattlingRowRgb;
        }
        if ((mt.ControlledPetIds?.Count ?? 0) > 0)
        {
            return 0xFFD966;
        }
        return 0;
    }

    /// <summary>行激活 = 选中该坐骑并刷新。</summary>
    private void OnMountRowActivated(int index)
    {
        if (index < 0 || index >= _mounts.Count)
        {
            return;
        }
        long selectMountId = _mounts[index].MountId;
        // Only a real change of selection triggers a full re-render, so activating the
        // already-selected row does nothing.
        if (_selectedMountId != selectMountId)
        {
            _selectedMountId = selectMountId;
            RenderAll();
        }
    }

    private void RenderMountList()
    {
        if (_mountScroll == null)
        {
            return;
        }
        // Builds one caption per mount: a [骑] prefix when ridden, otherwise [统] when it controls
        // pets, followed by the name and level. A ridden level-5 mount named A becomes "[骑]A(5级)".
        // selectIndex stays -1 when no mount matches the selection.
        string[] labels = new string[_mounts.Count];
        int selectIndex = -1;
        for (int i = 0; i < _mounts.Count; i++)
        {
            MountInfoDto mt = _mounts[i];
            if (mt.MountId == _selectedMountId)
            {
                selectIndex = i;
            }
            bool isRiding = (_activeRideId.HasValue && _activeRideId.Value == mt.MountId) || mt.IsActiveRide;
            int ctrlCount = mt.ControlledPetIds?.Count ?? 0;
            string prefix = isRiding ? "[骑]" : (ctrlCount > 0 ? "[统]" : "");
            labels[i] = $"{prefix}{DisplayMountName(mt)}({mt.Level}级)";
        }
        // When the captions are unchanged, only the selection and row visuals are updated, instead
        // of replacing the whole option list.
        if (_mountScroll.VirtualRowCaptions != null
            && System.Linq.Enumerable.SequenceEqual(_mountScroll.VirtualRowCaptions, labels))
        {
            _mountScroll.SetSelectedIndex(selectIndex);
            _mountScroll.RefreshVirtualRows();
            return;
        }
        _mountScroll.SetVirtualOptions(labels,
            OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"),
            selectIndex);
    }

    private void RenderMainFields(CharacterDto ch, MountInfoDto m)
    {
        // Action buttons are disabled when there is no mount or a request is running. The
        // skill-view button only needs a mount, so it stays usable during a request.
        bool has = m != null;
        bool isRiding = has && ((_activeRideId.HasValue && _activeRideId.Value == m.MountId) || m.IsActiveRide);
        if (_rideBtn != null)
        {
            _rideBtn.CaptionText = isRiding ? "下 骑" : "骑 乘";
            _rideBtn.SetDisabledState(!has || _actionInFlight);
        }
        _freeBtn?.SetDisabledState(!has || _actionInFlight);
        _xunYangBtn?.SetDisabledState(!has || _actionInFlight);
        _renameBtn?.SetDisabledState(!has || _actionInFlight);
        _selectMainPropBtn?.SetDisabledState(!has || _actionInFlight);
        _xiuLianBtn?.SetDisabledState(!has || _actionInFlight);
        _feedBtn?.SetDisabledState(!has || _actionInFlight);
        _dyeBtn?.SetDisabledState(!has || _actionInFlight);
        _viewSkillBtn?.SetDisabledState(!has);
        _rainbowDyeBtn?.SetDisabledState(!has || _actionInFlight);
        _summonManageBtn?.SetDisabledState(!has || _actionInFlight);
        if (_showOrnamentChk != null)
        {
            // Raising _suppressOrnamentToggle makes OnShowOrnamentSelectionChanged ignore this
            // programmatic change, so no request is sent. The finally block clears the flag even
            // if a setter throws.
            _suppressOrnamentToggle = true;
            try
            {
                _showOrnamentChk.SetSelectedState(m == null || !m.HideOrnament);
                _showOrnamentChk.SetDisabledState(!has || _actionInFlight);
            }
            finally
            {
                _suppressOrnamentToggle = false;
            }
        }

        // With no mount, every field is blanked. Resetting _lastSyncedNameMountId makes the next
        // mount shown rewrite the name box.
        if (!has)
        {
            _lastSyncedNameMountId = 0;
            _editName?.SetText("");
            _bonusSummaryRt?.SetContent("");
            _summonHeaderRt?.SetContent("统驭召唤兽 (0/4)");
            _valLevelRt?.SetContent("-");
            _valGrowthRt?.SetContent("-");
            _valMainPropRt?.SetContent("-");
            _valSpeedRt?.SetContent("-");
            _valGoodwillRt?.SetContent("-");
            _valSatietyRt?.SetContent("-");
            _progressExp?.SetRatio(0f);
            _richExp?.SetContent("暂无坐骑");
            return;
        }
        // The name box is rewritten only when the shown mount changes. Text the user is typing
        // therefore survives re-renders for the same mount, such as the one a rename triggers.
        if (_lastSyncedNameMountId != m.MountId)
        {
            _lastSyncedNameMountId = m.MountId;
            _editName?.SetText(DisplayMountName(m));
        }
        // The level cap comes from the character's level, with level 1 used when there is no
        // character.
        int capLevel = MountNetClient.GetMountLevelCap(ch?.Level ?? 1);
        _valLevelRt?.SetContent($"{m.Level}/{capLevel}");
        _valGrowthRt?.SetContent($"{m.TotalGrowth:F3}");
        bool hasMain = !string.IsNullOrWhiteSpace(m.MainAttribute);
        _valMainPropRt?.SetContent(hasMain ? m.MainAttribute : "未选");
        if (_selectMainPropBtn != null)
        {
            _selectMainPropBtn.CaptionText = hasMain ? "更换" : "选择";
        }
        _valSpeedRt?.SetContent($"+{m.MoveSpeedBonusPct}% (队长)");
        _valGoodwillRt?.SetContent($"{m.Goodwill}/100");
        _valSatietyRt?.SetContent($"{m.Satiety}/100");
        int bonusVal = ResolveMainAttrBonusValue(m);
        // The bonus line is shown only when a main attribute is chosen and its matching bonus is
        // positive.
        _bonusSummaryRt?.SetContent(hasMain && bonusVal > 0 ? $"骑乘加成：+{bonusVal}{m.MainAttribute}" : "骑乘享角色属性加成");
        int srvSlots = m.ControlledPetIds?.Count ?? 0;
        _summonHeaderRt?.SetContent($"统驭召唤兽 ({srvSlots}/4)");
        // The mount is shown as full level only when it is at the cap and has no next-level
        // requirement.
        if (m.Level >= capLevel && m.NextLevelExp <= 0)
        {
            _progressExp?.SetRatio(1f);
            _richExp?.SetContent("已满级");
            return;
        }
        // need is never below 1, so the division is always defined; the ratio is clamped to 0..1.
        // With Exp 150 and NextLevelExp 600 the bar is 0.25 and the text reads "150/600".
        long need = System.Math.Max(1L, m.NextLevelExp);
        _progressExp?.SetRatio(Mathf.Clamp(m.Exp / (float)need, 0f, 1f));
        _richExp?.SetContent($"{m.Exp}/{need}");
    }

    private static int ResolveMainAttrBonusValue(MountInfoDto m)
    {
        // Maps the chosen main attribute name to the matching character bonus field. A null or
        // unrecognised name gives 0.
        return m.MainAttribute switch
        {
            "体质" => m.CharConBonus,
            "魔力" => m.CharMagBonus,
            "力量" => m.CharStrBonus,
            "耐力" => m.CharStaBonus,
            "敏捷" => m.CharAgiBonus,
            _ => 0,
        };
    }

    private void RenderMainPreview(CharacterDto ch, MountInfoDto m)
    {
        if (_modelPreview == null)
        {
            return;
        }
        if (m == null)
        {
            _modelPreview.Visible = false;
            return;
        }
        _modelPreview.Visible = true;
        // The ornament id is passed as null when HideOrnament is set, so the preview omits it. The
        // ornament slot still shows it, because RenderOrnamentDisplay does not check that flag.
        _modelPreview.LoadClassicMount(ch, m.ShapeId, m.HideOrnament ? null : m.OrnamentItemId, m.DyeJson);
    }

    /// <summary>骑乘装饰槽：官方槽位底 + 装饰图标（优先按装饰名称取物品图标，否则复用预览缩略图）；无装饰时显示空槽。</summary>
    private void RenderOrnamentDisplay(MountInfoDto m)
    {
        if (_ornamentSlot == null)
        {
            return;
        }
        // An empty slot is painted when there is no mount or no ornament.
        if (m?.OrnamentItemId == null)
        {
            ItemCellRenderer.PaintOfficialSlot(_ornamentSlot, new ItemCellInfo(false, "", ""));
            return;
        }
        MountNetClient.MountOrnamentMeta orn = MountNetClient.TryGetOrnament(m.OrnamentItemId.Value);
        // With ornament metadata, the icon is looked up by the ornament's name and falls back to
        // the preview icon built from the metadata's OrnamentId. Without metadata, the preview
        // icon is built from the raw item id.
        Texture2D icon = orn != null
            ? (ItemIconLoader.LoadItemIcon(orn.Name) ?? MountNetClient.LoadMountPreviewIcon(m.ShapeId, orn.OrnamentId))
            : MountNetClient.LoadMountPreviewIcon(m.ShapeId, m.OrnamentItemId);
        ItemCellRenderer.PaintOfficialSlot(_ornamentSlot, new ItemCellInfo(
            true, orn?.Name ?? $"坐骑装饰#{m.OrnamentItemId.Value}", "",
            null, null, null, null, 0, 0, false, 0, false, ItemInstanceTooltip.Source.MountOrnament,
            IconOverride: icon, ItemId: m.OrnamentItemId.Value));
    }

    /// <summary>统驭召唤兽头像：4 个槽位按统驭顺序显示召唤兽头像，无则隐藏。</summary>
    private void RenderControlledPetSlots(MountInfoDto m)
    {
        // Always walks four slots, matching the four-pet limit shown in the header. A slot stays
        // hidden when its pet is not yet in _pets; FetchPetsForCurrentCharAsync redraws these
        // slots once pets arrive.
        System.Collections.Generic.List<long> ctrl = m?.ControlledPetIds ?? new System.Collections.Generic.List<long>();
        for (int i = 0; i < 4; i++)
        {
            TextureRect av = _petSlotAvatars[i];
            if (av == null)
            {
                continue;
            }
            if (m != null && i < ctrl.Count)
            {
                long pid = ctrl[i];
                PetListItemDto pet = System.Linq.Enumerable.FirstOrDefault(_pets, p => p.Id == pid);
                if (pet != null)
                {
                    // Model is used as the avatar shape unless it is blank, in which case Kind is
                    // used. The slot is shown only if a texture actually loaded.
                    string shape = string.IsNullOrWhiteSpace(pet.Model) ? pet.Kind : pet.Model;
                    av.Texture = OfficialAvatarLoader.LoadPetAvatar(shape, 36, false, pet.IsMutated,
                        pet.AuthCode, pet.VariantColorIndex, pet.MengyingThemeId, pet.ChildJinyiShapeId, pet.IsAdvanced);
                    av.Visible = av.Texture != null;
                    continue;
                }
            }
            av.Texture = null;
            av.Visible = false;
        }
    }

    private (string title, string body) BuildGrowthTooltip()
    {
        MountInfoDto m = CurrentMount();
        if (m == null)
        {
            return ("坐骑成长", "请先选择坐骑。");
        }
        // The second figure adds the bag counts of two item ids into a single total.
        int fulu = CountBagItemById(13037);
        int shiling = CountBagItemById(13035) + CountBagItemById(13036);
        return ($"成长详情 · {DisplayMountName(m)}",
            $"总成长：{m.TotalGrowth:F3}\n" +
            $"先天成长：{m.InitialGrowth:F3}（洗髓丹 1.15~1.30 / 福禄丹直达 1.35）\n" +
            $"后天成长：{m.PostNatalGrowth:F3} / 1.000\n" +
            $"摄灵珠灵气进度：{m.AuraProgress} / 100\n" +
            $"背包可用：福禄丹 x{fulu} · 摄灵珠/高阶灵珠 x{shiling}（可在「修炼」中使用）");
    }

    /// <summary>骑乘装饰槽悬浮：已穿戴时显示装饰名与修炼阶数，未穿戴时提示点击打开修炼。</summary>
    private (string title, string body) BuildMainSlotTooltip()
    {
        MountInfoDto m = CurrentMount();
        if (m == null)
        {
            return ("骑乘装饰", "请先选择坐骑。");
        }
        if (!m.OrnamentItemId.HasValue)
        {
            return ("骑乘装饰", "未穿戴装饰。\n点击打开修炼界面。");
        }
        // Falls back to a generic name when no ornament metadata exists; the realm is shown out of
        // 8.
        string oName = MountNetClient.TryGetOrnament(m.OrnamentItemId.Value)?.Name ?? "坐骑装饰";
        return (oName, $"修炼：{m.OrnamentRealm}/8阶\n点击卸下装饰并退回背包。");
    }

    private (string name, string desc) BuildPetSlotTooltip(int slotIndex)
    {
        MountInfoDto m = CurrentMount();
        if (m == null)
        {
            // Returns an empty title and body when there is no mount.
            return ("", "");
        }
        System.Collections.Generic.List<long> ctrl = m.ControlledPetIds ?? new System.Collections.Generic.List<long>();
        if (slotIndex < ctrl.Count)
        {
            long petId = ctrl[slotIndex];
            PetListItemDto pet = System.Linq.Enumerable.FirstOrDefault(_pets, p => p.Id == petId);
            // Uses the pet's name, or its kind when the name is blank, plus its level. If the pet
            // is not in _pets, its id is shown instead.
            string name = pet != null ? $"{(string.IsNullOrWhiteSpace(pet.Name) ? pet.Kind : pet.Name)}（{pet.Level}级）" : $"召唤兽 #{petId}";
            return (name, "点击管理统驭（最多 4 只），可查看或解除当前统驭关系。");
        }
        // Slots at or beyond the controlled count get the empty-slot text with the current count.
        string slotTitle = "空统驭槽位";
        string slotBody = $"当前已统驭 {ctrl.Count}/4 只召唤兽。\n点击管理统驭（最多4只）。";
        return (slotTitle, slotBody);
    }

    #endregion

    #region 按钮回调

    private void OnSwitchCharacterClicked()
    {
        System.Collections.Generic.List<CharacterDto> chars = ClientStore.Instance?.Characters;
        // Switching only makes sense with two or more characters.
        if (chars == null || chars.Count <= 1)
        {
            return;
        }
        System.Func<CharacterDto, string> eltNameText = c => $"{c.Name}（{c.Level}级）";
        string[] names = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(chars, eltNameText));
        OfficialModalHelper.ShowSelect("切换查看角色坐骑", names, idx =>
        {
            // The bounds check ignores a cancelled or out-of-range choice such as -1.
            if (idx >= 0 && idx < chars.Count)
            {
                SetTarget(chars[idx].Id);
            }
        });
    }

    private void OnOpenXiangRuiMallClicked()
    {
        WindowManager.Instance?.ShowWindow(WindowType.OfficialMall);
    }

    private async System.Threading.Tasks.Task OnToggleRideClickedAsync()
    {
        MountInfoDto m = CurrentMount();
        if (m == null || _actionInFlight)
        {
            return;
        }
        // Sending a null mount id dismounts; otherwise this mount's id is sent to ride it. The
        // in-flight check here is repeated inside RunMountMutationAsync.
        bool isRiding = (_activeRideId.HasValue && _activeRideId.Value == m.MountId) || m.IsActiveRide;
        await RunMountMutationAsync(() => MountNetClient.RideMountAsync(_targetCharId, isRiding ? null : m.MountId));
    }

    private void OnShowOrnamentSelectionChanged(bool showOrnament)
    {
        // Ignores programmatic changes made during RenderMainFields and any change made while a
        // request is running.
        if (_suppressOrnamentToggle || _actionInFlight)
        {
            return;
        }
        MountInfoDto m = CurrentMount();
        bool wantHide = !showOrnament;
        if (m == null || m.HideOrnament == wantHide)
        {
            return; // 数据已与勾选一致
        }
        // The request is fire-and-forget; the checkbox state is set again from the data on the
        // next render.
        _ = RunMountMutationAsync(() => MountNetClient.SetOrnamentVisibleAsync(_targetCharId, m.MountId, wantHide));
    }

    private void OnReleaseMountClicked()
    {
        MountInfoDto m = CurrentMount();
        if (m == null || _actionInFlight)
        {
            return;
        }
        // The release request is sent only when the user confirms. The lambda captures m, so it
        // releases the mount shown when the dialog opened even if the selection changes meanwhile.
        OfficialModalHelper.ShowConfirm("放生坐骑确认",
            $"确定放生坐骑【{DisplayMountName(m)}】({m.Level}级) 吗？\n放生后坐骑将永久离开（若穿戴装饰将退还至背包）。",
            () => _ = RunMountMutationAsync(() => MountNetClient.ReleaseMountAsync(_targetCharId, m.MountId)),
            null, "确认放生", "取 消");
    }

    private async System.Threading.Tasks.Task OnRenameClickedAsync()
    {
        MountInfoDto m = CurrentMount();
        if (m == null || _editName == null || _actionInFlight)
        {
            return;
        }
        // The name is trimmed. Blank or unchanged names (ordinal comparison with the displayed
        // name) only show a toast and send nothing.
        string newName = (_editName.GetText() ?? "").Trim();
        if (string.IsNullOrEmpty(newName))
        {
            ToastManager.Instance?.ShowToast("坐骑改名", "请先输入新的坐骑名称。", 2.2f, 0.4f, true);
            return;
        }
        if (string.Equals(newName, DisplayMountName(m), System.StringComparison.Ordinal))
        {
            ToastManager.Instance?.ShowToast("坐骑改名", "名称未发生变化。", 2.0f, 0.4f, true);
            return;
        }
        // Sets the flag itself instead of using RunMountMutationAsync, because it needs the call
        // result.
        _actionInFlight = true;
        RenderAll();
        try
        {
            MountNetClient.MountCallResult r = await MountNetClient.RenameMountAsync(_targetCharId, m.MountId, newName);
            if (r.Success)
            {
                // On success the name box is set to reload from the refreshed data; on failure the
                // typed text stays. Refresh runs either way.
                _lastSyncedNameMountId = 0;
            }
        }
        finally
        {
            _actionInFlight = false;
            Refresh();
        }
    }

    #endregion

    #region 数据入口

    /// <summary>
    /// Leaves the target unchanged when there are no characters. It keeps the current target if it
    /// still exists; otherwise it picks the party leader when that character is present, else the
    /// first character.
    /// </summary>
    private void EnsureValidTargetCharacter()
    {
        ClientStore store = ClientStore.Instance;
        if (store?.Characters == null || store.Characters.Count == 0)
        {
            return;
        }
        if (_targetCharId > 0 && System.Linq.Enumerable.Any(store.Characters, c => c.Id == _targetCharId))
        {
            return;
        }
        long leaderId = store.PartyLayout?.LeaderCharacterId ?? 0;
        _targetCharId = leaderId > 0 && System.Linq.Enumerable.Any(store.Characters, c => c.Id == leaderId)
            ? leaderId
            : store.Characters[0].Id;
    }

    private CharacterDto TargetCharacter()
    {
        ClientStore store = ClientStore.Instance;
        if (store?.Characters == null || store.Characters.Count == 0)
        {
            return null;
        }
        // Falls back to the first character when the id is not found, so the result can differ
        // from _targetCharId.
        return System.Linq.Enumerable.FirstOrDefault(store.Characters, c => c.Id == _targetCharId) ?? store.Characters[0];
    }

    /// <summary>
    /// Besides returning the mount, this resets _selectedMountId to the first mount whenever the
    /// selection is missing.
    /// </summary>
    private MountInfoDto CurrentMount()
    {
        if (_mounts.Count == 0)
        {
            return null;
        }
        MountInfoDto m = System.Linq.Enumerable.FirstOrDefault(_mounts, x => x.MountId == _selectedMountId);
        if (m != null)
        {
            return m;
        }
        _selectedMountId = _mounts[0].MountId;
        return _mounts[0];
    }

    private void SyncMountsFromCache()
    {
        if (_targetCharId <= 0)
        {
            // With no target, the list and active ride are cleared.
            _mounts.Clear();
            _activeRideId = null;
            return;
        }
        // Takes at most 10 mounts from the cache, and moves the selection to the first mount when
        // the old one is gone.
        _mounts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(MountNetClient.GetCachedMounts(_targetCharId), 10));
        _activeRideId = MountNetClient.GetCachedActiveRideId(_targetCharId);
        if (_mounts.Count > 0 && System.Linq.Enumerable.All(_mounts, m => m.MountId != _selectedMountId))
        {
            _selectedMountId = _mounts[0].MountId;
        }
    }

    private async System.Threading.Tasks.Task FetchCharacterMountsAndPetsAsync(bool forceMounts)
    {
        EnsureValidTargetCharacter();
        long charId = _targetCharId;
        // Only one mount fetch runs at a time; a second request while one is pending is ignored,
        // not merged with a force flag. If the target changed meanwhile, a fetch for the new
        // target starts once the pending one ends.
        if (charId <= 0 || _mountFetchInFlight)
        {
            return;
        }
        _mountFetchInFlight = true;
        try
        {
            await MountNetClient.GetMountsAsync(charId, forceMounts);
            // Results are dropped if the node has left the tree or the target changed during the
            // await.
            if (!IsInsideTree() || charId != _targetCharId)
            {
                return;
            }
            SyncMountsFromCache();
            RenderAll();
            TryFlushPendingOpenMode();
        }
        finally
        {
            _mountFetchInFlight = false;
            if (IsInsideTree() && charId != _targetCharId)
            {
                _ = FetchCharacterMountsAndPetsAsync(forceMounts);
            }
        }
        // Reached only when the mount step finished for the still-current target. Pets are fetched
        // once per character, after the mounts.
        if (_petsLoadedForCharId != charId)
        {
            await FetchPetsForCurrentCharAsync(false);
        }
    }

    private async System.Threading.Tasks.Task FetchPetsForCurrentCharAsync(bool force)
    {
        long charId = _targetCharId;
        if (charId <= 0 || _petFetchInFlight)
        {
            return;
        }
        // Skips the fetch when pets are already loaded for this character. An empty list is
        // fetched again each time.
        if (!force && _petsLoadedForCharId == charId && _pets.Count > 0)
        {
            return;
        }
        _petFetchInFlight = true;
        try
        {
            _pets = await MountNetClient.FetchPetsAsync(charId);
            // The list and its owner id are stored even if the target changed, but only the
            // current target's view is redrawn.
            _petsLoadedForCharId = charId;
            if (IsInsideTree() && charId == _targetCharId)
            {
                RenderControlledPetSlots(CurrentMount());
                // 统驭管理弹窗若开着 → 实时刷新可选宠列表
                if (_summonDialog != null && _summonDialog.Visible)
                {
                    RenderSummonSubDialog();
                }
            }
        }
        finally
        {
            _petFetchInFlight = false;
        }
    }

    private async System.Threading.Tasks.Task RunMountMutationAsync(System.Func<System.Threading.Tasks.Task<MountNetClient.MountCallResult>> op)
    {
        // Overlapping mutations are dropped, not queued.
        if (_actionInFlight)
        {
            return;
        }
        _actionInFlight = true;
        // Rendering with the flag set disables the action buttons while the call runs.
        RenderAll();
        try
        {
            // The call result is not inspected here; Refresh in finally clears the busy state
            // whether the call succeeds, fails or throws.
            await op();
        }
        finally
        {
            _actionInFlight = false;
            Refresh();
        }
    }

    #endregion
}
