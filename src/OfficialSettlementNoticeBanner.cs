/*
 * Shows a clickable banner near the top of the screen for a finished battle's settlement summary,
 * holds it for a few seconds, fades it out and then reports a timeout. A click reports the summary
 * through a separate callback instead. ShowSettlementNotice stores the summary and callbacks and
 * turns on per-frame processing. _Process drives AdvanceTimer through hold, fade-out and
 * dismissal, and pauses while a fullscreen panel covers the screen. Both callbacks run only after
 * all state is cleared, so a callback can show the next notice. Static helpers let callers decide
 * when to open the full panel directly instead of showing the banner.
 */
using System;
using System.Globalization;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 游戏内战斗结束常驻通知条（原型 UIKIT-Root-OfficialSettlementNotice）。
/// 自身不拦截输入，Show 时显示 banner。
/// </summary>
public partial class OfficialSettlementNoticeBanner : Control
{
    /// <summary>
    /// Default hold time before fading; ShowSettlementNotice clamps any requested duration to 3–5
    /// seconds.
    /// </summary>
    public const float AutoDismissSec = 4f;
    private const float FadeInSec = 0.18f;
    /// <summary>
    /// The fade-in runs on a Tween, but the fade-out is stepped by hand in AdvanceTimer so it can
    /// pause and resume with the timer.
    /// </summary>
    private const float FadeOutSec = 0.28f;
    /// <summary>
    /// These codes are matched exactly against summary.BattleType in IsDungeonOrStoryBattle.
    /// </summary>
    public const int BattleCategoryDungeon = 3;
    public const int BattleCategoryStory = 4;
    public const int BattleTypeWuShenTan = 110100;
    public const int BattleTypeWuShenTanStatue = 110200;

    /// <summary>
    /// Created once in BuildBanner; every later use re-checks that the instance is still valid.
    /// </summary>
    private OfficialNineSlice _shell;
    private OfficialRichText _label;
    private Tween _fadeInTween;

    /// <summary>
    /// The summary and both callbacks are assigned together in ShowSettlementNotice and nulled
    /// together in ClearWithoutCallback.
    /// </summary>
    private BattleSettlementSummaryDto _activeSummary;
    private Action<BattleSettlementSummaryDto> _onClicked;
    private Action<BattleSettlementSummaryDto> _onTimeout;

    /// <summary>
    /// _showing stays true from Show until a click, timeout or clear; while paused the shell is
    /// hidden and the hold time is frozen; _fadingOut means the hold has run out and alpha is
    /// falling.
    /// </summary>
    private bool _showing;
    private bool _pausedByFullscreenCover;
    private bool _fadingOut;
    private float _remainingHoldSec;
    private float _fadeOutElapsed;

    // ---------------- 公开只读属性 ----------------

    public bool IsShowing => _showing;
    /// <summary>顶层全屏面板覆盖时暂停计时（保留剩余时长）。</summary>
    public bool IsDeferredOrPaused => _showing && _pausedByFullscreenCover;
    public float RemainingHoldSeconds => _remainingHoldSec;
    public BattleSettlementSummaryDto ActiveSummary => _activeSummary;
    public OfficialNineSlice ShellControl => _shell;
    /// <summary>
    /// A blank battleId always gives false, even if the active summary's id is also blank.
    /// </summary>
    public bool IsHandlingBattle(string battleId)
    {
        return _showing
            && _activeSummary != null
            && !string.IsNullOrWhiteSpace(battleId)
            && string.Equals(_activeSummary.BattleId, battleId, StringComparison.Ordinal);
    }
    /// <summary>
    /// When set, this replaces the built-in cover detection in IsCoveredByFullscreen.
    /// </summary>
    public Func<bool> FullscreenCoverCheck { get; set; }

    // ---------------- 静态分类 API ----------------

