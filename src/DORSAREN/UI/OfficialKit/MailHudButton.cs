using System.Collections.Generic;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// HUD 邮箱按钮：点击开关邮件面板（窗口 73）；红点为 BadgeManager 的「邮箱」计数，取自 MailNetClient 的实时快照
/// （新邮件通知时重拉列表；面板打开时由面板自己拉取）。战斗中隐藏。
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
        MailNetClient.SyncUpdated += OnMailSync;
        MailNetClient.NewMailNotified += OnNewMail;
        // Use the cached snapshot if there is one; otherwise request the list so the badge can get
        // a count.
        if (MailNetClient.TryGetCachedSnapshot(out var cached) && cached != null)
            OnMailSync(cached);
        else
            _ = MailNetClient.ListMailsAsync(includeClaimed: false);
    }

    public override void _ExitTree()
    {
        // These events are static and would keep this node referenced after it leaves the tree.
        MailNetClient.SyncUpdated -= OnMailSync;
        MailNetClient.NewMailNotified -= OnNewMail;
        base._ExitTree();
    }

    /// <summary>
    /// Negative server counts are clamped to zero, and a null mail list counts as empty.
    /// </summary>
    private void OnMailSync(MailListResponseDto dto) =>
        BadgeManager.Set(BadgeKey, MailPanel.DistinctBadgeCount(dto.Mails ?? new List<MailSummaryDto>(),
            System.Math.Max(0, dto.UnreadCount), System.Math.Max(0, dto.UnclaimedAttachmentCount)));

    private void OnNewMail(MailNewNotifyEventDto notify)
    {
        // While the mail panel is visible it fetches for itself, so a second request is skipped.
        if (WindowManager.Instance?.IsWindowVisible(MailPanel.WINDOW_ID) != true)
            _ = MailNetClient.ListMailsAsync(includeClaimed: false);
    }

    private static void OnClicked(string _) => UIManager.Instance?.ToggleWindow(MailPanel.WINDOW_ID);

    public void SetBattleMode(bool inBattle) => Visible = !inBattle;
}
