/*
 * Keeps the HUD sized to the window and drives battle, movie-theater and hotkey behaviour for
 * UIManager. ApplyUiScale sets the root content scale and derives the logical canvas GAME_W/GAME_H
 * from the physical window size. It then calls SyncGameViewport, RelayoutHud and RelayoutWindows
 * in that order, so each step works from the new canvas. NotifyBattleEntered and
 * NotifyBattleExited set _inBattleUiMode and the one-frame _battleExitedThisFrame flag that
 * IsInBattleForUi reads, and push battle mode into the HUD, bars, chat reservation and window
 * manager. Avatar tooltips are built from store values, with battle-only values taking over while
 * in battle.
 */
using Godot;
using System;
using System.Collections.Generic;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class UIManager : Node
{

    /// <summary>界面缩放：选档后设 <c>Root.ContentScaleFactor</c>，并按缩放重算逻辑画布 GAME_W/GAME_H。</summary>
    public void ApplyUiScale(int pct, bool persist = true)
    {
        // Only a persisted change is refused in battle; a call with persist=false still applies,
        // because the guard needs both conditions.
        if (persist && IsInBattle())
        {
            GameLog.D("[UiScale] 战斗中禁止切换界面缩放 · 忽略");
            return;
        }
        // 0 = 自动
        if (System.Array.IndexOf(UI_SCALE_PCTS, pct) < 0)
            pct = 0;

        // By now pct is either a value listed in UI_SCALE_PCTS or 0 (auto), because anything
        // unlisted was reset to 0 above; so _uiScalePercent and the saved preference never hold an
        // unlisted value.
        _uiScalePercent = pct;
        // Auto：按窗口物理高解析
        // Manual：滑块档 = percent/100 × OS 基础倍率
        float uiScale;
        // Auto mode uses the computed percent directly, while manual mode also multiplies by
        // _osDpiScale. Auto falls back to a height of 1080 when _baseWinH is not yet positive.
        // Example: manual pct 125 with _osDpiScale 1.5 gives a factor of 1.875, while
        // EffectiveUiScalePercent still reports 125.
        if (pct == 0)
        {
            int ap = ComputeAutoUiScalePercent(_baseWinH > 0 ? _baseWinH : 1080);
            EffectiveUiScalePercent = ap;
            uiScale = ap / 100f;
        }
        else
        {
            EffectiveUiScalePercent = pct;
            uiScale = pct / 100f * _osDpiScale;
        }

        // This must be set before SyncGameViewport, which reads the factor back from the root.
        base.GetTree().Root.ContentScaleFactor = uiScale;

        // 逻辑画布 = 物理窗口 ÷ 缩放（扣除聊天区宽度）
        GAME_W = Mathf.RoundToInt(_baseWinW / uiScale) - ResolutionPresets.ChatTotal;
        // GAME_W above is the window width divided by the factor, minus the chat column
        // ResolutionPresets.ChatTotal. Example: a 1920x1080 window at factor 1.5 gives GAME_H 720
        // and GAME_W 1280 minus ChatTotal.
        GAME_H = Mathf.RoundToInt(_baseWinH / uiScale);
        // The viewport is resized first; then the HUD and windows lay out against the
        // GAME_W/GAME_H just computed.
        SyncGameViewport();
        RelayoutHud();
        RelayoutWindows();
        // persist=false 时不覆盖用户偏好
        if (persist) ClientConfig.SetUiScalePercent(pct);
        GameLog.I($"[UiScale] apply pct={pct} effective={EffectiveUiScalePercent}% osScale={_osDpiScale:F2} factor={uiScale:F2} 窗口={_baseWinW}x{_baseWinH}(物理·含osScale) 逻辑画布 GAME_W={GAME_W} GAME_H={GAME_H} persist={persist}");
    }

    /// <summary>
    /// Offsets the current screen's origin by half the free space; e.g. a 2560x1440 screen at (0,0)
    /// with a 1920x1080 window gives position (320,180). Integer division rounds odd differences
    /// down.
    /// </summary>
    private void CenterWindowOnScreen()
    {
        int screen = DisplayServer.WindowGetCurrentScreen();
        Vector2I sp = DisplayServer.ScreenGetPosition(screen);
        Vector2I ss = DisplayServer.ScreenGetSize(screen);
        Vector2I ws = DisplayServer.WindowGetSize();
        Vector2I center = sp + (ss - ws) / 2;
        DisplayServer.WindowSetPosition(center);
        GameLog.I($"[Resolution] 窗口居中 screen={screen} 屏={ss.X}x{ss.Y} 窗={ws.X}x{ws.Y} → pos=({center.X},{center.Y})");
    }

    /// <summary>
    /// Positions HUD pieces relative to GAME_W. The bottom bar fills the last 384 logical pixels of
    /// the game canvas. The chat panel starts 10 pixels past the canvas and is 350 wide, inside the
    /// strip ApplyUiScale subtracted from GAME_W. Stat frames are rebuilt only once _hudInitialized
    /// is set.
    /// </summary>
    private void RelayoutHud()
    {
        if (b1QuestTracker != null) b1QuestTracker.RelayoutHudRightEdge();
        if (mailHudButton != null)
            mailHudButton.Position = new Vector2(WIN_TOP_MID + 58, 8);
        topRumorBanner?.RepositionForViewport();
        settlementNoticeBanner?.RepositionForViewport();
        if (a2BottomBar != null)
        {
            a2BottomBar.OffsetLeft = GAME_W - 384;
            a2BottomBar.OffsetRight = GAME_W;
        }
        a3SkillBar?.Relayout();
        if (a4ChatPanel != null)
        {
            a4ChatPanel.OffsetLeft = GAME_W + 10;
            a4ChatPanel.OffsetRight = GAME_W + 10 + 350;
        }
        _officialBattleStatusBar?.Relayout();
        // The chat reservation reads the battle status bar's height, so it runs after that bar's
        // Relayout.
        SyncChatStatusExclusiveHeight();
        if (_hudInitialized) BuildStatFrames();
        GameLog.D($"[Resolution] RelayoutHud done GAME_W={GAME_W} GAME_H={GAME_H}");
    }

    /// <summary>
    /// Asks every panel the window manager holds to relayout; null entries are skipped, and the
    /// method does nothing before windowManager exists.
    /// </summary>
    private void RelayoutWindows()
    {
        if (windowManager == null) return;
        foreach (var panel in windowManager.AllInstances)
            panel?.Relayout();
    }

    /// <summary>
    /// True while _inBattleUiMode is set, or while IsInBattle reports battle, except in the frame
    /// where NotifyBattleExited ran. In that frame the exit flag masks any battle state IsInBattle
    /// still reports.
    /// </summary>
    public bool IsInBattleForUi() => _inBattleUiMode || (!_battleExitedThisFrame && IsInBattle());

    /// NotifyBattleExited 置位后由 CallDeferred 在下一帧清除
    private void ClearBattleExitedThisFrame() => _battleExitedThisFrame = false;

    /// 按当前逻辑画布与 ContentScaleFactor 同步 MainScene 的 GameViewportContainer/GameViewport
    public void SyncGameViewport()
    {
        Window root = GetTree().Root;
        SubViewportContainer container = root.GetNodeOrNull<SubViewportContainer>("Main/GameViewportContainer");
        SubViewport vp = root.GetNodeOrNull<SubViewport>("Main/GameViewportContainer/GameViewport");
        // Falls back to 1 when the root factor is non-finite or at most 0.01, so the viewport is
        // never sized from a degenerate scale.
        float factor = root != null && float.IsFinite(root.ContentScaleFactor) && root.ContentScaleFactor > 0.01f
            ? root.ContentScaleFactor
            : 1f;
        ApplyGameViewportScale(container, vp, GAME_W, GAME_H, factor);
        GameLog.D($"[Resolution] SyncGameViewport → logical={GAME_W}x{GAME_H} scale={factor:F2} vpSize={vp?.Size} override={vp?.Size2DOverride} stretch={vp?.Size2DOverrideStretch} container={container != null} viewport={vp != null}");
    }

    /// <summary>SubViewport.Size = 逻辑画布 × scale，Size2DOverride 钉住逻辑尺寸；
    /// Container.Scale 把放大后的视口缩回逻辑尺寸展示。scale 为 1 时直接使用逻辑尺寸。</summary>
    public static void ApplyGameViewportScale(
        SubViewportContainer container,
        SubViewport viewport,
        int logicalW,
        int logicalH,
        float contentScaleFactor)
    {
        // Each logical dimension is clamped to at least 2, so a zero or negative canvas still
        // yields a usable viewport size.
        int w = Math.Max(2, logicalW);
        int h = Math.Max(2, logicalH);
        // Without a viewport, only the container is reset to an unscaled logical-size box.
        if (viewport == null)
        {
            if (container != null)
            {
                container.Scale = Vector2.One;
                container.Size = new Vector2(w, h);
            }
            return;
        }

        // Scaled path. For a 1280x720 logical canvas at factor 1.5, the viewport renders at
        // 1920x1080 and Size2DOverride keeps 2D layout at 1280x720. The 1920x1080 container is
        // scaled by 2/3 on both axes, so it occupies 1280x720 logical units, which the root factor
        // displays at 1920x1080 physical.
        if (float.IsFinite(contentScaleFactor) && contentScaleFactor > 0.01f &&
            !Mathf.IsEqualApprox(contentScaleFactor, 1f))
        {
            // vpSize = logical × scale · container.Scale 缩回 logical
            int vpW = Math.Max(2, Mathf.RoundToInt(w * contentScaleFactor));
            int vpH = Math.Max(2, Mathf.RoundToInt(h * contentScaleFactor));
            viewport.Size = new Vector2I(vpW, vpH);
            viewport.Size2DOverride = new Vector2I(w, h);
            viewport.Size2DOverrideStretch = true;
            if (container != null)
            {
                // Stretch is turned off so the container does not resize the viewport to its own
                // size and override the explicit Size set above.
                container.Stretch = false;
                container.Size = new Vector2(vpW, vpH);
                container.Scale = new Vector2((float)w / vpW, (float)h / vpH);
            }
        }
        else
        {
            // The unscaled path clears the override with Vector2I.Zero and resets the container
            // scale, so nothing from an earlier scaled state remains.
            viewport.Size = new Vector2I(w, h);
            viewport.Size2DOverride = Vector2I.Zero;
            viewport.Size2DOverrideStretch = false;
            if (container != null)
            {
                container.Scale = Vector2.One;
                container.Size = new Vector2(w, h);
            }
        }
    }

    public bool IsWindowVisible(int windowId) => windowManager.IsWindowVisible(windowId);

    /// 隐藏/显示全部 HUD
    public void ToggleGlobalUIHide()
    {
        // Flips the hide flag and shows or hides the whole HUD layer to match. In movie-theater
        // mode a toggle changes globalUIHidden, but leaving the mode overwrites it from
        // _preMovieGlobalUiHidden.
        globalUIHidden = !globalUIHidden;
        hudLayer?.SetGlobalVisible(!globalUIHidden);
    }

    /// 放映模式：隐藏 HUD，退出时恢复 HUD 各子控件原来的可见性
    public void SetMovieTheaterMode(bool active)
    {
        // A repeated call with the same state is ignored, so entering twice cannot overwrite the
        // snapshot with the already-hidden visibilities.
        if (_movieTheaterModeActive == active)
            return;

        if (active)
        {
            // Snapshots the prior hide flag and the Visible state of each direct Control child of
            // hudLayer; non-Control children are not recorded.
            _preMovieGlobalUiHidden = globalUIHidden;
            _preMovieHudChildVisibilities.Clear();
            if (hudLayer != null && GodotObject.IsInstanceValid(hudLayer))
            {
                foreach (Node child in hudLayer.GetChildren())
                {
                    if (child is not Control c)
                        continue;
                    _preMovieHudChildVisibilities[c] = c.Visible;
                }
            }
            _movieTheaterModeActive = true;
            globalUIHidden = true;
            hudLayer?.SetGlobalVisible(false);
            return;
        }

        _movieTheaterModeActive = false;
        // Leaving restores the hide flag saved on entry, not the state before any toggles made
        // during the mode.
        globalUIHidden = _preMovieGlobalUiHidden;
        if (hudLayer != null && GodotObject.IsInstanceValid(hudLayer))
        {
            hudLayer.SetGlobalVisible(!globalUIHidden);
            // Child visibilities are restored only if the HUD was visible before the mode;
            // otherwise the layer stays hidden and the snapshot is simply dropped.
            if (!globalUIHidden)
            {
                foreach (var kv in _preMovieHudChildVisibilities)
                {
                    // Controls freed during the mode are skipped.
                    if (kv.Key is Control c && GodotObject.IsInstanceValid(c))
                        c.Visible = kv.Value;
                }
            }
        }

        // The snapshot is cleared on every exit, so no references to controls are kept afterwards.
        _preMovieHudChildVisibilities.Clear();
    }

    // 头像点击：
    //   大地图队长 → 左键人物面板 / 右键召唤兽面板（可操作）
    //   战斗中或队员 → 左键人物属性面板只读 / 右键召唤兽面板只读
    private void HandleAvatarClick(int charIdx, bool rightClick)
    {
        // A missing store or an out-of-range index is logged and ignored.
        var members = ClientStore.Instance?.Characters;
        if (members == null || charIdx < 0 || charIdx >= members.Count)
        {
            GameLog.D($"[UIManager·头像] charIdx={charIdx} 无该角色(队伍 {members?.Count ?? 0} 人)· 忽略");
            return;
        }

        bool inBattle = IsInBattle();
        // Only index 0 outside battle toggles the full panels. Every other case opens a read-only
        // view: the pet panel by character Id, the status panel by index.
        if (charIdx == 0 && !inBattle)
        {
            GameLog.D($"[UIManager·头像] 大地图队长 {(rightClick ? "右击→召唤兽面板(可操作)" : "左击→人物面板(可操作)")}");
            // 16 = 召唤兽面板 · 5 = 人物面板
            windowManager.ToggleWindow(rightClick ? 16 : 5);
            return;
        }
        if (rightClick)
        {
            GameLog.D($"[UIManager·头像] 右击 charIdx={charIdx}({members[charIdx].Name}) inBattle={inBattle} → 召唤兽面板只读列表(charId={members[charIdx].Id})");
            windowManager.GetOrCreatePanel<PetPanel>(PetPanel.WINDOW_ID)?
                .OpenForCharacterBattleView(members[charIdx].Id);
        }
        else
        {
            GameLog.D($"[UIManager·头像] 左击 charIdx={charIdx}({members[charIdx].Name}) inBattle={inBattle} → 人物属性面板只读");
            windowManager.GetOrCreatePanel<CharacterStatusPanel>(CharacterStatusPanel.WINDOW_ID)?
                .OpenForBattleView(charIdx);
        }
    }

    /// 自动喝药回显：更新出战召唤兽的 HP/MP，并刷新 PetInfoPanel
    public void ApplyPetHeal(System.Collections.Generic.List<Lordemex.SharedLogic.Network.Dto.Game.AutoHealPetDto> pets)
    {
        // A null or empty list does nothing.
        if (pets == null || pets.Count == 0) return;
        // 更新 _activePets 字典
        foreach (var p in pets)
        {
            // Each heal entry scans all _activePets values and updates in place every pet whose Id
            // matches.
            foreach (var kv in _activePets)
            {
                if (kv.Value.Id == p.PetId)
                {
                    kv.Value.CurrentHp = p.Hp;
                    kv.Value.CurrentMp = p.Mp;
                    GameLog.D($"[UIManager·宠喝药] pet={kv.Value.Name}({p.PetId}) hp={p.Hp}/{p.MaxHp} mp={p.Mp}/{p.MaxMp}");
                }
            }
        }
        // 同步 PetInfoPanel（当前出战召唤兽）
        if (_activePet != null)
        {
            // Bars are refreshed only for the current _activePet, using that entry's own
            // MaxHp/MaxMp; pets without an entry leave the panel untouched.
            var petPanel = ((Godot.Node)hudLayer)?.GetNodeOrNull<StatInfoPanel>("PetInfoPanel");
            if (petPanel != null)
            {
                var updated = pets.Find(x => x.PetId == _activePet.Id);
                if (updated != null)
                {
                    petPanel.UpdateBarLive("气血", updated.Hp, updated.MaxHp);
                    petPanel.UpdateBarLive("魔法", updated.Mp, updated.MaxMp);
                }
            }
        }
    }

    /// 把战斗单位交给 OfficialBattleStatusBar 高亮/跟随
    public void ShowBattleUnitInfo(BattleUnitEntity unit)
    {
        _officialBattleStatusBar?.HighlightOrFollowUnit(unit);
    }

    /// <summary>开发期测试导航 · 取 OfficialBattleStatusBar 实例</summary>
    public Lordemex.Client.Battle.UI.OfficialBattleStatusBar DevGetOfficialBattleStatusBar()
    {
        return _officialBattleStatusBar;
    }

    /// <summary>开发期测试导航 · 取 BattleExitHudButton 实例</summary>
    public BattleExitHudButton DevGetBattleExitHudButton()
    {
        return battleExitHudButton;
    }

    /// 返回登录页：清空客户端数据、断开连接、卸载 HUD 并切换到登录场景
    public void ReturnToLogin(string reason = "return_to_login")
    {
        // Clears the store, disconnects, tears down the HUD, then changes scene; QuitGame follows
        // the same order without the HUD teardown.
        GameLog.I($"[UIManager] ReturnToLogin · reason={reason}");
        ClientStore.Instance?.Clear();
        NetworkAutoload.Instance?.Disconnect(1000, reason);
        TeardownHUD();
        GetTree().ChangeSceneToFile("res://client/scenes/ui/login/LoginScene.tscn");
    }

    /// 退出游戏：清空客户端数据、断开连接后退出进程
    public void QuitGame(string reason = "user_quit")
    {
        GameLog.I($"[UIManager] QuitGame · reason={reason}");
        ClientStore.Instance?.Clear();
        NetworkAutoload.Instance?.Disconnect(1000, reason);
        // Exits the process with status 0 after the store is cleared and the disconnect is
        // requested.
        GetTree().Quit(0);
    }

    /// 战斗状态条可见时，聊天框底部为其预留高度
    private void SyncChatStatusExclusiveHeight()
    {
        // Does nothing if the chat panel is missing or already freed.
        if (a4ChatPanel == null || !GodotObject.IsInstanceValid(a4ChatPanel))
            return;
        float reserve = 0f;
        // Space is reserved only in battle and only while the status bar is visible; otherwise 0
        // releases any earlier reservation.
        if (_inBattleUiMode || IsInBattle())
        {
            if (_officialBattleStatusBar != null
                && GodotObject.IsInstanceValid(_officialBattleStatusBar)
                && _officialBattleStatusBar.Visible)
                reserve = _officialBattleStatusBar.CurrentExclusiveChatHeight;
        }
        a4ChatPanel.SetBottomReservedHeight(reserve);
    }

    public void NotifyBattleEntered()
    {
        // Clearing the exit flag makes IsInBattleForUi report true at once, even if the deferred
        // clear from a just-finished battle has not run yet.
        _battleExitedThisFrame = false;
        _inBattleUiMode = true;
        // Battle mode reaches the HUD directly when hudLayer exists; otherwise it is announced
        // through UIEventBus. Only one of the two paths runs.
        if (hudLayer != null)
            hudLayer.SetBattleMode(true);
        else
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleEntered);
        a2BottomBar?.SetBattleMode(true);
        mailHudButton?.SetBattleMode(true);
        if (_officialBattleStatusBar != null)
        {
            _officialBattleStatusBar.Visible = true;
            _officialBattleStatusBar.NotifyEnteredBattle();
        }
        // 进入战斗时收起结算公告条
        settlementNoticeBanner?.DismissAndFlushTimeout();
        windowManager?.SetBattleMode(true);
        // Runs after the status bar is made visible, so the chat reservation picks up the bar's
        // height.
        SyncChatStatusExclusiveHeight();
    }

    public void NotifyBattleExited()
    {
        // The exit-confirm modal is closed before any battle flags change.
        CloseBattleExitConfirmModal();
        _inBattleUiMode = false;
        // This flag is cleared by a deferred call, so it lasts through the rest of the current
        // frame and hides a lingering IsInBattle from IsInBattleForUi.
        _battleExitedThisFrame = true;
        // 下一帧自动清除退出标记
        CallDeferred(MethodName.ClearBattleExitedThisFrame);
        if (hudLayer != null)
            hudLayer.SetBattleMode(false);
        else
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleExited);
        a2BottomBar?.SetBattleMode(false);
        mailHudButton?.SetBattleMode(false);
        // 退出战斗时隐藏 OfficialBattleStatusBar
        _officialBattleStatusBar?.NotifyExitedBattle();
        // Runs after the status bar is told to exit, so the reservation is recomputed from the
        // bar's new visibility.
        SyncChatStatusExclusiveHeight();
        windowManager?.SetBattleMode(false);
        // Dropping the battle HP, rage and pet maps makes BuildStatFrames and the tooltips fall
        // back to store values.
        _battleMemberHp.Clear();
        _battleMemberRage.Clear();
        _battlePetHp.Clear();
        // 战斗数据清空后重建 A1/PetInfoPanel
        BuildStatFrames();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh key presses are handled; releases and auto-repeat echoes are ignored.
        if (e is not InputEventKey key || !key.Pressed || key.Echo)
            return;

        // Esc：战斗中交给战斗退出处理，否则逐层关闭大地图窗口
        if (key.Keycode == Key.Escape || key.PhysicalKeycode == Key.Escape)
        {
            // Escape is checked before the movie-theater block, so it still works in that mode. In
            // battle the key is consumed only when TryHandleBattleEscape returns non-null, and
            // overworld window closing never runs.
            if (IsInBattle() || IsInBattleForUi())
            {
                if (TryHandleBattleEscape() != null) GetViewport()?.SetInputAsHandled();
                return;
            }
            if (TryHandleOverworldEscape())
                GetViewport()?.SetInputAsHandled();
            return;
        }

        // 放映模式下吞掉其余按键
        if (_movieTheaterModeActive || (SceneManager.Instance?.IsInMovieTheaterInputBlocked ?? false))
        {
            // In movie-theater mode, or while SceneManager blocks input, every other key is
            // consumed before the function-key checks.
            GetViewport()?.SetInputAsHandled();
            return;
        }

        // F2 测试入口面板（仅管理员）
        if (key.PhysicalKeycode == Key.F2)
        {
            // F2 is ignored in battle and for accounts where IsAdmin is not true.
            if (IsInBattle()) return;
            if (ClientStore.Instance?.IsAdmin != true)
            {
                GameLog.D("[UIManager] F2 测试面板 · 当前账号非管理员 · 忽略(沿 PM 2026-05-23 测试功能仅 admin)");
                return;
            }
            GameLog.D("[Hotkey] F2 → ToggleWindow(TestEntryPanel) · 管理员 · 沿 F12 等效");
            windowManager.ToggleWindow(29);
            return;
        }
        // F3：管理员（未按 Shift）开导演面板，否则开留言板；战斗中不响应
        if (key.PhysicalKeycode == Key.F3)
        {
            if (IsInBattle()) return;
            // Holding Shift sends an admin to the same panel a non-admin gets.
            if (ClientStore.Instance?.IsAdmin == true && !key.ShiftPressed)
            {
                GameLog.D("[Hotkey] F3 → ToggleWindow(DirectorStagePanel) · 管理员");
                windowManager.ToggleWindow(69);
                return;
            }
            GameLog.D("[Hotkey] F3 → ToggleWindow(MessageBoardPanel)");
            windowManager.ToggleWindow(33);
            return;
        }
        // F4-F7 仅调试版可用，战斗中不响应
        if (key.PhysicalKeycode == Key.F4 && OS.IsDebugBuild())
        {
            if (IsInBattle()) return;
            GameLog.D("[Hotkey] F4 → ToggleWindow(ShopPanel)");
            windowManager.ToggleWindow(19);
            return;
        }
        if (key.PhysicalKeycode == Key.F5 && OS.IsDebugBuild())
        {
            if (IsInBattle()) return;
            GameLog.D("[Hotkey] F5 → ToggleWindow(OfficialForgePanel)");
            windowManager.ToggleWindow(20);
            return;
        }
        if (key.PhysicalKeycode == Key.F6 && OS.IsDebugBuild())
        {
            if (IsInBattle()) return;
            GameLog.D("[Hotkey] F6 → ToggleWindow(BountyPanel)");
            windowManager.ToggleWindow(21);
            return;
        }
        if (key.PhysicalKeycode == Key.F7 && OS.IsDebugBuild())
        {
            if (IsInBattle()) return;
            GameLog.D("[Hotkey] F7 → ToggleWindow(AchievementPanel)");
            windowManager.ToggleWindow(22);
            return;
        }
    }
    private System.ValueTuple<string[], Color[]> BuildMemberCharTip(CharacterDto c)
    {
        // Values default to 0 when the character or its Derived stats are missing. The HP cap
        // falls back to max HP when HpCap is not positive, and max rage defaults to 150.
        int cur = c?.Derived?.CurrentHp ?? 0, max = c?.Derived?.MaxHp ?? 0;
        int hpCap = c?.Derived?.HpCap > 0 ? c.Derived.HpCap : max;
        int mp = c?.Derived?.CurrentMp ?? 0, mpMax = c?.Derived?.MaxMp ?? 0;
        // In battle, the per-character battle maps replace HP/MP and rage, keyed by character Id.
        if (c != null && IsInBattle() && _battleMemberHp.TryGetValue(c.Id, out var bh))
        {
            cur = bh.CurHp; max = bh.MaxHp;
            mp = bh.CurMp; mpMax = bh.MaxMp;
        }
        int rage = c?.Derived?.CurrentRage ?? 0, rageMax = c?.Derived?.MaxRage ?? 150;
        if (c != null && IsInBattle() && _battleMemberRage.TryGetValue(c.Id, out var br))
        { rage = br.CurRage; rageMax = br.MaxRage; }
        long exp = c?.Exp ?? 0L, lvUpExp = c?.LevelUpExp ?? 0L;
        // Uses long arithmetic and truncates; e.g. exp 450 of 1200 gives 37. A non-positive
        // LevelUpExp gives 0.
        int expPct = lvUpExp > 0 ? (int)(exp * 100L / lvUpExp) : 0;
        string expText = expPct > WIN_TOP_MID ? ">100%" : $"{expPct}%";
        // Five lines, all in TEXT_PRIMARY; the HP line shows current, cap and max.
        var ln = new[] { c?.Name ?? "", $"气血  {cur} / {hpCap} / {max}", $"魔法  {mp} / {mpMax}", $"愤怒  {rage} / {rageMax}", "经验  " + expText };
        var col = new Color[ln.Length];
        for (int i = 0; i < col.Length; i++)
            col[i] = ClassicColorRules.TEXT_PRIMARY;
        return (ln, col);
    }

    private (string[] lines, Color[] colors) BuildMemberPetTip(CharacterDto c)
    {
        var lines = new List<string>();
        // The pet is looked up by the character's Id; if there is none, the tip is a single line
        // saying no pet is deployed.
        PetListItemDto pet = c != null && _activePets.TryGetValue(c.Id, out var p) ? p : null;
        if (pet != null)
        {
            int expPct = pet.MaxExp > 0 ? (int)(pet.CurrentExp * 100L / pet.MaxExp) : 0;
            string expText = expPct > WIN_TOP_MID ? ">100%" : $"{expPct}%";
            int curHp = pet.CurrentHp, maxHp = pet.MaxHp, curMp = pet.CurrentMp, maxMp = pet.MaxMp;
            // The battle override for pets is keyed by the pet's own Id, not the character's.
            if (IsInBattle() && _battlePetHp.TryGetValue(pet.Id, out var bph))
            { curHp = bph.CurHp; maxHp = bph.MaxHp; curMp = bph.CurMp; maxMp = bph.MaxMp; }
            lines.Add($"{pet.Name}  Lv.{pet.Level}");
            lines.Add($"气血  {curHp} / {maxHp}");
            lines.Add($"魔法  {curMp} / {maxMp}");
            lines.Add($"经验  {expText}");
        }
        else
        {
            lines.Add("无出战召唤兽");
        }
        var col = new Color[lines.Count];
        for (int i = 0; i < col.Length; i++)
            col[i] = ClassicColorRules.TEXT_PRIMARY;
        return (lines.ToArray(), col);
    }

    private void ShowMemberTip(Control ctrl, int charIdx, bool isPet)
    {
        var members = ClientStore.Instance?.Characters;
        if (members == null || charIdx < 0 || charIdx >= members.Count) return;
        // Remembers the hovered control, index and kind for RefreshBattleHudTooltips. Resetting
        // _lastBattleTipSig lets the next battle refresh redraw once battle values exist.
        _hoverMemberCtrl = ctrl;
        _hoverMemberIdx = charIdx;
        _hoverMemberIsPet = isPet;
        _lastBattleTipSig = "";
        var (lines, colors) = isPet ? BuildMemberPetTip(members[charIdx]) : BuildMemberCharTip(members[charIdx]);
        var rect = new Rect2(ctrl.GlobalPosition, ctrl.Size);
        TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(lines, colors), rect);
    }

    private void OnMemberAvatarExit()
    {
        // Clearing the control stops RefreshBattleHudTooltips from rebuilding this tip; the pet
        // flag is left as it was.
        _hoverMemberCtrl = null;
        _hoverMemberIdx = -1;
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// 战斗中 HUD 头像 tip 刷新：悬停中的头像在战斗数值变化时重建 tip，
    /// 并刷新 A1/PetInfoPanel 悬停中的 tip。
    /// </summary>
    public void RefreshBattleHudTooltips()
    {
        // Outside battle nothing is refreshed, including the A1 and PetInfoPanel tips handled at
        // the end.
        if (!IsInBattle()) return;
        if (_hoverMemberCtrl != null && GodotObject.IsInstanceValid(_hoverMemberCtrl))
        {
            var members = ClientStore.Instance?.Characters;
            if (members != null && _hoverMemberIdx >= 0 && _hoverMemberIdx < members.Count)
            {
                var c = members[_hoverMemberIdx];
                // The signature packs the hovered unit's battle values, e.g. "c120/40/r30" or
                // "p300/80". The tip is rebuilt only when it changes, and with no battle entry it
                // stays empty, so nothing is redrawn.
                var sig = "";
                if (_hoverMemberIsPet)
                {
                    if (_activePets.TryGetValue(c.Id, out var p) && p != null && _battlePetHp.TryGetValue(p.Id, out var bph))
                        sig = $"p{bph.CurHp}/{bph.CurMp}";
                }
                else
                {
                    if (_battleMemberHp.TryGetValue(c.Id, out var bh))
                    {
                        sig = $"c{bh.CurHp}/{bh.CurMp}";
                        if (_battleMemberRage.TryGetValue(c.Id, out var br))
                            sig += $"/r{br.CurRage}";
                    }
                }
                if (sig != _lastBattleTipSig)
                {
                    _lastBattleTipSig = sig;
                    var (lines, colors) = _hoverMemberIsPet ? BuildMemberPetTip(c) : BuildMemberCharTip(c);
                    var rect = new Rect2(_hoverMemberCtrl.GlobalPosition, _hoverMemberCtrl.Size);
                    TooltipManager.Instance?.Show(ItemTooltipFactory.Stats(lines, colors), rect);
                }
            }
        }
        (((Godot.Node)hudLayer)?.GetNodeOrNull("A1CharacterFrame") as StatInfoPanel)?.RefreshTipIfHoveredAndChanged();
        (((Godot.Node)hudLayer)?.GetNodeOrNull("PetInfoPanel") as StatInfoPanel)?.RefreshTipIfHoveredAndChanged();
    }
}
