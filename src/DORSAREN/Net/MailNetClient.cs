/*
 * Keeps one mail list snapshot for the signed-in account and passes server mail events on to UI
 * subscribers. Both requests and pushes go through StoreSnapshot and then NotifySyncOnMainThread.
 * StoreSnapshot ties the cache to ClientStore's current AccountId under _cacheGate. Each request
 * records the account before awaiting and drops the reply if the account changed in the meantime.
 * ListMailsAsync and RunOpAsync register the push handlers lazily.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// Request bodies; the claim-all and delete-read requests carry no fields.
/// </summary>
public sealed class MailListRequestDto { public bool IncludeClaimed { get; set; } }
public sealed class MailMarkReadRequestDto { public string MailUid { get; set; } = ""; }
public sealed class MailClaimRequestDto { public string MailUid { get; set; } = ""; }
public sealed class MailClaimAllRequestDto { }
public sealed class MailDeleteReadRequestDto { }

/// <summary>邮件操作回包；Sync 为操作后的邮件列表快照（可为空）。</summary>
public sealed class MailOpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MailListResponseDto? Sync { get; set; }
}

/// <summary>
/// 邮箱网络客户端：维护按账号隔离的邮件列表快照，注册 <c>mail_sync_event</c> / <c>mail_new_notify_event</c> 推送，
/// 提供拉取/已读/领取/一键领取/删除已读接口。推送可能来自接收线程，事件经 CallDeferred 在主线程发出。
/// </summary>
public static class MailNetClient
{
    private static readonly object _cacheGate = new();
    /// <summary>
    /// The instance the handlers were last registered on, so registration repeats only when the
    /// autoload is replaced or freed.
    /// </summary>
    private static NetworkAutoload? _registeredNet;
    private static MailListResponseDto? _cachedSnapshot;
    /// <summary>
    /// The account the snapshot belongs to, compared with the live account on every read and store.
    /// </summary>
    private static long? _cachedAccountId;

    /// <summary>列表快照更新（主线程）。</summary>
    public static event Action<MailListResponseDto>? SyncUpdated;

    /// <summary>新邮件到达通知（主线程）。</summary>
    public static event Action<MailNewNotifyEventDto>? NewMailNotified;

    public static void EnsurePushHandlersRegistered()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
            return;
        if (ReferenceEquals(_registeredNet, net) && GodotObject.IsInstanceValid(net))
            return;
        net.RegisterPushHandler<MailListResponseDto>("mail_sync_event", OnSyncPush);
        net.RegisterPushHandler<MailNewNotifyEventDto>("mail_new_notify_event", OnNewMailPush);
        _registeredNet = net;
        GameLog.D("[MailNetClient] 已注册 mail_sync_event / mail_new_notify_event 推送");
    }

    /// <summary>断线/登出/切号时清空快照，避免把上一个账号的邮件显示给新会话。</summary>
    public static void ClearSessionState()
    {
        lock (_cacheGate)
        {
            _cachedSnapshot = null;
            _cachedAccountId = null;
        }
    }

    public static bool TryGetCachedSnapshot(out MailListResponseDto? snapshot)
    {
        lock (_cacheGate)
        {
            // Scoping first means a snapshot cached for another account reads as absent.
            EnsureAccountScopeLocked();
            snapshot = _cachedSnapshot;
            return snapshot != null;
        }
    }

    /// <summary>拉取邮件列表；只缓存不含已领取邮件的列表，结果经 SyncUpdated 广播。</summary>
    public static async Task<MailListResponseDto?> ListMailsAsync(bool includeClaimed)
    {
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return null;
        // Captured before the await so a reply for a different account can be dropped.
        var accountId = ClientStore.Instance?.AccountId;
        try
        {
            var dto = await net.SendRequestAsync<MailListRequestDto, MailListResponseDto>(
                "mail_list_request", new MailListRequestDto { IncludeClaimed = includeClaimed });
            if (dto == null || ClientStore.Instance?.AccountId != accountId)
                return null;
            // Only the list without claimed mail is cached; a list that includes claimed mail is
            // still broadcast through SyncUpdated and returned.
            if (!includeClaimed)
                StoreSnapshot(dto);
            NotifySyncOnMainThread(dto);
            return dto;
        }
        catch (Exception ex)
        {
            GameLog.D("[MailNetClient] ListMailsAsync 异常：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A blank uid sends nothing and completes at once.
    /// </summary>
    public static Task MarkReadAsync(string mailUid)
        => string.IsNullOrWhiteSpace(mailUid)
            ? Task.CompletedTask
            : RunOpAsync("mail_mark_read_request", new MailMarkReadRequestDto { MailUid = mailUid }, "已读", null);

    public static Task ClaimMailAsync(string mailUid)
        => string.IsNullOrWhiteSpace(mailUid)
            ? Task.CompletedTask
            : RunOpAsync("mail_claim_request", new MailClaimRequestDto { MailUid = mailUid }, "领取", "附件已领取");

    public static Task ClaimAllMailsAsync()
        => RunOpAsync("mail_claim_all_request", new MailClaimAllRequestDto(), "一键领取", "附件已全部领取");

    public static Task DeleteReadMailsAsync()
        => RunOpAsync("mail_delete_read_request", new MailDeleteReadRequestDto(), "删除已读", "已删除已读邮件");

    /// <summary>发送一次邮件操作：成功后应用回包快照（无快照则重新拉取列表），失败提示服务端原因。</summary>
    private static async Task RunOpAsync<TReq>(string type, TReq request, string opName, string? successText) where TReq : class
    {
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            Feedback.Emit(FeedbackEvent.Fail, "邮箱", "网络尚未连接，请稍后再试");
            return;
        }
        var accountId = ClientStore.Instance?.AccountId;
        MailOpResponseDto? resp;
        try
        {
            resp = await net.SendRequestAsync<TReq, MailOpResponseDto>(type, request);
        }
        catch (Exception ex)
        {
            GameLog.D($"[MailNetClient] {opName} 异常：{ex.Message}");
            Feedback.Emit(FeedbackEvent.Fail, "邮箱", $"{opName}失败：{ex.Message}");
            return;
        }
        // A reply for an account that is no longer logged in is dropped.
        if (ClientStore.Instance?.AccountId != accountId)
            return;
        if (resp == null)
        {
            Feedback.Emit(FeedbackEvent.Fail, "邮箱", "服务端暂未响应，请重试");
            return;
        }
        // A snapshot in the reply is stored and broadcast even when Success is false.
        if (resp.Sync != null)
        {
            StoreSnapshot(resp.Sync);
            NotifySyncOnMainThread(resp.Sync);
        }
        if (!resp.Success)
        {
            Feedback.Emit(FeedbackEvent.Fail, "邮箱", string.IsNullOrWhiteSpace(resp.Reason) ? $"{opName}失败" : resp.Reason);
            return;
        }
        if (!string.IsNullOrEmpty(successText))
            Feedback.Emit(FeedbackEvent.Success, "邮箱", successText);
        // A list refresh runs only after a success whose reply carried no snapshot.
        if (resp.Sync == null)
            await ListMailsAsync(includeClaimed: false);
    }

    private static void OnSyncPush(MailListResponseDto dto)
    {
        // Pushes carry no account, so they are stored under whichever account is current when they
        // arrive.
        StoreSnapshot(dto);
        NotifySyncOnMainThread(dto);
    }

    private static void OnNewMailPush(MailNewNotifyEventDto dto)
    {
        Callable.From(() => NewMailNotified?.Invoke(dto)).CallDeferred();
    }

    private static void StoreSnapshot(MailListResponseDto dto)
    {
        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            _cachedSnapshot = dto;
        }
    }

    private static void NotifySyncOnMainThread(MailListResponseDto dto)
    {
        Callable.From(() => SyncUpdated?.Invoke(dto)).CallDeferred();
    }

    /// <summary>调用方须持有 _cacheGate；账号变化即丢弃旧快照。</summary>
    private static void EnsureAccountScopeLocked()
    {
        long? accountId = ClientStore.Instance?.AccountId;
        // Any change, including to or from null after logout, clears the snapshot; e.g. cached for
        // 1001 with 1002 now current leaves nothing cached.
        if (_cachedAccountId != accountId)
        {
            _cachedAccountId = accountId;
            _cachedSnapshot = null;
        }
    }
}
