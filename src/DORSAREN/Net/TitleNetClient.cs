/*
 * Keeps the client's view of each character's active title in step with the server through list
 * requests, equip requests and a server push. All three paths write into one per-character cache
 * guarded by _cacheGate. Every cache access first calls EnsureAccountScopeLocked, which empties
 * the cache whenever the current account id differs from the one it was filled for. Listeners
 * learn of changes through TitlesUpdated and ActiveTitleChanged, which are raised with
 * CallDeferred so they run at the engine's idle time on the main thread. Reads fall back to cached
 * data when the network is down or a request fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>角色称谓 — 查看/切换客户端。</summary>
public static class TitleNetClient
{
    /// <summary>
    /// Used only when neither the cache nor the character record supplies a title name.
    /// </summary>
    public const string DefaultFallbackTitle = "入世新人";

    public static event Action<TitleListResponseDto>? TitlesUpdated;

    /// <summary>
    /// Arguments are character id, active title id, active title name and the hidden flag.
    /// </summary>
    public static event Action<long, string, string, bool>? ActiveTitleChanged;

    /// <summary>
    /// Account the cache currently belongs to. It starts as null, so the first real account id also
    /// counts as a change and clears the cache.
    /// </summary>
    private static long? _cachedAccountId;
    /// <summary>
    /// Instance the push handler was last registered on; a different or freed instance causes a new
    /// registration.
    /// </summary>
    private static NetworkAutoload? _registeredNet;
    private static readonly object _cacheGate = new();
    private static readonly Dictionary<long, CachedTitleState> _cacheByCharId = new();

    /// <summary>
    /// Readers ignore entries whose HasAuthoritativeState is false; both writers set it to true
    /// once a list or equip result has been stored.
    /// </summary>
    public sealed class CachedTitleState
    {
        public long CharacterId { get; init; }
        public string ActiveTitleId { get; set; } = string.Empty;
        public string ActiveTitleName { get; set; } = string.Empty;
        public bool IsHidden { get; set; }
        public bool HasAuthoritativeState { get; set; }
        public TitleListResponseDto? LastListResponse { get; set; }
    }

    /// <summary>
    /// Does nothing on repeat calls for the same live network instance. Fetch and equip call it
    /// first, so the push subscription follows a replaced autoload.
    /// </summary>
    public static void EnsurePushHandlersRegistered()
    {
        var net = NetworkAutoload.Instance;
        if (net == null) return;
        if (ReferenceEquals(_registeredNet, net) && GodotObject.IsInstanceValid(net)) return;

        net.RegisterPushHandler<TitleEquippedPushDto>("title_equipped_push", OnTitleEquippedPush);
        _registeredNet = net;
        GameLog.D("[TitleNetClient] 已注册 title_equipped_push 推送");
    }

    /// <summary>
    /// Returns the stored list object itself, so later equip snapshots change what the caller
    /// already holds.
    /// </summary>
    public static bool TryGetCachedTitles(long characterId, out TitleListResponseDto? cached)
    {
        cached = null;
        if (characterId <= 0) return false;

        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            if (_cacheByCharId.TryGetValue(characterId, out var entry) && entry.LastListResponse != null)
            {
                cached = entry.LastListResponse;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hands back a new CachedTitleState so callers cannot change the cache's own fields, but
    /// LastListResponse still points at the shared list.
    /// </summary>
    public static bool TryGetCachedState(long characterId, out CachedTitleState? state)
    {
        state = null;
        if (characterId <= 0) return false;

        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            if (_cacheByCharId.TryGetValue(characterId, out var cached) && cached.HasAuthoritativeState)
            {
                state = new CachedTitleState
                {
                    CharacterId = cached.CharacterId,
                    ActiveTitleId = cached.ActiveTitleId,
                    ActiveTitleName = cached.ActiveTitleName,
                    IsHidden = cached.IsHidden,
                    HasAuthoritativeState = cached.HasAuthoritativeState,
                    LastListResponse = cached.LastListResponse
                };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Precedence is the cached authoritative state, then the character's ActiveTitleName, then
    /// DefaultFallbackTitle. For example, a cached hidden title gives an empty string even when ch
    /// carries a name, and an empty name on ch is returned as is, because only null falls through.
    /// </summary>
    public static string ResolveDisplayTitle(CharacterDto? ch)
    {
        if (ch == null) return DefaultFallbackTitle;

        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            if (_cacheByCharId.TryGetValue(ch.Id, out var cached) && cached.HasAuthoritativeState)
                return cached.IsHidden ? string.Empty : (cached.ActiveTitleName ?? string.Empty);
        }

        if (ch.ActiveTitleName != null) return ch.ActiveTitleName;
        return DefaultFallbackTitle;
    }

    /// <summary>
    /// Gives null for a non-positive id and the fresh response on success. When offline, when there
    /// is no reply or on an exception it gives the cached list, which is null if nothing has been
    /// fetched.
    /// </summary>
    public static async Task<TitleListResponseDto?> FetchTitlesAsync(long characterId)
    {
        EnsurePushHandlersRegistered();
        if (characterId <= 0) return null;

        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            TryGetCachedTitles(characterId, out var offline);
            return offline;
        }

        try
        {
            var resp = await net.SendRequestAsync<TitleListRequestDto, TitleListResponseDto>(
                "title_list_req",
                new TitleListRequestDto { CharacterId = characterId },
                5000);
            if (resp == null)
            {
                GameLog.D($"[TitleNetClient] FetchTitlesAsync 无响应 · charId={characterId}");
                TryGetCachedTitles(characterId, out var noResp);
                return noResp;
            }
            if (!resp.Ok)
            {
                GameLog.D($"[TitleNetClient] FetchTitlesAsync 失败 · charId={characterId} err={resp.ErrorMessage}");
                if (!string.IsNullOrEmpty(resp.ErrorMessage))
                {
                    var err = resp.ErrorMessage;
                    // Feedback is deferred like every other call here that reaches the interface,
                    // so it runs on the main thread.
                    Callable.From(() => Feedback.Emit(FeedbackEvent.Fail, "称谓", err)).CallDeferred();
                }
                TryGetCachedTitles(characterId, out var fallback);
                // If the server refuses and nothing is cached, the failing response itself is
                // returned so the caller can still read Ok and ErrorMessage.
                return fallback ?? resp;
            }

            // A reply with a CharacterId of 0 or below is stamped with the requested id so the
            // cache key and listeners agree; for example, request 42 with reply 0 is stored under
            // 42.
            var resolvedCharId = resp.CharacterId > 0 ? resp.CharacterId : characterId;
            resp.CharacterId = resolvedCharId;
            // Turns a null title list into an empty one so listeners and the log's Count never see
            // null.
            resp.Titles ??= new List<TitleEntryDto>();
            ApplyListSnapshot(resolvedCharId, resp);
            Callable.From(() => TitlesUpdated?.Invoke(resp)).CallDeferred();
            GameLog.D($"[TitleNetClient] 拉取称谓成功 · charId={resolvedCharId} count={resp.Titles.Count} active={resp.ActiveTitleName} hidden={resp.IsHidden}");
            return resp;
        }
        catch (Exception ex)
        {
            GameLog.E($"[TitleNetClient] FetchTitlesAsync 异常 · charId={characterId} · {ex.Message}");
            TryGetCachedTitles(characterId, out var error);
            return error;
        }
    }

    /// <summary>
    /// Unlike fetching, equipping has no offline fallback. Every failure gives null except a server
    /// refusal, which returns the response.
    /// </summary>
    public static async Task<TitleEquipResponseDto?> EquipTitleAsync(long characterId, string titleId)
    {
        EnsurePushHandlersRegistered();
        if (characterId <= 0) return null;

        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            Callable.From(() => Feedback.Emit(FeedbackEvent.Notify, "称谓", "网络尚未连接，请稍后再试")).CallDeferred();
            return null;
        }

        try
        {
            var resp = await net.SendRequestAsync<TitleEquipRequestDto, TitleEquipResponseDto>(
                "title_equip_req",
                new TitleEquipRequestDto { CharacterId = characterId, TitleId = titleId ?? string.Empty },
                5000);
            if (resp == null)
            {
                GameLog.D($"[TitleNetClient] EquipTitleAsync 无响应 · charId={characterId} titleId={titleId}");
                return null;
            }
            if (!resp.Ok)
            {
                GameLog.D($"[TitleNetClient] EquipTitleAsync 失败 · charId={characterId} err={resp.ErrorMessage}");
                if (!string.IsNullOrEmpty(resp.ErrorMessage))
                {
                    var err = resp.ErrorMessage;
                    Callable.From(() => Feedback.Emit(FeedbackEvent.Fail, "称谓", err)).CallDeferred();
                }
                return resp;
            }

            var resolvedCharId = resp.CharacterId > 0 ? resp.CharacterId : characterId;
            var activeId = resp.ActiveTitleId ?? string.Empty;
            var activeName = resp.ActiveTitleName ?? string.Empty;
            var isHidden = resp.IsHidden;
            ApplyEquippedSnapshot(resolvedCharId, activeId, activeName, isHidden);
            // Listeners run before the message. A visible equip with a blank name still raises the
            // event but shows no message.
            Callable.From(() =>
            {
                ActiveTitleChanged?.Invoke(resolvedCharId, activeId, activeName, isHidden);
                if (isHidden)
                    Feedback.Emit(FeedbackEvent.Success, "称谓", "已隐藏头顶称谓");
                else if (!string.IsNullOrWhiteSpace(activeName))
                    Feedback.Emit(FeedbackEvent.Success, "称谓", $"已更换称谓【{activeName}】");
            }).CallDeferred();
            GameLog.I($"[TitleNetClient] 称谓切换成功 · charId={resolvedCharId} titleId={activeId} name={activeName} hidden={isHidden}");

            return resp;
        }
        catch (Exception ex)
        {
            GameLog.E($"[TitleNetClient] EquipTitleAsync 异常 · charId={characterId} · {ex.Message}");
            return null;
        }
    }

    private static void OnTitleEquippedPush(TitleEquippedPushDto dto)
    {
        if (dto == null || dto.CharacterId <= 0) return;
        // Drops pushes tagged with another account. A push without a positive AccountId, or one
        // that arrives while no local account is known, is accepted.
        if (dto.AccountId > 0 && ClientStore.Instance?.AccountId is long myAccount && dto.AccountId != myAccount)
            return;

        var charId = dto.CharacterId;
        var activeId = dto.ActiveTitleId ?? string.Empty;
        var activeName = dto.ActiveTitleName ?? string.Empty;
        var isHidden = dto.IsHidden;
        ApplyEquippedSnapshot(charId, activeId, activeName, isHidden);
        Callable.From(() =>
        {
            ActiveTitleChanged?.Invoke(charId, activeId, activeName, isHidden);
            GameLog.I($"[TitleNetClient] 收到称谓推送 · charId={charId} titleId={activeId} name={activeName} hidden={isHidden}");
        }).CallDeferred();
    }

    private static void ApplyListSnapshot(long characterId, TitleListResponseDto resp)
    {
        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            if (!_cacheByCharId.TryGetValue(characterId, out var cached))
            {
                cached = new CachedTitleState { CharacterId = characterId };
                _cacheByCharId[characterId] = cached;
            }
            cached.ActiveTitleId = resp.ActiveTitleId ?? string.Empty;
            cached.ActiveTitleName = resp.ActiveTitleName ?? string.Empty;
            cached.IsHidden = resp.IsHidden;
            cached.HasAuthoritativeState = true;
            cached.LastListResponse = resp;
        }
    }

    /// <summary>
    /// Besides the active fields, this rewrites IsEquipped on every cached title so the list
    /// matches. Only the title whose id matches activeId by ordinal comparison is marked, and no
    /// title is marked when the title is hidden or activeId is empty.
    /// </summary>
    private static void ApplyEquippedSnapshot(long characterId, string activeId, string activeName, bool isHidden)
    {
        lock (_cacheGate)
        {
            EnsureAccountScopeLocked();
            if (!_cacheByCharId.TryGetValue(characterId, out var cached))
            {
                cached = new CachedTitleState { CharacterId = characterId };
                _cacheByCharId[characterId] = cached;
            }
            cached.ActiveTitleId = activeId;
            cached.ActiveTitleName = activeName;
            cached.IsHidden = isHidden;
            cached.HasAuthoritativeState = true;
            if (cached.LastListResponse != null)
            {
                cached.LastListResponse.ActiveTitleId = activeId;
                cached.LastListResponse.ActiveTitleName = activeName;
                cached.LastListResponse.IsHidden = isHidden;
                if (cached.LastListResponse.Titles != null)
                {
                    foreach (var t in cached.LastListResponse.Titles)
                        t.IsEquipped = !isHidden && !string.IsNullOrEmpty(activeId) && string.Equals(t.TitleId, activeId, StringComparison.Ordinal);
                }
            }
        }
    }

    /// <summary>
    /// Must be called while holding _cacheGate. It reads the store on every call, so an account
    /// switch is noticed on the next cache access.
    /// </summary>
    private static void EnsureAccountScopeLocked()
    {
        var accountId = ClientStore.Instance?.AccountId;
        if (_cachedAccountId != accountId)
        {
            _cacheByCharId.Clear();
            _cachedAccountId = accountId;
        }
    }
}
