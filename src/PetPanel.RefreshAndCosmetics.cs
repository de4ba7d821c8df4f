/*
 * Fills the official-skin pet panel from the current pet, pending attribute points and the preview
 * stats, and decides which cosmetic buttons and dialogs are shown. RefreshOfficialPet writes every
 * label and button through _officialHost and uses SetOfficialDerivedRow for each stat that has a
 * current column and an added column. SyncOfficialCosmeticControls caches the base key, child
 * flag, advanced-form flag and shenshou flag, then passes its results to the three-argument
 * SyncOfficialLeftButtons. The parameterless overload reuses those cached fields, so it only gives
 * current results after SyncOfficialCosmeticControls has run for the shown model.
 * OnAdvanceCheckToggled changes the preview, and in view mode it also replaces the _currentPet
 * record.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using OfficialKit = DORSAREN.UI.OfficialKit;

public partial class PetPanel : DataBoundPanel, DORSAREN.UI.OfficialKit.IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Redraws the whole panel. When rebuildList is true, the list rows are rebuilt first;
    /// otherwise only their selection state is refreshed. With no official host it does nothing.
    /// </summary>
    private void RefreshOfficialPet(bool rebuildList = false)
    {
        if (_officialHost == null) return;
        SyncOfficialViewMode();
        if (rebuildList) RebuildOfficialPetListRows();
        else RefreshOfficialPetRowsSelectionOnly();
        var pet = _currentPet;
        var editable = CanEditPet();
        // Any unconfirmed point in any of the five pending slots counts as pending. This turns on
        // the hint, the confirm button and the speed-text mode.
        bool hasPend = _petPend.Sum() > 0;
        bool previewAligned = pet != null && IsPetPreviewAligned();
        // Preview stats are used only when IsPetPreviewAligned agrees with the current pet.
        // Otherwise deriv is null, and every delta below falls to 0.
        var deriv = previewAligned ? _petPreviewDto : null;

        string? pendingHint = pet != null && hasPend ? CurrentPetPendingHint() : null;
        bool codexOther = IsCodexOtherModel(pet);
        // The codex is looked up by Model, then by Name. A codex-other model or a missing entry
        // gives level 0, which still displays as "0" when a pet exists.
        int petReqLevel = !codexOther && pet != null ? (PetCodexSource.Get(pet.Model ?? pet.Name)?.ReqLevel ?? 0) : 0;
        string limitText = pet == null ? "参战等级：-" : $"参战等级：{petReqLevel}";
        _officialHost.SetRichText("PanelModelView/RichLabelLimitLevel", limitText, 0xFFFFFF, 1, 0xFFFFFF);

        int charCap = ResolveCurrentCharacterCarryLimit();
        string limitNums = _codexMode ? "召唤兽图鉴预览" : $"召唤兽携带数量：{_displayPets.Count}/{charCap}";
        _officialHost.SetRichText("PanelAttributeView/PanelLeft/RichLabelLimitNums", limitNums, 0xFFFFFF, 1, 0xFFFFFF);

        // Codex-other models hide every edit action. The watch button stays visible and only needs
        // a pet.
        bool showPetActions = !codexOther;
        if (_officialCanZhanBtn != null)
        {
            _officialCanZhanBtn.Visible = showPetActions;
            _officialCanZhanBtn.CaptionText = pet?.Battling == true ? "休息" : "参战";
            _officialCanZhanBtn.SetDisabledState(!editable);
        }
        if (_officialRenameBtn != null) { _officialRenameBtn.Visible = showPetActions; _officialRenameBtn.SetDisabledState(!editable); }
        if (_officialTrainBtn != null) { _officialTrainBtn.Visible = showPetActions; _officialTrainBtn.SetDisabledState(!editable); }
        if (_officialReleaseBtn != null) { _officialReleaseBtn.Visible = showPetActions; _officialReleaseBtn.SetDisabledState(!editable); }
        if (_officialWatchBtn != null) { _officialWatchBtn.Visible = true; _officialWatchBtn.SetDisabledState(pet == null); }
        if (_officialAppraiseBtn != null) { _officialAppraiseBtn.Visible = showPetActions; _officialAppraiseBtn.SetDisabledState(!editable); }
        if (_officialFusionBtn != null)
        {
            _officialFusionBtn.Visible = showPetActions;
            // Fusion ignores CanEditPet. It is blocked only in view, codex or battle read-only
            // mode.
            _officialFusionBtn.SetDisabledState(_isViewMode || _codexMode || _battleReadOnly);
        }

        int deltaMagAtk = pet?.MagicDamage ?? 0;
        int deltaMagDef = pet?.MagicDefense ?? 0;

        // Each delta is preview minus current. For example, deriv.MaxHp 1200 with HpMax 1000 gives
        // 200, so the row reads "HpCur/1200" with a "+200" column.
        int hpDelta = deriv != null && pet != null ? deriv.MaxHp - pet.HpMax : 0;
        int mpDelta = deriv != null && pet != null ? deriv.MaxMp - pet.MpMax : 0;
        int atkDelta = deriv != null && pet != null ? deriv.Damage - pet.Atk : 0;
        int defDelta = deriv != null && pet != null ? deriv.Defense - pet.Def : 0;
        int spdDelta = deriv != null && pet != null ? deriv.Speed - pet.Spd : 0;
        // The magic deltas skip the pet null check because the two magic bases above already fall
        // back to 0. Their label text is still empty when there is no pet.
        int magDelta = deriv != null ? deriv.MagicDamage - deltaMagAtk : 0;
        int magDefDelta = deriv != null ? deriv.MagicDefense - deltaMagDef : 0;

        // Only the HP row gets the pending hint, so at most one row shows hint text in place of a
        // number.
        SetOfficialDerivedRow("RichLabelCurHp", "RichLabelAddHp", pet == null ? string.Empty : $"{pet.HpCur}/{pet.HpMax + hpDelta}", previewAligned ? hpDelta : 0, 104f, pendingHint);
        SetOfficialDerivedRow("RichLabelCurMp", "RichLabelAddMp", pet == null ? string.Empty : $"{pet.MpCur}/{pet.MpMax + mpDelta}", previewAligned ? mpDelta : 0);
        SetOfficialDerivedRow("RichLabelCurAtk", "RichLabelAddAtk", pet == null ? string.Empty : (pet.Atk + atkDelta).ToString(), previewAligned ? atkDelta : 0);
        SetOfficialDerivedRow("RichLabelCurDef", "RichLabelAddDef", pet == null ? string.Empty : (pet.Def + defDelta).ToString(), previewAligned ? defDelta : 0);
        // The separate battle speed shows only when nothing is pending and it differs from the
        // base speed. Then the speed label moves left from 46 to 36 and widens from 104 to 124.
        bool showBattleSpd = pet != null && !hasPend && pet.BattleSpd > 0 && pet.BattleSpd != pet.Spd;
        string speedText = pet == null ? string.Empty : FormatPetSpeedText(pet, spdDelta, hasPend);
        var speedLabel = _officialHost.Field<OfficialKit.OfficialRichText>("PanelAttributeView/PanelLeft/RichLabelCurSpeed");
        if (speedLabel != null)
        {
            speedLabel.FontSize = 16;
            speedLabel.OffsetLeft = showBattleSpd ? 36f : 46f;
        }
        SetOfficialDerivedRow(
            "RichLabelCurSpeed",
            "RichLabelAddSpeed",
            speedText,
            previewAligned ? spdDelta : 0,
            showBattleSpd ? 124f : 104f);
        SetOfficialDerivedRow("RichLabelCurMagAtk", "RichLabelAddMagAtk", pet == null ? string.Empty : (deltaMagAtk + magDelta).ToString(), previewAligned ? magDelta : 0);
        SetOfficialDerivedRow("RichLabelCurMagDef", "RichLabelAddMagDef", pet == null ? string.Empty : (deltaMagDef + magDefDelta).ToString(), previewAligned ? magDefDelta : 0);

        var editPos = OfficialKit.OfficialSkinPresets.Vec(8f, 0f);
        // A star-formatted name is used only outside codex mode and when the star level is
        // positive. Otherwise the raw name is used, and a null name becomes empty.
        string nameTxt = pet == null ? string.Empty
            : (_codexMode || pet.StarLevel <= 0
                ? (pet.Name ?? string.Empty)
                : FormatPetStarDisplayName(pet.Name, pet.StarLevel));
        _officialHost.SetInputText("PanelAttributeView/PanelRight/EditCurName", nameTxt, true, colorRgb: 0x121423, textOffset: editPos);
        _officialHost.SetInputText("PanelAttributeView/EditCurHonest", pet?.Loyalty.ToString() ?? string.Empty, true, colorRgb: 0x121423, textOffset: editPos);
        // The order must match _petPend indices 0 to 4, the _officialAddBtns and _officialSubBtns
        // slots, and the icon suffixes 1 to 5, because all of them are indexed by bi.
        var bases = new (string node, int cur, int pend)[]
        {
            ("RichLabelCurCor", pet?.Vit ?? 0, _petPend[0]),
            ("RichLabelCurMag", pet?.Mag ?? 0, _petPend[1]),
            ("RichLabelCurStr", pet?.Str ?? 0, _petPend[2]),
            ("RichLabelCurRes", pet?.End ?? 0, _petPend[3]),
            ("RichLabelCurSpe", pet?.Agi ?? 0, _petPend[4]),
        };
        int remain = PetFreeRemain();
        for (int bi = 0; bi < bases.Length; bi++)
        {
            var (node, cur, pend) = bases[bi];
            // The shown value is the current value plus pending points. It is drawn in the danger
            // colour as soon as that attribute has any pending point.
            int color = pend > 0 ? DangerTextRgb : 0x121423;
            _officialHost.SetRichText("PanelAttributeView/PanelRight/" + node, pet == null ? string.Empty : (cur + pend).ToString(), color, 0);
            if (_officialAddBtns != null && _officialAddBtns[bi] != null)
            {
                _officialAddBtns[bi].Visible = showPetActions;
                // Add needs free points left. Subtract needs points pending on this same
                // attribute, so it cannot go below the stored value.
                _officialAddBtns[bi].SetDisabledState(!editable || remain <= 0);
            }
            if (_officialSubBtns != null && _officialSubBtns[bi] != null)
            {
                _officialSubBtns[bi].Visible = showPetActions;
                _officialSubBtns[bi].SetDisabledState(!editable || pend <= 0);
            }
            var addIcon = _officialHost.Field<CanvasItem>($"PanelAttributeView/PanelRight/ImageIconAdd{bi + 1}");
            if (addIcon != null) addIcon.Visible = showPetActions;
            var redIcon = _officialHost.Field<CanvasItem>($"PanelAttributeView/PanelRight/ImageIconRed{bi + 1}");
            if (redIcon != null) redIcon.Visible = showPetActions;
        }
        // The remaining-points label switches to the success colour while free points are left.
        int wuxing = remain > 0 ? SuccessTextRgb : 0x121423;
        _officialHost.SetRichText("PanelAttributeView/PanelRight/RichLabelCurPoint", pet == null ? string.Empty : remain.ToString(), wuxing, 0);
        if (_officialConfirmPointBtn != null)
        {
            _officialConfirmPointBtn.Visible = showPetActions;
            _officialConfirmPointBtn.SetDisabledState(!editable || !hasPend);
        }
        if (_officialAutoPointBtn != null)
        {
            _officialAutoPointBtn.Visible = showPetActions;
            _officialAutoPointBtn.SetDisabledState(!editable || remain <= 0);
        }

        var bar = _officialHost.Field<OfficialKit.OfficialProgressBar>("PanelAttributeView/ProgressExpProgress");
        if (bar != null)
        {
            // ExpMax of 0 gives 0 instead of dividing by zero. For example, 250/1000 fills a
            // quarter of the bar, and values over the maximum are clamped to full.
            float ratio = pet != null && pet.ExpMax > 0 ? Mathf.Clamp((float)pet.ExpCur / pet.ExpMax, 0f, 1f) : 0f;
            bar.SetRatio(ratio);
        }
        _officialHost.SetRichText("PanelAttributeView/RichLabelExpValue", pet == null ? "0/0" : $"{pet.ExpCur}/{pet.ExpMax}", 0xFFFFFF, 1, 0x1A120B);
        // The quality sub-panel refreshes last, after the attribute view has been filled.
        _qual?.RefreshOfficial();
    }

    /// <summary>改当前值标签色 + 填新增列 + 改收窄。delta&lt;=0 且不存在 pendingHint 时隐藏新增列；delta&gt;0 用 +差值；delta&lt;=0 但有 pendingHint 时用提示文字（「失败」为 DangerTextRgb，其余为 6044190）。</summary>
    private void SetOfficialDerivedRow(string curNode, string addNode, string curVal, int delta, float normalWidth = 104f, string? pendingHint = null)
    {
        // The hint is used only when there is no positive delta. A real preview increase always
        // takes precedence over the text.
        bool hasHint = delta <= 0 && !string.IsNullOrEmpty(pendingHint);
        var cur = _officialHost!.Field<OfficialKit.OfficialRichText>("PanelAttributeView/PanelLeft/" + curNode);
        // When the added column is shown, the current column shrinks to 48 wide so the two do not
        // overlap at 96.
        if (cur != null) cur.OffsetRight = cur.OffsetLeft + (delta > 0 || hasHint ? 48f : normalWidth);
        // Any non-zero delta, even a negative one, colours the current value. A delta of -5
        // colours it but hides the added column, because only positive deltas get a "+" entry.
        int color = delta != 0 ? DangerTextRgb : 0x121423;
        _officialHost.SetRichText("PanelAttributeView/PanelLeft/" + curNode, curVal, color, 0);
        var add = _officialHost.Field<OfficialKit.OfficialRichText>("PanelAttributeView/PanelLeft/" + addNode);
        if (add != null)
        {
            add.Visible = delta > 0 || hasHint;
            if (delta > 0)
            {
                add.OffsetLeft = 96f; add.OffsetRight = 152f;
                add.EdgeLen = 0; add.DefaultColorRgb = DangerTextRgb; add.SetContent("+" + delta);
            }
            else if (hasHint)
            {
                add.OffsetLeft = 96f; add.OffsetRight = 152f;
                add.EdgeLen = 0;
                // Only the exact hint "失败" gets the danger colour. Every other hint uses the fixed
                // brown value.
                add.DefaultColorRgb = pendingHint == "失败" ? DangerTextRgb : 0x5C3A1E;
                add.SetContent(pendingHint!);
            }
        }
    }

    /// <summary>
    /// The child's jinyi form is cleared before the advanced flag is set, so the preview never
    /// shows both at once. In view mode, the record copy in _currentPet is kept in step through
    /// with-expressions.
    /// </summary>
    private void OnAdvanceCheckToggled(bool on)
    {
        // 先把孩子清为本体（显式 0 = 本体），再设进阶。
        if (_cosmeticIsChild && _modelPreview is { ChildJinyiShapeId: > 0 })
        {
            _modelPreview.SetChildJinyi(0);
            if (_currentPet != null && _isViewMode)
                _currentPet = _currentPet with { ChildJinyiShapeId = 0 };
        }
        _modelPreview?.SetAdvanced(on);
        if (_currentPet != null && _isViewMode)
            _currentPet = _currentPet with { IsAdvanced = on };
        // An open jinyi dialog is rebuilt because its rows depend on the form just changed. The
        // left buttons are then resynced so the form caption and colour count follow the new
        // IsAdvanced.
        if (_childJinyiDialog?.Visible == true) RebuildChildJinyiRows();
        SyncOfficialLeftButtons();
    }

    // ===================== 经典皮肤按钮 =====================
    private void SetupClassicCosmeticButtons(Control box)
    {
        // Both buttons start hidden. SyncOfficialCosmeticControls decides later whether each one
        // appears.
        if (box == null) return;
        // 左：形态切换（80×24）；右：梦影（80×24）
        const float LW = 80f, LH = 24f;
        // The buttons sit on the box's bottom edge with a 2-pixel margin, and the position is
        // clamped at 0. A box 100 high gives rowY = 100 - 24 - 2 = 74.
        float rowY = Mathf.Max(0f, box.Size.Y - LH - 2f);
        // A left click steps the jinyi cycle forward by one. The returned task is discarded, so
        // failures are not awaited here.
        _classicShapeBtn = OfficialKit.OfficialModalHelper.CreatePresetButton(
            box, "ClassicShapeBtn", "锦衣", 2f, rowY, LW, LH,
            () => { _ = CycleChildJinyiAsync(1); });
        _classicShapeBtn.Visible = false;
        _classicShapeBtn.GuiInput += ev =>
        {
            // A right click opens the direct-pick list instead. AcceptEvent stops the click from
            // reaching the controls underneath.
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                ToggleChildJinyiDialog();
                _classicShapeBtn.AcceptEvent();
            }
        };
        AttachTooltip(_classicShapeBtn, "孩子形态切换", "左键顺次切换孩子本体与官服孩子锦衣形态；右键展开锦衣直选列表。");
        // The x position is measured from the right edge: box width - 80 - 2, clamped at 0.
        _classicSuitBtn = OfficialKit.OfficialModalHelper.CreatePresetButton(
            box, "ClassicSuitBtn", "梦影", Mathf.Max(0f, box.Size.X - LW - 2f), rowY, LW, LH,
            ToggleMengyingDialog);
        _classicSuitBtn.Visible = false;
        AttachTooltip(_classicSuitBtn, "召唤兽梦影绘卷", "点击打开召唤兽梦影绘卷，随时无条件免费切换造型。");
    }

    /// <summary>
    /// 造型相关按钮的可见性/可用性与弹窗显隐：缓存造型身份（孩子/进阶/超级），
    /// 再据此同步形态、梦影、锦衣按钮与左侧按钮。</summary>
    private void SyncOfficialCosmeticControls(string baseKey, bool isChild)
    {
        // These cached fields are what the parameterless SyncOfficialLeftButtons and
        // OnAdvanceCheckToggled read later. A null key is stored as empty, which disables every
        // cosmetic preview.
        _cosmeticBaseKey = baseKey ?? string.Empty;
        _cosmeticIsChild = isChild;
        // In codex mode, the viewed pet's name is tried first. In all cases the base key is the
        // fallback.
        var codexEntry = _codexMode && _viewModePet != null ? PetCodexSource.Get(_viewModePet.Name) : null;
        codexEntry ??= PetCodexSource.Get(_cosmeticBaseKey);
        // A codex star override wins when it is positive; otherwise the entry's star level is
        // used. Outside codex mode, the pet's stars are clamped to 0–3.
        int starLv = _codexMode
            ? (_codexStarLevel > 0 ? _codexStarLevel : codexEntry?.StarLevel ?? 0)
            : Math.Clamp(_currentPet?.StarLevel ?? 0, 0, 3);
        // Three lookups are tried in order: the appearance at this star level, then star 0 (only
        // when stars are positive), then the plain entry. The first one that can be rendered marks
        // a transform stage.
        bool hasTransformStage = !string.IsNullOrEmpty(_cosmeticBaseKey)
            && OfficialSummonAppearances.TryGetStar(_cosmeticBaseKey, starLv, out var starEntry)
            && OfficialSummonAppearances.CanRender(starEntry);
        if (!hasTransformStage && starLv > 0 && !string.IsNullOrEmpty(_cosmeticBaseKey)
            && OfficialSummonAppearances.TryGetStar(_cosmeticBaseKey, 0, out starEntry)
            && OfficialSummonAppearances.CanRender(starEntry))
            hasTransformStage = true;
        if (!hasTransformStage && !string.IsNullOrEmpty(_cosmeticBaseKey)
            && OfficialSummonAppearances.TryGet(_cosmeticBaseKey, out starEntry)
            && OfficialSummonAppearances.CanRender(starEntry))
            hasTransformStage = true;
        bool hasStarSource = (codexEntry is { StarLevel: > 0 }) || _codexStarLevel > 0
            || (!_codexMode && (_currentPet?.StarLevel ?? 0) > 0);
        // The appearance table decides first. The derived rule (any child, or HasAdvancedForm) is
        // used only when nothing supplies a star level.
        _cosmeticHasAdv = !string.IsNullOrEmpty(_cosmeticBaseKey)
            // 形象表优先；无星级来源时退回派生判定。
            && (hasTransformStage
                || (!hasStarSource
                    && (isChild
                        || PetModelPreview.HasAdvancedForm(_cosmeticBaseKey))));
        // A codex shenshou entry counts, and so does a non-child key that starts with "超级".
        _cosmeticIsShenshou = (codexEntry != null && codexEntry.IsShenshou)
            || (!isChild && _cosmeticBaseKey.StartsWith("超级", StringComparison.Ordinal));

        bool codexOther = IsCodexOtherModel(null);
        // In battle read-only mode, cosmetics can still be previewed when view mode is also on.
        bool canPreviewCosmetic = !codexOther && !string.IsNullOrEmpty(_cosmeticBaseKey)
            && (!_battleReadOnly || _isViewMode);
        // More than one preview colour counts as a colour change. For non-shenshou models, more
        // than one variant scheme for the current advanced state also counts.
        bool hasColorChange = canPreviewCosmetic
            && ((_modelPreview != null && _modelPreview.ColorCount > 1)
                || (!_cosmeticIsShenshou
                   && OfficialSummonCosmetics.GetVariantSchemeCount(_cosmeticBaseKey, _modelPreview?.IsAdvanced ?? false) > 1));
        bool hasMengying = canPreviewCosmetic && OfficialSummonCosmetics.GetMengyingOptions(_cosmeticBaseKey).Count > 0;
        bool hasJinyi = canPreviewCosmetic && isChild;

        if (_officialShapeBtn != null)
        {
            _officialShapeBtn.Visible = canPreviewCosmetic;
            _officialShapeBtn.MouseFilter = Control.MouseFilterEnum.Stop;
            // The shape button stays visible whenever preview is possible, but it is enabled only
            // with mengying options or for a child.
            _officialShapeBtn.SetDisabledState(!(hasMengying || isChild));
        }
        if (_officialSuitBtn != null)
        {
            _officialSuitBtn.Visible = !codexOther;
            // The suit button can be shown but is always disabled, and it ignores the mouse so
            // clicks pass through.
            _officialSuitBtn.SetDisabledState(true);
            _officialSuitBtn.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
        if (_classicShapeBtn != null) _classicShapeBtn.Visible = canPreviewCosmetic && _cosmeticIsChild;
        if (_classicSuitBtn != null) _classicSuitBtn.Visible = hasMengying;
        SyncOfficialLeftButtons(canPreviewCosmetic, hasMengying, hasColorChange);

        // 弹窗开着却失去条件则关闭，否则重建内容。
        if (_mengyingDialog != null)
        {
            if (!hasMengying) _mengyingDialog.Hide();
            else if (_mengyingDialog.Visible) RebuildMengyingRows();
        }
        if (_childJinyiDialog != null)
        {
            if (!hasJinyi) _childJinyiDialog.Hide();
            else if (_childJinyiDialog.Visible) RebuildChildJinyiRows();
        }
    }

    /// <summary>
    /// Recomputes the same three flags as SyncOfficialCosmeticControls, but from the cached key and
    /// flags. It does not re-derive _cosmeticHasAdv or _cosmeticIsShenshou.
    /// </summary>
    private void SyncOfficialLeftButtons()
    {
        bool codexOther = IsCodexOtherModel(null);
        bool canPreviewCosmetic = !codexOther && !string.IsNullOrEmpty(_cosmeticBaseKey)
            && (!_battleReadOnly || _isViewMode);
        bool hasMengying = canPreviewCosmetic
            && OfficialSummonCosmetics.GetMengyingOptions(_cosmeticBaseKey).Count > 0;
        bool hasColorChange = canPreviewCosmetic
            && ((_modelPreview != null && _modelPreview.ColorCount > 1)
                || (!_cosmeticIsShenshou
                   && OfficialSummonCosmetics.GetVariantSchemeCount(_cosmeticBaseKey, _modelPreview?.IsAdvanced ?? false) > 1));
        SyncOfficialLeftButtons(canPreviewCosmetic, hasMengying, hasColorChange);
    }

    private void SyncOfficialLeftButtons(bool canPreviewCosmetic, bool hasMengying, bool hasMultiColor)
    {
        // Non-shenshou models can always dye while preview is possible. A shenshou can dye only
        // when the preview reports more than one colour.
        bool dyeAvailable = canPreviewCosmetic && (!_cosmeticIsShenshou || (_modelPreview != null && _modelPreview.ColorCount > 1));
        if (_officialDyeBtn != null)
        {
            OfficialKit.OfficialSkinPresets.ApplyBox(_officialDyeBtn, 8f, 7f, 16f, 16f);
            _officialDyeBtn.CaptionText = "";
            _officialDyeBtn.Visible = dyeAvailable;
            _officialDyeBtn.SetDisabledState(!dyeAvailable);
        }

        // Outside codex mode, the pet's stars are clamped to 0–3. Codex mode starts from 0 here
        // and uses displayStarLevel below.
        int starLevel = !_codexMode && _currentPet != null ? Math.Clamp(_currentPet.StarLevel, 0, 3) : 0;
        bool staticStarLeftIcon = canPreviewCosmetic && ((_codexMode && _cosmeticIsShenshou) || starLevel > 0);
        // The star button becomes clickable in codex mode only for a shenshou that has star stages
        // in either the appearance table or the codex for stars 1 to 3.
        bool animatedStarLeftIcon = (_codexMode
            && _cosmeticIsShenshou
            && canPreviewCosmetic
            && (OfficialSummonAppearances.HasStarStages(_cosmeticBaseKey)
                || PetCodexSource.TryGetStarStage(_cosmeticBaseKey, 1, out _)
                || PetCodexSource.TryGetStarStage(_cosmeticBaseKey, 2, out _)
                || PetCodexSource.TryGetStarStage(_cosmeticBaseKey, 3, out _)));
        if (_officialStarBtn != null)
        {
            OfficialKit.OfficialSkinPresets.ApplyBox(_officialStarBtn, 120f, 5f, 61f, 22f);
            _officialStarBtn.Visible = staticStarLeftIcon;
            _officialStarBtn.MouseFilter = _codexMode ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
            _officialStarBtn.SetDisabledState(_codexMode && !animatedStarLeftIcon);
            // Codex mode shows the override star level if it is set, else the viewed pet's codex
            // stars. A pet's own stars are used only outside codex mode.
            int displayStarLevel = _codexMode
                ? (_codexStarLevel > 0 ? _codexStarLevel : _viewModePet != null ? PetCodexSource.Get(_viewModePet.Name)?.StarLevel ?? 0 : 0)
                : starLevel;
            if (displayStarLevel <= 0)
            {
                _officialStarBtn.CaptionText = "初始";
                _officialStarBtn.CaptionOffset = OfficialKit.OfficialSkinPresets.Vec(9f, 0f);
                foreach (var icon in _officialStarIcons)
                    icon.Visible = false;
            }
            else
            {
                displayStarLevel = Math.Clamp(displayStarLevel, 1, 3);
                _officialStarBtn.CaptionText = "";
                _officialStarBtn.CaptionOffset = Vector2.Zero;
                // The stars are centred in a 40-wide slot that starts at 19. Three stars use step
                // 12 and width 40, giving icons at 19, 31 and 43. Two stars use width 30 and start
                // at 24, giving 24 and 38. One star sits at 31.
                float step = displayStarLevel == 3 ? 12f : 14f;
                float groupWidth = 16f + (displayStarLevel - 1) * step;
                float start = 19f + (40f - groupWidth) * 0.5f;
                for (int i = 0; i < _officialStarIcons.Count; i++)
                {
                    var icon = _officialStarIcons[i];
                    bool visible = i < displayStarLevel;
                    icon.Visible = visible;
                    if (visible)
                        OfficialKit.OfficialSkinPresets.ApplyBox(icon, Mathf.Round(start + i * step), 3f, 16f, 15f);
                }
            }
        }

        bool buildAvailable = _codexMode && _cosmeticIsShenshou && canPreviewCosmetic;
        // The build toggle needs magic skills, either on the viewed pet or in the codex entry for
        // the base key. Without them the box shows but the button stays disabled.
        _canToggleBuild = buildAvailable
            && ((_viewModePet?.SkillsMagic?.Count ?? 0) > 0
                || (PetCodexSource.Get(_cosmeticBaseKey)?.SkillsMagic?.Length ?? 0) > 0);
        if (_officialBuildBox != null)
        {
            _officialBuildBox.Visible = buildAvailable;
            OfficialKit.OfficialSkinPresets.ApplyBox(_officialBuildBox, 6f, 29f, 38f, 22f);
        }
        _officialBuildLabel?.SetContent(_magicBuild ? "法术" : "物理");
        if (_officialBuildBtn != null)
        {
            _officialBuildBtn.Visible = buildAvailable;
            _officialBuildBtn.SetDisabledState(!_canToggleBuild);
            _officialBuildBtn.CaptionText = "";
            OfficialKit.OfficialSkinPresets.ApplyBox(_officialBuildBtn, 46f, 29f, 22f, 22f);
        }

        // A shenshou with no advanced form shows the form button disabled. The caption prefers 锦衣,
        // then 进阶, then 初阶.
        bool hasAdvancedForm = _cosmeticIsChild || _cosmeticHasAdv;
        bool leftFormAvailable = canPreviewCosmetic && (_cosmeticIsShenshou || hasAdvancedForm);
        if (_officialLeftShapeBtn != null)
        {
            _officialLeftShapeBtn.Visible = leftFormAvailable;
            _officialLeftShapeBtn.SetDisabledState(!hasAdvancedForm);
            bool advanced = _modelPreview?.IsAdvanced == true;
            bool childJinyi = _cosmeticIsChild && (_modelPreview?.ChildJinyiShapeId ?? 0) > 0;
            _officialLeftShapeBtn.CaptionText = childJinyi ? "锦衣" : advanced ? "进阶" : "初阶";
            OfficialKit.OfficialSkinPresets.ApplyBox(_officialLeftShapeBtn, 6f, 110f, 42f, 20f);
        }
        // Quality, cifu and advance controls are synced last, after the cosmetic flags above have
        // been set.
        SyncQualCifuAndAdvance();
    }

    /// <summary>
    /// Closes every popup this panel can open, including the carry-expand dialog and the quality
    /// cifu popup. Dialogs that were never created are skipped.
    /// </summary>
    private void HideOfficialCosmeticPopups()
    {
        _mengyingDialog?.Hide();
        _childJinyiDialog?.Hide();
        HidePetCarryExpandDialog();
        _qual?.HideOfficialCifuPopup();
    }
}
