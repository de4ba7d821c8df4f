/*
 * Handles the test panel's account actions: changing the target character's skills, joining a
 * guild school, switching account feature permissions one at a time or all at once, and rebuilding
 * the dropdown of items that can be granted. Each handler sends a request through a client for
 * TargetAccount() and reports the result in a toast. The two permission methods share the
 * _acctPermBusy flag, so a call made while one is still waiting returns at once. Both copy the
 * permissions the server returns into _acctPermState before redrawing the rows.
 */
using System;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic;

public partial class TestEntryPanel : BasePanel
{
    private async void OnCharSkillOp(string op)
    {
        // For "clear", the skill name is an empty string and the input field is never read; any
        // other op uses the trimmed field text and is refused if it is empty.
        var skillName = op == "clear" ? "" : (_charSkillInput?.GetValue()?.Trim() ?? "");
        if (op != "clear" && string.IsNullOrEmpty(skillName))
        {
            ToastManager.Instance?.ShowToast("技能管理", "先填技能名", 2f, 0.4f, true);
            return;
        }
        try
        {
            var res = await CharacterOpsClient.CharSkillAsync(op, skillName, TargetAccount(), 0, null);
            // A null result and a result with Success false both take the failure toast; a null
            // result falls back to fixed text.
            if (res != null && res.Success)
                ToastManager.Instance?.ShowToast("技能管理", $"{res.Reason} · 队长[{res.CharName}] 现 {res.LearnedCount} 技能", 2f, 0.4f, true);
            else
                ToastManager.Instance?.ShowToast("技能管理 失败", res?.Reason ?? "失败(看控制台)", 2f, 0.4f, true);
        }
        catch (Exception ex)
        {
            ToastManager.Instance?.ShowToast("技能管理 失败", ex.Message, 2f, 0.4f, true);
        }
    }

    private async void OnJoinGuild()
    {
        // The school is an empty string when the option control is missing or has nothing selected
        // (Selected below zero), and that stops the request below.
        var school = _guildSchoolOpt != null && _guildSchoolOpt.Selected >= 0
            ? _guildSchoolOpt.GetItemText(_guildSchoolOpt.Selected)
            : "";
        if (string.IsNullOrEmpty(school))
        {
            ToastManager.Instance?.ShowToast("加入门派", "先选门派", 2f, 0.4f, true);
            return;
        }
        try
        {
            // A successful join shows no toast here; only an exception reaches the user.
            await GuildSkillClient.JoinGuildAsync(school, TargetAccount());
        }
        catch (Exception ex)
        {
            ToastManager.Instance?.ShowToast("加入门派 失败", ex.Message, 2f, 0.4f, true);
        }
    }

    private async System.Threading.Tasks.Task SetAccountPermAsync(string key, bool nextEnabled)
    {
        // The busy flag drops repeat clicks while a request is waiting; the finally block clears
        // it.
        if (_acctPermBusy) return;
        _acctPermBusy = true;
        var account = TargetAccount();
        var displayName = AccountFeaturePermissionKeys.GetDisplayName(key);
        try
        {
            var res = await AccountPermissionClient.SetPermissionAsync(key, nextEnabled, account);
            // The panel may have been freed during the await; this return skips every UI update
            // but still runs finally.
            if (!IsInstanceValid(this)) return;
            if (res != null && res.Success)
            {
                // Every key is rebuilt from the server's full permission set, not just the one
                // that was toggled, so other keys the server changed are picked up too.
                foreach (var (permKey, _) in AccountFeaturePermissionKeys.OrderedEntries)
                    _acctPermState[permKey] = AccountFeaturePermissionKeys.IsEnabled(res.Permissions, permKey);
                ApplyAccountPermRowsUi();
                var action = nextEnabled ? "开启" : "关闭";
                SetAccountPermFooter($"已{action}【{displayName}】（当前开启 {CountEnabledPerms()}/6）");
                ToastManager.Instance?.ShowToast("账号权限", $"已{action}【{displayName}】", 2f, 0.4f, true);
            }
            else
            {
                // On failure _acctPermState is left as it was, so the rows are redrawn with the
                // last known values.
                ApplyAccountPermRowsUi();
                var reason = res?.Reason ?? "修改失败";
                SetAccountPermFooter("修改【" + displayName + "】失败：" + reason);
                ToastManager.Instance?.ShowToast("账号权限 失败", reason, 2f, 0.4f, true);
            }
        }
        catch (Exception ex)
        {
            if (IsInstanceValid(this))
            {
                ApplyAccountPermRowsUi();
                SetAccountPermFooter("修改【" + displayName + "】异常：" + ex.Message);
                ToastManager.Instance?.ShowToast("账号权限 失败", ex.Message, 2f, 0.4f, true);
            }
        }
        finally
        {
            _acctPermBusy = false;
        }
    }