    /// <summary>副本 / 武神坛 / 剧情 / 失败 / needsRevivePrompt 直接打开战况面板。</summary>
    public static bool ShouldDirectOpenPanel(BattleSettlementSummaryDto summary)
    {
        // Returns false for a victory with no revive prompt, a settlement status other than 2 and
        // a battle type that is not exempt; only those summaries go to the banner.
        if (summary == null) return false;
        if (summary.NeedsRevivePrompt) return true;
        if (summary.SettlementStatus == 2) return true;
        if (!summary.IsVictory) return true;
        if (IsDungeonOrStoryBattle(summary)) return true;
        return false;
    }

    /// <summary>副本 / 剧情通过 BattleType（或 ExemptReason）显式豁免，避免 UI 误判。</summary>
    public static bool IsDungeonOrStoryBattle(BattleSettlementSummaryDto summary)
    {
        if (summary == null) return false;
        if (summary.BattleType == BattleCategoryDungeon) return true;
        if (summary.BattleType == BattleCategoryStory)   return true;
        if (summary.BattleType == BattleTypeWuShenTan) return true;
        if (summary.BattleType == BattleTypeWuShenTanStatue) return true;
        // Chinese keywords are matched case-sensitively and English ones case-insensitively, so a
        // reason of "Story chapter" is exempt.
        if (!string.IsNullOrWhiteSpace(summary.ExemptReason))
        {
            string reason = summary.ExemptReason;
            if (reason.Contains("副本", StringComparison.Ordinal) ||
                reason.Contains("剧情", StringComparison.Ordinal) ||
                reason.Contains("武神坛", StringComparison.Ordinal) ||
                reason.Contains("dungeon", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("story", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>胜利 banner 原型文案拼接（不包含 emoji / 开发者中文标题）。</summary>
    public static string BuildVictoryBannerMarkup(BattleSettlementSummaryDto summary)
    {
        // Zero or empty values are left out. For example, TotalExp 12345 with no silver, loot or
        // pets gives the title, "  经验 +12,345" using invariant N0 grouping, then the click hint.
        System.Text.StringBuilder sb = new System.Text.StringBuilder(96);
        sb.Append(OfficialSkinPresets.WrapColor(0xFFD966, "战斗胜利", "#D"));
        if (summary.TotalExp > 0)
        {
            sb.Append($"  经验 +{summary.TotalExp.ToString("N0", CultureInfo.InvariantCulture)}");
        }
        if (summary.TotalSilver > 0)
        {
            sb.Append($"  银两 +{OfficialSkinPresets.FormatXyqCurrency(summary.TotalSilver, true, true, false)}");
        }
        if (summary.LootItems != null && summary.LootItems.Count > 0)
        {
            sb.Append($"  掉落 {summary.LootItems.Count} 件");
        }
        if (summary.CapturedPets != null && summary.CapturedPets.Count > 0)
        {
            sb.Append($"  捕获 {summary.CapturedPets.Count} 只");
        }
        sb.Append("  ");
        sb.Append(OfficialSkinPresets.WrapColor(0x6DF33A, "[点击查看战报]", "#D"));
        return sb.ToString();
    }

    // ---------------- 生命周期 ----------------

    public override void _Ready()
    {
        // The root spans the whole viewport but ignores the mouse, so only the shell catches
        // clicks and the rest of the screen stays usable.
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = 0f;
        AnchorTop = 0f;
        AnchorRight = 1f;
        AnchorBottom = 1f;
        SetMeta("world_input_surface", true);
        SetMeta("show_in_battle", false);
        // Processing stays off until a notice is shown, so an idle banner costs nothing per frame.
        SetProcess(false);
        BuildBanner();
    }

    public override void _Process(double delta)
    {
        AdvanceTimer((float)delta);
    }

    public override void _ExitTree()
    {
        // A live fade-in tween would otherwise keep animating a shell that is leaving the tree.
        KillFadeInTween();
        SetProcess(false);
        base._ExitTree();
    }

    public void RepositionForViewport()
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell)) return;
        // The banner is centered horizontally. If GAME_W were 1280, the width would clamp to 620
        // and left would be round(330) = 330.
        float width = ResolveBannerWidth();
        float height = 32f;
        float left = Mathf.Round((UIManager.GAME_W - width) * 0.5f);
        // 顶栏安全带（44 px）下沿之下，整像素避免伪模糊。
        float top = 44f;
        OfficialSkinPresets.ApplyBox(_shell, left, top, width, height);
        if (_label != null && GodotObject.IsInstanceValid(_label))
        {
            float innerPad = 24f;
            // The label is inset 24 px on each side but never narrower than 120 px, and is re-laid
            // out for the new size.
            OfficialSkinPresets.ApplyBox(_label, innerPad, 0f, MathF.Max(120f, width - innerPad * 2f), height);
            _label.BoundHeight = height;
            _label.RefreshText();
        }
    }

    public void ShowSettlementNotice(
        BattleSettlementSummaryDto summary,
        Action<BattleSettlementSummaryDto> onClicked,
        Action<BattleSettlementSummaryDto> onTimeout,
        float? durationSec = null)
    {
        if (summary == null) return;
        // A notice for a different battle first sends the old one through its timeout callback. A
        // repeat of the same battle id just refreshes the text and replaces the callbacks.
        if (_showing && _activeSummary != null && !string.Equals(_activeSummary.BattleId, summary.BattleId, StringComparison.Ordinal))
        {
            // 上一场尚未消费完毕 → 强制推送超时通知，让两场都有据可查。
            DismissAndFlushTimeout();
        }

        _activeSummary = summary;
        _onClicked = onClicked;
        _onTimeout = onTimeout;
        // State is recorded before the shell check, so without a shell the notice counts as
        // showing but processing is never turned on.
        _showing = true;

        if (_shell == null || !GodotObject.IsInstanceValid(_shell)) return;
        RepositionForViewport();
        if (_label != null && GodotObject.IsInstanceValid(_label))
        {
            _label.SetContent(BuildVictoryBannerMarkup(summary));
        }

        // A request of 10 becomes 5, 1 becomes 3, and null uses the 4-second default.
        float duration = Math.Clamp(durationSec ?? AutoDismissSec, 3.0f, 5.0f);
        _remainingHoldSec = duration;
        _fadingOut = false;
        _fadeOutElapsed = 0f;

        KillFadeInTween();
        // A notice that starts under a fullscreen panel stays hidden and paused; AdvanceTimer
        // fades it in once the cover goes away.
        bool covered = IsCoveredByFullscreen();
        _pausedByFullscreenCover = covered;
        if (covered)
        {
            _shell.Visible = false;
        }
        else
        {
            ShowShellWithFadeIn();
        }

        SetProcess(true);
    }

    /// <summary>外部要求把当前条目走超时通知；用于防止未读回响丢失。</summary>
    public void DismissAndFlushTimeout()
    {
        // Does nothing when no notice is active, so it is safe to call before showing a new one.
        if (!_showing) return;
        HandleAutoDismissTimeout();
    }

    /// <summary>不触发回调地清空当前展示状态（如连接断开 / 玩家退出登录）。</summary>
    public void ClearWithoutCallback()
    {
        KillFadeInTween();
        SetProcess(false);

        // Clears every flag, the timers and the callbacks, so a later Show starts fresh.
        _showing = false;
        _pausedByFullscreenCover = false;
        _fadingOut = false;
        _remainingHoldSec = 0f;
        _fadeOutElapsed = 0f;
        _activeSummary = null;
        _onClicked = null;
        _onTimeout = null;

        if (_shell != null && GodotObject.IsInstanceValid(_shell))
        {
            _shell.Visible = false;
        }
    }

    // ---------------- 测试入口（供 headless 测试强推计时器） ----------------

    public void StepTimerForTest(float deltaSec) => AdvanceTimer(deltaSec);

    /// <summary>用测试可访问的入口模拟玩家点击（绕开 Godot InputEvent）。</summary>
    public void TriggerClickForTest() => HandleBannerClicked();

    /// <summary>用测试可访问的入口模拟计时到期（绕开 _Process）。</summary>
    public void TriggerTimeoutForTest() => HandleAutoDismissTimeout();

    // ---------------- 内部计时推进 ----------------

    private void AdvanceTimer(float deltaSec)
    {
        // Turns processing off again after a click, timeout or clear.
        if (!_showing)
        {
            SetProcess(false);
            return;
        }
        // A negative step is treated as zero so it can never add hold time back.
        if (deltaSec < 0f) deltaSec = 0f;

        // While covered, the frame returns without counting down, so the remaining hold time is
        // kept; the hide work runs only on the first covered frame.
        if (IsCoveredByFullscreen())
        {
            if (!_pausedByFullscreenCover)
            {
                _pausedByFullscreenCover = true;
                KillFadeInTween();
                if (_fadingOut)
                {
                    // 已经开始淡出：改为暂停，等顶层面板关闭后 ShowShellWithFadeIn，
                    // 重新走完剩余保留时间 + 整条淡出。
                    _fadingOut = false;
                    _fadeOutElapsed = 0f;
                    // During the fade the hold is already 0, so it becomes 0.5 s: after the panel
                    // closes the banner fades in, holds half a second, then runs a full fade-out.
                    _remainingHoldSec = MathF.Max(_remainingHoldSec, 0.5f);
                }
                if (_shell != null && GodotObject.IsInstanceValid(_shell))
                {
                    _shell.Visible = false;
                }
            }
            return;
        }

        // The first uncovered frame only reveals the banner again; counting resumes on the next
        // frame.
        if (_pausedByFullscreenCover)
        {
            _pausedByFullscreenCover = false;
            RepositionForViewport();
            ShowShellWithFadeIn();
            return;
        }

        if (!_fadingOut)
        {
            // At 60 fps a 4-second hold lasts about 240 frames before the fade begins.
            _remainingHoldSec -= deltaSec;
            if (_remainingHoldSec <= 0f)
            {
                _remainingHoldSec = 0f;
                _fadingOut = true;
                _fadeOutElapsed = 0f;
                // Stops any unfinished fade-in so it cannot fight the manual alpha set below.
                KillFadeInTween();
            }
            return;
        }

        _fadeOutElapsed += deltaSec;
        // For example, 0.14 s into the 0.28 s fade gives progress 0.5 and alpha round(127.5) =
        // 128.
        float progress = Math.Clamp(_fadeOutElapsed / FadeOutSec, 0f, 1f);
        if (_shell != null && GodotObject.IsInstanceValid(_shell))
        {
            _shell.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, (int)MathF.Round((1f - progress) * 255f));
        }
        // Dismissal clears state and turns processing off, so this branch runs once per notice.
        if (_fadeOutElapsed >= FadeOutSec)
        {
            HandleAutoDismissTimeout();
        }
    }

    private void ShowShellWithFadeIn()
    {
        if (_shell == null || !GodotObject.IsInstanceValid(_shell)) return;
        KillFadeInTween();
        _shell.Visible = true;
        // Alpha is reset to 0 first so both the first show and a return from cover start from
        // transparent.
        _shell.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 0);
        _fadeInTween = CreateTween();
        _fadeInTween.TweenProperty(_shell, "modulate:a", 1f, FadeInSec);
    }

