/*
 * Builds two cards of the director stage panel and keeps the panel state behind them in sync with
 * the server. The first card holds one-shot rare-branch override switches and a branch-code
 * injector; the second holds narrative toggles with an optional forced encounter id. Checkbox and
 * input handlers write panel fields and send requests, while the sync methods pull the override
 * map, scene list, movie script list and narrative toggle from DirectorF2NetClient and overwrite
 * those fields. Each sync stops early when disconnected, when the call fails or reports no
 * success, or when the panel has stopped being a valid Godot instance. The replay, return and
 * abort helpers stop any playing movie script through SceneManager before they launch, reopen or
 * abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lordemex.Client.ContentPlay;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;


/// <summary>
/// 导演舞台模块子面板：稀有分支覆写、叙事勘合/暗雷奇遇开关、服务端目录同步，
/// 以及演武能力与电影剧本的演播、重播与中断。
/// </summary>
public partial class DirectorStagePanel : BasePanel
{
    /// <summary>
    /// Lays out one checkbox row per RareOverrideSwitches entry, each 32 units below the last, then
    /// an input row with two buttons; the card height is the final cursorY plus the 28-unit row
    /// plus padding.
    /// </summary>
    private Control BuildRareOverridesCard(Control host, float x, float y, float cardW)
    {
        var (card, frame, cursorY, innerW) = BeginLightCard(host, "ToolRareOverridesCard", x, y, cardW,
            "稀有分支单次必中开关", "[随机覆写]", 0xA65200,
            "勾选即向服务端注入单次必中标记，触发一次后由服务端自动复位，不污染后续正常随机体验。");
        const float pad = 10f;

        for (int i = 0; i < RareOverrideSwitches.Length; i++)
        {
            string key = RareOverrideSwitches[i].Item1;
            // A key missing from _activeOverrides reads as off, so before any catalog sync every
            // switch starts unchecked.
            bool isOn = _activeOverrides.TryGetValue(key, out bool active) && active;
            CreateLightCheckBox(card, $"OverrideChk_{i}", RareOverrideSwitches[i].Item2, pad, cursorY, innerW, isOn)
                .SelectionChanged += selected =>
                {
                    // SyncCatalogAsync and SyncNarrativeToggleAsync set _syncingControls around
                    // their field writes; while it is set the handler changes nothing and sends
                    // nothing.
                    if (_syncingControls)
                        return;
                    // The local map is updated first and the request task is discarded, so the
                    // handler neither waits for nor sees the server's result.
                    _activeOverrides[key] = selected;
                    // The value is sent as the string "true" or "false", the same form
                    // SyncCatalogAsync parses back case-insensitively.
                    _ = ToggleRareOverrideAsync(key, selected ? "true" : "false");
                };
            cursorY += 32f;
        }

        cursorY += 2f;
        const float buttonW = 90f;
        const float gap = 6f;
        // The input gets what remains after two 90-wide buttons and two 6-wide gaps, floored at
        // 120. With innerW 400 that is 400 - 180 - 12 = 208; with innerW 250 it would be 58,
        // raised to 120, which pushes the buttons past innerW.
        float inputW = MathF.Max(120f, innerW - buttonW * 2f - gap * 2f);

        var branchInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "BranchCodeInput");
        branchInput.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        branchInput.BgStretchFlag = 3;
        branchInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        branchInput.PlaceholderText = "输入指定稀有分支口令";
        branchInput.FontSize = 16;
        branchInput.ColorRgb = 0xF5EED8;
        branchInput.InitialText = _branchInputText;
        OfficialSkinPresets.ApplyBox(branchInput, pad, cursorY, inputW, 28f);
        // Mirrors the typed text into _branchInputText, with null stored as empty, so a rebuilt
        // card gets it back through InitialText.
        branchInput.ValueChanged += text => _branchInputText = text ?? string.Empty;
        card.AddChild(branchInput);

        OfficialModalHelper.CreatePresetButton(card, "BtnInjectBranch", "注入分支",
            pad + inputW + gap, cursorY, buttonW, 28f, () =>
            {
                string code = branchInput.GetText().Trim();
                // The trimmed code is written back so the next rebuild shows it without
                // surrounding spaces.
                _branchInputText = code;
                // Blank input only produces a status line and a toast; no request is sent.
                if (string.IsNullOrEmpty(code))
                {
                    SetStatus("请先输入稀有分支口令。");
                    ToastManager.Instance?.ShowToast("导演工具", "请先输入分支口令", 2f, 0.4f, true);
                    return;
                }
                // Branch injection reuses the override call under the fixed key "force_branch" and
                // sends the code itself as the value instead of "true" or "false".
                _ = ToggleRareOverrideAsync("force_branch", code);
            }, false);

        OfficialModalHelper.CreatePresetButton(card, "BtnResetOverrides", "清空全部",
            pad + inputW + gap * 2f + buttonW, cursorY, buttonW, 28f, () =>
            {
                _ = ResetAllOverridesAsync();
            }, true);

        // The height covers the input and button row, which share cursorY and are 28 tall, plus
        // bottom padding.
        float cardH = cursorY + 28f + pad;
        FinishLightCard(card, frame, x, y, cardW, cardH);
        return card;
    }

    /// <summary>
    /// Lays out two narrative checkboxes and an encounter-id row, following the same layout pattern
    /// and height rule as the rare-override card.
    /// </summary>
    private Control BuildNarrativeTogglesCard(Control host, float x, float y, float cardW)
    {
        var (card, frame, cursorY, innerW) = BeginLightCard(host, "ToolNarrativeTogglesCard", x, y, cardW,
            "叙事勘合与暗雷奇遇开关", "[叙事调试]", 0x0000FF,
            "控制跨图通关文牒勘合放行闸门，及下场野外暗雷必出奇遇或剧本战触发标记。");
        const float pad = 10f;

        CreateLightCheckBox(card, "ChkBypassPassTicketGate", "无视勘合关隘校验（放行跨图通关文牒拦截）",
            pad, cursorY, innerW, _narrativeBypassPassGate).SelectionChanged += selected =>
            {
                if (_syncingControls)
                    return;
                _narrativeBypassPassGate = selected;
                // Only the bypass value is supplied; the pity flag and encounter id are passed as
                // null.
                _ = TriggerNarrativeToggleAsync(selected, null, null);
            };
        cursorY += 32f;

        CreateLightCheckBox(card, "ChkB17WildPity", "下场野外暗雷必出奇遇 / 剧本战",
            pad, cursorY, innerW, _narrativeB17WildPity).SelectionChanged += selected =>
            {
                if (_syncingControls)
                    return;
                _narrativeB17WildPity = selected;
                // Turning the flag on sends the trimmed stored id, which may be empty; turning it
                // off sends an empty id.
                _ = TriggerNarrativeToggleAsync(null, selected, selected ? _narrativeB17ForcedId.Trim() : string.Empty);
            };
        cursorY += 32f;

        const float buttonW = 120f;
        const float gap = 6f;
        // Here a single 120-wide button leaves innerW - 126 for the input, floored at 120; innerW
        // 400 gives 274.
        float inputW = MathF.Max(120f, innerW - buttonW - gap);

        var b17Input = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "B17ForcedEncounterInput");
        b17Input.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        b17Input.BgStretchFlag = 3;
        b17Input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        b17Input.PlaceholderText = "可选指定奇遇编号（留空按保底池触发）";
        b17Input.FontSize = 16;
        b17Input.ColorRgb = 0xF5EED8;
        b17Input.InitialText = _narrativeB17ForcedId;
        OfficialSkinPresets.ApplyBox(b17Input, pad, cursorY, inputW, 28f);
        // Keeps _narrativeB17ForcedId current so a rebuild and the pity checkbox handler both use
        // the latest text.
        b17Input.ValueChanged += text => _narrativeB17ForcedId = text ?? string.Empty;
        card.AddChild(b17Input);

        OfficialModalHelper.CreatePresetButton(card, "BtnApplyB17Forced", "应用指定",
            pad + inputW + gap, cursorY, buttonW, 28f, () =>
            {
                string encounterId = b17Input.GetText().Trim();
                _narrativeB17ForcedId = encounterId;
                // Always sends the pity flag as true with the trimmed id, even when empty, but
                // leaves _narrativeB17WildPity unchanged, so the checkbox field only catches up on
                // the next toggle sync.
                _ = TriggerNarrativeToggleAsync(null, true, encounterId);
            }, false);

        float cardH = cursorY + 28f + pad;
        FinishLightCard(card, frame, x, y, cardW, cardH);
        return card;
    }

    /// <summary>
    /// Builds a skinned checkbox 26 tall with a 16-unit indicator and sets its initial state before
    /// returning it. The caller subscribes to SelectionChanged after that, so setting the initial
    /// state cannot reach the caller's handler.
    /// </summary>
    private static OfficialSelectButton CreateLightCheckBox(Control parent, string name, string caption,
        float x, float y, float maxW, bool initialChecked)
    {
        var checkBox = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
            "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", name);
        checkBox.IndicatorFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        checkBox.IndicatorSize = OfficialSkinPresets.Vec(16f, 16f);
        checkBox.LabelGap = 6;
        checkBox.FontSize = 16;
        checkBox.TextColorRgb = 0x121423;
        checkBox.EdgeLen = 0;
        checkBox.CaptionText = caption;
        OfficialSkinPresets.ApplyBox(checkBox, x, y, maxW, 26f);
        checkBox.SetSelectedState(initialChecked);
        parent.AddChild(checkBox);
        return checkBox;
    }

    private async Task SyncAllOnlineStateAsync()
    {
        // Runs all four syncs concurrently with announce off, so only the summary below can set
        // the status.
        await Task.WhenAll(
            SyncCatalogAsync(false),
            SyncNarrativeCatalogAsync(false),
            SyncMovieScriptsAsync(false),
            SyncNarrativeToggleAsync());

        // The summary is shown once per panel instance. When disconnected, each sync returns at
        // once and the counts describe whatever the lists already held.
        if (GodotObject.IsInstanceValid(this) && !_syncedOnlineOnce)
        {
            _syncedOnlineOnce = true;
            int officialCount = _movieScripts.Count(IsOfficialMovieScript);
            SetStatus($"已同步服务端全量目录：演武 {_narratives.Count} 项 · 官服剧本 {officialCount} 份。");
        }
    }

    /// <summary>
    /// Refreshes only the two list catalogs; unlike SyncAllOnlineStateAsync it reports on every
    /// call where announce is true.
    /// </summary>
    private async Task SyncAllCatalogsAsync(bool announce)
    {
        await Task.WhenAll(SyncNarrativeCatalogAsync(false), SyncMovieScriptsAsync(false));

        if (announce && GodotObject.IsInstanceValid(this))
        {
            int officialCount = _movieScripts.Count(IsOfficialMovieScript);
            SetStatus($"已同步服务端目录：演武 {_narratives.Count} 项 · 官服剧本 {officialCount} 份。");
        }
    }

    private async Task SyncMovieScriptsAsync(bool announce)
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            if (announce)
                SetStatus($"未连接游戏服务器，当前展示离线保底 {_movieScripts.Count(IsOfficialMovieScript)} 份官服电影剧本清单。");
            return;
        }

        try
        {
            var (response, error) = await DirectorF2NetClient.ListMovieScriptsAsync();
            // The panel may have been freed during the await, so nothing on it is touched after
            // that.
            if (!GodotObject.IsInstanceValid(this))
                return;

            // The status prefers the transport error, then the server's message, then a fixed
            // fallback; the existing list is kept.
            if (!string.IsNullOrWhiteSpace(error) || response == null || !response.Success)
            {
                if (announce)
                    SetStatus(error ?? response?.MessageZh ?? "拉取电影剧本清单失败，保留本地清单。");
                return;
            }

            // A null list counts as empty, and entries without a ScriptId are dropped, so a
            // successful empty response clears _movieScripts.
            var scripts = (response.Scripts ?? new List<DirectorF2NetClient.F2MovieScriptSummaryDto>())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.ScriptId))
                .ToList();

            _movieScripts.Clear();
            _movieScripts.AddRange(SortMovieScripts(scripts));

            // Cards are rebuilt only when module 0 or 2 is showing, since those modules use this
            // list.
            if (_currentModule == 0 || _currentModule == 2)
            {
                RebuildSubCategories();
                RebuildCards();
            }

            if (announce)
                SetStatus($"已同步服务端 {_movieScripts.Count(IsOfficialMovieScript)} 份官服电影剧本与 {_movieScripts.Count(IsProjectMovieScript)} 份自建剧本。");
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and swallowed, leaving the lists as they were.
            GameLog.D("[DirectorStage] SyncMovieScriptsAsync 忽略: " + ex.Message);
        }
    }

    /// <summary>
    /// Entries with an OfficialId come first in ascending order, and those without one sort as
    /// int.MaxValue; ties fall back to ordinal ScriptId. Ids 3, none, 1 therefore order as 1, 3,
    /// none.
    /// </summary>
    private static List<DirectorF2NetClient.F2MovieScriptSummaryDto> SortMovieScripts(
        IEnumerable<DirectorF2NetClient.F2MovieScriptSummaryDto> source)
    {
        return source
            .Where(s => s != null)
            .OrderBy(s => s.OfficialId.GetValueOrDefault(int.MaxValue))
            .ThenBy(s => s.ScriptId ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    private async Task SyncCatalogAsync(bool announce)
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            if (announce)
                SetStatus("未连接游戏服务器，练度矩阵与随机开关待联机后同步。");
            return;
        }

        try
        {
            var (catalog, error) = await DirectorF2NetClient.GetCatalogAsync();
            if (!GodotObject.IsInstanceValid(this))
                return;

            if (!string.IsNullOrWhiteSpace(error) || catalog == null || !catalog.Success)
            {
                if (announce)
                    SetStatus(error ?? catalog?.MessageZh ?? "同步导演工具目录失败，保留本地状态。");
                return;
            }

            // The flag is cleared in finally, so an exception while copying cannot leave the
            // checkbox handlers muted.
            _syncingControls = true;
            try
            {
                // The map is replaced rather than merged. Any value other than a case-insensitive
                // "true", including a branch code, is stored as false.
                _activeOverrides.Clear();
                if (catalog.ActiveOverrides != null)
                {
                    foreach (KeyValuePair<string, string> entry in catalog.ActiveOverrides)
                        _activeOverrides[entry.Key] = string.Equals(entry.Value, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                _syncingControls = false;
            }

            // The tier header refreshes on every successful sync, but cards are rebuilt only while
            // module 3 is showing.
            UpdateTierHeaderLabel();
            if (_currentModule == 3)
            {
                RebuildSubCategories();
                RebuildCards();
            }

            if (announce)
                SetStatus("已同步服务端练度矩阵与随机覆写开关状态。");
        }
        catch (Exception ex)
        {
            GameLog.D("[DirectorStage] SyncCatalogAsync 忽略: " + ex.Message);
        }
    }

    private async Task SyncNarrativeCatalogAsync(bool announce)
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            if (announce)
                SetStatus("未连接游戏服务器，当前展示本地三源演武清单。");
            return;
        }

        try
        {
            // The scene catalog is fetched through the jump-scene call with the "list" action.
            var (response, error) = await DirectorF2NetClient.NarrativeJumpSceneAsync("list", false, false, null);
            if (!GodotObject.IsInstanceValid(this))
                return;

            if (!string.IsNullOrWhiteSpace(error) || response is null || !response.Success)
            {
                if (announce)
                    SetStatus(error ?? response?.MessageZh ?? "拉取演武目录失败，保留本地清单。");
                return;
            }

            // Only entries with a scene key and an origin accepted by IsValidNarrativeOrigin are
            // kept; the rest are silently dropped.
            var scenes = (response.AvailableScenes ?? new List<DirectorF2NarrativeSceneOptionDto>())
                .Where(opt => opt is not null && !string.IsNullOrWhiteSpace(opt.SceneKey) && IsValidNarrativeOrigin(opt.Origin))
                .ToList();

            _narratives.Clear();
            _narratives.AddRange(scenes);

            // Modules 0 through 2 display the narrative list, so only they are rebuilt.
            if (_currentModule is >= 0 and <= 2)
            {
                RebuildSubCategories();
                RebuildCards();
            }

            if (announce)
                SetStatus($"已同步服务端 {_narratives.Count} 项三源演武能力演示。");
        }
        catch (Exception ex)
        {
            GameLog.D("[DirectorStage] SyncNarrativeCatalogAsync 忽略: " + ex.Message);
        }
    }

    private async Task SyncNarrativeToggleAsync()
    {
        if (!DirectorF2NetClient.IsConnected)
            return;

        try
        {
            // All three arguments are null and only the returned state is used; the error string
            // is ignored, and this method never sets a status.
            var (toggle, _) = await DirectorF2NetClient.NarrativeToggleAsync(null, null, null);
            if (!GodotObject.IsInstanceValid(this) || toggle is null || !toggle.Success)
                return;

            _syncingControls = true;
            try
            {
                _narrativeBypassPassGate = toggle.BypassPassTicketGate;
                _narrativeB17WildPity = toggle.B17ForceNextWildNarrative;
                _narrativeB17ForcedId = toggle.B17ForcedEncounterId ?? string.Empty;
            }
            finally
            {
                _syncingControls = false;
            }

            // Only module 3 is rebuilt, and new checkboxes pick up the synced fields as their
            // initial state.
            if (_currentModule == 3)
                RebuildCards();
        }
        catch (Exception ex)
        {
            GameLog.D("[DirectorStage] SyncNarrativeToggleAsync 忽略: " + ex.Message);
        }
    }

    private async Task ReplayNarrativeCapabilityAsync(DirectorF2NarrativeSceneOptionDto opt,
        string originModuleKey, string originSubTabKey, string originLevel3Key = null)
    {
        SceneManager sceneManager = SceneManager.Instance;
        // Stopping a playing movie script first keeps the relaunched capability from starting
        // while the old script still runs.
        if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.MoviePlayer.IsPlaying)
            sceneManager.DebugStopMovieScript();

        await LaunchNarrativeCapabilityAsync(opt, originModuleKey, originSubTabKey, originLevel3Key);
    }

    private void ReturnToStageLocation(string moduleKey, string subTabKey, string level3Key = null)
    {
        // Hides the floating bar and stops any movie before the panel navigates back to the
        // module, sub-tab and optional third-level key.
        DirectorNarrativeFloatingBar.HideCurrent();

        SceneManager sceneManager = SceneManager.Instance;
        if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.MoviePlayer.IsPlaying)
            sceneManager.DebugStopMovieScript();

        OpenModuleAndSubTab(moduleKey, subTabKey, level3Key);

        // Uses the global window manager if there is one, otherwise the UIManager's; the panel
        // goes through it only when it has a registered WindowId.
        WindowManager windowManager = WindowManager.Instance ?? UIManager.Instance?.GetWindowManager();
        if (windowManager is not null && WindowId >= 0)
        {
            windowManager.ShowWindow(WindowId);
            return;
        }

        // Without a window manager, the panel shows itself directly and runs its own open
        // handling.
        Visible = true;
        MoveToFront();
        OnOpened();
    }

    private async Task ReplayMovieScriptAsync(DirectorF2NetClient.F2MovieScriptSummaryDto item,
        string originModuleKey, string originSubTabKey)
    {
        SceneManager sceneManager = SceneManager.Instance;
        if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.MoviePlayer.IsPlaying)
            sceneManager.DebugStopMovieScript();

        await LaunchMovieScriptAsync(item, originModuleKey, originSubTabKey);
    }

    /// <summary>
    /// Stops a playing movie, then aborts a narrative when the local player reports one. Otherwise
    /// the server is asked only when no movie was stopped and a connection exists, so stopping a
    /// movie alone sends no server abort.
    /// </summary>
    private async Task ForceAbortMovieOrNarrativeAsync()
    {
        bool stoppedMovie = false;
        SceneManager sceneManager = SceneManager.Instance;
        if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.MoviePlayer.IsPlaying)
        {
            sceneManager.DebugStopMovieScript();
            stoppedMovie = true;
            SetStatus("已中断当前电影剧本演播并复原大地图。");
            ToastManager.Instance?.ShowToast("电影剧本演播", "已中断当前电影剧本演播。", 2.5f, 0.4f, true);
        }

        if (ContentPlayer.Instance?.IsNarrativePlaying ?? false)
        {
            await ForceAbortNarrativeAsync();
            return;
        }

        if (!stoppedMovie && DirectorF2NetClient.IsConnected)
            await ForceAbortNarrativeAsync();
    }

    /// <summary>不弹确认地收掉剧情：有本地播放器走其强制收尾（含服务端中断），否则直接请服务端关 run。</summary>
    private async Task ForceAbortNarrativeAsync()
    {
        try
        {
            // On the local-player path error stays null, so success is reported unless the call
            // throws.
            string error = null;
            if (ContentPlayer.Instance != null)
                await ContentPlayer.Instance.ForceAbortForReplayAsync();
            else
                (_, error) = await DirectorF2NetClient.AbortNarrativeRunAsync();
            // The floating bar is hidden whether or not the abort reported an error.
            DirectorNarrativeFloatingBar.HideCurrent();
            if (!string.IsNullOrWhiteSpace(error))
            {
                SetStatus("中断剧情失败：" + error);
                return;
            }
            SetStatus("已中断当前剧情演播。");
            ToastManager.Instance?.ShowToast("剧情演播", "已中断当前剧情演播。", 2.5f, 0.4f, true);
        }
        catch (Exception ex)
        {
            // Unlike the sync methods, failures here are logged at error level and shown in the
            // status.
            GameLog.E("[DirectorStage] ForceAbortNarrativeAsync 异常: " + ex.Message);
            SetStatus("中断剧情异常：" + ex.Message);
        }
    }

    private void TriggerLocalWheelPreview(int slotCount)
    {
        // The wheel preview needs the HUD bridge, so without it only a status line and a toast are
        // shown.
        if (GameplayLiveClientBridge.Instance is null)
        {
            SetStatus("当前尚未进入大地图（HUD 桥接未挂载），请进入游戏角色后再试转盘预览。");
            ToastManager.Instance?.ShowToast("天命大转盘预览",
                "当前尚未进入大地图（HUD 桥接未挂载），请进入游戏角色后再试转盘预览。", 3.5f, 0.4f, true);
            return;
        }

        // The panel closes first, then demo wheel data built for slotCount slots is shown through
        // the bridge.
        CloseSelfPanel();
        GameplayLiveClientBridge.ShowWheelPreview(GameplayWheel16ModalPresenter.BuildDemoWheelData(slotCount));
        SetStatus($"已弹出 {slotCount} 格中空环绕天命大转盘预览。");
    }

    private void CloseSelfPanel()
    {
        // Focus is released, then the panel closes through WindowManager when it has a registered
        // WindowId, or else through its own close request.
        ReleaseFocus();
        if (WindowManager.Instance is not null && WindowId >= 0)
        {
            WindowManager.Instance.CloseWindow(WindowId);
            return;
        }
        OnCloseRequested();
    }
}
