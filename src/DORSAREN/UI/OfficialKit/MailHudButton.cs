using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// HUD 邮箱按钮：点击开关邮件面板（窗口 73）；角标取 BadgeManager 的「邮箱」计数（由 MailPanel 维护）。
/// 战斗中隐藏。
/// </summary>
public partial class MailHudButton : IconButton
{
    public const string BadgeKey = "邮箱";

    public MailHudButton() : base(BadgeKey)
    {
        TooltipOverride = "邮件";
    }

    public override void _Ready()
    {
        base._Ready();
        ButtonClicked += OnClicked;
    }

    private static void OnClicked(string _) => UIManager.Instance?.ToggleWindow(MailPanel.WINDOW_ID);

    public void SetBattleMode(bool inBattle) => Visible = !inBattle;
}
