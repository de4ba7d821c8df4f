/*
 * Shows a red "退出战斗" button in the HUD only while a battle is running, and asks for confirmation
 * before leaving the battle. _Ready builds and styles the child OfficialButton, subscribes to the
 * UIEventBus enter and exit events, and reads the current battle state from UIManager. Those
 * events drive SetBattleMode, which shows or hides the control and enables or disables the button.
 * A press goes to TriggerExitConfirm, which checks that a battle is running, that escape is not
 * forbidden and that no modal is already open. Its confirm action calls SceneManager.ExitBattle.
 * _ExitTree removes the event subscriptions again.
 */
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服「退出战斗」按钮。
/// 挂在 <see cref="Control"/> 根节点上，按钮作为子节点自动创建。
/// </summary>
public partial class BattleExitHudButton : Control
{
    public const float POS_X = 8f;
    public const float POS_Y = 76f;

    public const float BTN_W = 88f;
    public const float BTN_H = 28f;

    private OfficialButton _button;
    private bool _eventsBound;
    private bool _inBattle;

    public OfficialButton Button => _button;

    /// <summary>
    /// 初始化按钮尺寸、皮肤与事件绑定。
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        SetMeta("show_in_battle", true);

        // 设置容器尺寸
        var isz = OfficialSkinPresets.Vec(BTN_W, BTN_H);
        CustomMinimumSize = isz;
        Size = isz;

        // 获取或复用 OfficialButton 子节点
        _button = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
            this, "BattleExitBtn",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");

        OfficialSkinPresets.StylePresetButton(_button,
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
            OfficialSkinPresets.RedButtonPatch, false);
        _button.CaptionText = "退出战斗";
        _button.FontSize = 16;
        _button.ColorRgb = 0xFFFFFF;
        _button.EdgeColorRgb = 0x1A120B;
        _button.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(_button, 0f, 0f, BTN_W, BTN_H);
        // Runs after the caption, font, colour and box are set, so the button is refreshed once
        // with all of them.
        _button.RefreshAll();
        _button.Activated += OnPressed;

        BindEvents();
        // The starting state is read here rather than waiting for an event, so a button created
        // mid-battle is shown at once; a missing UIManager counts as not in battle.
        SetBattleMode(UIManager.Instance?.IsInBattleForUi() ?? false);
    }

    public override void _ExitTree()
    {
        UnbindEvents();
        base._ExitTree();
    }

    /// <summary>
    /// 设置战斗中状态；非战斗时隐藏按钮但保留节点。
    /// </summary>
    public void SetBattleMode(bool inBattle)
    {
        _inBattle = inBattle;
        // Besides hiding, the button is disabled; the node is kept so a later BattleEntered can
        // show it again.
        Visible = inBattle;
        if (_button != null && GodotObject.IsInstanceValid(_button))
        {
            _button.SetDisabledState(!inBattle);
        }
    }

    /// <summary>
    /// 显示退出战斗确认弹窗；不在战斗、禁止逃跑或已有弹窗时返回 null。
    /// </summary>
    public OfficialConfirmModal TriggerExitConfirm()
    {
        // Returns null only when both the local flag and UIManager report no battle.
        if (!_inBattle && !(UIManager.Instance?.IsInBattleForUi() ?? false)) return null;

        var battleService = ServiceLocator.Get<IBattleService>();
        // The escape check runs only when a battle service exists and reports a battle; a null
        // snapshot counts as escape allowed.
        if (battleService != null && battleService.IsInBattle)
        {
            var forbidEscape = battleService.GetSnapshot()?.ForbidEscape ?? false;
            if (forbidEscape == true)
            {
                ToastManager.Instance?.ShowToast("退出战斗", "此剧情战斗无法强退，可通过剧情菜单中断", 2.5f, 0.4f, true);
                return null;
            }
        }

        // A second confirm is never stacked over an open confirm or buying modal.
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal)
        {
            return null;
        }

        return OfficialModalHelper.ShowConfirm(
            "退出战斗",
            "确定要提前退出当前战斗并返回大地图吗？",
            () => SceneManager.Instance?.ExitBattle(),
            null,
            "退出战斗",
            "继续战斗",
            0,
            ResolveConfirmHost());
    }

    private void OnPressed()
    {
        TriggerExitConfirm();
    }

    private Node ResolveConfirmHost()
    {
        // The HUD layer is used as the modal host only while it is valid and visible; otherwise
        // the parent node is used.
        var hudLayer = UIManager.Instance?.HudLayer;
        if (hudLayer != null && GodotObject.IsInstanceValid(hudLayer) && hudLayer.Visible)
        {
            return hudLayer;
        }

        return GetParent();
    }

    private void OnBattleEntered()
    {
        SetBattleMode(true);
    }

    private void OnBattleExited()
    {
        SetBattleMode(false);
    }

    private void BindEvents()
    {
        // The flag is set even when no UIEventBus exists, so a missing bus at _Ready means no
        // later subscription from this method.
        if (_eventsBound) return;
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered += OnBattleEntered;
            UIEventBus.Instance.BattleExited += OnBattleExited;
        }
        _eventsBound = true;
    }

    private void UnbindEvents()
    {
        // Unsubscribes only what BindEvents marked as bound, so calling it twice is harmless.
        if (!_eventsBound) return;
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered -= OnBattleEntered;
            UIEventBus.Instance.BattleExited -= OnBattleExited;
        }
        _eventsBound = false;
    }
}
