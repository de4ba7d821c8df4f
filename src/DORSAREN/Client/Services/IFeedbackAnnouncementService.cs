/*
 * Declares the feedback and login-announcement service contract and two records it uses: the
 * outcome of a feedback submission and a snapshot of the client's context. The snapshot's preview
 * text builds a one-line summary. It falls back to readable placeholders when there is no role,
 * map or battle.
 */
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Common;

namespace DORSAREN.Client.Services;

public sealed record FeedbackSubmitResult(
    bool Ok,
    string FeedbackId,
    string Status,
    string? Error = null);

public sealed record FeedbackContextSnapshot(
    long PlayerId,
    long RoleId,
    string RoleName,
    int MapId,
    string MapName,
    string ClientVersion,
    string Os,
    BattleScene.BattleDiagnosticSummary? BattleSnapshot,
    string[] ClientLogTail,
    string DeviceId = "")
{
    public string ToPreviewText()
    {
        // A positive role id wins. Otherwise a positive player id gives 账号#42 for PlayerId 42. If
        // both are zero or less, the not-logged-in text is used.
        var role = RoleId > 0 ? $"{RoleName}(#{RoleId})" : PlayerId > 0 ? $"账号#{PlayerId}" : "未登录角色";
        // MapId 5 with a blank name gives 地图#5. MapId 0 or less means not in a map scene.
        var map = MapId > 0 ? $"{(string.IsNullOrWhiteSpace(MapName) ? $"地图#{MapId}" : $"{MapName}({MapId})")}" : "非地图场景";
        var battle = BattleSnapshot is null ? "非战斗" : $"战斗中(第{BattleSnapshot.Round}回合·{BattleSnapshot.Phase}·{BattleSnapshot.UnitCount}单位)";
        // Only the count of log-tail lines is shown, not their contents.
        return $"角色：{role} ｜ 场景：{map} ｜ 状态：{battle} ｜ 版本：{ClientVersion} ｜ 最近异常日志：{ClientLogTail.Length}条";
    }
}

/// <summary>玩家反馈（附现场快照）与登录公告服务。</summary>
public interface IFeedbackAnnouncementService
{
    /// <summary>服务端下发的反馈分类；未下发时为空，由面板回退默认分类。</summary>
    IReadOnlyList<string> FeedbackCategories { get; }

    Task<AnnouncementFetchResult> FetchLoginAnnouncementsAsync(int limit);

    FeedbackContextSnapshot CaptureContextSnapshot();

    Task<FeedbackSubmitResult> SubmitPlayerFeedbackAsync(string category, string description);
}
