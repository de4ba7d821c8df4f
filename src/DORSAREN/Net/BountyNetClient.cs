/*
 * Keeps a per-account cache of the daily bounty snapshot and wraps the list, accept and submit
 * bounty requests. The push handler, untiered list fetches and the Sync field of accept or submit
 * responses all store through StoreSync under one lock, then broadcast through
 * NotifySyncOnMainThread, which defers applying the snapshot to TaskRegistry and raising
 * SyncUpdated. Each cache read and write first checks the current account id and drops a snapshot
 * from another account. Accept and submit report failures both as a BountyOperationFailed signal
 * with a code and as a toast.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// V34 任务 4.1.4：悬赏任务网络客户端。
/// 职责：
///   1. 注册服务端推送 <c>daily_bounty_sync_event</c>，维护本地 `BountyNetClient.CachedSync`；
///   2. 提供拉取（<see cref="FetchListAsync"/>）/ 接取（<see cref="AcceptAsync"/>）/ 领奖（<see cref="SubmitAsync"/>）异步接口；
///   3. 把任何异常 / 失败响应统一包成 ErrorCode=500 / 错误消息，外部按需读取。
/// 线程上下文：本类可能在 socket 接收线程中触发推送，仅做纯数据缓存与 CallDeferred，
/// UI 实际刷新发生在主线程（调用方拿到 DTO 后再切主线程渲染）。
/// </summary>
public static class BountyNetClient
{
    /// <summary>
    /// Guards both _cachedSync and _cachedAccountId, since the push handler may write from the
    /// socket thread while UI code reads CachedSync.
    /// </summary>
    private static readonly object _cacheGate = new();
    /// <summary>
    /// The NetworkAutoload instance the push handler was last registered on; compared by reference,
    /// so a replaced or freed instance gets a fresh registration.
    /// </summary>
    private static NetworkAutoload _registeredNet;

    /// <summary>最近一次服务端推送或显式拉取成功的悬赏快照（按账号隔离）。</summary>
    private static DailyBountySyncDto _cachedSync;
    /// <summary>
    /// Account id the cached snapshot belongs to; null is itself a scope, so a snapshot cached
    /// while ClientStore had no account is dropped once an account id appears.
    /// </summary>
    private static long? _cachedAccountId;

    /// <summary>线程安全的本地悬赏快照读取。</summary>
    public static DailyBountySyncDto CachedSync
    {
        get
        {
            lock (_cacheGate)
            {
                // Example: snapshot cached under account 7, ClientStore now reports 9, so the
                // cache is cleared and null is returned.
                EnsureAccountScopeLocked();
                return _cachedSync;
            }
        }
    }

    /// <summary>快照更新事件（已 CallDeferred 切到主线程发出，直接订阅即可）。</summary>
    public static event Action<DailyBountySyncDto> SyncUpdated;

    /// <summary>整个客户端进程只需注册一次推送回调；对同一有效实例重复调用会直接跳过。</summary>
    public static void EnsurePushHandlersRegistered()
    {
        NetworkAutoload net = NetworkAutoload.Instance;
        if (net == null)
        {
            return;
        }

        // Both conditions must hold to skip; otherwise the handler is registered on the current
        // instance and that instance is remembered.
        if (ReferenceEquals(_registeredNet, net) && GodotObject.IsInstanceValid(net))
        {
            return;
        }

        net.RegisterPushHandler<DailyBountySyncDto>("daily_bounty_sync_event", OnDailyBountySyncPush);
        _registeredNet = net;
        GameLog.D("[BountyNetClient] 已注册 daily_bounty_sync_event 推送");
    }

    /// <summary>
    /// 断线 / 登出切换账号 / 服务器重启后清空本地悬赏快照。
    /// 防止 Refresh() 在 WebSocket 未就绪（IsOpen=false）时误用
    /// 上一次的 _cachedSync 刷新 UI，出现与云端不一致的条目（声望名 / 星级 / 耗时错乱）。
    /// 断线后服务端的推送会自然重新填充快照。
    /// </summary>
    public static void ClearSessionState()
    {
        lock (_cacheGate)
        {
            _cachedSync = null;
            // Resetting the account id too means the next store or read rebinds the cache to
            // whatever account is current.
            _cachedAccountId = null;
        }
    }

    /// <summary>
    /// 主动拉取悬赏快照（进入听海楼/悬赏页面时调用）。
    /// 失败时返回上一次缓存（可能为 null）供 UI 决定是否展示旧数据。
    /// </summary>
    public static async Task<DailyBountySyncDto> FetchListAsync(int? levelTier = null)
    {
        // Registers the push handler first, so later server pushes keep the cache current even if
        // this request fails.
        EnsurePushHandlersRegistered();
        NetworkAutoload net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            // 网络未连接时回退到本地缓存，UI 仍能显示最近一次快照
            return CachedSync;
        }

        try
        {
            DailyBountySyncDto dto = await net.SendRequestAsync<DailyBountyListRequestDto, DailyBountySyncDto>(
                "daily_bounty_list_req",
                new DailyBountyListRequestDto { LevelTier = levelTier },
                5000);

            // Only the untiered list is cached; a tier-filtered result, e.g. levelTier 3, is
            // returned and broadcast but leaves the stored snapshot unchanged.
            if (dto != null && !levelTier.HasValue)
            {
                StoreSync(dto);
            }
            if (dto != null)
            {
                // Broadcast happens for tiered and untiered results alike, so TaskRegistry and
                // SyncUpdated subscribers also receive filtered lists.
                NotifySyncOnMainThread(dto);
            }
            return dto;
        }
        catch (Exception ex)
        {
            GameLog.D("[BountyNetClient] FetchListAsync 异常：" + ex.Message);
            // Exceptions fall back to the cache, as the disconnected path does; a null dto without
            // an exception is returned as null, not the cache.
            return CachedSync;
        }
    }

    /// <summary>
    /// 接取指定条目。失败时返回 null，调用方应读 <see cref="DailyBountyAcceptResponseDto.ErrorMessage"/>。
    /// 未连接时 ErrorCode=503，服务端未响应时 ErrorCode=504，网络异常时 ErrorCode=500。
    /// </summary>
    public static async Task<DailyBountyAcceptResponseDto> AcceptAsync(string taskId)
    {
        // Blank ids return null with no signal or toast, unlike the other failure paths here.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return null;
        }

        EnsurePushHandlersRegistered();
        NetworkAutoload net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.BountyOperationFailed,
                taskId,
                503,
                "网络尚未连接");
            ToastManager.Instance?.ShowToast("接取失败", "网络尚未连接，请稍后再试");
            return null;
        }

        // Resolved before the request; 0 is sent when no characters are loaded.
        long leaderCharacterId = ResolveLeaderCharacterId();
        try
        {
            DailyBountyAcceptResponseDto dto = await net.SendRequestAsync<
                DailyBountyAcceptRequestDto,
                DailyBountyAcceptResponseDto>(
                "daily_bounty_accept_req",
                new DailyBountyAcceptRequestDto
                {
                    TaskId = taskId,
                    CharacterId = leaderCharacterId,
                },
                5000);

            if (dto == null)
            {
                UIEventBus.Instance?.EmitSignal(
                    UIEventBus.SignalName.BountyOperationFailed,
                    taskId,
                    504,
                    "服务端未响应");
                ToastManager.Instance?.ShowToast("接取失败", "服务端暂未响应，请重试");
                return null;
            }

            // The attached snapshot is stored and broadcast before Ok is checked, so a rejected
            // accept still brings the local list in line with the server.
            if (dto.Sync != null)
            {
                StoreSync(dto.Sync);
                NotifySyncOnMainThread(dto.Sync);
            }

            if (!dto.Ok)
            {
                // Falls back to a fixed message when the server sends a blank ErrorMessage; the
                // server's own ErrorCode is passed through unchanged.
                string reason = string.IsNullOrWhiteSpace(dto.ErrorMessage)
                    ? "当前不可接取该悬赏"
                    : dto.ErrorMessage;
                UIEventBus.Instance?.EmitSignal(
                    UIEventBus.SignalName.BountyOperationFailed,
                    taskId,
                    dto.ErrorCode,
                    reason);
                ToastManager.Instance?.ShowToast("接取失败", reason, 3f);
            }
            else
            {
                ToastManager.Instance?.ShowToast("悬赏接取", "已接取悬赏任务，可在悬赏榜查看实时进度");
            }
            return dto;
        }
        catch (Exception ex)
        {
            GameLog.D("[BountyNetClient] AcceptAsync 异常：" + ex.Message);
            // Exceptions become code 500 with the exception message as the reason.
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.BountyOperationFailed,
                taskId,
                500,
                ex.Message);
            ToastManager.Instance?.ShowToast("接取失败", "接取失败：" + ex.Message, 3f);
            return null;
        }
    }

    /// <summary>
    /// 提交指定条目领奖。失败时返回 null，调用方应读 <see cref="DailyBountySubmitResponseDto.ErrorMessage"/>。
    /// </summary>
    public static async Task<DailyBountySubmitResponseDto> SubmitAsync(string taskId)
    {
        // Mirrors AcceptAsync step for step, with submit messages and a 6000 timeout instead of
        // 5000.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return null;
        }

        EnsurePushHandlersRegistered();
        NetworkAutoload net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.BountyOperationFailed,
                taskId,
                503,
                "网络尚未连接");
            ToastManager.Instance?.ShowToast("提交失败", "网络尚未连接，请稍后再试");
            return null;
        }

        long leaderCharacterId = ResolveLeaderCharacterId();
        try
        {
            DailyBountySubmitResponseDto dto = await net.SendRequestAsync<
                DailyBountySubmitRequestDto,
                DailyBountySubmitResponseDto>(
                "daily_bounty_submit_req",
                new DailyBountySubmitRequestDto
                {
                    TaskId = taskId,
                    CharacterId = leaderCharacterId,
                },
                6000);

            if (dto == null)
            {
                UIEventBus.Instance?.EmitSignal(
                    UIEventBus.SignalName.BountyOperationFailed,
                    taskId,
                    504,
                    "服务端未响应");
                ToastManager.Instance?.ShowToast("提交失败", "服务端暂未响应，请重试");
                return null;
            }

            // As with accept, the snapshot is applied whether or not the submit succeeded.
            if (dto.Sync != null)
            {
                StoreSync(dto.Sync);
                NotifySyncOnMainThread(dto.Sync);
            }

            if (!dto.Ok)
            {
                string reason = string.IsNullOrWhiteSpace(dto.ErrorMessage)
                    ? "当前不可提交该悬赏"
                    : dto.ErrorMessage;
                UIEventBus.Instance?.EmitSignal(
                    UIEventBus.SignalName.BountyOperationFailed,
                    taskId,
                    dto.ErrorCode,
                    reason);
                ToastManager.Instance?.ShowToast("提交失败", reason, 3f);
            }
            else
            {
                // The bonus text needs both a positive BonusItemId and a non-blank name; an id of
                // 0, or an id of 12 with an empty name, gives no suffix.
                string bonusSuffix = dto.BonusItemId > 0 && !string.IsNullOrWhiteSpace(dto.BonusItemName)
                    ? $"，幸运触发彩蛋额外获得【{dto.BonusItemName}】"
                    : string.Empty;
                ToastManager.Instance?.ShowToast(
                    "悬赏领奖",
                    $"悬赏奖励已发放{bonusSuffix}，已同步钱包与行囊",
                    3.2f);
            }
            return dto;
        }
        catch (Exception ex)
        {
            GameLog.D("[BountyNetClient] SubmitAsync 异常：" + ex.Message);
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.BountyOperationFailed,
                taskId,
                500,
                ex.Message);
            ToastManager.Instance?.ShowToast("提交失败", "提交失败：" + ex.Message, 3f);
            return null;
        }
    }

    private static void OnDailyBountySyncPush(DailyBountySyncDto dto)
    {
        // Null pushes are ignored, leaving the existing snapshot in place.
        if (dto == null)
        {
            return;
        }

        StoreSync(dto);
        NotifySyncOnMainThread(dto);
    }

    private static void StoreSync(DailyBountySyncDto dto)
    {
        lock (_cacheGate)
        {
            // Rebinding the account scope before the write keeps a later CachedSync read from
            // discarding this snapshot as belonging to the old account.
            EnsureAccountScopeLocked();
            _cachedSync = dto;
        }
    }

    /// <summary>切换调用线程到主线程再广播，避免 UI 直接被网络线程访问 Godot 节点。</summary>
    private static void NotifySyncOnMainThread(DailyBountySyncDto dto)
    {
        // CallDeferred queues the closure for the main thread, so TaskRegistry is updated and then
        // SyncUpdated raised there rather than on the calling thread.
        Callable.From(() =>
        {
            TaskRegistry.Instance?.ApplyDailyBountySync(dto);
            SyncUpdated?.Invoke(dto);
            GameLog.D($"[BountyNetClient] 悬赏快照同步：win={dto.WindowKey} items={dto.Items?.Count ?? 0} refreshMin={dto.RefreshMinutes:F1}");
        }).CallDeferred();
    }

    private static void EnsureAccountScopeLocked()
    {
        // Must be called while holding _cacheGate; a missing ClientStore yields a null account id.
        long? accountId = ClientStore.Instance?.AccountId;
        // Nullable comparison: null versus 5 counts as a change, null versus null does not.
        if (_cachedAccountId != accountId)
        {
            _cachedAccountId = accountId;
            _cachedSync = null;
        }
    }

    /// <summary>当前客户端的“队长”为 Characters[0]；登录握手完成前为空时回退到 0（服务端将按未登录处理）。</summary>
    private static long ResolveLeaderCharacterId()
    {
        ClientStore store = ClientStore.Instance;
        if (store?.Characters != null && store.Characters.Count > 0)
        {
            return store.Characters[0].Id;
        }

        return 0L;
    }
}