    private bool IsCoveredByFullscreen()
    {
        // Checks run in order: the override, window 66 being visible, the login announcement, then
        // siblings. A sibling counts if it is a visible announcement, or a visible BasePanel with
        // WindowId ≥ 0 covering at least 85% of both game dimensions.
        if (FullscreenCoverCheck != null) return FullscreenCoverCheck();
        if (WindowManager.Instance != null)
        {
            if (WindowManager.Instance.IsWindowVisible(66)) return true;
            LoginAnnouncementPanel announcement = WindowManager.Instance.GetPanel<LoginAnnouncementPanel>(LoginAnnouncementPanel.WINDOW_ID);
            if (announcement != null && GodotObject.IsInstanceValid(announcement) && announcement.Visible) return true;
        }

        Node parent = GetParent();
        if (parent != null && GodotObject.IsInstanceValid(parent))
        {
            float fullscreenWidthThreshold = UIManager.GAME_W * 0.85f;
            float fullscreenHeightThreshold = UIManager.GAME_H * 0.85f;
            foreach (Node child in parent.GetChildren())
            {
                if (child is LoginAnnouncementPanel announcementChild && announcementChild.Visible) return true;
                if (child is BasePanel basePanel && basePanel.Visible && basePanel.WindowId >= 0
                    && basePanel.Size.X >= fullscreenWidthThreshold
                    && basePanel.Size.Y >= fullscreenHeightThreshold)
                    return true;
            }
        }
        return false;
    }

