/*
 * Drives the mount skill dialog and the sub-dialogs opened from it. RenderSkillDialog reads
 * CurrentMount(), fills up to eight slots for the active skill branch and passes the selected
 * skill's meta and level to RenderSkillDetailList. RenderSkillDetailList gets its text from the
 * three fallback sources in ExtractSkillDescriptionLines. Slot clicks change _selectedSkillId and
 * re-render, while learn and reset go through RunMountMutationAsync. The skill-point exchange
 * dialog is built once on demand and keeps the requested count in _spPendingCount, clamped to
 * GetRemainingSkillPointCap. _actionInFlight blocks other actions while
 * ConfirmExchangeSkillPointsAsync sends one request per point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using SND = Lordemex.SharedLogic.Network.Dto;

/// <summary>
/// 坐骑详情窗口
/// </summary>
public partial class MountDetailPanel : DataBoundPanel
{
    /// <summary>
    /// The slot arrays are indexed 0..7. _skSlotSkillIds, filled here, is what the click and
    /// tooltip handlers read later to map a slot index back to a skill id.
    /// </summary>
    private void RenderSkillDialog()
    {
        // Returns early if the dialog was never built, is hidden, or its node has been freed.
        // IsInstanceValid covers a freed Godot node that is still referenced by this field.
        if (_skillDialog is null || !GodotObject.IsInstanceValid(_skillDialog) || !_skillDialog.Visible) return;
        var m = CurrentMount();
        // With no current mount there is nothing to show, so the dialog is closed rather than left
        // with stale data.
        if (m is null)
        {
            HideSkillDialog();
            return;
        }

        _skSetTabSelected?.Invoke(_activeSkillBranchIdx);

        // Used points are the budget minus the remaining points, floored at 0. For example, a
        // budget of 12 with 5 left shows "5 (已用7/30)".
        int usedPoints = Math.Max(0, m.TotalSkillPointsBudget - m.RemainingSkillPoints);
        _skPointsValRt?.SetContent($"{m.RemainingSkillPoints} (已用{usedPoints}/30)");

        // Exchange is disabled while a request runs, below level 100, once 24 extra points have
        // been exchanged, or once the budget reaches 30. These limits match
        // GetRemainingSkillPointCap and OpenSkillPointSubDialog.
        _skExchangeBtn?.SetDisabledState(_actionInFlight || m.Level < 100 || m.ExtraExchangedPoints >= 24 || m.TotalSkillPointsBudget >= 30);
        // Reset is enabled only when the learned levels across all skills add up to more than
        // zero. A null Skills map counts as zero.
        _skResetBtn?.SetDisabledState(_actionInFlight || (m.Skills?.Values.Sum() ?? 0) <= 0);

        // The branch index is clamped, so an out-of-range _activeSkillBranchIdx picks the first or
        // last branch instead of throwing.
        var branchSkillIds = SkillBranches[Math.Clamp(_activeSkillBranchIdx, 0, SkillBranches.Length - 1)].ids;
        
        // If the remembered selection is not in this branch, for example after switching tabs, the
        // branch's first skill becomes selected. An empty branch leaves the selection unchanged.
        if (!branchSkillIds.Contains(_selectedSkillId) && branchSkillIds.Length > 0)
        {
            _selectedSkillId = branchSkillIds[0];
        }

        MountNetClient.MountSkillMeta? curMeta = null;
        int curLv = 0;

        for (int i = 0; i < 8; i++)
        {
            var slot = _skSlots[i];
            var badge = _skAddBtns[i];
            var lvBadge = _skLvBadges[i];

            // Slots past the branch length get id 0, which every slot handler treats as empty and
            // ignores.
            if (i >= branchSkillIds.Length)
            {
                _skSlotSkillIds[i] = 0;
                if (slot != null) slot.Visible = false;
                if (badge != null) badge.Visible = false;
                continue;
            }

            // 按固定位次排列：第 i 个格始终对应当前流派的第 i 个技能
            int sid = branchSkillIds[i];
            _skSlotSkillIds[i] = sid;

            var meta = FindSkillMeta(sid);
            int lv = 0;
            // A skill missing from the mount's Skills map counts as unlearned, level 0.
            if (m.Skills != null && m.Skills.TryGetValue(sid, out int val)) lv = val;

            bool isSelected = sid == _selectedSkillId;
            if (isSelected)
            {
                curMeta = meta;
                curLv = lv;
            }

            if (slot != null)
            {
                slot.Visible = true;
                slot.SetSelectedState(isSelected);
                slot.SetDisabledState(false);
                // A null icon key is passed when the skill meta is unknown. The loader's callback
                // puts the resulting texture on this slot.
                string iconKey = meta != null ? MountNetClient.ResolveSkillIconKey(meta) : null;
                var capturedSlot = slot;
                OfficialSkillIconLoader.BindNode(capturedSlot, iconKey, iconTex =>
                {
                    capturedSlot.SetRuntimeTexture(iconTex, 4);
                });
                if (lvBadge != null)
                {
                    // The badge reads current/max level, falling back to 3 as the max when meta is
                    // missing. Unlearned skills get the #W prefix and learned ones #Y.
                    lvBadge.SetContent(lv <= 0 ? $"#W0/{meta?.MaxLevel ?? 3}" : $"#Y{lv}/{meta?.MaxLevel ?? 3}");
                }
            }

            if (badge != null)
            {
                badge.Visible = true;
                // The "+" badge is enabled only when no action is running, the skill is known, it
                // is below its max level and at least one point remains. OnLearnSlotSkillClicked
                // rechecks the last two conditions and shows toasts for them.
                bool enabled = !_actionInFlight && meta != null && lv < meta.MaxLevel && m.RemainingSkillPoints > 0;
                badge.SetDisabledState(!enabled);
            }
        }

        // curMeta stays null if the selected id was not placed in a slot. The detail list then
        // shows its placeholder.
        RenderSkillDetailList(curMeta, curLv);
    }

    /// <summary>
    /// Builds the prefixed description text for the selected skill and sizes the scroll area to fit
    /// it.
    /// </summary>
    private void RenderSkillDetailList(MountNetClient.MountSkillMeta? meta, int curLv)
    {
        if (_skDescRt == null || _skDescScroll == null) return;
        // With no selection, the text, content height and scroll metrics are reset so old content
        // and scroll range do not linger.
        if (meta == null)
        {
            _skDetailTitle?.SetContent("请选择统御技能");
            _skDescRt.SetContent("");
            _skDescScroll.PrecomputedContentHeight = 0;
            _skDescScroll.RefreshScrollMetrics();
            return;
        }

        _skDetailTitle?.SetContent($"{meta.Name}  等级：{curLv}/{meta.MaxLevel}");
        
        // 优先按 skillId 查图鉴
        string[] lines = ExtractSkillDescriptionLines(meta, curLv);
        var sb = new System.Collections.Generic.List<string>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            // Existing #W markers are stripped so each kept line gets exactly one prefix below.
            // Lines that are blank after trimming are dropped.
            string clean = lines[i].Replace("#W", "").Trim();
            if (string.IsNullOrWhiteSpace(clean)) continue;

            // Lines opening with 【 are treated as headings and get the #Y prefix instead of the
            // level check.
            if (clean.StartsWith("【", StringComparison.Ordinal))
            {
                sb.Add($"#Y{clean}");
                continue;
            }

            // A line starting with the current level and 级：, e.g. "2级：…" when curLv is 2, is
            // marked with #G and the 当前生效 suffix. At level 0 no line is marked.
            if (curLv > 0 && clean.StartsWith($"{curLv}级：", StringComparison.Ordinal))
            {
                sb.Add($"#G{clean}（当前生效）");
            }
            else
            {
                sb.Add($"#W{clean}");
            }
        }

        _skDescRt.SetContent(string.Join("\n", sb));
        // Content height is the text height plus 10, but never below 176. For example, text 120
        // tall gives 176 and text 300 tall gives 310. The view then returns to the top for the
        // newly shown skill.
        _skDescScroll.PrecomputedContentHeight = Mathf.Max(176f, _skDescRt.Size.Y + 10f);
        _skDescScroll.RefreshScrollMetrics();
        _skDescScroll.ScrollToOffset(0);
    }

    /// <summary>
    /// 从多层数据源提取技能描述行
    /// <para>
    /// 1) 优先按 skillId 查 SkillEncyclopediaSource（TooltipBody）
    /// 2) 再按 skillId、名称查 SkillDisplayRegistry
    /// 3) 最后回退到 MountNetClient.ResolveSkillTooltip
    /// </para>
    /// </summary>
    private static string[] ExtractSkillDescriptionLines(MountNetClient.MountSkillMeta meta, int curLv)
    {
        // 层1: 优先 skillId 查图鉴
        var encItem = SkillEncyclopediaSource.ItemById(meta.SkillId);
        if (encItem != null && !string.IsNullOrWhiteSpace(encItem.TooltipBody))
        {
            // CRLF is normalised to \n before splitting so both line-ending styles split the same
            // way. Empty entries are removed.
            return encItem.TooltipBody
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        // 层2: 从显示注册表取（优先按 skillId → 名称）
        var info = SkillDisplayRegistry.GetById(meta.SkillId) ?? SkillDisplayRegistry.Get(meta.Name);
        // Registry text that only repeats the skill name is skipped, so the lookup falls through
        // to the tooltip layer.
        if (info != null && !string.IsNullOrWhiteSpace(info.Desc) && !string.Equals(info.Desc.Trim(), meta.Name, StringComparison.Ordinal))
        {
            return info.Desc.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        // 层3: 技能提示兜底
        var rawTip = MountNetClient.ResolveSkillTooltip(meta, curLv);
        return rawTip.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The tooltip shows the fixed limits 24 (extra) and 30 (total) beside the mount's current
    /// counts. With no mount it returns a title and an empty body.
    /// </summary>
    private (string Title, string Body) BuildSkillPointsTooltip()
    {
        var m = CurrentMount();
        if (m == null) return ("技能点数", "");

        return (
            $"技能点数详情 · {DisplayMountName(m)}",
            $"当前剩余可分配：{m.RemainingSkillPoints} 点\n" +
            $"升级获得：{m.LevelGrantedPoints} 点\n" +
            $"Lv≥100 额外兑换：{m.ExtraExchangedPoints}/24 点\n" +
            $"总点数上限：{m.TotalSkillPointsBudget}/30 点"
        );
    }

    /// <summary>
    /// Returns an empty title and body for an out-of-range index, an empty slot (id 0 or less) or
    /// an unknown skill, so the caller can tell there is no tooltip.
    /// </summary>
    private (string Title, string Body) BuildSkillSlotTooltip(int slotIdx)
    {
        var m = CurrentMount();
        if (m == null || slotIdx < 0 || slotIdx >= 8) return ("", "");
        int sid = _skSlotSkillIds[slotIdx];
        if (sid <= 0) return ("", "");

        var meta = FindSkillMeta(sid);
        if (meta == null) return ("", "");

        int lv = 0;
        if (m.Skills != null && m.Skills.TryGetValue(sid, out int val)) lv = val;

        string title = $"{meta.Name} ({lv}/{meta.MaxLevel}级)";
        string body = MountNetClient.ResolveSkillTooltip(meta, lv);
        return (title, body);
    }

    private void OnSkillSlotClicked(int slotIdx)
    {
        if (slotIdx < 0 || slotIdx >= 8) return;
        int sid = _skSlotSkillIds[slotIdx];
        if (sid <= 0) return;

        // Clicking the already selected slot does nothing, which avoids a redundant re-render.
        if (sid == _selectedSkillId) return;

        _selectedSkillId = sid;
        RenderSkillDialog();
    }

    /// <summary>
    /// Checks run in order: mount, action in flight and index, then empty slot, unknown meta, max
    /// level and remaining points. Only the last two show the player a toast.
    /// </summary>
    private void OnLearnSlotSkillClicked(int slotIdx)
    {
        var m = CurrentMount();
        if (m == null || _actionInFlight || slotIdx < 0 || slotIdx >= 8) return;

        int sid = _skSlotSkillIds[slotIdx];
        if (sid <= 0) return;

        var meta = FindSkillMeta(sid);
        if (meta == null) return;

        int lv = 0;
        if (m.Skills != null && m.Skills.TryGetValue(sid, out int val)) lv = val;
        if (lv >= meta.MaxLevel)
        {
            ToastManager.Instance?.ShowToast("统御技能", $"【{meta.Name}】已达到最高等级 {meta.MaxLevel} 级。", 2.2f);
            return;
        }
        if (m.RemainingSkillPoints <= 0)
        {
            ToastManager.Instance?.ShowToast("统御技能", "剩余坐骑技能点不足，可点击右上角「+」号兑换额外点数。", 2.5f);
            return;
        }

        // The learned skill becomes the selection, so the next render shows its details. The
        // mutation task is started and not awaited.
        _selectedSkillId = sid;
        _ = RunMountMutationAsync(() => MountNetClient.LearnSkillAsync(_targetCharId, m.MountId, sid));
    }

    /// <summary>
    /// The reset is sent only from the confirm callback. The callback captures m, so it resets the
    /// mount that was current when the button was clicked.
    /// </summary>
    private void OnResetSkillsClicked()
    {
        var m = CurrentMount();
        if (m == null || _actionInFlight) return;

        OfficialModalHelper.ShowConfirm(
            "重置统御技能确认",
            $"确定消耗 {OfficialSkinPresets.FormatXyqCurrency(500000L)} 银两重置坐骑【{DisplayMountName(m)}】全部已学统御技能并返还技能点吗？",
            () => _ = RunMountMutationAsync(() => MountNetClient.ResetSkillsAsync(_targetCharId, m.MountId)),
            null,
            "确 定",
            "取 消",
            0,
            null);
    }

    /// <summary>
    /// Linear search over AllSkills. An id that is not present yields null, which every caller here
    /// treats as an unknown skill.
    /// </summary>
    private static MountNetClient.MountSkillMeta? FindSkillMeta(int skillId)
    {
        foreach (var s in MountNetClient.AllSkills)
        {
            if (s.SkillId == skillId) return s;
        }
        return null;
    }

    /// <summary>
    /// Hides the seven sub-dialogs. The skill dialog itself is not in this list.
    /// </summary>
    private void HideAllSubDialogs()
    {
        HideOneDialog(_skillPointDialog);
        HideOneDialog(_summonDialog);
        HideOneDialog(_feedDialog);
        HideOneDialog(_trainDialog);
        HideOneDialog(_mainPropDialog);
        HideOneDialog(_realmDialog);
        HideOneDialog(_dyeDialog);
    }

    private static void HideOneDialog(OfficialDialog? dlg)
    {
        // Accepts null and freed nodes, so it can be called on dialogs that were never built.
        if (dlg is not null && GodotObject.IsInstanceValid(dlg)) dlg.Hide();
    }

    private void RefreshOpenSubDialogs()
    {
        // Only visible sub-dialogs are re-rendered. The skill-point dialog is redrawn with
        // syncNumInput true so its input box shows the freshly clamped count.
        if (_skillPointDialog is not null && _skillPointDialog.Visible) RenderSkillPointSubDialog(true);
        if (_summonDialog is not null && _summonDialog.Visible) RenderSummonSubDialog();
        if (_feedDialog is not null && _feedDialog.Visible) RenderFeedSubDialog();
        if (_trainDialog is not null && _trainDialog.Visible) RenderTrainSubDialog();
        if (_mainPropDialog is not null && _mainPropDialog.Visible) RenderMainPropSubDialog();
        if (_realmDialog is not null && _realmDialog.Visible) RenderRealmSubDialog();
        if (_dyeDialog is not null && _dyeDialog.Visible) RenderDyeSubDialog(false);
    }

    private void OpenSkillPointSubDialog()
    {
        var m = CurrentMount();
        if (m == null) return;
        // Level and cap are checked before building, so the player sees an alert instead of a
        // dialog with nothing to exchange. The pending count restarts at 1 on each open.
        if (m.Level < 100)
        {
            OfficialModalHelper.ShowAlert("兑换额外技能点", "坐骑等级达到 100 级后方可兑换额外技能点。");
            return;
        }
        if (GetRemainingSkillPointCap(m) <= 0)
        {
            OfficialModalHelper.ShowAlert("兑换额外技能点", "当前坐骑已达技能点兑换上限（额外 24 点 / 总计 30 点）。");
            return;
        }

        EnsureSkillPointDialogBuilt();
        _spPendingCount = 1;
        ShowCenteredSubDialog(_skillPointDialog);
        RenderSkillPointSubDialog(true);
    }

    private void EnsureSkillPointDialogBuilt()
    {
        // The dialog is built once. Later calls return early while the node is still alive.
        if (_skillPointDialog is not null && GodotObject.IsInstanceValid(_skillPointDialog)) return;

        _skillPointDialog = CreatePetStandardDialog("MountSkillPointDialog", "兑换技能点",
            348, 284, true, true, true);

        CreateLabel(_skillPointDialog, "LblSp0", 18, 46, 88, 28, "单点消耗", 16, 0xFFFFFF, 0, 1);
        _spPriceRt = CreateStatPill(_skillPointDialog, "PillSpPrice", 112, 46, 218, 28, "-", 0, 16);

        CreateLabel(_skillPointDialog, "LblSp1", 18, 84, 88, 28, "兑换数量", 16, 0xFFFFFF, 0, 1);
        _spMinusBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnSpMinus");
        OfficialSkinPresets.ApplyBox(_spMinusBtn, 112, 86, 24, 24);
        _spMinusBtn.StretchFlag = 0; _spMinusBtn.TileCenter = false;
        _spMinusBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/1f65b4ca10d901c9ca45232b1a7028def5fdf922fe623d466e726913d633d12e.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000004B:2704"));
        _spMinusBtn.CaptionText = "";
        // The minus button never takes the count below 1.
        _spMinusBtn.Activated += () => { _spPendingCount = Math.Max(1, _spPendingCount - 1); RenderSkillPointSubDialog(true); };
        _skillPointDialog.AddChild(_spMinusBtn);

        _spNumEdit = OfficialSkinPresets.InstantiateKit<OfficialInput>("res://client/scripts/ui/official_kit/OfficialInput.tscn", "EditSpNum");
        OfficialSkinPresets.ApplyBox(_spNumEdit, 142, 84, 158, 28);
        _spNumEdit.BgFramePaths = OfficialSkinPresets.Frames(PetStatPillSpec);
        _spNumEdit.BgStretchFlag = 3; _spNumEdit.BgPatchMargins = PetStatPillPatch;
        _spNumEdit.HorizonCenter = true; _spNumEdit.FontSize = 16;
        _spNumEdit.TextColorRgb = 0x121423; _spNumEdit.EdgeLen = 0;
        _spNumEdit.TextOffset = OfficialSkinPresets.Vec(0f, -1f);
        // Input events are ignored while RenderSkillPointSubDialog writes the text itself, flagged
        // by _spSuppressInput, so the box does not feed back into itself. Non-numeric text leaves
        // the count unchanged. A parsed value is clamped to 1..cap, e.g. 50 with a cap of 6 gives
        // 6, and the render passes false so the box text is not rewritten.
        _spNumEdit.ValueChanged += (text) =>
        {
            if (_spSuppressInput) return;
            if (int.TryParse(text.Trim(), out int parsed))
            {
                var m = CurrentMount();
                // The cap is floored at 1 so Math.Clamp's max is never below its min, which would
                // throw.
                int remainingCap = m == null ? 1 : Math.Max(1, GetRemainingSkillPointCap(m));
                _spPendingCount = Math.Clamp(parsed, 1, remainingCap);
                RenderSkillPointSubDialog(false);
            }
        };
        _skillPointDialog.AddChild(_spNumEdit);

        _spAddBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "BtnSpAdd");
        OfficialSkinPresets.ApplyBox(_spAddBtn, 306, 86, 24, 24);
        _spAddBtn.StretchFlag = 0; _spAddBtn.TileCenter = false;
        _spAddBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/b08a29aaca4931bd848209e9214ef1b2095bf9a1ec0c64c34f4d3cce92f7b3d8.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001CA:3048"));
        _spAddBtn.CaptionText = "";
        _spAddBtn.Activated += () =>
        {
            var m = CurrentMount();
            int remainingCap = m == null ? 1 : Math.Max(1, GetRemainingSkillPointCap(m));
            // The plus button never takes the count past the remaining cap.
            _spPendingCount = Math.Min(remainingCap, _spPendingCount + 1);
            RenderSkillPointSubDialog(true);
        };
        _skillPointDialog.AddChild(_spAddBtn);

        CreateLabel(_skillPointDialog, "LblSp2", 18, 122, 88, 28, "合计消耗", 16, 0xFFFFFF, 0, 1);
        _spTotalRt = CreateStatPill(_skillPointDialog, "PillSpTotal", 112, 122, 218, 28, "-", 0, 16);

        CreateLabel(_skillPointDialog, "LblSp3", 18, 160, 88, 28, "现有银两", 16, 0xFFFFFF, 0, 1);
        _spCashRt = CreateStatPill(_skillPointDialog, "PillSpCash", 112, 160, 218, 28, "-", 0, 16);

        _spConfirmBtn = CreatePresetButton(_skillPointDialog, "BtnSpConfirm", 58, 228, 108, 32, "确认兑换", true, 16);
        _spConfirmBtn.Activated += () => _ = ConfirmExchangeSkillPointsAsync();

        var cancelBtn = CreatePresetButton(_skillPointDialog, "BtnSpCancel", 182, 228, 108, 32, "取 消", false, 16);
        cancelBtn.Activated += () => HideOneDialog(_skillPointDialog);
    }

    /// <summary>
    /// The remaining cap is the smaller of the two headroom values. For example, 20 extra with a
    /// budget of 26 gives min(4, 4) = 4, and 10 extra with a budget of 28 gives min(14, 2) = 2. A
    /// result of zero or less means no more exchange is possible.
    /// </summary>
    private static int GetRemainingSkillPointCap(SND.Game.MountInfoDto m)
    {
        return Math.Min(
            24 - m.ExtraExchangedPoints,
            30 - m.TotalSkillPointsBudget);
    }

    private void RenderSkillPointSubDialog(bool syncNumInput = true)
    {
        var m = CurrentMount();
        if (m == null) { HideOneDialog(_skillPointDialog); return; }

        int remainingCap = GetRemainingSkillPointCap(m);
        // At the cap, the pending count is set to 0, the price shows 已满上限 and confirm is disabled.
        if (remainingCap <= 0)
        {
            _spPendingCount = 0;
            _spPriceRt?.SetContent("已满上限");
            _spTotalRt?.SetContent("-");
            _spConfirmBtn?.SetDisabledState(true);
            return;
        }

        _spPendingCount = Math.Clamp(_spPendingCount, 1, remainingCap);
        // The unit price is the cost of the next point, keyed by how many points have already been
        // exchanged. Dividing by 10000 with integer division drops any remainder.
        var (silverCost, expCost) = MountNetClient.GetSkillPointExchangeCost(m.ExtraExchangedPoints);
        _spPriceRt?.SetContent($"{silverCost / 10000}万两 + {expCost / 10000}万经验");

        if (syncNumInput && _spNumEdit != null)
        {
            _spSuppressInput = true;
            _spNumEdit.SetText(_spPendingCount.ToString());
            _spSuppressInput = false;
        }

        // The total adds each point's own cost from the current exchanged count upward. For
        // example, a count of 3 with 5 already exchanged sums the costs for indices 5, 6 and 7.
        long totalS = 0, totalE = 0;
        for (int i = 0; i < _spPendingCount; i++)
        {
            var (s, e) = MountNetClient.GetSkillPointExchangeCost(m.ExtraExchangedPoints + i);
            totalS += s; totalE += e;
        }
        _spTotalRt?.SetContent($"{totalS / 10000}万两 + {totalE / 10000}万经验");

        long currentSilver = ClientStore.Instance?.Wallet?.Silver ?? 0;
        _spCashRt?.SetContent(OfficialSkinPresets.FormatXyqCurrency(currentSilver));
        _spMinusBtn?.SetDisabledState(_spPendingCount <= 1 || _actionInFlight);
        _spAddBtn?.SetDisabledState(_spPendingCount >= remainingCap || _actionInFlight);
        _spConfirmBtn?.SetDisabledState(_actionInFlight || remainingCap <= 0);
    }

    /// <summary>
    /// Sets _actionInFlight and calls RenderAll before the requests, so buttons disable during the
    /// loop. It sends one exchange per point and stops at the first unsuccessful result.
    /// </summary>
    private async Task ConfirmExchangeSkillPointsAsync()
    {
        var m = CurrentMount();
        if (m == null || _actionInFlight) return;
        int remainingCap = GetRemainingSkillPointCap(m);
        // The count is clamped to the current cap before any request. The cap is floored at 1 so
        // Math.Clamp does not throw before the check below.
        int count = Math.Clamp(_spPendingCount, 1, Math.Max(1, remainingCap));
        if (remainingCap <= 0)
        {
            return;
        }

        _actionInFlight = true;
        RenderAll();
        try
        {
            for (int i = 0; i < count; i++)
            {
                var r = await MountNetClient.ExchangeSkillPointAsync(_targetCharId, m.MountId);
                if (!r.Success) break;
            }
        }
        finally
        {
            // The finally block clears the flag and refreshes even if a request throws. The dialog
            // closes when the mount is gone or its cap is used up.
            _actionInFlight = false;
            Refresh();
            var mAfter = CurrentMount();
            if (mAfter == null || GetRemainingSkillPointCap(mAfter) <= 0) HideOneDialog(_skillPointDialog);
        }
    }

    private void OpenSummonSubDialog()
    {
        if (CurrentMount() == null) return;
        EnsureSummonDialogBuilt();
        ShowCenteredSubDialog(_summonDialog);
        RenderSummonSubDialog();

        // Pets are fetched only when the loaded list belongs to a different character than
        // _targetCharId. The call is not awaited.
        if (_petsLoadedForCharId != _targetCharId) FetchPetsForCurrentCharAsync(true);
    }

    private void EnsureSummonDialogBuilt()
    {
        // The summon dialog is built once. Its scroll list is bound to the scroll bar created
        // beside it, and the confirm button only hides the dialog.
        if (_summonDialog is not null && GodotObject.IsInstanceValid(_summonDialog)) return;

        _summonDialog = CreatePetStandardDialog("MountSummonDialog", "统驭召唤兽",
            368, 496, true, true, true);

        _sumTitleRt = CreateLabel(_summonDialog, "SumHeader", 16, 40, 336, 24, "统驭召唤兽 (0/4)", 16, 0xFFD966, 1, 1);

        CreateNineSlice(_summonDialog, "SumListBox", 16, 68, 322, 366, "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", OfficialSkinPresets.DarkInsetPanelPatch, 3, false);

        CreateNineSlice(_summonDialog, "SumScrollBg", 340, 68, 10, 366, PetScrollBarBgSpec, PetScrollBarBgPatch, 2, true);
        var scrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "SumScrollBar");
        OfficialSkinPresets.ApplyBox(scrollBar, 340, 68, 10, 366);
        scrollBar.ThumbButtonFrames = OfficialSkinPresets.Frames(PetScrollThumbSpec);
        scrollBar.ThumbPatchMargins = PetScrollThumbPatch;
        _summonDialog.AddChild(scrollBar);

        _sumScroll = OfficialSkinPresets.InstantiateKit<OfficialScrollList>("res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "SumScrollList");
        OfficialSkinPresets.ApplyBox(_sumScroll, 19, 71, 316, 360);
        _sumScroll.ClipViewport = true;
        _sumScroll.BindScrollBar(scrollBar);
        _summonDialog.AddChild(_sumScroll);

        _sumConfirmBtn = CreatePresetButton(_summonDialog, "BtnSumConfirm", 124, 448, 120, 32, "完 成", true, 16);
        _sumConfirmBtn.Activated += () => HideOneDialog(_summonDialog);
    }
}
