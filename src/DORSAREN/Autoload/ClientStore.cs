using Godot;
using System;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace DORSAREN.Autoload
{
    public partial class ClientStore : Node
    {
        /// <summary>
        /// The parameterless signals tell open panels to reread the matching property.
        /// MapResourceManifestChanged is the only one that carries data: the id of the map whose
        /// manifest was just applied.
        /// </summary>
        [Signal] public delegate void CharactersChangedEventHandler();
        [Signal] public delegate void PartyOrderChangedEventHandler();
        [Signal] public delegate void PartyMembershipChangedEventHandler();
        [Signal] public delegate void WalletChangedEventHandler();
        [Signal] public delegate void InventoryChangedEventHandler();
        [Signal] public delegate void StorageChangedEventHandler();
        [Signal] public delegate void PetStorageChangedEventHandler();
        [Signal] public delegate void ReincarnationVaultChangedEventHandler();
        [Signal] public delegate void OverworldStatusChangedEventHandler();
        [Signal] public delegate void PartyFormationChangedEventHandler();
        [Signal] public delegate void FeaturePermissionsChangedEventHandler();
        [Signal] public delegate void QuestsChangedEventHandler();
        [Signal] public delegate void ContentMinimapChangedEventHandler();
        [Signal] public delegate void EquipmentRacksChangedEventHandler();
        [Signal] public delegate void MapResourceManifestChangedEventHandler(int mapId);

        /// <summary>
        /// One overworld status entry as received from overworld_status_push. The server's
        /// remaining seconds are stored together with the local tick time of arrival, so elapsed
        /// time can be measured against the moment the packet came in rather than the moment it was
        /// applied.
        /// </summary>
        public sealed class ActiveOverworldStatus
        {
            public int StatusId;
            public int RemainingSecAtReceipt;
            /// <summary>
            /// The Time.GetTicksMsec value taken in the push handler before buffering, so a push
            /// held during login still carries its true arrival time.
            /// </summary>
            public ulong ReceiptMsec;
            public int Stacks;
        }

        /// <summary>
        /// Set in _EnterTree and cleared in _ExitTree only while it still points at this node. It
        /// stays null until the node has entered the tree.
        /// </summary>
        public static ClientStore? Instance { get; private set; }

        public EquipmentRackStateDto EquipmentRacks { get; private set; } = new EquipmentRackStateDto();

        /// <summary>
        /// Replaces the whole rack state with the caller's object and notifies listeners. No
        /// session or generation check is made here.
        /// </summary>
        public void ApplyEquipmentRacks(EquipmentRackStateDto state)
        {
            EquipmentRacks = state;
            EmitSignal(SignalName.EquipmentRacksChanged);
        }

        /// <summary>
        /// Map id of the most recently applied manifest. 0 means none, and every path that clears
        /// the manifest caches resets it to 0. Writes happen only under _mapManifestLock.
        /// </summary>
        public int CurrentManifestMapId { get; private set; } = 0;

        /// <summary>
        /// Guards CurrentManifestMapId writes, both manifest dictionaries and
        /// _mapManifestOwnerSnap. The other store fields are not protected by it.
        /// </summary>
        private readonly object _mapManifestLock = new();
        // 地图清单所属会话快照：仅当登录 token/用户/origin 与跳换地图请求时捕获的完整快照相同才允许复用
        private DORSAREN.Network.SessionGenSnapshot _mapManifestOwnerSnap = default;
        /// <summary>
        /// Runtime session snapshot recorded when login state was committed; default means nothing
        /// is committed. IsCommittedSessionCurrent and rollback compare it field by field, and its
        /// ExternalConnectionGen decides which disconnect may clear the store.
        /// </summary>
        private DORSAREN.Network.SessionGenSnapshot _committedSessionSnapshot = default;
        /// <summary>
        /// Keyed by map id, so manifests for several maps can be held at once. A lookup does not
        /// require the map to be the current one.
        /// </summary>
        private readonly Dictionary<int, MapTileManifestDto> _mapTileManifests = new();
        private readonly Dictionary<int, MapBgmHandleDto> _mapBgms = new();

        /// <summary>
        /// [ADR-019 终末污染分割] 地图清单会话所有权判定（基于完整 SessionGenSnapshot）：
        /// • _mapManifestOwnerSnap.HasToken==false（无所有权快照）→ 新所有者无条件采纳旧缓存；
        /// • 否则仅当登录 token / user_id 与服务器 origin 全部字段相同（跨同用户重连）才复用旧缓存；
        /// • 任一字段变化（换登录用户/换账号/换服务器）→ 视为会话切换，清空旧缓存阻断残影传给新账号。
        /// </summary>
        private static bool IsSameMapManifestIdentity(DORSAREN.Network.SessionGenSnapshot a,
            DORSAREN.Network.SessionGenSnapshot b)
        {
            // Compares account id, session token (null treated as empty) and normalized server
            // origin. HasToken and Generation are not compared, so two snapshots of the same login
            // taken at different generations count as the same identity.
            if (a.AccountId != b.AccountId) return false;
            if (!string.Equals(a.SessionToken ?? string.Empty, b.SessionToken ?? string.Empty,
                StringComparison.Ordinal)) return false;
            // Both URLs are normalized before comparison, and a null result becomes empty, so two
            // snapshots whose URLs both fail to normalize compare as the same origin.
            var originA = DORSAREN.Network.ServerOriginNormalizer.FromHttpUrl(a.HttpBaseUrl) ?? string.Empty;
            var originB = DORSAREN.Network.ServerOriginNormalizer.FromHttpUrl(b.HttpBaseUrl) ?? string.Empty;
            return string.Equals(originA, originB, StringComparison.Ordinal);
        }

        /// <summary>
        /// Expects the caller to have already decided that the snapshot is current. This method
        /// only resolves cache ownership and stores the entries.
        /// </summary>
        private void ApplyMapResourceManifestLocked(int mapId, MapTileManifestDto? tileManifest,
            MapBgmHandleDto? mapBgm, DORSAREN.Network.SessionGenSnapshot ownerSnap)
        {
            lock (_mapManifestLock)
            {
                // [ADR-019] 会话切换判定基于完整快照（token + accountId + origin 任一变化即视为换会话）
                // 旧所有者带 token 且新所有者身份（账号/token/服务器）不同 → 清空旧缓存，阻断终末污染
                // 新所有者无 token（旧缓存保留采纳）或身份相同（同会话）→ 不触发清空
                if (_mapManifestOwnerSnap.HasToken && ownerSnap.HasToken &&
                    !IsSameMapManifestIdentity(_mapManifestOwnerSnap, ownerSnap))
                {
                    // Example: the owner was account 10 with token t1 and the new snapshot is
                    // account 11 with token t2. Both carry tokens and their identities differ, so
                    // every cached map is dropped before the new entry is stored. If the old owner
                    // had no token, the caches are kept and adopted.
                    CurrentManifestMapId = 0;
                    _mapTileManifests.Clear();
                    _mapBgms.Clear();
                }
                // 拥有所有权权杖：切新会话即接管，残留旧缓存在此刻被覆盖消灭
                _mapManifestOwnerSnap = ownerSnap;

                // The current id moves even when both manifests are null. A null manifest leaves
                // any earlier entry for the same map in place; it does not remove it.
                CurrentManifestMapId = mapId;
                if (tileManifest != null) _mapTileManifests[mapId] = tileManifest;
                if (mapBgm != null) _mapBgms[mapId] = mapBgm;
            }
        }

        /// <summary>
        /// ADR-021 网络生命周期：断开/踢下线时按指定快照清地图清单，防会话残留串到下个账号。
        /// ADR-023：必须捕获握手/请求发起时的精确快照执行 —— 旧断开回调的主动断开气泡
        /// (CoreWsDisconnectedTs) 同帧先于生命周期 signal 抢清 TrackedUserId（帧序竞速），
        /// IsSameMapManifestIdentity 拿"当前主账号"会错配判否、跳过清理造成地图残留。快照比对防旧账号登录成功覆盖。
        /// 分类：无所有权快照（手工加载路径）→ clear；快照 Generation 等于 expected.Gen → clear
        /// （gen 相等即"捕获快照时 store 仍持有该世代的不变量"）；HasToken 且完整身份字段与 expected 完全相同（跨同身份重连）→ clear。
        /// </summary>
        public void ClearMapResourceManifestsIfOwnedByOrUncommitted(DORSAREN.Network.SessionGenSnapshot expected)
        {
            // Worked cases. A default owner (no token, generation 0, account 0) is cleared. Owner
            // generation 5 with expected generation 5 is cleared. Owner generation 5 with a token,
            // expected generation 6 but the same account, token and origin, is cleared by
            // identity. Owner account 10 with expected account 11 is left alone.
            lock (_mapManifestLock)
            {
                // The unowned case requires all three owner fields to be at their defaults. An
                // owner with a positive generation but no token falls through to the generation
                // test.
                var unownedCase = !_mapManifestOwnerSnap.HasToken &&
                                  _mapManifestOwnerSnap.Generation <= 0L &&
                                  _mapManifestOwnerSnap.AccountId <= 0L;
                // A generation of 0 never matches here, so two default snapshots cannot clear
                // through this branch.
                var sameGenCase = _mapManifestOwnerSnap.Generation > 0L &&
                                  _mapManifestOwnerSnap.Generation == expected.Generation;
                var sameIdentityCase = _mapManifestOwnerSnap.HasToken &&
                                       IsSameMapManifestIdentity(_mapManifestOwnerSnap, expected);
                // When none of the three cases holds, the caches belong to a different session and
                // the method returns without changing anything.
                if (!unownedCase && !sameGenCase && !sameIdentityCase) return;
                CurrentManifestMapId = 0;
                _mapTileManifests.Clear();
                _mapBgms.Clear();
                // Resetting the owner to default means the next apply adopts the empty caches
                // without any identity comparison.
                _mapManifestOwnerSnap = default;
            }
        }

        public void ApplyMapResourceManifest(
        int mapId,
        MapTileManifestDto? tileManifest,
        MapBgmHandleDto? mapBgm,
        DORSAREN.Network.SessionGenSnapshot? expectedSession = null)
        {
            // Non-positive ids are ignored, which keeps 0 free as the "no current map" value.
            if (mapId <= 0)
                return;

            // Without an expected snapshot the runtime's current one is used, so the manifest is
            // attributed to whoever is bound right now.
            var snapshot = expectedSession ?? DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            // A caller-supplied snapshot that is no longer current means the data came from an
            // older session. It is dropped without touching the caches and without emitting a
            // signal.
            if (expectedSession is not null
                && !DORSAREN.Net.RuntimeDataStore.IsCurrentSession(expectedSession.Value))
            {
                return;
            }

            // Snapshots that carry a token are applied inside ExecuteIfCurrentSession, and its
            // result decides whether the apply counts as done. Tokenless snapshots, such as those
            // taken before login, are applied directly and always count as applied.
            var applied = snapshot.HasToken
                ? DORSAREN.Net.RuntimeDataStore.ExecuteIfCurrentSession(snapshot, () =>
                    ApplyMapResourceManifestLocked(mapId, tileManifest, mapBgm, snapshot))
                : BeginAndApply();

            // Local helper for the tokenless path only. There is no session to compare, so it
            // applies and reports success.
            bool BeginAndApply()
            {
                ApplyMapResourceManifestLocked(mapId, tileManifest, mapBgm, snapshot);
                return true;
            }
            if (!applied)
            {
                return;
            }

            // These side effects run after the lock has been released and only when the apply
            // happened. The tile manifest's scene NPC views and bindings are ingested first, then
            // music is notified if a BGM handle came with the manifest, and finally the signal
            // fires.
            if (tileManifest != null)
            {
                IngestSceneNpcVisuals(tileManifest.SceneNpcViews, tileManifest.SceneModelBindings);
            }

            if (mapBgm != null)
            {
                MusicManager.Instance?.NotifyServerMapBgmUpdated(mapId);
            }

            EmitSignal(SignalName.MapResourceManifestChanged, mapId);
        }

        /// <summary>
        /// Registers scene NPC model views with BaseModelHd under a set of alias keys, so that code
        /// looking a model up by any of these spellings finds the same view.
        /// </summary>
        public static void IngestSceneNpcVisuals(
            IEnumerable<ModelEntityViewDto>? views,
            IEnumerable<ModelBindingDto>? bindings)
        {
            // Bindings are handed to BaseModelHd even when there are no views. Only the alias
            // registration below needs views.
            if (views == null && bindings == null) return;
            BaseModelHd.Ingest(bindings, views);
            if (views == null) return;

            // Example: the entity key npc:scene:12:Guard_普通 gives the model name Guard_普通. It is
            // registered as Guard_普通, npc:Guard_普通, Guard, npc:Guard, 官服NPC_Guard_普通 and
            // npc:官服NPC_Guard_普通.
            foreach (var v in views)
            {
                if (v == null || string.IsNullOrWhiteSpace(v.EntityKey)) continue;
                // Every view with a non-blank key goes to OfficialAvatarLoader. Only keys of the
                // npc:scene: form continue on to alias registration.
                OfficialAvatarLoader.IngestModelView(v);
                if (!TryExtractSceneNpcModelName(v.EntityKey, out var modelName)) continue;

                BaseModelHd.RegisterEntityAlias(modelName, v);
                BaseModelHd.RegisterEntityAlias($"npc:{modelName}", v);

                // [..^3] drops exactly the three characters of _普通. A name without that suffix is
                // left as it is, and the extra aliases are skipped.
                var withoutSuffix = modelName.EndsWith("_普通", StringComparison.Ordinal)
                    ? modelName[..^3]
                    : modelName;
                if (!string.Equals(withoutSuffix, modelName, StringComparison.Ordinal))
                {
                    BaseModelHd.RegisterEntityAlias(withoutSuffix, v);
                    BaseModelHd.RegisterEntityAlias($"npc:{withoutSuffix}", v);
                }

                // The 官服NPC_ prefix is toggled: a prefixed name also gets its bare form, and a
                // bare name also gets its prefixed form.
                if (modelName.StartsWith("官服NPC_", StringComparison.Ordinal))
                {
                    // [6..] removes the six-character 官服NPC_ prefix. A name that is only the
                    // prefix leaves an empty base name, which is skipped.
                    var baseName = modelName[6..];
                    if (!string.IsNullOrEmpty(baseName))
                    {
                        BaseModelHd.RegisterEntityAlias(baseName, v);
                        BaseModelHd.RegisterEntityAlias($"npc:{baseName}", v);
                    }
                }
                else
                {
                    BaseModelHd.RegisterEntityAlias($"官服NPC_{modelName}", v);
                    BaseModelHd.RegisterEntityAlias($"npc:官服NPC_{modelName}", v);
                }
            }
        }

        /// <summary>
        /// Expects keys of the form npc:scene:&lt;segment&gt;:&lt;name&gt;, with the prefix matched
        /// case-insensitively. The first colon after the prefix ends the segment, and everything
        /// after it, colons included, is the name.
        /// </summary>
        private static bool TryExtractSceneNpcModelName(string entityKey, out string modelName)
        {
            modelName = string.Empty;
            const string prefix = "npc:scene:";
            if (!entityKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // npc:scene:12 has no second colon, and npc:scene:12: has nothing after it; both
            // return false.
            var split = entityKey.IndexOf(':', prefix.Length);
            if (split < 0 || split + 1 >= entityKey.Length)
                return false;

            modelName = entityKey[(split + 1)..];
            return !string.IsNullOrWhiteSpace(modelName);
        }

        public MapTileManifestDto? GetMapTileManifest(int mapId)
        {
            // Returns the cached manifest for any map still held, not only the current one. It
            // returns null for non-positive ids and for unknown maps.
            if (mapId <= 0) return null;
            lock (_mapManifestLock)
            {
                return _mapTileManifests.TryGetValue(mapId, out var m) ? m : null;
            }
        }

        public MapBgmHandleDto? GetMapBgm(int mapId)
        {
            if (mapId <= 0) return null;
            lock (_mapManifestLock)
            {
                return _mapBgms.TryGetValue(mapId, out var m) ? m : null;
            }
        }

        // 游戏中物理重连：map_enter_ack 可能缺地图清单。跨图加载边界显式传入发起请求时的
        // 快照/连接代际并二次校验，防异步返回后将旧地图 TileMap 串到 overworld_busy 场景。
        public async Task<bool> EnsureCurrentMapManifestAsync(
            DORSAREN.Network.SessionGenSnapshot? expectedSession = null,
            long? expectedConnGen = null,
            System.Threading.CancellationToken ct = default,
            Func<bool>? isStillValid = null)
        {
            // Validity is checked both before the request and again after the await, because the
            // connection, the session or the caller's own state can change while the request is
            // waiting.
            if (ct.IsCancellationRequested || isStillValid?.Invoke() == false)
                return false;

            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen)
                return false;

            // An unspecified snapshot or generation is captured now. A generation of 0, or one
            // that already differs from the live connection, aborts before sending anything.
            var sessionSnap = expectedSession ?? DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            var connGen = expectedConnGen ?? net.ClientConnectionGen;
            if (connGen <= 0 || net.ClientConnectionGen != connGen)
                return false;
            // Tokenless snapshots skip the session check, which matches the tokenless path in
            // ApplyMapResourceManifest.
            if (sessionSnap.HasToken && !DORSAREN.Net.RuntimeDataStore.IsCurrentSession(sessionSnap))
                return false;

            // Requests only the current map's catalog with a 5000 ms timeout, passing connGen
            // along with the cancellation token.
            var resp = await net
                .SendRequestAsync<MapSoundCatalogRequestDto, MapSoundCatalogResponseDto>(
                    "map_sound_catalog_request",
                    new MapSoundCatalogRequestDto { CurrentMapOnly = true },
                    5000,
                    ct,
                    connGen);

            // IsInstanceValid covers this node having been freed during the await. Any mismatch
            // returns false, and nothing is applied.
            if (ct.IsCancellationRequested
                || !GodotObject.IsInstanceValid(this)
                || !net.IsOpen
                || net.ClientConnectionGen != connGen
                || isStillValid?.Invoke() == false
                || (sessionSnap.HasToken
                    && !DORSAREN.Net.RuntimeDataStore.IsCurrentSession(sessionSnap)))
            {
                return false;
            }

            // A missing reply, a failed reply or a reply without a positive map id all count as
            // failure.
            if (resp == null || !resp.Success || resp.CurrentMapId <= 0)
                return false;

            // The snapshot is passed as expectedSession, so ApplyMapResourceManifest repeats the
            // currency check. The return value reports only whether a tile manifest came back; a
            // BGM handle is stored even when it did not.
            ApplyMapResourceManifest(resp.CurrentMapId, resp.TileManifest, resp.MapBgm, sessionSnap);
            return resp.TileManifest != null;
        }

        /// <summary>
        /// Raises QuestsChanged for listeners. This store holds no quest data of its own.
        /// </summary>
        public void NotifyQuestsChanged()
        {
            EmitSignal(SignalName.QuestsChanged);
        }

        public void NotifyContentMinimapChanged()
        {
            EmitSignal(SignalName.ContentMinimapChanged);
        }
        // ADR-023：当前登录会话凭证 + 服务器标识
        // 服务器 Origin 由 ServerOriginNormalizer 规范化，在 Set/Clear 时写入，作为会话的服务器作用域标识。
        public string? SessionOrigin { get; private set; }
        /// <summary>
        /// Token, account id and origin are written together by ApplyLoginStateInternal and set to
        /// null together by every clearing path. IsLoggedIn needs both the token and the account.
        /// </summary>
        public string? SessionToken { get; private set; }
        public long? AccountId { get; private set; }
        // ADR-016：当前登录账号的 is_admin（登录提交时写入）
        public bool IsAdmin { get; private set; } = false;
        // 组队队型名称，默认「普通」
        public string PartyFormation { get; private set; } = "普通";
        /// <summary>
        /// The level of PartyFormation looked up in LearnedFormations, or 0 when it has not been
        /// learned.
        /// </summary>
        public int PartyFormationLevel { get; private set; } = 0;
        /// <summary>
        /// Every reset and every update rebuilds this dictionary with a 普通 entry, so that key is
        /// always present.
        /// </summary>
        public IReadOnlyDictionary<string, int> LearnedFormations { get; private set; } = new Dictionary<string, int> { ["普通"] = 0 };
        /// <summary>
        /// The default comes from ToEffectiveDictionary with no input. ApplyFeaturePermissions and
        /// the clearing paths normalize through the same helper.
        /// </summary>
        public IReadOnlyDictionary<string, bool> FeaturePermissions { get; private set; } = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
        public string HudSkin { get; private set; } = "现有";
        public bool FollowTeammates { get; private set; } = true;

        /// <summary>
        /// Publicly settable. Example for ActivePartyCount: with no layout and three characters it
        /// is min(5, 3) = 3; with ActiveMemberCount 4 and six characters it is 4.
        /// </summary>
        public PartyLayoutDto? PartyLayout { get; set; }

        // 出战人数：队伍布局 ActiveMemberCount（缺省 5），不超过角色数
        public int ActivePartyCount => Math.Min(PartyLayout?.ActiveMemberCount ?? 5, Characters.Count);

        public WalletDto? Wallet { get; private set; }

        // [ADR-034] 异界宠仓状态
        public PetStorageStateDto? PetStorage { get; private set; }

        // [ADR-034] 轮回仓库状态
        public ReincarnationVaultStateDto? ReincarnationVault { get; private set; }

        /// <summary>
        /// List order is party order. The first ActivePartyCount entries are the participating
        /// members, which ReorderByIds relies on when choosing its signal.
        /// </summary>
        public List<CharacterDto> Characters { get; private set; } = new List<CharacterDto>();
        /// <summary>
        /// ApplyInventory and ApplyStorage replace these lists wholesale, and Clear assigns fresh
        /// ones, so a held reference can go stale.
        /// </summary>
        public List<InventorySlotDto> Inventory { get; private set; } = new List<InventorySlotDto>();
        public List<StorageSlotDto> Storage { get; private set; } = new List<StorageSlotDto>();
        /// <summary>
        /// A get-only list that is cleared and refilled in place, so a reader holding the reference
        /// always sees the latest statuses.
        /// </summary>
        public List<ActiveOverworldStatus> OverworldStatuses { get; } = new List<ActiveOverworldStatus>();

        /// <summary>
        /// Holds push actions that arrive while a login on a given connection generation is
        /// pending. It is filled by DispatchOrBufferLoginPush, drained by
        /// ReplayAndEndLoginPushBuffering, and discarded by the clearing paths.
        /// </summary>
        private readonly DORSAREN.Network.LoginSyncPushBuffer _loginPushBuffer = new DORSAREN.Network.LoginSyncPushBuffer();

        /// <summary>
        /// Once started for a generation, pushes on that generation are held instead of being
        /// applied over state that the login snapshot is about to replace.
        /// </summary>
        public void BeginLoginPushBuffering(long connGen)
        {
            _loginPushBuffer.Begin(connGen);
        }

        public void DiscardLoginPushBuffer(long? onlyConnGen = null)
        {
            _loginPushBuffer.Discard(onlyConnGen);
        }

        /// <summary>
        /// True only when both snapshots carry a token, the committed snapshot equals the expected
        /// one in every field, and the runtime still regards it as current. Any new login or
        /// generation change makes it false.
        /// </summary>
        public bool IsCommittedSessionCurrent(DORSAREN.Network.SessionGenSnapshot expectedSnap)
        {
            return expectedSnap.HasToken
                && _committedSessionSnapshot.HasToken
                && _committedSessionSnapshot.Equals(expectedSnap)
                && DORSAREN.Net.RuntimeDataStore.IsCurrentSession(expectedSnap);
        }

        /// <summary>
        /// Needs a token, an account, a committed snapshot that the runtime still considers
        /// current, and an open connection.
        /// </summary>
        public bool IsLiveSessionValid()
        {
            if (string.IsNullOrEmpty(SessionToken) || AccountId == null || !_committedSessionSnapshot.HasToken)
                return false;
            if (!DORSAREN.Net.RuntimeDataStore.IsCurrentSession(_committedSessionSnapshot))
                return false;
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen)
                return false;
            // An ExternalConnectionGen of 0 lets any open connection pass. Otherwise the live
            // connection must be exactly that generation.
            if (_committedSessionSnapshot.ExternalConnectionGen > 0 &&
                net.ClientConnectionGen != _committedSessionSnapshot.ExternalConnectionGen)
                return false;
            return true;
        }

        public bool IsLiveSessionValid(
            DORSAREN.Network.SessionGenSnapshot expectedSnap,
            long expectedConnGen)
        {
            // Adds an exact match against the committed snapshot on top of the parameterless
            // checks, plus a connection generation match when expectedConnGen is positive.
            if (!expectedSnap.HasToken || !IsCommittedSessionCurrent(expectedSnap))
                return false;
            if (!IsLiveSessionValid())
                return false;
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen)
                return false;
            if (expectedConnGen > 0 && net.ClientConnectionGen != expectedConnGen)
                return false;
            return true;
        }

        /// <summary>
        /// Ends login buffering for connGen and applies the held pushes. It returns false if the
        /// connection or the committed session stops matching before or during replay.
        /// </summary>
        public bool ReplayAndEndLoginPushBuffering(
            long connGen,
            long loginResponseRxSeq = 0,
            DORSAREN.Network.SessionGenSnapshot? expectedSession = null)
        {
            // If the session is already stale, the held pushes for this generation are discarded
            // and not applied, so they cannot land on another account's state.
            if (expectedSession is not null)
            {
                var guardNet = NetworkAutoload.Instance;
                if (!IsCommittedSessionCurrent(expectedSession.Value)
                    || guardNet == null
                    || !guardNet.IsOpen
                    || guardNet.ClientConnectionGen != connGen)
                {
                    _loginPushBuffer.Discard(connGen);
                    return false;
                }
            }

            // CompleteAndDrain hands back the actions held for this generation, together with the
            // login response's receive sequence.
            var actions = _loginPushBuffer.CompleteAndDrain(connGen, loginResponseRxSeq);
            // With nothing buffered, success depends only on whether the committed session still
            // matches, when a session was given.
            if (actions.Length == 0)
                return expectedSession is null || IsCommittedSessionCurrent(expectedSession.Value);

            GameLog.D($"[ClientStore] 登录快照落地完成，按到达顺序重放登录窗口缓冲推送 count={actions.Length} gen={connGen} loginRxSeq={loginResponseRxSeq}");
            // The connection and session are rechecked before every action, because any action or
            // its listeners may change them. The first mismatch stops the replay, and the
            // remaining actions are not run.
            foreach (var action in actions)
            {
                var net = NetworkAutoload.Instance;
                if (net == null
                    || !net.IsOpen
                    || net.ClientConnectionGen != connGen
                    || (expectedSession is not null && !IsCommittedSessionCurrent(expectedSession.Value)))
                    return false;
                action();
            }
            // A final check confirms the session survived the last action.
            if (expectedSession is not null)
            {
                var endNet = NetworkAutoload.Instance;
                return endNet != null && endNet.IsOpen && endNet.ClientConnectionGen == connGen && IsCommittedSessionCurrent(expectedSession.Value);
            }
            return true;
        }

        /// <summary>
        /// Every registered state push enters through here, so that login-window pushes are ordered
        /// after the login snapshot.
        /// </summary>
        public void DispatchOrBufferLoginPush(Action applyAction, bool coveredByLoginSnapshot = true)
        {
            var net = NetworkAutoload.Instance;
            // With no network node the generation is 0, buffering is skipped, and the action is
            // applied immediately.
            var pushGen = net?.ClientConnectionGen ?? 0;
            // The receive sequence is used only when the network's current push belongs to the
            // same generation; otherwise 0 is passed.
            var rxSeq = net != null && net.CurrentPushConnGen == pushGen ? net.CurrentPushRxSeq : 0L;
            // When TryBuffer declines, the action runs at once, inside the push handler.
            if (pushGen > 0 && _loginPushBuffer.TryBuffer(pushGen, applyAction, rxSeq, coveredByLoginSnapshot))
                return;

            applyAction();
        }

        /// <summary>已穿戴灵饰在请求中的页号：穿戴位不属背包页，与目标选项一样记作 -1。</summary>
        public static readonly int[] EquippedLingShiPages = { -1 };

        public override void _EnterTree() => Instance = this;

        /// <summary>
        /// Handlers are registered from _Ready, after Instance has been published in _EnterTree.
        /// </summary>
        public override void _Ready()
        {
            TryRegisterCharacterPush();
        }

        /// <summary>
        /// NetworkAutoload 尚未就绪时 CallDeferred 重试；就绪后注册各类服务端推送处理器。
        /// </summary>
        private void TryRegisterCharacterPush()
        {
            // While NetworkAutoload is missing, the call defers itself and retries. No handler is
            // registered until the instance exists.
            var net = NetworkAutoload.Instance;
            if (net == null)
            {
                CallDeferred(MethodName.TryRegisterCharacterPush);
                return;
            }

            // [ADR-070] 订 character_state_pushed 推送：服务端角色 HP/MP 变化
            // (替券补血 / buff 触发) → 自动刷角色面板。
            net.RegisterPushHandler<CharacterDto>("character_state_pushed", dto =>
            {
                // Each state push except the log-upload request is wrapped the same way, so during
                // login it is queued and replayed after the snapshot.
                DispatchOrBufferLoginPush(() =>
                {
                    GameLog.D($"[ClientStore] 收 character_state_pushed 实时推送 · char={dto?.Name} hp={dto?.Derived?.CurrentHp}/{dto?.Derived?.MaxHp} mp={dto?.Derived?.CurrentMp} 愤怒={dto?.Derived?.CurrentRage} → 自动刷面板(ADR-040 方案C)");
                    DORSAREN.Net.StateApplier.ApplyCharacter(dto);
                });
            });

            // ADR-058 v3: 服务端权威角色队伍集合/顺序同步 → StateApplier.ApplyPartyRoster
            net.RegisterPushHandler<PartyRosterSyncDto>("party_roster_sync", dto =>
            {
                // 登录窗口内只暂存；login_response 落地后按到达顺序重放。
                DispatchOrBufferLoginPush(() => DORSAREN.Net.StateApplier.ApplyPartyRoster(dto));
            });

            // [ADR-033 v3.1] 钱包状态推送 → 自动刷钱包面板
            net.RegisterPushHandler<WalletDto>("wallet_sync", dto =>
            {
                DispatchOrBufferLoginPush(() =>
                {
                    GameLog.D($"[ClientStore] 收 wallet_sync · 银两={dto?.Silver ?? 0} 仙玉={dto?.Xianyu ?? 0} → 钱包刷");
                    DORSAREN.Net.StateApplier.ApplyWallet(dto);
                });
            });

            // 背包状态推送 → 自动刷背包格子
            net.RegisterPushHandler<InventoryDto>("inventory_sync", dto =>
            {
                DispatchOrBufferLoginPush(() =>
                {
                    GameLog.D($"[ClientStore] 收 inventory_sync · {dto?.Slots?.Count ?? 0} 格 → 背包刷");
                    DORSAREN.Net.StateApplier.ApplyInventory(dto);
                });
            });

            // 仓库状态推送 → 自动刷仓库格子
            net.RegisterPushHandler<StorageDto>("storage_sync", dto =>
            {
                DispatchOrBufferLoginPush(() =>
                {
                    GameLog.D($"[ClientStore] 收 storage_sync · {dto?.Slots?.Count ?? 0} 格 → 仓库刷");
                    DORSAREN.Net.StateApplier.ApplyStorage(dto);
                });
            });

            // [ADR-034] 异界宠仓实时推送 → 自动刷宠仓面板
            net.RegisterPushHandler<PetStorageQueryResponseDto>("pet_storage_push", dto =>
            {
                DispatchOrBufferLoginPush(() =>
                {
                    GameLog.D($"[ClientStore] 收 pet_storage_push 实时推送 · stored={dto?.State?.StoredCount} carriers={dto?.State?.CarriedByCharacter?.Count} → 宠仓面板自动刷");
                    DORSAREN.Net.StateApplier.ApplyPetStorage(dto?.State);
                }, coveredByLoginSnapshot: false);
            });

            // [ADR-034] 轮回仓库实时推送 → 自动刷轮回仓库面板
            net.RegisterPushHandler<ReincarnationVaultResponseDto>("reincarnation_vault_push", dto =>
            {
                DispatchOrBufferLoginPush(() =>
                {
                    // The vault state and the toast are independent: a push may update the state,
                    // show a message, do both or do neither.
                    if (dto?.State != null)
                        DORSAREN.Net.StateApplier.ApplyReincarnationVault(dto.State);
                    if (!string.IsNullOrEmpty(dto?.Toast))
                        Feedback.Emit(FeedbackEvent.Notify, "轮回仓库", dto.Toast);
                }, coveredByLoginSnapshot: false);
            });

            // [状态条] 服务端状态推送 -> ClientStore.OverworldStatuses (供 StatusRow 冷却条显示)
            net.RegisterPushHandler<OverworldStatusPushDto>("overworld_status_push", dto =>
            {
                // 先按收包瞬间记录时间戳；消息离开登录缓冲后才落地到 ClientStore。
                var receiptMsec = Godot.Time.GetTicksMsec();
                // The receipt time is captured outside the deferred action, so a push replayed
                // later keeps its true arrival time.
                DispatchOrBufferLoginPush(() =>
                {
                    // The whole list is replaced rather than merged, so a push with a null or
                    // empty status list removes every status.
                    OverworldStatuses.Clear();
                    if (dto?.Statuses != null)
                        foreach (var s in dto.Statuses)
                            OverworldStatuses.Add(new ActiveOverworldStatus
                            {
                                StatusId = s.StatusId,
                                RemainingSecAtReceipt = s.RemainingSec,
                                ReceiptMsec = receiptMsec,
                                Stacks = s.Stacks,
                            });
                    if (!string.IsNullOrEmpty(dto?.Toast))
                        Feedback.Emit(FeedbackEvent.Notify, "状态", dto.Toast);
                    GameLog.D($"[ClientStore] 收 overworld_status_push · {OverworldStatuses.Count} 状态 → StatusRow 刷");
                    EmitSignal(SignalName.OverworldStatusChanged);
                }, coveredByLoginSnapshot: false);
            });

            // [GM 按需拉取] 服务端推 → 立即上报当前客户端日志（运维排查 bug 不用玩家自己发）
            net.RegisterPushHandler<RequestClientLogUploadDto>("request_client_log_upload", dto =>
            {
                // This request is not buffered; it runs immediately. A missing reason falls back
                // to gm_pull, and the upload task is not awaited.
                var reason = string.IsNullOrEmpty(dto?.Reason) ? "gm_pull" : dto.Reason;
                GameLog.I($"[ClientStore] 收 request_client_log_upload · GM 按需拉取 · reason={reason} → 上报当前日志");
                ClientErrorReporter.Instance?.ReportManualAsync(reason);
            });

            // [ADR-035 权限下发] 快照落地 → 转发 ClientStore；账号级 push 通道同步注册
            DORSAREN.Net.AccountPermissionClient.OnSnapshotApplied = perms => ApplyFeaturePermissions(perms);
            DORSAREN.Net.AccountPermissionClient.EnsurePushHandlersRegistered();

            GameLog.D("[ClientStore] 注册 character_state_pushed + storage_sync + pet_storage_push + reincarnation_vault_push + overworld_status_push + request_client_log_upload + account_permissions_push push handler OK");
        }

        public override void _ExitTree()
        {
            // Instance is cleared only while it still points here, so a newer ClientStore that has
            // already replaced it is kept.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Commits login state taken from the network's configured server. It then either rebinds
        /// the runtime session or adopts the runtime's current one as committed, and fires the
        /// login side effects.
        /// </summary>
        public void Set(string token, long accountId, List<CharacterDto> characters, PartyLayoutDto? partyLayout,
                        bool isAdmin = false, string partyFormation = "普通", string hudSkin = "现有", bool followTeammates = true,
                        bool bindRuntimeSession = true)
        {
            // The origin comes from the network's configured HTTP URL, not from any snapshot.
            var origin = DORSAREN.Network.ServerOriginNormalizer.FromHttpUrl(NetworkAutoload.Instance?.ServerHttpBaseUrl);
            ApplyLoginStateInternal(token, accountId, origin, characters, partyLayout, isAdmin, partyFormation, hudSkin, followTeammates);

            if (bindRuntimeSession)
            {
                // [ADR-036] TCP 重连成功后不能重发 login，但 ClientStore 需要继续维持当前本地会话。
                // 运行时会话与本次登录不一致时重新绑定运行 token，
                // 否则后续请求仍可能带旧 token。
                // Live 重连传 false：保持服务端已授权的 effective_token 不被旧本地 token 回覆盖。
                var runtime = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
                var externalGen = NetworkAutoload.Instance?.ClientConnectionGen;
                // Rebinding is skipped when the runtime already holds this account, token and
                // origin and, when a connection exists, this external generation. This avoids a
                // redundant BindSessionToken call.
                var resetAlreadyMatches =
                    runtime.AccountId == accountId &&
                    string.Equals(runtime.SessionToken ?? string.Empty, token ?? string.Empty, StringComparison.Ordinal) &&
                    string.Equals(runtime.HttpBaseUrl ?? string.Empty, origin ?? string.Empty, StringComparison.Ordinal) &&
                    (!externalGen.HasValue || runtime.ExternalConnectionGen == externalGen.Value);
                if (!resetAlreadyMatches)
                    DORSAREN.Net.StaticDataClient.BindSessionToken(token, accountId, externalGen, origin);
                // Captured after binding, so the committed snapshot reflects the new binding
                // rather than the runtime state before it.
                _committedSessionSnapshot = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            }
            else
            {
                // Without binding, the runtime's existing binding is kept and its current snapshot
                // becomes the committed one.
                _committedSessionSnapshot = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            }
            // Model ingest, logging and CharactersChanged run last, after the fields and the
            // snapshot are both in place.
            EmitLoginCommitSideEffects(characters, accountId, isAdmin, partyLayout);
        }

        /// <summary>
        /// Ignores snapshots without a token or with a non-positive account, so this method can
        /// never empty the committed snapshot.
        /// </summary>
        public void SyncCommittedSessionSnapshot(DORSAREN.Network.SessionGenSnapshot snap)
        {
            if (snap.HasToken && snap.AccountId > 0)
                _committedSessionSnapshot = snap;
        }

        // ADR-036：仅当连接代际与会话快照仍为当前时提交登录状态
        public bool TryCommitLoginSession(DORSAREN.Network.SessionGenSnapshot expectedSnap, long expectedConnGen, List<CharacterDto> characters, PartyLayoutDto? partyLayout, bool isAdmin = false, string partyFormation = "普通", string hudSkin = "现有", bool followTeammates = true)
        {
            var net = NetworkAutoload.Instance;
            // Rejects the commit when the connection that carried the login has closed or been
            // replaced by another generation.
            if (net == null || !net.IsOpen || net.ClientConnectionGen != expectedConnGen) return false;
            if (!expectedSnap.HasToken || expectedSnap.AccountId <= 0) return false;
            // Prefers the snapshot's URL for the origin and falls back to the network's URL.
            var origin = DORSAREN.Network.ServerOriginNormalizer.FromHttpUrl(expectedSnap.HttpBaseUrl ?? net.ServerHttpBaseUrl);
            // The committed snapshot and the login fields are written only inside
            // ExecuteIfCurrentSession, so a session that has already moved on leaves the store
            // untouched.
            if (!DORSAREN.Net.RuntimeDataStore.ExecuteIfCurrentSession(expectedSnap, () =>
            {
                _committedSessionSnapshot = expectedSnap;
                ApplyLoginStateInternal(expectedSnap.SessionToken, expectedSnap.AccountId, origin, characters, partyLayout, isAdmin, partyFormation, hudSkin, followTeammates);
            }))
            {
                GameLog.W($"[ClientStore] TryCommitLoginSession 拒绝过期/已吊销会话提交 · expectedGen={expectedSnap.Generation} connGen={expectedConnGen}");
                return false;
            }
            // Side effects run outside the guarded callback, and only after a successful commit.
            EmitLoginCommitSideEffects(characters, expectedSnap.AccountId, isAdmin, partyLayout);
            return true;
        }

        /// <summary>
        /// Writes the fields only and emits nothing. Signals are left to
        /// EmitLoginCommitSideEffects, so callers decide when listeners see the change.
        /// </summary>
        private void ApplyLoginStateInternal(string token, long accountId, string? origin, List<CharacterDto> characters, PartyLayoutDto? partyLayout, bool isAdmin, string partyFormation, string hudSkin, bool followTeammates)
        {
            // 切换账号时先重置装备架状态，不沿用上一登录账号残留值。
            EquipmentRacks = new EquipmentRackStateDto();
            // Characters keeps the caller's list instance instead of a copy.
            SessionToken = token;
            SessionOrigin = origin;
            AccountId = accountId;
            Characters = characters;
            // Seeds per-character snapshot versions for this account and token. This step is
            // skipped when characters is null.
            if (characters != null)
                DORSAREN.Net.StateApplier.SeedCharacterSnapshotVersions(accountId, token, characters);
            PartyLayout = partyLayout;
            IsAdmin = isAdmin;
            // An empty or null formation falls back to 普通 and an empty or null skin to 现有.
            // PartyFormationLevel is not recomputed here.
            PartyFormation = string.IsNullOrEmpty(partyFormation) ? "普通" : partyFormation;
            HudSkin = string.IsNullOrEmpty(hudSkin) ? "现有" : hudSkin;
            FollowTeammates = followTeammates;
        }

        // ADR-036：登录成功提交后触发的模型缓存/日志/CharactersChanged 信号等副作用
        private void EmitLoginCommitSideEffects(List<CharacterDto> characters, long accountId, bool isAdmin, PartyLayoutDto? partyLayout)
        {
            // Registers each character's model view under its model name so that lookups by that
            // name resolve. Null entries are skipped.
            if (characters != null)
            {
                foreach (var c in characters)
                {
                    if (c == null)
                        continue;
                    BaseModelHd.IngestView(c.ModelView, c.ModelBindings);
                    BaseModelHd.RegisterEntityAlias(c.Model, c.ModelView);
                }
            }
            GameLog.D($"[ClientStore] Set · account_id={accountId} · origin={SessionOrigin} · is_admin={isAdmin} · party_formation={PartyFormation} · hud_skin={HudSkin} · characters.count={characters?.Count ?? 0} · party_layout={(partyLayout != null ? "set" : "null")}");
            BaseModelHd.LogStats("login_ingest");
            EmitSignal(SignalName.CharactersChanged);
        }

        public bool RollbackFailedLoginIfMatching(DORSAREN.Network.SessionGenSnapshot expectedSnap)
        {
            // Only a real login attempt can be rolled back, and only while the store still holds a
            // session.
            if (!expectedSnap.HasToken || expectedSnap.AccountId <= 0)
                return false;
            if (string.IsNullOrEmpty(SessionToken) || AccountId == null)
                return false;

            // When a committed snapshot exists, it must equal the expected one in every field. A
            // different generation or connection means another login owns the store.
            if (_committedSessionSnapshot.HasToken)
            {
                if (!_committedSessionSnapshot.Equals(expectedSnap))
                    return false;
            }
            else
            {
                // 未提交会话快照缺失时，退回用请求发起时的精确字段比对：
                // 账号 + token + 非空 origin 均相同 → 视为同一未完成登录（防第二次登录正在
                // 飞行中时被旧任务误清）。缺失提交快照但字段完全一致时仍兜底回滚。
                if (AccountId.Value != expectedSnap.AccountId ||
                    !string.Equals(SessionToken, expectedSnap.SessionToken, StringComparison.Ordinal))
                    return false;

                // origin 作为普通参与字段（null 不是万能绿灯）
                // 三态契约：expectedSnap.HttpBaseUrl 有值且 SessionOrigin 为异站 → reject
                // （旧登录残留不会级联清掉刚登录成功的新账号）
                if (!string.IsNullOrEmpty(expectedSnap.HttpBaseUrl) &&
                    !string.IsNullOrEmpty(SessionOrigin) &&
                    !DORSAREN.Network.ServerOriginNormalizer.AreSameOrigin(SessionOrigin, expectedSnap.HttpBaseUrl))
                    return false;
            }

            GameLog.W($"[ClientStore] RollbackFailedLoginIfMatching · 命中未提交登录精确快照 account_id={expectedSnap.AccountId} gen={expectedSnap.Generation} extGen={expectedSnap.ExternalConnectionGen}，按快照条件解绑回滚");
            // The runtime is cleared only if it still holds expectedSnap. The local store is
            // cleared regardless once the match above has succeeded.
            bool runtimeCleared = DORSAREN.Net.StaticDataClient.TryClearSessionIfCurrent(expectedSnap);
            // The push-buffer discard is limited to the snapshot's external generation when it is
            // positive; otherwise null is passed. No permission generation is given, so
            // permissions go back to defaults.
            ClearLocalStoreState(
                expectedSnap.ExternalConnectionGen > 0 ? expectedSnap.ExternalConnectionGen : null,
                expectedSnap);
            // 运行时/store 都已经不再绑定这条登录会话时，消费层只能清理因此会话而建立的缓存；
            // 不能用全局 generation 判断，否则竞态会遗留上一个账号的缓存。
            if (runtimeCleared || !DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot().HasToken)
            {
                // Session-scoped caches in other clients are dropped only when this rollback
                // cleared the runtime or no session is bound at all, so a login that already
                // replaced the runtime keeps its caches.
                DORSAREN.Net.StaticDataClient.ClearPublishedCatalogConsumers();
                DORSAREN.Net.QuestRewardChoiceNetClient.ClearSessionState();
                DORSAREN.Net.MailNetClient.ClearSessionState();
                DORSAREN.Net.BountyNetClient.ClearSessionState();
                DORSAREN.Net.FaBaoLingBaoNetClient.ClearSessionState();
                DORSAREN.Net.AccountPermissionClient.Reset();
            }
            // Returns true once the store matched, even if the runtime was bound to a different
            // session and stayed untouched.
            return true;
        }

        /// <summary>
        /// An empty or null name becomes 普通. The level is then looked up in LearnedFormations, so
        /// switching to a formation that has not been learned gives level 0.
        /// </summary>
        public void UpdatePartyFormation(string? fm)
        {
            PartyFormation = string.IsNullOrEmpty(fm) ? "普通" : fm;
            // Example: with LearnedFormations {普通:0, X:7} and fm X, the level is 7. For a name
            // where GetLevel returns null, the level is 0.
            PartyFormationLevel = Lordemex.SharedLogic.AccountFormationHelper.GetLevel(LearnedFormations, PartyFormation) ?? 0;
            GameLog.D($"[ClientStore] UpdatePartyFormation · {PartyFormation} Lv.{PartyFormationLevel}");
            EmitSignal(SignalName.PartyFormationChanged);
        }

        /// <summary>[秘籍系统] 同步账号已学会的队型等级字典（仅存字典，不校验切换是否允许）。
        /// activeLevel 由调用方显式传入时优先，否则查学会字典，未学会回退 Lv.0。</summary>
        public void UpdateLearnedFormations(IReadOnlyDictionary<string, int>? map, int? activeLevel = null)
        {
            // Seeded with 普通 at level 0 before the incoming entries, so the key exists even when
            // map is null or empty.
            var dict = new Dictionary<string, int>(StringComparer.Ordinal) { ["普通"] = 0 };
            if (map != null)
            {
                foreach (var kv in map)
                {
                    if (!Lordemex.SharedLogic.AccountFormationHelper.IsValidFormation(kv.Key)) continue; // 未知 key 忽略
                    // Levels are clamped to 0 to 20; for example, an incoming 25 is stored as 20
                    // and -3 as 0. Keys that fail IsValidFormation are dropped.
                    dict[kv.Key] = Math.Clamp(kv.Value, 0, 20);
                }
            }
            LearnedFormations = dict;
            // 激活等级：调用方显式传优先；否则查学会字典，未学会回退 Lv.0
            PartyFormationLevel = activeLevel ?? Lordemex.SharedLogic.AccountFormationHelper.GetLevel(LearnedFormations, PartyFormation) ?? 0;
            GameLog.D($"[ClientStore] UpdateLearnedFormations · count={LearnedFormations.Count} active={PartyFormation} Lv.{PartyFormationLevel}");
            EmitSignal(SignalName.PartyFormationChanged);
        }

        /// <summary>
        /// Every permission set is normalized through ToEffectiveDictionary before it is stored,
        /// the same helper that builds the defaults.
        /// </summary>
        public void ApplyFeaturePermissions(IReadOnlyDictionary<string, bool> perms)
        {
            FeaturePermissions = AccountFeaturePermissionKeys.ToEffectiveDictionary(perms);
            EmitSignal(SignalName.FeaturePermissionsChanged);
        }
        /// <summary>
        /// Emits no signal. The new skin is only visible to code that reads HudSkin afterwards.
        /// </summary>
        public void UpdateHudSkin(string? skin)
        {
            HudSkin = string.IsNullOrEmpty(skin) ? "现有" : skin;
            GameLog.D($"[ClientStore] UpdateHudSkin · {HudSkin}");
        }
        public void UpdateFollowTeammates(bool follow)
        {
            FollowTeammates = follow;
            GameLog.D($"[ClientStore] UpdateFollowTeammates · {FollowTeammates}");
        }

        /// <summary>
        /// ADR-023 单路径生命周期：断开回调路由仅在已提交会话的 ExternalConnectionGen 不晚于 closedPeerGen 时才清
        ///   session 字段（防陈旧连接的断开清掉正在合法持有的账号）。
        /// </summary>
        public bool TryClearSessionIfOwnedByConnectionGen(long closedPeerGen, DORSAREN.Network.SessionGenSnapshot? expectedRuntimeSnap = null)
        {
            // Non-positive generations never own anything.
            if (closedPeerGen <= 0)
                return false;

            // 1) 存储层已经知道外部连接代际：它是最严格的所有权证明。
            if (_committedSessionSnapshot.ExternalConnectionGen > 0)
            {
                // Example: with a committed external generation of 7 and closedPeerGen 6, a newer
                // connection owns the session and nothing is cleared. With closedPeerGen 7 or 8,
                // the store is cleared.
                if (_committedSessionSnapshot.ExternalConnectionGen > closedPeerGen)
                    return false;

                // Copied before clearing, because ClearLocalStoreState resets the field itself.
                var committedSnap = _committedSessionSnapshot;
                ClearLocalStoreState(closedPeerGen, committedSnap, closedPeerGen);
                return true;
            }

            // 2) ADR-119 启动窗：TCP 已释放外部代际所有权到 0，但本端旧 token 仍存在，
            //    同时断开回调仍暴露“断开时刻”的运行时快照。只有该精确快照仍同时匹配账号、
            //    token 和 origin 且其代际可被本断开覆盖时才允许清理；新账号/新 token 已接管时拒绝。
            if (expectedRuntimeSnap is { } runtimeSnap
                && runtimeSnap.HasToken
                && runtimeSnap.ExternalConnectionGen > 0
                && runtimeSnap.ExternalConnectionGen <= closedPeerGen
                && TryMatchAndDetachUnauthorizedSessionLocked(runtimeSnap))
            {
                // TryMatchAndDetachUnauthorizedSessionLocked has already set the session fields to
                // null. The full clear then wipes the remaining game state, along with the
                // permission state scoped to closedPeerGen.
                ClearLocalStoreState(closedPeerGen, runtimeSnap, closedPeerGen);
                return true;
            }

            return false;
        }

        /// <summary>
        /// ADR-023 安全网：当前 token 与 accountId 均与被清会话相同（且 origin 不异站）时强解绑。
        /// 仅操作 session 字段，不清用户输入。
        /// </summary>
        public bool TryMatchAndDetachUnauthorizedSessionLocked(DORSAREN.Network.SessionGenSnapshot clearedSnap)
        {
            // 条件全满足才解绑（避免误杀合法 session）
            if (string.IsNullOrEmpty(SessionToken) || AccountId == null)
                return false;
            // The account and the token must match exactly, using ordinal comparison for the
            // token.
            if (AccountId.Value != clearedSnap.AccountId) return false;
            if (!string.Equals(SessionToken, clearedSnap.SessionToken, StringComparison.Ordinal)) return false;
            // origin 作为普通参与字段（null 不是万能绿灯）
            // 三态契约与上方 RollbackFailedLoginIfMatching 一致：clearedSnap.HttpBaseUrl 非空 +
            // 当前 SessionOrigin 为异站 → reject（防断开回调把另一站点的新 session 级联清掉）
            if (!string.IsNullOrEmpty(clearedSnap.HttpBaseUrl) &&
                !string.IsNullOrEmpty(SessionOrigin) &&
                !DORSAREN.Network.ServerOriginNormalizer.AreSameOrigin(SessionOrigin, clearedSnap.HttpBaseUrl))
                return false;

            // Only the session identity and the committed snapshot are reset. Characters,
            // inventory and the other game state stay until a fuller clear runs.
            SessionToken = null;
            SessionOrigin = null;
            AccountId = null;
            _committedSessionSnapshot = default;
            return true;
        }

        /// <summary>
        /// Resets the session and all game state. The push buffer, permission state and map
        /// manifests are cleared only as far as the given generation or snapshot owns them.
        /// </summary>
        private void ClearLocalStoreState(long? onlyPushBufferConnGen, DORSAREN.Network.SessionGenSnapshot expectedSnap, long? resetAccountPermissionsForConnGen = null)
        {
            // A null generation is passed straight through to the buffer's Discard.
            _loginPushBuffer.Discard(onlyPushBufferConnGen);
            _committedSessionSnapshot = default;
            SessionToken = null;
            SessionOrigin = null;
            AccountId = null;
            IsAdmin = false;
            PartyFormation = "普通";
            PartyFormationLevel = 0;
            LearnedFormations = new Dictionary<string, int>(StringComparer.Ordinal) { ["普通"] = 0 };
            var emitPermissionsChanged = true;
            Dictionary<string, bool>? resetPermissions = null;
            // When a generation is given, permissions reset only if AccountPermissionClient agrees
            // that this generation owns them and returns values.
            if (resetAccountPermissionsForConnGen.HasValue)
            {
                if (DORSAREN.Net.AccountPermissionClient.TryResetStateIfOwnedByConnectionGen(resetAccountPermissionsForConnGen.Value, out var resetPerms)
                    && resetPerms != null)
                {
                    FeaturePermissions = AccountFeaturePermissionKeys.ToEffectiveDictionary(resetPerms);
                    resetPermissions = resetPerms;
                }
                else
                {
                    // When the permission client does not own this generation, FeaturePermissions
                    // keeps its value and no permissions signal fires.
                    emitPermissionsChanged = false;
                }
            }
            else
            {
                // Without a generation, permissions always fall back to the defaults.
                FeaturePermissions = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
            }
            HudSkin = "现有";
            FollowTeammates = true;
            // These lists are cleared in place, so any reference held elsewhere is emptied too.
            Characters.Clear(); PartyLayout = null;
            Inventory.Clear(); Storage.Clear();
            Wallet = null;
            PetStorage = null;
            ReincarnationVault = null;
            EquipmentRacks = new EquipmentRackStateDto();
            OverworldStatuses.Clear();
            // Map manifests are cleared only when owned by expectedSnap or unowned, unlike Clear,
            // which wipes them unconditionally.
            ClearMapResourceManifestsIfOwnedByOrUncommitted(expectedSnap);
            // 界面队伍面板只监听 CharactersChanged；强制下线清理后通知已打开的
            // 队伍/角色/仓库等面板立即清空。
            EmitSignal(SignalName.CharactersChanged);
            EmitSignal(SignalName.InventoryChanged);
            EmitSignal(SignalName.StorageChanged);
            EmitSignal(SignalName.WalletChanged);
            EmitSignal(SignalName.PetStorageChanged);
            EmitSignal(SignalName.ReincarnationVaultChanged);
            EmitSignal(SignalName.OverworldStatusChanged);
            EmitSignal(SignalName.PartyFormationChanged);
            // AccountPermissionClient's own notification fires only when it actually reset and
            // returned values.
            if (resetPermissions != null)
                DORSAREN.Net.AccountPermissionClient.EmitPermissionsChanged(resetPermissions);
            if (emitPermissionsChanged)
                EmitSignal(SignalName.FeaturePermissionsChanged);
        }

        /// <summary>
        /// The unconditional counterpart of ClearLocalStoreState: no snapshot or generation is
        /// consulted, and the related clients and model bindings are reset as well.
        /// </summary>
        public void Clear()
        {
            _loginPushBuffer.Discard();
            _committedSessionSnapshot = default;
            SessionToken = null;
            SessionOrigin = null;
            // ADR-023：Clear 清 session 字段时同时清过期内存 ops 的 ExternalConnectionGen 绑定，
            // 防止下次账号 B 登录前置 ops 仍携带上一账号的外部连接标识。
            DORSAREN.Net.StaticDataClient.BindSessionToken(null, 0, NetworkAutoload.Instance?.ClientConnectionGen, null);
            DORSAREN.Net.StaticDataClient.ClearSessionScopedCatalogs();
            DORSAREN.Net.ModelBindingClient.Clear();
            DORSAREN.Net.QuestRewardChoiceNetClient.ClearSessionState();
            DORSAREN.Net.MailNetClient.ClearSessionState();
            DORSAREN.Net.BountyNetClient.ClearSessionState();
            DORSAREN.Net.FaBaoLingBaoNetClient.ClearSessionState();
            DORSAREN.Net.AccountPermissionClient.Reset();
            BaseModelHd.ClearSessionBindings();
            AccountId = null;
            IsAdmin = false;
            PartyFormation = "普通";
            PartyFormationLevel = 0;
            LearnedFormations = new Dictionary<string, int>(StringComparer.Ordinal) { ["普通"] = 0 };
            FeaturePermissions = AccountFeaturePermissionKeys.ToEffectiveDictionary((string?)null);
            Characters.Clear();
            PartyLayout = null;
            // Inventory and Storage get fresh lists rather than being cleared in place.
            Inventory = new();
            Storage = new();
            StorageData.OpenedPageCount = 0; // 明确初始 0；首次 save_load 落地前保持"未知"态，不预设"已开放"
            StorageData.OpenedBagCount = 2;
            Wallet = null;
            PetStorage = null;
            ReincarnationVault = null;
            EquipmentRacks = new EquipmentRackStateDto();
            OverworldStatuses.Clear();
            // The manifest caches and their owner are wiped under the lock, whoever owns them.
            lock (_mapManifestLock)
            {
                CurrentManifestMapId = 0;
                _mapTileManifests.Clear();
                _mapBgms.Clear();
                _mapManifestOwnerSnap = default;
            }
            // EquipmentRacksChanged fires here; the other change signals follow after the log
            // line.
            EmitSignal(SignalName.EquipmentRacksChanged);
            GameLog.D("[ClientStore] Clear · 会话已清空(角色/队伍/背包/仓库/钱包/宠/轮回仓库/大地图状态)");
            // 已打开的队伍/背包/仓库/钱包等面板订阅这些信号；清空后逐一通知，避免读旧缓存残留。
            EmitSignal(SignalName.CharactersChanged);
            EmitSignal(SignalName.InventoryChanged);
            EmitSignal(SignalName.StorageChanged);
            EmitSignal(SignalName.WalletChanged);
            EmitSignal(SignalName.PetStorageChanged);
            EmitSignal(SignalName.ReincarnationVaultChanged);
            EmitSignal(SignalName.OverworldStatusChanged);
        }

        /// <summary>
        /// Checks only the token and the account. Origin and the committed snapshot play no part.
        /// </summary>
        public bool IsLoggedIn => SessionToken != null && AccountId != null;

        // 按 Id 新建或替换缓存中的单个角色，并登记其模型视图。
        public void ApplyCharacter(CharacterDto ch)
        {
            // Linear search by Id. An existing entry is replaced at the same index, keeping its
            // party position; an unknown Id is appended at the end of the list.
            if (ch == null) return;
            bool found = false;
            for (int i = 0; i < Characters.Count; i++)
            {
                if (Characters[i].Id == ch.Id)
                {
                    Characters[i] = ch;  // 替换覆盖旧值
                    found = true;
                    break;
                }
            }
            if (!found) Characters.Add(ch);  // 新角色添加到列表

            // ingest 角色 DTO 自带的 ModelView + ModelBindings，使模型注册表对该角色 key 命中
            BaseModelHd.IngestView(ch.ModelView, ch.ModelBindings);
            BaseModelHd.RegisterEntityAlias(ch.Model, ch.ModelView);
            GameLog.D($"[ClientStore] ApplyCharacter · id={ch.Id} · name={ch.Name} · lv={ch.Level} · maxHp={ch.Derived?.MaxHp} · worn={ch.EquipmentSlots?.Count ?? 0} · found={found}");
            EmitSignal(SignalName.CharactersChanged);
        }

        /// <summary>
        /// Writes battle results into the cached character whose Id matches. Unknown ids are logged
        /// and produce no signal.
        /// </summary>
        public void ApplyBattleCharResult(long id, int hp, int mp, int rage, int hpCap, long exp)
        {
            for (int i = 0; i < Characters.Count; i++)
            {
                if (Characters[i].Id == id)
                {
                    // Mutates the cached DTO in place instead of replacing it, so fields the
                    // battle result does not carry survive.
                    var c = Characters[i];
                    // HP/MP/愤怒/气血上限写到 Derived（角色面板从这里读）。
                    if (c.Derived != null)
                    {
                        c.Derived.CurrentHp = hp;
                        c.Derived.CurrentMp = mp;
                        c.Derived.CurrentRage = rage;
                        c.Derived.HpCap = hpCap;
                    }
                    else
                    {
                        // 正常不会出现 Derived=null；出现即记 warning，不静默吞。
                        GameLog.W($"[ClientStore] ApplyBattleCharResult · id={id} Derived=null(瘦角色?)· 血蓝愤怒未写入");
                    }
                    c.Exp = exp;
                    // EquipmentSlots 保留客户端已有穿戴结果，战斗结果不覆盖物理装备槽。
                    GameLog.D($"[ClientStore] ApplyBattleCharResult · id={id} hp={hp} mp={mp} 愤怒={rage} 气血上限={hpCap} 经验={exp} · worn 物理保留(slots={c.EquipmentSlots?.Count ?? -1})");
                    EmitSignal(SignalName.CharactersChanged);
                    return;
                }
            }
            GameLog.D($"[ClientStore] ApplyBattleCharResult · id={id} 缓存无此角色 · 跳");
        }


        /// <summary>
        /// Rebuilds Characters in the requested order and reports the change either as a pure
        /// reorder or as a membership change.
        /// </summary>
        public void ReorderByIds(long[] orderedIds, int? activeMemberCount = null)
        {
            if (orderedIds == null || orderedIds.Length == 0) return;
            // Diff old/new participating sets to choose signal. TargetView binds to
            // PartyMembershipChanged (which fires set_active_index + cache rebuild);
            // PartyOrderChanged only fires a lightweight refresh — splitting them avoids
            // rebuilding every HP/MP cache on a pure swap (the empty-HP blink).
            var oldActive = ParticipatingIdSet(Characters, ActivePartyCount);
            // Characters must have unique Ids, because ToDictionary throws on a duplicate key.
            // Unknown ids in orderedIds are skipped, and a repeated id is placed only once because
            // its entry is removed on first use.
            var byId = Characters.ToDictionary(c => c.Id, c => c);
            var ordered = new List<CharacterDto>();
            foreach (var id in orderedIds)
            {
                if (byId.TryGetValue(id, out var ch))
                {
                    ordered.Add(ch);
                    byId.Remove(id);
                }
            }
            // Append any remaining (office/rest members not in orderedIds)
            foreach (var remain in byId.Values)
                ordered.Add(remain);
            // Characters is replaced by a new list; it is not reordered in place.
            Characters = ordered;
            // A new active count creates a layout when none exists, so the ActivePartyCount used
            // below already reflects it.
            if (activeMemberCount != null)
                (PartyLayout ??= new PartyLayoutDto()).ActiveMemberCount = activeMemberCount;
            // The leader becomes the first requested id.
            if (PartyLayout != null)
                PartyLayout.LeaderCharacterId = orderedIds[0];
            // Example: [A,B,C,D] with 3 active and orderedIds [C,A,B] becomes [C,A,B,D]; the set
            // {A,B,C} is unchanged, so PartyOrderChanged fires. With orderedIds [D,A] it becomes
            // [D,A,B,C]; the set is now {D,A,B}, so PartyMembershipChanged fires.
            var newActive = ParticipatingIdSet(ordered, ActivePartyCount);
            if (oldActive.SetEquals(newActive))
            {
                GameLog.D($"[ClientStore] ReorderByIds · {ordered.Count} 角色重排 · 参战集合不变(切队长/号位)→ 发 PartyOrderChanged");
                EmitSignal(SignalName.PartyOrderChanged);
            }
            else
            {
                GameLog.D($"[ClientStore] ReorderByIds · {ordered.Count} 角色重排 · 参战集合变(换人)→ 发 PartyMembershipChanged");
                EmitSignal(SignalName.PartyMembershipChanged);
            }
        }

        // Participating = the Cap front members (mirrors _RebuildTargetView / _QueueIconColor split).
        private static HashSet<long> ParticipatingIdSet(List<CharacterDto> chars, int cap)
        {
            // A cap larger than the list is clamped to the list's length, and a cap of 0 or less
            // yields an empty set.
            var set = new HashSet<long>();
            for (int i = 0, n = Math.Min(cap, chars.Count); i < n; i++)
                set.Add(chars[i].Id);
            return set;
        }

        // [ADR-033 v3.1] 钱包应用入口
        public void ApplyWallet(WalletDto? w)
        {
            // Null is accepted and stored as "no wallet".
            Wallet = w;
            GameLog.D($"[ClientStore] ApplyWallet · 银两={w?.Silver ?? 0} · 仙玉={w?.Xianyu ?? 0} · 元宝={w?.Yuanbao ?? 0} · 活动点={w?.ActivityPoints ?? 0}");
            EmitSignal(SignalName.WalletChanged);
        }

        /// <summary>魂玉发放推送：钱包已在时改写余额并刷新钱包。</summary>
        public void ApplyHunYuGrantedPush(HunYuGrantedPushDto dto)
        {
            if (dto == null) return;
            GameLog.D($"[ClientStore] ApplyHunYuGrantedPush · +{dto.Amount} → 魂玉={dto.HunYu}");
            // The grant is logged even without a wallet. In that case the balance is dropped and
            // no signal fires.
            if (Wallet == null) return;
            // HunYu is overwritten with the pushed total; it is not incremented by Amount.
            Wallet.HunYu = dto.HunYu;
            EmitSignal(SignalName.WalletChanged);
        }

        // [ADR-034] 轮回仓库应用入口
        public void ApplyReincarnationVault(ReincarnationVaultStateDto state)
        {
            ReincarnationVault = state;
            GameLog.D($"[ClientStore] ApplyReincarnationVault · 信物={state?.RelicSlots?.Count ?? 0} 记忆={state?.MemorySlots?.Count ?? 0} 魂玉={state?.HunYuSlots?.Count ?? 0}");
            EmitSignal(SignalName.ReincarnationVaultChanged);
        }

        // [ADR-033 v3.1] 背包/仓库应用入口
        public void ApplyInventory(List<InventorySlotDto>? slots)
        {
            // Null becomes an empty list, so readers never see a null Inventory.
            Inventory = slots ?? new List<InventorySlotDto>();
            GameLog.D($"[ClientStore] ApplyInventory · 背包槽={Inventory.Count}");
            EmitSignal(SignalName.InventoryChanged);
        }

        public void ApplyStorage(List<StorageSlotDto>? slots)
        {
            // The same null-to-empty rule as ApplyInventory applies to Storage.
            Storage = slots ?? new List<StorageSlotDto>();
            GameLog.D($"[ClientStore] ApplyStorage · 仓库槽={Storage.Count}");
            EmitSignal(SignalName.StorageChanged);
        }

        // [ADR-034] 异界宠仓应用入口
        public void ApplyPetStorage(PetStorageStateDto? state)
        {
            // Null is stored as "no pet storage", and listeners are still notified.
            PetStorage = state;
            GameLog.D($"[ClientStore] ApplyPetStorage · owned={state?.OwnedPageCount ?? 0} stored={state?.StoredCount ?? 0} carriers={state?.CarriedByCharacter.Count ?? 0}");
            EmitSignal(SignalName.PetStorageChanged);
        }
    }
}
