/*
 * Shows a paged pet storage list beside the list of carried pets, and lets the player move pets
 * between the two, open a pet's details and buy extra storage pages. A PetStorageViewModel holds
 * the data. BindToViewModel hooks UpdateView to the view model's collection resets and to its
 * label and selection observables, and UpdateView then redraws the page tabs and both virtual
 * lists. The lists show only non-empty entries, so parallel index maps turn a clicked row back
 * into a storage slot index or a carried pet id before any action runs. _Ready mounts the official
 * shell and creates the bindings, and the lists are built only once the shell page is ready.
 * Storing, withdrawing and buying pages go through the view model or PetStorageOpsClient, and the
 * results are reported through Feedback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// § 召唤兽仓库面板
/// ▎左侧为分页仓库列表（GridSlots），右侧为携带召唤兽列表（CarriedRows）
/// ▎支持存入/取出、Ctrl+右键快捷存取、右键查看详情，以及花费银两扩充仓库页
/// </summary>
public partial class PetStoragePanel : DataBoundPanel, IPanelView<PetStorageViewModel>
{
    /// <summary>
    /// OpenForCharacter uses this id to ask WindowManager whether the panel is visible and to
    /// toggle it open.
    /// </summary>
    public const int WINDOW_ID = 28;

    // ----- MVVM ViewModel -----
    private PetStorageViewModel? _vm;
    public PetStorageViewModel? ViewModel => _vm;

    private OfficialPanelShell? _shell;
    private OfficialKitBindings? _bindings;
    private OfficialScrollList? _storeList;
    private OfficialScrollList? _bagList;

    /// <summary>
    /// Maps a storage list row to its index in _vm.GridSlots. It is rebuilt on every
    /// RefreshStoreList and skips empty slots. For example, if slots 0 and 2 are filled and slot 1
    /// is empty, the map is [0, 2], so clicking row 1 selects slot 2.
    /// </summary>
    private readonly List<int> _storedSlotMap = new();
    /// <summary>
    /// Maps a carried list row to its pet id. _carriedActiveMap holds the matching active flags at
    /// the same row positions.
    /// </summary>
    private readonly List<long> _carriedPetIdMap = new();
    private readonly List<bool> _carriedActiveMap = new();
    /// <summary>
    /// Holds the captions last pushed to each list. When a rebuild produces identical captions,
    /// only the selection is updated.
    /// </summary>
    private string[] _lastStoreCaptions = Array.Empty<string>();
    private string[] _lastBagCaptions = Array.Empty<string>();
    /// <summary>
    /// Holds the subscription handles from the view model observables. They are disposed on rebind
    /// and in _ExitTree.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();

    /// <summary>
    /// Releases the old subscriptions and then unhooks and disposes the previous view model. The
    /// new one is bound right away only if the bindings already exist. Before _Ready, the
    /// BindToViewModel call inside _Ready does the binding.
    /// </summary>
    public void BindViewModel(PetStorageViewModel vm)
    {
        foreach (var b in _subscriptions) b.Dispose();
        _subscriptions.Clear();
        if (_vm != null)
        {
            _vm.GridSlots.OnReset -= UpdateView;
            _vm.CarriedRows.OnReset -= UpdateView;
            _vm.Dispose();
        }
        _vm = vm;
        if (_bindings != null) BindToViewModel();
    }
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.PetStorage, StoreField.Characters,
        StoreField.PartyOrder, StoreField.PartyMembership,
        StoreField.Wallet,
    };

    // 极简风格 · 禁用外圈 tier 边框 + 背景
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        // 仓库可拖动、可关闭
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();

        // Keeps a view model injected through BindViewModel before _Ready, and creates a default
        // one only when none was set.
        if (_vm == null) _vm = new PetStorageViewModel();

        // 官版工程：自绘标题栏、边框、页签与光效不参与，挂载官方面板外壳。
        _shell = OfficialPanelShell.Mount(this, "pet_storage");
        // 官版范围内的视图数据与翻页操作交给公共绑定器维护；图片工程中的组件绑定依旧保留。
        _bindings = new OfficialKitBindings(
            _shell,
            "pet_storage",
            new Dictionary<string, StatField>(),
            actions: new Dictionary<string, OfficialPanelAction>
            {
                ["存入"] = new(OnStorePressed),
                ["取出"] = new(OnWithdrawPressed),
            },
            selections: new Dictionary<string, Func<int>>
            {
                ["仓库页"] = () => _vm!.CurrentPage.Value - 1,
            });

        // Only clicks from the storage page tab group are handled here. The selection binder above
        // maps the 1-based CurrentPage to a 0-based tab index, so page 3 highlights tab 2.
        _shell.TabSelected += (_, _, groupName, index) =>
        {
            if (string.Equals(groupName, "GroupButtonStoragePages", StringComparison.Ordinal))
                HandleStoragePageTabSelected(index);
        };
        // The list fields come from the shell, so list setup waits until page 0 of the shell is
        // ready.
        _shell.WhenPageReady(0, 0, SetupVirtualLists);
        BindToViewModel();
        // Activate runs after BindToViewModel, so the subscriptions are already in place.
        _vm.Activate();
        // 延迟按官方外壳尺寸定尺寸并重新居中。
        CallDeferred(MethodName.FitSize);

        // 烟雾日志
        GameLog.I("[OfficialFusion] pet_stora" +
            "ge entry=compiled_kit source=PetStorageViewModel lists=virtual_dark actions=existing");
    }

    /// <summary>两个实数据列表改用官方滚动条，选择与进出联动业务继续由 ViewModel/现有方法负责。</summary>
    private void SetupVirtualLists()
    {
        // 两个列表槽改用暗色内凹九宫格底板。
        ConfigureDarkFrame("ImageDone5");
        ConfigureDarkFrame("ImageDone6");

        // 隐藏设计稿中的样例文本。
        HideControl("RichLabelRichLabel6");
        HideControl("RichLabelRichLabel10");
        HideControl("RichLabelRichLabel7");
        HideControl("RichLabelRichLabel11");

        // 左仓库内框 x=22，右槽内框 x=366，
        // y=74，列表 258×220 + 14px 滚动条。
        _storeList = ConfigureStorageList(
            "ScrollPanelStore", "VScrollSingleBar1", "ImageBarBg1",
            22, 74, 258, 220, 283, 74, 14, 220);
        if (_storeList != null)
        {
            // A left click selects a storage slot through _storedSlotMap. Indices outside the
            // current map are ignored.
            _storeList.RowActivated += idx =>
            {
                if (idx >= 0 && idx < _storedSlotMap.Count)
                {
                    _vm.SelectedSlot.Value = _storedSlotMap[idx];
                    UpdateView();
                }
            };
            // The selected slot is set first because both branches act on it. Ctrl+right-click
            // withdraws that slot at once, and a plain right-click opens its details.
            _storeList.RowRightClicked += (idx, ctrlPressed) =>
            {
                if (idx < 0 || idx >= _storedSlotMap.Count) return;
                _vm.SelectedSlot.Value = _storedSlotMap[idx];
                if (ctrlPressed) OnWithdrawPressed();
                else DoViewDetailAtSlot(_vm.SelectedSlot.Value);
                UpdateView();
            };
        }
        _bagList = ConfigureStorageList(
            "ScrollPanelBag", "VScrollSingleBar2", "ImageBarBg2",
            366, 74, 258, 220, 627, 74, 14, 220);
        if (_bagList != null)
        {
            // Rows flagged active in _carriedActiveMap get one fixed RGB value. All other rows,
            // and any index outside the map, get 0.
            _bagList.RowColorRgbResolver = idx =>
                idx >= 0 && idx < _carriedActiveMap.Count && _carriedActiveMap[idx]
                    ? 0x6DF33A : 0;
            // The carried selection is kept as a pet id, not a row index, so it survives list
            // rebuilds. RefreshBagList finds the row again by matching the id.
            _bagList.RowActivated += idx =>
            {
                if (idx >= 0 && idx < _carriedPetIdMap.Count)
                {
                    _carriedSelPetId = _carriedPetIdMap[idx];
                    UpdateView();
                }
            };
            // Ctrl+right-click stores the clicked pet at once, and a plain right-click opens its
            // details.
            _bagList.RowRightClicked += (idx, ctrlPressed) =>
            {
                if (idx < 0 || idx >= _carriedPetIdMap.Count) return;
                _carriedSelPetId = _carriedPetIdMap[idx];
                if (ctrlPressed) OnStorePressed();
                else DoViewDetailByPetId(_carriedSelPetId);
                UpdateView();
            };
        }
        UpdateView();
    }

    /// <summary>
    /// Restyles the named shell field only when it is an OfficialNineSlice. Otherwise it does
    /// nothing.
    /// </summary>
    private void ConfigureDarkFrame(string name)
    {
        if (_shell?.TryField(name) is OfficialNineSlice frame)
        {
            frame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
            frame.StretchFlag = 3;
            frame.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
            frame.RefreshVisual();
        }
    }

    private void HideControl(string name)
    {
        if (_shell?.TryField(name) is Control control) control.Visible = false;
    }

    /// <summary>
    /// Places the bar background, the embedded scroll bar and the list at the given coordinates.
    /// For the storage list, the bar sits at x=283, which is the list x 22 plus its width 258 plus
    /// 3. The bag list gives 366+258+3=627 the same way. If the list field is missing or has
    /// another type, this returns null and the bar is positioned but never bound.
    /// </summary>
    private OfficialScrollList? ConfigureStorageList(
        string listName, string barName, string barBgName,
        float listX, float listY, float listW, float listH,
        float barX, float barY, float barW, float barH)
    {
        if (_shell?.TryField(barBgName) is Control barFrame)
            OfficialSkinPresets.ApplyBox(barFrame, barX, barY, barW, barH);
        OfficialScrollBar? bar = null;
        if (_shell?.TryField(barName) is OfficialScrollBar embeddedBar)
        {
            bar = embeddedBar;
            OfficialSkinPresets.ApplyBox(bar, barX, barY, barW, barH);
            bar.RefreshVisual();
        }
        if (_shell?.TryField(listName) is not OfficialScrollList list) return null;
        list.RowTemplateScenePath = "";
        OfficialSkinPresets.ApplyBox(list, listX, listY, listW, listH);
        list.ConfigureStandardDarkVirtualList(listW);
        if (bar != null) list.BindScrollBar(bar);
        return list;
    }

    /// <summary>按官方外壳尺寸设定面板尺寸，同步背景后居中。</summary>
    private void FitSize()
    {
        if (_shell == null) return;
        // Control.Size 可能受布局最小尺寸钳制；背景和点击测试都跟随 MinimumSize，必须同时写入。
        CustomMinimumSize = Size = _shell.Size;
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    private void BindToViewModel()
    {
        _vm.GridSlots.OnReset  += UpdateView;
        _vm.CarriedRows.OnReset += UpdateView;
        _subscriptions.Add(_vm.PageLabel.Subscribe(_ => UpdateView()));
        _subscriptions.Add(_vm.StatusLabel.Subscribe(_ => UpdateView()));
        _subscriptions.Add(_vm.CarriedTitle.Subscribe(_ => UpdateView()));
        _subscriptions.Add(_vm.SelectedSlot.Subscribe(_ => UpdateView()));
    }

    /// <summary>
    /// The bindings refresh first, which updates the page tab selection. The lock dimming is
    /// applied after it, so the tab colours set here are the last ones written.
    /// </summary>
    private void UpdateView()
    {
        _bindings?.Refresh();
        SyncStoragePageLockVisuals();
        RefreshStoreList();
        RefreshBagList();
    }

    /// <summary>仓库页签灰暗区分已扩充 / 未扩充（不重绘页签底图）。</summary>
    private void SyncStoragePageLockVisuals()
    {
        if (_vm == null) return;
        if (_shell?.TryField("GroupButtonStoragePages") is not OfficialTabGroup storageTabs) return;

        // Clamps the owned count into the range 0..MaxStoragePages, so an owned count of 7 with a
        // maximum of 5 is treated as 5. Tabs are 0-based: with 2 owned pages, tabs 0 and 1 show at
        // full colour and tab 2 onward are dimmed.
        int ownedCount = Math.Clamp(_vm.OwnedPageCount, 0, _vm.MaxStoragePages);

        var buttons = storageTabs.Buttons;
        for (int i = 0; i < buttons.Count; i++)
        {
            var btn = buttons[i];
            // Skips null or freed buttons.
            if (btn == null || !GodotObject.IsInstanceValid(btn)) continue;
            bool owned = i < ownedCount;
            btn.Modulate = owned ? ClassicColorRules.WHITE : ClassicColorRules.With(ClassicColorRules.TEXT_DIM, 0.72f);
            btn.AlphaByte = owned ? 255 : 150;
        }
    }

    /// <summary>页签点击：已开通页直接跳转；未开通页弹确认，确认后才扩充。</summary>
    private void HandleStoragePageTabSelected(int index)
    {
        if (_vm == null) return;

        int ownedCount = Math.Clamp(_vm.OwnedPageCount, 0, _vm.MaxStoragePages);
        // Converts the 0-based tab index to a 1-based page. Tab 2 becomes page 3; with 2 owned
        // pages, that page is not owned and falls through to the purchase path.
        int targetPage = index + 1;

        if (targetPage <= ownedCount)
        {
            _vm.JumpTo(targetPage);
            UpdateView();
            return;
        }

        // 未开通：刷新页签，恢复原选中视觉
        _bindings?.Refresh();
        SyncStoragePageLockVisuals();

        if (ownedCount >= _vm.MaxStoragePages)
        {
            Feedback.Emit(FeedbackEvent.Warning, "召唤兽仓库",
                $"召唤兽仓库已达上限（{_vm.MaxStoragePages} 页）");
            return;
        }

        // Only the page right after the owned ones is ever offered, whichever locked tab was
        // clicked. With 2 pages owned, clicking tab 4 still offers page 3 at that page's cost.
        int nextPage = ownedCount + 1;
        long cost = PetStorageOpsClient.GetExtraPageCostSilver(nextPage);
        string body =
            $"当前已开通 {ownedCount}/{_vm.MaxStoragePages} 页召唤兽仓库。\n" +
            $"开通第 {nextPage} 页需花费 {ClassicColorRules.MoneyRich(cost)} 银两，确认开通吗？";
        OfficialModalHelper.ShowConfirm(
            "扩充召唤兽仓库",
            body,
            () => _ = ExpandPetStoragePageAsync(nextPage, cost),
            confirmText: "确认开通");
    }

    /// <summary>扩充仓库页：成功时返回新页号（&gt;0）并跳转过去。</summary>
    private async Task ExpandPetStoragePageAsync(int expectedTargetPage, long expectedCost)
    {
        // 携带当前银两、目标页与预期花费供校验
        long walletBefore = ClientStore.Instance?.Wallet?.Silver ?? 0;
        int resCode = await PetStorageOpsClient.BuyExtraPageAsync(
            walletBefore, expectedTargetPage, expectedCost);
        // The panel may have been freed or left without a view model during the await, so nothing
        // more runs in that case.
        if (!GodotObject.IsInstanceValid(this) || _vm == null) return;

        // A positive result is the new page number, and the panel jumps to it. Zero or negative
        // results change nothing here.
        if (resCode > 0)
        {
            _vm.JumpTo(resCode);
            UpdateView();
        }
    }

    /// <summary>刷新仓库列表</summary>
    private void RefreshStoreList()
    {
        if (_storeList == null || _vm == null) return;
        _storedSlotMap.Clear();
        var options = new List<string>(_vm.GridSlots.Count);
        int sel = -1;
        for (int i = 0; i < _vm.GridSlots.Count; i++)
        {
            var s = _vm.GridSlots[i];
            if (s.IsEmpty) continue;
            // Converts the selected slot index into its visible row. The value stays -1 when no
            // slot is selected or the selected slot is empty.
            if (i == _vm.SelectedSlot.Value) sel = options.Count;
            _storedSlotMap.Add(i);
            options.Add($"{s.Name} · {s.Level}级");
        }
        // 内容未变就只刷选中态、不调用 SetVirtualOptions，避免滚动位置被重置。
        var newCaptions = options.ToArray();
        // Compares captions element by element. Identical content only moves the selection, so
        // SetVirtualOptions does not run.
        if (System.Linq.Enumerable.SequenceEqual(newCaptions, _lastStoreCaptions))
        {
            _storeList.SetSelectedIndex(sel);
            return;
        }
        _lastStoreCaptions = newCaptions;
        _storeList.SetVirtualOptions(newCaptions, null, sel);
    }

    private long _carriedSelPetId;

    /// <summary>刷新携带队伍列表</summary>
    private void RefreshBagList()
    {
        if (_bagList == null || _vm == null) return;
        _carriedPetIdMap.Clear();
        _carriedActiveMap.Clear();
        var options = new List<string>(_vm.CarriedRows.Count);
        int sel = -1;
        for (int i = 0; i < _vm.CarriedRows.Count; i++)
        {
            var r = _vm.CarriedRows[i];
            if (r.IsEmpty) continue;
            if (r.PetId == _carriedSelPetId) sel = options.Count;
            _carriedPetIdMap.Add(r.PetId);
            _carriedActiveMap.Add(r.IsActive);
            options.Add(r.IsActive ? $"【战】{r.Name} · {r.Level}级" : $"{r.Name} · {r.Level}级");
        }
        // 同 RefreshStoreList：内容未变就不重 set，避免滚动条 offset 异常归零。
        var newCaptions = options.ToArray();
        if (System.Linq.Enumerable.SequenceEqual(newCaptions, _lastBagCaptions))
        {
            _bagList.SetSelectedIndex(sel);
            // With unchanged captions, the rows are still redrawn, so the row colour resolver is
            // evaluated against the fresh active flags.
            _bagList.RefreshVirtualRows();
            return;
        }
        _lastBagCaptions = newCaptions;
        _bagList.SetVirtualOptions(newCaptions, null, sel);
    }

    // ========================================================================  刷新

    protected override void Refresh()
    {
        if (_vm == null) return;
        // 切主角时同步 CharacterId
        _vm.SyncLeader();
        // The returned reload is not awaited.
        _vm.RefreshAllAsync();
    }

    /// <summary>开窗时查询仓库数据。</summary>
    public override void OnOpened()
    {
        // The storage query starts before base.OnOpened and is not awaited.
        PetStorageOpsClient.QueryAsync();
        base.OnOpened();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Both selections are cleared, so the panel reopens with nothing selected.
        _vm.SelectedSlot.Value = -1;
        _carriedSelPetId = 0;
    }

    public override void _ExitTree()
    {
        // The handlers are unhooked before the view model is disposed. The bindings and the shell
        // are disposed before it.
        foreach (var b in _subscriptions) b.Dispose();
        if (_vm != null)
        {
            _vm.GridSlots.OnReset  -= UpdateView;
            _vm.CarriedRows.OnReset -= UpdateView;
        }
        _bindings?.Dispose();
        _shell?.Dispose();
        _vm?.Dispose();
        base._ExitTree();
    }

    /// <summary>外部系统可调用: 打开面板并聚焦到某个角色</summary>
    public void OpenForCharacter(long characterId)
    {
        // The character id is set before opening. If the window is already visible, the data is
        // reloaded explicitly; otherwise the window is toggled open.
        _vm.CharacterId.Value = characterId;
        if (!WindowManager.Instance.IsWindowVisible(WINDOW_ID))
            WindowManager.Instance.ToggleWindow(WINDOW_ID);
        else _vm.RefreshAllAsync();
    }

    // ========================================================================  取出 / 存入

    private void OnWithdrawPressed()
    {
        GameLog.D($"[UI] PetStoragePanel · 取出钮 · slot={_vm.SelectedSlot.Value}");
        // Withdraw acts on the view model's SelectedSlot. Success plays a sound only, and failure
        // shows the returned message.
        var (ok, msg) = _vm.Withdraw();
        if (ok) Feedback.Sound(FeedbackEvent.Success, "取出");
        else Feedback.Emit(FeedbackEvent.Fail, "仓库", msg);
    }

    private void OnStorePressed()
    {
        GameLog.D($"[UI] PetStoragePanel · 存入钮 · pet_id={_carriedSelPetId}");
        // A pet id of 0, which OnClosed sets, or any negative id means nothing is selected, so the
        // store is refused with a prompt.
        if (_carriedSelPetId <= 0)
        {
            Feedback.Emit(FeedbackEvent.Warning, "仓库", "请先在右侧选择要存入的召唤兽");
            return;
        }
        var (ok, msg) = _vm.Store(_carriedSelPetId);
        if (ok) Feedback.Sound(FeedbackEvent.Success, "存入");
        else Feedback.Emit(FeedbackEvent.Fail, "仓库", msg);
    }

    // ========================================================================  详情（右键查看详情）

    /// <summary>按携带队伍可见行查详情</summary>
    private void DoViewDetailByCarriedRow(int rowIdx)
    {
        // Counts only non-empty carried rows, so rowIdx matches the visible list position. An
        // index past the last visible row does nothing.
        int visibleIdx = -1;
        for (int i = 0; i < _vm.CarriedRows.Count; i++)
        {
            if (_vm.CarriedRows[i].IsEmpty) continue;
            visibleIdx++;
            if (visibleIdx == rowIdx)
            {
                DoViewDetailByPetId(_vm.CarriedRows[i].PetId);
                return;
            }
        }
    }

    private void DoViewDetailAtSlot(int slotIdx)
    {
        var dto = _vm.GetPetAtSlot(slotIdx);
        // GetPetAtSlot returning null produces a warning instead of opening the detail panel.
        if (dto == null) { Feedback.Emit(FeedbackEvent.Warning, "仓库", "该格为空或数据未加载"); return; }
        DoViewDetailByDto(dto);
    }

    private void DoViewDetailByPetId(long petId)
    {
        var dto = _vm.GetPetById(petId);
        if (dto != null)
        {
            DoViewDetailByDto(dto);
            return;
        }

        // When the view model has no DTO for the id, a minimal one is built from the matching
        // carried row with id, name, level and model. If no row matches either, nothing opens.
        for (int i = 0; i < _vm.CarriedRows.Count; i++)
        {
            PetStorageCarriedRowData row = _vm.CarriedRows[i];
            if (row.PetId != petId || row.IsEmpty) continue;

            var rowDto = new PetListItemDto
            {
                Id = row.PetId,
                Name = row.Name,
                Level = row.Level,
                Model = row.Model,
            };
            DoViewDetailByDto(rowDto);
            return;
        }
    }

    private void DoViewDetailByDto(PetListItemDto dto)
    {
        if (dto == null) return;
        // panel_id=16 为召唤兽详情面板
        var pp = WindowManager.Instance?.GetOrCreatePanel<PetPanel>(PetPanel.WINDOW_ID);
        if (pp == null)
        {
            GameLog.E("[PetStoragePanel·View] PetPanel 未注册");
            return;
        }
        GameLog.D($"[UI] PetStoragePanel · 调 PetPanel.OpenForView pet_id={dto.Id} name={dto.Name}");
        // The detail panel receives the current CharacterId together with the DTO.
        pp.OpenForView(dto, _vm.CharacterId.Value);
    }
}
