/*
 * Builds the pet-management, pet-grant, equipment-grant and generic item-generator forms, and
 * handles their button events. Builder methods create Godot controls and keep them in fields
 * shared across the partial class, and handlers read those fields when clicked. Each action
 * resolves a character with CurLeaderCharId and, where used, an account with TargetAccount. It
 * then awaits PetOpsClient or ICharacterService and writes the outcome to a status label,
 * refreshing any open pet views on success. The item generator runs in steps: a dropdown selection
 * fetches a default instance JSON, whose properties become dropdowns or text editors in _genDrops,
 * _genEdits and _genKinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using static DORSAREN.Client.Services.ServiceLocator;
using DORSAREN;

public partial class TestEntryPanel
{
    // ---- F2 · 召唤兽管理(当前队长的出战召唤兽) ------------------------------
    /// <summary>
    /// 召唤兽管理 form · 对【当前队长的出战宠】操作:升级(五维+1/级+潜力+5/级 · = 泡泡规则)、进阶灵气、技能获得/删除。
    /// 数据走 <see cref="PetOpsClient"/>。
    /// </summary>
    private Control BuildPetMgmtForm()
    {
        // The account row is added first so that TargetAccount has an input to read. Each button
        // handler reads the leader id again at click time, so the form always acts on whichever
        // character is current.
        var box = MakeVBox(8); box.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        box.AddChild(BuildAcctRow());   // 代他人开关(默认当前账号 · 留空=当前)
        MakeSectionTitle(box, "召唤兽管理 · 对【当前队长的出战召唤兽】操作 · 升级 五维+1/级 + 潜力+5/级(泡泡规则)");
        var r1 = MakeHBox(6);
        CreateActionBtn(r1, "BtnPetLv1", "升 1 级", 90, 28, () => DoPetLevelUp(1));
        CreateActionBtn(r1, "BtnPetLv10", "升 10 级", 90, 28, () => DoPetLevelUp(10));
        box.AddChild(r1);
        // 进阶灵气:+99 / +499
        var r2 = MakeHBox(6);
        CreateActionBtn(r2, "BtnPetAdv99", "进阶+99", 90, 28, () => DoPetAdvance(99));
        CreateActionBtn(r2, "BtnPetAdv499", "进阶+499", 90, 28, () => DoPetAdvance(499));
        box.AddChild(r2);
        // 技能获得/删除(对当前队长出战宠)
        var r3 = MakeHBox(6);
        AddFieldLabel(r3, "技能名", 60);
        // Kept in a field because DoPetSkill reads its text only when a skill button is pressed.
        _petMgmtSkill = MakeInput(r3, "PetMgmtSkillInput", "输入技能名", 120);
        CreateActionBtn(r3, "BtnPetAddSkill", "获得技能", 90, 28, () => DoPetSkill(true));
        CreateActionBtn(r3, "BtnPetDelSkill", "删除技能", 90, 28, () => DoPetSkill(false));
        box.AddChild(r3);
        _petMgmtStatus = MakeStatusLabel(box, "PetMgmtStatus");
        // The grant section shares this container but reports to its own status label, separate
        // from _petMgmtStatus.
        BuildPetGrantSection(box);          // F2 获取召唤兽
        return box;
    }

    /// <summary>
    /// F2 · 获取召唤兽。
    /// 搜造型名(排除 Boss/无资源 · 返前50)→选→选项
    /// (满资质/满技能/满成长/变异/宝宝/已进阶)→神兽有法术形态时显技能组下拉(物理/法术) → 确认获取(发当前队长角色)。
    /// </summary>
    private void BuildPetGrantSection(VBoxContainer box)
    {
        MakeDivider(box);
        MakeSectionTitle(box, "获取召唤兽 · 搜造型名→选→勾选项→确认(发当前队长角色 · 角色≤20只)");
        // Created without a parent because EqRow places it in a labelled row.
        _petGrantSearch = MakeInput(null, "PetGrantSearch", "造型名(如 巨蛙 / 超级神牛 · 留空=全部)", FormFieldWidth);
        var rowS = EqRow("搜索", _petGrantSearch);
        CreateActionBtn(rowS, "BtnPetSearch", "搜", 44, 28, OnPetGrantSearch);
        box.AddChild(rowS);
        // Pressing Enter in the search box runs the same search as the button.
        _petGrantSearch.Submitted += _ => OnPetGrantSearch();
        _petGrantDropdown = MakeDropdown(null, "PetGrantDropdown", Array.Empty<string>(), FormFieldWidth);
        // Changing the selected species reapplies the checkbox locks and build-row visibility.
        _petGrantDropdown.SelectedChanged += OnPetGrantSelect;
        box.AddChild(EqRow("造型", _petGrantDropdown.View));
        // 选项(默认 满资质 满技能 满成长 宝宝 · 变异/已进阶 默认关)
        _ckMaxApt = MakeCheckBox("CkMaxApt", "满资质", true);
        _ckMaxSkill = MakeCheckBox("CkMaxSkill", "满技能", true);
        _ckMaxGrowth = MakeCheckBox("CkMaxGrowth", "满成长", true);
        _ckMutate = MakeCheckBox("CkMutate", "变异", false);
        _ckBaby = MakeCheckBox("CkBaby", "宝宝", true);
        _ckAdvanced = MakeCheckBox("CkAdvanced", "已进阶", false);
        var rowC1 = MakeHBox(6);
        rowC1.AddChild(_ckMaxApt); rowC1.AddChild(_ckMaxSkill); rowC1.AddChild(_ckMaxGrowth);
        box.AddChild(rowC1);
        var rowC2 = MakeHBox(6);
        rowC2.AddChild(_ckMutate); rowC2.AddChild(_ckBaby); rowC2.AddChild(_ckAdvanced);
        box.AddChild(rowC2);
        _petBuildOpt = MakeDropdown(null, "PetBuildDropdown", new[] { "物理", "法术" }, FormFieldWidth);
        _petBuildRow = EqRow("技能组", _petBuildOpt.View);
        box.AddChild(_petBuildRow);
        // Only OnPetGrantSelect turns this on, for an entry that has a magic skill set.
        _petBuildRow.Visible = false;     // 默认隐藏 · 选中有法术形态的神兽时显示
        CreateActionBtn(box, "BtnPetGrantConfirm", "确认获取", ActionBtnWidth, 32, OnPetGrantConfirm, primaryRed: true);
        _petGrantStatus = MakeStatusLabel(box, "PetGrantStatus");
    }

    /// <summary>F2 获取召唤兽 · 当前选中造型条目(无选/无效 → null)。</summary>
    private PetCodexEntry? CurGrantEntry()
    {
        // A null dropdown or no selection gives -1. The index is valid only because
        // OnPetGrantSearch fills _petGrantNames and the dropdown items together in the same order.
        // The name is then looked up again in PetCodexSource.
        var i = _petGrantDropdown?.Selected ?? -1;
        return i >= 0 && i < _petGrantNames.Count ? PetCodexSource.Get(_petGrantNames[i]) : null;
    }

    /// <summary>F2 获取召唤兽 · 搜造型(排除 Boss/无资源 · 返前50)。</summary>
    private void OnPetGrantSearch()
    {
        // A null or blank query becomes "", which skips the name filter so every eligible entry
        // matches.
        var q = _petGrantSearch?.GetValue()?.Trim() ?? "";
        // Both lists are cleared together to keep dropdown indexes aligned with _petGrantNames.
        _petGrantDropdown.Clear(); _petGrantNames.Clear();
        var cap = 0; var hit = false;
        foreach (var e in PetCodexSource.CodexList("全部"))
        {
            if (e.IsBoss || e.NoResource) continue;
            if (q.Length > 0 && !e.Name.Contains(q)) continue;
            // The limit is checked before adding. With 73 matches, the 51st sets hit and stops the
            // loop, so the status reads "匹配 50 个" plus the narrowing hint, not 73.
            if (cap >= 50) { hit = true; break; }
            _petGrantDropdown.AddItem(e.Name);
            _petGrantNames.Add(e.Name); cap++;
        }
        // The first row is committed, and when anything matched, its options are applied by
        // calling OnPetGrantSelect directly.
        _petGrantDropdown.Commit(0);
        if (_petGrantNames.Count > 0) OnPetGrantSelect();
        SetPetGrantStatus(_petGrantNames.Count > 0
            ? $"匹配 {_petGrantNames.Count} 个{(hit ? "(仅显前50·再缩搜索词)" : "")}" : "无匹配造型");
    }

    /// <summary>F2 获取召唤兽 · 选中造型后据种类定选项(神兽强制宝宝、禁变异 · 有法术形态时显技能组)。</summary>
    private void OnPetGrantSelect()
    {
        var entry = CurGrantEntry();
        if (entry is null) return;
        // isMagic needs both the IsShenshou flag and a non-empty SkillsMagic array. A null or
        // empty array keeps the build row hidden.
        bool sp = entry.IsShenshou, isMagic = sp && entry.SkillsMagic != null && entry.SkillsMagic.Length > 0;
        // For IsShenshou entries, baby is forced on and mutate forced off, with both locked. For
        // other entries, both are unlocked but keep whatever checked state they already had.
        if (sp) { _ckBaby.SetSelectedState(true); _ckBaby.SetDisabledState(true); _ckMutate.SetSelectedState(false); _ckMutate.SetDisabledState(true); }
        else { _ckBaby.SetDisabledState(false); _ckMutate.SetDisabledState(false); }
        _petBuildRow.Visible = isMagic;
        // Resets the hidden dropdown to 物理 so an earlier 法术 choice does not linger.
        if (!isMagic) _petBuildOpt.Selected = 0;
        GameLog.D($"[F2·获取召唤兽] 选中 {entry.Name} 神兽={sp} 法术形态={isMagic}");
    }

    /// <summary>F2 获取召唤兽 · 确认获取(发当前队长角色)。</summary>
    private async void OnPetGrantConfirm()
    {
        var charId = CurLeaderCharId();
        if (charId <= 0) { SetPetGrantStatus("无当前角色(先登录)"); return; }
        var entry = CurGrantEntry();
        if (entry is null) { SetPetGrantStatus("先搜索并选一个造型"); return; }
        bool sp = entry.IsShenshou;
        // Magic needs all three conditions: IsShenshou, a visible build row and index 1 (法术). A
        // normal pet never sends magic, even if the dropdown once held 1.
        bool isMagic = sp && _petBuildRow.Visible && _petBuildOpt.Selected == 1;
        bool adv = _ckAdvanced.IsSelected;
        // The checks run in order. IsShenshou wins outright, then mutate beats baby, and with
        // neither checked the kind is 野怪. For example, a normal pet with both mutate and baby
        // checked is sent as 变异.
        string kind = sp ? "神兽" : _ckMutate.IsSelected ? "变异" : _ckBaby.IsSelected ? "宝宝" : "野怪";
        GameLog.D($"[F2·获取召唤兽] 请求 {entry.Name} 种类={kind} 满资质={_ckMaxApt.IsSelected} 满技能={_ckMaxSkill.IsSelected} 满成长={_ckMaxGrowth.IsSelected} 变异={_ckMutate.IsSelected} 已进阶={adv} 技能组={(isMagic ? "法术" : "物理")}");
        SetPetGrantStatus("获取中…");
        try
        {
            // Arguments are positional: name, character, kind, the three max flags, the magic
            // build, a literal false, then advanced. A failed grant surfaces as an exception and
            // lands in the catch below.
            var petId = await PetOpsClient.GrantPetAsync(entry.Name, charId, kind,
                _ckMaxApt.IsSelected, _ckMaxSkill.IsSelected, _ckMaxGrowth.IsSelected, isMagic, false, adv);
            SetPetGrantStatus($"✓ 成功 id={petId} · 开召唤兽面板查看");
            GameLog.D($"[F2·获取召唤兽] 成功 pet_id={petId}");
            // Runs only after a successful grant. Failures leave open panels untouched.
            RefreshPetPanel();                 // 已开召唤兽面板/背包 Tab 则刷列表
        }
        catch (Exception ex)
        {
            SetPetGrantStatus("✗ 失败: " + ex.Message);
            GameLog.E("[F2·获取召唤兽] 失败 " + ex.Message);
        }
    }

    /// <summary>
    /// A null message shows as empty text. Every status change is also logged.
    /// </summary>
    private void SetPetGrantStatus(string s) { _petGrantStatus?.SetContent(s ?? ""); GameLog.D("[F2·获取召唤兽] " + s); }

    /// <summary>
    /// Returns 0 when the store is missing or has no characters. Otherwise it takes the first
    /// character with IsActive set, falling back to the first in the list. Callers treat any value
    /// ≤ 0 as not logged in.
    /// </summary>
    private static long CurLeaderCharId()
    {
        var cs = DORSAREN.Autoload.ClientStore.Instance;
        if (cs is null || cs.Characters.Count == 0) return 0;
        return (cs.Characters.FirstOrDefault(x => x.IsActive) ?? cs.Characters[0]).Id;
    }

    /// <summary>刷新已开的召唤兽面板、背包召唤兽 Tab 与出战宠显示。</summary>
    private static void RefreshPetPanel()
    {
        // Every step is null-conditional, so a missing UI manager or closed panel is simply
        // skipped.
        var wm = UIManager.Instance?.GetWindowManager();
        wm?.GetPanel<PetPanel>(PetPanel.WINDOW_ID)?.RefreshOwnedPets();
        wm?.GetPanel<InventoryPanel>(InventoryPanel.WINDOW_ID)?.RefreshPetTab();
        UIManager.Instance?.RefreshActivePet();
    }

    /// <summary>
    /// An async void event handler, so it must catch its own exceptions. The server call returns
    /// the new level, which is shown in the status.
    /// </summary>
    private async void DoPetLevelUp(int n)
    {
        var charId = CurLeaderCharId();
        if (charId <= 0) { SetPetStatus("无当前角色(先登录)"); return; }
        try
        {
            var lv = await PetOpsClient.LevelUpActivePetAsync(charId, n, TargetAccount());
            SetPetStatus($"升级成功 → Lv{lv}");
            RefreshPetPanel();                 // 已开召唤兽面板则刷新
        }
        catch (Exception ex) { SetPetStatus("升级失败: " + ex.Message); }
    }

    /// <summary>进阶灵气 +N(满阈值则进阶完成)。</summary>
    private async void DoPetAdvance(int n)
    {
        var charId = CurLeaderCharId();
        if (charId <= 0) { SetPetStatus("无当前角色(先登录)"); return; }
        try
        {
            // A null reply or Success=false falls through to the failure message. A null reply
            // prints "进阶失败: " with no reason.
            var r = await PetOpsClient.AdvanceProgressActivePetAsync(charId, n, TargetAccount());
            if (r is not null && r.Success)
            {
                // Advanced distinguishes a completed advancement from plain progress. Both show
                // current LingQi against Threshold.
                SetPetStatus(r.Advanced ? $"进阶完成! 灵气 {r.LingQi}/{r.Threshold}" : $"灵气 +{n} → {r.LingQi}/{r.Threshold}");
                RefreshPetPanel();             // 进阶 灵气+五维变 · 刷已开召唤兽面板
                return;
            }
            SetPetStatus("进阶失败: " + r?.Reason);
        }
        catch (Exception ex) { SetPetStatus("进阶失败: " + ex.Message); }
    }

    /// <summary>对当前队长出战宠 删/学技能(targetAccount=TargetAccount())。</summary>
    private async void DoPetSkill(bool add)
    {
        var charId = CurLeaderCharId();
        if (charId <= 0) { SetPetStatus("无当前角色(先登录)"); return; }
        // The skill name is trimmed, and an empty name is rejected before any request is made.
        var sk = _petMgmtSkill?.GetValue()?.Trim() ?? "";
        if (string.IsNullOrEmpty(sk)) { SetPetStatus("先填 技能名"); return; }
        try
        {
            // The add flag chooses learning (true) or removing (false) on the same call.
            await PetOpsClient.ActivePetSkillAsync(charId, sk, add, TargetAccount());
            SetPetStatus((add ? "获得" : "删除") + "技能「" + sk + "」成功");
            RefreshPetPanel();                 // 技能 Add/Remove · 刷已开召唤兽面板
        }
        catch (Exception ex) { SetPetStatus("技能操作失败: " + ex.Message); }
    }

    private void SetPetStatus(string s) { _petMgmtStatus?.SetContent(s ?? ""); GameLog.D("[F2·召唤兽管理] " + s); }

    /// <summary>
    /// 获取装备 form · 渠道/等级/类型/(武器类型)/造型/数量/耐久 → 确认 → 进背包。
    /// 渠道→等级→类型→武器类型 逐级联动填充;渠道默认「普通打造」。
    /// </summary>
    private Control BuildGrantEquipForm()
    {
        var box = MakeVBox(8); box.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        box.AddChild(BuildAcctRow());       // 代他人开关(默认当前账号 · 留空=当前)
        MakeDivider(box);
        MakeSectionTitle(box, "获取装备 · 选 渠道/等级/类型/造型 → 确认 → 进背包");
        // The trailing 1 preselects index 1, 普通打造, as the default channel.
        _eqChannel = MakeDropdown(null, "EqChannelDrop", new[] { "掉落", "普通打造", "强化打造" }, FormFieldWidth, 1);
        _eqLevel = MakeDropdown(null, "EqLevelDrop", Array.Empty<string>(), FormFieldWidth);
        _eqType = MakeDropdown(null, "EqTypeDrop", Array.Empty<string>(), FormFieldWidth);
        _eqWeaponType = MakeDropdown(null, "EqWeaponTypeDrop", Array.Empty<string>(), FormFieldWidth);
        _eqStyle = MakeDropdown(null, "EqStyleDrop", Array.Empty<string>(), FormFieldWidth);
        // Quantity ranges from 1 to 99 and starts at 1.
        _eqQty = MakeStepper(null, "EqQtyStepper", 1, 99, 1, 1, FormFieldWidth);
        // 耐久: 上限(0=按类型默认) / 当前(-1=同上限满)
        _eqDurMax = MakeStepper(null, "EqDurMaxStepper", 0, 99999, 1, 0, FormFieldWidth);
        _eqDurCur = MakeStepper(null, "EqDurCurStepper", -1, 99999, 1, -1, FormFieldWidth);
        box.AddChild(EqRow("渠道", _eqChannel.View));        // 单选框(DropdownField)
        box.AddChild(EqRow("等级", _eqLevel.View));
        box.AddChild(EqRow("类型", _eqType.View));
        _eqWeaponTypeRow = EqRow("武器类型", _eqWeaponType.View);
        box.AddChild(_eqWeaponTypeRow);
        box.AddChild(EqRow("造型", _eqStyle.View));
        box.AddChild(EqRow("数量", _eqQty));
        box.AddChild(EqRow("耐久上限(0=默认)", _eqDurMax));
        box.AddChild(EqRow("当前耐久(-1=满)", _eqDurCur));
        // The dropdowns cascade: channel refills levels, level refills types, type goes to
        // OnEqTypeChanged, and weapon type refills styles.
        _eqChannel.SelectedChanged += EqPopulateLevels;
        _eqLevel.SelectedChanged += EqPopulateTypes;
        _eqType.SelectedChanged += OnEqTypeChanged;
        _eqWeaponType.SelectedChanged += EqPopulateStyles;
        // Called after the handlers are wired, so the whole chain is filled once at startup.
        EqPopulateLevels();                    // 初始填充联动下拉
        var r3 = MakeHBox(12);
        CreateActionBtn(r3, "BtnEqConfirm", "确认获取", ActionBtnWidth, 32, OnGrantEquipConfirm, primaryRed: true);
        CreateActionBtn(r3, "BtnEqIdentifyAll", "一键鉴定", ActionBtnWidth, 32, ConfirmIdentifyAll);
        CreateActionBtn(r3, "BtnEqClear", "清理背包", ActionBtnWidth, 32, ConfirmClearBag);
        box.AddChild(r3);
        // 通用道具生成器
        MakeDivider(box);
        BuildItemGenSection(box);
        return box;
    }

    /// <summary>账号输入框的目标账号 id(空/无效/≤0 → 0 = 当前账号)。</summary>
    private long TargetAccount()
    {
        // A null input, empty or unparsable text, zero or a negative number all yield 0, meaning
        // the current account. For example, " 1234 " gives 1234 after trimming, while "-5" gives
        // 0.
        if (_acctInput is null || !long.TryParse(_acctInput.GetValue()?.Trim(), out var id) || id <= 0) return 0;
        return id;
    }

    /// <summary>代他人开关行 · 默认填当前账号 id。</summary>
    private Control BuildAcctRow()
    {
        _acctInput = MakeInput(null, "AcctInput", "默认当前账号(留空=当前)", FormFieldWidth);
        // Prefilled with the logged-in account id, so by default requests name the user's own
        // account explicitly. The field is empty when the store is missing.
        _acctInput.SetValue(DORSAREN.Autoload.ClientStore.Instance?.AccountId?.ToString() ?? "");
        return EqRow("账号ID", _acctInput);
    }

    private void DoGrantResource(string kind, long amount)
    {
        var acct = TargetAccount();
        GameLog.D($"[F2·获得资源] kind={kind} amount={amount} 目标账号={(acct > 0 ? acct.ToString() : "当前")}");
        // Fire-and-forget: the task result is discarded and no status label is updated, only the
        // debug log.
        _ = ServiceLocator.Get<ICharacterService>().GrantResourceAsync(acct, kind, amount);
    }

    private void DoGrantProficiency()
    {
        // An invalid or missing selection shows a toast and sends nothing.
        var i = _profSkillOpt?.Selected ?? -1;
        if (i < 0 || i >= ForgeProfNames.Length)
        {
            ToastManager.Instance?.ShowToast("熟练度", "先选种类", 2f, 0.4f, true);
            return;
        }
        var name = ForgeProfNames[i];
        GameLog.D("[F2·熟练度] " + name + " +1000");
        // Always grants a fixed 1000. Unlike the other grants, no target account is passed.
        _ = ServiceLocator.Get<ICharacterService>().GrantProficiencyAsync(name, 1000);
    }

    private void DoSetLifeSkill()
    {
        var i = _lifeSkillOpt?.Selected ?? -1;
        if (i < 0 || i >= LifeSkillNames.Length)
        {
            ToastManager.Instance?.ShowToast("生活技能", "先选技能", 2f, 0.4f, true);
            return;
        }
        var name = LifeSkillNames[i];
        // A null stepper gives level 0.
        var level = (int)(_lifeSkillLevel?.Value ?? 0L);
        // The cap is 140 for 强身术 or 冥想, 40 for 强壮 or 神速, and 100 otherwise. For example, 冥想 at 150
        // is logged as over 140.
        var cap = name is "强身术" or "冥想" ? 140 : name is "强壮" or "神速" ? 40 : 100;
        // Exceeding the cap only logs. The requested level is still sent unchanged.
        if (level > cap)
            GameLog.D($"[F2·生活技能] 请求 {name}={level} 超出上限 {cap}，提交后由服务端按 {cap} 级钳制");
        var acct = TargetAccount();
        GameLog.D($"[F2·生活技能] {name}={level} 目标账号={(acct > 0 ? acct.ToString() : "当前")}");
        _ = ServiceLocator.Get<ICharacterService>().SetLifeSkillAsync(acct, name, level);
    }


    /// <summary>
    /// 通用道具生成器(搜名/id → 选 → 编辑字段 → 发送)。
    /// 字段按实例 json 原型生成:值集字段 → 下拉,其余 → 文本框(记原 json 类型)。
    /// </summary>
    private void BuildItemGenSection(VBoxContainer box)
    {
        // Clears the field maps so rebuilding the section does not keep stale controls.
        _genEdits.Clear(); _genKinds.Clear(); _genDrops.Clear();
        MakeSectionTitle(box, "通用道具生成器 · 搜名/id → 选 → 编辑字段 → 发送(任意道具发目标账号)");
        _genSearch = MakeInput(null, "GenSearchInput", "道具名 或 id", FormFieldWidth);
        _genSearch.Submitted += _ => OnGenSearch();
        var rowS = EqRow("搜索", _genSearch);
        CreateActionBtn(rowS, "BtnGenSearch", "搜", 44, 28, OnGenSearch);
        box.AddChild(rowS);
        _genDropdown = MakeDropdown(null, "GenItemDropdown", Array.Empty<string>(), FormFieldWidth);
        _genDropdown.SelectedChanged += OnGenSelect;
        box.AddChild(EqRow("道具", _genDropdown.View));
        _genFieldsBox = MakeVBox(4);
        _genFieldsBox.Name = "GenFieldsBox";
        box.AddChild(_genFieldsBox);
        _genQty = MakeStepper(null, "GenQtyStepper", 1, 999, 1, 1, FormFieldWidth);
        box.AddChild(EqRow("数量", _genQty));
        CreateActionBtn(box, "BtnGenSend", "发送", ActionBtnWidth, 32, OnGenSend, primaryRed: true);
        _genStatus = MakeStatusLabel(box, "GenStatus");
        // Not awaited. The form is usable before the allowed-id list arrives.
        _ = LoadGrantableIdsAsync();
    }

    /// <summary>
    /// 请求服务端允许生成道具的 id 集合。
    /// </summary>
    private async Task LoadGrantableIdsAsync()
    {
        var resp = await ServiceLocator.Get<ICharacterService>().GetGrantableItemIdsAsync();
        if (resp is not null && resp.Success)
        {
            // Replaces the whole set. If a later load fails, the previous set stays in place.
            _grantableIds = new HashSet<int>(resp.Ids);
            GD.Print($"[F2_GRANTABLE] 可发道具 id 清单已加载 ×{_grantableIds.Count}(服务端权威·参考道具已排除)");
        }
        else GD.Print("[F2_GRANTABLE] 可发清单加载失败(resp null/Success=false)· 搜索将提示未就绪");
    }

    private void OnGenSearch()
    {
        // The query text is only logged here.
        var q = _genSearch?.GetValue()?.Trim() ?? "";
        GameLog.D($"[F2·通用道具生成器] 搜索: {q}");
        // 可发清单内按名/id 本地检索（RefreshGenList）
        RefreshGenList();
    }

    private async void OnGenSelect()
    {
        // Indexes into _genIds, which must parallel the dropdown rows. Out-of-range selections are
        // ignored.
        var i = _genDropdown.Selected;
        if (i < 0 || i >= _genIds.Count) return;
        // _genItemId is set before the await so the reply check below can tell whether the
        // selection changed meanwhile.
        var itemId = _genItemId = _genIds[i];
        // Clears right away so the previous item's fields cannot be edited while the query is
        // pending.
        ClearGenFields();
        _genStatus?.SetContent("查询实例字段...");
        var resp = await ServiceLocator.Get<ICharacterService>().DescribeItemAsync(itemId);
        // A reply for an item that is no longer selected is dropped; the fields are cleared again
        // so that picking the same item twice builds them once.
        if (itemId != _genItemId) return;
        ClearGenFields();
        if (resp is null || !resp.Success) { _genStatus?.SetContent(resp?.Reason ?? "查询失败(看控制台)"); return; }
        // An empty DefaultInstanceJson builds no fields, leaving only quantity.
        BuildGenFields(resp.DefaultInstanceJson);
        _genStatus?.SetContent(string.IsNullOrEmpty(resp.DefaultInstanceJson)
            ? resp.Name + " · 无个性化字段(只数量)" : resp.Name + " · 编辑字段后发送");
        // Deferred so the scrollbar is synced after the new rows are laid out.
        Callable.From(SyncScrollBarVisual).CallDeferred();   // 字段增减后同步滚动条
    }

    private void ClearGenFields()
    {
        _genEdits.Clear(); _genKinds.Clear(); _genDrops.Clear();
        if (_genFieldsBox is not null)
            foreach (var c in _genFieldsBox.GetChildren())
            { _genFieldsBox.RemoveChild(c); c.QueueFree(); }
    }

    private void BuildGenFields(string? json)
    {
        // Blank JSON means the item has no editable fields.
        if (string.IsNullOrWhiteSpace(json)) return;
        JsonElement root;
        // A parse failure reports to the status label. A valid but non-object root silently builds
        // nothing.
        try { root = JsonDocument.Parse(json).RootElement; }
        catch { _genStatus?.SetContent("实例 json 解析失败"); return; }
        if (root.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in root.EnumerateObject())
        {
            // Check order matters: skill-book 类型 first, then the item-specific 种类/类型 lists, then
            // GEN_ENUM_FIELDS, and finally a plain text editor.
            if (prop.Name == "类型" && IsSkillBookItem(_genItemId))
            {
                BuildSkillRegisterField(prop.Name, _genItemId);     // 技能书 类型=技能名下拉
                continue;
            }
            // Item 11013's 种类 and item 11015's 类型 get dropdowns led by 随机, drawn from YX_KINDS and
            // RY_KINDS.
            if (prop.Name == "种类" && _genItemId == 11013) { BuildGenEnumWithRandom(prop.Name, YX_KINDS, prop.Value); continue; }
            if (prop.Name == "类型" && _genItemId == 11015) { BuildGenEnumWithRandom(prop.Name, RY_KINDS, prop.Value); continue; }
            if (GEN_ENUM_FIELDS.TryGetValue(prop.Name, out var opts))   // 值集字段 → 下拉 · 默认=当前值
            {
                // A non-string or unmatched value gives index -1, so the dropdown defaults to its
                // first option.
                var cur = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : "";
                var idx = Array.IndexOf(opts, cur);
                var dd = MakeDropdown(null, "GenEnum_" + prop.Name, opts, FormFieldWidth, idx >= 0 ? idx : 0);
                _genDrops[prop.Name] = dd;
                _genFieldsBox!.AddChild(EqRow(prop.Name, dd.View));
                continue;
            }
            var kind = prop.Value.ValueKind;
            // Objects and arrays are shown as raw JSON text, other values as their string form.
            // The original JSON kind is recorded next to the editor.
            string display = kind == JsonValueKind.Object || kind == JsonValueKind.Array
                ? prop.Value.GetRawText() : prop.Value.ToString();
            var edit = MakeInput(null, "GenField_" + prop.Name, "", FormFieldWidth);
            edit.SetValue(display);
            _genEdits[prop.Name] = edit; _genKinds[prop.Name] = kind;
            _genFieldsBox!.AddChild(EqRow(prop.Name, edit));
        }
    }

    private void BuildGenEnumWithRandom(string field, string[] opts, JsonElement cur)      // 首项「随机」+ 值集
    {
        var dd = MakeDropdown(null, "GenRandEnum_" + field, Array.Empty<string>(), FormFieldWidth, 0);
        dd.AddItem("随机");
        foreach (var o in opts) dd.AddItem(o);
        var curv = cur.ValueKind == JsonValueKind.String ? cur.GetString() ?? "" : "";
        var ci = Array.IndexOf(opts, curv);
        // With options [a, b, c] and current value "b", IndexOf gives 1, so row 2 is committed. An
        // unknown value commits row 0, 随机.
        dd.Commit(ci >= 0 ? ci + 1 : 0);       // +1 = 跳过「随机」首项 · 当前值同选
        _genDrops[field] = dd; _genFieldsBox!.AddChild(EqRow(field, dd.View));
    }

    /// <summary>技能书道具(11005-11008 · 低级/高级/超级/特殊)。</summary>
    private static bool IsSkillBookItem(int itemId) => itemId is (>= 11005 and <= 11008);
    /// <summary>
    /// Any id outside 11005–11008 falls back to the 低级 tier.
    /// </summary>
    private static string SkillBookTierOfItem(int itemId) => itemId switch
    { 11005 => "低级", 11006 => "高级", 11007 => "超级", 11008 => "特殊", _ => "低级" };

    private void BuildSkillRegisterField(string fieldName, int itemId)
    {
        var tier = SkillBookTierOfItem(itemId);
        var all = SkillEncyclopediaSource.PetSkillNamesByTier(tier);
        var dd = MakeDropdown(null, "GenSkillBookDrop", Array.Empty<string>(), FormFieldWidth, 0);
        // Rebuilds the list with an ordinal substring match and stops once
        // GenSkillRegisterMaxItems names are shown. With a limit of 3, the fourth match makes
        // shown 4 and breaks, so exactly 3 rows appear.
        void Fill(string q)                                             // 搜过滤 ⇒ 重建下拉
        {
            dd.Clear();
            int shown = 0;
            foreach (var nm in all)
            {
                if (q.Length > 0 && nm.IndexOf(q, StringComparison.Ordinal) < 0) continue;
                if (++shown > ServerAuthoritative.GenSkillRegisterMaxItems) break;
                dd.AddItem(nm);
            }
            dd.Commit(0);
        }
        Fill("");
        // Registered under the JSON field name, so this dropdown supplies the value instead of a
        // text editor.
        _genDrops[fieldName] = dd;
        // The placeholder shows the unfiltered total for this tier.
        var search = MakeInput(null, "GenSkillBookSearch", $"搜{tier}技能({all.Count()})", FormFieldWidth);
        // Every edit of the search text refilters the dropdown from the full tier list.
        search.ValueChanged += v => Fill(v?.Trim() ?? "");
        _genFieldsBox!.AddChild(EqRow("搜索技能", search));
        _genFieldsBox.AddChild(EqRow(fieldName, dd.View));
        // An empty tier list shows a warning instead of the selection prompt.
        _genStatus?.SetContent(all.Count() == 0 ? $"⚠ 无{tier}召唤兽技能(看百科)" : "选" + tier + "技能后发送");
    }
}
