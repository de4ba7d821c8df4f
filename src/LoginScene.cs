/*
 * Builds and runs the login screen as a full-rect Godot Control: a skinned login card, a hidden
 * register card, an activation modal and a corner row with the version label. _Ready calls each
 * Build* step inside its own try/catch, loads the cached account, binds resize signals, lays
 * everything out for the current viewport, and defers network setup to the next idle frame.
 * Builders write measured texture sizes into fields, and ComputeViewportLayout turns those fields
 * plus the viewport size into a LoginViewportLayout. RelayoutForViewport applies that layout by
 * moving only the Y positions of existing controls. Login, register and activation share the
 * _networkBusy flag and one lifecycle cancellation token, which _ExitTree cancels. A successful
 * login hands the background and logo to a carrier and then changes to the main scene, undoing
 * both steps if the session goes stale.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.Network;
using DORSAREN.UI.Login;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Common;

/// <summary>
/// 登录场景 - 双卡节点 + Tween 切换 + Enter 提交 + 服务器配置面板（编辑器内）。
///
/// 皮肤映射：
///   login.png            宽 361 高 238 → 登录卡整体底图 panel
///   login_website.png    宽 64  高 26  → 账号 label 文本
///   login_password.png   宽 65  高 27  → 密码 label 文本
///   login_all_bg.png     宽 193 高 34  → 账号/密码输入框
///   login_return.png     宽 60  高 32  → 注册按钮（浮动在登录卡下方外侧）
///   login_enter.png      宽 60  高 32  → 登录按钮（浮动在登录卡下方外侧）
///
///   reg_all_bg.png       宽 122 高 42  → 注册卡"注册账号"标签
///   zc_logout.png        宽 25  高 25  → 注册卡右上关闭按钮
///   kk.png               宽 88  高 35  → 机器码复制按钮
///   pro_email_commit.png 宽 126 高 46  → 注册卡提交按钮
///
/// 数据流：输入 → LoginNetworkBridge → 成功 CallDeferred 切场景。
/// 错误推送：通过 NetworkAutoload.SetLoginErrorHandler 订阅，handled == true 时不再冒泡。
/// </summary>
public partial class LoginScene : Control
{
    // =====================================================================
    // 节点引用
    // =====================================================================
    private LineEdit _loginAccountInput;
    private LineEdit _loginPasswordInput;
    /// <summary>
    /// Shows validation errors, pushed server errors and progress text such as the connecting
    /// message. ShowLoginError and HideLoginCardForTransition write it, and RelayoutForViewport
    /// moves it to LoginErrY.
    /// </summary>
    private Label    _loginErrorLabel;
    /// <summary>
    /// PerformLoginAsync disables this button for the whole request. Its finally block, or the
    /// abort path of EnterMainScene, enables it again.
    /// </summary>
    private Button   _loginButton;

    /// <summary>
    /// OnRegisterPressed is the only reader of these register inputs. Each one also submits the
    /// register form on Enter through its TextSubmitted handler.
    /// </summary>
    private LineEdit _registerAccountInput;
    private LineEdit _registerPasswordInput;
    private LineEdit _registerActivationInput;
    private LineEdit _registerQqInput;
    /// <summary>邀请码输入（选填）。</summary>
    private LineEdit _registerInviteCodeInput;
    private Label    _registerErrorLabel;

    /// <summary>
    /// Each card is a style-less container. The login card also holds the two buttons that float
    /// below its background panel. The register card starts hidden, and SwitchCard fades between
    /// the two cards.
    /// </summary>
    private Panel    _loginCard;
    private Panel    _registerCard;

    /// <summary>
    /// Filled once in _Ready before BuildRegisterCard runs, because the machine-code row copies it
    /// into its field when the row is built. CopyMachineCode reads the same value.
    /// </summary>
    private string   _machineCode = string.Empty;
    private LoginBackgroundFx _bgFx;
    private TextureRect _logo;
    private ServerConfigPanel _serverConfigPanel;

    /// <summary>登录界面当前打开的独立弹窗（激活码弹窗等）。
    /// 这些弹窗直接挂在 LoginScene 根节点下，不属于 _loginCard / _registerCard，
    /// 弹窗生成时登记、确认/取消回调里清空；HasOpenOverlay() 把它纳入"弹窗"判断。</summary>
    private Control _activeModal;

    /// <summary>
    /// Set by SafeResolve when any skin lookup throws, or by EnsureFallbackLoginCard. _Ready reads
    /// it once after all builders have run and shows a hint in the login error label.
    /// </summary>
    private bool _skinAssetMissing;
    /// <summary>
    /// Stays zero when logo.png fails to load. ComputeViewportLayout then gets a scale of 0 and
    /// reports ShowLogo false.
    /// </summary>
    private Vector2 _logoNaturalSize = Vector2.Zero;

    /// <summary>
    /// Stored so RelayoutForViewport can re-centre each art label vertically on its row: y = rowY +
    /// (inputH - labelH) / 2.
    /// </summary>
    private Vector2 _loginAccLabelSize;
    private Vector2 _loginPwdLabelSize;

    /// <summary>
    /// Defaults that match the built-in fallback skin sizes. BuildLoginCard overwrites them with
    /// measured texture sizes, and every relayout passes them to ComputeViewportLayout.
    /// </summary>
    private float _loginPanelW = 361f;
    private float _loginPanelH = 238f;
    private float _loginInputH = 34f;
    private float _loginBtnGap = 10f;
    private float _loginBtnH   = 32f;

    private Panel          _loginBgPanel;
    private Control        _loginAccLabel;
    private Control        _loginAccBox;
    private Control        _loginPwdLabel;
    private Control        _loginPwdBox;
    private Label          _loginKeyHint;
    private Button         _loginRegisterEntryBtn;

    /// <summary>
    /// Register-card metrics written by BuildRegisterCard. With the default sizes, _regW is
    /// 26+96+10+228+26 = 386.
    /// </summary>
    private float      _regW = 386f;
    private float      _regBadgeOverhang = 14f;
    private float      _regInputH = 34f;
    private float      _regSubmitH = 46f;
    private Vector2    _regCloseSize = Vector2.Zero;
    private float      _regCopyBtnOffsetY;
    /// <summary>
    /// Order matters: entry i is placed at RegRowStartY + i × RegRowStride. Entries are account,
    /// QQ, password, activation, invite and machine code, so the machine row is index 5, and the
    /// copy-button code relies on that.
    /// </summary>
    private readonly List<(Control LabelCtrl, Control BoxCtrl)> _registerRowControls = new();
    private Panel      _registerTipsPanel;
    private Button     _registerCloseBtn;
    private Button     _registerCopyBtn;
    private Label      _registerQqHint;
    private Button     _registerSubmitBtn;

    /// <summary>
    /// The Y fields from LoginRow1Y to LoginHintY are local to the login background panel. The
    /// Reg*LocalY fields are local to the register tips panel, and all other positions are relative
    /// to this control. LoginTotalH includes the floating button row below the panel.
    /// </summary>
    internal readonly record struct LoginViewportLayout(
        bool ShowLogo,
        float LogoX,
        float LogoY,
        float LogoW,
        float LogoH,
        float LoginCardX,
        float LoginCardY,
        float LoginPanelW,
        float LoginPanelH,
        float LoginRow1Y,
        float LoginRow2Y,
        float LoginErrY,
        float LoginHintY,
        float LoginBtnFloatGap,
        float LoginBtnY,
        float LoginTotalH,
        float RegX,
        float RegY,
        float RegW,
        float RegBodyH,
        float RegTotalH,
        float RegRowStartY,
        float RegRowStride,
        float RegHintLocalY,
        float RegErrLocalY,
        float RegSubmitLocalY,
        bool HideLogoWhenRegisterVisible);

    // View 状态
    private LoginViewportLayout _lastLayout;
    /// <summary>
    /// False until the first RelayoutForViewport. SyncLogoVisibilityForActiveCard does nothing
    /// before then, because _lastLayout still holds default values.
    /// </summary>
    private bool _hasLayout;
    /// <summary>
    /// Set at the start of a card switch, before the fade finishes. During the 0.3 s tween both
    /// cards are visible, and this flag keeps logo and overlay logic treating the register card as
    /// active.
    /// </summary>
    private bool _registerModeActive;
    /// <summary>
    /// Keeps BindViewportSignals from subscribing twice. _ExitTree reads it to know whether it must
    /// unsubscribe.
    /// </summary>
    private bool _viewportSignalsBound;
    /// <summary>
    /// Kept so a new SwitchCard can kill a tween that is still running. Otherwise an old hide
    /// callback could hide the card that was just shown.
    /// </summary>
    private Tween _cardHideTween;
    private Tween _cardShowTween;

    // 网络 busy 标志
    private bool _networkBusy = false;

    // =====================================================================
    // 缓存
    // =====================================================================
    private const string CachePath = "user://login_cache.cfg";
    /// <summary>
    /// Target of the deferred scene change on success, and also of the debug skip paths in _Ready.
    /// </summary>
    private const string MainScene = "res://main.tscn";
    /// <summary>
    /// EncodePassword and DecodePassword XOR the password's UTF-8 bytes with these UTF-8 bytes,
    /// cycling through the key. Changing the value makes previously cached passwords decode to
    /// different text.
    /// </summary>
    private const string PwdXorKey = "LOGIN_XOR_KEY_PLACEHOLDER";
    /// <summary>
    /// Height of every error and hint label. ComputeViewportLayout also uses it for the vertical
    /// stack, so changing it moves rows as well.
    /// </summary>
    internal const int ERR_LABEL_H = 24;

    // =====================================================================
    // _Ready
    // =====================================================================
    public override void _Ready()
    {
        GameLog.D("[LoginScene] _Ready");
        // 命令行 --skip-login（仅调试构建）/ --dryrun-skill=<skillId>：跳过登录直接进 main
        var rawArgs = OS.GetCmdlineArgs();
        // --skip-login works only in debug builds. Both skip paths return before any UI is built,
        // and the scene change is deferred so it runs after _Ready has returned.
        if (OS.IsDebugBuild() && rawArgs.Contains("--skip-login"))
        {
            GameLog.D("[LoginScene] --skip-login 检测到，跳过登录直接进 main.tscn");
            Callable.From(() => GetTree().ChangeSceneToFile(MainScene)).CallDeferred();
            return;
        }
        // Any argument that starts with the --dryrun-skill= prefix skips login whatever follows
        // the '=', and this check has no build-type condition.
        foreach (var arg in rawArgs)
        {
            if (arg.StartsWith("--dryrun-skill="))
            {
                GameLog.D($"[LoginScene·T21] {arg} 检测 · dryrun mode · 跳 main.tscn");
                Callable.From(() => GetTree().ChangeSceneToFile(MainScene)).CallDeferred();
                return;
            }
        }
        // FullRect makes Size follow the parent viewport. GetLogicalViewportSize reads Size first.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _machineCode = ReadRealMachineCode();

        // Each builder is isolated, so a missing texture or helper exception cannot stop the rest.
        // Only the login card has a replacement, EnsureFallbackLoginCard; the other failures are
        // just logged.
        try { BuildBackground(); }
        catch (Exception ex) { GameLog.W($"[LoginScene] BuildBackground 异常（不阻断登录框）: {ex.Message}"); }
        try { BuildLogo(); }
        catch (Exception ex) { GameLog.W($"[LoginScene] BuildLogo 异常（不阻断登录框）: {ex.Message}"); }
        try { BuildLoginCard(); }
        catch (Exception ex)
        {
            GameLog.W($"[LoginScene] BuildLoginCard 异常，启用极简兜底登录框: {ex.Message}");
            EnsureFallbackLoginCard();
        }
        try { BuildRegisterCard(); }
        catch (Exception ex) { GameLog.W($"[LoginScene] BuildRegisterCard 异常（不阻断登录框）: {ex.Message}"); }
        try { BuildBottomRightCorner(); }
        catch (Exception ex) { GameLog.W($"[LoginScene] BuildBottomRightCorner 异常（不阻断登录框）: {ex.Message}"); }
        // Must run after the login card exists: LoadCache returns early if either login input is
        // null.
        try { LoadCache(); }
        catch (Exception ex) { GameLog.W($"[LoginScene] LoadCache 异常（已跳过）: {ex.Message}"); }

        if (_skinAssetMissing && _loginErrorLabel != null)
        {
            _loginErrorLabel.Text = "本地美术包未完整就绪，建议打开启动器点强制对比";
        }

        // Only logs readiness. If any of the three controls is still null here, the screen
        // continues without the log line.
        if (_loginButton != null && _loginAccountInput != null && _loginPasswordInput != null)
        {
            GameLog.I("[LoginScene] 登录框就绪");
        }

        // Layout runs once right away, so the first frame is placed, and again deferred, after
        // pending container sizing has settled and Size may have changed.
        BindViewportSignals();
        RelayoutForViewport();
        Callable.From(RelayoutForViewport).CallDeferred();

        // 延迟到下一帧再初始化网络
        Callable.From(InitNetwork).CallDeferred();
    }

    /// <summary>
    /// Turns a failed asset lookup into null and sets _skinAssetMissing. Each builder then falls
    /// back to hard-coded sizes and drawn styles when the texture is null or the frame array is
    /// empty.
    /// </summary>
    private OfficialAssetLibrary.Asset SafeResolve(Func<OfficialAssetLibrary.Asset> resolver)
    {
        try { return resolver(); }
        catch (Exception ex)
        {
            _skinAssetMissing = true;
            GameLog.W($"[LoginScene] 登录皮肤资源缺失，启用内置兜底布局: {ex.Message}");
            return null;
        }
    }

    // =====================================================================
    // _Input：拦截 Enter / Esc 键
    // =====================================================================
    public override void _Input(InputEvent e)
    {
        // Only fresh key-down events pass. Key-repeat echoes are dropped, so holding Enter does
        // not keep submitting.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;

        // Esc priority: close the top overlay first; otherwise go back from the register card to
        // login; otherwise quit the whole application.
        if (k.Keycode == Key.Escape)
        {
            if (TryCloseTopOverlay())
            {
                // Marking the event handled stops other nodes from also reacting to this key
                // press.
                GetViewport()?.SetInputAsHandled();
                return;
            }
            // 注册卡内按 Esc 返回登录卡；登录卡上按 Esc 退出
            if (_registerCard != null && _registerCard.Visible)
                SwitchToLogin();
            else
                GetTree().Quit();
            GetViewport()?.SetInputAsHandled();
            return;
        }

        // Both main and keypad Enter submit. While a modal or the server panel is open, Enter is
        // left alone so it cannot submit the card behind the overlay.
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            if (HasOpenOverlay())
                return;
            // 登录卡可见 → 提交登录；注册卡可见 → 提交注册
            if (_loginCard != null && _loginCard.Visible)
            {
                // The login inputs also submit on TextSubmitted. OnLoginPressed and
                // PerformLoginAsync check _networkBusy, so a request already in progress is not
                // started twice.
                OnLoginPressed();
                GetViewport()?.SetInputAsHandled();
            }
            else if (_registerCard != null && _registerCard.Visible)
            {
                OnRegisterPressed();
                GetViewport()?.SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Two kinds of overlay exist: the tracked modal and the server config panel. IsInstanceValid
    /// guards against a node that was freed while the field still pointed at it.
    /// </summary>
    private bool HasOpenOverlay()
    {
        if (_activeModal != null && GodotObject.IsInstanceValid(_activeModal) && _activeModal.Visible)
            return true;
        if (_serverConfigPanel != null && GodotObject.IsInstanceValid(_serverConfigPanel) && _serverConfigPanel.Visible)
            return true;
        return false;
    }

    /// <summary>
    /// The modal wins over the server panel. The modal is freed, while the server panel is only
    /// hidden so OpenServerConfig can show it again.
    /// </summary>
    private bool TryCloseTopOverlay()
    {
        if (_activeModal != null && GodotObject.IsInstanceValid(_activeModal) && _activeModal.Visible)
        {
            // The field is cleared before Hide and QueueFree, so nothing that runs during teardown
            // sees a node that is about to be freed as the open overlay.
            var modal = _activeModal;
            _activeModal = null;
            modal.Hide();
            modal.QueueFree();
            RestoreLoginCardAfterOverlay();
            return true;
        }
        if (_serverConfigPanel != null && GodotObject.IsInstanceValid(_serverConfigPanel) && _serverConfigPanel.Visible)
        {
            _serverConfigPanel.Visible = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Called when a modal is created. Only one modal is tracked, and a later call replaces the
    /// previous reference.
    /// </summary>
    private void TrackActiveModal(Control modalRoot)
    {
        _activeModal = modalRoot;
    }

    /// <summary>
    /// Clears the field only when it still points at this modal, so a newer modal is not forgotten
    /// when an older one closes.
    /// </summary>
    private void ClearActiveModal(Control modalRoot)
    {
        if (_activeModal == modalRoot)
            _activeModal = null;
    }

    /// <summary>
    /// Does nothing in register mode. Otherwise it shows the login card again (PerformLoginAsync
    /// hides it during authentication), clears the status text and refocuses after the current
    /// frame.
    /// </summary>
    private void RestoreLoginCardAfterOverlay()
    {
        if (_registerModeActive || (_registerCard != null && _registerCard.Visible))
            return;
        if (_loginCard != null && !_loginCard.Visible)
            _loginCard.Visible = true;
        if (_loginErrorLabel != null)
            _loginErrorLabel.Text = string.Empty;
        SyncLogoVisibilityForActiveCard();
        Callable.From(FocusLoginInputs).CallDeferred();
    }

    // =====================================================================
    // Build*
    // =====================================================================
    private void BuildBackground()
    {
        // Added first so every later child draws on top of it, because Godot draws children in
        // tree order.
        var bg = ClassicPanelTemplate.MakeBackdrop();
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        // 官服 5 层视差背景
        _bgFx = new LoginBackgroundFx { Name = "LoginBackgroundFx" };
        AddChild(_bgFx);
        // The map music setup is skipped when no MusicManager instance exists; the background
        // still builds.
        var mm = MusicManager.Instance;
        if (mm != null)
        {
            mm.MapAutoplayEnabled = true;
            mm.PlayMapBgm(1070);
        }
        GameLog.D("[LoginScene] 背景 = LoginBackgroundFx(官服 5 层视差) · BGM=长寿村1070");
    }

    private void BuildLogo()
    {
        // On a missing file the method returns without creating _logo, and the zero
        // _logoNaturalSize keeps the layout from reserving space for a logo.
        var rawTex = AssetPaths.LoadTexture("res://client/assets/login/logo.png");
        if (rawTex == null)
        {
            GameLog.W("[LoginScene] LOGO 缺 client/assets/login/logo.png");
            return;
        }

        // Crops transparent margins and returns the on-screen size at a 342-pixel design width.
        // See PrepareLogoTexture.
        var (tex, natural) = PrepareLogoTexture(rawTex);
        _logoNaturalSize = natural;

        var rect = ClassicPanelTemplate.TexRect();
        rect.Texture = tex;
        rect.StretchMode = TextureRect.StretchModeEnum.Scale;
        rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        rect.MouseFilter = MouseFilterEnum.Ignore;
        // Placed at the origin only to set its size; RelayoutForViewport gives it the real
        // position.
        PlaceTopLeftControl(rect, 0f, 0f, natural.X, natural.Y);
        AddChild(rect);
        _logo = rect;
    }

    private void BuildLoginCard()
    {
        // Every skin lookup goes through SafeResolve, so one missing asset produces a null texture
        // or empty frame array instead of aborting the card.
        var cardBgTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginCardBg)));
        var accLabelTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginLabelAccount)));
        var pwdLabelTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginLabelPassword)));
        var cleanInputTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginInputBg)));
        var backFramesRaw = OfficialLoginSkinHelper.EraseBakedText(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginBtnBack)),
            ERR_LABEL_H, 101, 8, 30, 18, 22, 104, 108, -1);

        var enterFramesRaw = OfficialLoginSkinHelper.EraseBakedText(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.LoginBtnEnter)),
            ERR_LABEL_H, 101, 8, 30, 18, 22, 104, 108, -1);

        // 登录卡 361×238；缺底图时用深色 0.78α + 强调色 2px 边 + 6px 圆角兜底
        {
            // The background texture size defines the panel, and 361×238 is used without it. The
            // first back-button frame defines the button size, and 60×32 is used without it.
            Vector2 panelSize = cardBgTex?.GetSize() ?? OfficialSkinPresets.Vec(361f, 238f);
            float W = panelSize.X, H = panelSize.Y;
            var loginBtnSize = backFramesRaw.Length > 0
                ? backFramesRaw[0].GetSize()
                : OfficialSkinPresets.Vec(60f, 32f);
            float gap = 10f;

            _loginPanelW = W;
            _loginPanelH = H;
            _loginBtnGap = gap;
            _loginBtnH = loginBtnSize.Y;

            // The outer card ignores mouse input, so clicks on its empty strip beside the floating
            // buttons reach whatever lies beneath. The inner panel stops input.
            _loginCard = ClassicPanelTemplate.PanelNode();
            _loginCard.MouseFilter = MouseFilterEnum.Ignore;
            ClassicPanelTemplate.ApplyStylebox(_loginCard, ClassicPanelTemplate.EmptyStyle());
            // Card height is H + gap + button height because the two buttons sit inside the card
            // bounds, below the panel: 238 + 10 + 32 = 280 with the defaults.
            PlaceTopLeftControl(_loginCard, 0f, 0f, W, H + gap + _loginBtnH);
            AddChild(_loginCard);

            var panel = ClassicPanelTemplate.PanelNode();
            panel.MouseFilter = MouseFilterEnum.Stop;
            if (cardBgTex != null)
                ClassicPanelTemplate.ApplyStylebox(panel,
                    OfficialLoginSkinHelper.CreateTextureStyle(cardBgTex, 0, 0, 0, 0));
            else
                ClassicPanelTemplate.ApplyPanelBg(panel, ClassicColorRules.With(ClassicColorRules.BLACK, 0.78f),
                    ClassicColorRules.ACCENT_BD, 2, 6, 0, 0, "panel");
            PlaceTopLeftControl(panel, 0f, 0f, W, H);
            _loginCard.AddChild(panel);
            _loginBgPanel = panel;

            var accLabelSize = accLabelTex?.GetSize() ?? OfficialSkinPresets.Vec(64f, 26f);
            var pwdLabelSize = pwdLabelTex?.GetSize() ?? OfficialSkinPresets.Vec(65f, 27f);
            var inputSize = cleanInputTex?.GetSize() ?? OfficialSkinPresets.Vec(193f, 34f);

            _loginAccLabelSize = accLabelSize;
            _loginPwdLabelSize = pwdLabelSize;
            _loginInputH = inputSize.Y;
            // Labels share a column as wide as the wider label, and the label column, a 12 px gap
            // and the inputs are centred as one group. With the defaults: col = 65, group =
            // 65+12+193 = 270, groupX = (361-270)/2 = 45.5, inputX = 122.5.
            float col = Mathf.Max(accLabelSize.X, pwdLabelSize.X);
            const float innerLabelGap = 12f;
            float groupW = col + innerLabelGap + inputSize.X;
            float groupX = (W - groupW) * 0.5f;
            float inputX = groupX + col + innerLabelGap;
            // Build-time row positions: row 1 at 58, row 2 at 58 + 34 + 18 = 110.
            // RelayoutForViewport later replaces them with interpolated values.
            float row1Y = 58f;
            float row2Y = row1Y + inputSize.Y + 18f;

            // When the label texture is missing, AddArtLabel draws the fallback text in the same
            // rectangle, so the row alignment stays the same.
            _loginAccLabel = AddArtLabel(panel, accLabelTex, "账号",
                groupX + (col - accLabelSize.X) * 0.5f,
                row1Y + (inputSize.Y - accLabelSize.Y) * 0.5f,
                accLabelSize.X, accLabelSize.Y);
            _loginAccBox = OfficialLoginSkinHelper.MakeOfficialInputBox(cleanInputTex, inputSize.X, false,
                out _loginAccountInput, string.Empty, false, 32, false);
            OfficialLoginSkinHelper.PlaceControl(_loginAccBox, inputX, row1Y, inputSize.X, inputSize.Y);
            _loginAccountInput.TextSubmitted += _ => OnLoginPressed();
            panel.AddChild(_loginAccBox);

            _loginPwdLabel = AddArtLabel(panel, pwdLabelTex, "密码",
                groupX + (col - pwdLabelSize.X) * 0.5f,
                row2Y + (inputSize.Y - pwdLabelSize.Y) * 0.5f,
                pwdLabelSize.X, pwdLabelSize.Y);
            _loginPwdBox = OfficialLoginSkinHelper.MakeOfficialInputBox(cleanInputTex, inputSize.X, false,
                out _loginPasswordInput, string.Empty, true, 32, false);
            OfficialLoginSkinHelper.PlaceControl(_loginPwdBox, inputX, row2Y, inputSize.X, inputSize.Y);
            _loginPasswordInput.TextSubmitted += _ => OnLoginPressed();
            panel.AddChild(_loginPwdBox);

            // With the defaults the error label is at 110+34+10 = 154 and the key hint at 154+24+4
            // = 182. Both are inset 24 px on each side.
            float errY = row2Y + inputSize.Y + 10f;
            _loginErrorLabel = OfficialLoginSkinHelper.MakeHkLabel(string.Empty,
                16, ClassicColorRules.DANGER, HorizontalAlignment.Center, 0f, true);
            _loginErrorLabel.AutowrapMode = TextServer.AutowrapMode.Off;
            OfficialLoginSkinHelper.PlaceControl(_loginErrorLabel, 24f, errY, W - 48f, ERR_LABEL_H);
            panel.AddChild(_loginErrorLabel);

            float hintY = errY + ERR_LABEL_H + 4f;
            var hint = OfficialLoginSkinHelper.MakeHkLabel("按回车登录 · ESC 退出",
                16, ClassicColorRules.With(ClassicColorRules.TEXT_PRIMARY, 0.72f), HorizontalAlignment.Center, W - 48f, true);
            OfficialLoginSkinHelper.PlaceControl(hint, 24f, hintY, W - 48f, ERR_LABEL_H);
            panel.AddChild(hint);
            _loginKeyHint = hint;

            // Two buttons 28 px apart are centred under the panel: 60×2+28 = 148 wide, left X =
            // (361-148)/2 = 106.5, login X = 106.5+60+28 = 194.5, and both sit at Y = 238+10 =
            // 248.
            float loginBtnY = H + gap;
            const float btnGap = 28f;
            float totalBtnW = loginBtnSize.X * 2 + btnGap;
            float leftBtnX = (W - totalBtnW) * 0.5f;
            var regBtn = OfficialLoginSkinHelper.MakeOfficialButton(backFramesRaw, "注册",
                SwitchToRegister, 16, 8);
            OfficialLoginSkinHelper.PlaceControl(regBtn, leftBtnX, loginBtnY, loginBtnSize.X, loginBtnSize.Y);
            _loginCard.AddChild(regBtn);
            _loginRegisterEntryBtn = regBtn;

            _loginButton = OfficialLoginSkinHelper.MakeOfficialButton(enterFramesRaw, "登录",
                OnLoginPressed, 16, 8);
            OfficialLoginSkinHelper.PlaceControl(_loginButton, leftBtnX + loginBtnSize.X + btnGap, loginBtnY, loginBtnSize.X, loginBtnSize.Y);
            _loginCard.AddChild(_loginButton);
        }
    }

    private void BuildRegisterCard()
    {
        // Same pattern as the login card: each asset goes through SafeResolve, and every size
        // below has a fixed fallback for an empty frame array or a null texture.
        var tipsBgTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterTipsBg)));
        var emailLabelFramesRaw = OfficialLoginSkinHelper.EraseBakedText(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterLabelEmail)),
            15, 105, 8, 30, 11, 14, 106, 109, 1);
        var closeFrames = OfficialLoginSkinHelper.DecodeUiFrames(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterBtnClose)));
        var cleanInputTex = OfficialLoginSkinHelper.DecodeUiFirst(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterInputBg)));
        var tabFrames = OfficialLoginSkinHelper.DecodeUiFrames(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterBtnEmailTab)));
        var submitFrames = OfficialLoginSkinHelper.EraseBakedText(
            SafeResolve(() => OfficialStaticUiAssets.Describe(OfficialStaticUiAssets.UiTex.RegisterBtnSubmit)),
            ERR_LABEL_H, 101, 8, 30, 18, 22, 104, 108, -1);

        var titleSize = emailLabelFramesRaw.Length > 0 ? emailLabelFramesRaw[0].GetSize() : OfficialSkinPresets.Vec(122f, 42f);
        var closeSize = closeFrames.Length > 0 ? closeFrames[0].GetSize() : OfficialSkinPresets.Vec(25f, 25f);
        var tabSize = tabFrames.Length > 0 ? tabFrames[0].GetSize() : OfficialSkinPresets.Vec(88f, 35f);
        var submitSize = submitFrames.Length > 0 ? submitFrames[0].GetSize() : OfficialSkinPresets.Vec(126f, 46f);
        // Every register row uses this height, which comes from the input background texture and
        // is 34 without it.
        float inputHForRegister = cleanInputTex != null ? cleanInputTex.GetSize().Y : 34f;

        float badgeOverhang = 14f;
        float outerM = 26f;
        float labelW = 96f;
        float tabGap = 10f;
        float inputWFull = 228f;
        float machineCopyGap = 8f;

        // Width is two outer margins plus label column, gap and input: 26+96+10+228+26 = 386. With
        // a 34 px input the body is 374+34+10 = 418 and the card is 14+418 = 432.
        float contentW = outerM + labelW + tabGap + inputWFull + outerM;
        float bodyH_raw = 374f + inputHForRegister + 10f;
        float totalH = badgeOverhang + bodyH_raw;

        _regW = contentW;
        _regBadgeOverhang = badgeOverhang;
        _regInputH = inputHForRegister;
        _regSubmitH = submitSize.Y;
        _regCloseSize = closeSize;
        // Centres the copy button on the machine row. With the defaults it is (34-35)/2 = -0.5,
        // one half-pixel above the row.
        _regCopyBtnOffsetY = (inputHForRegister - tabSize.Y) * 0.5f;
        _registerRowControls.Clear();

        _registerCard = ClassicPanelTemplate.PanelNode();
        // Starts hidden; SwitchToRegister shows it through SwitchCard.
        _registerCard.Visible = false;
        _registerCard.MouseFilter = MouseFilterEnum.Ignore;
        ClassicPanelTemplate.ApplyStylebox(_registerCard, ClassicPanelTemplate.EmptyStyle());
        PlaceTopLeftControl(_registerCard, 0f, 0f, contentW, totalH);
        AddChild(_registerCard);

        var panel = ClassicPanelTemplate.PanelNode();
        panel.MouseFilter = MouseFilterEnum.Stop;
        if (tipsBgTex != null)
            ClassicPanelTemplate.ApplyStylebox(panel,
                OfficialLoginSkinHelper.CreateTextureStyle(tipsBgTex, 14, 14, 14, 14));
        else
            ClassicPanelTemplate.ApplyPanelBg(panel, ClassicColorRules.With(ClassicColorRules.BLACK, 0.78f),
                ClassicColorRules.ACCENT_BD, 2, 6, 0, 0, "panel");
        // The panel starts badgeOverhang px down, so the title badge at Y 0 overhangs its top
        // edge.
        PlaceTopLeftControl(panel, 0f, badgeOverhang, contentW, bodyH_raw);
        _registerCard.AddChild(panel);
        _registerTipsPanel = panel;

        var badgeRect = ClassicPanelTemplate.TexRect();
        if (emailLabelFramesRaw.Length > 0)
            badgeRect.Texture = emailLabelFramesRaw[0];
        badgeRect.StretchMode = TextureRect.StretchModeEnum.Scale;
        badgeRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        badgeRect.MouseFilter = MouseFilterEnum.Ignore;
        // The badge and its text label are centred horizontally: (386-122)/2 = 132 with the
        // defaults.
        float badgeX = (contentW - titleSize.X) * 0.5f;
        OfficialLoginSkinHelper.PlaceControl(badgeRect, badgeX, 0f, titleSize.X, titleSize.Y);
        _registerCard.AddChild(badgeRect);

        var titleLabel = OfficialLoginSkinHelper.MakeHkLabel("注册账号",
            16, ClassicColorRules.TITLE_GOLD, HorizontalAlignment.Center, titleSize.X, true);
        titleLabel.VerticalAlignment = VerticalAlignment.Center;
        OfficialLoginSkinHelper.PlaceControl(titleLabel, badgeX, 0f, titleSize.X, titleSize.Y - 4f);
        _registerCard.AddChild(titleLabel);

        var closeBtn = OfficialLoginSkinHelper.MakeOfficialButton(closeFrames,
            string.Empty, SwitchToLogin, 16, 0);
        // Initial close-button position only. RelayoutForViewport recomputes its Y from the
        // current row start.
        float zcCloseY = badgeOverhang + 10f;
        OfficialLoginSkinHelper.PlaceControl(closeBtn,
            contentW - closeSize.X - 12f, zcCloseY, closeSize.X, closeSize.Y);
        _registerCard.AddChild(closeBtn);
        _registerCloseBtn = closeBtn;

        float labelX = outerM;
        float inputX = outerM + labelW + tabGap;
        float rowStride = inputHForRegister + 10f;

        // bodyTopLocalY counts from the top of the card, but rows are children of the panel, which
        // starts badgeOverhang lower. So each row subtracts it, and the first row lands at local Y
        // 42.
        float bodyTopLocalY = badgeOverhang + 42f;

        _registerAccountInput = AddRegisterRow(panel, labelX, inputX, bodyTopLocalY - badgeOverhang,
            labelW, inputWFull, inputHForRegister,
            "账号", cleanInputTex, secret: false, maxLen: 32,
            out var accountLabelCtrl, out var accountBoxCtrl);
        _registerAccountInput.TextSubmitted += _ => OnRegisterPressed();
        _registerRowControls.Add((accountLabelCtrl, accountBoxCtrl));

        // Each further row moves down one stride, input height + 10 = 44 px by default. The Add
        // calls must stay in this order, because relayout indexes _registerRowControls by
        // position.
        bodyTopLocalY += rowStride;
        _registerQqInput = AddRegisterRow(panel, labelX, inputX, bodyTopLocalY - badgeOverhang,
            labelW, inputWFull, inputHForRegister,
            "QQ 号", cleanInputTex, secret: false, maxLen: 10,
            out var qqLabelCtrl, out var qqBoxCtrl);
        _registerQqInput.TextSubmitted += _ => OnRegisterPressed();
        _registerRowControls.Add((qqLabelCtrl, qqBoxCtrl));

        bodyTopLocalY += rowStride;
        _registerPasswordInput = AddRegisterRow(panel, labelX, inputX, bodyTopLocalY - badgeOverhang,
            labelW, inputWFull, inputHForRegister,
            "密码", cleanInputTex, secret: true, maxLen: 32,
            out var pwdLabelCtrl, out var pwdBoxCtrl);
        _registerPasswordInput.TextSubmitted += _ => OnRegisterPressed();
        _registerRowControls.Add((pwdLabelCtrl, pwdBoxCtrl));

        bodyTopLocalY += rowStride;
        _registerActivationInput = AddRegisterRow(panel, labelX, inputX, bodyTopLocalY - badgeOverhang,
            labelW, inputWFull, inputHForRegister,
            "激活码", cleanInputTex, secret: false, maxLen: 19,
            out var actLabelCtrl, out var actBoxCtrl);
        _registerActivationInput.TextSubmitted += _ => OnRegisterPressed();
        _registerRowControls.Add((actLabelCtrl, actBoxCtrl));

        // 邀请码（选填）放在激活码行之后
        bodyTopLocalY += rowStride;
        _registerInviteCodeInput = AddRegisterRow(panel, labelX, inputX, bodyTopLocalY - badgeOverhang,
            labelW, inputWFull, inputHForRegister,
            "邀请码（选填）", cleanInputTex, secret: false, maxLen: 16,
            out var invLabelCtrl, out var invBoxCtrl);
        // Only the invite row gets placeholder text, because it is the only optional field.
        // OnRegisterPressed reads it with a null-safe fallback.
        _registerInviteCodeInput.PlaceholderText = "选填，无邀请码可留空";
        _registerInviteCodeInput.TextSubmitted += _ => OnRegisterPressed();
        _registerRowControls.Add((invLabelCtrl, invBoxCtrl));

        bodyTopLocalY += rowStride;
        // The machine-code row is the sixth stride, index 5, at local Y 42 + 5×44 = 262 by
        // default.
        float machineRowLocalY = bodyTopLocalY - badgeOverhang;
        var machineLabel = OfficialLoginSkinHelper.MakeHkLabel("机器码",
            16, ClassicColorRules.TEXT_PRIMARY, HorizontalAlignment.Left, labelW, true);
        machineLabel.VerticalAlignment = VerticalAlignment.Center;
        OfficialLoginSkinHelper.PlaceControl(machineLabel, labelX, machineRowLocalY,
            labelW, inputHForRegister);
        panel.AddChild(machineLabel);

        // The machine field shrinks to leave room for the copy button and its gap: 228-88-8 = 132
        // with the default sizes.
        float machineInputW = inputWFull - tabSize.X - machineCopyGap;
        var machineBox = OfficialLoginSkinHelper.MakeOfficialInputBox(cleanInputTex, machineInputW, true,
            out var machineLine, string.Empty, false, 128, true);
        // Filled once from the value read in _Ready; nothing later writes to this field.
        machineLine.Text = _machineCode;
        OfficialLoginSkinHelper.PlaceControl(machineBox, inputX, machineRowLocalY,
            machineInputW, inputHForRegister);
        panel.AddChild(machineBox);
        _registerRowControls.Add((machineLabel, machineBox));

        var copyBtn = OfficialLoginSkinHelper.MakeOfficialButton(tabFrames,
            "复制", CopyMachineCode, 16, 0);
        OfficialLoginSkinHelper.PlaceControl(copyBtn,
            inputX + machineInputW + machineCopyGap, machineRowLocalY + _regCopyBtnOffsetY,
            tabSize.X, tabSize.Y);
        panel.AddChild(copyBtn);
        _registerCopyBtn = copyBtn;

        // Below the machine row: hint at 262+34+8 = 304, error at 304+24 = 328, submit at 328+24+8
        // = 360. These match the full-size values ComputeViewportLayout produces.
        float qqHintLocalY = machineRowLocalY + inputHForRegister + 8f;
        var hintLabel1 = OfficialLoginSkinHelper.MakeHkLabel("添加QQ 123456789 获取激活码",
            16, ClassicColorRules.ACCENT_BD, HorizontalAlignment.Center, contentW - outerM * 2f, true);
        OfficialLoginSkinHelper.PlaceControl(hintLabel1, outerM, qqHintLocalY, contentW - outerM * 2f, ERR_LABEL_H);
        panel.AddChild(hintLabel1);
        _registerQqHint = hintLabel1;

        float errorLocalY = qqHintLocalY + ERR_LABEL_H;
        _registerErrorLabel = OfficialLoginSkinHelper.MakeHkLabel(string.Empty,
            16, ClassicColorRules.DANGER, HorizontalAlignment.Center, 0f, true);
        _registerErrorLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        OfficialLoginSkinHelper.PlaceControl(_registerErrorLabel, outerM, errorLocalY, contentW - outerM * 2f, ERR_LABEL_H);
        panel.AddChild(_registerErrorLabel);

        float submitLocalY = errorLocalY + ERR_LABEL_H + 8f;
        var submitBtn = OfficialLoginSkinHelper.MakeOfficialButton(submitFrames,
            "注册", OnRegisterPressed, 16, 8);
        // The submit button is centred horizontally; later relayouts change only its Y.
        OfficialLoginSkinHelper.PlaceControl(submitBtn, (contentW - submitSize.X) * 0.5f, submitLocalY,
            submitSize.X, submitSize.Y);
        panel.AddChild(submitBtn);
        _registerSubmitBtn = submitBtn;
    }

    /// <summary>
    /// Returns a texture rect when the art exists, or else a centred text label in the same box.
    /// Either way the caller gets a Control that can be repositioned later.
    /// </summary>
    private static Control AddArtLabel(Control parent, ImageTexture tex, string fallbackText,
        float x, float y, float w, float h)
    {
        if (tex != null)
        {
            var rect = ClassicPanelTemplate.TexRect();
            rect.Texture = tex;
            rect.StretchMode = TextureRect.StretchModeEnum.Scale;
            rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            rect.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialLoginSkinHelper.PlaceControl(rect, x, y, w, h);
            parent.AddChild(rect);
            return rect;
        }

        var fallback = OfficialLoginSkinHelper.MakeHkLabel(fallbackText,
            16, ClassicColorRules.TEXT_PRIMARY, HorizontalAlignment.Center, w, true);
        fallback.VerticalAlignment = VerticalAlignment.Center;
        OfficialLoginSkinHelper.PlaceControl(fallback, x, y, w, h);
        parent.AddChild(fallback);
        return fallback;
    }

    /// <summary>
    /// Label and input box share the row's Y and height, so relayout can move both with one Y. Both
    /// are returned through out parameters for _registerRowControls.
    /// </summary>
    private static LineEdit AddRegisterRow(Control parent, float labelX, float inputX, float y,
        float labelW, float inputW, float inputH, string labelText,
        Texture2D inputBgTex, bool secret, int maxLen,
        out Control labelCtrl, out Control boxCtrl)
    {
        var lbl = OfficialLoginSkinHelper.MakeHkLabel(labelText,
            16, ClassicColorRules.TEXT_PRIMARY, HorizontalAlignment.Left, labelW, true);
        lbl.VerticalAlignment = VerticalAlignment.Center;
        OfficialLoginSkinHelper.PlaceControl(lbl, labelX, y, labelW, inputH);
        parent.AddChild(lbl);
        labelCtrl = lbl;

        var box = OfficialLoginSkinHelper.MakeOfficialInputBox(inputBgTex, inputW, true,
            out LineEdit line, string.Empty, secret, maxLen, false);
        OfficialLoginSkinHelper.PlaceControl(box, inputX, y, inputW, inputH);
        parent.AddChild(box);
        boxCtrl = box;
        return line;
    }

    /// <summary>
    /// Anchored bottom-right and set to grow toward the beginning on both axes, so added children
    /// extend left and up from a 12 px inset corner.
    /// </summary>
    private void BuildBottomRightCorner()
    {
        var cornerRow = ClassicPanelTemplate.HBox();
        cornerRow.MouseFilter = MouseFilterEnum.Ignore;
        cornerRow.GrowHorizontal = Control.GrowDirection.Begin;
        cornerRow.GrowVertical = Control.GrowDirection.Begin;
        ClassicPanelTemplate.ApplyConstant(cornerRow, "separation", 4);
        cornerRow.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        cornerRow.OffsetRight = -12f;
        cornerRow.OffsetBottom = -12f;
        AddChild(cornerRow);

        // The server config button exists only when running with the editor feature, so exported
        // builds show only the version label.
        if (OS.HasFeature("editor"))
        {
            var cfgBtn = ClassicPanelTemplate.SecondaryBtn("服务器", OpenServerConfig);
            cornerRow.AddChild(cfgBtn);
        }

        var ver = OfficialLoginSkinHelper.MakeHkLabel(GameVersion.Current,
            16, ClassicColorRules.TEXT_PRIMARY, HorizontalAlignment.Left, 0f, true);
        cornerRow.AddChild(ver);
    }

    /// <summary>
    /// The panel is created once. Later opens reuse it: it is moved to the last child position so
    /// it draws above the cards, then refreshed. On first creation the method only adds it to the
    /// tree.
    /// </summary>
    private void OpenServerConfig()
    {
        GameLog.D("[LoginScene] OpenServerConfig");
        if (_serverConfigPanel == null || !GodotObject.IsInstanceValid(_serverConfigPanel))
        {
            _serverConfigPanel = new ServerConfigPanel { Name = "ServerConfigPanel" };
            AddChild(_serverConfigPanel);
        }
        else
        {
            MoveChild(_serverConfigPanel, GetChildCount() - 1);
            _serverConfigPanel.RefreshAndShow();
        }
    }

    private void EnsureFallbackLoginCard()
    {
        // Returns early when a usable card with all four controls already exists. Otherwise any
        // partial card is freed and a plain one is built in its place.
        if (_loginCard != null && GodotObject.IsInstanceValid(_loginCard)
            && _loginAccountInput != null
            && _loginPasswordInput != null
            && _loginButton != null
            && _loginErrorLabel != null)
        {
            return;
        }

        if (_loginCard != null && GodotObject.IsInstanceValid(_loginCard))
            _loginCard.QueueFree();

        // Marks the skin as missing, so _Ready shows the incomplete-art hint once the builders
        // finish.
        _skinAssetMissing = true;
        _loginCard = ClassicPanelTemplate.PanelNode();
        ClassicPanelTemplate.ApplyPanelBg(_loginCard, ClassicColorRules.With(ClassicColorRules.BLACK, 0.85f),
            ClassicColorRules.ACCENT_BD, 2, 6, 0, 0, "panel");
        // The card is anchor-centred at 238×152. RelayoutForViewport positions it through its
        // non-skinned branch when no valid _loginBgPanel exists, and uses the same 238×152 default
        // when the card has no size yet.
        CenterCard(_loginCard, 238f, 152f);
        AddChild(_loginCard);

        var box = ClassicPanelTemplate.VBox(4);
        box.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        box.OffsetLeft = 24f;
        box.OffsetRight = -24f;
        box.OffsetTop = 18f;
        box.OffsetBottom = -18f;
        _loginCard.AddChild(box);

        box.AddChild(ClassicText.Title("登录游戏", ERR_LABEL_H, HorizontalAlignment.Center));

        _loginAccountInput = ClassicPanelTemplate.MakeTextInput("请输入账号", false, 32);
        _loginAccountInput.TextSubmitted += _ => OnLoginPressed();
        box.AddChild(_loginAccountInput);

        _loginPasswordInput = ClassicPanelTemplate.MakeTextInput("请输入密码", true, 32);
        _loginPasswordInput.TextSubmitted += _ => OnLoginPressed();
        box.AddChild(_loginPasswordInput);

        _loginErrorLabel = OfficialLoginSkinHelper.MakeHkLabel(string.Empty,
            16, ClassicColorRules.DANGER, HorizontalAlignment.Center, 0f, true);
        box.AddChild(_loginErrorLabel);

        _loginButton = ClassicPanelTemplate.MakeMainBtn("登录", OnLoginPressed);
        box.AddChild(_loginButton);
    }

    // =====================================================================
    // Switch
    // =====================================================================
    private void SwitchToRegister()
    {
        GameLog.D("[LoginScene] SwitchToRegister");
        if (_loginErrorLabel != null)
            _loginErrorLabel.Text = string.Empty;

        // The register card is null or invalid if BuildRegisterCard threw. The user then gets an
        // error on the login card instead of a switch.
        if (_registerCard == null || !GodotObject.IsInstanceValid(_registerCard))
        {
            ShowLoginError("注册面板暂不可用");
            return;
        }

        // The flag is set before the tween starts, so SyncLogoVisibilityForActiveCard already
        // treats the register card as active while the login card is still fading out.
        _registerModeActive = true;
        SwitchCard(_loginCard, _registerCard);
        SyncLogoVisibilityForActiveCard();

        // Focus is deferred so the request is made at idle time, after the card has become visible
        // this frame.
        Callable.From(() => { _registerAccountInput?.GrabFocus(); }).CallDeferred();
    }

    private void SwitchToLogin()
    {
        GameLog.D("[LoginScene] SwitchToLogin");
        if (_registerErrorLabel != null)
            _registerErrorLabel.Text = string.Empty;

        // With either card missing there is nothing to switch. The register error has already been
        // cleared above.
        if (_registerCard == null || _loginCard == null) return;

        _registerModeActive = false;
        SwitchCard(_registerCard, _loginCard);
        SyncLogoVisibilityForActiveCard();
        Callable.From(FocusLoginInputs).CallDeferred();
    }

    /// <summary>
    /// A prefilled account, such as one loaded from the cache, moves focus straight to the password
    /// field.
    /// </summary>
    private void FocusLoginInputs()
    {
        if (!string.IsNullOrEmpty(_loginAccountInput?.Text))
            _loginPasswordInput?.GrabFocus();
        else
            _loginAccountInput?.GrabFocus();
    }

    /// <summary>
    /// The pivot is set to each card's centre so the 0.95 scale shrinks toward the middle rather
    /// than the top-left corner.
    /// </summary>
    private void SwitchCard(Control fromCard, Control toCard)
    {
        // pivot 设卡中心
        fromCard.PivotOffset = fromCard.Size / 2f;
        toCard.PivotOffset   = toCard.Size / 2f;

        // Killing both tweens drops a pending hide callback from an earlier switch. Without that,
        // a quick back-and-forth could hide the card that has just been shown.
        _cardHideTween?.Kill();
        _cardShowTween?.Kill();
        var toHide = CreateTween();
        _cardHideTween = toHide;
        toHide.TweenProperty(fromCard, "modulate:a", 0.0f, 0.3);
        toHide.Parallel().TweenProperty(fromCard, "scale", new Vector2(0.95f, 0.95f), 0.3);
        // After the 0.3 s fade the outgoing card is hidden and its scale reset to 1. Logo
        // visibility is then recomputed, now that only one card is visible.
        toHide.TweenCallback(Callable.From(() =>
        {
            fromCard.Visible = false;
            fromCard.Scale = Vector2.One;  // reset
            SyncLogoVisibilityForActiveCard();
        }));

        // The incoming card becomes visible right away at alpha 0 and scale 0.95, then fades and
        // grows to full over the same 0.3 s.
        toCard.Visible = true;
        toCard.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        toCard.Scale = new Vector2(0.95f, 0.95f);
        var toShow = CreateTween();
        _cardShowTween = toShow;
        toShow.TweenProperty(toCard, "modulate:a", 1.0f, 0.3);
        toShow.Parallel().TweenProperty(toCard, "scale", Vector2.One, 0.3);
    }

    // =====================================================================
    // Submit
    // =====================================================================
    private void OnLoginPressed()
    {
        // Busy guard first, then validation. The account is trimmed but the password is used
        // exactly as typed.
        if (_networkBusy) return;
        GameLog.D("[LoginScene] OnLoginPressed");
        var u = _loginAccountInput.Text.Trim();
        var p = _loginPasswordInput.Text;
        if (string.IsNullOrEmpty(u)) { ShowLoginError("请输入账号"); return; }
        if (string.IsNullOrEmpty(p)) { ShowLoginError("请输入密码"); return; }
        _ = PerformLoginAsync(u, p);
    }

    /// <summary>
    /// The first failing rule sets the message and stops. For example, "ab" fails the 3-character
    /// minimum before the QQ field is checked. There is no busy check here; PerformRegisterAsync
    /// does it.
    /// </summary>
    private void OnRegisterPressed()
    {
        GameLog.D("[LoginScene] OnRegisterPressed");
        var a = _registerAccountInput.Text.Trim();
        var q = _registerQqInput.Text.Trim();
        var p = _registerPasswordInput.Text;
        var cdk = _registerActivationInput.Text.Trim();
        if (string.IsNullOrEmpty(a)) { ShowRegisterError("请输入账号"); return; }
        if (a.Length < 3) { ShowRegisterError("账号至少 3 字符"); return; }
        if (string.IsNullOrEmpty(q)) { ShowRegisterError("请输入 QQ 号"); return; }
        if (q.Length < 5 || q.Length > 10) { ShowRegisterError("QQ 号长度需 5-10 位"); return; }
        // QQ must be 5–10 characters that char.IsDigit accepts. The 10-character input limit means
        // the upper bound normally cannot be exceeded by typing.
        if (!q.All(char.IsDigit)) { ShowRegisterError("QQ 号必须为数字"); return; }
        if (string.IsNullOrEmpty(p)) { ShowRegisterError("请输入密码"); return; }
        if (p.Length < 6) { ShowRegisterError("密码至少 6 字符"); return; }
        if (string.IsNullOrEmpty(cdk)) { ShowRegisterError("请输入激活码"); return; }
        // Only the length of the activation code is checked: 19 characters, the length of the
        // four-groups-of-four pattern with three dashes shown in the message. Dash placement is
        // not checked.
        if (cdk.Length != 19) { ShowRegisterError("激活码格式错误 (XXXX-XXXX-XXXX-XXXX)"); return; }
        // 邀请码选填
        string inv = _registerInviteCodeInput?.Text.Trim() ?? string.Empty;
        _ = PerformRegisterAsync(a, q, p, cdk, inv);
    }

    /// <summary>
    /// Besides setting the text, it shows the login card again, because PerformLoginAsync hides the
    /// card during authentication and errors must be visible.
    /// </summary>
    private void ShowLoginError(string msg)
    {
        GameLog.D($"[LoginScene] 登录错误: {msg}");
        if (_loginErrorLabel != null) _loginErrorLabel.Text = msg;
        if (_loginCard != null && !_loginCard.Visible) _loginCard.Visible = true;
    }

    /// <summary>
    /// Hides the card while credentials are being verified and clears any leftover status text.
    /// </summary>
    private void HideLoginCardForTransition()
    {
        if (_loginCard != null)
            _loginCard.Visible = false;
        if (_loginErrorLabel != null)
            _loginErrorLabel.Text = string.Empty;
    }

    private void ShowRegisterError(string msg)
    {
        GameLog.D($"[LoginScene] 注册错误: {msg}");
        if (_registerErrorLabel != null) _registerErrorLabel.Text = msg;
    }

    // =====================================================================
    // CopyMachineCode
    // =====================================================================
    private static string ReadRealMachineCode()
    {
        return MachineCodeService.GetMachineId();
    }

    /// <summary>复制机器码到剪贴板（激活码申请用）。</summary>
    private void CopyMachineCode()
    {
        // Copies the value captured at start-up, not a fresh read of the machine ID.
        DisplayServer.ClipboardSet(_machineCode);
        GameLog.D($"[LoginScene] 复制机器码: {_machineCode}");
        Feedback.Emit(FeedbackEvent.Success, "机器码已复制", "已复制到剪贴板", "拿起");
    }

    // =====================================================================
    // 密码 XOR 混淆（user:// 存储防明文）
    // =====================================================================
    private static string EncodePassword(string plain)
    {
        // Each UTF-8 byte is XORed with key byte i mod key length, then Base64-encoded. For
        // example, byte 3 of the password uses key byte 3, and once the index reaches the key
        // length it wraps back to key byte 0. Empty input gives an empty string.
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        var bytes = Encoding.UTF8.GetBytes(plain);
        var key = Encoding.UTF8.GetBytes(PwdXorKey);
        var enc = new byte[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
            enc[i] = (byte)(bytes[i] ^ key[i % key.Length]);
        return Convert.ToBase64String(enc);
    }

    private static string DecodePassword(string encoded)
    {
        // Reverses EncodePassword: Base64-decode, then XOR with the same cycling key, which
        // restores the original bytes. Malformed Base64 throws, is logged and yields an empty
        // password.
        if (string.IsNullOrEmpty(encoded)) return string.Empty;
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            var key = Encoding.UTF8.GetBytes(PwdXorKey);
            var raw = new byte[bytes.Length];
            for (var i = 0; i < bytes.Length; i++)
                raw[i] = (byte)(bytes[i] ^ key[i % key.Length]);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception e)
        {
            GameLog.E($"[LoginScene] DecodePassword 异常 · {e.GetType().Name} · 返空");
            return string.Empty;
        }
    }

    // =====================================================================
    // Cache（user://login_cache.cfg · 账号 + 密码 XOR 混淆）
    // =====================================================================
    private void LoadCache()
    {
        // Needs both login inputs. With the fallback card these are the plain text inputs built
        // there.
        if (_loginAccountInput == null || _loginPasswordInput == null) return;

        var cfg = new ConfigFile();
        // A missing or unreadable file leaves both fields as they were, and focus then goes to the
        // account input.
        if (cfg.Load(CachePath) == Error.Ok)
        {
            _loginAccountInput.Text = (string)cfg.GetValue("login", "account", string.Empty);
            var encoded = (string)cfg.GetValue("login", "password_xor", string.Empty);
            _loginPasswordInput.Text = DecodePassword(encoded);
        }

        // Focus goes to the first empty field, so a cached account means the user can type the
        // password straight away.
        if (!string.IsNullOrEmpty(_loginAccountInput.Text))
            _loginPasswordInput.GrabFocus();
        else
            _loginAccountInput.GrabFocus();
    }

    /// <summary>
    /// Writes a new ConfigFile each time, so the file holds only the latest account and its encoded
    /// password. Called only after a login or registration succeeds.
    /// </summary>
    private void SaveCache(string account, string password)
    {
        var cfg = new ConfigFile();
        cfg.SetValue("login", "account", account);
        cfg.SetValue("login", "password_xor", EncodePassword(password));
        cfg.Save(CachePath);
        GameLog.D("[LoginScene] SaveCache 完成（账号 + 密码 XOR 混淆存储）");
    }

    // =====================================================================
    // UI Helper
    // =====================================================================

    private static Label MakeInputLabel(string text)
    {
        // Used only by the activation modal, as the left-aligned, vertically centred caption of
        // each input row.
        var lbl = ClassicText.Value(text, 16, HorizontalAlignment.Left, 56);
        lbl.VerticalAlignment = VerticalAlignment.Center;
        return lbl;
    }

    /// <summary>
    /// Anchors all four edges at the parent centre and offsets by half the size. For 238×152 that
    /// gives left -119, right 119, top -76, bottom 76.
    /// </summary>
    private static void CenterCard(Control card, float w, float h)
    {
        card.AnchorLeft = 0.5f; card.AnchorRight = 0.5f;
        card.AnchorTop  = 0.5f; card.AnchorBottom = 0.5f;
        card.OffsetLeft   = -w * 0.5f; card.OffsetRight  =  w * 0.5f;
        card.OffsetTop    = -h * 0.5f; card.OffsetBottom =  h * 0.5f;
    }

    /// <summary>
    /// Returns the texture to draw and its display size at a 342 px design width. The Max(1) clamps
    /// keep a zero-sized texture from dividing by zero.
    /// </summary>
    internal static (Texture2D Texture, Vector2 Size) PrepareLogoTexture(Texture2D rawTex)
    {
        const float LogoDesignW = 342f;
        Vector2 raw = rawTex.GetSize();
        float rawW = Mathf.Max(1f, raw.X);
        float rawH = Mathf.Max(1f, raw.Y);
        var img = rawTex.GetImage();
        if (img != null && !img.IsEmpty())
        {
            Rect2I used = img.GetUsedRect();
            // A crop happens only when the opaque area is non-empty and smaller than the image.
            // Example: 400×200 image, used rect 360×180 at (20,10) → w = 342×360/400 = 307.8, h =
            // 307.8×180/360 = 153.9.
            if (used.Size.X > 0 && used.Size.Y > 0 && (used.Position.X > 0 || used.Position.Y > 0 || used.Size.X < img.GetWidth() || used.Size.Y < img.GetHeight()))
            {
                var atlas = new AtlasTexture
                {
                    Atlas = rawTex,
                    Region = new Rect2(used.Position.X, used.Position.Y, used.Size.X, used.Size.Y),
                };
                float w = LogoDesignW * (used.Size.X / rawW);
                float h = w * ((float)used.Size.Y / used.Size.X);
                return (atlas, OfficialSkinPresets.Vec(w, h));
            }
        }
        // Uncropped path: scale to the design width and keep the aspect ratio, so 400×200 becomes
        // 342×171.
        float drawH = LogoDesignW * (rawH / rawW);
        return (rawTex, OfficialSkinPresets.Vec(LogoDesignW, drawH));
    }

    /// <summary>
    /// Pure function of its arguments: scales the login and register cards between a full and a
    /// compact form by the available height, then fits and places the logo. RelayoutForViewport is
    /// its only caller here, and it stores the result in _lastLayout.
    /// </summary>
    internal static LoginViewportLayout ComputeViewportLayout(
        float vpW,
        float vpH,
        float logoNaturalW,
        float logoNaturalH,
        float loginPanelW,
        float loginPanelH,
        float loginInputH,
        float loginBtnGap,
        float loginBtnH,
        float regW,
        float regBadgeOverhang,
        float regInputH,
        float regSubmitH)
    {
        // Margins are 3% of each dimension, rounded and clamped to 8–24 px. At 1280×720: outerM =
        // 24 (38 clamped), outerV = 22, usable height 676, logo gap round(14.4) = 14.
        float safeW = Mathf.Max(1f, vpW);
        float safeH = Mathf.Max(1f, vpH);
        float outerM = Mathf.Clamp(Mathf.Round(safeW * 0.03f), 8f, 24f);
        float outerV = Mathf.Clamp(Mathf.Round(safeH * 0.03f), 8f, 24f);
        float safeAvailW = Mathf.Max(1f, safeW - outerM * 2f);
        float safeAvailH = Mathf.Max(1f, safeH - outerV * 2f);
        float logoMinGap = Mathf.Clamp(Mathf.Round(safeH * 0.02f), 6f, 16f);

        // 登录卡：完整布局与紧凑布局之间按可用高度插值
        const float fullRow1Y = 58f;
        const float fullRowGap = 18f;
        const float fullErrGap = 10f;
        const float fullHintGap = 4f;
        // With default sizes, the full login stack is 238+10+32 = 280. The compact panel is
        // min(238, 18+34+8+34+4+24+2+24+10) = 158, and the compact stack is 158+6+32 = 196.
        float fullLoginTotalH = loginPanelH + loginBtnGap + loginBtnH;
        const float compactRow1Y = 18f;
        const float compactRowGap = 8f;
        const float compactErrGap = 4f;
        const float compactHintGap = 2f;
        const float hintBottomPad = 10f;
        float compactBtnGap = Mathf.Min(loginBtnGap, 6f);
        float compactPanelH = Mathf.Min(loginPanelH,
            compactRow1Y + loginInputH + compactRowGap + loginInputH + compactErrGap + ERR_LABEL_H + compactHintGap + ERR_LABEL_H + hintBottomPad);
        float compactLoginTotalH = compactPanelH + compactBtnGap + loginBtnH;
        // The space needed for each form includes a capped logo: up to 72 px when full, up to 48
        // px when compact. Below the compact need, loginFit is 0; at or above the full need, it is
        // 1.
        float fullNeedH = fullLoginTotalH + logoMinGap + Mathf.Min(logoNaturalH, 72f);
        float compactNeedH = compactLoginTotalH + logoMinGap + Mathf.Min(logoNaturalH, 48f);
        // Example at 1280×340 with a 342×171 logo: usable height 320, gap 7, full need 280+7+72 =
        // 359, compact need 196+7+48 = 251, so loginFit = (320-251)/108 ≈ 0.64.
        float loginFit = safeAvailH >= fullNeedH
            ? 1f
            : Mathf.Clamp((safeAvailH - compactNeedH) / Mathf.Max(1f, fullNeedH - compactNeedH), 0f, 1f);

        // Each spacing is lerped and rounded to whole pixels. At loginFit 0.64: row1Y = 44, rowGap
        // = 14, so row2Y = 44+34+14 = 92, errY = 134, hintY = 161.
        float row1Y = loginFit >= 1f ? fullRow1Y : Mathf.Round(Mathf.Lerp(compactRow1Y, fullRow1Y, loginFit));
        float rowGap = loginFit >= 1f ? fullRowGap : Mathf.Round(Mathf.Lerp(compactRowGap, fullRowGap, loginFit));
        float errGap = loginFit >= 1f ? fullErrGap : Mathf.Round(Mathf.Lerp(compactErrGap, fullErrGap, loginFit));
        float hintGap = loginFit >= 1f ? fullHintGap : Mathf.Round(Mathf.Lerp(compactHintGap, fullHintGap, loginFit));
        float btnFloatGap = loginFit >= 1f ? loginBtnGap : Mathf.Round(Mathf.Lerp(compactBtnGap, loginBtnGap, loginFit));
        float row2Y = row1Y + loginInputH + rowGap;
        float errY = row2Y + loginInputH + errGap;
        float hintY = errY + ERR_LABEL_H + hintGap;
        float stackBottom = hintY + ERR_LABEL_H + hintBottomPad;
        // The panel never gets shorter than the stacked rows plus padding. At 0.64 the stack ends
        // at 195 and the lerped height is 209, so 209 wins, and the buttons sit at 209+9.
        float panelH = loginFit >= 1f
            ? loginPanelH
            : Mathf.Max(stackBottom, Mathf.Round(Mathf.Lerp(compactPanelH, loginPanelH, loginFit)));
        float btnY = panelH + btnFloatGap;
        float loginTotalH = btnY + loginBtnH;

        // Logo：按剩余高度等比缩放，太小则隐藏
        float logoMaxW = Mathf.Min(logoNaturalW, safeAvailW);
        float logoBudgetH = Mathf.Max(0f, safeAvailH - loginTotalH - logoMinGap);
        float logoScale = logoNaturalW > 0f && logoNaturalH > 0f
            ? Mathf.Min(1f, Mathf.Min(logoMaxW / logoNaturalW, logoBudgetH / logoNaturalH))
            : 0f;
        float logoW = Mathf.Floor(logoNaturalW * Mathf.Max(0f, logoScale));
        float logoH = Mathf.Floor(logoNaturalH * Mathf.Max(0f, logoScale));
        // A logo under 16 px on either side is dropped entirely, and its size is zeroed so it
        // reserves no space in the group.
        bool showLogo = logoW >= 16f && logoH >= 16f;
        if (!showLogo) { logoW = 0f; logoH = 0f; }

        float logoX = Mathf.Round((safeW - logoW) * 0.5f);
        float loginCardX = Mathf.Round((safeW - loginPanelW) * 0.5f);
        // The login panel, not the whole stack, is centred vertically, and the logo sits one gap
        // above it.
        float centeredCardY = Mathf.Round(safeH * 0.5f - panelH * 0.5f);
        float centeredLogoY = showLogo ? centeredCardY - logoMinGap - logoH : centeredCardY;
        float groupTop = showLogo ? centeredLogoY : centeredCardY;
        float groupBottom = centeredCardY + loginTotalH;
        float logoY;
        float loginCardY;
        // When that centred group fits inside the vertical margins it is used as is. Otherwise the
        // logo and the whole login stack are re-centred as one block in the usable height and
        // clamped so the top stays between 0 and viewport height minus block height.
        if (groupTop >= outerV && groupBottom <= safeH - outerV)
        {
            logoY = centeredLogoY;
            loginCardY = centeredCardY;
        }
        else
        {
            float groupH = (showLogo ? logoH + logoMinGap : 0f) + loginTotalH;
            float top = outerV + Mathf.Round((safeAvailH - groupH) * 0.5f);
            float maxTop = Mathf.Max(0f, safeH - groupH);
            top = Mathf.Clamp(top, 0f, maxTop);
            logoY = showLogo ? top : 0f;
            loginCardY = showLogo ? top + logoH + logoMinGap : top;
        }

        // 注册卡：完整布局与紧凑布局之间按可用高度插值
        const float fullRegRow1Y = 42f;
        const float fullRegRowGap = 10f;
        const float fullRegHintGap = 8f;
        const float fullRegSubmitGap = 8f;
        // The full register body uses the same formula as BuildRegisterCard, 374 + input height +
        // 10, so at full fit the relayout matches the build positions exactly.
        float fullRegBodyH = 374f + regInputH + 10f;
        float fullRegTotalH = regBadgeOverhang + fullRegBodyH;
        const float compactRegRow1Y = 30f;
        const float compactRegRowGap = 2f;
        const float compactRegHintGap = 2f;
        const float compactRegSubmitGap = 2f;
        const float regBottomPad = 8f;
        float compactRegStride = regInputH + compactRegRowGap;
        // Compact register body with defaults: 30 + 5×36 + 34 + 2 + 24 + 24 + 2 + 46 + 8 = 350, so
        // the compact card is 364 against a full 432. At 376 usable height, regFit = (376-364)/68
        // ≈ 0.18.
        float compactRegBodyH = compactRegRow1Y + 5f * compactRegStride + regInputH + compactRegHintGap
            + ERR_LABEL_H + ERR_LABEL_H + compactRegSubmitGap + regSubmitH + regBottomPad;
        float compactRegTotalH = regBadgeOverhang + compactRegBodyH;
        float regFit = safeAvailH >= fullRegTotalH
            ? 1f
            : Mathf.Clamp((safeAvailH - compactRegTotalH) / Mathf.Max(1f, fullRegTotalH - compactRegTotalH), 0f, 1f);

        float regRowStartY = regFit >= 1f ? fullRegRow1Y : Mathf.Round(Mathf.Lerp(compactRegRow1Y, fullRegRow1Y, regFit));
        float regRowGap = regFit >= 1f ? fullRegRowGap : Mathf.Round(Mathf.Lerp(compactRegRowGap, fullRegRowGap, regFit));
        float regHintGap = regFit >= 1f ? fullRegHintGap : Mathf.Round(Mathf.Lerp(compactRegHintGap, fullRegHintGap, regFit));
        float regSubmitGap = regFit >= 1f ? fullRegSubmitGap : Mathf.Round(Mathf.Lerp(compactRegSubmitGap, fullRegSubmitGap, regFit));
        float regRowStride = regInputH + regRowGap;
        // Five strides reach the machine row (index 5); its own height then leads to the QQ hint,
        // the error label one label height lower and the submit button below that.
        float regHintY = regRowStartY + 5f * regRowStride + regInputH + regHintGap;
        float regErrY = regHintY + ERR_LABEL_H;
        float regSubmitY = regErrY + ERR_LABEL_H + regSubmitGap;
        float regStackBottom = regSubmitY + regSubmitH + regBottomPad;
        float regBodyH = regFit >= 1f
            ? fullRegBodyH
            : Mathf.Max(regStackBottom, Mathf.Round(Mathf.Lerp(compactRegBodyH, fullRegBodyH, regFit)));
        float regTotalH = regBadgeOverhang + regBodyH;
        float regX = Mathf.Round((safeW - regW) * 0.5f);
        // The register card is centred on the whole viewport, not inside the margins, and clamped
        // so its top never goes above 0.
        float regY = Mathf.Clamp(Mathf.Round((safeH - regTotalH) * 0.5f), 0f, Mathf.Max(0f, safeH - regTotalH));

        // The logo stays visible over the register card only if its bottom plus 6 px stays above
        // the card's top. Otherwise it is hidden while the register card shows.
        bool hideLogoWhenRegisterVisible = !showLogo || logoY + logoH + 6f > regY;
        return new LoginViewportLayout(
            showLogo, logoX, logoY, logoW, logoH,
            loginCardX, loginCardY, loginPanelW, panelH,
            row1Y, row2Y, errY, hintY,
            btnFloatGap, btnY, loginTotalH,
            regX, regY, regW, regBodyH, regTotalH,
            regRowStartY, regRowStride, regHintY,
            regErrY, regSubmitY,
            hideLogoWhenRegisterVisible);
    }

    /// <summary>
    /// Listens both to this control's Resized and to the viewport's SizeChanged. Either can fire
    /// when the window changes, and both lead to the same relayout.
    /// </summary>
    private void BindViewportSignals()
    {
        if (_viewportSignalsBound) return;

        _viewportSignalsBound = true;
        Resized += OnViewportResized;
        var viewport = GetViewport();
        if (viewport != null)
            viewport.SizeChanged += OnViewportResized;
    }

    private void OnViewportResized()
    {
        // Signals can arrive while the node is leaving the tree; layout is skipped then.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
            return;

        RelayoutForViewport();
    }

    /// <summary>
    /// Fallback chain: own Size, then the viewport rect, then a fixed 960-high size whose width
    /// adds ResolutionPresets.ChatTotal to 1280. The last case is used only when both sizes are
    /// under 1 px.
    /// </summary>
    private Vector2 GetLogicalViewportSize()
    {
        Vector2 size = Size;
        if (size.X < 1f || size.Y < 1f)
            size = GetViewportRect().Size;
        if (size.X < 1f || size.Y < 1f)
            size = OfficialSkinPresets.Vec(1280 + ResolutionPresets.ChatTotal, 960f);
        return size;
    }

    /// <summary>
    /// Recomputes the layout and moves existing controls. Outer cards get a full rectangle, inner
    /// controls only a new Y, because widths and X positions stay as they were built.
    /// </summary>
    private void RelayoutForViewport()
    {
        Vector2 viewport = GetLogicalViewportSize();
        var layout = ComputeViewportLayout(
            viewport.X,
            viewport.Y,
            _logoNaturalSize.X,
            _logoNaturalSize.Y,
            _loginPanelW,
            _loginPanelH,
            _loginInputH,
            _loginBtnGap,
            _loginBtnH,
            _regW,
            _regBadgeOverhang,
            _regInputH,
            _regSubmitH);
        _lastLayout = layout;
        _hasLayout = true;

        // Once EnterMainScene hands the logo to the carrier, its parent is no longer this control
        // and the logo is no longer positioned here.
        if (_logo != null && GodotObject.IsInstanceValid(_logo) && _logo.GetParent() == this)
            PlaceTopLeftControl(_logo, layout.LogoX, layout.LogoY, layout.LogoW, layout.LogoH);

        if (_loginCard != null && GodotObject.IsInstanceValid(_loginCard))
        {
            // A valid background panel means the skinned card was built, and every piece gets a
            // layout-driven Y. Without it the fallback card is just centred and clamped on screen.
            if (_loginBgPanel != null && GodotObject.IsInstanceValid(_loginBgPanel))
            {
                PlaceTopLeftControl(_loginCard, layout.LoginCardX, layout.LoginCardY, layout.LoginPanelW, layout.LoginTotalH);
                PlaceTopLeftControl(_loginBgPanel, 0f, 0f, layout.LoginPanelW, layout.LoginPanelH);
                if (_loginAccLabel != null && GodotObject.IsInstanceValid(_loginAccLabel))
                    _loginAccLabel.Position = OfficialSkinPresets.Vec(_loginAccLabel.Position.X, layout.LoginRow1Y + (_loginInputH - _loginAccLabelSize.Y) * 0.5f);
                if (_loginAccBox != null && GodotObject.IsInstanceValid(_loginAccBox))
                    _loginAccBox.Position = OfficialSkinPresets.Vec(_loginAccBox.Position.X, layout.LoginRow1Y);
                if (_loginPwdLabel != null && GodotObject.IsInstanceValid(_loginPwdLabel))
                    _loginPwdLabel.Position = OfficialSkinPresets.Vec(_loginPwdLabel.Position.X, layout.LoginRow2Y + (_loginInputH - _loginPwdLabelSize.Y) * 0.5f);
                if (_loginPwdBox != null && GodotObject.IsInstanceValid(_loginPwdBox))
                    _loginPwdBox.Position = OfficialSkinPresets.Vec(_loginPwdBox.Position.X, layout.LoginRow2Y);
                if (_loginErrorLabel != null && GodotObject.IsInstanceValid(_loginErrorLabel))
                    _loginErrorLabel.Position = OfficialSkinPresets.Vec(_loginErrorLabel.Position.X, layout.LoginErrY);
                if (_loginKeyHint != null && GodotObject.IsInstanceValid(_loginKeyHint))
                    _loginKeyHint.Position = OfficialSkinPresets.Vec(_loginKeyHint.Position.X, layout.LoginHintY);
                if (_loginRegisterEntryBtn != null && GodotObject.IsInstanceValid(_loginRegisterEntryBtn))
                    _loginRegisterEntryBtn.Position = OfficialSkinPresets.Vec(_loginRegisterEntryBtn.Position.X, layout.LoginBtnY);
                if (_loginButton != null && GodotObject.IsInstanceValid(_loginButton))
                    _loginButton.Position = OfficialSkinPresets.Vec(_loginButton.Position.X, layout.LoginBtnY);
            }
            else
            {
                Vector2 cardSize = _loginCard.Size.X > 1f && _loginCard.Size.Y > 1f
                    ? _loginCard.Size
                    : OfficialSkinPresets.Vec(238f, 152f);
                float x = Mathf.Clamp(Mathf.Round((viewport.X - cardSize.X) * 0.5f), 0f, Mathf.Max(0f, viewport.X - cardSize.X));
                float y = Mathf.Clamp(Mathf.Round((viewport.Y - cardSize.Y) * 0.5f), 0f, Mathf.Max(0f, viewport.Y - cardSize.Y));
                PlaceTopLeftControl(_loginCard, x, y, cardSize.X, cardSize.Y);
            }
        }

        if (_registerCard != null && GodotObject.IsInstanceValid(_registerCard)
        && _registerTipsPanel != null && GodotObject.IsInstanceValid(_registerTipsPanel))
        {
            PlaceTopLeftControl(_registerCard, layout.RegX, layout.RegY, layout.RegW, layout.RegTotalH);
            PlaceTopLeftControl(_registerTipsPanel, 0f, _regBadgeOverhang, layout.RegW, layout.RegBodyH);

            if (_registerCloseBtn != null && GodotObject.IsInstanceValid(_registerCloseBtn))
            {
                // The close button sits 2 px above the first row but stays 4–10 px below the panel
                // top. Full layout: 42-25-2 = 15 → 10. Compact: 30-25-2 = 3 → 4.
                float tightCloseY = Mathf.Min(10f, Mathf.Max(4f, layout.RegRowStartY - _regCloseSize.Y - 2f));
                _registerCloseBtn.Position = OfficialSkinPresets.Vec(_registerCloseBtn.Position.X, _regBadgeOverhang + tightCloseY);
            }

            // Row i goes to RegRowStartY + i × stride, which is why _registerRowControls must be
            // filled in on-screen order.
            for (int i = 0; i < _registerRowControls.Count; i++)
            {
                float y = layout.RegRowStartY + i * layout.RegRowStride;
                var (labelCtrl, boxCtrl) = _registerRowControls[i];
                if (GodotObject.IsInstanceValid(labelCtrl))
                    labelCtrl.Position = OfficialSkinPresets.Vec(labelCtrl.Position.X, y);
                if (GodotObject.IsInstanceValid(boxCtrl))
                    boxCtrl.Position = OfficialSkinPresets.Vec(boxCtrl.Position.X, y);
            }
            if (_registerCopyBtn != null && GodotObject.IsInstanceValid(_registerCopyBtn))
            {
                // 机器码行是第 6 行（索引 5）
                float machineRowY = layout.RegRowStartY + 5 * layout.RegRowStride;
                _registerCopyBtn.Position = OfficialSkinPresets.Vec(_registerCopyBtn.Position.X, machineRowY + _regCopyBtnOffsetY);
            }
            if (_registerQqHint != null && GodotObject.IsInstanceValid(_registerQqHint))
                _registerQqHint.Position = OfficialSkinPresets.Vec(_registerQqHint.Position.X, layout.RegHintLocalY);
            if (_registerErrorLabel != null && GodotObject.IsInstanceValid(_registerErrorLabel))
                _registerErrorLabel.Position = OfficialSkinPresets.Vec(_registerErrorLabel.Position.X, layout.RegErrLocalY);
            if (_registerSubmitBtn != null && GodotObject.IsInstanceValid(_registerSubmitBtn))
                _registerSubmitBtn.Position = OfficialSkinPresets.Vec(_registerSubmitBtn.Position.X, layout.RegSubmitLocalY);
        }

        SyncLogoVisibilityForActiveCard();
        // A visible server config panel is re-fitted and re-centred after the rest of the screen
        // moves.
        if (_serverConfigPanel != null && GodotObject.IsInstanceValid(_serverConfigPanel) && _serverConfigPanel.Visible)
            _serverConfigPanel.FitAndCenter();
    }

    /// <summary>
    /// The register card counts as active when the mode flag is set, or when it is visible and the
    /// login card is not. Only the register case can apply the HideLogoWhenRegisterVisible rule.
    /// </summary>
    private void SyncLogoVisibilityForActiveCard()
    {
        if (_logo == null || !GodotObject.IsInstanceValid(_logo) || _logo.GetParent() != this || !_hasLayout)
            return;

        bool registerVisible = _registerModeActive
            || (_registerCard != null
                && GodotObject.IsInstanceValid(_registerCard)
                && _registerCard.Visible
                && (_loginCard == null || !GodotObject.IsInstanceValid(_loginCard) || !_loginCard.Visible));

        _logo.Visible = registerVisible
            ? (_lastLayout.ShowLogo && !_lastLayout.HideLogoWhenRegisterVisible)
            : _lastLayout.ShowLogo;
    }

    /// <summary>
    /// Zero anchors make the offsets absolute within the parent. The minimum size, offsets,
    /// Position and Size are all set so no container or stale minimum can override the rectangle.
    /// </summary>
    private static void PlaceTopLeftControl(Control ctrl, float x, float y, float w, float h)
    {
        ctrl.AnchorLeft = 0f;
        ctrl.AnchorTop = 0f;
        ctrl.AnchorRight = 0f;
        ctrl.AnchorBottom = 0f;
        ctrl.CustomMinimumSize = OfficialSkinPresets.Vec(w, h);
        ctrl.OffsetLeft = x;
        ctrl.OffsetTop = y;
        ctrl.OffsetRight = x + w;
        ctrl.OffsetBottom = y + h;
        ctrl.Position = OfficialSkinPresets.Vec(x, y);
        ctrl.Size = OfficialSkinPresets.Vec(w, h);
    }

    // =====================================================================
    // Lifecycle：登录页持有独立的取消令牌
    // =====================================================================
    private CancellationTokenSource _lifecycleCts;
    /// <summary>
    /// The same delegate instance is given to SetLoginErrorHandler and later to
    /// ClearLoginErrorHandler, so removal can match the exact handler registered.
    /// </summary>
    private Func<ErrorDto, bool> _cachedLoginErrorHandler;

    /// <summary>
    /// Created lazily on first use. All login, register and activation calls share this source, so
    /// one Cancel in _ExitTree reaches all of them.
    /// </summary>
    private CancellationToken GetLifecycleToken()
    {
        return (_lifecycleCts ??= new CancellationTokenSource()).Token;
    }

    public override void _ExitTree()
    {
        // Unsubscribes with the same method group that was added, so no resize signal calls back
        // into a node that has left the tree.
        if (_viewportSignalsBound)
        {
            _viewportSignalsBound = false;
            Resized -= OnViewportResized;
            var viewport = GetViewport();
            if (viewport != null)
                viewport.SizeChanged -= OnViewportResized;
        }
        // 取消并释放登录页尚未完成的异步登录/注册
        var cts = Interlocked.Exchange(ref _lifecycleCts, null);
        if (cts != null)
        {
            try { cts.Cancel(); } catch { /* ignore */ }
            try { cts.Dispose(); } catch { /* ignore */ }
        }
        // 摘掉登录页的错误推送订阅，避免回调到已离树的实例
        var handler = _cachedLoginErrorHandler;
        _cachedLoginErrorHandler = null;
        if (handler != null)
            NetworkAutoload.Instance?.ClearLoginErrorHandler(handler);
        base._ExitTree();
    }

    // =====================================================================
    // InitNetwork
    // =====================================================================
    private void InitNetwork()
    {
        // Without the network autoload the error is shown and no error handler is registered.
        var network = NetworkAutoload.Instance;
        if (network == null)
        {
            GameLog.E("[LoginScene.Network] NetworkAutoload.Instance null · 检查 project.godot autoload 注册");
            ShowLoginError("网络模块未启动");
            return;
        }

        // 显示上一次被踢下线的原因（如有）
        var kickedReason = network.ConsumeLastKickedReason();
        // Shows why the last session was kicked; consuming the reason stops it from appearing
        // again on the next visit.
        if (!string.IsNullOrEmpty(kickedReason))
            ShowLoginError($"已被踢下线: {kickedReason}");

        // 登录页的错误推送处理；handler 缓存到字段，_ExitTree 时摘钩
        if (_cachedLoginErrorHandler == null)
            _cachedLoginErrorHandler = TryHandleLoginErrorPush;
        // Registers this screen for pushed server errors. TryHandleLoginErrorPush returns false
        // once no card is showing.
        network.SetLoginErrorHandler(_cachedLoginErrorHandler);

        // Only starts the connection. Readiness is awaited later in PerformLoginAsync and
        // PerformRegisterAsync through WaitForLoginConnectionAsync.
        var connErr = network.Connect("");
        if (connErr != Error.Ok)
        {
            ShowLoginError($"无法连接服务器 · err={connErr}");
            return;
        }
    }

    /// <summary>全局踢下线后回到登录页时调用：切回登录卡、显示原因，连接已断开则重连。</summary>
    public void OnGlobalKickedAcknowledged(string reason)
    {
        // The displayed reason is the argument if it is non-blank, then the stored kick reason,
        // then a built-in default. The stored reason is consumed in every case.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;

        var network = NetworkAutoload.Instance;
        string kickReason = network?.ConsumeLastKickedReason();
        string displayReason = !string.IsNullOrWhiteSpace(reason) ? reason
            : (!string.IsNullOrWhiteSpace(kickReason) ? kickReason : "账号在另一处登录");

        if (_registerCard != null && GodotObject.IsInstanceValid(_registerCard)
            && _registerCard.Visible)
            SwitchToLogin();

        ShowLoginError($"已被踢下线: {displayReason}");

        // Reconnects only when the socket is closed. A reconnect failure is appended to the same
        // message.
        if (network != null && !network.IsOpen)
        {
            var err = network.Connect("");
            if (err != Error.Ok)
                ShowLoginError($"已被踢下线: {displayReason}（重连失败 err={err}）");
        }
    }

    // =====================================================================
    // PerformLoginAsync
    // =====================================================================
    private async Task PerformLoginAsync(string username, string password)
    {
        // Sets the busy flag and disables the button before the first await, so re-entry from
        // Enter or a click is rejected until the finally block runs.
        if (_networkBusy) return;
        _networkBusy = true;
        _loginButton.Disabled = true;
        _loginErrorLabel.Text = "正在连接服务器…";

        var ct = GetLifecycleToken();
        try
        {
            var loginWatch = Stopwatch.StartNew();
            var network = NetworkAutoload.Instance;
            GameLog.I($"[LoginScene.Network] 点击登录 · 已连接={network?.IsOpen ?? false}");

            if (network != null)
            {
                // 等待登录连接就绪
                bool ok = await network.WaitForLoginConnectionAsync(ct);
                // Every await can resume after the scene has been freed or cancelled, so node
                // state is checked before the UI is touched again.
                if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
                if (!ok)
                {
                    ShowLoginError("未连接服务器");
                    return;
                }
            }

            // 等连接后可能已离开场景（取消）或连接已断 → 直接结束
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            // This also catches a missing network instance, which skipped the wait above.
            if (network == null || !network.IsOpen)
            {
                ShowLoginError("未连接服务器");
                return;
            }

            _loginErrorLabel.Text = "正在验证账号并进入世界…";
            HideLoginCardForTransition();

            // Shares the lifecycle token, so leaving the scene cancels the request, which then
            // ends in the OperationCanceledException handler.
            var result = await LoginNetworkBridge.LoginAsync(username, password, ct);

            // 登录成功后若已离开登录场景，回滚本次登录态
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
            {
                // If authentication succeeded but the screen is gone, the new session is undone so
                // it cannot stay active without a scene.
                if (result.Success)
                    RollbackAbortedLoginEntry(result.SessionSnapshot, result.ConnectionGen, "login_scene_exit_after_auth");
                return;
            }

            if (!result.Success)
            {
                // An unactivated account opens the activation modal. The finally block still
                // clears busy and enables the button, so the modal's submit can run.
                if (result.NeedActivation)
                {
                    GameLog.D($"[LoginScene.Network] 账号未激活 · 弹激活框 · username={username}");
                    _loginErrorLabel.Text = "";
                    ShowActivationModal(username, password);
                    return;
                }
                ShowLoginError(result.ErrorMessage ?? "登录失败");
                return;
            }

            // await 期间连接可能断开或被踢：会话失效时不切主场景
            if (ClientStore.Instance == null || !ClientStore.Instance.IsLiveSessionValid(result.SessionSnapshot, result.ConnectionGen))
            {
                // The session can be replaced or dropped while LoginAsync is awaited. The snapshot
                // and connection generation from the result must still match the live session
                // before entering.
                RollbackAbortedLoginEntry(result.SessionSnapshot, result.ConnectionGen, "login_entry_aborted");
                ShowLoginError("登录会话已失效，请重新登录");
                return;
            }

            // Credentials are cached only after a login that leads into the main scene, never
            // after a failed one.
            SaveCache(username, password);
            GameLog.I($"[LoginScene.Network] 登录完成，进入世界 · 耗时={loginWatch.ElapsedMilliseconds}ms");
            // The callback runs only if the session goes stale after the visuals have been handed
            // over, and reports it on the login card.
            EnterMainScene(result.SessionSnapshot, result.ConnectionGen,
                () => ShowLoginError("登录会话已失效，请重新登录"));
        }
        catch (OperationCanceledException)
        {
            // 登录操作因场景离开主动取消，忽略
            GameLog.D("[LoginScene.Network] 登录操作因场景离开已取消");
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with their type, and a message is shown only if the
            // screen is still in the tree.
            GameLog.E($"[LoginScene.Network] 登录流程异常 · {ex.GetType().Name}: {ex.Message}");
            if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                ShowLoginError("登录异常，请重试");
        }
        finally
        {
            // Runs on every path, success included. The button is checked with IsInstanceValid
            // because the scene may already be changing.
            if (GodotObject.IsInstanceValid(_loginButton)) _loginButton.Disabled = false;
            _networkBusy = false;
            GameLog.D("[LoginScene.Network] 登录操作结束 · 按钮恢复");
        }
    }

    // =====================================================================
    // PerformRegisterAsync
    // =====================================================================
    private async Task PerformRegisterAsync(string account, string qq, string password, string activation, string inviteCode = null)
    {
        // Shares the busy flag with login and activation, so only one of the three network flows
        // runs at a time.
        if (_networkBusy) return;
        _networkBusy = true;
        _registerErrorLabel.Text = "注册中...";

        var ct = GetLifecycleToken();
        try
        {
            var network = NetworkAutoload.Instance;
            if (network != null)
            {
                bool ok = await network.WaitForLoginConnectionAsync(ct);
                if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
                if (!ok)
                {
                    ShowRegisterError("未连接服务器,请检查服务端是否启动");
                    return;
                }
            }

            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            if (network == null || !network.IsOpen)
            {
                ShowRegisterError("未连接服务器,请检查服务端是否启动");
                return;
            }

            // Arguments go in the order activation code, QQ, account, password, invite code.
            var result = await LoginNetworkBridge.RegisterAsync(activation, qq, account, password, inviteCode, ct);
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;

            if (!result.Success)
            {
                ShowRegisterError(result.ErrorMessage ?? "注册失败");
                return;
            }

            // Cached as soon as registration succeeds, before the automatic login, so the account
            // stays prefilled even if that login fails.
            SaveCache(account, password);
            _registerErrorLabel.Text = "注册成功,自动登录...";

            // Automatic login with the same credentials and token. The same stale-session and
            // rollback checks as PerformLoginAsync follow.
            var loginResult = await LoginNetworkBridge.LoginAsync(account, password, ct);
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
            {
                // 自动登录已成功但场景已离开 → 回滚登录态
                if (loginResult.Success)
                    RollbackAbortedLoginEntry(loginResult.SessionSnapshot, loginResult.ConnectionGen, "register_scene_exit_after_auth");
                return;
            }
            if (!loginResult.Success)
            {
                ShowRegisterError(loginResult.ErrorMessage ?? "自动登录失败");
                return;
            }

            if (ClientStore.Instance == null || !ClientStore.Instance.IsLiveSessionValid(loginResult.SessionSnapshot, loginResult.ConnectionGen))
            {
                RollbackAbortedLoginEntry(loginResult.SessionSnapshot, loginResult.ConnectionGen, "register_auto_login_entry_aborted");
                ShowRegisterError("登录会话已失效，请重新登录");
                return;
            }

            EnterMainScene(loginResult.SessionSnapshot, loginResult.ConnectionGen,
                () => ShowRegisterError("登录会话已失效，请重新登录"));
        }
        catch (OperationCanceledException)
        {
            // 注册操作因场景离开主动取消，忽略
            GameLog.D("[LoginScene.Network] 注册操作因场景离开已取消");
        }
        catch (Exception ex)
        {
            GameLog.E($"[LoginScene.Network] 注册流程异常 · {ex.GetType().Name}: {ex.Message}");
            if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                ShowRegisterError("注册异常，请重试");
        }
        finally
        {
            // Only the busy flag is reset; the register flow never disables a button.
            _networkBusy = false;
        }
    }

    /// <summary>登录成功但未能进入主场景时回滚本次登录态。
    /// 仅当快照持有 token 时回滚客户端会话，随后中止登录入口的重连。</summary>
    private static void RollbackAbortedLoginEntry(SessionGenSnapshot expectedSnap, long expectedConnGen, string reason)
    {
        // Client session state is rolled back only when the snapshot carries a token. The
        // reconnect abort below runs either way.
        if (expectedSnap.HasToken)
        {
            ClientStore.Instance?.RollbackFailedLoginIfMatching(expectedSnap);
            StaticDataClient.TryClearSessionIfCurrent(expectedSnap);
        }
        NetworkAutoload.Instance?.AbortLoginEntryReconnectIfMatching(expectedConnGen, expectedSnap, reason);
    }

    private void EnterMainScene(SessionGenSnapshot expectedSnap, long expectedConnGen,
        Action onAborted = null)
    {
        // Checked before anything moves. A stale session rolls back and reports without touching
        // the background or logo.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
            || ClientStore.Instance == null
            || !ClientStore.Instance.IsLiveSessionValid(expectedSnap, expectedConnGen))
        {
            GameLog.W("[LoginScene.Network] EnterMainScene 搬迁前会话已失效，中止进入主世界并回滚登录态");
            RollbackAbortedLoginEntry(expectedSnap, expectedConnGen, "enter_main_scene_pre_adopt_aborted");
            onAborted?.Invoke();
            return;
        }

        GameLog.D("[LoginScene.Network] EnterMainScene · 跳 main.tscn");
        // The original parent and child index are saved so an abort can put each node back at the
        // same draw order.
        var bgOrigParent = GodotObject.IsInstanceValid(_bgFx) ? _bgFx.GetParent() : null;
        int bgOrigIndex = GodotObject.IsInstanceValid(_bgFx) ? _bgFx.GetIndex() : -1;
        var logoOrigParent = GodotObject.IsInstanceValid(_logo) ? _logo.GetParent() : null;
        int logoOrigIndex = GodotObject.IsInstanceValid(_logo) ? _logo.GetIndex() : -1;
        LoginForegroundCarrier carrier;
        carrier = LoginForegroundCarrier.GetOrCreate(GetTree());
        carrier.Adopt(_bgFx, fullRect: true);
        // logo 交给 carrier 前，按当前布局结果强制可见
        if (GodotObject.IsInstanceValid(_logo) && _hasLayout && _lastLayout.ShowLogo)
            _logo.Visible = true;
        // Both nodes go to the carrier, obtained from the scene tree, before the scene change. The
        // abort path removes them from their current parent and re-adds them here.
        carrier.Adopt(_logo, fullRect: false);
        // The scene change is deferred to idle time, and the session is checked again there
        // because it can expire between now and then.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
                || ClientStore.Instance == null
                || !ClientStore.Instance.IsLiveSessionValid(expectedSnap, expectedConnGen))
            {
                GameLog.W("[LoginScene.Network] EnterMainScene CallDeferred 前会话已失效，回滚登录态、取消 ChangeSceneToFile 并还原登录视觉层");
                AbortPostAdoptSceneAndRestoreVisuals("enter_main_scene_deferred_aborted");
                return;
            }

            var tree = GetTree();
            // A missing tree counts as a failure, so the restore path also runs when GetTree
            // returns null.
            var loadErr = tree?.ChangeSceneToFile(MainScene) ?? Error.Failed;
            if (loadErr != Error.Ok)
            {
                GameLog.E($"[LoginScene.Network] EnterMainScene ChangeSceneToFile({MainScene}) 失败 err={loadErr}，回滚登录态并还原登录视觉层");
                AbortPostAdoptSceneAndRestoreVisuals("enter_main_scene_change_failed");
            }
        }).CallDeferred();

        // 切场失败或会话失效：回滚登录态、把背景和 logo 还给原父节点、释放 carrier、解锁按钮
        void AbortPostAdoptSceneAndRestoreVisuals(string rollbackReason)
        {
            // Undoes the login, then puts the visuals back. The order keeps a failed entry from
            // leaving a live session behind the login screen.
            RollbackAbortedLoginEntry(expectedSnap, expectedConnGen, rollbackReason);

            if (GodotObject.IsInstanceValid(_bgFx) && bgOrigParent != null && GodotObject.IsInstanceValid(bgOrigParent))
            {
                _bgFx.GetParent()?.RemoveChild(_bgFx);
                bgOrigParent.AddChild(_bgFx);
                // The saved index is reapplied only if it is still in range for the parent's
                // current child count; otherwise the node stays last.
                if (bgOrigIndex >= 0 && bgOrigIndex < bgOrigParent.GetChildCount())
                    bgOrigParent.MoveChild(_bgFx, bgOrigIndex);
            }
            if (GodotObject.IsInstanceValid(_logo) && logoOrigParent != null && GodotObject.IsInstanceValid(logoOrigParent))
            {
                _logo.GetParent()?.RemoveChild(_logo);
                logoOrigParent.AddChild(_logo);
                if (logoOrigIndex >= 0 && logoOrigIndex < logoOrigParent.GetChildCount())
                    logoOrigParent.MoveChild(_logo, logoOrigIndex);
            }
            if (GodotObject.IsInstanceValid(carrier))
                carrier.QueueFree();

            // UI recovery happens only if the screen is still alive. RelayoutForViewport
            // repositions the restored logo, because its parent is this control again.
            if (GodotObject.IsInstanceValid(this) && IsInsideTree())
            {
                RelayoutForViewport();
                if (GodotObject.IsInstanceValid(_loginButton)) _loginButton.Disabled = false;
                _networkBusy = false;
                onAborted?.Invoke();
            }
        }
    }

    // =====================================================================
    // 未激活 → 弹激活 modal（QQ + 激活码 双输入）
    // 激活成功后自动重新登录
    // =====================================================================
    private void ShowActivationModal(string username, string password)
    {
        // The modal root is tracked so Esc closes it and Enter is not passed to the login card
        // while it is open.
        var modal = ClassicPanelTemplate.MakeModalOverlay(this, 440, false);
        TrackActiveModal(modal.Root);

        var title = ClassicText.Title("激活账号", 20, HorizontalAlignment.Center);
        modal.ContentBox.AddChild(title);

        var tip = new Label
        {
            Text = $"账号「{username}」尚未激活\n请输入激活码并绑定 QQ 后进入游戏",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        tip.AddThemeFontSizeOverride("font_size", 16);
        ClassicPanelTemplate.ApplyColor(tip, "font_color", ClassicColorRules.WHITE);
        modal.ContentBox.AddChild(tip);

        // ── QQ 输入 ──
        var qqRow = ClassicPanelTemplate.HBox();
        qqRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        ClassicPanelTemplate.ApplyConstant(qqRow, "separation", 4);
        qqRow.AddChild(MakeInputLabel("QQ 号"));
        // Max lengths 10 and 19 match the QQ and activation-code length rules checked on submit.
        LineEdit qqInput = ClassicPanelTemplate.MakeTextInput("", false, 10);
        qqRow.AddChild(qqInput);
        modal.ContentBox.AddChild(qqRow);

        // ── 激活码输入 ──
        var codeRow = ClassicPanelTemplate.HBox();
        codeRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        ClassicPanelTemplate.ApplyConstant(codeRow, "separation", 4);
        codeRow.AddChild(MakeInputLabel("激活码"));
        LineEdit codeInput = ClassicPanelTemplate.MakeTextInput("", false, 19);
        codeRow.AddChild(codeInput);
        modal.ContentBox.AddChild(codeRow);

        Label errLabel = OfficialLoginSkinHelper.MakeHkLabel(string.Empty,
            16, ClassicColorRules.DANGER, HorizontalAlignment.Center, 0f, true);
        errLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        errLabel.CustomMinimumSize = new Vector2(0f, ERR_LABEL_H);
        modal.ContentBox.AddChild(errLabel);

        var btnRow = ClassicPanelTemplate.HBox();
        btnRow.Alignment = BoxContainer.AlignmentMode.Center;
        btnRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        modal.ContentBox.AddChild(btnRow);

        // Cancel frees the modal and restores the login card, which PerformLoginAsync hid before
        // the modal opened.
        var cancelBtn = ClassicPanelTemplate.SecondaryBtn("取消", () =>
        {
            ClearActiveModal(modal.Root);
            modal.Hide();
            modal.Root?.QueueFree();
            RestoreLoginCardAfterOverlay();
            _loginErrorLabel.Text = "";
        });
        btnRow.AddChild(cancelBtn);

        // Uses the same validation rules as registration and the shared busy flag. The flag is
        // released in finally, so a thrown call does not leave the screen locked.
        async Task SubmitActivationAsync()
        {
            if (_networkBusy) return;
            var qq = qqInput.Text.Trim();
            var cdk = codeInput.Text.Trim();
            if (qq.Length < 5 || qq.Length > 10 || !qq.All(char.IsDigit))
            {
                errLabel.Text = "QQ 号需 5-10 位数字";
                return;
            }
            if (cdk.Length != 19)
            {
                errLabel.Text = "激活码格式错误 (XXXX-XXXX-XXXX-XXXX)";
                return;
            }
            errLabel.Text = "激活中...";
            _networkBusy = true;
            var ct = GetLifecycleToken();
            LoginNetworkBridge.BindActivationResult r;
            try
            {
                r = await LoginNetworkBridge.BindActivationAsync(username, password, cdk, qq, ct);
            }
            finally
            {
                _networkBusy = false;
            }
            // The modal's controls may already be freed if the scene changed during the call, so
            // nothing is touched unless this node is still in the tree.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            if (!r.Success)
            {
                if (GodotObject.IsInstanceValid(errLabel))
                    errLabel.Text = r.ErrorMessage ?? "激活失败";
                return;
            }
            // On success the modal is closed and PerformLoginAsync runs with the original
            // credentials. Busy is already false, so its guard lets it start.
            ClearActiveModal(modal.Root);
            modal.Hide();
            modal.Root?.QueueFree();
            // 激活成功 → 自动重新登录
            _loginErrorLabel.Text = "激活成功,登录中...";
            await PerformLoginAsync(username, password);
        }

        // The returned task is discarded, so the button handler does not wait for the activation.
        var okBtn = ClassicPanelTemplate.MainBtn("激活", () => _ = SubmitActivationAsync());
        btnRow.AddChild(okBtn);

        modal.Show();
        // Focus is deferred until the modal has been shown and laid out.
        Callable.From(() => qqInput.GrabFocus()).CallDeferred();
    }

    // =====================================================================
    // 错误推送处理
    // =====================================================================
    /// <summary>
    /// 登录界面错误推送处理：
    /// - 登录卡可见 → 在登录卡显示错误，返回 true
    /// - 注册卡可见 → 在注册卡显示错误，返回 true
    /// - 页面已切走或无可见卡片 → 返回 false，交给其他处理者。
    /// </summary>
    private bool TryHandleLoginErrorPush(ErrorDto error)
    {
        // Server code and message are turned into display text. If both cards are visible
        // mid-switch, the login card takes the error; with neither visible, false passes the error
        // on.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return false;

        string displayText = LoginNetworkBridge.ResolveError(error.Code, error.Message);

        if (GodotObject.IsInstanceValid(_loginCard) && _loginCard.Visible)
        {
            ShowLoginError(displayText);
            return true;
        }

        if (GodotObject.IsInstanceValid(_registerCard) && _registerCard.Visible)
        {
            ShowRegisterError(displayText);
            return true;
        }

        return false;
    }
}
