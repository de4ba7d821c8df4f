using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Diagnostics;
using MxModel = Lordemex.SharedLogic.Network.Dto.Game.ModelEntityViewDto;
using MxOfficialRef = Lordemex.SharedLogic.Network.Dto.Game.OfficialAssetRefDto;

namespace DORSAREN.Net;

/// <summary>
/// 静态数据拉取：把服务端权威目录(道具/NPC/地图/召唤兽/技能/经脉/状态/装备/战斗单位/百科)拉到本地,
/// 校验后写入本地缓存,再回灌 GameData 等消费端。
///
/// 拉取时机：登录成功之后。
///   GameData.Instance 尚未就绪时 ApplyAllToGameData 只记录日志直接返回,
///   目录字段保持在本类静态字段中,等 GameData 就绪后再调用 ApplyAllToGameData 完整套用。
/// </summary>
public static class StaticDataClient
{
    // ═══════════════════════════════════════════════════════════════════
    // 二次登录/串号防护
    // 静态目录字段绑定会话代次；会话错配时先清空再拉取,旧响应不得写入新会话。
    // ═══════════════════════════════════════════════════════════════════
    private static readonly StaticCatalogSessionTracker SessionTracker = new();
    /// <summary>
    /// Guards the encyclopedia tabs/item-tags fields and ActiveCatalogHashes; the other JSON fields
    /// below are written and read without any lock.
    /// </summary>
    private static readonly object _encyLock = new object();
    /// <summary>
    /// Catalog key ("item", "pet", "skill", "jingmai", "npc", "status_meta", "map_routes") to the
    /// hash of the version applied in this session. The fallback paths test only whether a key is
    /// present, not its value, before refusing to overwrite it with an older cache. A key recorded
    /// with a null hash still counts as present.
    /// </summary>
    private static readonly Dictionary<string, string?> ActiveCatalogHashes = new(StringComparer.Ordinal);

    // 已加载的服务端静态 JSON(原样字符串)
    private static string? _itemsJson;
    /// <summary>
    /// Sort table delivered with the item catalog; it is validated together with items and category
    /// and is optional, so null or blank is accepted.
    /// </summary>
    private static string? _sortJson;
    // 分类 JSON:服务端权威分类配置,未配置时各消费端自行回退默认。
    private static string? _categoryJson;
    // 装备5字典:forge/ling/yupo/stone/weapon_style
    private static string? _forgeJson;
    /// <summary>
    /// These equipment fields are written only as a set of five, after
    /// TryValidateEquipConfigPayload accepts all of them.
    /// </summary>
    private static string? _lingJson;
    private static string? _yupoJson;
    private static string? _stoneJson;
    private static string? _weaponJson;
    // 召唤兽:pets = 召唤兽静态属性;summon = 召唤兽模型表
    private static string? _petsJson;
    /// <summary>
    /// Written alongside _petsJson by ApplyPetCatalogCaches and the Smart pet path;
    /// ApplyAllToGameData pushes only _petsJson into GameData, while the summon text reaches
    /// PetCodexSource directly at apply time.
    /// </summary>
    private static string? _summonModelsJson;
    /// <summary>
    /// One of the three fields (with _itemsJson and _sceneNamesJson) that PullAllAsync and
    /// PullLoginEssentialsAsync require to be non-null before they apply anything.
    /// </summary>
    private static string? _npcsJson;
    private static string? _sceneNamesJson;
    /// <summary>
    /// Each map apply path in this class sets this to null, so with clearMissing set
    /// ApplyAllToGameData clears the scene BGM catalog; map BGM handles go to ClientStore's
    /// ApplyMapResourceManifest instead.
    /// </summary>
    private static string? _sceneBgmJson;
    private static string? _mapPointsJson;
    /// <summary>
    /// Optional teleport table; when present it must build through
    /// GameData.TryBuildTeleportPointsCatalog before any map payload is accepted.
    /// </summary>
    private static string? _teleportPointsJson;
    // 百科目录域:tabs + 物品tags 服务端权威缓存。
    private static string? _encyTabsJson;
    /// <summary>
    /// Written together with _encyTabsJson under _encyLock; null or blank means the item
    /// encyclopedia source is reset rather than initialised.
    /// </summary>
    private static string? _itemTagsJson;

    // 单调递增:任何切号/登出/写新会话令牌都递增,让仍在途的请求无法写入新会话。
    private static long _catalogUpdateEpoch;
    /// <summary>
    /// True once any item payload has been accepted for the current scope; ClearStaticCatalogFields
    /// sets it back to false.
    /// </summary>
    public static bool HasItemCatalog => _itemsJson != null;
    /// <summary>
    /// Raw category JSON, or null when the server sent none; consumers then use their own defaults.
    /// </summary>
    public static string? CategoryConfigJson => _categoryJson;