    private async System.Threading.Tasks.Task SetAllAccountPermsAsync(bool enabled)
    {
        if (_acctPermBusy) return;
        _acctPermBusy = true;
        var account = TargetAccount();
        var label = enabled ? "全选开启" : "全部关闭";
        try
        {
            // Uses the same busy guard, validity check and refresh-from-server steps as the
            // single-key version.
            var res = await AccountPermissionClient.SetAllPermissionsAsync(enabled, account);
            if (!IsInstanceValid(this)) return;
            if (res != null && res.Success)
            {
                foreach (var (permKey, _) in AccountFeaturePermissionKeys.OrderedEntries)
                    _acctPermState[permKey] = AccountFeaturePermissionKeys.IsEnabled(res.Permissions, permKey);
                ApplyAccountPermRowsUi();
                SetAccountPermFooter($"{label}成功（当前开启 {CountEnabledPerms()}/6）");
                ToastManager.Instance?.ShowToast("账号权限", label + "成功", 2f, 0.4f, true);
            }
            else
            {
                ApplyAccountPermRowsUi();
                var reason = res?.Reason ?? "操作失败";
                SetAccountPermFooter(label + "失败：" + reason);
                ToastManager.Instance?.ShowToast("账号权限 失败", reason, 2f, 0.4f, true);
            }
        }
        catch (Exception ex)
        {
            if (IsInstanceValid(this))
            {
                ApplyAccountPermRowsUi();
                SetAccountPermFooter(label + "异常：" + ex.Message);
                ToastManager.Instance?.ShowToast("账号权限 失败", ex.Message, 2f, 0.4f, true);
            }
        }
        finally
        {
            _acctPermBusy = false;
        }
    }

    private async void RefreshGenList()
    {
        // The grantable ID list loads lazily on first use; if it is still null afterwards, the
        // list is cleared and a retry hint is shown.
        if (_grantableIds == null)
            await LoadGrantableIdsAsync();
        _genDropdown.Clear();
        _genIds.Clear();
        var all = GameData.Instance?.Items;
        if (all == null) return;
        if (_grantableIds == null)
        {
            _genStatus?.SetContent("可发清单未就绪 · 请重试");
            ClearGenFields();
            return;
        }
        var filter = _genSearch?.GetValue()?.Trim() ?? "";
        // A numeric filter also matches by ID: "1001" keeps names containing "1001" and also the
        // item whose Id is 1001.
        var idFilterValid = int.TryParse(filter, out var filterIdVal);
        var cnt = 0;
        foreach (var kv in all)
        {
            if (!_grantableIds.Contains(kv.Value.Id)) continue;
            if (!string.IsNullOrEmpty(filter)
                && !kv.Key.Contains(filter)
                && !(idFilterValid && kv.Value.Id == filterIdVal)) continue;
            _genDropdown.AddItem($"{kv.Key}({kv.Value.Id})");  // Id 跟名字（选中后用）
            // _genIds runs parallel to the dropdown, so dropdown index i maps to _genIds[i].
            _genIds.Add(kv.Value.Id);
            // The count goes up before the check, so the loop stops right after the 50th match is
            // added.
            if (++cnt >= 50) break;
        }
        _genDropdown.Commit(0);
        // The truncation note shows whenever 50 items were added, even if exactly 50 matched.
        _genStatus?.SetContent($"命中 {_genDropdown.ItemCount} 项" + (cnt >= 50 ? "(截断50 · 缩小搜索)" : ""));
        // Selects the first entry through OnGenSelect; an empty list clears the detail fields
        // instead.
        if (_genDropdown.ItemCount > 0) OnGenSelect();
        else ClearGenFields();
        // 同步滚动条
        Callable.From(SyncScrollBarVisual).CallDeferred();
    }
}
