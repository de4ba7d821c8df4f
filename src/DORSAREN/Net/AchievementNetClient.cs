/*
 * Keeps one process-wide cached achievement snapshot and wraps the achievement requests sent
 * through NetworkAutoload: list, claim, milestone claim, claim-all, share and debug. Request
 * methods call EnsurePushHandlersRegistered before sending, and that runs EnsureAccountScope, so
 * an account change wipes the cache and bumps both generation counters. Replies and server pushes
 * all go through ApplyIncomingSync. It uses the reincarnation sequence and the slice and summary
 * flags to replace the cache, merge header fields into it, or drop the reply. Listeners are told
 * through events queued with Callable.CallDeferred. Two timestamp tables guarded by DedupLock
 * suppress repeat unlock and preview toasts within short windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 四维成就客户端（§4.3）：查询、领取、推送监听、快照对比反向发起分享。
/// </summary>
public static class AchievementNetClient
{
    /// <summary>
    /// Instance the push handlers were last registered on. It is compared by reference, so a
    /// replaced or freed NetworkAutoload gets the handlers registered again.
    /// </summary>
    private static DORSAREN.Autoload.NetworkAutoload _registeredNet;
    /// <summary>
    /// Last accepted snapshot, or null after a reset or account change. Outside code reads it
    /// through CachedSync so the account check runs first.
    /// </summary>
    private static AchievementSyncDto _cachedSync;
    /// <summary>
    /// Account the cache belongs to. Null means the cache is not yet bound to any account.
    /// </summary>
    private static long? _cachedAccountId;
    /// <summary>
    /// Bumped by every non-summary list request and by resets. A non-summary reply whose captured
    /// value no longer matches the current one is discarded.
    /// </summary>
    private static long _requestGen;
    /// <summary>
    /// Bumped only by resets (ClearSessionState or an account change). Any reply captured under an
    /// older value is dropped, whatever kind of request it answers.
    /// </summary>
    private static long _sessionGen;
    /// <summary>
    /// Guards only the two dedup tables. The cache fields and the counters are not read or written
    /// under this lock.
    /// </summary>
    private static readonly object DedupLock = new();
    /// <summary>
    /// Maps (reincarnation seq, achievement id) to the time, in seconds since engine start, when a
    /// real unlock push was recorded.
    /// </summary>
    private static readonly Dictionary<(int Seq, string AchievementId), double> RecentNetUnlocks = new();
    /// <summary>
    /// Same idea for preview toasts, but the toast tier is part of the key, so different tiers of
    /// one achievement are deduplicated separately.
    /// </summary>
    private static readonly Dictionary<(int Seq, string AchievementId, string Tier), double> RecentPreviewUnlocks = new();
    /// <summary>
    /// Window used when deciding whether a fallback signal should still show its own toast.
    /// </summary>
    private const double FallbackDedupWindowSec = 4.0;
    /// <summary>
    /// Window used both for preview toasts and for non-preview unlocks delivered inside debug
    /// replies.
    /// </summary>
    private const double PreviewDedupWindowSec = 1.5;
    /// <summary>
    /// Size at which either table evicts old entries before inserting a new one.
    /// </summary>
    private const int MaxDedupEntries = 256;

    /// <summary>最近一次列表回包缓存（可空）。</summary>
    public static AchievementSyncDto CachedSync
    {
        get
        {
            // After an account switch the first read clears the cache, so callers get null rather
            // than the previous account's data.
            EnsureAccountScope();
            return _cachedSync;
        }
    }

    public static event Action<AchievementSyncDto> SyncUpdated;
    public static event Action<AchievementUnlockedPushDto> UnlockedPushed;
    public static event Action<AchievementUnlockedPushDto> PreviewUnlockedPushed;
    public static event Action<AchievementClaimMilestoneResponseDto> MilestoneClaimed;
    public static event Action<AchievementClaimAllResponseDto> AllClaimed;
    public static event Action<AchievementShareResponseDto> Shared;
    public static event Action SessionReset;

    /// <summary>
    /// Clears the cache and dedup state and bumps both counters, so every reply already in flight
    /// is ignored when it arrives. SessionReset is raised last, after the state is already empty.
    /// </summary>
    public static void ClearSessionState()
    {
        _cachedSync = null;
        _cachedAccountId = null;
        Interlocked.Increment(ref _requestGen);
        Interlocked.Increment(ref _sessionGen);
        lock (DedupLock)
        {
            RecentNetUnlocks.Clear();
            RecentPreviewUnlocks.Clear();
        }
        SessionReset?.Invoke();
    }

    /// <summary>
    /// Runs EnsureAccountScope first, then registers handlers only when the current network
    /// instance differs from the recorded one or that instance is no longer valid. Does nothing
    /// when no network instance exists yet.
    /// </summary>
    public static void EnsurePushHandlersRegistered()
    {
        EnsureAccountScope();
        var net = NetworkAutoload.Instance;
        if (net == null) return;
        if (ReferenceEquals(_registeredNet, net) && GodotObject.IsInstanceValid(net))
            return;
        net.RegisterPushHandler<AchievementUnlockedPushDto>("achievement_unlocked_event", OnAchievementUnlockedPush);
        net.RegisterPushHandler<AchievementSyncDto>("achievement_sync_event", OnAchievementSyncPush);
        _registeredNet = net;
        GameLog.D("[AchievementNetClient] 已注册 achievement_unlocked_event 与 achievement_sync_event 推送");
    }

    /// <summary>
    /// 拉取成就列表（可按分类切片）；失败返回 null 并保留旧缓存。
    /// SummaryOnly=true 当 filter 全 null 时只返分类/子分类/里程碑元数据，items 留空，规避弱网半帧。
    /// </summary>
    public static async Task<AchievementSyncDto> FetchListAsync(string categoryFilter = null, string subcategoryFilter = null, bool summaryOnly = false)
    {
        EnsurePushHandlersRegistered();
        // 顺序递增代际：只有非摘要（全量/切片）回包允许覆盖缓存（§4.3.6 竞态修复）
        long myGen = summaryOnly ? Volatile.Read(ref _requestGen) : Interlocked.Increment(ref _requestGen);
        long mySession = Volatile.Read(ref _sessionGen);
        var net = NetworkAutoload.Instance;
        // Without an open connection the current cache is returned, possibly null, and nothing is
        // sent.
        if (net == null || !net.IsOpen) return CachedSync;
        // Blank filters are sent as null; other filters are trimmed.
        string cat = string.IsNullOrWhiteSpace(categoryFilter) ? null : categoryFilter.Trim();
        string sub = string.IsNullOrWhiteSpace(subcategoryFilter) ? null : subcategoryFilter.Trim();
        try
        {
            var resp = await net.SendRequestAsync<AchievementListRequestDto, AchievementSyncDto>(
                "achievement_list_req",
                new AchievementListRequestDto
                {
                    CategoryFilter = cat,
                    SubcategoryFilter = sub,
                    SummaryOnly = summaryOnly,
                });
            if (resp == null) return CachedSync;
            // Any reply from an earlier session or account is discarded.
            EnsureAccountScope();
            if (mySession != Volatile.Read(ref _sessionGen))
                return CachedSync;
            // Summary replies skip the request generation check. ApplyIncomingSync never replaces the
            // items from a summary-only request, so a stale summary cannot clobber newer items.
            if (!summaryOnly && myGen != Volatile.Read(ref _requestGen))
            {
                GameLog.D($"[AchievementNetClient] 丢弃过期切片回包 gen={myGen} current={Volatile.Read(ref _requestGen)}");
                return CachedSync;
            }
            // A reply counts as a slice if the server flags it or if either filter was sent. So a
            // filtered reply without the flag still cannot replace the whole cache.
            bool isSlice = resp.IsFilteredSlice || cat != null || sub != null;
            if (!ApplyIncomingSync(resp, isSlice, summaryOnly))
                return CachedSync;
            // Listeners are notified with the reply object itself, not the merged cache.
            Callable.From(() => SyncUpdated?.Invoke(resp)).CallDeferred();
            return resp;
        }
        catch (Exception ex)
        {
            // Network or deserialisation errors are only logged; the caller still gets the cached
            // snapshot.
            GameLog.D("[AchievementNetClient] FetchListAsync 异常：" + ex.Message);
            return CachedSync;
        }
    }

    /// <summary>领取单项成就奖励。</summary>
    public static async Task<AchievementClaimResponseDto> ClaimAsync(string achievementId)
    {
        // A blank id returns null without any toast or signal.
        if (string.IsNullOrWhiteSpace(achievementId)) return null;
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.AchievementClaimResult,
                achievementId, false, "网络尚未连接");
            ToastManager.Instance?.ShowToast("领取失败", "网络尚未连接，请稍后再试");
            return null;
        }

        // The character id and the expected sequence come from local state, so the request carries
        // what the client currently believes. The sequence is null when nothing is cached.
        int leaderId = ResolveLeaderCharacterId();
        int? expectedSeq = CachedSync?.ReincarnationSeq;

        try
        {
            var resp = await net.SendRequestAsync<AchievementClaimRequestDto, AchievementClaimResponseDto>(
                "achievement_claim_req",
                new AchievementClaimRequestDto
                {
                    AchievementId = achievementId,
                    CharacterId = leaderId,
                    ReincarnationSeq = expectedSeq,
                });
            if (resp == null)
            {
                UIEventBus.Instance?.EmitSignal(
                    UIEventBus.SignalName.AchievementClaimResult,
                    achievementId, false, "服务端未响应");
                ToastManager.Instance?.ShowToast("领取失败", "服务端暂未响应，请重试");
                return null;
            }

            // For an embedded snapshot, only an empty Items list marks it as summary, while a null
            // list counts as full data. Example: Items null with IsFilteredSlice false replaces
            // the whole cache.
            if (resp.Sync != null && ApplyIncomingSync(resp.Sync, resp.Sync.IsFilteredSlice,
                    resp.Sync.Items != null && resp.Sync.Items.Count == 0))
            {
                Callable.From(() => SyncUpdated?.Invoke(resp.Sync)).CallDeferred();
            }

            // The claim result signal fires for both success and failure, with the server error
            // text or an empty string.
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.AchievementClaimResult,
                achievementId, resp.Ok, resp.ErrorMessage ?? string.Empty);

            if (!resp.Ok)
            {
                ToastManager.Instance?.ShowToast("领取失败",
                    string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "当前不可领取该成就奖励" : resp.ErrorMessage, 3f);
                return resp;
            }

            // The success toast names the granted title when there is one; otherwise it shows a
            // generic ledger-and-bag message.
            if (!string.IsNullOrWhiteSpace(resp.GrantedTitle))
            {
                ToastManager.Instance?.ShowToast("成就领奖",
                    $"成就奖励已发放，解锁当世称谓【{resp.GrantedTitle}】", 3.8f);
            }
            else
            {
                ToastManager.Instance?.ShowToast("成就领奖", "成就奖励已发放，已同步账本与背包", 2.8f);
            }
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.D("[AchievementNetClient] ClaimAsync 异常：" + ex.Message);
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.AchievementClaimResult,
                achievementId, false, ex.Message);
            ToastManager.Instance?.ShowToast("领取失败", "领奖失败：" + ex.Message, 3f);
            return null;
        }
    }

    /// <summary>领取一档分数里程碑奖励（StageOnly/PlusPerm，与成就领取互斥）。</summary>
    public static async Task<AchievementClaimMilestoneResponseDto> ClaimMilestoneAsync(string milestoneId)
    {
        // Same flow as ClaimAsync, but it emits no claim result signal. It raises MilestoneClaimed
        // for every non-null reply instead.
        if (string.IsNullOrWhiteSpace(milestoneId)) return null;
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("领取失败", "网络尚未连接，请稍后再试");
            return null;
        }

        int leaderId = ResolveLeaderCharacterId();
        int? expectedSeq = CachedSync?.ReincarnationSeq;
        try
        {
            var resp = await net.SendRequestAsync<AchievementClaimMilestoneRequestDto, AchievementClaimMilestoneResponseDto>(
                "achievement_claim_milestone_req",
                new AchievementClaimMilestoneRequestDto
                {
                    MilestoneId = milestoneId,
                    CharacterId = leaderId,
                    ReincarnationSeq = expectedSeq,
                });
            if (resp == null)
            {
                ToastManager.Instance?.ShowToast("领取失败", "服务端暂未响应，请重试");
                return null;
            }

            if (resp.Sync != null && ApplyIncomingSync(resp.Sync, resp.Sync.IsFilteredSlice,
                    resp.Sync.Items != null && resp.Sync.Items.Count == 0))
            {
                Callable.From(() => SyncUpdated?.Invoke(resp.Sync)).CallDeferred();
            }
            // Queued after any SyncUpdated from the same reply, so listeners of MilestoneClaimed
            // are called after the snapshot notification. It is raised for failed replies too.
            Callable.From(() => MilestoneClaimed?.Invoke(resp)).CallDeferred();

            if (!resp.Ok)
            {
                ToastManager.Instance?.ShowToast("里程碑领取失败",
                    string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "当前不可领取该里程碑奖励" : resp.ErrorMessage, 3f);
            }
            else
            {
                // An unlocked xiangrui id takes priority over a granted title. With neither, the
                // toast shows only the milestone id.
                string extra = !string.IsNullOrWhiteSpace(resp.UnlockedXiangruiId)
                    ? $"，永久解锁祥瑞【{FormatXiangruiName(resp.UnlockedXiangruiId)}】"
                    : (!string.IsNullOrWhiteSpace(resp.GrantedTitle) ? $"，获得荣誉称谓【{resp.GrantedTitle}】" : string.Empty);
                ToastManager.Instance?.ShowToast("里程碑领奖", $"已领取档位 {resp.MilestoneId} 奖励{extra}", 3.5f);
            }
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.D("[AchievementNetClient] ClaimMilestoneAsync 异常：" + ex.Message);
            ToastManager.Instance?.ShowToast("里程碑领取失败", "领奖失败：" + ex.Message, 3f);
            return null;
        }
    }

    /// <summary>一键全领：达成未领取成就 + 已解锁未领取里程碑档。</summary>
    public static async Task<AchievementClaimAllResponseDto> ClaimAllAsync()
    {
        // Claims every claimable achievement and milestone in one request, with a longer 10-second
        // timeout.
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("一键全领失败", "网络尚未连接，请稍后再试");
            return null;
        }

        int leaderId = ResolveLeaderCharacterId();
        int? expectedSeq = CachedSync?.ReincarnationSeq;
        try
        {
            var resp = await net.SendRequestAsync<AchievementClaimAllRequestDto, AchievementClaimAllResponseDto>(
                "achievement_claim_all_req",
                new AchievementClaimAllRequestDto
                {
                    CharacterId = leaderId,
                    ReincarnationSeq = expectedSeq,
                }, timeoutMs: 10000);
            if (resp == null)
            {
                ToastManager.Instance?.ShowToast("一键全领失败", "服务端暂未响应，请重试");
                return null;
            }

            if (resp.Sync != null && ApplyIncomingSync(resp.Sync, resp.Sync.IsFilteredSlice,
                    resp.Sync.Items != null && resp.Sync.Items.Count == 0))
            {
                Callable.From(() => SyncUpdated?.Invoke(resp.Sync)).CallDeferred();
            }
            // Raised for failed replies as well, after any queued SyncUpdated.
            Callable.From(() => AllClaimed?.Invoke(resp)).CallDeferred();

            if (!resp.Ok)
            {
                ToastManager.Instance?.ShowToast("一键全领",
                    string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "当前无可领取成就或里程碑" : resp.ErrorMessage, 3f);
            }
            else
            {
                // Missing lists count as zero. Example: 3 achievements, 1 milestone and 2 failures
                // give "已领取 3 条成就、1 档里程碑（2 项待重试）".
                int achN = resp.ClaimedAchievementIds?.Count ?? 0;
                int mileN = resp.ClaimedMilestoneIds?.Count ?? 0;
                int failN = resp.FailedIds?.Count ?? 0;
                string tip = $"已领取 {achN} 条成就、{mileN} 档里程碑";
                if (failN > 0) tip += $"（{failN} 项待重试）";
                ToastManager.Instance?.ShowToast("一键全领", tip, 3.6f);
            }
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.D("[AchievementNetClient] ClaimAllAsync 异常：" + ex.Message);
            ToastManager.Instance?.ShowToast("一键全领失败", "领奖失败：" + ex.Message, 3f);
            return null;
        }
    }

    /// <summary>字符串频道别名向后兼容，内部转整数。</summary>
    public static Task<AchievementShareResponseDto> ShareAsync(string achievementId, string channel)
        => ShareAsync(achievementId, ParseShareChannel(channel));

    /// <summary>分享某条已解锁成就到频道（§4.7a）。channel: 2=世界/3=系统/4=个人（默认2）。</summary>
    public static async Task<AchievementShareResponseDto> ShareAsync(string achievementId, int channel = 2)
    {
        // The channel is sent as given, with no local check against the known values.
        if (string.IsNullOrWhiteSpace(achievementId)) return null;
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("分享失败", "网络尚未连接，请稍后再试");
            return null;
        }

        try
        {
            var resp = await net.SendRequestAsync<AchievementShareRequestDto, AchievementShareResponseDto>(
                "achievement_share_req",
                new AchievementShareRequestDto
                {
                    AchievementId = achievementId,
                    Channel = channel,
                }, timeoutMs: 5000);
            if (resp == null)
            {
                ToastManager.Instance?.ShowToast("分享失败", "服务端暂未响应，请重试");
                return null;
            }

            // Shared is raised for every non-null reply, including failures, before the toast is
            // shown.
            Callable.From(() => Shared?.Invoke(resp)).CallDeferred();
            if (!resp.Ok)
            {
                ToastManager.Instance?.ShowToast("分享失败",
                    string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "仅可分享已解锁的成就" : resp.ErrorMessage, 3f);
            }
            else
            {
                // If the server supplies no formatted text, the fallback tip names the world
                // channel whatever channel was requested.
                string tip = string.IsNullOrWhiteSpace(resp.FormattedText)
                    ? "成就已分享至世界频道"
                    : "已分享：" + resp.FormattedText;
                ToastManager.Instance?.ShowToast("成就分享", tip, 3f);
            }
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.D("[AchievementNetClient] ShareAsync 异常：" + ex.Message);
            ToastManager.Instance?.ShowToast("分享失败", "分享失败：" + ex.Message, 3f);
            return null;
        }
    }

    /// <summary>
    /// GM 试玩：发送成就调试指令（解锁节点 / 模拟升级 / 试玩领奖 / 试玩余额 / 仅预览 Toast / 重置预览）。
    /// </summary>
    public static async Task<AchievementDebugResponseDto> SendDebugAsync(AchievementDebugRequestDto req)
    {
        // Sends a debug action and reconciles local state according to the reply and the
        // PreviewOnly flag. It returns null for a null request, no connection, no reply or an
        // exception.
        if (req == null) return null;
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("试玩操作失败", "网络尚未连接，请先登录连接服务端");
            return null;
        }

        try
        {
            var resp = await net.SendRequestAsync<AchievementDebugRequestDto, AchievementDebugResponseDto>(
                "achievement_debug_req", req, timeoutMs: 8000);
            if (resp == null) return null;

            // A successful non-preview reset_preview empties both dedup tables and raises
            // SessionReset. The cache and the generation counters are left unchanged.
            if (string.Equals(req.Action, "reset_preview", StringComparison.OrdinalIgnoreCase) && resp.Ok && !req.PreviewOnly)
            {
                lock (DedupLock)
                {
                    RecentNetUnlocks.Clear();
                    RecentPreviewUnlocks.Clear();
                }
                SessionReset?.Invoke();
            }

            // Preview-only requests never touch the cache. Here a null or empty Items list marks
            // the snapshot as summary.
            if (!req.PreviewOnly && resp.Sync != null)
            {
                bool slice = resp.Sync.IsFilteredSlice;
                bool summaryOnly = resp.Sync.Items == null || resp.Sync.Items.Count == 0;
                if (ApplyIncomingSync(resp.Sync, slice, summaryOnly))
                {
                    // Listeners get the merged cache when one exists, because a summary or slice
                    // reply may have been merged into it.
                    Callable.From(() => SyncUpdated?.Invoke(_cachedSync ?? resp.Sync)).CallDeferred();
                }
            }

            if (resp.Ok && !req.PreviewOnly && !string.Equals(
                    req.Action, "preview_toast", StringComparison.OrdinalIgnoreCase))
            {
                // When a real action succeeded but the reply lacks a complete item list, a full
                // list fetch is queued. Its returned task is discarded.
                if (resp.Sync == null || resp.Sync.IsFilteredSlice
                    || resp.Sync.Items == null || resp.Sync.Items.Count == 0)
                {
                    Callable.From(() => FetchListAsync(null, null, false)).CallDeferred();
                }
            }
            // Unlocks carried in the reply are replayed later through the same events that server
            // pushes use.
            if (resp.Ok && resp.PreviewUnlocks is { Count: > 0 })
            {
                var previews = resp.PreviewUnlocks;
                Callable.From(() =>
                {
                    foreach (var p in previews)
                    {
                        if (p == null || string.IsNullOrWhiteSpace(p.AchievementId))
                            continue;
                        // Preview-only requests, or entries flagged as preview, go through the
                        // preview dedup. Real unlocks are skipped if a push for the same key
                        // arrived within 1.5 s; otherwise they are recorded and raised.
                        if (req.PreviewOnly || p.IsPreview)
                        {
                            if (ShouldDispatchPreviewToast(p))
                                PreviewUnlockedPushed?.Invoke(p);
                        }
                        else if (!WasRecentlyPushed(p.ReincarnationSeq, p.AchievementId, PreviewDedupWindowSec))
                        {
                            RecordNetPush(p.ReincarnationSeq, p.AchievementId);
                            UnlockedPushed?.Invoke(p);
                        }
                    }
                }).CallDeferred();
            }
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.D("[AchievementNetClient] SendDebugAsync 异常：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Equips a mount through the debug channel, then reloads the character on success. A
    /// characterId of 0 or less falls back to the leader, and nothing is reloaded if that is 0 as
    /// well.
    /// </summary>
    public static async Task<AchievementDebugResponseDto> DebugEquipMountAsync(string mountId, long characterId = 0)
    {
        if (string.IsNullOrWhiteSpace(mountId)) return null;
        var resp = await SendDebugAsync(new AchievementDebugRequestDto
        {
            Action = "debug_equip_mount",
            MountId = mountId.Trim(),
            PreviewOnly = false,
        });
        if (resp != null && resp.Ok)
        {
            long id = characterId > 0 ? characterId : ResolveLeaderCharacterId();
            if (id > 0)
                await CharacterOpsClient.GetCharacterFullAsync(id);
        }
        return resp;
    }

    /// <summary>兜底 Signal 是否需要本地弹 Toast：成就网络推送先于 AchievementUnlocked 到达时，Toast 已在推送链路展示，应抑制兜底。</summary>
    public static bool ShouldHandleFallbackSignalToast(string achievementId, int? reincarnationSeq = null)
    {
        if (string.IsNullOrWhiteSpace(achievementId)) return true;
        int seq = reincarnationSeq ?? _cachedSync?.ReincarnationSeq ?? 0;
        return !WasRecentlyPushed(seq, achievementId, FallbackDedupWindowSec);
    }

    /// <summary>
    /// First checks the exact key, then the seq 0 key for the same achievement. Example: a push
    /// recorded at seq 0 for id a1 at 10.0 s makes a query at seq 3 at 12.5 s with a 4 s window
    /// return true.
    /// </summary>
    internal static bool WasRecentlyPushed(int seq, string achievementId, double windowSec)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        lock (DedupLock)
        {
            if (RecentNetUnlocks.TryGetValue((seq, achievementId), out var stamp) && now - stamp < windowSec)
                return true;
            // 未知 seq=0：只要该成就有近期网络推送，即视为已由推送链路弹过 Toast
            if (seq != 0 && RecentNetUnlocks.TryGetValue((0, achievementId), out var stamp0) && now - stamp0 < windowSec)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Eviction runs only when the table is full. It removes entries at least 8 s old, and if the
    /// table is still full it clears everything before the new timestamp is stored.
    /// </summary>
    private static void RecordNetPush(int seq, string achievementId)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        lock (DedupLock)
        {
            if (RecentNetUnlocks.Count >= MaxDedupEntries)
            {
                List<(int Seq, string AchievementId)> expired = null;
                foreach (var kv in RecentNetUnlocks)
                {
                    if (now - kv.Value >= 8.0)
                    {
                        expired ??= new List<(int, string)>();
                        expired.Add(kv.Key);
                    }
                }
                if (expired != null)
                    foreach (var k in expired) RecentNetUnlocks.Remove(k);
                if (RecentNetUnlocks.Count >= MaxDedupEntries) RecentNetUnlocks.Clear();
            }
            RecentNetUnlocks[(seq, achievementId)] = now;
        }
    }

    /// <summary>
    /// The key uses the trimmed id and the trimmed, lower-cased tier, so "Gold " and "gold"
    /// collide. The time is recorded only when the toast is allowed. Returns false for an empty id
    /// or a repeat within 1.5 s.
    /// </summary>
    private static bool ShouldDispatchPreviewToast(AchievementUnlockedPushDto dto)
    {
        string id = (dto.AchievementId ?? string.Empty).Trim();
        if (id.Length == 0) return false;
        string tier = (dto.ToastTier ?? string.Empty).Trim().ToLowerInvariant();
        var key = (dto.ReincarnationSeq, id, tier);
        double now = Time.GetTicksMsec() / 1000.0;
        lock (DedupLock)
        {
            if (RecentPreviewUnlocks.TryGetValue(key, out var last) &&
                now - last < PreviewDedupWindowSec)
                return false;
            if (RecentPreviewUnlocks.Count >= MaxDedupEntries)
            {
                List<(int, string, string)> expired = null;
                foreach (var kv in RecentPreviewUnlocks)
                {
                    // When the table is full, preview entries at least 3 s old are evicted. If
                    // that frees nothing, the whole table is cleared.
                    if (now - kv.Value >= 3.0)
                    {
                        expired ??= new List<(int, string, string)>();
                        expired.Add(kv.Key);
                    }
                }
                if (expired != null)
                    foreach (var k in expired) RecentPreviewUnlocks.Remove(k);
                if (RecentPreviewUnlocks.Count >= MaxDedupEntries) RecentPreviewUnlocks.Clear();
            }
            RecentPreviewUnlocks[key] = now;
        }
        return true;
    }

    /// <summary>
    /// Returns false only when the reply belongs to an older reincarnation than the cache. Example:
    /// cached seq 2 and reply seq 1 means the reply is dropped. Callers raise SyncUpdated only on
    /// true.
    /// </summary>
    private static bool ApplyIncomingSync(AchievementSyncDto resp, bool isSlice, bool summaryOnly)
    {
        if (_cachedSync != null && resp.ReincarnationSeq < _cachedSync.ReincarnationSeq)
        {
            GameLog.D($"[AchievementNetClient] 丢弃过时旧世代回包 respSeq={resp.ReincarnationSeq} cachedSeq={_cachedSync.ReincarnationSeq}");
            return false;
        }

        // A newer sequence in a partial reply replaces the whole cache with that partial data. It
        // also clears the unlock dedup table and queues a full fetch to fill in items.
        if (_cachedSync != null && resp.ReincarnationSeq > _cachedSync.ReincarnationSeq && (isSlice || summaryOnly))
        {
            _cachedSync = resp;
            lock (DedupLock) { RecentNetUnlocks.Clear(); }
            GameLog.I($"[AchievementNetClient] 检测到新世代({_cachedSync.ReincarnationSeq})切片/摘要回包，已清空旧世缓存并触发全量刷新");
            Callable.From(() => FetchListAsync(null, null, false)).CallDeferred();
            return true;
        }

        // Only a full, unfiltered reply with items replaces the cache outright when the sequence
        // is equal or newer.
        if (!isSlice && !summaryOnly)
        {
            _cachedSync = resp;
            return true;
        }
        // With no cache, a summary reply seeds it but a slice does not. Both still report success.
        if (_cachedSync == null)
        {
            if (!isSlice) _cachedSync = resp;
            return true;
        }

        // The merge always copies counts that may legitimately be zero. MaxPoints and TotalCount
        // are copied only when positive, lists only when non-empty, and the xiangrui and stele
        // fields only when non-null.
        _cachedSync.SchemaVersion = string.IsNullOrWhiteSpace(resp.SchemaVersion)
            ? _cachedSync.SchemaVersion : resp.SchemaVersion;
        _cachedSync.TotalPoints = resp.TotalPoints;
        if (resp.MaxPoints > 0) _cachedSync.MaxPoints = resp.MaxPoints;
        _cachedSync.UnlockedCount = resp.UnlockedCount;
        if (resp.TotalCount > 0) _cachedSync.TotalCount = resp.TotalCount;
        _cachedSync.ClaimableCount = resp.ClaimableCount;
        _cachedSync.ReincarnationSeq = resp.ReincarnationSeq;
        if (resp.Categories is { Count: > 0 }) _cachedSync.Categories = resp.Categories;
        if (resp.Subcategories is { Count: > 0 }) _cachedSync.Subcategories = resp.Subcategories;
        if (resp.Milestones is { Count: > 0 }) _cachedSync.Milestones = resp.Milestones;
        if (resp.UnlockedXiangruiIds != null) _cachedSync.UnlockedXiangruiIds = resp.UnlockedXiangruiIds;
        if (resp.SteleInscribedName != null) _cachedSync.SteleInscribedName = resp.SteleInscribedName;
        // Items are copied only from a reply that is flagged summary, is not a slice, and actually
        // carries items. Slice replies never change the cached item list here.
        if (summaryOnly && !isSlice && resp.Items is { Count: > 0 })
            _cachedSync.Items = resp.Items;
        return true;
    }

    /// <summary>
    /// A current id of null also counts as a change, so a bound cache is wiped when the store
    /// reports no account. The bound id is released only when the store says the user is logged
    /// out; otherwise the old id stays bound.
    /// </summary>
    private static void EnsureAccountScope()
    {
        var acct = ClientStore.Instance?.AccountId;
        if (_cachedAccountId.HasValue && acct != _cachedAccountId)
        {
            _cachedSync = null;
            Interlocked.Increment(ref _requestGen);
            Interlocked.Increment(ref _sessionGen);
            lock (DedupLock)
            {
                RecentNetUnlocks.Clear();
                RecentPreviewUnlocks.Clear();
            }
            SessionReset?.Invoke();
        }
        if (acct.HasValue)
            _cachedAccountId = acct;
        else if (_cachedAccountId.HasValue && ClientStore.Instance is { IsLoggedIn: false })
            _cachedAccountId = null;
    }

    /// <summary>
    /// Maps a channel name or number to the integer the request uses. Any integer string passes
    /// through unchanged, for example "7" gives 7. "System" or "系统" gives 3, "personal" or "个人"
    /// gives 4, and blank or unknown input gives 2.
    /// </summary>
    private static int ParseShareChannel(string channel)
    {
        if (string.IsNullOrWhiteSpace(channel)) return 2;
        string c = channel.Trim();
        if (int.TryParse(c, out int n)) return n;
        return c.ToLowerInvariant() switch
        {
            "system" or "系统" => 3,
            "personal" or "个人" => 4,
            _ => 2,
        };
    }

    /// <summary>
    /// Known ids get a display name with the id in parentheses; any other id is returned unchanged.
    /// </summary>
    private static string FormatXiangruiName(string id)
    {
        return id switch
        {
            "m575" => "如意宝狮(m575)",
            "m802" => "飞天猪猪(m802)",
            "m533" => "神行小驴(m533)",
            _ => id,
        };
    }

    /// <summary>
    /// Uses the first character in the store as the leader, narrowing its id to int, and returns 0
    /// when the store or its list is missing or empty.
    /// </summary>
    private static int ResolveLeaderCharacterId()
    {
        var store = ClientStore.Instance;
        if (store?.Characters != null && store.Characters.Count > 0)
            return (int)store.Characters[0].Id;
        return 0;
    }

    /// <summary>
    /// Invalid pushes are ignored before anything is queued. The rest is deferred, so events and
    /// signals fire from the engine's idle step, not from the network callback.
    /// </summary>
    private static void OnAchievementUnlockedPush(AchievementUnlockedPushDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.AchievementId))
            return;
        Callable.From(() =>
        {
            if (dto.IsPreview)
            {
                // Preview pushes only raise PreviewUnlockedPushed. They are not recorded in the
                // unlock table and emit no UI signal.
                if (!ShouldDispatchPreviewToast(dto)) return;
                PreviewUnlockedPushed?.Invoke(dto);
                GameLog.I($"[AchievementNetClient] 收到成就预览推送：{dto.AchievementId}《{dto.Title}》(tier={dto.ToastTier})");
                return;
            }
            // The push is recorded before the events fire, so a handler that checks
            // ShouldHandleFallbackSignalToast during this dispatch already sees it and suppresses
            // its own toast.
            RecordNetPush(dto.ReincarnationSeq, dto.AchievementId);
            UnlockedPushed?.Invoke(dto);
            UIEventBus.Instance?.EmitSignal(
                UIEventBus.SignalName.AchievementUnlocked,
                dto.AchievementId, dto.Title ?? string.Empty);
            GameLog.I($"[AchievementNetClient] 收到成就解锁推送：{dto.AchievementId}《{dto.Title}》(+{dto.Points}点, tier={dto.ToastTier})");
        }).CallDeferred();
    }

    /// <summary>
    /// A pushed snapshot is treated as summary when Items is null or empty. Listeners receive the
    /// pushed object, not the merged cache, and only if ApplyIncomingSync accepted it.
    /// </summary>
    private static void OnAchievementSyncPush(AchievementSyncDto dto)
    {
        if (dto == null) return;
        Callable.From(() =>
        {
            bool slice = dto.IsFilteredSlice;
            bool summaryOnly = dto.Items == null || dto.Items.Count == 0;
            if (!ApplyIncomingSync(dto, slice, summaryOnly))
                return;
            SyncUpdated?.Invoke(dto);
            GameLog.D($"[AchievementNetClient] 成就快照同步：unlocked={dto.UnlockedCount}/{dto.TotalCount} pts={dto.TotalPoints} slice={slice}");
        }).CallDeferred();
    }
}
