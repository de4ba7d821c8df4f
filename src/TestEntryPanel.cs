/*
 * Builds an admin debug panel whose tabs hold grouped test entries, an account feature-permission
 * tab and an achievement trial lab; all writes go to the server through network clients. In the
 * permission tab, the server fetch, server pushes and set responses all write into the
 * _acctPermState dictionary, keyed by AccountFeaturePermissionKeys.OrderedEntries.
 * ApplyAccountPermRowsUi then copies that state into the checkboxes and labels while
 * _syncingAcctPerms is set, so those updates don't send requests. _acctPermBusy and _achLabBusy
 * each allow only one request at a time. _Ready sets window properties, builds entries and layout,
 * defers sizing and subscribes to battle-start failures, and _ExitTree undoes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Client;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 测试入口面板：管理员调试用的分组入口（账号权限、成就试玩、快捷测试、活动、人物等）。
/// 业务写操作均由服务端权威处理。
/// </summary>
public partial class TestEntryPanel : BasePanel
{
    /// <summary>
    /// Master checkbox; ApplyAccountPermRowsUi selects it only when every ordered permission key is
    /// on.
    /// </summary>
    private OfficialSelectButton _ckAcctPermAll;
    private OfficialRichText _acctPermFooterStatus;
    /// <summary>
    /// Keeps the PermissionsChanged handler from being added twice when the tab is rebuilt;
    /// OnAccountPermTreeExiting clears it again.
    /// </summary>
    private bool _acctPermSubscribed;
    /// <summary>
    /// True while a single or batch set request is in flight; toggles made during that time are
    /// reverted to the stored state instead of being sent.
    /// </summary>
    private bool _acctPermBusy;

    /// <summary>
    /// 同步 UI 状态时置位，避免开关回调触发向服务端的写操作。
    /// </summary>
    private bool _syncingAcctPerms;

    private OfficialRichText _achLabStatus;
    /// <summary>
    /// Set while an achievement debug request is pending, so a second click returns at once instead
    /// of sending a parallel request.
    /// </summary>
    private bool _achLabBusy;

    public const int WINDOW_ID = 29;

    private const string DropArrowBtnSpec =
        "res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";

    private const string DropPopupBgSpec =
        "res://client/assets/官服原始/dfccc649cabf87197f9aee96257726bc72b7f0c987d525339babeb936095b772.tp@官服原始_20261027_df:0x0000135D:1588";

    private const string DropOptionRowSpec =
        "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";
    private OfficialRichText _titleLabel;
    private OfficialTabGroup _mainNavTabs;

    private OfficialNineSlice _contentInset;

    private ScrollContainer _scroll;
    private OfficialScrollBar _scrollBar;
    private VBoxContainer _scrollBox;
    private GridContainer _grid;
    private VBoxContainer _compiledPreviewGroup;
    private OfficialNineSlice _grantModal;
    private bool _syncingBar;
    /// <summary>
    /// Records that the OnStartBattleFailed subscription succeeded, so _ExitTree only unsubscribes
    /// after a successful subscribe.
    /// </summary>
    private bool _battleToastSubscribed;

    private DropdownField _eqType;
    private DropdownField _eqWeaponType;
    private DropdownField _eqLevel;
    private DropdownField _eqStyle;
    private DropdownField _eqChannel;
    private OfficialNumberStepper _eqQty;
    private OfficialNumberStepper _eqDurMax;
    private OfficialNumberStepper _eqDurCur;
    private HBoxContainer _eqWeaponTypeRow;
    private OfficialInput _acctInput;

    private OfficialInput _genSearch;
    private DropdownField _genDropdown;
    private OfficialNumberStepper _genQty;
    private VBoxContainer _genFieldsBox;
    private OfficialRichText _genStatus;
    private int _genItemId = 0;

    /// <summary>
    /// 可下发道具 id 白名单。
    /// </summary>
    private HashSet<int> _grantableIds;

    private const int SUB_DUAL_AXE = 26;
    private List<(string, int)> _dualAxeStyles;

    private OfficialInput _charSkillInput;

    private DropdownField _guildSchoolOpt;
    private DropdownField _lifeSkillOpt;
    private OfficialNumberStepper _lifeSkillLevel;
    private DropdownField _profSkillOpt;

    private OfficialInput _petMgmtSkill;
    private OfficialRichText _petMgmtStatus;
    private OfficialInput _petGrantSearch;
    private DropdownField _petGrantDropdown;
    private OfficialSelectButton _ckMaxApt, _ckMaxSkill, _ckMaxGrowth;
    private OfficialSelectButton _ckMutate, _ckBaby, _ckAdvanced;
    private DropdownField _petBuildOpt;
    private Control _petBuildRow;
    private OfficialRichText _petGrantStatus;

    private OfficialSelectButton _ckLifeUnlockAll;
    private OfficialSelectButton _ckCultUnlockAll;
    private OfficialSelectButton _ckAllSkillUnlock;
    private OfficialRichText _roleUnlockStatus;

    private bool _syncingRoleUnlocks;

    /// <summary>
    /// Order matters: subscribe to pushes, drop controls from any earlier build, seed state from
    /// the cached permissions, build the rows, paint them, then start a server refresh that
    /// overwrites the seeded values when it completes.
    /// </summary>
    private Godot.Control BuildAccountPermTab()
    {
        EnsureAccountPermPushSubscribed();
        // Cleared before rebuilding so state updates go only to the controls created in this call.
        _acctPermStatusLabels.Clear();
        _acctPermChecks.Clear();

        // The cached permissions give the rows a first value before the async fetch returns.
        var current = DORSAREN.Net.AccountPermissionClient.CurrentPermissions;
        foreach (var (key, _) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
            _acctPermState[key] = Lordemex.SharedLogic.AccountFeaturePermissionKeys.IsEnabled(current, key);

        Godot.VBoxContainer box = MakeVBox(8);
        box.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        box.AddChild(BuildAcctRow());
        MakeDivider(box);
        MakeSectionTitle(box, "账号权限总开关 · 默认全关 · 仅控下列 6 项（不影响成就、称谓与人物/宠物染色）");

        // 总开关 + 刷新按钮
        var allRow = MakeHBox(6);
        // Starts unselected; ApplyAccountPermRowsUi at the end of this method sets its real value.
        _ckAcctPermAll = MakeCheckBox("CkAcctPermAll", "全部账号权限（全选/全不选）", false);
        OfficialSkinPresets.ApplyBox(_ckAcctPermAll, 0f, 0f, 280f, 24f);
        _ckAcctPermAll.RefreshAll();
        _ckAcctPermAll.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        // OnAcctPermAllToggled returns early while _syncingAcctPerms is set, so selection changes
        // raised while state is being painted don't turn into server writes.
        _ckAcctPermAll.SelectionChanged += selected => OnAcctPermAllToggled(selected);
        allRow.AddChild(_ckAcctPermAll);
        // The returned task is discarded; RefreshAccountPermissionsTabAsync catches its own
        // exceptions and reports them in the footer.
        CreateActionBtn(allRow, "BtnAcctPermRefresh", "刷新状态", 120f, 28f, () => _ = RefreshAccountPermissionsTabAsync(), false);
        box.AddChild(allRow);
        MakeDivider(box);

        // 逐项开关行：勾选框 · 权限键 · 状态
        var rows = MakeVBox(4);
        rows.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        float checkWidth = ActionBtnWidth;
        float keyWidth = 190f;
        float stateWidth = 90f;
        foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
        {
            // Each row's lambdas and dictionary entries use this key, which ties the checkbox, key
            // label and state label together by the same string.
            string capturedKey = key;
            var row = MakeHBox(6);
            row.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;

            var check = MakeCheckBox("CkPerm_" + capturedKey, label, false);
            OfficialSkinPresets.ApplyBox(check, 0f, 0f, checkWidth, 24f);
            check.RefreshAll();
            check.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
            check.SelectionChanged += selected => OnAcctPermItemToggled(capturedKey, selected);
            row.AddChild(check);
            _acctPermChecks[capturedKey] = check;

            // Key and state labels ignore the mouse, so clicks pass through to the row instead of
            // stopping on the text.
            OfficialModalHelper.CreateRichLabel(row, "PermKey_" + capturedKey, 0f, 0f, keyWidth, 28f, capturedKey, 16, 0, true, 0xFFD966, 1)
                .MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
            // The "已关闭" text is only a placeholder; ApplyAccountPermRowsUi replaces text and
            // colour from _acctPermState.
            var state = OfficialModalHelper.CreateRichLabel(row, "PermState_" + capturedKey, 0f, 0f, stateWidth, 28f, "已关闭", 16, 1, true, 0xF5EED8, 1);
            state.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
            _acctPermStatusLabels[capturedKey] = state;

            rows.AddChild(row);
        }
        box.AddChild(rows);
        MakeDivider(box);

        _acctPermFooterStatus = MakeStatusLabel(box, "AcctPermFooterStatus");
        ApplyAccountPermRowsUi();
        // This syncing message stays until the refresh started on the next line writes a success,
        // failure or exception message.
        SetAccountPermFooter("正在同步服务端账号权限...");
        _ = RefreshAccountPermissionsTabAsync();
        return box;
    }

    /// <summary>
    /// Safe to call on every tab build; the flag makes registration happen once, and TreeExiting
    /// removes the handler when the panel leaves the tree.
    /// </summary>
    private void EnsureAccountPermPushSubscribed()
    {
        if (_acctPermSubscribed) return;
        _acctPermSubscribed = true;
        DORSAREN.Net.AccountPermissionClient.EnsurePushHandlersRegistered();
        DORSAREN.Net.AccountPermissionClient.PermissionsChanged += OnAccountPermissionsPushed;
        TreeExiting += OnAccountPermTreeExiting;
    }

    private void OnAccountPermTreeExiting()
    {
        if (!_acctPermSubscribed) return;
        _acctPermSubscribed = false;
        DORSAREN.Net.AccountPermissionClient.PermissionsChanged -= OnAccountPermissionsPushed;
    }

    /// <summary>
    /// Pushes are dropped if the panel is freed or another tab is showing. They are also dropped
    /// when TargetAccount() is positive, because the footer treats a non-positive id as the
    /// logged-in account. The footer text is left unchanged.
    /// </summary>
    private void OnAccountPermissionsPushed(IReadOnlyDictionary<string, bool> perms)
    {
        if (!Godot.GodotObject.IsInstanceValid(this) || _curTab != "account_perm") return;
        if (TargetAccount() > 0) return;
        foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
            _acctPermState[key] = Lordemex.SharedLogic.AccountFeaturePermissionKeys.IsEnabled(perms, key);
        ApplyAccountPermRowsUi();
    }

    private async Task RefreshAccountPermissionsTabAsync()
    {
        // The account is read before the await, so the reply is attributed to the account chosen
        // when the request was sent.
        long acct = TargetAccount();
        try
        {
            var resp = await DORSAREN.Net.AccountPermissionClient.GetPermissionsAsync(acct);
            // The user may have closed the panel or switched tabs during the await; painting would
            // then touch stale controls.
            if (!GodotObject.IsInstanceValid(this) || _curTab != "account_perm") return;
            if (resp != null && resp.Success)
            {
                foreach (var (key, _) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
                    _acctPermState[key] = Lordemex.SharedLogic.AccountFeaturePermissionKeys.IsEnabled(resp.Permissions, key);
                ApplyAccountPermRowsUi();
                string who = acct > 0 ? $"账号 {acct}" : "当前登录账号";
                // Example: with 4 keys on for account 1001, the footer reads "已同步【账号 1001】权限状态（已开启
                // 4/6）".
                SetAccountPermFooter($"已同步【{who}】权限状态（已开启 {CountEnabledPerms()}/6）");
                return;
            }
            // A null response and a response with Success false both end here; a null response
            // shows "服务端无响应".
            SetAccountPermFooter("拉取失败：" + (resp?.Reason ?? "服务端无响应"));
        }
        catch (Exception ex)
        {
            if (GodotObject.IsInstanceValid(this))
                SetAccountPermFooter("拉取异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Event handlers are async void. When a request is busy, the clicked checkbox is set back to
    /// the stored state so it doesn't show an unsaved value.
    /// </summary>
    private async void OnAcctPermItemToggled(string key, bool selected)
    {
        if (_syncingAcctPerms) return;
        if (_acctPermBusy) { ApplyAccountPermRowsUi(); return; }
        await DoSetAccountPermissionAsync(key, selected);
    }

    private async void OnAcctPermAllToggled(bool selected)
    {
        if (_syncingAcctPerms) return;
        if (_acctPermBusy) { ApplyAccountPermRowsUi(); return; }
        await DoSetAllAccountPermissionsAsync(selected);
    }

    /// <summary>
    /// Sets one key on the server for TargetAccount(). On success it takes the full permission map
    /// from the response. If the response has no map, only this key is updated locally. Any failure
    /// re-paints the old state, and finally always clears the busy flag.
    /// </summary>
    private async Task DoSetAccountPermissionAsync(string key, bool nextEnabled)
    {
        _acctPermBusy = true;
        long acct = TargetAccount();
        try
        {
            var resp = await DORSAREN.Net.AccountPermissionClient.SetPermissionAsync(key, nextEnabled, acct);
            // The else branch also runs when the panel was freed during the await; its own
            // validity check then skips all UI work.
            if (GodotObject.IsInstanceValid(this) && resp != null && resp.Success)
            {
                // 以服务端返回的权限为准刷新 UI
                if (resp.Permissions != null)
                {
                    foreach (var (k, _) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
                        _acctPermState[k] = Lordemex.SharedLogic.AccountFeaturePermissionKeys.IsEnabled(resp.Permissions, k);
                }
                else
                {
                    _acctPermState[key] = nextEnabled;
                }
                ApplyAccountPermRowsUi();
                string act = nextEnabled ? "已打开【" : "已关闭【";
                // Example: turning a key on with a null Message gives "已打开【<label>】配置生效".
                string label = Lordemex.SharedLogic.AccountFeaturePermissionKeys.GetLabel(key);
                string msg = resp.Message ?? "配置生效";
                SetAccountPermFooter($"{act}{label}】{msg}");
            }
            else
            {
                if (GodotObject.IsInstanceValid(this))
                {
                    string fail = "账号权限配置保存失败：" + (resp?.Reason ?? "服务端无响应");
                    SetAccountPermFooter(fail);
                    ApplyAccountPermRowsUi(); // 失败时把开关恢复为当前状态
                }
            }
        }
        catch (Exception ex)
        {
            if (GodotObject.IsInstanceValid(this))
            {
                SetAccountPermFooter("账号权限配置异常：" + ex.Message);
                ApplyAccountPermRowsUi();
            }
        }
        finally
        {
            _acctPermBusy = false;
        }
    }

    /// <summary>
    /// Batch version of DoSetAccountPermissionAsync: one request sets every key to the same value.
    /// A response without a permission map makes every ordered key take the requested value
    /// locally.
    /// </summary>
    private async Task DoSetAllAccountPermissionsAsync(bool enabled)
    {
        _acctPermBusy = true;
        long acct = TargetAccount();
        try
        {
            var resp = await DORSAREN.Net.AccountPermissionClient.SetAllPermissionsAsync(enabled, acct);
            if (GodotObject.IsInstanceValid(this) && resp != null && resp.Success)
            {
                // 以服务端返回的权限为准刷新 UI
                if (resp.Permissions != null)
                {
                    foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
                        _acctPermState[key] = Lordemex.SharedLogic.AccountFeaturePermissionKeys.IsEnabled(resp.Permissions, key);
                }
                else
                {
                    foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
                        _acctPermState[key] = enabled;
                }
                ApplyAccountPermRowsUi();
                string act = enabled ? "全部已开启" : "全部已关闭";
                string msg = resp.Message ?? "";
                // Example: enabling all with 6 ordered entries and an empty Message gives
                // "账号权限【全部已开启 · 共6项】"; TrimEnd removes trailing whitespace that Message may add.
                SetAccountPermFooter($"账号权限【{act} · 共{Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries.Count}项】{msg}".TrimEnd());
            }
            else
            {
                if (GodotObject.IsInstanceValid(this))
                {
                    SetAccountPermFooter("账号权限批量保存失败：" + (resp?.Reason ?? "服务端无响应"));
                    ApplyAccountPermRowsUi();
                }
            }
        }
        catch (Exception ex)
        {
            if (GodotObject.IsInstanceValid(this))
            {
                SetAccountPermFooter("批量保存异常：" + ex.Message);
                ApplyAccountPermRowsUi();
            }
        }
        finally
        {
            _acctPermBusy = false;
        }
    }

    /// <summary>
    /// Only path that writes checkbox and label values. The guard flag is set in try/finally so it
    /// is cleared even if a control update throws, which keeps later user toggles from being
    /// ignored.
    /// </summary>
    private void ApplyAccountPermRowsUi()
    {
        _syncingAcctPerms = true;
        try
        {
            int enabledCount = 0;
            foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
            {
                // A key missing from _acctPermState counts as off.
                bool on = _acctPermState.TryGetValue(key, out var v) && v;
                if (on) enabledCount++;
                // Controls are skipped if absent or already freed, so this is safe to call before
                // the tab is built or after it is torn down.
                if (_acctPermChecks.TryGetValue(key, out var cb) && Godot.GodotObject.IsInstanceValid(cb))
                    cb.IsSelected = on;
                if (_acctPermStatusLabels.TryGetValue(key, out var lb) && Godot.GodotObject.IsInstanceValid(lb))
                {
                    lb.DefaultColorRgb = on ? 0xFFD966 : 0xF5EED8;
                    lb.SetContent(on ? "已开启" : "已关闭");
                }
            }
            if (_ckAcctPermAll != null && Godot.GodotObject.IsInstanceValid(_ckAcctPermAll))
                _ckAcctPermAll.IsSelected = enabledCount == Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries.Count;
        }
        finally
        {
            _syncingAcctPerms = false;
        }
    }

    /// <summary>当前已开启的权限数。</summary>
    private int CountEnabledPerms()
    {
        // Uses the same rule as ApplyAccountPermRowsUi: a missing key counts as off.
        int n = 0;
        foreach (var (key, label) in Lordemex.SharedLogic.AccountFeaturePermissionKeys.OrderedEntries)
            if (_acctPermState.TryGetValue(key, out var v) && v) n++;
        return n;
    }

    private void SetAccountPermFooter(string text)
    {
        // The footer label doesn't exist until the permission tab is built, so early calls do
        // nothing.
        if (_acctPermFooterStatus != null && Godot.GodotObject.IsInstanceValid(_acctPermFooterStatus))
            _acctPermFooterStatus.SetContent(text);
    }

    /// <summary>
    /// Builds the achievement lab: two action buttons in a two-column grid and a status label that
    /// reports each request's outcome.
    /// </summary>
    private Godot.Control BuildAchievementLabTab()
    {
        var box = MakeVBox(8);
        box.Name = "AchievementLabRoot";
        box.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        MakeSectionTitle(box, "三界功名簿 · 成就试玩");

        // 操作行
        float achBtnWidth = 274f; // 2 列 × 274 + 间距 6
        var opsGrid = MakeGrid(2, 6, 4);
        opsGrid.Name = "AchLabOpsGrid";
        opsGrid.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        CreateActionBtn(opsGrid, "BtnAchResetPreview", "一键重置试玩状态",
            achBtnWidth, 28f, () => _ = TriggerResetPreviewAsync(), false);
        CreateActionBtn(opsGrid, "BtnAchUnlockAll", "一键解锁全部成就",
            achBtnWidth, 28f, () => _ = TriggerUnlockAllAsync(), true);
        box.AddChild(opsGrid);

        _achLabStatus = MakeStatusLabel(box, "AchLabStatus");
        _achLabStatus.SetContent("就绪 · 可直接点击上方按钮重置或全解锁成就，随后按 F7 打开成就面板查看展开图标奖励并领取");

        return box;
    }

    private async Task TriggerResetPreviewAsync()
    {
        // A click during a pending request is ignored, not queued.
        if (_achLabBusy) return;
        _achLabBusy = true;
        SetAchLabStatus("正在重置试玩成就状态...");
        try
        {
            // Requests a server reset of the trial achievement state with PreviewOnly off.
            var resp = await DORSAREN.Net.AchievementNetClient.SendDebugAsync(new Lordemex.SharedLogic.Network.Dto.Game.AchievementDebugRequestDto
            {
                Action = "reset_preview",
                PreviewOnly = false,
            });
            ApplyDebugResponseStatus(resp, "一键重置试玩状态");
        }
        finally { _achLabBusy = false; }
    }

    private async Task TriggerUnlockAllAsync()
    {
        if (_achLabBusy) return;
        _achLabBusy = true;
        SetAchLabStatus("正在解锁全部示例成就...");
        try
        {
            // Unlocks all achievements; with AutoClaim off, rewards stay claimable in the
            // achievement panel.
            var resp = await DORSAREN.Net.AchievementNetClient.SendDebugAsync(new Lordemex.SharedLogic.Network.Dto.Game.AchievementDebugRequestDto
            {
                Action = "unlock_all",
                PreviewOnly = false,
                AutoClaim = false,   // 不自动领取，奖励由玩家手动领取
            });
            ApplyDebugResponseStatus(resp, "一键解锁全部成就");
        }
        finally { _achLabBusy = false; }
    }

    /// <summary>
    /// Maps a debug response to one status line. A null response means no reply. Ok false shows the
    /// server's error or a default text. On success, the server message or a default is followed by
    /// a tail that includes points when Sync is present.
    /// </summary>
    private void ApplyDebugResponseStatus(Lordemex.SharedLogic.Network.Dto.Game.AchievementDebugResponseDto resp, string opName)
    {
        if (resp == null)
        {
            SetAchLabStatus($"{opName}失败：服务端未响应或尚未连接");
            return;
        }
        if (!resp.Ok)
        {
            SetAchLabStatus($"{opName}被拒绝：{resp.ErrorMessage ?? "权限或参数校验失败"}");
            return;
        }
        string msg = string.IsNullOrWhiteSpace(resp.Message)
            ? $"{opName}执行成功"
            : resp.Message;
        // Example: Sync with TotalPoints 120, MaxPoints 500 and ClaimableCount 3 adds "（当前点数
        // 120/500 · 可领 3，…）".
        string tail = resp.Sync == null
            ? "（可前往 F7 成就面板领取奖励并展开查看图标与 Tooltip）"
            : $"（当前点数 {resp.Sync.TotalPoints}/{resp.Sync.MaxPoints} · 可领 {resp.Sync.ClaimableCount}，可前往 F7 领取并展开查看奖励图标）";
        SetAchLabStatus(msg + tail);
    }

    private void SetAchLabStatus(string text)
    {
        // Null text is shown as empty, and nothing happens if the label was never built or has
        // been freed.
        if (_achLabStatus != null && Godot.GodotObject.IsInstanceValid(_achLabStatus))
            _achLabStatus.SetContent(text ?? string.Empty);
    }

    protected override bool ShowTierBorder => false;

    protected override bool ShowTierBackground => false;

    public void SwitchToTab(string tabKey)
    {
        // Matches tab keys case-insensitively; an unknown key leaves the panel unchanged.
        for (int i = 0; i < TabDefs.Length; i++)
        {
            if (!string.Equals(TabDefs[i].Item1, tabKey, StringComparison.OrdinalIgnoreCase)) continue;
            // When the nav tab group exists, selection goes through it. Otherwise _curTab gets the
            // key as spelled in TabDefs and the grid is rendered directly.
            if (_mainNavTabs != null && Godot.GodotObject.IsInstanceValid(_mainNavTabs))
            {
                _mainNavTabs.SelectTab(i);
                return;
            }
            _curTab = TabDefs[i].Item1;
            RenderGrid();
            return;
        }
    }

    /// <summary>
    /// Window flags are set before base._Ready() runs. Entries are built before the layout, and the
    /// startup log reports their count.
    /// </summary>
    public override void _Ready()
    {
        Name = "TestEntryPanel";
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        HasTitleBar = false;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();
        BuildEntries();
        BuildLayout();
        // Sizing and centring wait for a deferred call instead of running during _Ready.
        CallDeferred(MethodName.FitAndCenter);
        TrySubscribeBattleFailToast();
        GameLog.D($"[UI] TestEntryPanel._Ready · 入口数={_entries.Count} · OfficialKit");
    }

    public override void _ExitTree()
    {
        if (_battleToastSubscribed)
        {
            try
            {
                // Skipped unless the subscription succeeded; the catch covers a service lookup
                // that throws during shutdown.
                ServiceLocator.Get<IBattleService>().OnStartBattleFailed -= ShowBattleStartFailToast;
            }
            catch
            {
                // 服务可能已注销，忽略
            }
            _battleToastSubscribed = false;
        }
        // Also frees an open grant modal so it doesn't outlive the panel.
        CloseGrantModal();
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[UI] TestEntryPanel.OnOpened");
    }

    public override void OnClosed()
    {
        base.OnClosed();
        GameLog.D("[UI] TestEntryPanel.OnClosed");
        // Closing hides the grant modal and any visible tooltip along with the panel.
        CloseGrantModal();
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Sets both minimum and current size to the panel dimensions, syncs the background, then
    /// centres. The scrollbar visual is synced in a further deferred call, after the new size is
    /// applied.
    /// </summary>
    private void FitAndCenter()
    {
        Vector2 size = OfficialSkinPresets.Vec(PanelWidth, PanelHeight);
        CustomMinimumSize = size;
        Size = size;
        SyncBackgroundNow();
        CenterOnGameArea();
        Callable.From(new Action(SyncScrollBarVisual)).CallDeferred();
        GameLog.D($"[UI] TestEntryPanel size={Size}");
    }

    /// <summary>
    /// On failure the error is logged and the flag stays false, so _ExitTree won't try to
    /// unsubscribe.
    /// </summary>
    private void TrySubscribeBattleFailToast()
    {
        try
        {
            ServiceLocator.Get<IBattleService>().OnStartBattleFailed += ShowBattleStartFailToast;
            _battleToastSubscribed = true;
            GameLog.D("[TestEntryPanel·IC-7] OnStartBattleFailed 订阅完成");
        }
        catch (Exception ex)
        {
            GameLog.E("[TestEntryPanel·IC-7] 订阅失败 · " + ex.GetType().Name + " · " + ex.Message);
        }
    }

    private void ShowBattleStartFailToast(string message)
    {
        GameLog.E("[BattleStartToast] " + message);
        // Shows a modal alert when the HUD layer exists; otherwise a 4-second toast is used, if a
        // ToastManager instance exists.
        if (UIManager.Instance?.HudLayer != null)
        {
            OfficialModalHelper.ShowAlert("战斗启动失败", message ?? "", null, "确 定");
            return;
        }
        ToastManager.Instance?.ShowToast("战斗启动失败", message ?? "", 4f, 0.4f, true);
    }

    /// <summary>
    /// Each entry takes a tab key, numeric id, title, hotkey text, description and action. The
    /// window manager is looked up once and may be null, so the map-teleport entry calls it with ?.
    /// </summary>
    private void BuildEntries()
    {
        WindowManager wm = UIManager.Instance?.GetWindowManager();

        // Ids are not unique across tabs: 43 is used by both a "quick" and an "activity" entry.
        _entries.Add(new TestEntry("quick", 69, "总导演试演台(F3)", "F3",
            "管理员独立宽屏试演台(F3): 官服原生（单原子/常用组合/新Demo/剧本库/剧情Demo）/ 画迹迁移 / 项目自建 / 导演工具",
            () => OpenDirectorStage(0)));
        _entries.Add(new TestEntry("quick", 23, "地图传送测试", "",
            "选地图+输坐标 跨地图传送(出桃源村)",
            () => wm?.ToggleWindow(30)));
        _entries.Add(new TestEntry("quick", 28, "测试战斗", "",
            "进入测试战斗 · 敌方=固定10个稻草人(5000血/1000蓝/物防500/法防500/物伤200/法伤200/速度100)· PM 2026-06-23",
            LaunchMvpBattle));
        _entries.Add(new TestEntry("quick", 72, "练功房沙盒(大海龟木桩)", "",
            "进入高血量练功房沙盒 · 默认10只 999,999 血大海龟被动木桩（战内悬停单位按 Q 打开战内单位沙盒操控台）· 不影响 #28 测试战斗",
            () => LaunchPracticeBattle(10)));
        _entries.Add(new TestEntry("quick", 73, "练功房(选1/5/10只)", "",
            "自选 1 / 5 / 10 只 999,999 血大海龟木桩进入练功房沙盒测试 · 不影响 #28 测试战斗",
            ShowPracticeDummyCountDialog));
        _entries.Add(new TestEntry("quick", 47, "测试战斗(禁止逃跑)", "",
            "进入禁逃测试战斗(BattleType=200001 比武大会·稻草人敌)· 验 IC-ENG-14 禁逃门:点逃跑→服务端拒+弹'此战斗无法逃跑' · 区别 #28(可逃)",
            LaunchForbidEscapeTestBattle));
        _entries.Add(new TestEntry("quick", 46, "测试暗雷", "",
            "立刻触发【当前所在地图】的暗雷战斗(服务端按当前图怪池 roll 真野怪)· 区别测试战斗(#28固定稻草人)· 不在地图时不触发",
            LaunchAnleiBattle));
        _entries.Add(new TestEntry("quick", 43, "清理背包", "",
            "销毁【当前账号】背包内所有道具(仅背包格·不含穿戴装备/召唤兽装备)· 二次确认 · 不可撤销(PM 2026-06-07)",
            ConfirmClearBag));

        _entries.Add(new TestEntry("activity", 40, "刷新明雷", "",
            "手动刷新当前地图明雷怪(服务端清场+重生)",
            RefreshMinglei));
        _entries.Add(new TestEntry("activity", 41, "天气·晴", "",
            "强制切全服天气为晴(0)· HUD图标消失·全屏动画停·下个roll时辰仍会自然重roll",
            () => SetWeatherDebug(0)));
        _entries.Add(new TestEntry("activity", 42, "天气·风", "",
            "强制切全服天气为风(1)· HUD风图标+全屏风卷/云彩动画",
            () => SetWeatherDebug(1)));
        _entries.Add(new TestEntry("activity", 43, "天气·雨", "",
            "强制切全服天气为雨(2)· HUD雨图标+全屏雨幕动画",
            () => SetWeatherDebug(2)));
        _entries.Add(new TestEntry("activity", 44, "天气·雪", "",
            "强制切全服天气为雪(3)· HUD雪图标+全屏雪花动画",
            () => SetWeatherDebug(3)));

        _entries.Add(new TestEntry("role", 30, "加经验 +1000万", "",
            "账号ID队长 +1000万 经验(真服务器)",
            () => ServiceLocator.Get<ICharacterService>().GainExpAsync(10000000L, TargetAccount())));
        _entries.Add(new TestEntry("role", 36, "升 1 级", "",
            "队长无经验升1级·正常得潜力点+5·满血(上限175)",
            () => ServiceLocator.Get<ICharacterService>().ForceLevelUpAsync(1)));
        _entries.Add(new TestEntry("role", 37, "升 10 级", "",
            "队长无经验连升10级·正常得潜力点+50·满血(上限175)",
            () => ServiceLocator.Get<ICharacterService>().ForceLevelUpAsync(10)));
        _entries.Add(new TestEntry("role", 34, "获得角色", "",
            "选模型+等级 → 账号ID获得角色(已有造型禁建)",
            ShowGrantDialog));
        _entries.Add(new TestEntry("role", 35, "重置角色", "",
            "账号ID队长重置为 0 级初始(全清五维/经验/潜力/加点/修炼/装备/技能)",
            () => ServiceLocator.Get<ICharacterService>().ResetCharacterAsync(TargetAccount())));
    }

    public bool HasEntry(string tabKey, string title)
    {
        // Needs an exact, case-sensitive match on both the tab key and the title.
        return _entries.Any(e => e.Tab == tabKey && e.Name == title);
    }

    private void CloseGrantModal()
    {
        // QueueFree frees the modal later. The field is cleared either way, so repeated calls from
        // _ExitTree and OnClosed do nothing after the first.
        if (_grantModal != null && Godot.GodotObject.IsInstanceValid(_grantModal))
            _grantModal.QueueFree();
        _grantModal = null;
    }
}