    // ---------------- UI 构建 ----------------

    private void BuildBanner()
    {
        float width = ResolveBannerWidth();
        float height = 32f;
        float left = Mathf.Round((UIManager.GAME_W - width) * 0.5f);
        float top = 44f; // 顶栏安全带下沿，整像素避免伪模糊

        // The shell starts hidden and is the only part that takes input; the click handler is
        // attached here.
        _shell = OfficialModalHelper.CreateSolidContainer(
            this,
            "SettlementNoticeShell",
            left,
            top,
            width,
            height,
            OfficialSolidContainerStyle.DarkDialog,
            true);
        _shell.MouseDefaultCursorShape = CursorShape.PointingHand;
        _shell.GuiInput += OnShellGuiInput;
        _shell.Visible = false;

        float innerPad = 24f;
        _label = OfficialModalHelper.CreateRichLabel(
            _shell,
            "SettlementNoticeText",
            innerPad,
            0f,
            MathF.Max(120f, width - innerPad * 2f),
            height,
            string.Empty,
            16,
            1,
            true,
            0xFFFFFF,
            1);
        // Clicks pass through the text so they reach the shell's GuiInput handler.
        _label.MouseFilter = MouseFilterEnum.Ignore;
    }

    private void OnShellGuiInput(InputEvent ev)
    {
        if (!_showing) return;
        // Only a left-button press counts; AcceptEvent stops the click from also reaching what
        // lies underneath.
        if (ev is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left)
        {
            _shell?.AcceptEvent();
            HandleBannerClicked();
        }
    }