    /// <summary>
    /// Shared client for the /api/catalog HTTP endpoints. Redirects are not followed, so a 3xx
    /// other than 304 comes back as a non-success status and is handled as a failure. Gzip and
    /// deflate bodies are decompressed by the handler.
    /// </summary>
    private static readonly HttpClient CatalogHttp = new HttpClient(new HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        AllowAutoRedirect = false,
    })
    {
        // Applies to each SendAsync; a timeout surfaces as a cancellation exception, which the
        // HTTP helpers below turn into a failed or null result.
        Timeout = TimeSpan.FromSeconds(15),
    };
    /// <summary>
    /// Matches property names case-insensitively for the HTTP payloads, in addition to the explicit
    /// JsonPropertyName names on the payload classes.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogHttpJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// The seven Tier-2 kinds that GetPendingTier2Domains checks against _loadedCatalogKinds.
    /// Tier-1 kinds ("item", "npc", "map_sound") are not listed, and "tokens" and
    /// "runtime_manifest" are tracked separately by session generation.
    /// </summary>
    private static readonly string[] Tier2RequiredCatalogKinds =
    [
        "equip_config", "battle_unit", "pet", "skill", "jingmai", "status_visual", "encyclopedia_config",
    ];

    // 分层拉取状态(由 _tieredGate 保护)
    private static readonly object _tieredGate = new object();
    /// <summary>
    /// Session generation that _seededServerVersions belongs to; GetSeededServerVersions returns
    /// null when the caller's generation differs, so versions seeded for one login are never used
    /// by the next.
    /// </summary>
    private static long _seededVersionsSessionGen;
    /// <summary>
    /// Server catalog kind to version hash, stored with case-insensitive keys; it comes from the
    /// login response or from /api/catalog/versions.
    /// </summary>
    private static Dictionary<string, string>? _seededServerVersions;
    /// <summary>
    /// Together with the connection generation and epoch below, this identifies the single
    /// background pass StartWorldBackgroundSync lets run; a new pass starts only when one of the
    /// three differs or the old task has completed.
    /// </summary>
    private static long _backgroundSyncSessionGen;
    private static long _backgroundSyncConnGen;
    private static long _backgroundSyncEpoch;
    /// <summary>
    /// The running background pass; it is only compared and replaced, never awaited here.
    /// </summary>
    private static Task<bool>? _backgroundSyncTask;
    /// <summary>
    /// Session generation whose account tokens are known to be synced; 0 means none. A mismatch
    /// puts "tokens" into the pending Tier-2 list.
    /// </summary>
    private static long _tokensSyncedSessionGen;
    /// <summary>
    /// Same rule as the token generation, for RuntimeDataStore.SyncManifestAsync; a mismatch puts
    /// "runtime_manifest" into the pending list.
    /// </summary>
    private static long _runtimeManifestSyncedSessionGen;
    /// <summary>
    /// Shared lazy encyclopedia-tab loads keyed by "generation:connGen:epoch:tab:type", so
    /// concurrent openers of the same tab in the same scope await one task.
    /// LoadEncyclopediaTabCoreAsync removes its key when it finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<bool>> _lazyCatalogInflight = new(StringComparer.Ordinal);
    /// <summary>
    /// Kinds loaded in the current scope. It carries no generation of its own, so correctness
    /// depends on ResetTieredStateLocked clearing it whenever the scope changes.
    /// </summary>
    private static readonly HashSet<string> _loadedCatalogKinds = new(StringComparer.Ordinal);

    /// <summary>
    /// Immutable snapshot taken before a request; IsPullGuardCurrent compares all three members
    /// plus the live connection state after every await.
    /// </summary>
    private readonly record struct PullGuard(
        SessionGenSnapshot Session,
        long ConnGen,
        long UpdateEpoch);

    /// <summary>公开入口(退出游戏/断线/本地登录退出 主动调) - 清会话跟踪 + 清静态目录字段</summary>
    public static void ClearSessionScopedCatalogs()
    {
        // The tracker is cleared before the fields, so its ready flags are gone before
        // ClearStaticCatalogFields bumps the epoch that invalidates in-flight pulls.
        SessionTracker.ClearAll();
        ClearStaticCatalogFields();
    }

    /// <summary>只清 StaticDataClient 静态字段与已发布的消费端</summary>
    private static void ClearStaticCatalogFields()
    {
        // The plain fields are nulled without a lock; HasItemCatalog becomes false here.
        _itemsJson = null;
        _sortJson = null;
        _categoryJson = null;
        _forgeJson = null;
        _lingJson = null;
        _yupoJson = null;
        _stoneJson = null;
        _weaponJson = null;
        _petsJson = null;
        _summonModelsJson = null;
        _npcsJson = null;
        _sceneNamesJson = null;
        _sceneBgmJson = null;
        _mapPointsJson = null;
        _teleportPointsJson = null;
        // Only the encyclopedia fields and ActiveCatalogHashes share _encyLock with their readers.
        lock (_encyLock)
        {
            _encyTabsJson = null;
            _itemTagsJson = null;
            ActiveCatalogHashes.Clear();
        }
        // Resets seeded versions, background-sync keys, token/manifest generations, lazy in-flight
        // tasks and loaded kinds.
        lock (_tieredGate) { ResetTieredStateLocked(); }
        // Bumping the epoch makes every PullGuard captured before this point fail
        // IsPullGuardCurrent, so responses still on the wire are discarded instead of refilling
        // the fields just cleared.
        InvalidateInflightCatalogPulls();
        // Runs last, so consumers are emptied only after the fields are cleared and no earlier
        // pull can pass its guard.
        ResetPublishedCatalogConsumers();
    }

    /// <summary>
    /// Public entry that empties consumers while leaving the cached JSON fields and tracker state
    /// as they are.
    /// </summary>
    public static void ClearPublishedCatalogConsumers() => ResetPublishedCatalogConsumers();
    private static void ResetPublishedCatalogConsumers()
    {
        // GameData may not exist yet, such as before the scene is ready; in that case there is
        // nothing to reset.
        GameData.Instance?.ResetSessionCatalogs();
        // ClearSessionBindingsWith runs the callback; the cancellation source it returns is stored
        // and cancelled only after ClearSessionBindingsWith has returned, outside the callback.
        System.Threading.CancellationTokenSource? detachedModelCts = null;
        BaseModelHd.ClearSessionBindingsWith(() =>
        {
            detachedModelCts = ModelBindingClient.ClearStateUnderExternalLock();
        });
        ModelBindingClient.CancelDetachedSessionCts(detachedModelCts);
        // Passing an empty array replaces any content-play NPC bindings with none.
        Lordemex.Client.ContentPlay.ContentPlayer.ApplyNpcBindings(Array.Empty<Lordemex.SharedLogic.Network.Dto.Content.ContentNpcBindingTargetDto>());
        EncyclopediaData.Reset();
        WeaponStyleMap.Reset();
        EquipEncyclopediaSource.Reset();
        ForgeStoneRule.Reset();
        ItemEncyclopediaSource.Reset();
        OldItemEncyclopediaSource.Reset();
        // Sources that have no Reset are re-initialised with empty text instead; the pet codex
        // tokens are also set to null.
        DORSAREN.Data.SkillEncyclopediaSource.Init("", "");
        DORSAREN.Data.JingmaiEncyclopediaSource.Init("");
        PetCodexSource.Init("", "");
        PetCodexSource.SetCodexEntryTokens(null);
        MapPathfinder.Init("");
        Lordemex.Client.Battle.Data.ClientStatusCatalog.Init("");
        DORSAREN.Data.StatusEncyclopediaSource.Init("");
        DORSAREN.Data.StatusEncyclopediaSource.SetPreviewTokens(null);
        // Battle-unit tables are emptied the same way, followed by the capture taunts and the two
        // visual tables.
        DORSAREN.Client.Battle.BattleUnitConfigRegistry.Init("", "", "");
        CaptureTaunt.Reset();
        Lordemex.Client.Battle.Visual.FighttxzTable.Reset();
        Lordemex.Client.Battle.Visual.EffectOffsetTable.Reset();
    }

    /// <summary>
    /// Stores the hash even when it is null, which still marks the key as active for
    /// HasActiveSessionCatalog.
    /// </summary>
    private static void RecordActiveCatalogHash(string catalogKey, string? hash)
    {
        lock (_encyLock) ActiveCatalogHashes[catalogKey] = hash;
    }

    /// <summary>
    /// Reports presence only: true for a key whose recorded hash is null, and false after
    /// ClearStaticCatalogFields empties the map.
    /// </summary>
    private static bool HasActiveSessionCatalog(string catalogKey, out string? activeHash)
    {
        lock (_encyLock) return ActiveCatalogHashes.TryGetValue(catalogKey, out activeHash);
    }

    /// <summary>绑定服务端令牌 + 账号；无令牌时清空会话目录,会话代次变化时清空静态字段</summary>
    public static SessionGenSnapshot BindSessionToken(
        string token,
        long accountId = 0,
        long? connectionGen = null,
        string? httpBaseUrl = null)
    {
        // RuntimeDataStore owns the token and generations; the snapshot it returns is what every
        // later guard compares against.
        var snap = RuntimeDataStore.SetSessionToken(token, accountId, connectionGen, httpBaseUrl);
        // With no token there is no session to scope to, so both the tracker and all catalog state
        // are cleared.
        if (!snap.HasToken)
        {
            ClearSessionScopedCatalogs();
            return snap;
        }

        // When the tracker reports a new scope (returns true), the fields left over from the
        // previous session are cleared before this snapshot is handed out.
        if (SessionTracker.EnsureSessionScope(snap))
            ClearStaticCatalogFields();
        return snap;
    }

    /// <summary>旧登录/旧临时连接迟到步骤只能重绑自己拥有的当前会话代次。</summary>
    public static bool TryRebindSessionTokenIfCurrent(
        SessionGenSnapshot expectedCurrentSnap,
        string token,
        long accountId,
        long? connectionGen,
        string httpBaseUrl,
        out SessionGenSnapshot reboundSnap)
        => TryRebindSessionTokenIfCurrent(
            expectedCurrentSnap,
            token,
            accountId,
            connectionGen,
            httpBaseUrl,
            out reboundSnap,
            out _);

    /// <summary>
    /// Rebinds only while expectedCurrentSnap is still the current session in RuntimeDataStore, and
    /// reports why when it is not; a late step from an older login therefore cannot take over a
    /// newer session.
    /// </summary>
    public static bool TryRebindSessionTokenIfCurrent(
        SessionGenSnapshot expectedCurrentSnap,
        string token,
        long accountId,
        long? connectionGen,
        string httpBaseUrl,
        out SessionGenSnapshot reboundSnap,
        out SessionRebindFailureReason failureReason)
    {
        // On refusal nothing in this class is touched and failureReason comes from
        // RuntimeDataStore.
        if (!RuntimeDataStore.TryRebindSessionTokenIfCurrent(
                expectedCurrentSnap,
                token,
                accountId,
                connectionGen,
                httpBaseUrl,
                out reboundSnap,
                out failureReason))
            return false;
        // Same scope check as BindSessionToken: a rebind that lands in a new scope empties the
        // previous catalogs.
        if (SessionTracker.EnsureSessionScope(reboundSnap))
            ClearStaticCatalogFields();
        return true;
    }

    /// <summary>
    /// 登出/断线只能关闭自己打开的 <paramref name="expected"/> 代次。
    /// </summary>
    public static bool TryClearSessionIfCurrent(SessionGenSnapshot expected)
    {
        // Clears only when expected is still current, so a stale logout or disconnect handler
        // cannot wipe a newer session's catalogs.
        var cleared = RuntimeDataStore.TryClearSessionIfCurrent(expected);
        if (cleared)
        {
            // The map resource manifests are cleared only when they are owned by expected or not
            // yet committed, as the next line asks ClientStore to do.
            ClearSessionScopedCatalogs();
            // 该会话清空时同步移除自己的地图资源清单。
            if (ClientStore.Instance != null) ClientStore.Instance.ClearMapResourceManifestsIfOwnedByOrUncommitted(expected);
        }
        return cleared;
    }

    /// <summary>
    /// 校验异步工作（登录/认证）是否仍绑定指定会话快照。
    /// </summary>
    public static bool IsCurrentSession(SessionGenSnapshot expected)
        => RuntimeDataStore.IsCurrentSession(expected);

    /// <summary>
    /// Takes a fresh snapshot each call; nothing is cached.
    /// </summary>
    public static bool HasActiveSessionToken()
        => RuntimeDataStore.CaptureSessionSnapshot().HasToken;

    /// <summary>当前目录更新代次。</summary>
    public static long CurrentCatalogUpdateEpoch => Volatile.Read(ref _catalogUpdateEpoch);

    /// <summary>
    /// 递增本地目录版本并使在途目录回包失效。
    /// </summary>
    public static long InvalidateInflightCatalogPulls()
        => System.Threading.Interlocked.Increment(ref _catalogUpdateEpoch);

    /// <summary>
    /// Builds the guard that every pull method uses. A null expected session or connection
    /// generation falls back to the live values, and false means the pull must not start. If the
    /// snapshot opens a new tracker scope, old fields are cleared first.
    /// </summary>
    private static bool TryCapturePullGuard(
        NetworkAutoload net,
        SessionGenSnapshot? expectedSession,
        long? expectedConnGen,
        out PullGuard guard)
    {
        // 令牌+账号 与 代次 属于同一次不可变快照。
        var session = expectedSession ?? RuntimeDataStore.CaptureSessionSnapshot();
        // When no connection generation is given, the pull binds to whatever connection is open
        // right now.
        var connGen = expectedConnGen ?? net.ClientConnectionGen;
        // The epoch is read last, so a clear that ran before this point is already reflected in
        // the guard.
        var epoch = Volatile.Read(ref _catalogUpdateEpoch);
        guard = new PullGuard(session, connGen, epoch);
        // An expected session or connection that is already stale is rejected before any network
        // traffic or clearing happens.
        if (!IsPullGuardCurrent(guard)) return false;
        // ClearStaticCatalogFields increments the epoch, so the guard is rebuilt with the new
        // value; otherwise it would fail its own first check. For example, captured epoch 5
        // becomes 6 after the clear and the rebuilt guard holds 6.
        if (SessionTracker.EnsureSessionScope(guard.Session))
        {
            ClearStaticCatalogFields();
            guard = new PullGuard(session, connGen, Volatile.Read(ref _catalogUpdateEpoch));
        }
        return true;
    }

    /// <summary>
    /// A guard is current only if the epoch is unchanged, a NetworkAutoload instance exists and is
    /// open, its connection generation matches, and RuntimeDataStore still holds the same session.
    /// </summary>
    private static bool IsPullGuardCurrent(PullGuard guard)
    {
        // The epoch comparison is the cheapest test and catches every clear or strict pull started
        // since the guard was taken.
        if (Volatile.Read(ref _catalogUpdateEpoch) != guard.UpdateEpoch) return false;
        var net = NetworkAutoload.Instance;
        return net != null
            && net.IsOpen
            && net.ClientConnectionGen == guard.ConnGen
            && RuntimeDataStore.IsCurrentSession(guard.Session);
    }

    // ═══════════════════════════════════════════════════════════════════
    // 多块静态目录并行拉取:各块独立请求 → Task.WhenAll 汇聚;
    // 会话/连接/目录代次过期则整批丢弃,绝不应用旧数据。
    // ═══════════════════════════════════════════════════════════════════
    /// <summary>非严格模式走登录必需目录;严格模式全量拉取全部静态块</summary>
    public static async Task<bool> PullAllAsync(
        SessionGenSnapshot? expectedSession = null,
        long? expectedConnGen = null,
        CancellationToken ct = default,
        bool requireFreshOrServerUnchanged = false)
    {
        // Unlike the per-catalog methods, which return false, this entry throws when already
        // cancelled.
        ct.ThrowIfCancellationRequested();
        var net = Net();
        if (net == null) return false;
        // Strict mode invalidates all in-flight pulls, background and lazy loads included, before
        // taking its own guard, so only responses requested by this call can be applied.
        if (requireFreshOrServerUnchanged) InvalidateInflightCatalogPulls();
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard))
        {
            GameLog.W("[StaticDataClient] PullAllAsync 启动前会话或连接代次已变更，放弃本次拉取");
            return false;
        }
        var started = Stopwatch.StartNew();
        // Runs once per pull, before any cache entry is loaded.
        StaticBlobCache.CleanupLegacyPlaintextFiles();
        // Non-strict calls only need the Tier-1 catalogs; PullLoginEssentialsAsync captures its
        // own guard from the session and connection passed here and reads seeded versions for
        // them.
        if (!requireFreshOrServerUnchanged)
        {
            return await PullLoginEssentialsAsync(guard.Session, guard.ConnGen, null, ct);
        }
        // Eleven blocks run concurrently. SafeBool turns each exception into false, so one failing
        // block cannot fault Task.WhenAll or stop the others, and the result array keeps the order
        // listed here.
        var blockResults = await Task.WhenAll(
            SafeBool("道具表", () => PullItemCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("装备配置", () => PullEquipConfigAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("召唤兽", () => PullPetCatalogAsync(false, guard.Session, guard.ConnGen, ct)),
            SafeBool("NPC", () => PullNpcCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("技能目录", () => PullSkillCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("经脉目录", () => PullJingmaiCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("战斗单位", () => PullBattleUnitCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("状态说明", () => PullStatusVisualCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("地图目录", () => PullMapSoundCatalogAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("百科配置", () => PullEncyclopediaConfigAsync(guard.Session, guard.ConnGen, ct)),
            SafeBool("官方运行时", () => RuntimeDataStore.SyncManifestAsync(guard.Session, ct)));
        // Cancellation during the batch throws here rather than returning false.
        ct.ThrowIfCancellationRequested();
        // If anything invalidated the guard while the batch ran, nothing is applied, even blocks
        // that already wrote their fields.
        if (!IsPullGuardCurrent(guard))
        {
            GameLog.W($"[StaticDataClient] PullAllAsync 期间会话/连接代次已过期（gen={guard.ConnGen}/{guard.Session.Generation}），丢弃应用");
            return false;
        }
        // Both the tracker flags and the three raw fields must be set; a missing Tier-1 catalog is
        // reported by throwing, not by returning false, so callers must catch it.
        if (!SessionTracker.AreRequiredCatalogsReadyFor(guard.Session)
            || _itemsJson == null || _npcsJson == null || _sceneNamesJson == null)
        {
            throw new InvalidOperationException("进入游戏必需的道具、NPC或地图目录未就绪");
        }
        // 并发拉取完成后统一回灌一次。
        ApplyAllToGameData(clearMissing: true);
        // 仍属当前会话时才落盘已验证索引。
        await Task.Run(() =>
        {
            // The flush runs on the thread pool and is skipped when the session changed while the
            // catalogs were being applied.
            if (RuntimeDataStore.IsCurrentSession(guard.Session))
                RuntimeDataStore.FlushVerifiedIndexIfDirty(guard.Session);
        });
        // Strict success requires every block to have been confirmed by the server. For example,
        // with 11 blocks and 2 returning false (timeout, exception, or degraded to cache), the log
        // shows 2/11 and the method returns false without marking Tier-2 synced.
        if (requireFreshOrServerUnchanged)
        {
            int failed = 0;
            for (int i = 0; i < blockResults.Length; i++)
                if (!blockResults[i]) failed++;
            if (failed > 0)
            {
                GameLog.W($"[StaticDataClient] config_reloaded 严格模式有 {failed}/{blockResults.Length} 块未获服务端确认（超时/异常/降级缓存），返回 false 保留待补拉");
                return false;
            }
            // Only a fully confirmed strict pull marks every Tier-1 and Tier-2 kind plus tokens
            // and the runtime manifest as synced for this session.
            MarkAllTier2DomainsSyncedAfterFullPull(guard.Session);
        }
        GameLog.I($"[StaticDataClient] 静态目录加载完成 · 耗时={started.ElapsedMilliseconds}ms");
        return true;
    }

    /// <summary>
    /// Wraps one block so that cancellation returns false silently and any other exception is
    /// logged with its label before false is returned.
    /// </summary>
    private static async Task<bool> SafeBool(string label, Func<Task<bool>> pull)
    {
        try { return await pull(); }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            GameLog.E($"[StaticDataClient] {label} 拉取异常 · {e.GetType().Name}: {e.Message}(不中断其它块)");
            return false;
        }
    }

    /// <summary>
    /// Returns the live NetworkAutoload only when it exists and is open; otherwise it logs an error
    /// and returns null, and callers return false.
    /// </summary>
    private static NetworkAutoload? Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            GameLog.E("[StaticDataClient] 未连接服务器 · 拉取静态数据跳过");
            return null;
        }
        return net;
    }

    /// <summary>
    /// The item JSON must build into a GameData catalog, where null is tried as empty text. Sort
    /// and category are optional and only checked when present by their validators.
    /// </summary>
    private static bool ValidateItemCatalogPayload(string? itemsJson, string? sortJson, string? categoryJson)
    {
        if (GameData.TryBuildItemsCatalog(itemsJson ?? string.Empty,
                out _, out _, out _, out _) == false)
            return false;
        if (!ItemCatalogValidator.TryValidateOptionalSortTableJson(sortJson))
            return false;
        if (!ItemCatalogValidator.TryValidateOptionalCategoryJson(categoryJson))
            return false;
        return true;
    }

    /// <summary>两阶段: 查本地缓存(带 hash) -&gt; 发请求带 ClientHash;
    /// 服务端返回 Unchanged 时用本地缓存,否则采用服务端全量并落盘</summary>
    public static async Task<bool> PullItemCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Early exit returns false rather than throwing, so SafeBool and PullAllAsync count it as
        // a failed block.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;

        // 第1阶段: 查本地缓存
        var cache = StaticBlobCache.Load("item");
        // Each blob is null when the entry is missing or lacks that blob; only the items blob is
        // required for the cache to be usable.
        string? cachedItems = cache?.Blob("items");
        string? cachedSort = cache?.Blob("sort");
        string? cachedCategory = cache?.Blob("category");
        // A cache entry is usable only if its items blob exists and the three blobs pass the same
        // validation a server payload must pass.
        bool cacheValid = cachedItems != null && ValidateItemCatalogPayload(cachedItems, cachedSort, cachedCategory);
        // A corrupted entry is deleted and every cached value is forgotten, so the request below
        // sends no ClientHash and the server has to return the full catalog.
        if (cache != null && !cacheValid)
        {
            // 缓存校验失败 - 清缓存重拉
            GameLog.W("[StaticDataClient] 本地道具缓存校验失败 · 清除损坏缓存并改发全量拉取");
            StaticBlobCache.Delete("item");
            cache = null; cachedItems = null; cachedSort = null; cachedCategory = null;
        }

        // 第2阶段: 发请求 ClientHash
        var r = await net.SendRequestAsync<ItemCatalogRequestDto, ItemCatalogResponseDto>(
            "item_catalog_request",
            new ItemCatalogRequestDto { ClientHash = cacheValid ? cache?.Hash : null },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // The guard is rechecked after the await; a reply that belongs to an older session,
        // connection or epoch is dropped without touching fields or cache.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // Unchanged is honoured only when the cached items are still in hand; if the cache was
        // discarded above, an Unchanged reply falls through to the degraded branch.
        if (r != null && r.Success && r.Unchanged && cachedItems != null)
        {
            // If the cached text fails here, the entry is deleted and false is returned without
            // marking items ready.
            if (!ValidateItemCatalogPayload(cachedItems, cachedSort, cachedCategory))
            {
                GameLog.E("[StaticDataClient] 道具目录 Unchanged 但本地缓存校验失败 · 拒绝采用并不标记就绪");
                StaticBlobCache.Delete("item");
                return false;
            }
            // The three item fields are always replaced together, so sort and category never come
            // from a different version than the items.
            _itemsJson = cachedItems; _sortJson = cachedSort; _categoryJson = cachedCategory;
            RecordActiveCatalogHash("item", cache?.Hash);
            // This flag is one of the conditions AreRequiredCatalogsReadyFor checks before
            // PullAllAsync or PullLoginEssentialsAsync applies anything.
            SessionTracker.MarkItemsReady(guard.Session);
            // Logs at most the first 8 characters of the hash; for a 4-character hash Math.Min
            // gives 4.
            GameLog.D($"[StaticDataClient] 道具目录未变 · 用本地缓存 hash={cache?.Hash?.Substring(0, Math.Min(8, cache.Hash.Length))} · items={_itemsJson.Length}B(0 传输)");
            return true;
        }
        // A full reply needs a non-null ItemsJson; sort and category may be null.
        if (r != null && r.Success && r.ItemsJson != null)
        {
            // An invalid server payload is rejected as a whole: the fields, the cache and the
            // ready flag keep their previous state.
            if (!ValidateItemCatalogPayload(r.ItemsJson, r.SortTableJson, r.CategoryConfigJson))
            {
                GameLog.E("[StaticDataClient] 道具目录服务端回包校验失败（空表/缺有效 ID/畸形 JSON）· 保留旧目录且不写缓存不标就绪");
                return false;
            }
            // The fields take the server text exactly as received; a later ApplyAllToGameData
            // pushes it to the consumers.
            _itemsJson = r.ItemsJson; _sortJson = r.SortTableJson; _categoryJson = r.CategoryConfigJson;
            RecordActiveCatalogHash("item", r.Hash);
            SessionTracker.MarkItemsReady(guard.Session);
            // The count comes from the server reply; the logged byte sizes are string lengths in
            // characters.
            GameLog.D($"[StaticDataClient] 道具目录全量拉取 · 服务端报 {r.Count} 条 · items={_itemsJson.Length}B sort={_sortJson?.Length ?? 0}B 分类={_categoryJson?.Length ?? 0}B · hash={r.Hash?.Substring(0, Math.Min(8, r.Hash?.Length ?? 0))}");
            // 用服务端返回的 hash 落盘 - 下次启动可 0 传输
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("item", r.Hash, new Dictionary<string, string>
                {
                    ["items"] = _itemsJson,
                    ["sort"] = _sortJson ?? "",
                    ["category"] = _categoryJson ?? "",
                });
            // The cache is saved only when the reply carries a hash; without one the catalog is
            // applied but the next start has to download it again.
            return true;
        }

        // 请求失败:当前会话已有目录时保留;否则降级采用校验通过的本地缓存
        if (cachedItems != null)
        {
            // When this session already has an applied item catalog, a failed refresh keeps it and
            // returns false, so an older cache can never replace a newer version.
            if (SessionTracker.IsItemsReadyFor(guard.Session) && !string.IsNullOrEmpty(_itemsJson))
            {
                // 单块超时/错误绝不能撤销当前会话已生效的目录。
                HasActiveSessionCatalog("item", out var activeItemHash);
                GameLog.W($"[StaticDataClient] 道具目录热更请求超时/无响应 · 保留当前会话已生效目录(activeHash={activeItemHash}, cacheHash={cache?.Hash})，禁止旧缓存倒退覆盖");
                return false;
            }
            else
            {
                // Before a cold start falls back to the cache, the text is validated again, and a
                // failure deletes the entry.
                if (!ValidateItemCatalogPayload(cachedItems, cachedSort, cachedCategory))
                {
                    GameLog.E("[StaticDataClient] 道具目录降级读取本地缓存校验失败 · 拒绝采用并不标记就绪");
                    StaticBlobCache.Delete("item");
                    return false;
                }
                // Degraded mode applies the cache and marks items ready, but the method still ends
                // with false, so a strict PullAllAsync counts this block as unconfirmed.
                _itemsJson = cachedItems; _sortJson = cachedSort; _categoryJson = cachedCategory;
                RecordActiveCatalogHash("item", cache?.Hash);
                SessionTracker.MarkItemsReady(guard.Session);
                GameLog.E($"[StaticDataClient] 道具目录请求无响应 · 降级用本地缓存 items={_itemsJson.Length}B(不连坐其它数据)");
            }
        }
        else GameLog.E($"[StaticDataClient] 道具目录拉取失败且无本地缓存 · {r?.Reason ?? "无响应"}(首次启动 · 后续重试)");
        // Every path that did not get a server-confirmed catalog, degraded cache use included,
        // returns false.
        return false;
    }

    /// <summary>
    /// All five equipment payloads must be non-blank and pass their consumers' validators; one bad
    /// table rejects the whole set.
    /// </summary>
    private static bool TryValidateEquipConfigPayload(string? forgeJson, string? lingJson, string? yupoJson, string? stoneJson, string? weaponStyleJson)
    {
        // Blank covers null, empty and whitespace-only text, checked for each of the five inputs.
        if (string.IsNullOrWhiteSpace(forgeJson) || string.IsNullOrWhiteSpace(lingJson) || string.IsNullOrWhiteSpace(yupoJson)
            || string.IsNullOrWhiteSpace(stoneJson) || string.IsNullOrWhiteSpace(weaponStyleJson))
            return false;
        // Forge, ling and yupo are validated together by EquipEncyclopediaSource; stone and weapon
        // style are each checked by their own consumer.
        if (!EquipEncyclopediaSource.TryValidate(forgeJson, lingJson, yupoJson)) return false;
        if (!ForgeStoneRule.TryValidate(stoneJson)) return false;
        if (!WeaponStyleMap.TryValidate(weaponStyleJson)) return false;
        return true;
    }

    /// <summary>装备5配置表拉取:五份全部通过校验才写入缓存字段</summary>
    public static async Task<bool> PullEquipConfigAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Equipment config keeps no disk cache and sends no hash, so each call downloads all five
        // tables with a 5-second timeout.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        var r = await net.SendRequestAsync<EquipConfigRequestDto, EquipConfigResponseDto>(
            "equip_config_request",
            new EquipConfigRequestDto(),
            5000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // A reply that arrives after the guard goes stale is dropped before validation.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        if (r != null && r.Success)
        {
            if (!TryValidateEquipConfigPayload(r.ForgeJson, r.LingJson, r.YupoJson, r.StoneJson, r.WeaponStyleJson))
            {
                GameLog.E("[StaticDataClient] 装备5配置表服务端回包校验解析失败 · 保留旧缓存并返 false 触发重试");
                return false;
            }
            // Only the fields change here. The equipment consumers are initialised by
            // ApplyAllToGameData, and only inside its branch where _itemsJson is non-null.
            _forgeJson = r.ForgeJson; _lingJson = r.LingJson; _yupoJson = r.YupoJson;
            _stoneJson = r.StoneJson; _weaponJson = r.WeaponStyleJson;
            GameLog.D("[StaticDataClient] 装备5配置表拉取并校验成功(已缓存)");
            return true;
        }
        // A failure leaves the previous five fields in place.
        GameLog.E($"[StaticDataClient] 装备配置拉取失败 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>百科配置拉取(强制刷新)。</summary>
    public static Task<bool> PullEncyclopediaConfigAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
        => EnsureEncyclopediaConfigLoadedAsync(true, expectedSession, expectedConnGen, ct);

    /// <summary>
    /// Ensures the encyclopedia tabs are loaded for the current session. A ready, non-forced call
    /// replays the stored tabs into EncyclopediaData without network. Otherwise concurrent callers
    /// share one in-flight pull started through the session tracker.
    /// </summary>
    public static async Task<bool> EnsureEncyclopediaConfigLoadedAsync(bool forceRefresh = false, SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        // The fast path needs the tracker's encyclopedia flag for this session and stored tabs
        // text; forceRefresh skips it.
        if (!forceRefresh
            && SessionTracker.IsEncyReadyFor(guard.Session)
            && !string.IsNullOrWhiteSpace(_encyTabsJson))
        {
            // 已缓存但消费端为空时重放同一份 tabs,不触发网络。
            if (EncyclopediaData.Tabs.Count == 0
                && !EncyclopediaData.InitTabs(_encyTabsJson!))
            {
                return false;
            }
            // True is returned only when the replay produced at least one tab; if InitTabs
            // succeeded but left zero tabs, the call falls through and fetches from the server.
            if (EncyclopediaData.Tabs.Count > 0) return true;
        }
        // The tracker returns the in-flight task for this session and connection or starts a new
        // one with its own scope token, so many tab openers cause one request.
        var inflightTask = SessionTracker.GetOrStartEncyInflight(
            forceRefresh,
            guard.Session,
            guard.ConnGen,
            scopeCt => PullEncyclopediaConfigCoreAsync(guard.Session, guard.ConnGen, scopeCt));
        // Without a cancellable token the caller simply awaits the shared task.
        if (!ct.CanBeCanceled)
            return await inflightTask;
        try
        {
            // WaitAsync lets this caller stop waiting without cancelling the shared pull that
            // other callers may be awaiting.
            return await inflightTask.WaitAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter catches only cancellation caused by the caller's own token; any other
            // cancellation propagates from the shared task.
            return false;
        }
    }

    /// <summary>
    /// Performs the encyclopedia request: it validates the tabs and optional item tags, commits
    /// them to the consumers when GameData exists, then stores the text and marks the tracker
    /// ready.
    /// </summary>
    private static async Task<bool> PullEncyclopediaConfigCoreAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        var r = await net.SendRequestAsync<EncyclopediaConfigRequestDto, EncyclopediaConfigResponseDto>(
            "encyclopedia_config_request",
            new EncyclopediaConfigRequestDto(),
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A reply without tabs text counts as failure even when Success is set.
        if (r != null && r.Success && !string.IsNullOrWhiteSpace(r.TabsJson))
        {
            var tabsJson = r.TabsJson!;
            var itemTagsJson = r.ItemTagsJson;
            // The tabs are parsed before anything is committed, so malformed config leaves the
            // previous tabs in place.
            if (!EncyclopediaData.TryParseTabsConfig(tabsJson, out _, out _))
            {
                GameLog.E("[StaticDataClient] 百科配置 tabs.config.json 解析校验失败 · 保留旧配置并返回 false");
                return false;
            }
            // Item tags are optional; when present they must validate before either table is used.
            if (!string.IsNullOrWhiteSpace(itemTagsJson) && !ItemEncyclopediaSource.TryValidate(itemTagsJson))
            {
                GameLog.E("[StaticDataClient] 百科配置 物品_tags.config.json 解析校验失败 · 保留旧配置并返回 false");
                return false;
            }
            // Without GameData only the raw text is stored below; ApplyAllToGameData replays it
            // into EncyclopediaData once GameData exists.
            if (GameData.Instance != null)
            {
                // A failed commit returns before the fields are written, so the stored text still
                // describes the previous configuration.
                if (!EncyclopediaData.InitTabs(tabsJson))
                {
                    GameLog.E("[StaticDataClient] 百科配置 InitTabs 提交失败 · 保留旧配置并返回 false");
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(itemTagsJson))
                {
                    if (!ItemEncyclopediaSource.TryInit(itemTagsJson))
                    {
                        GameLog.E("[StaticDataClient] 百科配置 ItemEncyclopediaSource.TryInit 提交失败 · 保留旧配置并返回 false");
                        return false;
                    }
                }
                else
                {
                    // A reply without item tags resets the item encyclopedia source instead of
                    // keeping tags from an older version.
                    ItemEncyclopediaSource.Reset();
                }
                // 新配置下同一 tab 的分组可能不同,清 GroupCache
                EncyclopediaData.ClearGroupCache();
            }
            // Both fields are set under _encyLock in one step, so readers never see tabs and tags
            // from different replies.
            lock (_encyLock) { _encyTabsJson = tabsJson; _itemTagsJson = itemTagsJson; }
            // Marks the tracker ready for this session, which enables the no-network fast path in
            // EnsureEncyclopediaConfigLoadedAsync.
            SessionTracker.MarkEncyReady(guard.Session);
            GameLog.D($"[StaticDataClient] 百科配置拉取成功 · tabs={tabsJson.Length}B 物品tags={itemTagsJson?.Length ?? 0}B(已缓存)");
            return true;
        }
        GameLog.E($"[StaticDataClient] 百科配置拉取失败 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>
    /// All three pet payloads must be non-blank: the pets text must build into a GameData catalog,
    /// and the summon-model and codex texts must each be a non-empty JSON object.
    /// </summary>
    private static bool ValidatePetCatalogPayload(string? summonModelsJson, string? petsJson, string? petCodexJson)
    {
        if (string.IsNullOrWhiteSpace(summonModelsJson) || string.IsNullOrWhiteSpace(petsJson) || string.IsNullOrWhiteSpace(petCodexJson))
            return false;
        // Same test as comparing the build result with false.
        if (GameData.TryBuildPetsCatalog(petsJson, out _).Equals(false))
            return false;
        // Summon models and codex are only shape-checked here; their contents are read later by
        // PetCodexSource.
        if (!TryValidateNonEmptyJsonObjectDict(summonModelsJson)) return false;
        if (!TryValidateNonEmptyJsonObjectDict(petCodexJson)) return false;
        return true;
    }

    /// <summary>
    /// Parses twice: JsonDocument confirms the root is an object, then deserialising to a
    /// dictionary counts its entries. "{}" fails because it has 0 entries, "[1]" fails because its
    /// root is an array, and null or malformed text fails through the catch.
    /// </summary>
    private static bool TryValidateNonEmptyJsonObjectDict(string? json)
    {
        try
        {
            using var document = JsonDocument.Parse(json!);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json!);
            return d != null && d.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// 召唤兽目录拉取:SummonModels / Pets / PetCodex 三份同版校验,
    /// 全部通过才应用,否则保留旧目录。
    /// </summary>
    public static async Task<bool> PullPetCatalogAsync(
        bool forceFull = false, SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null,
        CancellationToken ct = default)
    {
        // Starts the pet pull only while connected and under a current guard.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;

        // Loads the "pet" cache entry; the three blobs read below are the ones validated together.
        var cache = StaticBlobCache.Load("pet", "summon", "pets", "codex");
        var cachedSummon = cache?.Blob("summon");
        var cachedPets = cache?.Blob("pets");
        var cachedCodex = cache?.Blob("codex");
        // The cache is usable only when all three blobs validate; any missing blob makes the whole
        // entry invalid.
        bool cacheValid = cache != null && ValidatePetCatalogPayload(cachedSummon, cachedPets, cachedCodex);
        if (cache != null && !cacheValid)
        {
            GameLog.W("[StaticDataClient] 本地召唤兽缓存校验失败 · 清除损坏缓存并改发全量拉取");
            StaticBlobCache.Delete("pet");
            cache = null; cachedSummon = null; cachedPets = null; cachedCodex = null;
        }

        // The hash is omitted when forceFull is set or the cache is invalid, which asks the server
        // for a full reply.
        var r = await net.SendRequestAsync<PetCatalogRequestDto, PetCatalogResponseDto>(
            "pet_catalog_request",
            new PetCatalogRequestDto { ClientHash = (forceFull || !cacheValid) ? null : cache?.Hash },
            20000, ct: ct, expectedConnGen: guard.ConnGen);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;

        // Unchanged is accepted only while a validated cache is still held.
        if (r != null && r.Success && r.Unchanged && cache != null)
        {
            if (!ValidatePetCatalogPayload(cachedSummon, cachedPets, cachedCodex))
            {
                GameLog.E("[StaticDataClient] 召唤兽目录 Unchanged 但本地缓存校验失败 · 拒绝采用并保留旧目录");
                StaticBlobCache.Delete("pet");
                return false;
            }
            // Auxiliary data (actor views, model bindings, skill icons and tokens) is taken from
            // the reply before the cached text is applied, so it is fresh even when the catalog
            // text is unchanged.
            IngestPetCatalogAuxiliary(r);
            ApplyPetCatalogCaches(cachedSummon, cachedPets, cachedCodex);
            // Pets are not a required login catalog, so success records only the active hash; the
            // session tracker has no pet flag in this code.
            RecordActiveCatalogHash("pet", cache.Hash);
            GameLog.D($"[StaticDataClient] 召唤兽表未变 · 用本地缓存(0 传输)");
            return true;
        }

        // IsPetCatalogComplete logs and rejects a reply that is missing any of the three texts
        // before validation is tried.
        if (r != null && r.Success && IsPetCatalogComplete(r))
        {
            if (!ValidatePetCatalogPayload(r.SummonModelsJson, r.PetsJson, r.PetCodexJson))
            {
                GameLog.E("[StaticDataClient] 召唤兽目录服务端回包预解析校验失败（非对象字典/畸形 JSON）· 拒绝发布并保留旧目录");
                return false;
            }
            // Auxiliary data and catalog text are applied only after all three texts pass
            // validation.
            IngestPetCatalogAuxiliary(r);
            ApplyPetCatalogCaches(r.SummonModelsJson, r.PetsJson, r.PetCodexJson);
            RecordActiveCatalogHash("pet", r.Hash);
            GameLog.D($"[StaticDataClient] 召唤兽表全量拉取 · {r.Count} 模型 · summon={r.SummonModelsJson?.Length ?? 0}B pets={r.PetsJson?.Length ?? 0}B codex={r.PetCodexJson?.Length ?? 0}B");
            // This save writes only the three texts, not the actor_views or skill_icons blobs that
            // PullPetCatalogSmartAsync checks before it trusts a cache entry.
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("pet", r.Hash, new Dictionary<string, string>
                {
                    ["summon"] = r.SummonModelsJson ?? "", ["pets"] = r.PetsJson ?? "", ["codex"] = r.PetCodexJson ?? "",
                });
            return true;
        }

        // 请求失败:当前会话已有目录时保留,否则降级采用本地缓存
        if (cache != null)
        {
            // This checks ActiveCatalogHashes rather than a tracker flag: when a pet hash is
            // recorded and _petsJson is non-empty, the applied catalog is kept and the cache is
            // not used.
            if (HasActiveSessionCatalog("pet", out var petHash) && !string.IsNullOrEmpty(_petsJson))
            {
                // 热更请求超时绝不撤销已应用的新版目录。
                GameLog.W($"[StaticDataClient] 召唤兽表热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            // A cold-start fallback revalidates the cache and deletes it on failure.
            if (!ValidatePetCatalogPayload(cachedSummon, cachedPets, cachedCodex))
            {
                GameLog.E("[StaticDataClient] 召唤兽目录降级读取本地缓存校验失败 · 拒绝采用");
                StaticBlobCache.Delete("pet");
                return false;
            }
            // The cached text is applied without auxiliary data, because there is no reply to take
            // views or tokens from; the method still returns false.
            ApplyPetCatalogCaches(cachedSummon, cachedPets, cachedCodex);
            RecordActiveCatalogHash("pet", cache.Hash);
        }
        else GameLog.E($"[StaticDataClient] 召唤兽表拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>召唤兽全量响应必须同时带 Summon/Pets/PetCodex 三份内容。</summary>
    private static bool IsPetCatalogComplete(PetCatalogResponseDto response)
    {
        // An empty string counts as missing here, unlike skills and jingmai, where empty text is a
        // valid result.
        bool result = !string.IsNullOrEmpty(response.SummonModelsJson)
            && !string.IsNullOrEmpty(response.PetsJson)
            && !string.IsNullOrEmpty(response.PetCodexJson);
        if (!result)
        {
            GameLog.E($"[StaticDataClient] PetCatalog协议不完整 · summon={response.SummonModelsJson?.Length ?? 0}B pets={response.PetsJson?.Length ?? 0}B codex={response.PetCodexJson?.Length ?? 0}B · 未注入/未缓存");
        }
        return result;
    }

    /// <summary>
    /// 技能目录拉取:带 ClientHash,Unchanged 用本地缓存,否则全量应用并落盘。
    /// </summary>
    public static async Task<bool> PullSkillCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Skills and jingmai follow the same flow: a hash-checked request, the cache on Unchanged,
        // the full reply otherwise, and a degraded cache when there is no reply.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;

        // The skill cache is sent by hash without local validation; the server's Unchanged answer
        // is what confirms it.
        var cache = StaticBlobCache.Load("skill");
        var r = await net.SendRequestAsync<SkillCatalogRequestDto, SkillCatalogResponseDto>(
            "skill_catalog_request",
            new SkillCatalogRequestDto { ClientHash = cache?.Hash },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // Skill icon tokens are ingested from any successful reply before branching, so they are
        // refreshed even when the catalog is unchanged.
        if (r != null && r.Success) OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
        // Both Unchanged and an existing cache entry are required; without a cache, an Unchanged
        // reply falls through.
        if (r != null && r.Success && r.Unchanged && cache != null)
        {
            // A missing blob becomes empty text inside ApplySkillCatalog.
            ApplySkillCatalog(cache.Blob("skills"), cache.Blob("families"));
            RecordActiveCatalogHash("skill", cache.Hash);
            GameLog.D($"[StaticDataClient] 技能目录未变 · 用本地缓存(0 传输)");
            return true;
        }
        // 空文本是合法 0 技能结果
        if (r != null && r.Success && r.SkillsJson != null)
        {
            // SkillsJson may be empty text, which the check above still accepts, and it
            // initialises an empty skill list.
            ApplySkillCatalog(r.SkillsJson, r.FamiliesJson);
            RecordActiveCatalogHash("skill", r.Hash);
            // The log reports the server's count and the length of the skills text.
            GameLog.D($"[StaticDataClient] 技能目录全量拉取 · {r.Count} 技能 · skills={r.SkillsJson?.Length ?? 0}B");
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("skill", r.Hash, new Dictionary<string, string>
                {
                    ["skills"] = r.SkillsJson ?? "", ["families"] = r.FamiliesJson ?? "",
                });
            return true;
        }
        if (cache != null)
        {
            // 当前会话已有目录时不用旧缓存倒退覆盖
            if (HasActiveSessionCatalog("skill", out var skillHash))
            {
                // The key for this session is present, so a failed refresh keeps the applied
                // version and returns false without using the cache.
                GameLog.W($"[StaticDataClient] 技能目录热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            // Cold-start degraded use applies the cache but the method still returns false.
            ApplySkillCatalog(cache.Blob("skills"), cache.Blob("families"));
            RecordActiveCatalogHash("skill", cache.Hash);
        }
        else GameLog.E($"[StaticDataClient] 技能目录拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>
    /// 经脉目录拉取:与技能目录同一 hash 缓存模型。
    /// </summary>
    public static async Task<bool> PullJingmaiCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        // Unvalidated cache, as with skills; its hash is sent as ClientHash.
        var cache = StaticBlobCache.Load("jingmai");
        var r = await net.SendRequestAsync<JingmaiCatalogRequestDto, JingmaiCatalogResponseDto>(
            "jingmai_catalog_request",
            new JingmaiCatalogRequestDto { ClientHash = cache?.Hash },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // The jingmai reply also carries skill icon tokens, ingested on any success.
        if (r != null && r.Success) OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
        if (r != null && r.Success && r.Unchanged && cache != null)
        {
            // On Unchanged, the single "jingmai" blob is applied from cache.
            ApplyJingmaiCatalog(cache.Blob("jingmai"));
            RecordActiveCatalogHash("jingmai", cache.Hash);
            GameLog.D($"[StaticDataClient] 经脉目录未变 · 用本地缓存(0 传输)");
            return true;
        }
        // 空文本是合法 0 门派结果
        if (r != null && r.Success && r.JingmaiJson != null)
        {
            // Empty JingmaiJson is a valid zero-entry result.
            ApplyJingmaiCatalog(r.JingmaiJson);
            RecordActiveCatalogHash("jingmai", r.Hash);
            GameLog.D($"[StaticDataClient] 经脉目录全量拉取 · {r.Count} 门派 · jingmai={r.JingmaiJson?.Length ?? 0}B");
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("jingmai", r.Hash, new Dictionary<string, string>
                {
                    ["jingmai"] = r.JingmaiJson ?? "",
                });
            return true;
        }
        if (cache != null)
        {
            // 当前会话已有目录时不用旧缓存倒退覆盖
            if (HasActiveSessionCatalog("jingmai", out var jingmaiHash))
            {
                // Keeps the applied jingmai catalog when this session already recorded one.
                GameLog.W($"[StaticDataClient] 经脉目录热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            // Degraded cold-start use of the cache; the method still returns false.
            ApplyJingmaiCatalog(cache.Blob("jingmai"));
            RecordActiveCatalogHash("jingmai", cache.Hash);
        }
        else GameLog.E($"[StaticDataClient] 经脉目录拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>
    /// NPC text must pass RequiredCatalogValidator and build in GameData; coordinates are optional
    /// and only checked by TryValidateOptionalJson.
    /// </summary>
    private static bool ValidateNpcCatalogPayload(string? npcsJson, string? coordJson)
    {
        // The NPC validator runs before the GameData build, so blank or structurally wrong text is
        // rejected before any build is attempted.
        if (RequiredCatalogValidator.TryValidateNpcsJson(npcsJson)
            && GameData.TryBuildNpcsCatalog(npcsJson ?? string.Empty, out _))
            return RequiredCatalogValidator.TryValidateOptionalJson(coordJson);
        return false;
    }

    /// <summary>
    /// Scene names are required; map points, teleport points and connections are optional. Teleport
    /// text, when not blank, must also build through GameData.
    /// </summary>
    private static bool ValidateMapCatalogPayload(string? sceneNamesJson, string? mapPointsJson, string? teleportJson, string? connJson)
    {
        // The checks short-circuit in order, so the connection validator runs only after the other
        // three pass.
        if (RequiredCatalogValidator.TryValidateSceneNamesJson(sceneNamesJson)
            && RequiredCatalogValidator.TryValidateOptionalMapPointsJson(mapPointsJson)
            && (string.IsNullOrWhiteSpace(teleportJson) || GameData.TryBuildTeleportPointsCatalog(teleportJson, out _)))
            return RequiredCatalogValidator.TryValidateOptionalMapConnectionsJson(connJson);
        return false;
    }

    /// <summary>两阶段: 查本地缓存(带 hash) -&gt; 发请求带 ClientHash;
    /// Unchanged 时用本地缓存,否则采用服务端全量并落盘</summary>
    public static async Task<bool> PullNpcCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        // 第1阶段: 查本地缓存
        var cache = StaticBlobCache.Load("npc");
        // The coord blob is optional; only the npcs blob decides whether the cache can be used.
        string? cachedNpcs = cache?.Blob("npcs");
        string? cachedCoord = cache?.Blob("coord");
        // The cache is valid when the npcs blob exists and validates together with the
        // coordinates.
        bool cacheValid = cachedNpcs != null && ValidateNpcCatalogPayload(cachedNpcs, cachedCoord);
        // 缓存校验失败 - 清缓存
        if (cache != null && !cacheValid)
        {
            // A corrupted NPC cache is deleted and forgotten, so the request asks for a full
            // reply.
            GameLog.W("[StaticDataClient] 本地 NPC 缓存校验失败 · 清除损坏缓存并改发全量拉取");
            StaticBlobCache.Delete("npc");
            cache = null;
            cachedNpcs = null;
            cachedCoord = null;
        }

        // 第2阶段: 发请求 ClientHash
        var r = await net.SendRequestAsync<NpcCatalogRequestDto, NpcCatalogResponseDto>(
            "npc_catalog_request",
            new NpcCatalogRequestDto { ClientHash = cacheValid ? cache?.Hash : null },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // The guard is rechecked before any reply data reaches a consumer.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // Unchanged is honoured only with a cached npcs blob still in hand.
        if (r != null && r.Success && r.Unchanged && cachedNpcs != null)
        {
            if (!ValidateNpcCatalogPayload(cachedNpcs, cachedCoord))
            {
                GameLog.E("[StaticDataClient] NPC 表 Unchanged 但本地缓存校验失败 · 拒绝采用并不标就绪");
                StaticBlobCache.Delete("npc");
                return false;
            }
            // Actor views, model bindings and content bindings come from the reply even on
            // Unchanged; only the NPC and coordinate text comes from cache.
            BaseModelHd.IngestViews(r.ActorViews, r.ModelBindings, false);
            Lordemex.Client.ContentPlay.ContentPlayer.ApplyNpcBindings(r.ContentBindings);
            // Sets _npcsJson and initialises NpcCoordLookup from the cached coordinates.
            ApplyNpcCatalog(cachedNpcs, cachedCoord);
            RecordActiveCatalogHash("npc", cache?.Hash);
            // One of the three required flags checked before Tier-1 completion.
            SessionTracker.MarkNpcsReady(guard.Session);
            GameLog.D($"[StaticDataClient] NPC 表未变 · 用本地缓存(0 传输)");
            return true;
        }
        // A full reply needs non-null NpcsJson; CoordJson may be absent.
        if (r != null && r.Success && r.NpcsJson != null)
        {
            // On rejection nothing changes: no views, bindings, cache, fields or ready flag.
            if (!ValidateNpcCatalogPayload(r.NpcsJson, r.CoordJson))
            {
                GameLog.E("[StaticDataClient] NPC 表服务端回包校验失败（空/畸形/字段类型错误 JSON）· 保留旧目录且不写视图/绑定/缓存/就绪标志");
                return false;
            }
            // Views and bindings are ingested before the catalog text, in the same order as the
            // Unchanged branch.
            BaseModelHd.IngestViews(r.ActorViews, r.ModelBindings, false);
            Lordemex.Client.ContentPlay.ContentPlayer.ApplyNpcBindings(r.ContentBindings);
            ApplyNpcCatalog(r.NpcsJson, r.CoordJson);
            // The recorded hash may be null when the server sends none; the key is still marked
            // active.
            RecordActiveCatalogHash("npc", r.Hash);
            SessionTracker.MarkNpcsReady(guard.Session);
            GameLog.D($"[StaticDataClient] NPC 表全量拉取 · {r.Count} 个 · npcs={r.NpcsJson?.Length ?? 0}B");
            // 落盘(下次启动若 Unchanged 则读本地缓存)
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("npc", r.Hash, new Dictionary<string, string>
                {
                    ["npcs"] = r.NpcsJson ?? "", ["coord"] = r.CoordJson ?? "",
                });
            return true;
        }
        // 请求失败:当前会话已有目录时保留,否则降级采用校验通过的本地缓存
        if (cachedNpcs != null)
        {
            // With a ready NPC catalog in this session, a failed refresh keeps it and returns
            // false.
            if (SessionTracker.IsNpcsReadyFor(guard.Session) && !string.IsNullOrEmpty(_npcsJson))
            {
                GameLog.W($"[StaticDataClient] NPC 表热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            else
            {
                // Cold-start fallback: the cache is revalidated, and deleted if it fails.
                if (!ValidateNpcCatalogPayload(cachedNpcs, cachedCoord))
                {
                    GameLog.E("[StaticDataClient] NPC 表降级缓存校验失败 · 拒绝采用并不标就绪");
                    StaticBlobCache.Delete("npc");
                    return false;
                }
                // Only the text is applied here; with no reply, actor views and content bindings
                // are left as they are.
                ApplyNpcCatalog(cachedNpcs, cachedCoord);
                RecordActiveCatalogHash("npc", cache?.Hash);
                SessionTracker.MarkNpcsReady(guard.Session);
            }
        }
        else GameLog.E($"[StaticDataClient] NPC 表拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>战斗单位配置(攻击距离表/攻击帧表/武器别名/捕捉台词/fighttxz/特效偏移)。
    /// 任一份预解析失败整体保留旧配置,不发布部分目录</summary>
    public static async Task<bool> PullBattleUnitCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Battle-unit config keeps no cache; each call downloads six tables with a 5-second
        // timeout.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        var r = await net.SendRequestAsync<BattleUnitCatalogRequestDto, BattleUnitCatalogResponseDto>(
            "battle_unit_catalog_request",
            new BattleUnitCatalogRequestDto(),
            5000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // A stale reply is dropped before any parse.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // Every table is parsed into a standalone registry first; nothing is published until all
        // four registries exist.
        if (r != null && r.Success)
        {
            // 同一份预解析快照一次性应用:任一表拒绝都不得发布部分目录
            bool regOk = DORSAREN.Client.Battle.BattleUnitConfigRegistry.TryParse(
                r.AttackDistanceJson ?? "", r.AttackFrameJson ?? "", r.WeaponAliasJson ?? "",
                out var battleRegistry);
            // Missing texts are parsed as empty strings, so whether an empty table is acceptable
            // is up to each TryParse.
            bool tauntOk = CaptureTaunt.TryParse(r.CaptureTauntsJson ?? "", out var tauntRegistry);
            bool fighttxzOk = Lordemex.Client.Battle.Visual.FighttxzTable.TryParse(
                r.FighttxzJson ?? "", out var fighttxzRegistry);
            bool offsetOk = Lordemex.Client.Battle.Visual.EffectOffsetTable.TryParse(
                r.EffectOffsetsJson ?? "", out var effectRegistry);
            // Each parser must report success and return a non-null registry; if any one fails,
            // all four consumers keep their previous version.
            if (!regOk || battleRegistry == null || !tauntOk || tauntRegistry == null
                || !fighttxzOk || fighttxzRegistry == null || !offsetOk || effectRegistry == null)
            {
                GameLog.E($"[StaticDataClient] 战斗单位配置事务性预解析失败，保留上一版完整配置 · registry={regOk} taunt={tauntOk} fighttxz={fighttxzOk} offsets={offsetOk}");
                return false;
            }
            // The four ApplyParsed calls run only after every parse succeeded, so consumers never
            // mix tables from different replies.
            DORSAREN.Client.Battle.BattleUnitConfigRegistry.ApplyParsed(battleRegistry);
            CaptureTaunt.ApplyParsed(tauntRegistry);
            Lordemex.Client.Battle.Visual.FighttxzTable.ApplyParsed(fighttxzRegistry);
            Lordemex.Client.Battle.Visual.EffectOffsetTable.ApplyParsed(effectRegistry);
            // Success here records no hash and sets no tracker flag; only the Smart path marks
            // "battle_unit" as loaded.
            GameLog.D($"[StaticDataClient] 战斗单位配置拉取成功 · dist={r.AttackDistanceJson?.Length ?? 0}B frame={r.AttackFrameJson?.Length ?? 0}B alias={r.WeaponAliasJson?.Length ?? 0}B taunts={r.CaptureTauntsJson?.Length ?? 0}B fighttxz={r.FighttxzJson?.Length ?? 0}B");
            return true;
        }
        // A failure leaves the four battle consumers on their previous registries.
        GameLog.E($"[StaticDataClient] 战斗单位配置拉取失败 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>状态说明与状态百科拉取:定义元数据 + 百科文本本地缓存,Unchanged 走本地</summary>
    public static async Task<bool> PullStatusVisualCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Status definitions and the status encyclopedia are cached together under the
        // "status_meta" entry.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        // 旧的独立 status_visual 缓存已废弃,删除残留。
        StaticBlobCache.Delete("status_visual");
        // Loads the "status_meta" entry with its def_meta and status_encyclopedia blobs.
        var cache = StaticBlobCache.Load("status_meta", "def_meta", "status_encyclopedia");
        var cachedEncy = cache?.Blob("status_encyclopedia");
        // The hash is sent only when the cached encyclopedia blob is non-empty; an entry without
        // it forces a full reply even if def_meta is present.
        string? statusHash = !string.IsNullOrEmpty(cachedEncy) ? cache?.Hash : null;
        var r = await net.SendRequestAsync<StatusVisualCatalogRequestDto, StatusVisualCatalogResponseDto>(
            "status_visual_catalog_request",
            new StatusVisualCatalogRequestDto { ClientHash = statusHash },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // A stale reply is dropped before the preview tokens are set.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        if (r != null && r.Success)
            DORSAREN.Data.StatusEncyclopediaSource.SetPreviewTokens(r.StatusPreviewTokens);
        // On Unchanged, the cached definitions and encyclopedia are applied, and the preview
        // tokens just set come from the reply.
        if (r != null && r.Success && r.Unchanged && cache != null)
        {
            // cachedEncy was read above; def_meta is read from the same entry.
            ApplyStatusCatalog(cache.Blob("def_meta"), cachedEncy);
            RecordActiveCatalogHash("status_meta", cache.Hash);
            GameLog.D($"[StaticDataClient] 状态说明与百科未变 · 用本地 MXRD 缓存");
            return true;
        }
        // A full reply needs StatusDefMetaJson; the encyclopedia part may be null and is then
        // applied as empty text.
        if (r != null && r.Success && r.StatusDefMetaJson != null)
        {
            // Definitions go to ClientStatusCatalog and the encyclopedia text to
            // StatusEncyclopediaSource, both through ApplyStatusCatalog.
            ApplyStatusCatalog(r.StatusDefMetaJson, r.StatusEncyclopediaJson);
            RecordActiveCatalogHash("status_meta", r.Hash);
            GameLog.D($"[StaticDataClient] 状态说明与百科拉取 · def_meta={r.StatusDefMetaJson?.Length ?? 0}B · ency={r.StatusEncyclopediaJson?.Length ?? 0}B · tokens={r.StatusPreviewTokens?.Count ?? 0}");
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("status_meta", r.Hash, new Dictionary<string, string>
                {
                    ["def_meta"] = r.StatusDefMetaJson ?? "",
                    ["status_encyclopedia"] = r.StatusEncyclopediaJson ?? "",
                });
            return true;
        }
        if (cache != null)
        {
            // The key for this session is present, so a failed refresh keeps the applied status
            // catalog.
            if (HasActiveSessionCatalog("status_meta", out var statusHashForLog))
            {
                GameLog.W($"[StaticDataClient] 状态说明热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            // Cold-start degraded apply from cache; the method still returns false.
            ApplyStatusCatalog(cache.Blob("def_meta"), cachedEncy);
            RecordActiveCatalogHash("status_meta", cache.Hash);
        }
        else GameLog.E($"[StaticDataClient] 状态说明拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>效果视觉表已下架:保留方法名为 no-op,只删除残留的本地缓存。</summary>
    public static Task PullEffectVisualCatalogAsync()
    {
        // No request is sent; only the cache entry named "effect_visual" is deleted, and the task
        // is already complete when returned.
        StaticBlobCache.Delete("effect_visual");
        return Task.CompletedTask;
    }

    /// <summary>地图目录拉取:scene_names + map_points + teleport_points + 地图连接,
    /// 同时按服务端当前图ID应用地图资源清单</summary>
    public static async Task<bool> PullMapSoundCatalogAsync(SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null, CancellationToken ct = default)
    {
        // Besides the catalog text, every accepted server reply also pushes the current map's
        // resource manifest to ClientStore.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;

        // 旧 mapsound 缓存已废弃,删除残留。
        StaticBlobCache.Delete("mapsound");

        // 第1阶段: 查本地缓存
        var cache = StaticBlobCache.Load("map_routes", "scene_names", "conn");
        // Scene names are the required blob; the other three may be null.
        string? cachedSceneNames = cache?.Blob("scene_names");
        string? cachedMapPoints = cache?.Blob("map_points");
        string? cachedTeleport = cache?.Blob("teleport");
        string? cachedConn = cache?.Blob("conn");
        // The cache counts only when scene names exist and all four blobs pass
        // ValidateMapCatalogPayload.
        bool cacheValid = cachedSceneNames != null && ValidateMapCatalogPayload(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn);
        // 缓存校验失败 - 清缓存
        if (cache != null && !cacheValid)
        {
            // A corrupted map cache is deleted and forgotten, forcing a full reply.
            GameLog.W("[StaticDataClient] 本地地图目录缓存校验失败 · 清除损坏缓存并改发全量拉取");
            StaticBlobCache.Delete("map_routes");
            cache = null; cachedSceneNames = null; cachedMapPoints = null; cachedTeleport = null; cachedConn = null;
        }

        // 第2阶段: 发请求 ClientHash
        var r = await net.SendRequestAsync<MapSoundCatalogRequestDto, MapSoundCatalogResponseDto>(
            "map_sound_catalog_request",
            new MapSoundCatalogRequestDto { ClientHash = cacheValid ? cache?.Hash : null },
            20000,
            ct: ct, expectedConnGen: guard.ConnGen);
        // A stale reply is dropped before the manifest or the catalog is touched.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // Unchanged is honoured only with cached scene names still in hand.
        if (r != null && r.Success && r.Unchanged && cachedSceneNames != null)
        {
            if (!ValidateMapCatalogPayload(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn))
            {
                GameLog.E("[StaticDataClient] 地图目录 Unchanged 但本地缓存校验失败 · 拒绝采用并不标就绪");
                StaticBlobCache.Delete("map_routes");
                return false;
            }
            // The resource manifest comes from the reply and is bound to this guard's session even
            // when the catalog text is unchanged.
            ClientStore.Instance?.ApplyMapResourceManifest(r.CurrentMapId, r.TileManifest, r.MapBgm, guard.Session);
            // Writes the four map fields and initialises MapPathfinder from the connection text.
            ApplyMapCatalog(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn);
            RecordActiveCatalogHash("map_routes", cache?.Hash);
            // Marks scene names ready, the third required Tier-1 flag.
            SessionTracker.MarkSceneNamesReady(guard.Session);
            GameLog.D($"[StaticDataClient] 地图目录未变 · 用本地 MXRD 缓存 · teleport={_teleportPointsJson?.Length ?? 0}B");
            return true;
        }
        // A full reply needs scene names; the other three parts are optional.
        if (r != null && r.Success && r.SceneNamesJson != null)
        {
            // A rejected reply leaves the manifest, the fields, the cache and the ready flag
            // unchanged.
            if (!ValidateMapCatalogPayload(r.SceneNamesJson, r.MapPointsJson, r.TeleportPointsJson, r.MapConnectionsJson))
            {
                GameLog.E("[StaticDataClient] 地图目录服务端回包校验失败（空/畸形/坐标不足 2 元素 JSON）· 保留旧目录且不写缓存不标就绪");
                return false;
            }
            // 地图资源清单:按服务端当前图ID应用
            ClientStore.Instance?.ApplyMapResourceManifest(r.CurrentMapId, r.TileManifest, r.MapBgm, guard.Session);
            // Applied after the manifest, in the same order as the Unchanged branch.
            ApplyMapCatalog(r.SceneNamesJson, r.MapPointsJson, r.TeleportPointsJson, r.MapConnectionsJson);
            RecordActiveCatalogHash("map_routes", r.Hash);
            SessionTracker.MarkSceneNamesReady(guard.Session);
            GameLog.D($"[StaticDataClient] 地图目录拉取 · teleport={r.TeleportPointsJson?.Length ?? 0}B conn={r.MapConnectionsJson?.Length ?? 0}B curMap={r.CurrentMapId}");
            // The cache is saved under "map_routes" only when the reply carries a hash.
            if (!string.IsNullOrEmpty(r.Hash))
                StaticBlobCache.Save("map_routes", r.Hash, new Dictionary<string, string>
                {
                    ["scene_names"] = r.SceneNamesJson ?? "",
                    ["map_points"] = r.MapPointsJson ?? "",
                    ["teleport"] = r.TeleportPointsJson ?? "",
                    ["conn"] = r.MapConnectionsJson ?? "",
                });
            return true;
        }
        if (cachedSceneNames != null)
        {
            // With a ready map catalog in this session, a failed refresh keeps it and returns
            // false.
            if (SessionTracker.IsSceneNamesReadyFor(guard.Session) && !string.IsNullOrEmpty(_sceneNamesJson))
            {
                // 当前会话已有地图目录时不用旧缓存倒退覆盖。
                GameLog.W($"[StaticDataClient] 地图目录热更请求超时/无响应 · 保留当前会话已生效目录，禁止旧缓存倒退覆盖");
                return false;
            }
            else
            {
                // Cold-start fallback revalidates the cache and deletes it on failure.
                if (!ValidateMapCatalogPayload(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn))
                {
                    GameLog.E("[StaticDataClient] 地图目录降级缓存校验失败 · 拒绝采用并不标就绪");
                    StaticBlobCache.Delete("map_routes");
                    return false;
                }
                // No manifest is applied on this path because there is no reply carrying one; the
                // method still returns false.
                ApplyMapCatalog(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn);
                RecordActiveCatalogHash("map_routes", cache?.Hash);
                SessionTracker.MarkSceneNamesReady(guard.Session);
            }
        }
        else GameLog.E($"[StaticDataClient] 地图目录拉取失败且无缓存 · {r?.Reason ?? "无响应"}");
        return false;
    }

    /// <summary>
    /// Default overload: present catalogs are pushed and absent ones leave their consumers
    /// untouched.
    /// </summary>
    public static void ApplyAllToGameData() => ApplyAllToGameData(false);

    /// <summary>把已缓存的目录回灌 GameData 及各消费端;clearMissing 时缺失的目录清空对应消费端</summary>
    public static void ApplyAllToGameData(bool clearMissing)
    {
        // Without GameData nothing is pushed; the fields stay cached until a later call.
        var gameData = GameData.Instance;
        if (gameData == null)
        {
            GameLog.D("[StaticDataClient] ApplyAllToGameData · GameData 未就绪 · 缓存待 _Ready 再 Apply");
            return;
        }
        // The equipment, item-tag and category consumers are updated only in this branch, so
        // without an item catalog they are either left alone or, with clearMissing, reset below.
        if (_itemsJson != null)
        {
            gameData.ApplyItemsJson(_itemsJson);
            // With clearMissing, every blank field resets its consumer, so consumers exactly
            // mirror the current fields.
            if (clearMissing)
            {
                if (!string.IsNullOrWhiteSpace(_sortJson)) gameData.ApplySortTableJson(_sortJson);
                else gameData.ClearItemSortTable();
                if (!string.IsNullOrWhiteSpace(_weaponJson)) WeaponStyleMap.Init(_weaponJson);
                else WeaponStyleMap.Reset();
                // Forge text decides the branch; ling and yupo are passed alongside it, with null
                // becoming empty text.
                if (!string.IsNullOrWhiteSpace(_forgeJson)) EquipEncyclopediaSource.Init(_forgeJson ?? "", _lingJson ?? "", _yupoJson ?? "");
                else EquipEncyclopediaSource.Reset();
                if (!string.IsNullOrWhiteSpace(_stoneJson)) ForgeStoneRule.Init(_stoneJson);
                else ForgeStoneRule.Reset();
                if (!string.IsNullOrWhiteSpace(_itemTagsJson)) ItemEncyclopediaSource.Init(_itemTagsJson);
                else ItemEncyclopediaSource.Reset();
                // The category JSON feeds OldItemEncyclopediaSource, while the item tags feed
                // ItemEncyclopediaSource.
                if (!string.IsNullOrWhiteSpace(_categoryJson)) OldItemEncyclopediaSource.Init(_categoryJson);
                else OldItemEncyclopediaSource.Reset();
            }
            else
            {
                // Without clearMissing, blank fields are skipped and their consumers keep whatever
                // they already hold.
                if (!string.IsNullOrWhiteSpace(_sortJson)) gameData.ApplySortTableJson(_sortJson);
                if (!string.IsNullOrWhiteSpace(_weaponJson)) WeaponStyleMap.Init(_weaponJson);
                if (!string.IsNullOrWhiteSpace(_forgeJson)) EquipEncyclopediaSource.Init(_forgeJson ?? "", _lingJson ?? "", _yupoJson ?? "");
                if (!string.IsNullOrWhiteSpace(_stoneJson)) ForgeStoneRule.Init(_stoneJson);
                if (!string.IsNullOrWhiteSpace(_itemTagsJson)) ItemEncyclopediaSource.Init(_itemTagsJson);
                if (!string.IsNullOrWhiteSpace(_categoryJson)) OldItemEncyclopediaSource.Init(_categoryJson);
            }
        }
        else if (clearMissing)
        {
            // With clearMissing and no item catalog, the item, sort, equipment, tag and category
            // consumers are all emptied.
            gameData.ClearItemsCatalog();
            gameData.ClearItemSortTable();
            WeaponStyleMap.Reset();
            EquipEncyclopediaSource.Reset();
            ForgeStoneRule.Reset();
            ItemEncyclopediaSource.Reset();
            OldItemEncyclopediaSource.Reset();
            GameLog.D("[StaticDataClient] 道具目录尚未就绪 · 已清空 GameData/装备消费端旧表");
        }

        // This branch either applies or clears every non-item catalog, then returns, so the
        // additive block below does not run.
        if (clearMissing)
        {
            if (!string.IsNullOrWhiteSpace(_encyTabsJson)) EncyclopediaData.InitTabs(_encyTabsJson);
            else EncyclopediaData.Reset();
            // The group cache is cleared whether the tabs were re-initialised or reset.
            EncyclopediaData.ClearGroupCache();
            if (!string.IsNullOrWhiteSpace(_petsJson)) gameData.ApplyPetsJson(_petsJson);
            else gameData.ClearPetsCatalog();
            if (!string.IsNullOrWhiteSpace(_npcsJson)) gameData.ApplyNpcsJson(_npcsJson);
            else gameData.ClearNpcsCatalog();
            if (!string.IsNullOrWhiteSpace(_sceneNamesJson)) gameData.ApplySceneNamesJson(_sceneNamesJson);
            else gameData.ClearSceneNamesCatalog();
            if (!string.IsNullOrWhiteSpace(_sceneBgmJson)) gameData.ApplySceneBgmJson(_sceneBgmJson);
            else gameData.ClearSceneBgmCatalog();
            if (!string.IsNullOrWhiteSpace(_mapPointsJson)) gameData.ApplyMapPointsJson(_mapPointsJson);
            else gameData.ClearMapPointsCatalog();
            if (!string.IsNullOrWhiteSpace(_teleportPointsJson)) gameData.ApplyTeleportPointsJson(_teleportPointsJson);
            else gameData.ClearTeleportPointsCatalog();
            // Returns so the additive non-clear path below is skipped.
            return;
        }

        // Non-clear path: only catalogs whose text is present are pushed, and the encyclopedia
        // group cache is cleared only when tabs were re-initialised.
        if (!string.IsNullOrWhiteSpace(_encyTabsJson))
        {
            EncyclopediaData.InitTabs(_encyTabsJson);
            EncyclopediaData.ClearGroupCache();
        }
        if (!string.IsNullOrWhiteSpace(_petsJson)) gameData.ApplyPetsJson(_petsJson);
        if (!string.IsNullOrWhiteSpace(_npcsJson)) gameData.ApplyNpcsJson(_npcsJson);
        if (!string.IsNullOrWhiteSpace(_sceneNamesJson)) gameData.ApplySceneNamesJson(_sceneNamesJson);
        if (!string.IsNullOrWhiteSpace(_sceneBgmJson)) gameData.ApplySceneBgmJson(_sceneBgmJson);
        if (!string.IsNullOrWhiteSpace(_mapPointsJson)) gameData.ApplyMapPointsJson(_mapPointsJson);
        if (!string.IsNullOrWhiteSpace(_teleportPointsJson)) gameData.ApplyTeleportPointsJson(_teleportPointsJson);
    }

    // ═══════════════════════════════════════════════════════════════════
    // 分层拉取:Tier-1 = 进图必需(道具/NPC/地图),Tier-2 = 后台/按需目录。
    // ═══════════════════════════════════════════════════════════════════
    /// <summary>清空分层拉取状态;调用方须持有 _tieredGate</summary>
    private static void ResetTieredStateLocked()
    {
        // Zero is used as "no generation", so after a reset every session counts as unsynced for
        // tokens and the runtime manifest.
        _seededVersionsSessionGen = 0; _seededServerVersions = null;
        _backgroundSyncSessionGen = 0; _backgroundSyncConnGen = 0; _backgroundSyncEpoch = 0;
        // A background task that is still running keeps going; ClearStaticCatalogFields bumps the
        // epoch right after this, so its guard fails at the next check.
        _backgroundSyncTask = null;
        _tokensSyncedSessionGen = 0; _runtimeManifestSyncedSessionGen = 0;
        // Lazy tasks already running keep going; their finally TryRemove later finds nothing to
        // remove.
        _lazyCatalogInflight.Clear();
        _loadedCatalogKinds.Clear();
    }

    /// <summary>全量拉取成功后把全部领域标记为当前会话已同步。</summary>
    private static void MarkAllTier2DomainsSyncedAfterFullPull(SessionGenSnapshot session)
    {
        // Called only after a strict PullAllAsync confirmed every block.
        lock (_tieredGate)
        {
            // Tier-1 kinds are marked as well, so lazy tab loads that need "item" do not pull it
            // again.
            _loadedCatalogKinds.Add("item");
            _loadedCatalogKinds.Add("npc");
            _loadedCatalogKinds.Add("map_sound");
            foreach (var kind in Tier2RequiredCatalogKinds) _loadedCatalogKinds.Add(kind);
            // Both generations are set to this session, removing "tokens" and "runtime_manifest"
            // from the pending list.
            _tokensSyncedSessionGen = session.Generation;
            _runtimeManifestSyncedSessionGen = session.Generation;
        }
    }

    /// <summary>
    /// 列出当前会话仍缺内存目录或令牌/运行时清单的 Tier-2 领域。
    /// </summary>
    public static IReadOnlyList<string> GetPendingTier2Domains(SessionGenSnapshot session)
    {
        // Capacity covers the seven catalog kinds plus "tokens" and "runtime_manifest".
        var pending = new List<string>(Tier2RequiredCatalogKinds.Length + 2);
        lock (_tieredGate)
        {
            foreach (var kind in Tier2RequiredCatalogKinds)
                if (!_loadedCatalogKinds.Contains(kind)) pending.Add(kind);
            // Token sync is tracked per session generation, so a new session reports "tokens" as
            // pending even if loaded kinds survived.
            if (_tokensSyncedSessionGen != session.Generation) pending.Add("tokens");
            // The runtime manifest follows the same per-generation rule.
            if (_runtimeManifestSyncedSessionGen != session.Generation) pending.Add("runtime_manifest");
        }
        // The list is built under the gate but returned after it is released; it is a snapshot of
        // that moment.
        return pending;
    }

    /// <summary>断线重连:仍有未完成领域时以新连接代次续传。</summary>
    public static void ResumeWorldBackgroundSyncOnReconnect(SessionGenSnapshot reboundSession, long newConnGen)
    {
        // Without a token there is no session to resume.
        if (!reboundSession.HasToken) return;
        var pending = GetPendingTier2Domains(reboundSession);
        // Nothing pending means the previous background pass already finished for this session.
        if (pending.Count == 0)
            return;
        GameLog.I($"[StaticDataClient] 断线重连后检测到 {pending.Count} 项未完成 Tier-2 目录({string.Join(",", pending)})，以新连接代次 gen={newConnGen} 自动续传");
        // Starts a pass on the new connection generation; the dedupe key differs from the old
        // connection, so the old pass cannot block it.
        StartWorldBackgroundSync(reboundSession, newConnGen);
    }

    /// <summary>登录响应携带的首图资源清单 + 目录版本字典灌入</summary>
    public static void SeedLoginEssentials(
        int currentMapId,
        Lordemex.SharedLogic.Network.Dto.Game.MapTileManifestDto? tileManifest,
        Lordemex.SharedLogic.Network.Dto.Game.MapBgmHandleDto? mapBgm,
        IReadOnlyDictionary<string, string>? catalogVersions,
        SessionGenSnapshot expectedSession)
    {
        // A login step that finishes after its session was replaced has no effect.
        if (!RuntimeDataStore.IsCurrentSession(expectedSession)) return;
        // The first-map manifest is applied only for a positive map id with a manifest present.
        if (currentMapId > 0 && tileManifest != null)
            ClientStore.Instance?.ApplyMapResourceManifest(
                currentMapId, tileManifest, mapBgm, expectedSession);
        // Versions are stored only when non-empty, as a case-insensitive copy, replacing any set
        // seeded for an earlier generation.
        if (catalogVersions is { Count: > 0 })
        {
            var seeded = new Dictionary<string, string>(catalogVersions, StringComparer.OrdinalIgnoreCase);
            lock (_tieredGate)
            {
                _seededVersionsSessionGen = expectedSession.Generation;
                _seededServerVersions = seeded;
            }
        }
    }

    /// <summary>
    /// Returns a copy, so callers may hold or mutate it while another thread reseeds the shared
    /// dictionary.
    /// </summary>
    private static Dictionary<string, string>? GetSeededServerVersions(SessionGenSnapshot session)
    {
        lock (_tieredGate)
        {
            // Null when the seeded set belongs to a different generation or none exists; callers
            // then fetch versions over HTTP.
            return _seededVersionsSessionGen == session.Generation && _seededServerVersions != null
                ? new Dictionary<string, string>(_seededServerVersions, StringComparer.OrdinalIgnoreCase)
                : null;
        }
    }

    /// <summary>
    /// Marks a kind as loaded; callers do this only after a pull succeeded.
    /// </summary>
    private static void MarkCatalogKindLoaded(string kind)
    {
        lock (_tieredGate) _loadedCatalogKinds.Add(kind);
    }

    /// <summary>
    /// Checks only membership; the kind set is cleared on every scope change.
    /// </summary>
    public static bool IsCatalogKindLoaded(string kind)
    {
        lock (_tieredGate) return _loadedCatalogKinds.Contains(kind);
    }

    /// <summary>
    /// Loads the three Tier-1 catalogs needed to enter the world and applies them without clearing
    /// anything. Throws when any of them is still missing afterwards.
    /// </summary>
    public static async Task<bool> PullLoginEssentialsAsync(
        SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null,
        IReadOnlyDictionary<string, string>? serverCatalogVersions = null, CancellationToken ct = default)
    {
        // Throws, rather than returning false, when already cancelled.
        ct.ThrowIfCancellationRequested();
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard))
        {
            GameLog.W("[StaticDataClient] PullLoginEssentialsAsync 启动前会话或连接代次已变更，放弃本次拉取");
            return false;
        }

        var started = Stopwatch.StartNew();
        StaticBlobCache.CleanupLegacyPlaintextFiles();
        // Versions come from the explicit argument, then from versions seeded for this session,
        // then from /api/catalog/versions. They can remain null, in which case
        // MatchesServerVersion never matches and no cache-only shortcut is taken.
        var versions = serverCatalogVersions != null
            ? new Dictionary<string, string>(serverCatalogVersions, StringComparer.OrdinalIgnoreCase)
            : GetSeededServerVersions(guard.Session);
        if (versions is not { Count: > 0 })
            versions = await FetchCatalogVersionsHttpAsync(guard, ct);

        // The three results are ignored; readiness is judged below from the tracker flags and
        // fields, so a degraded cache that still marked its flag counts as ready.
        await Task.WhenAll(
            SafeBool("Tier1道具表", () => PullItemCatalogSmartAsync(guard, versions, ct)),
            SafeBool("Tier1NPC表", () => PullNpcCatalogSmartAsync(guard, versions, ct)),
            SafeBool("Tier1地图目录", () => PullMapSoundCatalogSmartAsync(guard, versions, ct)));
        ct.ThrowIfCancellationRequested();
        // A guard invalidated during the batch discards the result even though the fields may have
        // been written.
        if (!IsPullGuardCurrent(guard))
        {
            GameLog.W($"[StaticDataClient] PullLoginEssentialsAsync 期间会话/连接代次已过期（gen={guard.ConnGen}/{guard.Session.Generation}），丢弃应用");
            return false;
        }
        // Same requirement as PullAllAsync; a missing Tier-1 catalog is reported by throwing.
        if (!SessionTracker.AreRequiredCatalogsReadyFor(guard.Session)
            || _itemsJson == null || _npcsJson == null || _sceneNamesJson == null)
        {
            throw new InvalidOperationException("进入游戏必需的道具、NPC或地图目录未就绪");
        }

        // clearMissing is false, so Tier-2 consumers loaded earlier in this scope are left intact.
        ApplyAllToGameData(clearMissing: false);
        GameLog.I($"[StaticDataClient] Tier-1 核心进图目录就绪 · 耗时={started.ElapsedMilliseconds}ms");
        return true;
    }

    /// <summary>
    /// 登录成功后后台拉取 Tier-2 目录。同一会话/连接/目录代次内只允许一轮在途同步。
    /// </summary>
    public static void StartWorldBackgroundSync(SessionGenSnapshot expectedSession, long expectedConnGen,
        IReadOnlyDictionary<string, string>? serverCatalogVersions = null)
    {
        // The epoch is read before the gate is taken; the dedupe key compares it with the epoch
        // stored for the running pass.
        var epoch = CurrentCatalogUpdateEpoch;
        Task<bool> task;
        lock (_tieredGate)
        {
            // Skips only when the same session, connection and epoch already have an unfinished
            // pass; a completed pass allows a new one.
            if (_backgroundSyncSessionGen == expectedSession.Generation
                && _backgroundSyncConnGen == expectedConnGen
                && _backgroundSyncEpoch == epoch
                && _backgroundSyncTask != null
                && !_backgroundSyncTask.IsCompleted)
                return;
            _backgroundSyncSessionGen = expectedSession.Generation;
            _backgroundSyncConnGen = expectedConnGen;
            _backgroundSyncEpoch = epoch;
            // The pass runs synchronously up to its first await while the gate is held; Monitor
            // locks are reentrant, so the gate it takes again on this thread does not block.
            task = PullWorldBackgroundAsync(expectedSession, expectedConnGen, serverCatalogVersions);
            _backgroundSyncTask = task;
        }
        // The task is not awaited; this continuation observes its exception so a fault is logged
        // rather than unobserved. SafeBool already absorbs failures inside each block.
        _ = task.ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
                GameLog.W($"[StaticDataClient] Tier-2 后台目录同步异常（已隔离）: {t.Exception.GetBaseException().Message}");
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// 后台并行拉取仍未就绪的 Tier-2 领域(内存目录 + 令牌/运行时清单)。
    /// </summary>
    public static async Task<bool> PullWorldBackgroundAsync(
        SessionGenSnapshot? expectedSession = null, long? expectedConnGen = null,
        IReadOnlyDictionary<string, string>? serverCatalogVersions = null, CancellationToken ct = default)
    {
        // Returns false rather than throwing when already cancelled, because this also runs as a
        // fire-and-forget task.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;

        // Only domains still pending for this session are pulled; the set is copied once at the
        // start.
        var pendingDomains = new HashSet<string>(GetPendingTier2Domains(guard.Session), StringComparer.Ordinal);
        // Nothing pending counts as success without any request.
        if (pendingDomains.Count == 0)
            return true;

        var sw = Stopwatch.StartNew();
        // Same version-source order as PullLoginEssentialsAsync.
        var versions = serverCatalogVersions != null
            ? new Dictionary<string, string>(serverCatalogVersions, StringComparer.OrdinalIgnoreCase)
            : GetSeededServerVersions(guard.Session);
        if (versions is not { Count: > 0 })
            versions = await FetchCatalogVersionsHttpAsync(guard, ct);
        // The versions fetch can take a while, so the guard is checked again before the batch
        // starts.
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;

        // One task is added per pending domain, so the results array can be shorter than the nine
        // possible blocks.
        var tasks = new List<Task<bool>>(pendingDomains.Count);
        if (pendingDomains.Contains("equip_config"))
            tasks.Add(SafeBool("Tier2装备配置", () => PullEquipConfigSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("battle_unit"))
            tasks.Add(SafeBool("Tier2战斗单位", () => PullBattleUnitCatalogSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("pet"))
            tasks.Add(SafeBool("Tier2召唤兽", () => PullPetCatalogSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("skill"))
            tasks.Add(SafeBool("Tier2技能目录", () => PullSkillCatalogSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("jingmai"))
            tasks.Add(SafeBool("Tier2经脉目录", () => PullJingmaiCatalogSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("status_visual"))
            tasks.Add(SafeBool("Tier2状态说明", () => PullStatusVisualCatalogSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("encyclopedia_config"))
            tasks.Add(SafeBool("Tier2百科配置", () => PullEncyclopediaConfigSmartAsync(guard, versions, ct)));
        if (pendingDomains.Contains("tokens"))
            tasks.Add(SafeBool("Tier2账号令牌", async () =>
            {
                // Refreshes all token scopes with no key filter, which replaces rather than merges
                // the token sets.
                bool ok = await ForceRefreshTokensAsync("all", null, guard.Session, guard.ConnGen, ct);
                if (ok && IsPullGuardCurrent(guard))
                {
                    // The token generation is recorded only when the refresh succeeded and the
                    // guard is still current, so a stale success cannot mark a newer session
                    // synced.
                    lock (_tieredGate) _tokensSyncedSessionGen = guard.Session.Generation;
                }
                return ok;
            }));
        if (pendingDomains.Contains("runtime_manifest"))
            tasks.Add(SafeBool("Tier2官方运行时", async () =>
            {
                // The runtime manifest sync is bound to this guard's session; its generation is
                // recorded under the same rule as tokens.
                bool ok = await RuntimeDataStore.SyncManifestAsync(guard.Session, ct);
                if (ok && IsPullGuardCurrent(guard))
                {
                    lock (_tieredGate) _runtimeManifestSyncedSessionGen = guard.Session.Generation;
                }
                return ok;
            }));

        // The results keep the order in which tasks were added; only their count of successes is
        // used.
        var results = await Task.WhenAll(tasks);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // ApplyAllToGameData is deferred to the main thread and rechecks the guard when it finally
        // runs, since the session may change in between.
        InvokeOnMainThread(() =>
        {
            if (IsPullGuardCurrent(guard))
                ApplyAllToGameData(clearMissing: false);
        });
        // The verified index is flushed off the main thread, and only while the guard and session
        // are both still current.
        await Task.Run(() =>
        {
            if (IsPullGuardCurrent(guard) && RuntimeDataStore.IsCurrentSession(guard.Session))
                RuntimeDataStore.FlushVerifiedIndexIfDirty(guard.Session);
        });

        int okCount = results.Count(r => r);
        var pending = GetPendingTier2Domains(guard.Session);
        GameLog.I($"[StaticDataClient] Tier-2 后台目录预热完成 · ok={okCount}/{results.Length} · remaining={pending.Count} · 耗时={sw.ElapsedMilliseconds}ms");
        // Success needs at least one successful block and nothing left pending. For example, 3
        // pending domains all succeeding gives true; if the token refresh failed, "tokens" is
        // still pending and the result is false.
        return okCount > 0 && pending.Count == 0;
    }

    /// <summary>
    /// 按需惰性加载:打开百科某个 tab 时拉取它依赖的目录块,已加载则直接返回;
    /// 同一会话/连接/代次下同一 tab 的加载共用一个在途任务。
    /// </summary>
    public static Task<bool> EnsureEncyclopediaTabLoadedAsync(string? tabSourceType, CancellationToken ct = default)
    {
        // A cancelled token returns a completed false task instead of throwing.
        if (ct.IsCancellationRequested) return Task.FromResult(false);
        // The tab type is trimmed and lower-cased, so " Pet " and "pet" map to the same kinds and
        // share the same in-flight key.
        string normalized = (tabSourceType ?? string.Empty).Trim().ToLowerInvariant();
        // Tabs without a source type need no catalog and count as loaded.
        if (string.IsNullOrEmpty(normalized)) return Task.FromResult(true);
        var net = Net();
        if (net == null) return Task.FromResult(false);
        // The guard uses the live session and connection, because tab loads are triggered from the
        // UI rather than from a login step.
        if (!TryCapturePullGuard(net, null, null, out var guard)) return Task.FromResult(false);
        string[] requiredKinds = ResolveKindsForEncyclopediaTab(normalized);
        if (requiredKinds.Length == 0) return Task.FromResult(true);

        // When every required kind is already loaded, the call completes synchronously with true.
        bool allLoaded = true;
        foreach (var kind in requiredKinds)
        {
            if (!IsCatalogKindLoaded(kind)) { allLoaded = false; break; }
        }
        if (allLoaded) return Task.FromResult(true);

        // The key ties the shared task to one scope; for example, generation 3, connection 7,
        // epoch 12 and tab "pet" give "3:7:12:tab:pet", so a reconnect or invalidation starts a
        // new task.
        string inflightKey = $"{guard.Session.Generation}:{guard.ConnGen}:{guard.UpdateEpoch}:tab:{normalized}";
        var task = _lazyCatalogInflight.GetOrAdd(
            inflightKey,
            _ => LoadEncyclopediaTabCoreAsync(guard, normalized, requiredKinds, inflightKey));
        // A cancellable caller gets a wrapper that stops waiting; the shared load keeps running
        // for the others.
        return ct.CanBeCanceled ? WaitWithCancelAsync(task, ct) : task;
    }

    /// <summary>
    /// Any cancellation while waiting, including one from the task itself, is turned into false.
    /// </summary>
    private static async Task<bool> WaitWithCancelAsync(Task<bool> task, CancellationToken ct)
    {
        try { return await task.WaitAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Maps a normalised tab type to the catalog kinds it needs. For example, "forge" needs
    /// equip_config and item, "status" needs status_visual, and any unknown type needs
    /// encyclopedia_config.
    /// </summary>
    private static string[] ResolveKindsForEncyclopediaTab(string tabSourceType)
    {
        return tabSourceType switch
        {
            "pet" => ["pet"],
            "skill" => ["skill"],
            "jingmai" => ["jingmai"],
            "status" => ["status_visual"],
            "equip" or "forge" or "ling" or "yupo" => ["equip_config", "item"],
            "item" or "item_old" => ["item", "encyclopedia_config"],
            _ => ["encyclopedia_config"],
        };
    }

    /// <summary>
    /// Loads the missing kinds for one tab with CancellationToken.None, so one caller's
    /// cancellation never aborts a load others share. Then it refreshes that tab's token scope when
    /// needed and queues an apply on the main thread.
    /// </summary>
    private static async Task<bool> LoadEncyclopediaTabCoreAsync(PullGuard guard, string tabSourceType, string[] kinds, string inflightKey)
    {
        try
        {
            // Seeded versions for this session are preferred; otherwise they are fetched, and they
            // may stay null.
            var versions = GetSeededServerVersions(guard.Session);
            if (versions == null)
                versions = await FetchCatalogVersionsHttpAsync(guard, CancellationToken.None);
            // A stale guard after the versions fetch ends the load before any catalog request.
            if (!IsPullGuardCurrent(guard)) return false;
            var catalogTasks = new List<Task<bool>>(kinds.Length);
            foreach (var kind in kinds)
            {
                // Kinds loaded by another path since the first check are skipped.
                if (IsCatalogKindLoaded(kind)) continue;
                catalogTasks.Add(kind switch
                {
                    "pet" => SafeBool("Lazy召唤兽", () => PullPetCatalogSmartAsync(guard, versions, CancellationToken.None)),
                    "skill" => SafeBool("Lazy技能", () => PullSkillCatalogSmartAsync(guard, versions, CancellationToken.None)),
                    "jingmai" => SafeBool("Lazy经脉", () => PullJingmaiCatalogSmartAsync(guard, versions, CancellationToken.None)),
                    "status_visual" => SafeBool("Lazy状态", () => PullStatusVisualCatalogSmartAsync(guard, versions, CancellationToken.None)),
                    "equip_config" => SafeBool("Lazy装备", () => PullEquipConfigSmartAsync(guard, versions, CancellationToken.None)),
                    "item" => SafeBool("Lazy道具", () => PullItemCatalogSmartAsync(guard, versions, CancellationToken.None)),
                    "encyclopedia_config" => SafeBool("Lazy百科配置", () => PullEncyclopediaConfigSmartAsync(guard, versions, CancellationToken.None)),
                    _ => Task.FromResult(true),
                });
            }
            if (catalogTasks.Count > 0)
            {
                // The individual results are not used; readiness is read back from
                // _loadedCatalogKinds.
                await Task.WhenAll(catalogTasks);
                if (!IsPullGuardCurrent(guard)) return false;
            }

            // The tab is ready only when every one of its kinds is now marked loaded.
            bool catalogsReady = kinds.All(IsCatalogKindLoaded);
            // Only these four tab types carry account tokens; the equipment, item and encyclopedia
            // tabs use none.
            string? tokenScope = tabSourceType switch
            {
                "pet" => "pet",
                "skill" => "skill",
                "jingmai" => "jingmai",
                "status" => "status_visual",
                _ => null,
            };
            bool tokensNeeded;
            // Tokens are refreshed only when this session's full token sync has not happened yet.
            lock (_tieredGate) tokensNeeded = _tokensSyncedSessionGen != guard.Session.Generation;
            if (catalogsReady && !string.IsNullOrEmpty(tokenScope) && tokensNeeded)
            {
                // Best effort: the refresh result is ignored and does not affect the return value
                // or the synced generation.
                await SafeBool("Lazy令牌(尽力续期)", () =>
                    ForceRefreshTokensAsync(tokenScope, null, guard.Session, guard.ConnGen, CancellationToken.None));
                if (!IsPullGuardCurrent(guard)) return false;
            }
            // Even a partial load is applied, so catalogs that did arrive become visible; the
            // deferred apply rechecks the guard.
            if (catalogsReady || catalogTasks.Count > 0)
            {
                InvokeOnMainThread(() =>
                {
                    if (IsPullGuardCurrent(guard))
                        ApplyAllToGameData(clearMissing: false);
                });
            }
            // Returns readiness, not whether the apply ran.
            return catalogsReady;
        }
        finally
        {
            // The key is removed in finally, so a failed or stale load never blocks a later retry
            // in the same scope.
            _lazyCatalogInflight.TryRemove(inflightKey, out _);
        }
    }

    /// <summary>
    /// 通过 HTTP 刷新账号令牌(图鉴/技能图标/状态预览);keys 非空时为部分合并,否则整体替换。
    /// </summary>
    public static async Task<bool> ForceRefreshTokensAsync(
        string scope = "all",
        IReadOnlyCollection<string>? keys = null,
        SessionGenSnapshot? expectedSession = null,
        long? expectedConnGen = null,
        CancellationToken ct = default)
    {
        // Fetches account tokens over HTTP and pushes them into the pet codex, skill icon and
        // status preview consumers. A non-empty key list merges into the existing tokens;
        // otherwise the returned tokens replace them.
        if (ct.IsCancellationRequested) return false;
        var net = Net(); if (net == null) return false;
        if (!TryCapturePullGuard(net, expectedSession, expectedConnGen, out var guard)) return false;
        // Both the HTTP base and the session token are required; without either the call returns
        // false without sending anything.
        string? httpBase = ResolveHttpBase(guard);
        string? token = guard.Session.SessionToken;
        if (string.IsNullOrWhiteSpace(httpBase) || string.IsNullOrWhiteSpace(token)) return false;

        // A null or blank scope becomes "all"; other scopes are trimmed before being escaped into
        // the query string.
        string cleanScope = string.IsNullOrWhiteSpace(scope) ? "all" : scope.Trim();
        string url = $"{httpBase.TrimEnd('/')}/api/catalog/tokens?scope={Uri.EscapeDataString(cleanScope)}";
        // Partial mode is decided by whether the key collection is non-empty, before blank keys
        // are filtered.
        bool isPartialKeys = keys is { Count: > 0 };
        if (isPartialKeys)
        {
            // Keys are trimmed and blank ones dropped. If all are blank, for example ["  ", ""],
            // no keys parameter is sent but partial (merge) mode still applies.
            string keyCsv = string.Join(",", keys!.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()));
            if (keyCsv.Length > 0) url += "&keys=" + Uri.EscapeDataString(keyCsv);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The session token is sent as a Bearer credential.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // gzip is requested explicitly; the handler decompresses the response.
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            using var response = await CatalogHttp.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead,
                        ct).ConfigureAwait(false);
            // The guard is checked after the headers arrive, and again below after the body is
            // parsed.
            if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
            if (!response.IsSuccessStatusCode)
            {
                GameLog.W($"[StaticDataClient] /api/catalog/tokens?scope={cleanScope} HTTP {(int)response.StatusCode}");
                return false;
            }
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize<CatalogTokensHttpPayload>(body, CatalogHttpJsonOptions);
            // A null payload or a Success flag of false counts as failure; JSON errors are caught
            // below.
            if (payload == null || !payload.Success) return false;
            // 读取正文后再次验证代次,已失效时不触碰消费端。
            if (!IsPullGuardCurrent(guard)) return false;
            // Each token set is applied only when it is non-empty, so an empty or missing set
            // leaves the current tokens in place even in replace mode.
            if (payload.CodexEntryTokens is { Count: > 0 })
            {
                if (isPartialKeys) PetCodexSource.MergeCodexEntryTokens(payload.CodexEntryTokens);
                else PetCodexSource.SetCodexEntryTokens(payload.CodexEntryTokens);
            }
            // Skill icon tokens are always ingested, with no distinction between merge and
            // replace.
            if (payload.SkillIconTokens is { Count: > 0 })
                OfficialSkillIconLoader.IngestTokens(payload.SkillIconTokens!);
            // Status preview tokens follow the same merge-or-replace rule as the codex tokens.
            if (payload.StatusPreviewTokens is { Count: > 0 })
            {
                if (isPartialKeys) DORSAREN.Data.StatusEncyclopediaSource.MergePreviewTokens(payload.StatusPreviewTokens);
                else DORSAREN.Data.StatusEncyclopediaSource.SetPreviewTokens(payload.StatusPreviewTokens);
            }
            GameLog.D($"[StaticDataClient] 账号令牌刷新成功 scope={cleanScope} partial={isPartialKeys} codex={payload.CodexEntryTokens?.Count ?? 0} skill={payload.SkillIconTokens?.Count ?? 0} status={payload.StatusPreviewTokens?.Count ?? 0}");
            // Returns true even when all three token sets were empty.
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            GameLog.W($"[StaticDataClient] 账号令牌刷新异常 scope={cleanScope}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The session's own HTTP base wins; the server URL on NetworkAutoload is used only when the
    /// session has none.
    /// </summary>
    private static string? ResolveHttpBase(PullGuard guard)
    {
        if (!string.IsNullOrWhiteSpace(guard.Session.HttpBaseUrl)) return guard.Session.HttpBaseUrl;
        return NetworkAutoload.Instance?.ServerHttpBaseUrl;
    }

    /// <summary>GET /api/catalog/versions 一次性拉全部目录 kind -&gt; version 字典。失败返回 null</summary>
    private static async Task<Dictionary<string, string>?> FetchCatalogVersionsHttpAsync(
        PullGuard guard, CancellationToken ct)
    {
        // Fetches the kind-to-version map over HTTP; on success it also seeds it for this session
        // so later pulls can reuse it.
        string? httpBase = ResolveHttpBase(guard);
        string? token = guard.Session.SessionToken;
        if (string.IsNullOrWhiteSpace(httpBase) || string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            // The base URL's trailing slashes are trimmed before the path is appended.
            string url = $"{httpBase.TrimEnd('/')}/api/catalog/versions";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            using var response = await CatalogHttp.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            // A non-success status or a stale guard yields null before the body is read.
            if (!response.IsSuccessStatusCode || !IsPullGuardCurrent(guard)) return null;
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize<CatalogVersionsHttpPayload>(body, CatalogHttpJsonOptions);
            // Only a successful, non-empty version map is accepted; it is stored with
            // case-insensitive keys.
            if (payload != null && payload.Success && payload.Versions is { Count: > 0 })
            {
                var versions = new Dictionary<string, string>(payload.Versions, StringComparer.OrdinalIgnoreCase);
                lock (_tieredGate)
                {
                    _seededVersionsSessionGen = guard.Session.Generation;
                    _seededServerVersions = versions;
                }
                return versions;
            }
        }
        catch (Exception e)
        {
            // Any exception, cancellation and timeout included, is logged at debug level and leads
            // to null, so callers fall back to the request channel.
            GameLog.D($"[StaticDataClient] /api/catalog/versions 不可用，将回退 WS 通道: {e.Message}");
        }
        return null;
    }

    /// <summary>
    /// Outcome of TryFetchCatalogHttpAsync: Unavailable means no base URL or token, and Failed
    /// covers stale guards, bad statuses, empty bodies and exceptions.
    /// </summary>
    private enum HttpCatalogStatus { Unavailable, Ok, NotModified, Unauthorized, Failed }

    /// <summary>HTTP 拉取单个目录:带 If-None-Match 弱 ETag + Bearer 令牌;
    /// 200 返回 JSON + X-Content-Sha256 头 / 304 复用缓存 / 401 令牌失效 / 其它视为失败</summary>
    private static async Task<(HttpCatalogStatus status, TDto? payload, string? serverHash)> TryFetchCatalogHttpAsync<TDto>(
        PullGuard guard, string kind, string? knownHash, CancellationToken ct)
        where TDto : class
    {
        // Returns the HTTP outcome, the parsed DTO and the content hash. A 304 carries back the
        // known hash, and a 200 returns the X-Content-Sha256 header value when present.
        string? httpBase = ResolveHttpBase(guard);
        string? token = guard.Session.SessionToken;
        // Nothing is sent without both a base URL and a session token.
        if (string.IsNullOrWhiteSpace(httpBase) || string.IsNullOrWhiteSpace(token))
            return (HttpCatalogStatus.Unavailable, null, null);
        try
        {
            // The kind is escaped as a single path segment.
            string url = $"{httpBase.TrimEnd('/')}/api/catalog/{Uri.EscapeDataString(kind)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            // The known hash is sent as a weak ETag, trimmed and lower-cased; for example " ABC123
            // " becomes W/"abc123".
            if (!string.IsNullOrWhiteSpace(knownHash))
                request.Headers.TryAddWithoutValidation("If-None-Match", "W/\"" + knownHash!.Trim().ToLowerInvariant() + "\"");
            using var response = await CatalogHttp.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            // A reply for a stale guard is reported as Failed, and the body is never read.
            if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard))
                return (HttpCatalogStatus.Failed, null, null);
            // 304 echoes knownHash as the server hash, since the server sent no body.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                return (HttpCatalogStatus.NotModified, null, knownHash);
            // 401 is reported separately, but every caller treats any non-Ok result the same and
            // falls back to the request channel.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (HttpCatalogStatus.Unauthorized, null, null);
            if (!response.IsSuccessStatusCode)
                return (HttpCatalogStatus.Failed, null, null);
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body that deserialises to null is a failure; DTO-level validation is left to the
            // caller.
            var payload = JsonSerializer.Deserialize<TDto>(body, CatalogHttpJsonOptions);
            if (payload == null) return (HttpCatalogStatus.Failed, null, null);
            // The header hash is used by callers only when the DTO itself carries no Hash.
            string? hash = response.Headers.TryGetValues("X-Content-Sha256", out var vals)
                ? vals.FirstOrDefault()
                : null;
            return (HttpCatalogStatus.Ok, payload, hash);
        }
        catch (OperationCanceledException)
        {
            return (HttpCatalogStatus.Failed, null, null);
        }
        catch (Exception e)
        {
            GameLog.D($"[StaticDataClient] HTTP /api/catalog/{kind} 失败，回退 WS: {e.Message}");
            return (HttpCatalogStatus.Failed, null, null);
        }
    }

    /// <summary>
    /// True only when the cache hash and the server version for that kind are both non-blank and
    /// equal after trimming, ignoring case. For example, a cache hash of "AbC" matches a version of
    /// " abc ". A null version map never matches.
    /// </summary>
    private static bool MatchesServerVersion(
        IReadOnlyDictionary<string, string>? versions, string kind, string? cacheHash)
    {
        return !string.IsNullOrWhiteSpace(cacheHash)
            && versions != null
            && versions.TryGetValue(kind, out var server)
            && !string.IsNullOrWhiteSpace(server)
            && string.Equals(server.Trim(), cacheHash.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ---- Smart 路径:版本字典命中走本地缓存 → HTTP 拉取 → 回退 WS 请求 ----
    private static async Task<bool> PullItemCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Same cache validation as PullItemCatalogAsync: an invalid entry is deleted and
        // forgotten.
        var cache = StaticBlobCache.Load("item");
        string? cachedItems = cache?.Blob("items");
        string? cachedSort = cache?.Blob("sort");
        string? cachedCategory = cache?.Blob("category");
        bool cacheValid = cachedItems != null && ValidateItemCatalogPayload(cachedItems, cachedSort, cachedCategory);
        if (cache != null && !cacheValid) { StaticBlobCache.Delete("item"); cache = null; cachedItems = null; cachedSort = null; cachedCategory = null; }
        // A version match means the cache is current, so the catalog is applied with no network
        // request at all.
        if (cacheValid
            && MatchesServerVersion(versions, "item", cache?.Hash))
        {
            _itemsJson = cachedItems;
            _sortJson = cachedSort;
            _categoryJson = cachedCategory;
            RecordActiveCatalogHash("item", cache?.Hash);
            SessionTracker.MarkItemsReady(guard.Session);
            MarkCatalogKindLoaded("item");
            GameLog.D($"[StaticDataClient] Tier-1 道具目录命中本地缓存(0B)");
            return true;
        }
        // The ETag is sent only for a validated cache, so a 304 can never confirm text that failed
        // validation.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<ItemCatalogResponseDto>(
            guard, "item", cacheValid ? cache?.Hash : null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // On 304 the already validated cached text is applied and marked ready and loaded.
        if (status == HttpCatalogStatus.NotModified && cacheValid && cachedItems != null)
        {
            _itemsJson = cachedItems; _sortJson = cachedSort; _categoryJson = cachedCategory;
            RecordActiveCatalogHash("item", cache?.Hash);
            SessionTracker.MarkItemsReady(guard.Session);
            MarkCatalogKindLoaded("item");
            return true;
        }
        // The payload is validated inline; any failure here falls through to the full
        // request-channel pull below instead of returning.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && r.ItemsJson != null
            && ValidateItemCatalogPayload(r.ItemsJson, r.SortTableJson, r.CategoryConfigJson))
        {
            // 响应体无 Hash 时用 X-Content-Sha256 头
            string? itemSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            // Fields, active hash, tracker flag and loaded kind are all updated before the cache
            // is saved.
            _itemsJson = r.ItemsJson; _sortJson = r.SortTableJson; _categoryJson = r.CategoryConfigJson;
            RecordActiveCatalogHash("item", itemSaveHash);
            SessionTracker.MarkItemsReady(guard.Session);
            MarkCatalogKindLoaded("item");
            if (!string.IsNullOrEmpty(itemSaveHash))
                StaticBlobCache.Save("item", itemSaveHash, new Dictionary<string, string>
                {
                    ["items"] = _itemsJson, ["sort"] = _sortJson ?? "", ["category"] = _categoryJson ?? "",
                });
            return true;
        }
        // PullItemCatalogAsync sends its own cache hash; its degraded path returns false, so only
        // a server-confirmed fallback marks "item" loaded.
        bool okFallback = await PullItemCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("item");
        return okFallback;
    }

    /// <summary>NPC 辅助视图/绑定/内容绑定缓存恢复</summary>
    private static void RestoreNpcAuxiliaryFromCache(StaticBlobCache.Entry? cache)
    {
        // Restores actor views, model bindings and content bindings saved by
        // PullNpcCatalogSmartAsync. A deserialisation failure is logged and the NPC text is still
        // applied by the caller.
        if (cache == null) return;
        try
        {
            var avJson = cache.Blob("actor_views");
            var mbJson = cache.Blob("model_bindings");
            Dictionary<string, MxModel>? actorViews = !string.IsNullOrWhiteSpace(avJson)
                ? JsonSerializer.Deserialize<Dictionary<string, MxModel>>(avJson, CatalogHttpJsonOptions)
                : null;
            List<Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto>? modelBindings = !string.IsNullOrWhiteSpace(mbJson)
                ? JsonSerializer.Deserialize<List<Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto>>(mbJson, CatalogHttpJsonOptions)
                : null;
            // Views are ingested when either part deserialised; the other part is passed as null.
            if (actorViews != null || modelBindings != null)
                BaseModelHd.IngestViews(actorViews, modelBindings, false);
            // content_bindings:NPC 逻辑键 → 完整绑定
            var cbJson = cache.Blob("content_bindings");
            // Content bindings are applied only when the blob is non-blank; "[]" applies an empty
            // list.
            if (!string.IsNullOrWhiteSpace(cbJson))
            {
                var bindings = JsonSerializer.Deserialize<List<Lordemex.SharedLogic.Network.Dto.Content.ContentNpcBindingTargetDto>>(cbJson, CatalogHttpJsonOptions);
                if (bindings != null) Lordemex.Client.ContentPlay.ContentPlayer.ApplyNpcBindings(bindings);
            }
        }
        catch (Exception ex)
        {
            // An exception stops restoration part-way, so views may have been ingested while
            // content bindings were not.
            GameLog.W($"[StaticDataClient] 反序列化本地 NPC 辅助视图缓存失败（将保留基础数据）: {ex.Message}");
        }
    }

    /// <summary>召唤兽辅助视图/技能图标缓存恢复</summary>
    private static void RestorePetAuxiliaryFromCache(StaticBlobCache.Entry? cache)
    {
        // Restores actor views, model bindings and skill icon references saved by
        // PullPetCatalogSmartAsync; a failure is logged and leaves the pet text to the caller.
        if (cache == null) return;
        try
        {
            var avJson = cache.Blob("actor_views");
            var mbJson = cache.Blob("model_bindings");
            Dictionary<string, MxModel>? actorViews = !string.IsNullOrWhiteSpace(avJson)
                ? JsonSerializer.Deserialize<Dictionary<string, MxModel>>(avJson, CatalogHttpJsonOptions)
                : null;
            List<Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto>? modelBindings = !string.IsNullOrWhiteSpace(mbJson)
                ? JsonSerializer.Deserialize<List<Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto>>(mbJson, CatalogHttpJsonOptions)
                : null;
            // Same rule as the NPC restore: either part present triggers ingestion.
            if (actorViews != null || modelBindings != null)
                BaseModelHd.IngestViews(actorViews, modelBindings, false);
            var siJson = cache.Blob("skill_icons");
            if (!string.IsNullOrWhiteSpace(siJson))
            {
                // Skill icon references are deserialised as a dictionary of official asset refs
                // and ingested only when non-null.
                var skillIcons = JsonSerializer.Deserialize<Dictionary<string, MxOfficialRef>>(siJson, CatalogHttpJsonOptions);
                if (skillIcons != null) OfficialSkillIconLoader.IngestRefs(skillIcons);
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[StaticDataClient] 反序列化本地召唤兽辅助视图缓存失败（将保留基础数据）: {ex.Message}");
        }
    }

    private static async Task<bool> PullNpcCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // The Smart NPC path also requires actor_views and content_bindings blobs, because a cache
        // hit must restore them without a reply.
        var cache = StaticBlobCache.Load("npc");
        string? cachedNpcs = cache?.Blob("npcs");
        string? cachedCoord = cache?.Blob("coord");
        // 缺少辅助块的旧缓存不能直接命中,走网络重拉
        bool hasAuxBlobs = cache?.Blob("actor_views") != null && cache.Blob("content_bindings") != null;
        // Validity is the same as in PullNpcCatalogAsync; an invalid entry also clears
        // hasAuxBlobs.
        bool cacheValid = cachedNpcs != null && ValidateNpcCatalogPayload(cachedNpcs, cachedCoord);
        if (cache != null && !cacheValid) { StaticBlobCache.Delete("npc"); cache = null; cachedNpcs = null; cachedCoord = null; hasAuxBlobs = false; }
        // The no-network shortcut needs a valid cache, both auxiliary blobs and a version match.
        if (cacheValid && hasAuxBlobs
            && MatchesServerVersion(versions, "npc", cache?.Hash))
        {
            // Auxiliary data is restored before the NPC text is set, in the same order as the
            // reply paths.
            RestoreNpcAuxiliaryFromCache(cache);
            // The same two steps as ApplyNpcCatalog: set _npcsJson, then initialise
            // NpcCoordLookup.
            _npcsJson = cachedNpcs; NpcCoordLookup.Init(cachedCoord ?? "");
            RecordActiveCatalogHash("npc", cache?.Hash);
            SessionTracker.MarkNpcsReady(guard.Session);
            MarkCatalogKindLoaded("npc");
            GameLog.D($"[StaticDataClient] Tier-1 NPC目录命中本地完整缓存(0B)");
            return true;
        }
        // An entry without auxiliary blobs sends no ETag, so the server has to return the full
        // reply, including views.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<NpcCatalogResponseDto>(
            guard, "npc", cacheValid && hasAuxBlobs ? cache?.Hash : null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A 304 is trusted only when the entry has both auxiliary blobs to restore.
        if (status == HttpCatalogStatus.NotModified && cacheValid && hasAuxBlobs && cachedNpcs != null)
        {
            RestoreNpcAuxiliaryFromCache(cache);
            _npcsJson = cachedNpcs; NpcCoordLookup.Init(cachedCoord ?? "");
            RecordActiveCatalogHash("npc", cache?.Hash);
            SessionTracker.MarkNpcsReady(guard.Session);
            MarkCatalogKindLoaded("npc");
            return true;
        }
        // The reply is validated inline; a rejection falls back to the request-channel pull.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && r.NpcsJson != null
            && ValidateNpcCatalogPayload(r.NpcsJson, r.CoordJson))
        {
            // The body hash is preferred; the X-Content-Sha256 header is the fallback.
            string? npcSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            BaseModelHd.IngestViews(r.ActorViews, r.ModelBindings, false);
            Lordemex.Client.ContentPlay.ContentPlayer.ApplyNpcBindings(r.ContentBindings);
            _npcsJson = r.NpcsJson;
            NpcCoordLookup.Init(r.CoordJson ?? "");
            RecordActiveCatalogHash("npc", npcSaveHash);
            SessionTracker.MarkNpcsReady(guard.Session);
            MarkCatalogKindLoaded("npc");
            // The save includes serialised auxiliary data, with "{}" or "[]" for missing parts, so
            // a later Smart cache hit finds every blob it checks for.
            if (!string.IsNullOrEmpty(npcSaveHash))
                StaticBlobCache.Save("npc", npcSaveHash, new Dictionary<string, string>
                {
                    ["npcs"] = r.NpcsJson ?? "", ["coord"] = r.CoordJson ?? "",
                    ["actor_views"] = r.ActorViews != null ? JsonSerializer.Serialize(r.ActorViews) : "{}",
                    ["model_bindings"] = r.ModelBindings != null ? JsonSerializer.Serialize(r.ModelBindings) : "[]",
                    // NPC 逻辑键 → 完整绑定,供缓存命中路径直接回灌
                    ["content_bindings"] = r.ContentBindings != null ? JsonSerializer.Serialize(r.ContentBindings) : "[]",
                });
            return true;
        }
        // The fallback marks "npc" loaded only when it returns true, which excludes its degraded
        // cache paths.
        bool okFallback = await PullNpcCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("npc");
        return okFallback;
    }

    private static async Task<bool> PullMapSoundCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Uses the same "map_routes" entry and validation as PullMapSoundCatalogAsync.
        var cache = StaticBlobCache.Load("map_routes", "scene_names", "conn");
        string? cachedSceneNames = cache?.Blob("scene_names");
        string? cachedMapPoints = cache?.Blob("map_points");
        string? cachedTeleport = cache?.Blob("teleport");
        string? cachedConn = cache?.Blob("conn");
        bool cacheValid = cachedSceneNames != null && ValidateMapCatalogPayload(cachedSceneNames, cachedMapPoints, cachedTeleport, cachedConn);
        // An invalid entry is deleted and all four cached values forgotten.
        if (cache != null && !cacheValid) { StaticBlobCache.Delete("map_routes"); cache = null; cachedSceneNames = null; cachedMapPoints = null; cachedTeleport = null; cachedConn = null; }
        // When ClientStore has no current manifest map id (0, negative or no store), the full
        // request-channel pull is required, because only its reply names the current map.
        bool needsCurrentManifest = (ClientStore.Instance?.CurrentManifestMapId ?? 0) <= 0;
        // 尚无当前图资源清单时必须走完整请求取得服务端当前图ID
        if (needsCurrentManifest)
        {
            // In that case no cache or HTTP step is tried at all.
            bool fallbackOk = await PullMapSoundCatalogAsync(guard.Session, guard.ConnGen, ct);
            if (fallbackOk) MarkCatalogKindLoaded("map_sound");
            return fallbackOk;
        }
        // A version match applies the cache without network; the manifest already comes from the
        // login response seeded earlier.
        if (cacheValid && MatchesServerVersion(versions, "map_sound", cache?.Hash))
        {
            _sceneNamesJson = cachedSceneNames;
            // Scene BGM text is not kept; every map apply path clears it.
            _sceneBgmJson = null;
            _mapPointsJson = cachedMapPoints;
            _teleportPointsJson = cachedTeleport;
            MapPathfinder.Init(cachedConn ?? "");
            RecordActiveCatalogHash("map_routes", cache?.Hash);
            SessionTracker.MarkSceneNamesReady(guard.Session);
            MarkCatalogKindLoaded("map_sound");
            GameLog.D($"[StaticDataClient] Tier-1 地图目录命中本地缓存+登录首图句柄(0B)");
            return true;
        }
        // The ETag is sent only for a validated cache.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<MapSoundCatalogResponseDto>(
            guard, "map_sound", cacheValid ? cache?.Hash : null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A 304 applies the validated cache exactly as the version-match branch does.
        if (status == HttpCatalogStatus.NotModified && cacheValid && cachedSceneNames != null)
        {
            _sceneNamesJson = cachedSceneNames;
            _sceneBgmJson = null;
            _mapPointsJson = cachedMapPoints;
            _teleportPointsJson = cachedTeleport;
            MapPathfinder.Init(cachedConn ?? "");
            RecordActiveCatalogHash("map_routes", cache?.Hash);
            SessionTracker.MarkSceneNamesReady(guard.Session);
            MarkCatalogKindLoaded("map_sound");
            return true;
        }
        // The HTTP reply is validated inline; a rejection falls back to the request-channel pull.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && r.SceneNamesJson != null
            && ValidateMapCatalogPayload(r.SceneNamesJson, r.MapPointsJson, r.TeleportPointsJson, r.MapConnectionsJson))
        {
            string? mapSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            // Unlike the request-channel path, the manifest is applied only for a positive map id
            // with a manifest present.
            if (r.CurrentMapId > 0 && r.TileManifest != null)
                ClientStore.Instance?.ApplyMapResourceManifest(r.CurrentMapId, r.TileManifest, r.MapBgm, guard.Session);
            _sceneNamesJson = r.SceneNamesJson;
            _sceneBgmJson = null;
            _mapPointsJson = r.MapPointsJson;
            _teleportPointsJson = r.TeleportPointsJson;
            // The connection text initialises MapPathfinder directly, as ApplyMapCatalog does.
            MapPathfinder.Init(r.MapConnectionsJson ?? "");
            RecordActiveCatalogHash("map_routes", mapSaveHash);
            SessionTracker.MarkSceneNamesReady(guard.Session);
            MarkCatalogKindLoaded("map_sound");
            if (!string.IsNullOrEmpty(mapSaveHash))
                StaticBlobCache.Save("map_routes", mapSaveHash, new Dictionary<string, string>
                {
                    ["scene_names"] = r.SceneNamesJson ?? "", ["map_points"] = r.MapPointsJson ?? "",
                    ["teleport"] = r.TeleportPointsJson ?? "", ["conn"] = r.MapConnectionsJson ?? "",
                });
            return true;
        }
        // The fallback's degraded paths return false, so "map_sound" is marked loaded only on
        // server confirmation.
        bool okFallback = await PullMapSoundCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("map_sound");
        return okFallback;
    }

    private static async Task<bool> PullPetCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Validated like PullPetCatalogAsync; a hit also requires the skill_icons and actor_views
        // blobs.
        var cache = StaticBlobCache.Load("pet", "summon", "pets", "codex");
        var cachedSummon = cache?.Blob("summon");
        var cachedPets = cache?.Blob("pets");
        var cachedCodex = cache?.Blob("codex");
        // Both auxiliary blobs must exist; model_bindings is not part of this check.
        bool hasAuxBlobs = cache?.Blob("skill_icons") != null && cache.Blob("actor_views") != null;
        bool cacheValid = cache != null && ValidatePetCatalogPayload(cachedSummon, cachedPets, cachedCodex);
        // An invalid entry is deleted and hasAuxBlobs cleared.
        if (cache != null && !cacheValid) { StaticBlobCache.Delete("pet"); cache = null; cachedSummon = null; cachedPets = null; cachedCodex = null; hasAuxBlobs = false; }
        // The no-network hit needs a valid cache, both auxiliary blobs and a matching "pet"
        // version.
        if (cacheValid && hasAuxBlobs && cache != null && MatchesServerVersion(versions, "pet", cache.Hash))
        {
            // Restores the saved views and icons before the pet text, the same effect as the
            // reply-driven ingestion.
            RestorePetAuxiliaryFromCache(cache);
            _summonModelsJson = cachedSummon; _petsJson = cachedPets;
            PetCodexSource.Init(cachedSummon ?? "", cachedCodex ?? "");
            RecordActiveCatalogHash("pet", cache.Hash);
            MarkCatalogKindLoaded("pet");
            GameLog.D($"[StaticDataClient] Tier-2 召唤兽目录命中本地完整缓存(0B)");
            return true;
        }
        // The ETag is sent only for a complete cache entry.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<PetCatalogResponseDto>(
            guard, "pet", cacheValid && hasAuxBlobs ? cache?.Hash : null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A 304 is trusted only for an entry that can restore its auxiliary blobs.
        if (status == HttpCatalogStatus.NotModified && cacheValid && hasAuxBlobs && cache != null)
        {
            RestorePetAuxiliaryFromCache(cache);
            _summonModelsJson = cachedSummon; _petsJson = cachedPets;
            PetCodexSource.Init(cachedSummon ?? "", cachedCodex ?? "");
            RecordActiveCatalogHash("pet", cache.Hash);
            MarkCatalogKindLoaded("pet");
            return true;
        }
        // Completeness and validation are both required before anything from the reply is applied.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && IsPetCatalogComplete(r)
            && ValidatePetCatalogPayload(r.SummonModelsJson, r.PetsJson, r.PetCodexJson))
        {
            string? petSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            BaseModelHd.IngestViews(r.ActorViews, r.ModelBindings, false);
            OfficialSkillIconLoader.IngestRefs(r.SkillIcons);
            // Tokens replace the current ones only when the set is non-empty, so an empty set
            // leaves previously applied tokens in place.
            if (r.CodexEntryTokens is { Count: > 0 }) PetCodexSource.SetCodexEntryTokens(r.CodexEntryTokens);
            if (r.SkillIconTokens is { Count: > 0 }) OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
            // Same effect as ApplyPetCatalogCaches: the two fields plus PetCodexSource.
            _summonModelsJson = r.SummonModelsJson; _petsJson = r.PetsJson;
            PetCodexSource.Init(r.SummonModelsJson ?? "", r.PetCodexJson ?? "");
            RecordActiveCatalogHash("pet", petSaveHash);
            MarkCatalogKindLoaded("pet");
            // The save includes the auxiliary blobs the cache-hit check above looks for, with "{}"
            // or "[]" for missing parts.
            if (!string.IsNullOrEmpty(petSaveHash))
                StaticBlobCache.Save("pet", petSaveHash, new Dictionary<string, string>
                {
                    ["summon"] = r.SummonModelsJson ?? "", ["pets"] = r.PetsJson ?? "", ["codex"] = r.PetCodexJson ?? "",
                    // 召唤兽辅助视图/技能图标,供缓存命中路径恢复
                    ["actor_views"] = r.ActorViews != null ? JsonSerializer.Serialize(r.ActorViews) : "{}",
                    ["model_bindings"] = r.ModelBindings != null ? JsonSerializer.Serialize(r.ModelBindings) : "[]",
                    ["skill_icons"] = r.SkillIcons != null ? JsonSerializer.Serialize(r.SkillIcons) : "{}",
                });
            return true;
        }
        // Falls back to the request-channel pull without forcing a full reply, so it may still use
        // its hash-checked cache.
        bool okFallback = await PullPetCatalogAsync(false, guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("pet");
        return okFallback;
    }


    private static async Task<bool> PullSkillCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // The skill cache is not validated locally; a version match is enough to apply it.
        var cache = StaticBlobCache.Load("skill");
        if (cache != null && MatchesServerVersion(versions, "skill", cache.Hash))
        {
            // Missing blobs become empty text.
            DORSAREN.Data.SkillEncyclopediaSource.Init(cache.Blob("skills") ?? "", cache.Blob("families") ?? "");
            RecordActiveCatalogHash("skill", cache.Hash);
            MarkCatalogKindLoaded("skill");
            return true;
        }
        // The cache hash is sent as the ETag whenever a cache entry exists.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<SkillCatalogResponseDto>(
            guard, "skill", cache?.Hash, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        if (status == HttpCatalogStatus.NotModified && cache != null)
        {
            DORSAREN.Data.SkillEncyclopediaSource.Init(cache.Blob("skills") ?? "", cache.Blob("families") ?? "");
            RecordActiveCatalogHash("skill", cache.Hash);
            MarkCatalogKindLoaded("skill");
            return true;
        }
        // Empty SkillsJson is accepted as long as it is not null.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success
            && r.SkillsJson != null)
        {
            // 空文本是合法 0 技能成功结果
            string? skillSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            // Tokens are ingested only when the reply carries some.
            if (r.SkillIconTokens is { Count: > 0 }) OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
            DORSAREN.Data.SkillEncyclopediaSource.Init(r.SkillsJson, r.FamiliesJson ?? "");
            RecordActiveCatalogHash("skill", skillSaveHash);
            MarkCatalogKindLoaded("skill");
            if (!string.IsNullOrEmpty(skillSaveHash))
                StaticBlobCache.Save("skill", skillSaveHash, new Dictionary<string, string>
                {
                    ["skills"] = r.SkillsJson ?? "", ["families"] = r.FamiliesJson ?? "",
                });
            return true;
        }
        // Falls back to PullSkillCatalogAsync, which marks "skill" loaded only on server
        // confirmation.
        bool okFallback = await PullSkillCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("skill");
        return okFallback;
    }

    private static async Task<bool> PullJingmaiCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Same flow as skills: unvalidated cache, version match, then an ETag request.
        var cache = StaticBlobCache.Load("jingmai");
        if (cache != null && MatchesServerVersion(versions, "jingmai", cache.Hash))
        {
            // A missing jingmai blob initialises an empty jingmai source.
            DORSAREN.Data.JingmaiEncyclopediaSource.Init(cache.Blob("jingmai") ?? "");
            RecordActiveCatalogHash("jingmai", cache.Hash);
            MarkCatalogKindLoaded("jingmai");
            return true;
        }
        // The ETag is sent whenever a cache entry exists.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<JingmaiCatalogResponseDto>(
            guard, "jingmai", cache?.Hash, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A 304 applies the cached jingmai blob.
        if (status == HttpCatalogStatus.NotModified && cache != null)
        {
            DORSAREN.Data.JingmaiEncyclopediaSource.Init(cache.Blob("jingmai") ?? "");
            RecordActiveCatalogHash("jingmai", cache.Hash);
            MarkCatalogKindLoaded("jingmai");
            return true;
        }
        // Empty JingmaiJson is accepted as long as it is not null.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && r.JingmaiJson != null)
        {
            // 空文本是合法 0 门派成功结果
            string? jingmaiSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            // The jingmai reply may carry skill icon tokens; they are ingested only when
            // non-empty.
            if (r.SkillIconTokens is { Count: > 0 }) OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
            DORSAREN.Data.JingmaiEncyclopediaSource.Init(r.JingmaiJson!);
            RecordActiveCatalogHash("jingmai", jingmaiSaveHash);
            MarkCatalogKindLoaded("jingmai");
            if (!string.IsNullOrEmpty(jingmaiSaveHash))
                StaticBlobCache.Save("jingmai", jingmaiSaveHash, new Dictionary<string, string>
                {
                    ["jingmai"] = r.JingmaiJson ?? "",
                });
            return true;
        }
        // Falls back to the request-channel pull and marks the kind loaded only on true.
        bool okFallback = await PullJingmaiCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("jingmai");
        return okFallback;
    }

    private static async Task<bool> PullStatusVisualCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Uses the same "status_meta" entry as PullStatusVisualCatalogAsync.
        var cache = StaticBlobCache.Load("status_meta", "def_meta", "status_encyclopedia");
        var cachedEncy = cache?.Blob("status_encyclopedia");
        // A version-matched cache still needs a non-empty encyclopedia blob before it counts as a
        // hit.
        if (cache != null && !string.IsNullOrEmpty(cachedEncy)
            && MatchesServerVersion(versions, "status_visual", cache.Hash))
        {
            // Definitions and encyclopedia are initialised directly, the same effect as
            // ApplyStatusCatalog.
            Lordemex.Client.Battle.Data.ClientStatusCatalog.Init(cache.Blob("def_meta") ?? "");
            DORSAREN.Data.StatusEncyclopediaSource.Init(cachedEncy);
            RecordActiveCatalogHash("status_meta", cache.Hash);
            MarkCatalogKindLoaded("status_visual");
            return true;
        }
        // The ETag is sent only when the cache has encyclopedia text, mirroring the ClientHash
        // rule of the request-channel path.
        var (status, r, hash) = await TryFetchCatalogHttpAsync<StatusVisualCatalogResponseDto>(
            guard, "status_visual", !string.IsNullOrEmpty(cachedEncy) ? cache?.Hash : null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // A 304 applies the cached definitions and encyclopedia.
        if (status == HttpCatalogStatus.NotModified && cache != null && !string.IsNullOrEmpty(cachedEncy))
        {
            Lordemex.Client.Battle.Data.ClientStatusCatalog.Init(cache.Blob("def_meta") ?? "");
            DORSAREN.Data.StatusEncyclopediaSource.Init(cachedEncy);
            RecordActiveCatalogHash("status_meta", cache.Hash);
            MarkCatalogKindLoaded("status_visual");
            return true;
        }
        // Only the definitions text is required; a null encyclopedia becomes empty text.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && r.StatusDefMetaJson != null)
        {
            // Preview tokens are replaced only when the reply carries some.
            if (r.StatusPreviewTokens is { Count: > 0 }) DORSAREN.Data.StatusEncyclopediaSource.SetPreviewTokens(r.StatusPreviewTokens);
            string? statusSaveHash = !string.IsNullOrEmpty(r.Hash) ? r.Hash : hash;
            Lordemex.Client.Battle.Data.ClientStatusCatalog.Init(r.StatusDefMetaJson);
            DORSAREN.Data.StatusEncyclopediaSource.Init(r.StatusEncyclopediaJson ?? "");
            RecordActiveCatalogHash("status_meta", statusSaveHash);
            MarkCatalogKindLoaded("status_visual");
            if (!string.IsNullOrEmpty(statusSaveHash))
                StaticBlobCache.Save("status_meta", statusSaveHash, new Dictionary<string, string>
                {
                    ["def_meta"] = r.StatusDefMetaJson ?? "",
                    ["status_encyclopedia"] = r.StatusEncyclopediaJson ?? "",
                });
            return true;
        }
        // Falls back to PullStatusVisualCatalogAsync, whose degraded paths return false.
        bool okFallback = await PullStatusVisualCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("status_visual");
        return okFallback;
    }

    private static async Task<bool> PullEquipConfigSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // No cache and no ETag are used for equipment config, so each call downloads all five
        // tables.
        var (status, r, _) = await TryFetchCatalogHttpAsync<EquipConfigResponseDto>(
            guard, "equip_config", null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        // All five tables must validate before the fields change; otherwise the request-channel
        // pull is tried.
        if (status == HttpCatalogStatus.Ok && r != null && r.Success
            && TryValidateEquipConfigPayload(r.ForgeJson, r.LingJson, r.YupoJson, r.StoneJson, r.WeaponStyleJson))
        {
            // Only fields change; consumers are updated by a later ApplyAllToGameData.
            _forgeJson = r.ForgeJson; _lingJson = r.LingJson; _yupoJson = r.YupoJson;
            _stoneJson = r.StoneJson; _weaponJson = r.WeaponStyleJson;
            MarkCatalogKindLoaded("equip_config");
            return true;
        }
        // The fallback is the plain request-channel pull, which keeps no cache.
        bool okFallback = await PullEquipConfigAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("equip_config");
        return okFallback;
    }

    private static async Task<bool> PullBattleUnitCatalogSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Battle units are downloaded in full each time, with no ETag.
        var (status, r, _) = await TryFetchCatalogHttpAsync<BattleUnitCatalogResponseDto>(
            guard, "battle_unit", null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        if (status == HttpCatalogStatus.Ok && r != null && r.Success)
        {
            // 四份全部预解析成功才一次性应用,否则回退 WS 请求
            bool regOk = DORSAREN.Client.Battle.BattleUnitConfigRegistry.TryParse(
                r.AttackDistanceJson ?? "", r.AttackFrameJson ?? "", r.WeaponAliasJson ?? "", out var battleRegistry);
            bool tauntOk = CaptureTaunt.TryParse(r.CaptureTauntsJson ?? "", out var tauntRegistry);
            bool fighttxzOk = Lordemex.Client.Battle.Visual.FighttxzTable.TryParse(
                r.FighttxzJson ?? "", out var fighttxzRegistry);
            bool offsetOk = Lordemex.Client.Battle.Visual.EffectOffsetTable.TryParse(
                r.EffectOffsetsJson ?? "", out var effectRegistry);
            // Any failed or null registry skips all four applies and falls back to the request
            // channel.
            if (regOk && battleRegistry != null && tauntOk && tauntRegistry != null
                && fighttxzOk && fighttxzRegistry != null && offsetOk && effectRegistry != null)
            {
                // The four registries are applied back to back only after every parse succeeded.
                DORSAREN.Client.Battle.BattleUnitConfigRegistry.ApplyParsed(battleRegistry);
                CaptureTaunt.ApplyParsed(tauntRegistry);
                Lordemex.Client.Battle.Visual.FighttxzTable.ApplyParsed(fighttxzRegistry);
                Lordemex.Client.Battle.Visual.EffectOffsetTable.ApplyParsed(effectRegistry);
                MarkCatalogKindLoaded("battle_unit");
                return true;
            }
        }
        // The fallback repeats the same all-or-nothing parse on the request-channel reply.
        bool okFallback = await PullBattleUnitCatalogAsync(guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("battle_unit");
        return okFallback;
    }

    private static async Task<bool> PullEncyclopediaConfigSmartAsync(
        PullGuard guard, IReadOnlyDictionary<string, string>? versions, CancellationToken ct)
    {
        // Encyclopedia config is downloaded without an ETag.
        var (status, r, _) = await TryFetchCatalogHttpAsync<EncyclopediaConfigResponseDto>(
            guard, "encyclopedia_config", null, ct);
        if (ct.IsCancellationRequested || !IsPullGuardCurrent(guard)) return false;
        if (status == HttpCatalogStatus.Ok && r != null && r.Success && !string.IsNullOrWhiteSpace(r.TabsJson))
        {
            var tabsJson = r.TabsJson!;
            var itemTagsJson = r.ItemTagsJson;
            // Tabs must parse; item tags are either blank or must validate.
            if (EncyclopediaData.TryParseTabsConfig(tabsJson, out _, out _)
                && (string.IsNullOrWhiteSpace(itemTagsJson) || ItemEncyclopediaSource.TryValidate(itemTagsJson)))
            {
                // The text is stored immediately, while consumer initialisation is deferred to the
                // main thread.
                lock (_encyLock) { _encyTabsJson = tabsJson; _itemTagsJson = itemTagsJson; }
                InvokeOnMainThread(() =>
                {
                    // The deferred work rechecks the guard when it runs and does nothing for a
                    // stale scope or while GameData is absent.
                    if (!IsPullGuardCurrent(guard)) return;
                    if (GameData.Instance != null)
                    {
                        EncyclopediaData.InitTabs(tabsJson);
                        if (!string.IsNullOrWhiteSpace(itemTagsJson))
                            ItemEncyclopediaSource.TryInit(itemTagsJson);
                        EncyclopediaData.ClearGroupCache();
                    }
                });
                // The tracker and loaded kind are marked before the deferred InitTabs has run.
                SessionTracker.MarkEncyReady(guard.Session);
                MarkCatalogKindLoaded("encyclopedia_config");
                return true;
            }
        }
        // The fallback is the non-forced ensure call, which may take the no-network replay path
        // when the tracker already reports this session ready.
        bool okFallback = await EnsureEncyclopediaConfigLoadedAsync(false, guard.Session, guard.ConnGen, ct);
        if (okFallback) MarkCatalogKindLoaded("encyclopedia_config");
        return okFallback;
    }

    /// <summary>
    /// Queues the action with Godot's CallDeferred so that it runs on the main thread; if wrapping
    /// or queuing throws, the action runs immediately on the calling thread.
    /// </summary>
    private static void InvokeOnMainThread(Action action)
    {
        try { Godot.Callable.From(action).CallDeferred(); }
        catch { action(); }
    }

    // ---- 各目录应用到内存字段/消费端的公共步骤 ----

    internal static void ApplyPetCatalogCaches(string? summon, string? pets, string? codex)
    {
        // Sets the two pet fields and initialises PetCodexSource from the summon and codex text,
        // with null as empty text.
        _summonModelsJson = summon;
        _petsJson = pets;
        PetCodexSource.Init(summon ?? "", codex ?? "");
    }

    /// <summary>
    /// Pushes views, bindings, icon references and both token sets from a reply, passing the values
    /// exactly as received, null included.
    /// </summary>
    internal static void IngestPetCatalogAuxiliary(PetCatalogResponseDto r)
    {
        BaseModelHd.IngestViews(r.ActorViews, r.ModelBindings, false);
        OfficialSkillIconLoader.IngestRefs(r.SkillIcons);
        PetCodexSource.SetCodexEntryTokens(r.CodexEntryTokens);
        OfficialSkillIconLoader.IngestTokens(r.SkillIconTokens);
    }

    /// <summary>
    /// A null input initialises the skill source with empty text.
    /// </summary>
    internal static void ApplySkillCatalog(string? skills, string? families)
    {
        DORSAREN.Data.SkillEncyclopediaSource.Init(skills ?? "", families ?? "");
    }

    /// <summary>
    /// A null input initialises the jingmai source with empty text.
    /// </summary>
    internal static void ApplyJingmaiCatalog(string? json)
    {
        DORSAREN.Data.JingmaiEncyclopediaSource.Init(json ?? "");
    }

    /// <summary>
    /// The NPC text is only stored here, for GameData later, while coordinates go straight to
    /// NpcCoordLookup.
    /// </summary>
    internal static void ApplyNpcCatalog(string? npcs, string? coord)
    {
        _npcsJson = npcs;
        NpcCoordLookup.Init(coord ?? "");
    }

    /// <summary>
    /// Definitions and encyclopedia are pushed straight to their consumers; no field in this class
    /// holds them.
    /// </summary>
    internal static void ApplyStatusCatalog(string? metaJson, string? encyJson)
    {
        Lordemex.Client.Battle.Data.ClientStatusCatalog.Init(metaJson ?? "");
        DORSAREN.Data.StatusEncyclopediaSource.Init(encyJson ?? "");
    }

    /// <summary>
    /// Stores the three map texts, clears scene BGM and initialises MapPathfinder from the
    /// connection text.
    /// </summary>
    internal static void ApplyMapCatalog(string? sceneNames, string? mapPoints, string? teleport, string? conn)
    {
        _sceneNamesJson = sceneNames;
        _sceneBgmJson = null;
        _mapPointsJson = mapPoints;
        _teleportPointsJson = teleport;
        MapPathfinder.Init(conn ?? "");
    }

    /// <summary>
    /// Body of /api/catalog/versions; only Success and Versions are read by
    /// FetchCatalogVersionsHttpAsync.
    /// </summary>
    private sealed class CatalogVersionsHttpPayload
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        [JsonPropertyName("overall_hash")]
        public string? OverallHash { get; set; }
        [JsonPropertyName("versions")]
        public Dictionary<string, string>? Versions { get; set; }
    }

    /// <summary>
    /// Body of /api/catalog/tokens; only Success and the three token dictionaries are read by
    /// ForceRefreshTokensAsync.
    /// </summary>
    private sealed class CatalogTokensHttpPayload
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
        [JsonPropertyName("account_id")]
        public long AccountId { get; set; }
        [JsonPropertyName("issued_at_unix")]
        public long IssuedAtUnix { get; set; }
        [JsonPropertyName("codex_entry_tokens")]
        public Dictionary<string, string>? CodexEntryTokens { get; set; }
        [JsonPropertyName("skill_icon_tokens")]
        public Dictionary<string, string>? SkillIconTokens { get; set; }
        [JsonPropertyName("status_preview_tokens")]
        public Dictionary<string, string>? StatusPreviewTokens { get; set; }
    }
}
