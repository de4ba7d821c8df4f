/*
 * Loads the pets owned by the effective character through the view model, then sorts and maps them
 * into display records. It also opens the pet panel in its owned, view-only, codex or
 * opponent-battle contexts. LoadAndOpen, OnClosed and OpenForView share a sequence counter, so a
 * newer request or a close can discard an older load's late result. _ownedPets and _displayPets
 * are kept index-aligned, so selection, reordering and release-confirm checks can look a pet up by
 * index or by id. In codex mode a grant box is built into the quality panel's slot; its button
 * sends the chosen flags to the view model and shows the outcome in a status label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Returns the active character's id, or the first character's id when none is flagged active.
    /// It returns 0 when the store is missing or empty, and callers treat &lt;= 0 as no character.
    /// </summary>
    private static long CurCharId() {
        var store = ClientStore.Instance;
        if (store == null || store.Characters.Count == 0) return 0;
        return (store.Characters.FirstOrDefault(c => c.IsActive) ?? store.Characters[0]).Id;
    }

    // 覆盖角色：未覆盖(≤0)走 ClientStore 当前角色；比试(>0) 读对方真实 OwnedPets
    private long EffectiveCharId() => _overrideCharId <= 0 ? CurCharId() : _overrideCharId;

    /// <summary>
    /// This is a fire-and-forget load. Every exit that changes state replaces the lists first and
    /// then defers RefreshAll(true), so the refresh runs after the fields are already consistent.
    /// </summary>
    private async void LoadOwnedPetsAsync()
    {
        // 竞态防护：连发多次时旧回调可能晚于新回调返回并把 _displayPets 覆盖。捕获本次序号，返回后校验。
        int reqSeq = ++_loadOwnedPetsSeq;
        // Character and account are read before the await and compared again after it. Both reads
        // go through EffectiveCharId, so an opponent view loads the opponent's pets rather than
        // the local character's.
        long curChar = EffectiveCharId();
        long curAccount = CurAccountId();
        if (curChar <= 0)
        {
            // 当前角色未注入 → 空集
            GameLog.D("[PetPanel·Owned] 0 当前角色(未登录)· 空列表");
            // Both lists are emptied together on this path so that index-based lookups across them
            // stay aligned.
            _ownedPets = new List<PetListItemDto>();
            _displayPets = new List<PetData>();
            InvalidateReleaseConfirm();
            CallDeferred(MethodName.RefreshAll, true);
            return;
        }
        // 查询走 PetPanelViewModel；View 只负责排序/映射/刷新。
        var (listOk, dtoPets, err) = await _vm.TryListPetsAsync(curChar);
        // await 期间面板被释放或已有更新的请求 → 直接 return
        if (!GodotObject.IsInstanceValid(this) || reqSeq != _loadOwnedPetsSeq) return;
        // await 期间切到观看/图鉴态，或角色、账号已变：晚返回的结果不得覆盖。
        if (_isViewMode || _codexMode || EffectiveCharId() != curChar || CurAccountId() != curAccount) return;
        // On a failed fetch the panel is shown empty rather than keeping the previous list, and
        // any pending release confirmation is dropped.
        if (!listOk)
        {
            GameLog.E($"[PetPanel·Owned] 拉取失败 · {err}");
            _ownedPets = new List<PetListItemDto>();
            _displayPets = new List<PetData>();
            InvalidateReleaseConfirm();
            CallDeferred(MethodName.RefreshAll, true);
            return;
        }
        // 回传顺序稳定化：先记住当前选中宠 id，回传排序后回退到同 id。
        long keepId = _selectedIdx >= 0 && _selectedIdx < _ownedPets.Count ? (_ownedPets[_selectedIdx].Id) : 0;
        // Sorting on a bool descending puts the pet active for this character first, and LINQ
        // ordering is stable so the rest keep server order. For example, [A, B(active), C] becomes
        // [B, A, C].
        var sortedDto = dtoPets.OrderByDescending(p => p.ActiveByCharacterId.HasValue && p.ActiveByCharacterId.Value == curChar).ToList();
        _ownedPets = sortedDto;
        _displayPets = sortedDto.ConvertAll(p => MapClientPet(p, curChar));
        // A pending release confirmation is cancelled when its target pet is no longer in the
        // fetched list.
        if (_releaseConfirmTargetPetId > 0 && !_ownedPets.Any(p => p.Id == _releaseConfirmTargetPetId))
            InvalidateReleaseConfirm();
        // 优先选中待选宠物，否则回到原选中宠物
        long targetSelectId = _pendingSelectPetId > 0 ? _pendingSelectPetId : keepId;
        // A pending selection takes priority over restoring the old one. If the id is not found,
        // _selectedIdx is left unchanged, and the pending id is cleared either way so it applies
        // to one load only.
        if (targetSelectId > 0)
        {
            int ti = _ownedPets.FindIndex(p => p.Id == targetSelectId);
            if (ti >= 0) _selectedIdx = ti;
            _pendingSelectPetId = 0;
        }
        GameLog.D($"[PetPanel·Owned] 真宠 {dtoPets.Count} 只 · 当前角色 {curChar} · selIdx={_selectedIdx}");
        CallDeferred(MethodName.RefreshAll, true);
    }

    /// <summary>面板拖拽换位：View 传入当前显示序(id)。
    /// 客户端显示层重排 _displayPets + 对齐源 dto _ownedPets(按 Id 回查需一致)。</summary>
    private void OnPetReordered(List<long> orderIds)
    {
        // Each id is looked up in _ownedPets and the same index is taken from both lists, which
        // keeps dto and display entries paired.
        var newDto = new List<PetListItemDto>();
        var newDisp = new List<PetData>();
        foreach (long id in orderIds)
        {
            // Ids that are not found are skipped. With 5 owned pets and one unknown id among 5,
            // only 4 entries are collected, so the count check below keeps the old order.
            int i = _ownedPets.FindIndex(p => p.Id == id);
            if (i >= 0 && i < _displayPets.Count)
            {
                newDto.Add(_ownedPets[i]);
                newDisp.Add(_displayPets[i]);
            }
        }
        // 计数对齐才落地(防异常 id 致错位)；否则保持原序
        if (newDto.Count == _ownedPets.Count) { _ownedPets = newDto; _displayPets = newDisp; }
        GameLog.D($"[PetPanel·拖拽] 重排 {orderIds.Count} 只(客户端显示序)");
    }


    /// <summary>
    /// Resets the panel to an empty state by clearing the name and current pet, then rebuilding the
    /// list, skill slots, equipment slots, model preview (with no model) and the qualification
    /// section.
    /// </summary>
    private void ClearPanelEmpty()
    {
        _petNameRaw = "";
        _currentPet = null;
        RefreshOfficialPet(rebuildList: true);
        RebuildSkillSlots();
        RefreshPetEquipSlots();
        UpdateModelPreview("");
        SyncQualCifuAndAdvance();
    }

    /// <summary>携带者归属：按角色 id 查 ClientStore.Characters
    /// 取角色名；角色 id 缺失或角色不在当前登录账号下则返 "" ，面板空位置留白。</summary>
    private static string ResolveCarrier(long? charId)
    {
        // Null or non-positive ids and a missing store all give "". Characters outside the store's
        // list also give "", so only locally known characters are named.
        if (!charId.HasValue || charId.Value <= 0) return "";
        var list = ClientStore.Instance?.Characters;
        if (list == null) return "";
        foreach (var c in list) if (c.Id == charId.Value) return c.Name ?? "";
        return "";
    }

    /// <summary>真宠字段映射：Dto→UI 契约。</summary>
    private static PetData MapClientPet(PetListItemDto p, long curChar)
    {
        // Battling uses the same test as the list sort, so the first pet shown is the one marked
        // as battling.
        bool isBattle = p.ActiveByCharacterId.HasValue && p.ActiveByCharacterId.Value == curChar;

        // Skills, LockedSkills and SuperBless are copied into new collections, and a null or empty
        // source becomes null. Missing JSON strings default to "{}" and AuthCode defaults to "".
        // The three Eq fields are always 0.
        var skList = p.Skills != null && p.Skills.Count > 0 ? new List<string>(p.Skills) : null;
            return new PetData(
                Name: p.Name,
                Level: p.Level,
                Carry: ResolveCarrier(p.ActiveByCharacterId),
                Battling: isBattle,
                HpCur: p.CurrentHp, HpMax: p.MaxHp,
                MpCur: p.CurrentMp, MpMax: p.MaxMp,
                Atk: p.Damage, Def: p.Defense, Spd: p.Speed,
                SP: p.MagicPower, Vit: p.Constitution,
                Mag: p.Magic,
                Str: p.Strength, End: p.Stamina, Agi: p.Agility,
                Pot: p.Potential, AtkApt: p.AttackPotential, DefApt: p.DefensePotential,
                VitApt: p.HpPotential, MagApt: p.MpPotential, SpdApt: p.SpeedPotential,
                DodgeApt: p.DodgePotential,
                Lifespan: $"{p.Lifespan}",
                Growth: (float)p.Growth,
                Element: p.Element,
                Loyalty: p.Loyalty,
                ExpCur: (int)p.CurrentExp, ExpMax: (int)p.MaxExp,
                Eq0: 0, Eq1: 0, Eq2: 0,
                Skills: skList,
                SkillsMagic: null,
                null,
                Model: p.Model,
                EquipSlotsJson: p.EquipSlotsJson ?? "{}",
                EquipItemsJson: p.EquipItemsJson ?? "{}",
                     UnlockedSlots: p.UnlockedSlots,   // 解锁额外技能槽数量
                     SkillSlotHardCap: p.SkillSlotHardCap,
                     LockedSkills: p.LockedSkills != null && p.LockedSkills.Count > 0 ? new HashSet<string>(p.LockedSkills) : null,
                     MustHaveSkillsMagic: null,
                     MagicDefense: p.MagicDefense,
                     IsMutated: p.IsMutated,
                     IsAdvanced: p.IsAdvanced,
                     AuthCode: p.AuthCode ?? "",
                     VariantColorIndex: p.VariantColorIndex,
                     MengyingThemeId: p.MengyingThemeId,
                     ChildJinyiShapeId: p.ChildJinyiShapeId,
                     HasAccessory: p.HasAccessory,
                     AccessoryColorIndex: p.AccessoryColorIndex
                     , MagicDamage: p.MagicDamage,
                     BattleSpd: p.BattleSpeed,
                     StarLevel: p.StarLevel,
                     SuperBless: p.SuperBless != null && p.SuperBless.Count > 0 ? new List<string>(p.SuperBless) : null,
                     Spirit: p.Spirit);
    }

    /// <summary>有待发送的速度预览、或无独立进战速度时显示 Spd + delta；
    /// 否则显示 Spd 与进战速度。</summary>
    private static string FormatPetSpeedText(PetData p, int deltaSpd, bool hasPendingPreview)
    {
        // Examples: Spd 120, BattleSpd 0, delta 5 gives "125". Spd 120, BattleSpd 150, no preview
        // gives "120 (进战 150)". The delta is only added in the first branch.
        if (hasPendingPreview || p.BattleSpd <= 0 || p.BattleSpd == p.Spd)
            return (p.Spd + deltaSpd).ToString();
        return $"{p.Spd} (进战 {p.BattleSpd})";
    }

    // ===================== 关闭 =====================
    public override void OnClosed()
    {
        // The unchecked increment wraps at int.MaxValue instead of throwing, and any load started
        // earlier fails its sequence check when it returns.
        _loadOwnedPetsSeq = unchecked(_loadOwnedPetsSeq + 1); // 让任何在途 LoadOwnedPets 视为过期
        InvalidateReleaseConfirm();
        ClearPetAttrPreview();
        GameLog.D("[UI] PetPanel.OnClosed");
        if (_qual != null && _qual.Visible) _qual.Visible = false;
        HideOfficialCosmeticPopups();
        // All mode flags and the override id are reset, so the next plain open starts in owned-pet
        // mode for the local character.
        _isViewMode = false;
        _viewModePet = null;
        _codexMode = false;
        _overrideCharId = 0;
        _battleReadOnly = false;
        FreeOpBox();
    }

    // ===================== 打开召唤兽面板 =====================
    public void RefreshFromService(long characterId)
    {
        // Stores the character id, cancels any pending release confirmation and starts a fresh
        // owned-pet load.
        InvalidateReleaseConfirm();
        _currentCharacterId = characterId;
        LoadOwnedPetsAsync();
    }
    /// <summary>只读观看：把 dto 映射后按观看态打开。</summary>
    public void OpenForView(PetListItemDto dto, long curCharId)
    {
        if (dto == null) { GameLog.E("[PetPanel] OpenForView(dto): null"); return; }
        // curCharId only decides whether the mapped record is marked as battling and carried.
        OpenForView(MapClientPet(dto, curCharId));
    }

    /// <summary>宠物观看：已打开则切观看态并刷新；未打开则经 WindowManager 打开，待打开后生效。</summary>
    public void OpenForView(PetData pet)
    {
        if (pet == null) { GameLog.E("[PetPanel] OpenForView: pet is null"); return; }
        // Bumping the sequence stops an in-flight owned load from overwriting the view-mode pet
        // when it returns.
        _loadOwnedPetsSeq = unchecked(_loadOwnedPetsSeq + 1);
        InvalidateReleaseConfirm();
        _isViewMode = true;
        _viewModePet = pet;
        // A visible panel switches immediately. Otherwise _viewOpenPending records that view mode
        // must be applied once the window is opened by the toggle.
        if (Visible)
        {
            OpenQual();
            ApplyViewModeVisibility();
            RefreshAll(rebuildList: true);
            return;
        }
        _viewOpenPending = true;
        WindowManager.Instance?.ToggleWindow(WindowId);
    }

    private void ApplyViewModeVisibility()
    {
        // Codex mode gets the grant box and every other mode removes it. FitAndCenter is deferred
        // so the changed layout is measured first.
        if (_codexMode) EnsurePetCodexOpBox(); else FreeOpBox();
        SyncOfficialViewMode();
        CallDeferred(MethodName.FitAndCenter);
    }
    /// <summary>以唤兽图鉴态打开观看。</summary>
    public void OpenAsCodex(PetData pet)
    {
        // The codex flag has to be set before OpenForView, because ApplyViewModeVisibility and the
        // grant box read it.
        _codexMode = true;
        OpenForView(pet);
    }

    /// <summary>角色中心比试：以「对方角色」只读上下文打开本面板。_overrideCharId>0 覆盖当前角色
    /// (EffectiveCharId)→ LoadOwnedPetsAsync 读对方真实 OwnedPets，不暴露执行动作。</summary>
    public void OpenForCharacterBattleView(long charId)
    {
        // Non-positive ids are rejected because <= 0 is the "no override" value in
        // EffectiveCharId.
        if (charId <= 0) { GameLog.E($"[PetPanel] OpenForCharacterBattleView 非法 charId={charId}"); return; }
        InvalidateReleaseConfirm();
        _overrideCharId = charId;
        _battleReadOnly = true;
        _isViewMode = false;
        _codexMode = false;
        _viewModePet = null;
        GameLog.D($"[PetPanel] OpenForCharacterBattleView charId={charId}(战斗只读列表)");
        // The visible path also starts a load for the override character. The hidden path sets
        // _charViewOpenPending and opens the window.
        if (Visible) { OpenQual(); ApplyViewModeVisibility(); RefreshAll(rebuildList: true); LoadOwnedPetsAsync(); }
        else { _charViewOpenPending = true; WindowManager.Instance?.ToggleWindow(WindowId); }
    }

    // ===================== 图鉴操作框(View 层·宿主 PetQual slot) =====================
    private void FreeOpBox()
    {
        if (_opBoxNode == null) return;
        // The node is detached first so it leaves the layout at once, since QueueFree only deletes
        // it at the end of the frame. The field is cleared even when the node was already freed.
        if (GodotObject.IsInstanceValid(_opBoxNode)) { _opBoxNode.GetParent()?.RemoveChild(_opBoxNode); _opBoxNode.QueueFree(); }
        _opBoxNode = null;
    }
    /// <summary>图鉴态下条目仅作目录展示(非召唤渠道) → 不显示获取区。</summary>
    private bool IsCodexOtherModel(PetData pet = null)
    {
        // The pet comes from the argument, then the view pet, then the current pet. The codex
        // entry is found by name first, then by model.
        var p = pet ?? _viewModePet ?? _currentPet;
        if (!_codexMode || p == null) return false;
        var e = PetCodexSource.Get(p.Name) ?? (!string.IsNullOrEmpty(p.Model) ? PetCodexSource.Get(p.Model) : null);
        return e != null && (e.CatalogOnly || PetCodexSource.IsNonSummonCatalogEntry(e));
    }

    /// <summary>唤兽图鉴「取」框：账号ID 输入 + 取按钮 + 资格勾选 + 状态文本；
    /// 宿主 QualPanel.NeidanSlot。结果语气：成功绿/失败红。</summary>
    private void EnsurePetCodexOpBox()
    {
        FreeOpBox();
        var host = _qual?.NeidanSlot;
        if (host == null) return;
        // A pet counts as divine when its codex category contains "神兽". That locks the mutation
        // and baby checkboxes and fixes the requested kind.
        bool isDivine = _viewModePet != null && (PetCodexSource.Get(_viewModePet.Name)?.Category?.Contains("神兽") ?? false);
        var root = MakePetVBox(sep: 4);
        // 仅目录展示的条目 → 只显示信息文本
        if (IsCodexOtherModel(_viewModePet))
        {
            // Catalog-only entries get just a text label and no grant controls, and the box is
            // still registered so FreeOpBox can remove it.
            root.AddChild(MakeCodexRichLabel("获得渠道待配置", 0xF5EED8, 160f), forceReadableName: false);
            host.AddChild(root);
            _opBoxNode = root; _qual?.Refit(); return;
        }
        // 账号ID
        var accRow = MakePetHBox(sep: 4);
        accRow.AddChild(MakeCodexRichLabel("账号ID", 0xF5EED8, 60f), forceReadableName: false);
        long acc0 = CurAccountId();
        var accInput = OfficialSkinPresets.InstantiateKit<OfficialInput>("res://client/scripts/ui/official_kit/OfficialInput.tscn", "CodexAccountInput");
        accInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        accInput.BgStretchFlag = 3;
        accInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        accInput.FontSize = 16;
        accInput.ColorRgb = 0xF5EED8;
        // The input is prefilled with the current account id, or with a fixed default when there
        // is none.
        accInput.SetText(acc0 > 0 ? acc0.ToString() : "10001");
        OfficialSkinPresets.ApplyBox(accInput, 0, 0, 66, 24);
        accRow.AddChild(accInput);
        // 取按钮
        var grantBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "CodexGrantBtn");
        OfficialSkinPresets.StylePresetButton(grantBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch, false);
        grantBtn.CaptionText = "取"; grantBtn.FontSize = 16;
        OfficialSkinPresets.ApplyBox(grantBtn, 0, 0, 28, 24);
        accRow.AddChild(grantBtn);
        root.AddChild(accRow);
        // 资格勾选：满资质 / 满技能 / 满成长 / 变异 / 宝宝 / 已进阶
        var ckA   = MakeCodexCheckBox("满资质", true);
        var ckS   = MakeCodexCheckBox("满技能", true);
        var ckG   = MakeCodexCheckBox("满成长", true);
        var ckM   = MakeCodexCheckBox("变异",   false);
        var ckB   = MakeCodexCheckBox("宝宝",   true);
        var ckAdv = MakeCodexCheckBox("已进阶", false);
        ckAdv.SelectionChanged += (bool on) => OnAdvanceCheckToggled(on);
        // 孩子形态：资格勾选全部锁定，只能是宝宝
        bool isChild = _viewModePet != null && (PetCodexSource.Get(_viewModePet.Name)?.Category == "孩子" || OfficialSummonCosmetics.IsChild(_viewModePet.Name));
        // Divine pets force mutation off and baby on, and child forms also force aptitude, skills
        // and growth off. Disabled boxes keep these values fixed, while the advance box stays
        // editable.
        if (isDivine) { ckM.IsSelected = false; ckM.SetDisabledState(true); ckB.IsSelected = true; ckB.SetDisabledState(true); }
        if (isChild) { ckA.IsSelected = false; ckA.SetDisabledState(true); ckS.IsSelected = false; ckS.SetDisabledState(true); ckG.IsSelected = false; ckG.SetDisabledState(true); ckM.IsSelected = false; ckM.SetDisabledState(true); ckB.IsSelected = true; ckB.SetDisabledState(true); }
        var radioRow = MakePetHBox(sep: 6);
        radioRow.AddChild(ckA);
        radioRow.AddChild(ckS);
        root.AddChild(radioRow);
        var ckRow = MakePetHBox(sep: 6);
        ckRow.AddChild(ckG);
        ckRow.AddChild(ckM);
        root.AddChild(ckRow);
        var ckRow2 = MakePetHBox(sep: 6);
        ckRow2.AddChild(ckB);
        ckRow2.AddChild(ckAdv);
        root.AddChild(ckRow2);
        // 状态文本：成功绿 / 失败红
        var status = MakeCodexRichLabel("", 0xF5EED8, 160f, wrap: true);
        root.AddChild(status);
        // 取按钮：按勾选向服务端申请该宠物
        grantBtn.Activated += async () =>
        {
            // The pet name is read when the button is clicked, not when the box is built, so it
            // follows the current view pet.
            string nm = _viewModePet?.Name ?? "";
            if (string.IsNullOrEmpty(nm)) return;
            // Kind precedence is child, then divine, then mutation, then baby, otherwise "野怪". For
            // example, a non-divine pet with mutation off and baby on requests "宝宝".
            string kind = isChild ? "孩子" : (isDivine ? "神兽" : (ckM.IsSelected ? "变异" : (ckB.IsSelected ? "宝宝" : "野怪")));
            GameLog.D($"[唤兽图鉴·获取] 请求 {nm} · 种类={kind} 变异={ckM.IsSelected} 满资质={ckA.IsSelected} 满技能={ckS.IsSelected} 满成长={ckG.IsSelected} 已进阶={ckAdv.IsSelected} 法术={_magicBuild}");
            // The button stays disabled for the duration of the await so repeated clicks cannot
            // send overlapping requests.
            grantBtn.SetDisabledState(true);
            status.DefaultColorRgb = 0xF5EED8; status.SetContent("获取中…");
            // The grant targets CurCharId, the store's active character, not the override or the
            // account typed into the input.
            var (ok, newId, msg) = await _vm.TryGrantPetAsync(nm, CurCharId(), kind, ckA.IsSelected, ckS.IsSelected, ckG.IsSelected, _magicBuild, false, ckAdv.IsSelected);
            if (ok) { status.DefaultColorRgb = 0x6DF33A; status.SetContent($"✓ 成功 id={newId}\n开召唤兽面板看"); GameLog.D($"[唤兽图鉴·获取] 成功 · pet_id={newId}"); }
            else { status.DefaultColorRgb = 0xF81D1D; status.SetContent("✗ 失败: " + msg); GameLog.E("[唤兽图鉴·获取] 失败 · " + msg); }
            // The panel may have freed the box during the await, so the button is only re-enabled
            // while it is still a valid instance.
            if (GodotObject.IsInstanceValid(grantBtn)) grantBtn.SetDisabledState(false);
        };
        host.AddChild(root);
        _opBoxNode = root; _qual?.Refit();
    }

    // —— OfficialKit 普通容器·零皮肤换装：自然尺寸由子控件最小尺寸驱动 ——
    private static VBoxContainer MakePetVBox(int sep)
    {
        // Each container gets its own Theme holding only its separation constant. Ignoring the
        // mouse lets input reach the child controls and whatever lies behind.
        var vb = new VBoxContainer();
        var t = new Godot.Theme();
        t.SetConstant("separation", "VBoxContainer", sep);
        vb.Theme = t;
        vb.MouseFilter = Control.MouseFilterEnum.Ignore;
        return vb;
    }
    private static HBoxContainer MakePetHBox(int sep)
    {
        var hb = new HBoxContainer();
        var t = new Godot.Theme();
        t.SetConstant("separation", "HBoxContainer", sep);
        hb.Theme = t;
        hb.MouseFilter = Control.MouseFilterEnum.Ignore;
        return hb;
    }
    private static OfficialRichText MakeCodexRichLabel(string text, int colorRgb, float width, bool wrap = false)
    {
        var t = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "CodexLabel");
        t.FontSize = 16;
        t.SingleLine = !wrap;
        t.AutoWidth = false;
        // Wrapping labels get unbounded height (-1) and top alignment, while single-line labels
        // are bounded to 24 and use alignment 1. Null text becomes an empty string.
        t.BoundHeight = wrap ? -1f : 24;
        t.VerticalBoundAlign = wrap ? 0 : 1;
        t.DefaultColorRgb = colorRgb;
        t.EdgeColorRgb = 0x1A120B;
        t.EdgeLen = 1;
        t.Interactive = false;
        t.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(t, 0, 0, width, wrap ? 34 : 24);
        t.SetContent(text ?? string.Empty);
        return t;
    }
    private static OfficialSelectButton MakeCodexCheckBox(string label, bool initialSelected)
    {
        // Builds an unnamed select button with an 18x18 indicator in a 90x24 box, starting in the
        // given selected state.
        var c = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", null);
        c.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        c.IndicatorSize = OfficialSkinPresets.Vec(18, 18);
        c.BtnLeftWidth = 24;
        c.LabelGap = 4;
        c.FontSize = 16;
        c.TextColorRgb = 0xF5EED8;
        c.EdgeColorRgb = 0x1A120B;
        c.EdgeLen = 1;
        c.CaptionText = label;
        c.IsSelected = initialSelected;
        OfficialSkinPresets.ApplyBox(c, 0, 0, 90, 24);
        return c;
    }
}