    private void HandleBannerClicked()
    {
        if (!_showing) return;
        // The summary and callback are copied first because ClearWithoutCallback nulls them. The
        // callback then runs with the banner already idle.
        BattleSettlementSummaryDto s = _activeSummary;
        Action<BattleSettlementSummaryDto> cb = _onClicked;
        ClearWithoutCallback();
        if (s != null && cb != null) cb(s);
    }

    private void HandleAutoDismissTimeout()
    {
        if (!_showing) return;
        BattleSettlementSummaryDto s = _activeSummary;
        Action<BattleSettlementSummaryDto> cb = _onTimeout;
        ClearWithoutCallback();
        if (s != null && cb != null) cb(s);
    }

    private static float ResolveBannerWidth()
    {
        // Leaves 348 px of the game width unused and clamps the result to 350–620 px.
        float available = UIManager.GAME_W - 300f - 48f;
        float maxWidth = 620f;
        float minWidth = 350f;
        return Mathf.Clamp(available, minWidth, maxWidth);
    }

    private void KillFadeInTween()
    {
        if (_fadeInTween != null && GodotObject.IsInstanceValid(_fadeInTween))
        {
            _fadeInTween.Kill();
        }
        // The field is reset even if the tween was already freed, so later checks never see a
        // stale reference.
        _fadeInTween = null;
    }
}
