/*
 * Provides the debug actions behind a test-entry panel: a shared dropdown skin builder, two server
 * debug requests, four local battle launchers, a log export, a diagnostics toggle and an
 * account-level skill-unlock editor. The two network methods check that the connection is open,
 * send one typed request and only log the reply. Every battle launcher checks
 * IBattleService.IsInBattle, closes the panel window, clears PlaybackLog, calls
 * SceneManager.EnterBattle and only then StartBattle with a BattleStartContext. The unlock editor
 * keeps its checkboxes in two dictionaries keyed by skill or cultivation key; every server reply
 * is pushed back through ApplyRoleUnlocksToUi, which raises _syncingRoleUnlocks so the toggle
 * handlers ignore selection changes made while it writes.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Environment = System.Environment;

public partial class TestEntryPanel : BasePanel
{
    /// <summary>把官服 OfficialFrame4 同款资源装配进 OfficialDropdown · 所有调用点共用本方法。</summary>
    private static void ConfigureDropdownVisual(OfficialDropdown dd, float w, float h)
    {
        // Every rect set below is in this same w-by-h space. The popup, list and scrollbar start
        // below h, so they hang under the header rather than covering it.
        OfficialSkinPresets.ApplyBox(dd, 0f, 0f, w, h);

        // header 底图：下拉左侧文本框
        dd.HeaderFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        dd.HeaderBgRect = new Rect2(OfficialSkinPresets.Vec(0, 0), OfficialSkinPresets.Vec(w, h));
        dd.HeaderStretchFlag = 3;
        dd.HeaderPatchMargins = OfficialSkinPresets.DarkInputBgPatch;

        // 右侧箭头按钮（打开弹层）· key 4dda
        float arrowSize = h - 4f;
        dd.ArrowButtonFrames = OfficialSkinPresets.Frames(DropArrowBtnSpec);
        // The arrow button is a square inset 2px from the top, right and bottom edges. For w=200
        // and h=30, arrowSize is 26, so it sits at (172,2) and ends at x=198, y=28.
        dd.ArrowButtonRect = new Rect2(
            OfficialSkinPresets.Vec(w - arrowSize - 2f, 2f),
            OfficialSkinPresets.Vec(arrowSize, arrowSize));
        dd.ArrowButtonStretchFlag = 3;

        // 箭头开/关图（key 8b61/23dd） · 叠在箭头按钮中心
        const float arrowGlyph = 10f;
        // These coordinates centre the 10px glyph on the arrow button, whose centre x is w -
        // arrowSize/2 - 2. For w=200 and h=30 that centre is 185, giving glyphX 180 and glyphY
        // (30-10)/2 = 10.
        float glyphX = w - arrowSize * 0.5f - arrowGlyph * 0.5f - 2f;
        float glyphY = (h - arrowGlyph) * 0.5f;
        dd.ArrowUpFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        // The up and down glyphs get identical rects, so they occupy the same spot and differ only
        // in their frames.
        dd.ArrowUpRect = new Rect2(OfficialSkinPresets.Vec(glyphX, glyphY), OfficialSkinPresets.Vec(arrowGlyph, arrowGlyph));
        dd.ArrowDownFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dd.ArrowDownRect = new Rect2(OfficialSkinPresets.Vec(glyphX, glyphY), OfficialSkinPresets.Vec(arrowGlyph, arrowGlyph));

        // 当前选项文字（垂直居中）
        dd.SelectedLabelRect = new Rect2(
            OfficialSkinPresets.Vec(8f, 3f),
            OfficialSkinPresets.Vec(w - arrowSize - 8f - 6f, h - 6f));
        // The label rect above leaves 8px of left padding and a 6px gap before the arrow, with 3px
        // above and below. For w=200 and h=30 it is 166×24 at (8,3).
        dd.FontSize = 16;
        // Colours are packed 0xRRGGBB ints; the header and popup text use the same value.
        dd.TextColorRgb = 0xF5EBD8;
        dd.PopupTextColorRgb = 0xF5EBD8;

        // 弹层 · 紧贴控件下方 · key dfcc
        dd.PopupFrames = OfficialSkinPresets.Frames(DropPopupBgSpec);
        dd.PopupStretchFlag = 3;
        dd.PopupPatchMargins = OfficialSkinPresets.DropdownPopupPatch;
        const float popupGap = 2f;
        const float scrollW = 12f;
        // The popup starts 2px under the header, spans the full width and has the fixed height
        // DropdownPopupH, whatever the number of options.
        dd.PopupRect = new Rect2(OfficialSkinPresets.Vec(0f, h + popupGap), OfficialSkinPresets.Vec(w, DropdownPopupH));
        dd.ListRect = new Rect2(
            OfficialSkinPresets.Vec(4f, h + 6f),
            OfficialSkinPresets.Vec(w - scrollW - 10f, DropdownPopupH - 8f));
        // The list and the scrollbar both start at h+6, which is 4px inside the popup top, and
        // both use DropdownPopupH-8, which leaves 4px at the bottom. The list spans x 4..w-18 and
        // the scrollbar spans w-16..w-4, so a 2px gap separates them.
        dd.ScrollBarRect = new Rect2(
            OfficialSkinPresets.Vec(w - scrollW - 4f, h + 6f),
            OfficialSkinPresets.Vec(scrollW, DropdownPopupH - 8f));

        // 选项行底图（key ca28 · 拉伸成 26px 行）
        dd.OptionRowFrames = OfficialSkinPresets.Frames(DropOptionRowSpec);
        // Rows are stretched to a fixed 26px, so the number of visible rows follows from the list
        // height divided by 26.
        dd.OptionRowHeight = 26f;
    }

    /// <summary>
    /// This is fire-and-forget async void, so every failure has to be caught here: a missing
    /// connection, a null reply or a thrown exception is only logged. Nothing in the panel changes.
    /// </summary>
    private async void RefreshMinglei()
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            GameLog.E($"[TestEntryPanel] 刷新明雷 · 未连服务器(net null 或未连接)");
            return;
        }
        // When SceneManager.Instance is null the request still goes out, with map 0. Unlike
        // LaunchAnleiBattle, no check here rejects a non-positive id.
        int mapId = SceneManager.Instance?.CurrentSceneId ?? 0;
        GameLog.D($"[TestEntryPanel] 刷新明雷 · 发请求 · map={mapId}");
        try
        {
            var resp = await net.SendRequestAsync<RefreshMingleiRequestDto, RefreshMingleiResponseDto>(
                "refresh_minglei_request",
                new RefreshMingleiRequestDto { MapId = mapId });
            // A null reply is treated as no answer from the server and is logged as an error
            // rather than as a failed Success flag.
            if (resp == null)
            {
                GameLog.E($"[TestEntryPanel] 刷新明雷 · 服务端无响应(超时?)");
                return;
            }
            GameLog.D($"[TestEntryPanel] 刷新明雷 · 成功={resp.Success} 怪={resp.Count} 原因={resp.Reason}");
        }
        catch (Exception e)
        {
            GameLog.E($"[TestEntryPanel] 刷新明雷异常 · {e.GetType().Name} · {e.Message}");
        }
    }

    /// <summary>
    /// The weather int is sent without validation. WeatherClientStore.WeatherName only labels the
    /// log line.
    /// </summary>
    private async void SetWeatherDebug(int weather)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            GameLog.E($"[TestEntryPanel] 切天气 · 未连服务器(net null 或未连接)");
            return;
        }
        GameLog.D($"[TestEntryPanel] 切天气 · 发请求 · weather={weather}({WeatherClientStore.WeatherName(weather)})");
        try
        {
            var resp = await net.SendRequestAsync<WeatherDebugSetRequestDto, WeatherDebugSetResponseDto>(
                "weather_debug_set_request",
                new WeatherDebugSetRequestDto { Weather = weather });
            if (resp == null)
            {
                GameLog.E($"[TestEntryPanel] 切天气 · 服务端无响应(超时?)");
                return;
            }
            // The log shows the weather the server returns, which can differ from the one
            // requested, next to Success and Reason.
            GameLog.D($"[TestEntryPanel] 切天气 · 成功={resp.Success} 天气={resp.Weather}({WeatherClientStore.WeatherName(resp.Weather)}) 原因={resp.Reason}");
        }
        catch (Exception e)
        {
            GameLog.E($"[TestEntryPanel] 切天气异常 · {e.GetType().Name} · {e.Message}");
        }
    }

    /// <summary>
    /// Launches a plain local battle at tile (0,0) facing 0, with no map, practice or battle-type
    /// fields set.
    /// </summary>
    private void LaunchMvpBattle()
    {
        GameLog.D($"[Phase3.3·LaunchMvpBattle] 沿 ActionTimeline + BattlePlaybackRouter 唯一源");
        try
        {
            // If the service lookup or the IsInBattle read throws, the method returns before
            // closing the window, so the panel stays open and no battle starts.
            var svc = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>();
            if (svc.IsInBattle)
            {
                // 战斗中重复点击守门跳
                GameLog.D($"[TestEntryPanel] LaunchMvpBattle · 战斗中重复点守门跳");
                return;
            }
        }
        catch (Exception curEx)
        {
            GameLog.E($"[TestEntryPanel] LaunchMvpBattle · 查 IBattleService 异常 · {curEx.GetType().Name} · {curEx.Message}");
            return;
        }
        // 关面板 → SceneManager.EnterBattle → svc.StartBattle
        UIManager.Instance?.GetWindowManager()?.CloseWindow(TestEntryPanel.WINDOW_ID);
        // The window is already closed at this point, so a null SceneManager leaves the panel
        // hidden with no battle started.
        if (SceneManager.Instance == null)
        {
            GameLog.E($"[TestEntryPanel] LaunchMvpBattle · SceneManager.Instance null");
            return;
        }
        // 清上次战斗 playback 残留
        Lordemex.SharedLogic.BattleProcess.QA.PlaybackLog.Instance.Clear();
        // PlaybackLog is cleared on the line above, before EnterBattle, so the new battle's
        // playback does not mix with the previous one.
        try
        {
            // The scene switch comes before StartBattle. If EnterBattle throws, StartBattle is
            // skipped and both failures land in the same catch.
            SceneManager.Instance.EnterBattle();
            GameLog.D($"[TestEntryPanel] LaunchMvpBattle · SceneManager.EnterBattle 调用");
            // The svc from the guard above is scoped to the first try block, so the service is
            // looked up again here.
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>().StartBattle(new DORSAREN.Client.Services.BattleStartContext
            {
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0
            });
            GameLog.D($"[TestEntryPanel] LaunchMvpBattle · svc.StartBattle 调用");
        }
        catch (Exception ex)
        {
            GameLog.E($"[TestEntryPanel] LaunchMvpBattle · EnterBattle/StartBattle 异常 · {ex.GetType().Name} · {ex.Message}");
        }
    }

    private void ShowPracticeDummyCountDialog()
    {
        // counts and labels are parallel arrays: the chosen label index picks the dummy count at
        // the same index.
        int[] counts = { 1, 5, 10 };
        string[] labels =
        {
            "1 只大海龟木桩 (999,999 血 · 单体演武)",
            "5 只大海龟木桩 (999,999 血 · 五人阵型)",
            "10 只大海龟木桩 (999,999 血 · 满编群攻)"
        };
        OfficialModalHelper.ShowSelect("选择练功房大海龟木桩数量", labels, idx =>
        {
            // Any index outside the counts array is ignored, so no battle launches for it.
            if (idx >= 0 && idx < counts.Length)
                LaunchPracticeBattle(counts[idx]);
        }, null);
    }

    private void LaunchPracticeBattle(int dummyCount)
    {
        // The count is clamped to 1..10 whatever the caller passes; for example 0 becomes 1 and 15
        // becomes 10.
        int count = Math.Clamp(dummyCount, 1, 10);
        GameLog.D($"[TestEntryPanel] LaunchPracticeBattle · 练功房沙盒 大海龟木桩 x{count} (999,999 HP)");
        try
        {
            var svc = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>();
            if (svc.IsInBattle)
            {
                GameLog.D($"[TestEntryPanel] LaunchPracticeBattle · 战斗中重复点守门跳");
                return;
            }
        }
        catch (Exception curEx)
        {
            GameLog.E($"[TestEntryPanel] LaunchPracticeBattle · 查 IBattleService 异常 · {curEx.GetType().Name} · {curEx.Message}");
            return;
        }
        UIManager.Instance?.GetWindowManager()?.CloseWindow(TestEntryPanel.WINDOW_ID);
        if (SceneManager.Instance == null)
        {
            GameLog.E($"[TestEntryPanel] LaunchPracticeBattle · SceneManager.Instance null");
            return;
        }
        Lordemex.SharedLogic.BattleProcess.QA.PlaybackLog.Instance.Clear();
        try
        {
            SceneManager.Instance.EnterBattle();
            // This context differs from the plain launch only by PracticeMode=true and the clamped
            // PracticeDummyCount.
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>().StartBattle(new DORSAREN.Client.Services.BattleStartContext
            {
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0,
                PracticeMode = true,
                PracticeDummyCount = count
            });
            GameLog.D($"[TestEntryPanel] LaunchPracticeBattle · svc.StartBattle(PracticeMode=true, Count={count}) 调用");
        }
        catch (Exception ex)
        {
            GameLog.E($"[TestEntryPanel] LaunchPracticeBattle · EnterBattle/StartBattle 异常 · {ex.GetType().Name} · {ex.Message}");
        }
    }

    private void LaunchForbidEscapeTestBattle()
    {
        // Follows the same guard, close, clear, enter and start sequence as LaunchMvpBattle; the
        // only context difference is BattleType 200001, which the log labels.
        GameLog.D($"[IC-ENG-14·LaunchForbidEscapeTestBattle] 禁逃测试战斗 · BattleType=200001(比武大会·禁逃)");
        try
        {
            var svc = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>();
            if (svc.IsInBattle)
            {
                GameLog.D($"[TestEntryPanel] LaunchForbidEscapeTestBattle · 战斗中重复点守门跳");
                return;
            }
        }
        catch (Exception curEx)
        {
            GameLog.E($"[TestEntryPanel] LaunchForbidEscapeTestBattle · 查 IBattleService 异常 · {curEx.GetType().Name} · {curEx.Message}");
            return;
        }
        UIManager.Instance?.GetWindowManager()?.CloseWindow(TestEntryPanel.WINDOW_ID);
        if (SceneManager.Instance == null)
        {
            GameLog.E($"[TestEntryPanel] LaunchForbidEscapeTestBattle · SceneManager.Instance null");
            return;
        }
        Lordemex.SharedLogic.BattleProcess.QA.PlaybackLog.Instance.Clear();
        try
        {
            SceneManager.Instance.EnterBattle();
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>().StartBattle(new DORSAREN.Client.Services.BattleStartContext
            {
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0,
                BattleType = 200001
            });
            GameLog.D($"[TestEntryPanel] LaunchForbidEscapeTestBattle · svc.StartBattle(BattleType=200001) 调用");
        }
        catch (Exception ex)
        {
            GameLog.E($"[TestEntryPanel] LaunchForbidEscapeTestBattle · EnterBattle/StartBattle 异常 · {ex.GetType().Name} · {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other launchers, this one validates the current map before closing the window, so
    /// a rejected launch leaves the panel open and shows a toast.
    /// </summary>
    private void LaunchAnleiBattle()
    {
        try
        {
            var svc = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>();
            if (svc.IsInBattle)
            {
                GameLog.D($"[TestEntryPanel] LaunchAnleiBattle · 战斗中重复点守门跳");
                return;
            }
        }
        catch (Exception curEx)
        {
            GameLog.E($"[TestEntryPanel] LaunchAnleiBattle · 查 IBattleService 异常 · {curEx.GetType().Name} · {curEx.Message}");
            return;
        }
        if (SceneManager.Instance == null)
        {
            GameLog.E($"[TestEntryPanel] LaunchAnleiBattle · SceneManager.Instance null");
            return;
        }
        // The id is read straight from SceneManager.Instance, which was null-checked just above.
        int mapId = SceneManager.Instance.CurrentSceneId;
        // Zero or negative scene ids count as not being on a map. For example, CurrentSceneId=0
        // stops here with a toast and no battle.
        if (mapId <= 0)
        {
            GameLog.E($"[TestEntryPanel] LaunchAnleiBattle · 当前不在地图(CurrentSceneId={mapId}) · 不触发暗雷");
            ToastManager.Instance?.ShowToast("测试暗雷", "当前不在地图,无法触发暗雷战斗", 3f, 0.4f, true);
            return;
        }
        GameLog.D($"[TestEntryPanel] LaunchAnleiBattle · 测试暗雷 · 当前图 map={mapId}");
        UIManager.Instance?.GetWindowManager()?.CloseWindow(TestEntryPanel.WINDOW_ID);
        Lordemex.SharedLogic.BattleProcess.QA.PlaybackLog.Instance.Clear();
        try
        {
            SceneManager.Instance.EnterBattle();
            // The current map id is the only extra field in this context; origin and facing stay
            // zero like the other launches.
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>().StartBattle(new DORSAREN.Client.Services.BattleStartContext
            {
                MapId = mapId,
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0
            });
            GameLog.D($"[TestEntryPanel] LaunchAnleiBattle · svc.StartBattle 调用 · map={mapId}");
        }
        catch (Exception ex)
        {
            GameLog.E($"[TestEntryPanel] LaunchAnleiBattle · EnterBattle/StartBattle 异常 · {ex.GetType().Name} · {ex.Message}");
        }
    }

    /// <summary>
    /// Copies godot.log to the desktop under a timestamped name and reports the outcome in a toast;
    /// every exception becomes an error toast.
    /// </summary>
    private void ExportBattleLog()
    {
        try
        {
            string userDir = OS.GetUserDataDir();
            // The logs subfolder of the user data directory is tried first, then the directory
            // root. If neither file exists, the method stops with an error toast.
            string src = Path.Combine(userDir, "logs", "godot.log");
            if (!File.Exists(src))
                src = Path.Combine(userDir, "godot.log");
            if (!File.Exists(src))
            {
                GameLog.E($"[ExportBattleLog] godot.log 找不到 · 检查路径 userDir={userDir}");
                ToastManager.Instance?.ShowToast("导出失败", "#Rgodot.log 找不到#n\n路径: " + userDir, 5f, 0.4f, true);
                return;
            }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The timestamp has one-second resolution. Two exports within the same second give the
            // same name, and overwrite=true on the copy below replaces the earlier file.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string dst = Path.Combine(desktop, "mxy_battle_log_" + stamp + ".log");
            File.Copy(src, dst, true);
            GameLog.D($"[ExportBattleLog] OK · src={src} → dst={dst}");
            if (ClientErrorReporter.Instance != null)
            {
                // ReportManualAsync is not awaited, so the success toast appears at once and its
                // outcome is not observed here. The toast text depends only on whether
                // ClientErrorReporter.Instance exists.
                ClientErrorReporter.Instance.ReportManualAsync("F12_ExportBattleLog");
                ToastManager.Instance?.ShowToast("✅ 日志已导出+上报",
                    "桌面文件: mxy_battle_log_" + stamp + ".log\n同时已自动上报云服 · PM 可直接查", 5f, 0.4f, true);
            }
            else
            {
                ToastManager.Instance?.ShowToast("✅ 日志已导出到桌面",
                    "文件: mxy_battle_log_" + stamp + ".log\n发给开发即可定位 BUG", 5f, 0.4f, true);
            }
        }
        catch (Exception ex)
        {
            GameLog.E($"[ExportBattleLog] 导出异常 · {ex}");
            ToastManager.Instance?.ShowToast("导出失败", $"#R{ex.GetType().Name}: {ex.Message}#n", 5f, 0.4f, true);
        }
    }

    private void ToggleBattleTruthDump()
    {
        try
        {
            // This flips a static flag, so the change holds for every later battle until it is
            // toggled again, not just for this panel.
            Lordemex.SharedLogic.BattleProcess.Diagnostics.BattleDiagnosticFlags.AutoDumpEnabled =
                !Lordemex.SharedLogic.BattleProcess.Diagnostics.BattleDiagnosticFlags.AutoDumpEnabled;
            // The flag is read back after the write, so the log and toast show the value actually
            // stored.
            bool enabled = Lordemex.SharedLogic.BattleProcess.Diagnostics.BattleDiagnosticFlags.AutoDumpEnabled;
            GameLog.D($"[F12·DUMP 战斗真值 toggle] AutoDumpEnabled={enabled} · 文件位置 docs/qa/runtime_dump/");
            ToastManager.Instance?.ShowToast(
                enabled ? "✅ 战斗真值 dump 已启" : "⛔ 战斗真值 dump 已关",
                enabled
                    ? "进战斗后每 ATB tick / Ready / Reset / End 自动落盘\n文件: docs/qa/runtime_dump/\nAI 收 BUG 拉本文件当真值证据"
                    : "已关 · 再按可重启",
                5f, 0.4f, true);
        }
        catch (Exception ex)
        {
            GameLog.E($"[F12·DUMP 战斗真值 toggle·EXCEPTION] {ex}");
            ToastManager.Instance?.ShowToast("DUMP toggle 异常", $"#R{ex.GetType().Name}: {ex.Message}#n", 4f, 0.4f, true);
        }
    }

    /// <summary>
    /// Builds two checkbox grids, one for life skills and one for cultivation keys, each with
    /// select-all boxes, plus a status label, then starts an async fetch of the current account
    /// state.
    /// </summary>
    private void BuildRoleSkillUnlocksSection(VBoxContainer box)
    {
        // Both dictionaries are cleared first, so rebuilding the section drops references to
        // checkboxes from an earlier build.
        _roleLifeUnlockChecks.Clear();
        _roleCultUnlockChecks.Clear();

        MakeSectionTitle(box, "辅助技能解锁（13项 · 账号级 · 新号默认全锁）");
        var lifeBar = MakeHBox(6);
        CreateActionBtn(lifeBar, "BtnRoleUnlockRefresh", "刷新解锁态", GridBtnWidth, 28,
            () => { _ = RefreshRoleUnlocksAsync(); });
        _ckLifeUnlockAll = MakeRoleUnlockCheck("CkLifeUnlockAll", "辅助全选");
        _ckLifeUnlockAll.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Each select-all box sends its category string, "life" or "all" here and "cultivation"
        // below, to the server through OnRoleUnlockAllToggled.
        _ckLifeUnlockAll.SelectionChanged += selected => { OnRoleUnlockAllToggled("life", selected); };
        lifeBar.AddChild(_ckLifeUnlockAll);
        _ckAllSkillUnlock = MakeRoleUnlockCheck("CkAllSkillUnlock", "全部全选");
        _ckAllSkillUnlock.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _ckAllSkillUnlock.SelectionChanged += selected => { OnRoleUnlockAllToggled("all", selected); };
        lifeBar.AddChild(_ckAllSkillUnlock);
        box.AddChild(lifeBar);

        var lifeGrid = MakeGrid(3, 6, 4);
        lifeGrid.Name = "RoleLifeUnlockGrid";
        lifeGrid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        foreach (var skill in Lordemex.SharedLogic.AccountSkillUnlockHelper.AllLifeSkills)
        {
            var capturedSkill = skill;
            var check = MakeRoleUnlockCheck($"CkLife_{capturedSkill}", capturedSkill);
            check.SelectionChanged += selected => { OnRoleUnlockToggled("life", capturedSkill, selected); };
            lifeGrid.AddChild(check);
            // The dictionary key is the same string sent to the server, so ApplyRoleUnlocksToUi
            // can look it up in the unlocked list.
            _roleLifeUnlockChecks[capturedSkill] = check;
        }
        box.AddChild(lifeGrid);
        MakeDivider(box);

        MakeSectionTitle(box, "修炼与猎术解锁（9项 · 账号级 · 人物5项含猎术 + 宠修4项）");
        var cultBar = MakeHBox(6);
        _ckCultUnlockAll = MakeRoleUnlockCheck("CkCultUnlockAll", "修炼全选");
        _ckCultUnlockAll.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _ckCultUnlockAll.SelectionChanged += selected => { OnRoleUnlockAllToggled("cultivation", selected); };
        cultBar.AddChild(_ckCultUnlockAll);
        box.AddChild(cultBar);

        var cultGrid = MakeGrid(3, 6, 4);
        cultGrid.Name = "RoleCultUnlockGrid";
        cultGrid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        foreach (var cult in Lordemex.SharedLogic.AccountSkillUnlockHelper.AllCultivationKeys)
        {
            var capturedKey = cult;
            // The display name is only the caption; the raw key remains the dictionary key and the
            // request parameter.
            var display = Lordemex.SharedLogic.AccountSkillUnlockHelper.GetCultivationDisplayName(capturedKey);
            var check = MakeRoleUnlockCheck($"CkCult_{capturedKey}", display);
            check.SelectionChanged += selected => { OnRoleUnlockToggled("cultivation", capturedKey, selected); };
            cultGrid.AddChild(check);
            _roleCultUnlockChecks[capturedKey] = check;
        }
        box.AddChild(cultGrid);

        // The status label is created before the initial fetch, so the fetch result has somewhere
        // to appear.
        _roleUnlockStatus = MakeStatusLabel(box, "RoleUnlockStatus");
        _roleUnlockStatus.SetContent("正在拉取账号解锁状态...");
        MakeDivider(box);
        // 拉取账号当前解锁态（用当前登录账号）
        _ = RefreshRoleUnlocksAsync();
    }

    /// <summary>
    /// Every unlock checkbox starts unselected at GridBtnWidth by 24, until ApplyRoleUnlocksToUi
    /// sets its real state.
    /// </summary>
    private static OfficialSelectButton MakeRoleUnlockCheck(string name, string caption)
    {
        var cb = MakeCheckBox(name, caption, false);
        OfficialSkinPresets.ApplyBox(cb, 0f, 0f, GridBtnWidth, 24);
        cb.RefreshAll();
        return cb;
    }

    /// <summary>
    /// Fetches the target account's unlock state. On failure the checkboxes keep their current
    /// values and only the status text shows the server reason or a fallback.
    /// </summary>
    private async Task RefreshRoleUnlocksAsync()
    {
        var resp = await AccountSkillUnlockClient.GetAsync(TargetAccount());
        // The panel can be freed while awaiting, so it returns before touching any node.
        if (!GodotObject.IsInstanceValid(this)) return;
        if (resp != null && resp.Success)
            ApplyRoleUnlocksToUi(resp.UnlockedLifeSkills, resp.UnlockedCultivations, null);
        else if (_roleUnlockStatus != null && GodotObject.IsInstanceValid(_roleUnlockStatus))
            _roleUnlockStatus.SetContent(resp?.Reason ?? "拉取解锁状态失败");
    }

    /// <summary>
    /// The guard drops selection changes raised while ApplyRoleUnlocksToUi is writing, which would
    /// otherwise send a request per checkbox.
    /// </summary>
    private async void OnRoleUnlockAllToggled(string category, bool selected)
    {
        if (_syncingRoleUnlocks) return;
        await SetRoleUnlockAllAsync(category, selected);
    }

    /// <summary>
    /// The null key with the true flag asks the server to set the whole category at once. If the
    /// call fails, the full state is re-fetched, so the boxes fall back to what the server holds.
    /// </summary>
    private async Task SetRoleUnlockAllAsync(string category, bool unlocked)
    {
        var resp = await AccountSkillUnlockClient.SetAsync(category, null, true, unlocked, null, TargetAccount());
        if (!GodotObject.IsInstanceValid(this)) return;
        if (resp != null && resp.Success)
            ApplyRoleUnlocksToUi(resp.UnlockedLifeSkills, resp.UnlockedCultivations, resp.Reason);
        else
            await RefreshRoleUnlocksAsync();
    }

    /// <summary>
    /// This single-key variant passes false for the all flag; on failure the re-fetch reverts the
    /// box the user just clicked.
    /// </summary>
    private async void OnRoleUnlockToggled(string category, string key, bool selected)
    {
        if (_syncingRoleUnlocks) return;
        var resp = await AccountSkillUnlockClient.SetAsync(category, key, false, selected, null, TargetAccount());
        if (!GodotObject.IsInstanceValid(this)) return;
        if (resp != null && resp.Success)
            ApplyRoleUnlocksToUi(resp.UnlockedLifeSkills, resp.UnlockedCultivations, resp.Reason);
        else
            await RefreshRoleUnlocksAsync();
    }

    /// <summary>
    /// Writes the server's unlocked lists into every checkbox, derives the three select-all states,
    /// and updates the status text with an optional note.
    /// </summary>
    private void ApplyRoleUnlocksToUi(
        IReadOnlyCollection<string> unlockedLife,
        IReadOnlyCollection<string> unlockedCult,
        string? note)
    {
        // The flag is reset in finally, so an exception here cannot leave the toggle handlers
        // muted for good.
        _syncingRoleUnlocks = true;
        try
        {
            int lifeUnlockedCount = 0;
            foreach (var kv in _roleLifeUnlockChecks)
            {
                // Freed checkboxes are skipped and not counted, so they also lower the numerator
                // in the status text.
                if (!GodotObject.IsInstanceValid(kv.Value)) continue;
                bool unlocked = Lordemex.SharedLogic.AccountSkillUnlockHelper.IsUnlocked(unlockedLife, kv.Key);
                if (unlocked) lifeUnlockedCount++;
                kv.Value.IsSelected = unlocked;
            }
            int cultUnlockedCount = 0;
            foreach (var kv in _roleCultUnlockChecks)
            {
                if (!GodotObject.IsInstanceValid(kv.Value)) continue;
                bool unlocked = Lordemex.SharedLogic.AccountSkillUnlockHelper.IsUnlocked(unlockedCult, kv.Key);
                if (unlocked) cultUnlockedCount++;
                kv.Value.IsSelected = unlocked;
            }

            // The Count > 0 test stops an empty dictionary from reading as all-on: with no checks,
            // 0 == 0 would otherwise be true.
            bool allLifeOn = _roleLifeUnlockChecks.Count > 0 && lifeUnlockedCount == _roleLifeUnlockChecks.Count;
            bool allCultOn = _roleCultUnlockChecks.Count > 0 && cultUnlockedCount == _roleCultUnlockChecks.Count;
            if (_ckLifeUnlockAll != null && GodotObject.IsInstanceValid(_ckLifeUnlockAll))
                _ckLifeUnlockAll.IsSelected = allLifeOn;
            if (_ckCultUnlockAll != null && GodotObject.IsInstanceValid(_ckCultUnlockAll))
                _ckCultUnlockAll.IsSelected = allCultOn;
            // The combined box is selected only when both groups are fully unlocked; one full
            // group alone leaves it clear.
            if (_ckAllSkillUnlock != null && GodotObject.IsInstanceValid(_ckAllSkillUnlock))
                _ckAllSkillUnlock.IsSelected = allLifeOn && allCultOn;

            if (_roleUnlockStatus != null && GodotObject.IsInstanceValid(_roleUnlockStatus))
            {
                // Denominators come from the helper lists, not the dictionaries. For example, 4
                // unlocked out of 13 listed life skills shows 4/13.
                var status = $"已解锁：辅助 {lifeUnlockedCount}/{Lordemex.SharedLogic.AccountSkillUnlockHelper.AllLifeSkills.Count}" +
                             $" · 修炼 {cultUnlockedCount}/{Lordemex.SharedLogic.AccountSkillUnlockHelper.AllCultivationKeys.Count}";
                // A non-empty note from the server is appended in parentheses; the initial fetch
                // passes null, so it shows the counts alone.
                _roleUnlockStatus.SetContent(string.IsNullOrEmpty(note) ? status : $"{status}（{note}）");
            }
        }
        finally
        {
            _syncingRoleUnlocks = false;
        }
    }
}
