/*
 * Fetches login announcements and submits player feedback through NetworkAutoload request/response
 * messages. Both async methods check the connection first, send a named request, and turn a null
 * reply or Success = false into a failed result. A feedback request carries a snapshot built by
 * CaptureContextSnapshot from client singletons. The category list from its reply is kept for
 * FeedbackCategories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Godot;

namespace DORSAREN.Client.Services.Remote;

/// <summary>
/// Payload of the "announcement_list_request" message.
/// </summary>
public sealed class AnnouncementListRequestDto
{
    public int Limit { get; set; }
}

public sealed class AnnouncementListResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public List<GameAnnouncementDto> Announcements { get; set; } = new();
}

public sealed class PlayerFeedbackSubmitRequestDto
{
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public FeedbackContextSnapshot? Context { get; set; }
}

public sealed class PlayerFeedbackSubmitResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string FeedbackId { get; set; } = "";
    public string Status { get; set; } = "";
    public List<string> Categories { get; set; } = new();
}

/// <summary>基于 NetworkAutoload 的反馈/公告服务；反馈提交时附带当下采集的现场快照。</summary>
public sealed class RemoteFeedbackAnnouncementService : IFeedbackAnnouncementService
{
    /// <summary>
    /// Number of recent warning and error log lines put into a feedback snapshot.
    /// </summary>
    private const int LogTailLines = 20;
    /// <summary>
    /// Empty until a feedback reply carries a non-empty category list, and replaced only then.
    /// </summary>
    private IReadOnlyList<string> _categories = Array.Empty<string>();

    public IReadOnlyList<string> FeedbackCategories => _categories;

    public async Task<AnnouncementFetchResult> FetchLoginAnnouncementsAsync(int limit)
    {
        var net = NetworkAutoload.Instance;
        // The "!= true" test covers both a missing instance and a closed connection.
        if (net?.IsOpen != true)
            return new AnnouncementFetchResult(false, Array.Empty<GameAnnouncementDto>(), "未连接服务器");
        var resp = await net.SendRequestAsync<AnnouncementListRequestDto, AnnouncementListResponseDto>(
            "announcement_list_request", new AnnouncementListRequestDto { Limit = limit });
        // A null reply is treated as a timeout.
        if (resp == null)
            return new AnnouncementFetchResult(false, Array.Empty<GameAnnouncementDto>(), "公告请求超时");
        if (!resp.Success)
            return new AnnouncementFetchResult(false, Array.Empty<GameAnnouncementDto>(), resp.Reason);
        var items = resp.Announcements ?? new List<GameAnnouncementDto>();
        // Also trims on the client. With limit 5 and 8 items the first 5 are returned; a limit of
        // 0 or less returns them all.
        return new AnnouncementFetchResult(true, limit > 0 ? items.Take(limit).ToList() : items);
    }

    public FeedbackContextSnapshot CaptureContextSnapshot()
    {
        var store = ClientStore.Instance;
        // Only the first character in the store is reported.
        var role = store?.Characters?.FirstOrDefault();
        int mapId = SceneManager.Instance?.CurrentSceneId ?? 0;
        // A name is looked up only for a positive scene id; otherwise it stays empty.
        string mapName = mapId > 0 && GameData.Instance != null && GameData.Instance.TryGetScene(mapId, out string name) ? name : "";
        var battle = BattleScene.Instance;
        // IsInstanceValid keeps a freed battle scene that is still referenced from being queried.
        var battleSnapshot = battle != null && GodotObject.IsInstanceValid(battle) ? battle.GetCurrentDiagnosticSummary() : null;
        return new FeedbackContextSnapshot(
            store?.AccountId ?? 0,
            role?.Id ?? 0,
            role?.Name ?? "",
            mapId,
            mapName,
            ProjectSettings.GetSetting("application/config/version").AsString() ?? "unknown",
            OS.GetName(),
            battleSnapshot,
            GameLog.GetRecentWarnErrors(LogTailLines),
            MachineCodeService.GetMachineId());
    }

    public async Task<FeedbackSubmitResult> SubmitPlayerFeedbackAsync(string category, string description)
    {
        var net = NetworkAutoload.Instance;
        if (net?.IsOpen != true)
            return new FeedbackSubmitResult(false, "", "", "未连接服务器");
        var resp = await net.SendRequestAsync<PlayerFeedbackSubmitRequestDto, PlayerFeedbackSubmitResponseDto>(
            "player_feedback_submit_request",
            new PlayerFeedbackSubmitRequestDto
            {
                Category = category ?? "",
                Description = description ?? "",
                Context = CaptureContextSnapshot(),
            });
        if (resp == null)
            return new FeedbackSubmitResult(false, "", "", "网络请求超时，请稍后重试");
        // Categories are updated even when the submission failed, as long as the server sent some.
        if (resp.Categories is { Count: > 0 })
            _categories = resp.Categories.ToArray();
        return resp.Success
            ? new FeedbackSubmitResult(true, resp.FeedbackId ?? "", resp.Status ?? "")
            : new FeedbackSubmitResult(false, resp.FeedbackId ?? "", resp.Status ?? "", resp.Reason ?? "提交失败");
    }
}
