/*
 * Drives the pet panel's model preview, skill-grid paging, pending attribute-point preview and
 * confirmation, and the per-pet actions: rename, battle or rest, appraise, tame and release.
 * UpdateModelPreview resolves a codex entry and a star tier, walks a chain of official appearance
 * lookups, then loads either that official appearance or the plain model before refreshing skill
 * slots or star blessings. The five pending point counts in _petPend feed SchedulePetAttrPreview,
 * which cancels the previous request, bumps _petPreviewSeq and starts a debounced server preview
 * whose reply is kept only while sequence, selected pet and pending points still match.
 * IsPetPreviewAligned and CurrentPetPendingHint read that shared preview state. Server actions go
 * through PetOpsClient and report through Feedback; release confirmation uses a token counter so
 * callbacks from a superseded dialog do nothing.
 */
using DORSAREN.Client.Battle;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using DORSAREN;

/// <summary>
/// 召唤兽界面 - 完全对齐元素 451 按钮 + 侧边 Tab。
/// </summary>
public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    // ============================================================
    // 模型预览更新
    // ============================================================
    private void UpdateModelPreview(string modelName)
    {
        // Without a preview node the method returns before resetting _codexStarLevel or
        // _actionIdx, so both keep their previous values.
        if (_modelPreview == null) return;
        _codexStarLevel = 0; // 切宠物窗口 → 默认显示最低星级（0 技能信息）
        // 取知识库键名作实际预览对象。两条路径：
        // 1) 主角色列表（_codexMode=false）进阶召唤兽也要转请知识库键
        //    （如 "进阶宝宝龙" 要预览 "宝宝龙"）· 否则 PetModelService.Resolve 找不到动作。
        // 2) 图鉴模式（_codexMode=true）直接用 _viewModePet.Name。
        string pn = !string.IsNullOrEmpty(modelName) ? modelName : (_viewModePet?.Name ?? _currentPet?.Name ?? "");
        // 图鉴模式：优先精确数码图鉴条目 · 查不到原始名再退剥「进阶」正渲染
        var ce = (_codexMode && _viewModePet != null)
            ? PetCodexSource.Get(_viewModePet.Name)
            : null;
        // In the main window this stripped-name lookup is the only source of ce; in codex mode it
        // runs only after the exact-name lookup returned null.
        if (ce == null) ce = PetCodexSource.Get(AdvancedBase(pn));
        OfficialSummonAppearances.Entry appearance = null;
        // 图鉴用真实星级 0..3 selector；主角色窗口按当前宠物真实星级展示。
        int previewStarForAssets = _codexMode
            ? 0
            : System.Math.Clamp(_currentPet?.StarLevel ?? 0, 0, 3);
        // Codex mode takes the tier from the codex entry, the main window from the pet's clamped
        // star; e.g. StarLevel 5 clamps to 3 and counts as advanced, while no current pet gives 0
        // and does not.
        bool isAdvancedView = _codexMode
            ? (ce != null && ce.StarLevel > 0)
            : previewStarForAssets > 0;
        // Only a codex entry with a star above 0 switches the asset key to the entry's own name;
        // every other case uses the name with any 进阶 prefix removed.
        string assetModel = _codexMode && ce != null && ce.StarLevel > 0 ? (ce.Name ?? modelName) : AdvancedBase(pn);
        string assetCanonicalModel = _codexMode ? (ce?.Name ?? assetModel) : assetModel;
        int assetStar = _codexMode ? (ce?.StarLevel ?? 0) : previewStarForAssets;
        // Appearance lookup chain: each later step runs only while hasAdvancedAssets is still
        // false, so the first renderable match wins and appearance holds that match.
        bool hasAdvancedAssets = !string.IsNullOrEmpty(assetCanonicalModel)
            && OfficialSummonAppearances.TryGetStar(assetCanonicalModel, assetStar, out appearance)
            && OfficialSummonAppearances.CanRender(appearance);
        // Main window only: retry at the same star with the codex entry's name when it differs
        // from the key just tried.
        if (!hasAdvancedAssets && !_codexMode && ce != null && !string.IsNullOrEmpty(ce.Name)
            && !string.Equals(ce.Name, assetCanonicalModel, StringComparison.Ordinal))
        {
            hasAdvancedAssets = OfficialSummonAppearances.TryGetStar(ce.Name, assetStar, out appearance)
                && OfficialSummonAppearances.CanRender(appearance);
        }
        if (!hasAdvancedAssets && assetStar > 0 && !string.IsNullOrEmpty(assetCanonicalModel))
        {
            // Element 564/565 keep the main-window star selection but their advanced portrait,
            // component, and accessory tables stop at the tier-one star. Higher stars continue
            // to use the base-star default parade while keeping star text/cifu and aura/action state.
            hasAdvancedAssets = OfficialSummonAppearances.TryGetStar(assetCanonicalModel, 0, out appearance)
                && OfficialSummonAppearances.CanRender(appearance);
        }
        // Star-independent lookups come last, first by the codex entry name, then by the asset
        // model name.
        if (!hasAdvancedAssets && ce != null
            && OfficialSummonAppearances.TryGet(ce.Name, out appearance))
        {
            hasAdvancedAssets = OfficialSummonAppearances.CanRender(appearance);
        }
        if (!hasAdvancedAssets && !string.IsNullOrEmpty(assetModel)
            && OfficialSummonAppearances.TryGet(assetModel, out appearance))
        {
            hasAdvancedAssets = OfficialSummonAppearances.CanRender(appearance);
        }
        // 宠物孩子：直接由数码图鉴的 category 标记判断。
        bool isChildPreview = ce?.Category == "孩子" || OfficialSummonCosmetics.IsChild(assetModel);
        // Codex previews at the base tier also qualify when the model is a child or has an
        // advanced form, even without official assets; this flag only feeds the log line at the
        // end.
        bool canShowOfficialPortrait = hasAdvancedAssets || (_codexMode
            && !isAdvancedView
            && (isChildPreview || PetModelPreview.HasAdvancedForm(assetModel)));

        _actionIdx = 0;

        // 神兽判定：仅图鉴模式 · 图鉴条目优先，否则按「超级」前缀判断。
        bool isShenshou = _codexMode
            ? (ce?.IsShenshou ?? (assetModel != null && assetModel.StartsWith("超级")))
            : false;

        // The old build flag is captured before the reset so the branch after loading knows
        // whether skill slots were built in magic mode and must be rebuilt.
        bool prevMagic = _magicBuild;
        _magicBuild = false; // reset before model load so textures match current skill build

        // The current pet's flag wins; when _currentPet is null the owned pet at _selectedIdx is
        // used, and an out-of-range index yields false. Codex mode is always false.
        bool previewMutated = !_codexMode && (_currentPet?.IsMutated
            ?? (_selectedIdx >= 0 && _selectedIdx < _ownedPets.Count && _ownedPets[_selectedIdx].IsMutated));
        // The auth code is passed only for mutated pets and is null otherwise, using the same
        // current-pet-then-selected-index fallback.
        string previewAuthCode = previewMutated
            ? (_currentPet?.AuthCode
                ?? (_selectedIdx >= 0 && _selectedIdx < _ownedPets.Count ? _ownedPets[_selectedIdx].AuthCode : null))
            : null;
        bool previewAdvanced = !_codexMode && (_currentPet?.IsAdvanced
            ?? (_selectedIdx >= 0 && _selectedIdx < _ownedPets.Count && _ownedPets[_selectedIdx].IsAdvanced));
        // In codex mode or with no current pet the colour index is -1 and the cosmetic values are
        // 0 or false, so the preview shows the default look.
        int colorIdx = !_codexMode && _currentPet != null ? _currentPet.VariantColorIndex : -1;
        int mengyingTheme = !_codexMode && _currentPet != null ? _currentPet.MengyingThemeId : 0;
        int jinyiShape = !_codexMode && _currentPet != null ? _currentPet.ChildJinyiShapeId : 0;
        bool hasAccessory = !_codexMode && _currentPet != null && _currentPet.HasAccessory;
        int child11 = !_codexMode && _currentPet != null ? _currentPet.AccessoryColorIndex : 0;

        // 优先用官方形象资源，否则回退到普通模型加载。
        if (hasAdvancedAssets)
        {
            // The official path takes no mutation flag, auth code or colour index; the advanced
            // look is applied afterwards through SetAdvanced.
            _modelPreview.LoadOfficial(
                appearance,
                assetModel,
                mengyingTheme,
                jinyiShape,
                hasAccessory,
                child11);
            if (previewAdvanced)
                _modelPreview.SetAdvanced(true);
        }
        else
            _modelPreview.Load(assetModel, previewAdvanced, previewMutated, previewAuthCode, colorIdx, mengyingTheme, jinyiShape, hasAccessory, child11);

        // The appearance colour choice resets to 0 on each model change.
        _appearanceColorIndex = 0;

        // Rebuilding the slots covers the switch from magic back to the base build; otherwise only
        // the star blessing list is refreshed.
        if (prevMagic)
            RebuildSkillSlots(); // applies magic/phys based on _magicBuild=false
        else
            RefreshStarBlessing(); // 星级变化 → 刷新星级祝福技能
        // Cosmetic controls are synced against the resolved asset model, not the raw name passed
        // in.
        SyncOfficialCosmeticControls(assetModel, isChildPreview);

        GameLog.D($"[PetPanel·U-Model] 模型预览 base={assetModel} 进阶可选={canShowOfficialPortrait} 神兽={isShenshou}");
    }

    /// <summary>
    /// 数码图鉴键名（如「红泡泡」）· 进阶者加「进阶」前缀（如「进阶红泡泡」）。
    /// 此方法剥掉前缀返回基础名待后续回退。
    /// </summary>
    private static string AdvancedBase(string name)
    {
        // The length check keeps a bare 「进阶」 from becoming an empty string; null and unprefixed
        // names come back unchanged.
        if (name != null && name.StartsWith("进阶") && name.Length > 2)
            return name.Substring(2);
        return name;
    }

    /// <summary>
    /// Both windows use the same fixed bounds; the size is set before the background sync and
    /// docking so those run against the final size.
    /// </summary>
    private void FitAndCenter()
    {
        // 官方召唤兽窗 = 740×730（Element_449 tip 750×734 ± 10 边），无看图鉴分支。
        // 切模型/图鉴不做额外改变——官方的 PopPet windowType=8 与 lookPet（图鉴）共用同一个窗体宽高。
        CustomMinimumSize = Size = OfficialBounds;
        SyncBackgroundNow();
        // 屏幕下方中央·贴近聊天窗上边（视口 13 为参考 · 不改 CustomMinimumSize· MessageBox 3749/3760）
        DockBottomLeftAboveChat();
        SyncQualPos();
    }

    /// <summary>
    /// Relayout reapplies the fixed bounds and the bottom docking position.
    /// </summary>
    public override void Relayout() => FitAndCenter();

    /// <summary>把召唤兽窗左侧内容接进官方 PetQualPanel。</summary>
    private void BuildQualContent(PetQualPanel qual)
    {
        // The equipment, neidan and slot nodes are taken from the qualification panel so other
        // code addresses those nodes through these fields.
        _equipRowNode = qual.OfficialEquipSection;
        _neidanBoxNode = qual.OfficialNeidanVisuals;
        _colBNode = qual.NeidanSlot;

        // Each StatField pairs a label with a getter read at display time; growth shows "0" for
        // codex-other-model pets and otherwise three decimals, e.g. 1.2 becomes "1.200".
        var fields = new Dictionary<string, StatField>
        {
            ["攻击资质"] = new StatField("攻击资质", AtkAptText, StatFieldKind.ReadOnly),
            ["防御资质"] = new StatField("防御资质", DefAptText, StatFieldKind.ReadOnly),
            ["体力资质"] = new StatField("体力资质", VitAptText, StatFieldKind.ReadOnly),
            ["法力资质"] = new StatField("法力资质", MagAptText, StatFieldKind.ReadOnly),
            ["速度资质"] = new StatField("速度资质", SpdAptText, StatFieldKind.ReadOnly),
            ["躲闪资质"] = new StatField("躲闪资质", DodgeAptText, StatFieldKind.ReadOnly),
            ["寿命"] = new StatField("寿命", () => _currentPet?.Lifespan ?? "", StatFieldKind.ReadOnly),
            ["成长"] = new StatField("成长", () => _currentPet != null
                ? (IsCodexOtherModel(_currentPet) ? "0" : _currentPet.Growth.ToString("F3"))
                : "", StatFieldKind.ReadOnly),
            ["五行"] = new StatField("五行", () => _currentPet?.Element ?? "", StatFieldKind.ReadOnly),
        };
        // The predicate passed here reports whether a current pet exists.
        qual.BindOfficialFields(fields, () => _currentPet != null);

        BuildSkillGrid(qual.SkillSlot);
        // Neidan slot clicks are dropped in battle read-only mode; otherwise the selected index
        // and slot number go out on the event bus.
        qual.BindNeidan(slot =>
        {
            if (_battleReadOnly) return;
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.PetNeidanSlotClicked, _selectedIdx, slot);
        });
        SyncQualCifuAndAdvance();
    }

    private void ShowPetRenameDialog()
    {
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count) return;
        // The pet id is captured before the dialog opens, so a later selection change does not
        // redirect the rename.
        var petId = _ownedPets[_selectedIdx].Id;
        var rn = WindowManager.Instance?.GetOrCreatePanel<RenamePanel>(RenamePanel.WINDOW_ID);
        if (rn == null) return;
        // The rename task is discarded; DoPetRenameAsync catches its own exceptions and reports
        // them.
        rn.OpenFor("召唤兽改名", _petNameRaw, nn => _ = DoPetRenameAsync(petId, nn));
    }

    private async Task DoPetRenameAsync(long petId, string nn)
    {
        try
        {
            // The server returns the name to display, which may differ from what was typed; any
            // exception becomes a warning with its message.
            var shown = await DORSAREN.Net.PetOpsClient.RenamePetAsync(petId, nn);
            Feedback.Emit(FeedbackEvent.Success, "改名", $"已改名 {shown}", "魔法");
            // The owned list is reloaded and the renamed pet is reselected by id, not by index.
            RefreshOwnedPetsAndSelect(petId);
        }
        catch (Exception ex)
        {
            Feedback.Emit(FeedbackEvent.Warning, "改名", ex.Message, "魔法");
        }
    }

    /// <summary>「出战/休息」按钮：自有兽走 ViewModel；其它条目留原 EventBus 链路。</summary>
    private async void OnBattleBtnPressed()
    {
        if (_selectedIdx < 0 || _selectedIdx >= _displayPets.Count) return;

        // Indices below the owned count are the player's own pets; higher display entries take the
        // event-bus path at the end.
        if (_selectedIdx < _ownedPets.Count)
        {
            var charId = CurCharId();
            if (charId <= 0L)
            {
                GameLog.E("[PetPanel·出战] 0 当前角色 · 无法出战");
                return;
            }
            var dto = _ownedPets[_selectedIdx];
            // A pet active for this character goes to rest; any other pet, including one active
            // for a different character, is sent into battle.
            var toActive = !(dto.ActiveByCharacterId.HasValue && dto.ActiveByCharacterId.Value == charId);
            GameLog.D($"[PetPanel·出战] pet={dto.Id} char={charId} → {(toActive ? "出战" : "休息")}");
            // The button stays disabled during the await so repeated presses cannot send
            // overlapping requests.
            _officialCanZhanBtn?.SetDisabledState(true);
            var (ok, reason) = await _vm.TrySetActivePetAsync(dto.Id, charId, toActive);
            if (ok)
            {
                LoadOwnedPetsAsync();
                UIManager.Instance?.RefreshActivePet();
                // The model is preheated only when entering battle and only when the pet has a
                // model name.
                if (toActive && !string.IsNullOrEmpty(dto.Model))
                    DORSAREN.Client.Battle.BattleResourcePreheater.PreheatPetModel(dto.Model, "pet出战");
            }
            else
            {
                GameLog.E("[PetPanel·出战] 失败 · " + reason);
            }
            // The button may have been freed during the await, so validity is checked before
            // restoring its state from CanEditPet.
            if (_officialCanZhanBtn != null && GodotObject.IsInstanceValid(_officialCanZhanBtn))
                _officialCanZhanBtn.SetDisabledState(!CanEditPet());
            return;
        }

        // Action 0 takes a battling entry out of battle and 1 sends it in.
        int action = _displayPets[_selectedIdx].Battling ? 0 : 1;
        GameLog.D($"[EventBus] PetBattleStateRequested args={{petIdx={_selectedIdx}, action={action}}}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.PetBattleStateRequested, _selectedIdx, action);
    }

    /// <summary>查看/图鉴模式或未选中自有召唤兽时返回 0。</summary>
    private long ResolveCurrentOwnedPetId()
    {
        if (_isViewMode || _codexMode) return 0L;
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count) return 0L;
        return _ownedPets[_selectedIdx].Id;
    }

    /// <summary>
    /// True only when points are pending, an owned pet is selected, and the stored preview is for
    /// that pet with the same five counts; e.g. pending (2,0,0,0,1) against a preview of
    /// (2,0,0,0,1) matches, but raising the first count to 3 no longer does until a new reply
    /// lands.
    /// </summary>
    private bool IsPetPreviewAligned()
    {
        var petId = ResolveCurrentOwnedPetId();
        if (_petPend[0] + _petPend[1] + _petPend[2] + _petPend[3] + _petPend[4] <= 0 || petId <= 0
            || _petPreviewDto == null || _petPreviewId != petId)
            return false;
        return _petPreviewPend.c == _petPend[0] && _petPreviewPend.m == _petPend[1]
            && _petPreviewPend.s == _petPend[2] && _petPreviewPend.t == _petPend[3]
            && _petPreviewPend.a == _petPend[4];
    }

    /// <summary>加点预览尚未就绪时的提示文本；无待定加点或预览已对齐时返回 null。</summary>
    private string CurrentPetPendingHint()
    {
        // Null means nothing to hint: no pending points, or the preview already matches them.
        if (_petPend[0] + _petPend[1] + _petPend[2] + _petPend[3] + _petPend[4] <= 0)
            return null;
        if (IsPetPreviewAligned())
            return null;
        if (_petPreviewLoading)
            return "...";
        // Only a recorded error shows 失败; a running request and any other unaligned state both
        // show "...".
        if (_petPreviewError != null)
            return "失败";
        return "...";
    }

    private void ClearPetAttrPreview()
    {
        // Cancel stops any pending debounce before the source is disposed and dropped.
        _petPreviewCts?.Cancel();
        _petPreviewCts?.Dispose();
        _petPreviewCts = null;
        _petPreviewDto = null;
        _petPreviewId = 0L;
        _petPreviewPend = default;
        _petPreviewLoading = false;
        _petPreviewError = null;
    }

    /// <summary>加点五格修改时排队、防抖、请求轻量预览。</summary>
    private void SchedulePetAttrPreview()
    {
        // Each call cancels the previous debounce, so only the newest edit can reach the server.
        _petPreviewCts?.Cancel();
        _petPreviewCts?.Dispose();
        _petPreviewCts = null;
        var sum = _petPend[0] + _petPend[1] + _petPend[2] + _petPend[3] + _petPend[4];
        var petId = ResolveCurrentOwnedPetId();
        // With nothing pending, editing not allowed, or no owned pet selected, the preview state
        // is cleared and no request is sent.
        if (sum <= 0 || !CanEditPet() || petId <= 0)
        {
            _petPreviewDto = null;
            _petPreviewId = 0L;
            _petPreviewPend = default;
            _petPreviewLoading = false;
            _petPreviewError = null;
            return;
        }

        // The counts are copied so the reply can later be compared with the values it was
        // requested for.
        int c = _petPend[0], m = _petPend[1], s = _petPend[2], t = _petPend[3], a = _petPend[4];
        _petPreviewId = petId;
        _petPreviewPend = (c, m, s, t, a);
        _petPreviewDto = null;
        _petPreviewLoading = true;
        _petPreviewError = null;
        // The sequence number marks this request as the newest; replies carrying an older number
        // are ignored.
        var seq = ++_petPreviewSeq;
        var cts = new System.Threading.CancellationTokenSource();
        _petPreviewCts = cts;
        _ = RequestPetAttrPreviewDebouncedAsync(petId, c, m, s, t, a, seq, cts.Token);
    }

    private async Task RequestPetAttrPreviewDebouncedAsync(
        long petId, int c, int m, int s, int t, int a, long seq, System.Threading.CancellationToken ct)
    {
        try
        {
            // A 200 ms wait absorbs rapid edits; cancelling during it throws
            // OperationCanceledException, which is swallowed below.
            await Task.Delay(200, ct);
            var resp = await DORSAREN.Net.PetOpsClient.PreviewAttrAsync(petId, c, m, s, t, a, seq);
            // The token is not passed to the network call, so cancellation and node validity are
            // checked again once the reply arrives.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this)) return;
            // A newer request or a different selected pet makes this reply stale.
            if (seq != _petPreviewSeq || ResolveCurrentOwnedPetId() != petId) return;
            // The reply is dropped if the pending counts changed while it was in flight.
            if (_petPend[0] != c || _petPend[1] != m || _petPend[2] != s || _petPend[3] != t || _petPend[4] != a)
                return;

            _petPreviewLoading = false;
            if (resp != null && resp.Success && resp.Preview != null)
            {
                _petPreviewDto = resp.Preview;
                _petPreviewError = null;
            }
            else
            {
                _petPreviewDto = null;
                // A failed reply without a reason still records an error so the hint shows 失败.
                _petPreviewError = resp?.Reason ?? "预览失败";
            }
            // Redrawing lets the attribute table show the new preview or the error state.
            RefreshOfficialPet(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The error path checks only node validity and the sequence number before recording
            // the exception message.
            if (!GodotObject.IsInstanceValid(this) || seq != _petPreviewSeq) return;
            _petPreviewLoading = false;
            _petPreviewDto = null;
            _petPreviewError = ex.Message;
            RefreshOfficialPet(false);
        }
    }

    // ============================================================
    // 属性表（元素 681/687 六维 + 潜力 + 加点 + 比较栏）
    // ============================================================
    private void FillAttrTable()
    {
        RefreshOfficialPet(false);
    }

    /// <summary>
    /// 召唤兽加点确认 · 成功后按服务器返回的剩余潜力刷新。
    /// </summary>
    private async Task ConfirmPetAllocationAsync()
    {
        // Nothing is sent when no points are pending.
        var sum = _petPend[0] + _petPend[1] + _petPend[2] + _petPend[3] + _petPend[4];
        if (sum <= 0) return;
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count)
        {
            Feedback.Emit(FeedbackEvent.Warning, "加点", "无召唤兽", null);
            return;
        }
        var petId = _ownedPets[_selectedIdx].Id;
        try
        {
            // All five pending counts are sent in one call; the result is the remaining free
            // potential shown in the success message.
            var freeRem = await DORSAREN.Net.PetOpsClient.AllocateAttrAsync(
                petId, _petPend[0], _petPend[1], _petPend[2], _petPend[3], _petPend[4]);
            // Pending counts are zeroed only after success; on failure they stay so the player can
            // retry.
            for (int i = 0; i < 5; i++) _petPend[i] = 0;
            ClearPetAttrPreview();
            RefreshOwnedPets();
            Feedback.Emit(FeedbackEvent.Success, "加点成功", $"剩 {freeRem} 潜力~", "加点");
        }
        catch (Exception ex)
        {
            Feedback.Emit(FeedbackEvent.Fail, "加点", ex.Message, null);
        }
    }

    /// <summary>
    /// Free points are the pet's potential minus all pending points, e.g. Pot 10 with pending 3 and
    /// 2 gives 5; with no current pet the potential counts as 0.
    /// </summary>
    private int PetFreeRemain()
        => (_currentPet?.Pot ?? 0) - (_petPend[0] + _petPend[1] + _petPend[2] + _petPend[3] + _petPend[4]);

    private async void OnAppraisePressed()
    {
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count)
        {
            Feedback.Emit(FeedbackEvent.Warning, "鉴定", "请先选一只召唤兽", null);
            return;
        }
        // Only a failure with a reason is reported here; success gives no message from this
        // method.
        var r = await DORSAREN.Net.PetOpsClient.AppraiseAsync(_ownedPets[_selectedIdx].Id);
        if (r != null && !r.Success && !string.IsNullOrEmpty(r.Reason))
            Feedback.Emit(FeedbackEvent.Fail, "鉴定", r.Reason, null);
    }

    private async void OnTrainPressed()
    {
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count)
        {
            Feedback.Emit(FeedbackEvent.Warning, "驯养", "请先选一只召唤兽", null);
            return;
        }
        var r = await DORSAREN.Net.PetOpsClient.TameAsync(_ownedPets[_selectedIdx].Id);
        // Feedback appears only when the reply carries a reason, using the success event and 喂养
        // tag on success and the fail event otherwise.
        if (!string.IsNullOrEmpty(r?.Reason))
            Feedback.Emit(r != null && r.Success ? FeedbackEvent.Success : FeedbackEvent.Fail, "驯养",
                r.Reason, r != null && r.Success ? "喂养" : "失败");
        // The owned list and active-pet display are refreshed only on success.
        if (r != null && r.Success)
        {
            // 驯养成功后刷新面板
            LoadOwnedPetsAsync();
            UIManager.Instance?.RefreshActivePet();
        }
    }

    /// <summary>
    /// 放生：先失效旧确认窗 token · 选中兽或角色变了就废弃旧 token。
    /// </summary>
    private void InvalidateReleaseConfirm()
    {
        // Bumping the token makes the old dialog's cancel callback see a mismatch; the old modal
        // is then freed if it still exists.
        _releaseConfirmToken++;
        _releaseConfirmTargetPetId = 0;
        var old = _releaseConfirmModal;
        _releaseConfirmModal = null;
        if (old != null && GodotObject.IsInstanceValid(old))
            old.QueueFree();
    }

    /// <summary>
    /// 「放生」按钮 · 召唤兽管理 Tab 右下。
    /// 走 OfficialModalHelper.ShowConfirm（放生是 destructive · 给二次确认安全）。
    /// </summary>
    private void OnReleasePressed()
    {
        // Releases are ignored while one is in flight or the pet cannot be edited.
        if (_releaseInFlight) return;
        if (!CanEditPet()) return;
        if (SceneManager.Instance?.IsInBattle == true)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", "战斗中无法放生召唤兽", null);
            return;
        }
        if (_selectedIdx < 0 || _selectedIdx >= _ownedPets.Count)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", "无选中召唤兽", null);
            return;
        }
        var dto = _ownedPets[_selectedIdx];
        var petId = dto.Id;
        var petName = string.IsNullOrWhiteSpace(dto.Name) ? "该召唤兽" : dto.Name;
        var charId = EffectiveCharId();
        var accountId = CurAccountId();
        // Invalid ids end the method silently without feedback.
        if (petId <= 0 || charId <= 0)
            return;
        // A pet that is active for this character must be set to rest before it can be released.
        if (dto.ActiveByCharacterId.HasValue && dto.ActiveByCharacterId.Value == charId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "放生", $"【{petName}】正在参战中，请先休息后再放生", null);
            return;
        }

        // Invalidation increments the token once and the next line again, so the new dialog's
        // token always differs from any earlier dialog's.
        InvalidateReleaseConfirm();
        var token = ++_releaseConfirmToken;
        _releaseConfirmTargetPetId = petId;
        var content = $"确定要放生召唤兽【{petName}】吗？\n放生后该召唤兽将永久消失，无法找回。";
        _releaseConfirmModal = OfficialModalHelper.ShowConfirm(
            "放生确认",
            content,
            () => _ = ReleaseCurrentPetAsync(petId, charId, accountId, petName, token),
            () =>
            {
                // Cancel clears the tracked modal only if this dialog is still the current one.
                if (token == _releaseConfirmToken)
                {
                    _releaseConfirmModal = null;
                    _releaseConfirmTargetPetId = 0;
                }
            },
            confirmText: "确 定",
            cancelText: "取 消");
        // If no dialog was created, the target id is cleared so no release stays tracked.
        if (_releaseConfirmModal == null)
            _releaseConfirmTargetPetId = 0;
    }

    // ============================================================
    // 模型动作循环（点击模型循环预览一轮基础动作）
    // ============================================================
    private void OnActionTick()
    {
        // Timer ticks cycle actions only while the panel is visible.
        if (IsVisibleInTree()) CycleAction(fromTimer: true);
    }

    private void CycleAction(bool fromTimer = false)
    {
        if (_modelPreview == null) return;

        // 静态空模型 0 动作时直接返回，不发「动作切换」日志
        string[] avail;
        // Codex-other-model pets read actions from the pet_codex: key first and fall back to the
        // plain model key, preferring the model name over the pet name.
        if (IsCodexOtherModel(_currentPet))
        {
            // 优先召唤兽图鉴动作表；没有数据再回退 PetModelService 的普通条目
            string pn = string.IsNullOrEmpty(_currentPet?.Model) ? (_currentPet?.Name ?? "") : _currentPet.Model;
            avail = PetModelService.GetAvailableActions("pet_codex:" + pn);
            if (avail == null || avail.Length == 0)
                avail = PetModelService.GetAvailableActions(pn);
            if (avail == null || avail.Length == 0) return; // 空模型 - 不发动作日志
        }
        else avail = _modelPreview.AvailableActions;
        if (avail == null || avail.Length == 0) return;

        // 收集所有非空动作
        var validActions = new List<string>(avail.Length);
        // Blank names are skipped and duplicates that differ only in case are kept once, e.g.
        // "Idle" and "idle" become one entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var actionName in avail)
        {
            if (string.IsNullOrWhiteSpace(actionName) || !seen.Add(actionName)) continue;
            validActions.Add(actionName);
        }
        if (validActions.Count == 0) return;

        // With one action there is nothing to cycle; it is set only if it is not already playing.
        if (validActions.Count == 1)
        {
            // 单动作模型：锁定该动作，已在播放则不重复设置。
            string fixedAction = validActions[0];
            _actionIdx = 0;
            if (string.Equals(_modelPreview.CurrentAction, fixedAction, StringComparison.OrdinalIgnoreCase))
                return;
            GameLog.D("[PetPanel·动作] 单动作模型锁定 " + fixedAction);
            _modelPreview.SetAction(fixedAction);
            return;
        }

        var current = _modelPreview.CurrentAction;
        var currentIdx = validActions.FindIndex(a => string.Equals(a, current, StringComparison.OrdinalIgnoreCase));
        // The next action follows the one playing, e.g. actions [a,b,c] with c playing gives
        // (2+1)%3 = 0, so a; if the current action is not in the list the stored index advances
        // instead.
        _actionIdx = currentIdx >= 0 ? (currentIdx + 1) % validActions.Count : (_actionIdx + 1) % validActions.Count;
        GameLog.D($"[PetPanel·动作] 点模型循环 {validActions[_actionIdx]} ({_actionIdx + 1}/{validActions.Count})");
        _modelPreview.SetAction(validActions[_actionIdx]);
    }

    private void OnBuildToggled(bool magic)
    {
        // Switching build rebuilds the skill slots and the left buttons for the new mode.
        _magicBuild = magic;
        RebuildSkillSlots();
        SyncOfficialLeftButtons();
    }

    private void BuildSkillGrid(VBoxContainer parent)
    {
        // Without the qualification panel no grid or paging is bound.
        if (_qual == null) return;
        _skillGrid = _qual.OfficialSkillGrid;
        // The paging buttons step one page back or forward.
        _qual.BindSkillPaging(() => ChangeSkillPage(-1), () => ChangeSkillPage(1));
        RebuildSkillSlots();
    }

    private void ChangeSkillPage(int delta)
    {
        // Page count is clamped to 1..3: no visible skills still gives one page, and counts
        // needing more than three pages cap at three.
        var pages = Math.Clamp(Mathf.CeilToInt(VisibleSkillCount() / (float)SKILL_PER_PAGE), 1, 3);
        var next = Mathf.Clamp(_skillPage + delta, 0, pages - 1);
        // At the first or last page nothing changes and no sound plays.
        if (next == _skillPage) return;
        _skillPage = next;
        SfxManager.Instance?.Play("切换");
        RenderSkillPage();
    }

    private int VisibleSkillCount()
    {
        var n = 0;
        // Hidden slots are left out of the count used for paging.
        foreach (var slot in _allSkillSlots)
            if (slot.State != SkillSlotState.Hidden) n++;
        return n;
    }

    private void RenderSkillPage()
    {
        if (_skillGrid == null) return;

        // 清除所有已有的技能格子
        foreach (var child in _skillGrid.GetChildren())
        {
            // Children are detached before QueueFree so the new cells are not mixed with ones
            // still waiting to be freed.
            _skillGrid.RemoveChild(child);
            child.QueueFree();
        }

        // Each visible slot keeps its index in _allSkillSlots so the cell built for it can refer
        // back to the full list.
        var visible = new List<(SkillSlotData slot, int sourceIndex)>();
        for (int i = 0; i < _allSkillSlots.Length; i++)
        {
            if (_allSkillSlots[i].State != SkillSlotState.Hidden)
                visible.Add((_allSkillSlots[i], i));
        }
        var pages = Math.Clamp(Mathf.CeilToInt(visible.Count / (float)SKILL_PER_PAGE), 1, 3);
        bool official = _qual?.UsesOfficialView == true;
        int cell = official ? _qual.OfficialSkillCellSize : SKILL_SLOT_SZ;
        // The page is clamped again because the visible count may have shrunk since the last
        // render.
        _skillPage = Mathf.Clamp(_skillPage, 0, pages - 1);
        int startIdx = _skillPage * SKILL_PER_PAGE;

        // Positions past the last visible skill get empty cells, so every page shows
        // SKILL_PER_PAGE cells.
        for (int i = startIdx; i < startIdx + SKILL_PER_PAGE; i++)
        {
            if (i < visible.Count)
                _skillGrid.AddChild(MakeSkillSlot(visible[i].slot, visible[i].sourceIndex));
            else
            {
                ClassicSkillCell empty = SkillCellFactory.Make("", cell);
                // Empty cells draw their own frame only in the non-official view.
                empty.ShowBackgroundFrame = !official;
                _skillGrid.AddChild(empty);
            }
        }
        if (official)
            _qual.SetSkillPage(_skillPage, pages);

        GameLog.D($"[PetPanel·技能翻页] 第 {_skillPage + 1}/{pages} 页 · 本页 {Mathf.Min(SKILL_PER_PAGE, visible.Count - startIdx)} 格 · 总 {visible.Count} 技能格");
    }

    /// <summary>
    /// 按当前星级（_codexStarLevel 0..3）与加点方向刷新星级祝福技能列表。
    /// </summary>
    private void RefreshStarBlessing()
    {
        // 优先用时装基础键名 (_cosmeticBaseKey) 作为知识库查询键
        string keyName = !string.IsNullOrEmpty(_cosmeticBaseKey) ? _cosmeticBaseKey : _viewModePet?.Name;
        // The codex entry is looked up only in codex mode, by the viewed pet's name.
        var ce = _codexMode && _viewModePet != null ? PetCodexSource.Get(_viewModePet.Name) : null;
        PetCifuSkillEntry[] next = Array.Empty<PetCifuSkillEntry>();
        if (_codexMode)
        {
            // 图鉴按当前星级抓取 per-star 数据 · 否则回落图鉴条目顶层祝福列表
            if (_codexStarLevel > 0 && PetCodexSource.TryGetStarStage(keyName, _codexStarLevel, out var stage))
                next = (_magicBuild ? stage.StarCifuMagic : stage.StarCifu) ?? Array.Empty<PetCifuSkillEntry>();
            else if (ce != null)
                next = (_magicBuild ? ce.StarCifuMagic : ce.StarCifu) ?? Array.Empty<PetCifuSkillEntry>();
        }
        // In the main window the list is always empty.
        _curStarCifu = next;
    }
}
