using Godot;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 系统菜单窗体：继续游戏 / 系统设置 / 返回登录 / 退出游戏。
/// </summary>
public partial class EscSystemMenuPanel : BasePanel
{
    /// <summary>
    /// Used only as a fallback: _Ready assigns it when WindowId is still zero or negative, so an ID
    /// set before the node enters the tree is kept.
    /// </summary>
    public const int WINDOW_ID = 74;

    private const float BTN_W = 190f;
    private const float BTN_H = 32f;
    private const float BTN_GAP = 10f;
    private const float CARD_PAD = 16f;
    /// <summary>
    /// The card is one button wide plus padding on both sides (190 + 2 × 16 = 222); with cardLeft
    /// 24 inside the 270-wide window, that leaves 24 on the right as well, so the card sits
    /// centred.
    /// </summary>
    private const float CARD_W = 222f;
    /// <summary>
    /// Four buttons, three gaps between them, and padding above and below: 128 + 30 + 32.
    /// </summary>
    private const float CARD_H = 4 * BTN_H + 3 * BTN_GAP + 2 * CARD_PAD; // 190

    private const float WIN_W = 270f;
    private const float WIN_H = 249f;

    public OfficialButton ContinueButton { get; private set; }
    public OfficialButton SettingsButton { get; private set; }
    public OfficialButton ReturnLoginButton { get; private set; }
    public OfficialButton QuitGameButton { get; private set; }
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WIN_W, WIN_H);
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        if (WindowId <= 0)
                WindowId = WINDOW_ID;
        HasTitleBar = false;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        MouseFilter = MouseFilterEnum.Stop;

        base._Ready();
        BuildLayout();

        // Deferred to idle time, so centring runs after the rest of the current frame's _Ready
        // calls instead of in the middle of them.
        CallDeferred(MethodName.CenterOnGameArea);
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The panel is draggable, so it is re-centred on every open rather than reappearing
        // wherever it was last dropped.
        CenterOnGameArea();
    }

    // ================================================================
    //  窗体构建
    // ================================================================

    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "系统菜单", OnCloseRequested, out _, 136f);

        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        float cardLeft = 24f;
        float cardTop = 41f;
        var card = OfficialModalHelper.CreateDarkInset(this, "MenuCard", cardLeft, cardTop, CARD_W, CARD_H);
        // y is the top of the next button inside the card. Each step adds 42, giving tops of 16,
        // 58, 100 and 142; the last button ends at 174, and 16 of padding reaches CARD_H.
        float y = CARD_PAD;
        ContinueButton = OfficialModalHelper.CreatePresetButton(card, "ContinueBtn", "继续游戏", CARD_PAD, y, BTN_W, BTN_H, OnContinuePressed);
        y += BTN_H + BTN_GAP;
        SettingsButton = OfficialModalHelper.CreatePresetButton(card, "SettingsBtn", "系统设置", CARD_PAD, y, BTN_W, BTN_H, OnSettingsPressed);
        y += BTN_H + BTN_GAP;
        ReturnLoginButton = OfficialModalHelper.CreatePresetButton(card, "ReturnLoginBtn", "返回登录", CARD_PAD, y, BTN_W, BTN_H, OnReturnLoginPressed);
        y += BTN_H + BTN_GAP;
        QuitGameButton = OfficialModalHelper.CreatePresetButton(card, "QuitGameBtn", "退出游戏", CARD_PAD, y, BTN_W, BTN_H, OnQuitGamePressed, true);
    }

    public void OnContinuePressed() => OnCloseRequested();

    public void OnSettingsPressed()
    {
        // The menu closes itself before the other window opens, so the two are not shown together.
        OnCloseRequested();
        UIManager.Instance?.ShowWindow(13);
    }

    /// <summary>
    /// 返回登录：客户端弹二次确认。
    /// 确认后由 <see cref="ConfirmReturnToLogin"/> 执行。
    /// </summary>
    public OfficialConfirmModal RequestReturnToLoginConfirm()
    {
        // While any confirm or buying-confirm modal is active, this returns null and shows
        // nothing, so repeated presses cannot stack dialogs.
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal)
                return null;
        return OfficialModalHelper.ShowConfirm("返回登录",
            "确定要断开当前连接并返回登录界面吗？", ConfirmReturnToLogin,
            null, "返回登录", "取消", countdownSec: 0, hostOverride: ResolveConfirmHost());
    }

    /// <summary>
    /// 退出游戏：客户端弹二次确认。
    /// 确认后由 <see cref="ConfirmQuitGame"/> 执行。
    /// </summary>
    public OfficialConfirmModal RequestQuitGameConfirm()
    {
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal)
                return null;
        return OfficialModalHelper.ShowConfirm("退出游戏",
            "确定要退出《拾梦西游》吗？", ConfirmQuitGame,
            null, "退出游戏", "取消", countdownSec: 0, hostOverride: ResolveConfirmHost());
    }

    /// <summary>
    /// The returned modal is not needed here; the callback passed to ShowConfirm carries the flow
    /// on after confirmation.
    /// </summary>
    private void OnReturnLoginPressed() => RequestReturnToLoginConfirm();

    private void OnQuitGamePressed() => RequestQuitGameConfirm();

    /// <summary>
    /// 确认返回登录（由 <see cref="UIManager.ReturnToLogin"/> 处理）。无 UIManager 时回退为本地清理。
    /// 测试与脚本可直接调用。
    /// </summary>
    public void ConfirmReturnToLogin()
    {
        if (UIManager.Instance != null)
        {
            // The early return keeps the local fallback below from running as well.
            UIManager.Instance.ReturnToLogin("return_to_login");
            return;
        }
        // Without UIManager, cached client state is cleared before the login scene is loaded
        // directly.
        ClientStore.Instance?.Clear();
        GetTree()?.ChangeSceneToFile("res://client/scenes/ui/login/LoginScene.tscn");
    }

    /// <summary>
    /// 确认退出（由 <see cref="UIManager.QuitGame"/> 处理）；无 UIManager 时回退为直接结束。
    /// 测试与脚本可直接调用。
    /// </summary>
    public void ConfirmQuitGame()
    {
        if (UIManager.Instance != null)
        {
            UIManager.Instance.QuitGame("user_quit");
            return;
        }
        ClientStore.Instance?.Clear();
        GetTree()?.Quit();
    }

    private Node ResolveConfirmHost()
    {
        var layer = UIManager.Instance?.HudLayer;
        // If the HUD layer is missing, freed or hidden, the dialog is hosted on this panel's
        // parent instead.
        if (layer == null || !GodotObject.IsInstanceValid(layer) || !layer.Visible)
                return GetParent();
        return layer;
    }
}
