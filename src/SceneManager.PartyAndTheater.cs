/*
 * Builds the on-map party from the session's character records and handles world isolation while a
 * movie theater plays. SpawnPartyMembers reads the characters held in ClientStore, reuses the
 * existing Player node as leader, creates follower CharacterEntity nodes and passes them all to
 * PartyManager. For theater play, ApplyMovieTheaterWorldIsolation records a MovieWorldSnapshot and
 * hides the world layers. The scene-map switch methods load another map and wait until the
 * camera's view area has loaded. RestoreMovieTheaterWorldIsolation puts the recorded state back,
 * and the map mask moves between the theater YSort layer and the world _ySort, tracked by
 * _theaterMapMaskTarget and _theaterMapMaskHidden.
 */
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// 场景流转者 - 管理 Terrain 加载和 Actor 切换。
/// </summary>
public partial class SceneManager : Node
{
    // ==================== Party 管理 ====================

    private void SpawnPartyMembers()
    {
        // If the sort layer, the party manager or the leader is missing, the method returns at
        // once: no children are freed and the party is not initialised.
        if (_ySort == null || PartyManager.Instance == null || _partyLeader == null) return;

        // 清理 YSortLayer 下 Player 之外的所有 CharacterEntity 子节点
        for (int i = _ySort.GetChildCount() - 1; i >= 0; i--)
        {
            // Walks the children from last to first so that freeing one does not shift the indices
            // still to visit. The Player is kept because it is reused as the leader below.
            if (_ySort.GetChild(i) is CharacterEntity ch && ch is not Player)
                ch.Free();
        }

        // Every member, the leader included, is placed at the leader's current position, so
        // followers start stacked on it.
        var leaderPos = _partyLeader.GlobalPosition;
        var members = new List<CharacterEntity>();

        // v0.0.72 方案(§7 Ｊ):客户端所有用户可见数据(显示名/称谓/角色模型)
        // 以服务器 character 记录(经 AccountLoader 冻结进 ClientStore·DTO 已带
        // Title 字段)为唯一真相源,客户端只传服务器下发的整数 ID。
        var serverChars = GetSessionCharacters();

        // 【队伍初始构成】:纯按账号角色数据。
        // 已登录但无角色 → 空队伍;未登录(调试启动)→ 5 角色 mock。
        var partyModels = new List<string>();
        // Three cases. With session characters, the first ActivePartyCount of them are used. When
        // logged in (AccountId set) with no characters, the party is empty. Otherwise a fixed list
        // of five model keys is used.
        if (serverChars != null && serverChars.Count > 0)
        {
            // ActivePartyCount decides how many session characters appear. For example, six
            // characters with a count of 3 show indices 0 to 2, each model key being the
            // character's Model plus a fixed suffix.
            int initCount = ClientStore.Instance.ActivePartyCount;
            for (int i = 0; i < initCount; i++)
                partyModels.Add(serverChars[i].Model + "_普通");
            GameLog.D($"[SceneManager] v0.0.73 · 账号 {serverChars.Count} 角色 · 大地图展示参战前 {initCount} 人 · leader.model={serverChars[0].Model}");
        }
        else if (ClientStore.Instance?.AccountId != null)
        {
            GameLog.D("[SceneManager] 已登录但 0 角色 · 不生成 mock · 空队伍(沿收敛 Phase 2)");
            // PartyManager still receives an initialisation, with no members. The early return
            // skips the leader refresh and follower creation.
            PartyManager.Instance.InitParty(new List<CharacterEntity>());
            return;
        }
        else
        {
            partyModels.AddRange(new[] { "剑侠客_普通", "飞燕女_普通", "巫蛮儿_普通", "玄彩娥_普通", "逍遥生_普通" });
            GameLog.D("[SceneManager] 未登录(--skip-login) · 走 5 角色 mock(调试模式)");
        }

        // 第 0 个用场景中已有的 Player 复用 + 按账号角色刷新显示
        var leaderNode = GetGameRoot()?.GetNodeOrNull<Player>("YSortLayer/Player");
        if (leaderNode != null)
        {
            // The leader always takes the first model key, whichever of the three cases filled the
            // list.
            leaderNode.ModelKey = partyModels[0];
            // 同步 leader 身份快照
            leaderNode.CharacterId = (serverChars != null && serverChars.Count > 0) ? (int)serverChars[0].Id : 0;
            // When ModelView or its EntityKey is absent, the key is built from the id, so id 42
            // gives "char:42".
            leaderNode.EntityKey = (serverChars != null && serverChars.Count > 0) ? (serverChars[0].ModelView?.EntityKey ?? $"char:{serverChars[0].Id}") : null;
            leaderNode.GlobalPosition = leaderPos;
            // 首次主动调贴图工序(复用 ReloadModel)
            leaderNode.ReloadModel();
            if (serverChars != null && serverChars.Count > 0)
            {
                // A null name is passed as an empty string, and the title comes from
                // TitleNetClient.ResolveDisplayTitle.
                leaderNode.SetCharacterInfo(serverChars[0].Name ?? "", TitleNetClient.ResolveDisplayTitle(serverChars[0]));
                // 首参绑武器贴图
                leaderNode.SetWeaponFromEquip(serverChars[0].EquipmentSlots, serverChars[0].Model);
                // 本尊官方 wearInfo 舞台化
                leaderNode.SetOfficialWardrobe(serverChars[0].Model, serverChars[0].OfficialWardrobeJson);
                // 诊断日志:输出 leader 的服务器真数据
                var __c0 = serverChars[0];
                // Derived may be null, in which case the log shows hp as 0/0.
                int __h = __c0.Derived?.CurrentHp ?? 0;
                int __hm = __c0.Derived?.MaxHp ?? 0;
                GameLog.D($"[SceneManager·M-NET-1] leader 服务器真数据 · character_id={__c0.Id} · name={__c0.Name} · model={__c0.Model} · level={__c0.Level} · hp={__h}/{__hm}");
            }

            // The leader is added only when the Player node was found under YSortLayer. Followers
            // are still built from index 1, so index 0 has no node if the leader is missing.
            members.Add(leaderNode);
        }

        // 剩余成员生成新 CharacterEntity
        for (int i = 1; i < partyModels.Count; i++)
        {
            // Indices past the session characters get CharacterId = i and a null EntityKey. The
            // five-model fallback therefore gives followers ids 1 to 4.
            var member = new CharacterEntity
            {
				ModelKey = partyModels[i],
                CharacterId = (serverChars != null && i < serverChars.Count) ? (int)serverChars[i].Id : i,
                EntityKey = (serverChars != null && i < serverChars.Count) ? (serverChars[i].ModelView?.EntityKey ?? $"char:{serverChars[i].Id}") : null,
                Speed = 400f,
                GlobalPosition = leaderPos,
                // 队伍成员首帧不立即合图,延后方向预热
                LazyDirectionPrewarm = true
            };
            // The follower joins the sort layer before its name, weapon and wardrobe are applied,
            // so those setters run on a node already in the tree.
            _ySort.AddChild(member);
            // 账号角色用真实 name/称谓/model 覆盖默认占位
            if (serverChars != null && i < serverChars.Count)
            {
                member.SetCharacterInfo(serverChars[i].Name ?? "", TitleNetClient.ResolveDisplayTitle(serverChars[i]));
                member.SetWeaponFromEquip(serverChars[i].EquipmentSlots, serverChars[i].Model);
                member.SetOfficialWardrobe(serverChars[i].Model, serverChars[i].OfficialWardrobeJson);
            }
            members.Add(member);
        }

        // Members are passed leader first, then followers in party order.
        PartyManager.Instance.InitParty(members);
        GameLog.D($"[SceneManager] 队伍初始化完成，共 {members.Count} 人");
    }

    /// <summary>
    /// 按已登录会话确定当前场景号：优先取授权落点，其次取队长角色的 MapId。
    /// 角色数据同源 ClientStore。
    /// </summary>
    private void ApplyPlayerSession()
    {
        // AuthorizedPlacement 已授权场景为最高权威；
        // leader.MapId 降为占位兜底。
        var auth = ContentPlayer.AuthorizedPlacement;
        // A placement with SceneId above 0 takes priority and also sets the instance owner and nav
        // layer. Its X/Y are only logged here, not applied.
        if (auth != null && auth.SceneId > 0)
        {
            CurrentSceneId = auth.SceneId;
            // 单一赋值点落副本身份
            CurrentInstanceOwnerId = auth.InstanceOwnerId;
            CurrentNavLayer = auth.NavLayer;
            GameLog.D($"[SceneManager] ApplyPlayerSession · AuthorizedPlacement scene={auth.SceneId} owner={auth.InstanceOwnerId} navLayer={auth.NavLayer} pos=({auth.X},{auth.Y})");
            return;
        }
        // Fallback to the leader character's MapId, which resets instance owner and nav layer to
        // 0. If neither source has a scene, CurrentSceneId and the related fields keep their
        // values.
        var ch = GetLeaderCharacter();
        if (ch != null && ch.MapId > 0)
        {
            CurrentSceneId = ch.MapId;
            CurrentInstanceOwnerId = 0; // 世界顶层新会话归主
            CurrentNavLayer = 0; // 归主
            GameLog.D($"[SceneManager] v0.0.73 · ApplyPlayerSession · leader.MapId={ch.MapId} · pos=({ch.PosX},{ch.PosY})");
        }
    }

    /// <summary>
    /// 返回要上场的角色：优先队伍布局里指定的队长，没有就退第一个上场角色。
    /// 从 <see cref="ClientStore"/> 读，保证身份数据来自同一真相源。
    /// </summary>
    private static CharacterDto GetLeaderCharacter()
    {
        var store = ClientStore.Instance;
        // Returns null when there are no characters.
        if (store == null || store.Characters == null || store.Characters.Count == 0)
            return null;
        var layout = store.PartyLayout;
        // The layout's leader id is matched against each character's Id. If the layout is absent,
        // has no id or matches no one, the first character is used.
        if (layout != null && layout.LeaderCharacterId > 0)
        {
            foreach (var c in store.Characters)
                if (c.Id == layout.LeaderCharacterId) return c;
        }
        return store.Characters[0];
    }

    /// <summary>
    /// 读 ClientStore.Characters;0 角色时返回 null。
    /// </summary>
    private static List<CharacterDto> GetSessionCharacters()
    {
        var store = ClientStore.Instance;
        // Returns null rather than an empty list, so callers test for null only. Otherwise it
        // returns the store's own list object, so indices match ClientStore.Characters.
        if (store == null || store.Characters == null || store.Characters.Count == 0)
            return null;
        return store.Characters;
    }

    // ==================== 可行走点查找 ====================

    private static Vector2I? FindNearestWalkable(AStarGrid2D grid, Rect2I region, Vector2I target)
    {
        // 螺旋扩散，逐圈查找最近的可行走格
        for (int radius = 1; radius < 50; radius++)
        {
            // Searches square rings of growing radius from 1 to 49; the target cell itself (radius
            // 0) is never tested. Radius 1 checks 8 cells and radius 2 checks 16. It returns null
            // when no free cell lies within those rings and the region.
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    // Skips cells inside the ring, keeping only those on its perimeter, where |dx|
                    // or |dy| equals the radius.
                    if (Math.Abs(dx) != radius && Math.Abs(dy) != radius) continue;
                    var p = new Vector2I(target.X + dx, target.Y + dy);
                    // 区域边界校验
                    if (!region.HasPoint(p)) continue;
                    // The first free cell in a ring wins, in order of dx then dy. At radius 1,
                    // (-1,-1) is tested before (1,0), so the result is nearest by ring, not by
                    // exact distance.
                    if (!grid.IsPointSolid(p)) return p;
                }
            }
        }
        return null;
    }

    // ==================== 遮罩过渡 ====================

    private async Task Fade(float from, float to)
    {
        // Without a fade rect the task completes at once and nothing is animated.
        if (_fadeRect == null) return;
        var tween = CreateTween();
        // Animates only the alpha channel of the rect's color, from `from` to `to` over 0.3
        // seconds. Awaiting the Finished signal makes callers wait for the whole fade.
        tween.TweenProperty(_fadeRect, "color:a", to, 0.3f).From(from);
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    private MovieTheaterHost EnsureMovieTheaterHost()
    {
        // Reuses the host only while the node is still valid; a freed host is replaced by a new
        // one.
        if (_movieTheaterHost != null && GodotObject.IsInstanceValid(_movieTheaterHost))
            return _movieTheaterHost;

        _movieTheaterHost = new MovieTheaterHost { Name = "MovieTheaterHost" };
        // The host is linked to this manager before it is added as a child.
        _movieTheaterHost.AttachSceneManager(this);
        AddChild(_movieTheaterHost);
        return _movieTheaterHost;
    }

    private MovieScriptPlayer EnsureMovieScriptPlayerCore()
    {
        // Recreated whenever the previous player was freed or never made.
        if (_movieScriptPlayer == null || !GodotObject.IsInstanceValid(_movieScriptPlayer))
        {
            _movieScriptPlayer = new MovieScriptPlayer { Name = "MovieScriptPlayer" };
            // The lambdas are passed instead of values, so the player reads this manager and the
            // current _camera when it calls them.
            _movieScriptPlayer.BindDependencies(EnsureMovieTheaterHost(), () => this, () => _camera);
            AddChild(_movieScriptPlayer);
        }
        return _movieScriptPlayer;
    }

    /// <summary>
    /// 获取/创建影片脚本播放器与双轨热更新预览（根级子节点，独立于场景卸载）
    /// </summary>
    private MovieScriptPlayer EnsureMovieScriptPlayer()
    {
        // Requesting the player also guarantees the hot-reload preview node exists.
        var player = EnsureMovieScriptPlayerCore();
        EnsureHotReloadPreview();
        return player;
    }

    private MovieScriptHotReloadPreview EnsureHotReloadPreview()
    {
        var player = EnsureMovieScriptPlayerCore();
        if (_hotReloadPreview != null && GodotObject.IsInstanceValid(_hotReloadPreview))
            return _hotReloadPreview;

        _hotReloadPreview = new MovieScriptHotReloadPreview { Name = "MovieScriptHotReloadPreview" };
        // The preview is bound to the player returned by EnsureMovieScriptPlayerCore at creation
        // time.
        _hotReloadPreview.BindPlayer(player);
        AddChild(_hotReloadPreview);
        return _hotReloadPreview;
    }

    internal void ResolveMovieTheaterHostLayers(out Node mountRoot, out Node2D origShadowLayer, out Node2D origYSort)
    {
        origShadowLayer = _shadowLayer;
        origYSort = _ySort;
        // Mount root fallback order: parent of _ySort, then parent of the shadow layer, then the
        // game root, then this node's parent.
        mountRoot = _ySort?.GetParent()
                    ?? _shadowLayer?.GetParent()
                    ?? GetGameRoot()
                    ?? GetParent();
    }

    /// <summary>
    /// 进入影片剧场前获取世界隔离锁；嵌套 preload take_scene 只会增引用，不会叠快照。
    /// </summary>
    public void AcquireNarrativeWorldIsolation(string owner)
    {
        // A blank owner maps to "default", and names are trimmed, so " a " and "a" share one
        // count.
        var key = string.IsNullOrWhiteSpace(owner) ? "default" : owner.Trim();
        _narrativeIsolationTokens.TryGetValue(key, out var current);
        // Per-owner counts are kept next to one global count. Actors are isolated only on the
        // global 0 → 1 step, so nested acquires do not repeat it.
        _narrativeIsolationTokens[key] = current + 1;

        var previous = _narrativeIsolationRefCount;
        _narrativeIsolationRefCount++;
        if (previous == 0)
            SyncNarrativeWorldIsolation(true);
    }

    public void ReleaseNarrativeWorldIsolation(string owner)
    {
        var key = string.IsNullOrWhiteSpace(owner) ? "default" : owner.Trim();
        // Releasing an unknown owner or one at zero does nothing, so extra releases cannot lower
        // the global count.
        if (!_narrativeIsolationTokens.TryGetValue(key, out var current) || current <= 0)
            return;

        if (current == 1)
            _narrativeIsolationTokens.Remove(key);
        else
            _narrativeIsolationTokens[key] = current - 1;

        // The global count is clamped at 0. Example: acquire A twice, then release A once, leaves
        // the count at 1 and the world still isolated; the second release reaches 0 and lifts
        // isolation.
        _narrativeIsolationRefCount = Math.Max(0, _narrativeIsolationRefCount - 1);
        if (_narrativeIsolationRefCount == 0)
            SyncNarrativeWorldIsolation(false);
    }

    private void SyncNarrativeWorldIsolation(bool isolated)
    {
        // Each receiver is null-checked, so absent managers are skipped.
        NpcManager.Instance?.SetNarrativeIsolated(isolated);
        _mapMonsters?.SetNarrativeIsolated(isolated);
        _mapChests?.SetNarrativeIsolated(isolated);
        _remotePlayers?.SetNarrativeIsolated(isolated);
        PartyManager.Instance?.SetNarrativeIsolated(isolated);
    }

    /// <summary>
    /// 影片剧场开场 → 冻结/隐藏场景、记录导航与相机快照（渐开由 FadePoint 等脚本驱动）。
    /// </summary>
    public void ApplyMovieTheaterWorldIsolation(bool isolate, bool hideEnvAnimation, out MovieWorldSnapshot snapshot)
    {
        // 确保 MapEnvironmentFxTopLayer 已找到
        var topLayerForSnapshot = _mapEnvironmentFx?.GetParent()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer")
                                  ?? GetGameRoot()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer");

        // A snapshot is always produced, even when isolate is false. Missing layer nodes record as
        // visible (true), so a later restore shows them.
        snapshot = new MovieWorldSnapshot
        {
            Valid = true,
            ScriptType = isolate ? MovieScriptType.TheaterPlay : MovieScriptType.WorldMap,
            OrigSceneId = CurrentSceneId,
            OrigYSortVisible = _ySort != null && GodotObject.IsInstanceValid(_ySort) ? _ySort.Visible : true,
            OrigShadowVisible = _shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer) ? _shadowLayer.Visible : true,
            OrigMapEnvProcess = _mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx) && _mapEnvironmentFx.IsProcessing(),
            OrigMapEnvTopVisible = topLayerForSnapshot != null && GodotObject.IsInstanceValid(topLayerForSnapshot) ? topLayerForSnapshot.Visible : true,
            OrigHudActive = UIManager.Instance?.IsHUDVisibleForTheater ?? true,
            CameraPosition = _camera != null && GodotObject.IsInstanceValid(_camera) ? _camera.GlobalPosition : Vector2.Zero,
            CameraZoom = _camera != null && GodotObject.IsInstanceValid(_camera) ? _camera.Zoom : Vector2.One,
            CameraGroundZoom = _camera != null && GodotObject.IsInstanceValid(_camera) ? _camera.GroundZoom : 1.0f,
            CameraTarget = _camera != null && GodotObject.IsInstanceValid(_camera) ? _camera.Target : null,
            PartyLeaderPos = _partyLeader != null && GodotObject.IsInstanceValid(_partyLeader) ? _partyLeader.GlobalPosition : Vector2.Zero,
            PartyLeaderDir = _partyLeader != null && GodotObject.IsInstanceValid(_partyLeader) ? _partyLeader.FacingDir : 0,
            AppliedEnvFreeze = false
        };

        // A non-isolating call only records the snapshot, marked WorldMap, which the restore
        // method ignores.
        if (!isolate)
            return;

        // Navigation is cancelled and the leader stopped and unfollowed, so it does not keep
        // moving while the world layers are hidden.
        NavPlanExecutor.Cancel();

        _partyLeader?.StopMove();
        _partyLeader?.CancelFollow();

        if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
            _ySort.Visible = false;

        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
            _shadowLayer.Visible = false;

        // Environment effects are frozen only when hideEnvAnimation is set.
        if (!hideEnvAnimation) return;

        if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
        {
            _mapEnvironmentFx.PauseAmbientSounds();
            _mapEnvironmentFx.SetProcess(false);
        }

        var topLayer = _mapEnvironmentFx?.GetParent()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer")
                       ?? GetGameRoot()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer");
        if (topLayer != null && GodotObject.IsInstanceValid(topLayer))
            topLayer.Visible = false;

        // Set only after the freeze, so the restore undoes environment changes only when this call
        // made them.
        snapshot.AppliedEnvFreeze = true;
    }

    /// <summary>
    /// True while the mask is bound to a theater layer node that is still alive.
    /// </summary>
    internal bool IsTheaterMapMaskBound =>
        _theaterMapMaskTarget != null && GodotObject.IsInstanceValid(_theaterMapMaskTarget);

    internal bool IsTheaterMapMaskHidden => _theaterMapMaskHidden;

    private static bool CanLoadSceneMap(int targetSceneId, string path)
    {
        // A map counts as loadable if its local file exists, or if the store holds a tile manifest
        // for the scene with a non-zero SourceMapUid.
        if (AssetPaths.MapExists(path))
            return true;

        var manifest = ClientStore.Instance?.GetMapTileManifest(targetSceneId);
        return manifest != null && manifest.SourceMapUid != 0;
    }

    /// <summary>
    /// 把大地图负向遮罩绑定到剧场 MovieYSortLayer，使 PartyLeader 在遮挡段与剧场底图一起被遮。
    /// 仅剧场切图 / take_scene 后调用；forceReload=true 时即使节点未换也重载当前场景图。
    /// </summary>
    internal void BindMapMaskToTheaterLayer(Node2D theaterYSort, bool forceReload = false)
    {
        if (_mapMask == null || !GodotObject.IsInstanceValid(_mapMask)) return;
        if (theaterYSort == null || !GodotObject.IsInstanceValid(theaterYSort)) return;

        // Skips rebinding when already bound to the same layer and shown, unless forceReload asks
        // for a reload.
        if (!forceReload && _theaterMapMaskTarget == theaterYSort && !_theaterMapMaskHidden)
            return;

        // The target is recorded even while the mask is hidden, so a later world restore knows it
        // had been moved.
        _theaterMapMaskTarget = theaterYSort;
        _mapMask.SetYSortLayer(theaterYSort, _mapParser);

        if (_theaterMapMaskHidden)
        {
            // When hidden, the mask is rebound and then unloaded, so showing it later loads onto
            // the theater layer.
            _mapMask.UnloadMap();
            return;
        }

        if (CurrentSceneId > 0)
        {
            var path = AssetPaths.ClientAsset($"maps/{CurrentSceneId}.map");
            if (CanLoadSceneMap(CurrentSceneId, path))
            {
                // The map is loaded around the camera position, or the leader's if the camera is
                // gone. Both missing gives a null position.
                var camPos = _camera != null && GodotObject.IsInstanceValid(_camera)
                    ? _camera.GlobalPosition
                    : _partyLeader?.GlobalPosition;
                _mapMask.LoadMap(path, camPos);
            }
        }
    }

    /// <summary>
    /// 剧场收尾时把大地图遮罩挂回物理大世界 _ySort，并按当前逻辑场景重载。
    /// </summary>
    internal void RestoreMapMaskToWorldLayer(bool forceReload = false)
    {
        // Both flags are read before being cleared. The map is reloaded only if the mask had been
        // moved or hidden, or if forceReload is set.
        var wasBound = _theaterMapMaskTarget != null;
        var wasHidden = _theaterMapMaskHidden;

        // Theater flags are cleared even when the mask or _ySort is invalid, so theater state does
        // not carry over.
        _theaterMapMaskHidden = false;
        _theaterMapMaskTarget = null;

        if (_mapMask == null || !GodotObject.IsInstanceValid(_mapMask)) return;
        if (_ySort == null || !GodotObject.IsInstanceValid(_ySort)) return;

        _mapMask.SetYSortLayer(_ySort, _mapParser);

        if (wasBound || wasHidden || forceReload)
        {
            if (CurrentSceneId > 0)
            {
                var path = AssetPaths.ClientAsset($"maps/{CurrentSceneId}.map");
                if (CanLoadSceneMap(CurrentSceneId, path))
                {
                    var camPos = _camera != null && GodotObject.IsInstanceValid(_camera)
                        ? _camera.GlobalPosition
                        : _partyLeader?.GlobalPosition;
                    _mapMask.LoadMap(path, camPos);
                }
            }
        }
    }

    /// <summary>
    /// 隐藏/显示大地图负向遮罩。官方隐藏多子地图等会黑屏的场景，由 movie_hide_all_main_field 剧场路径驱动。
    /// false 时尽量绑到当前剧场最顶层 Movie YSortLayer，使影片遮挡段自然压在主角之上。
    /// </summary>
    internal void SetTheaterMapMaskHidden(bool hideMask)
    {
        // Setting the current state again is a no-op, so repeated calls cause no reload.
        if (_theaterMapMaskHidden == hideMask)
            return;

        _theaterMapMaskHidden = hideMask;
        if (_mapMask == null || !GodotObject.IsInstanceValid(_mapMask))
            return;

        if (hideMask)
        {
            _mapMask.UnloadMap();
            return;
        }

        // Showing the mask prefers the live theater layer. Otherwise it falls back to the world
        // layer with the current scene; with neither, the mask stays unloaded.
        var theaterYSort = _movieTheaterHost?.MovieYSortLayer;
        if (theaterYSort != null && GodotObject.IsInstanceValid(theaterYSort))
        {
            BindMapMaskToTheaterLayer(theaterYSort, forceReload: true);
            return;
        }

        if (_ySort != null && GodotObject.IsInstanceValid(_ySort) && CurrentSceneId > 0)
        {
            _mapMask.SetYSortLayer(_ySort, _mapParser);
            var path = AssetPaths.ClientAsset($"maps/{CurrentSceneId}.map");
            if (CanLoadSceneMap(CurrentSceneId, path))
            {
                var camPos = _camera != null && GodotObject.IsInstanceValid(_camera)
                    ? _camera.GlobalPosition
                    : _partyLeader?.GlobalPosition;
                _mapMask.LoadMap(path, camPos);
            }
        }
    }

    /// <summary>
    /// 影片剧场收尾 → 还原物理世界可见性、环境动效、导航模式与相机快照。
    /// 上线仅附加「冻结、遮罩」动作，收尾即「原样还原」。
    /// </summary>
    public void RestoreMovieTheaterWorldIsolation(in MovieWorldSnapshot snapshot)
    {
        // Only TheaterPlay snapshots are restored; WorldMap snapshots from non-isolating calls and
        // invalid ones are ignored.
        if (!snapshot.Valid || snapshot.ScriptType != MovieScriptType.TheaterPlay)
            return;

        if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
            _ySort.Visible = snapshot.OrigYSortVisible;

        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
            _shadowLayer.Visible = snapshot.OrigShadowVisible;

        // Environment state is put back only when the isolation call froze it, restoring both
        // top-layer visibility and processing.
        if (snapshot.AppliedEnvFreeze)
        {
            var topLayer = _mapEnvironmentFx?.GetParent()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer")
                           ?? GetGameRoot()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer");
            if (topLayer != null && GodotObject.IsInstanceValid(topLayer))
                topLayer.Visible = snapshot.OrigMapEnvTopVisible;

            if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
            {
                _mapEnvironmentFx.SetProcess(snapshot.OrigMapEnvProcess);
                _mapEnvironmentFx.ResumeAmbientSounds();
            }
        }

        // If the theater left the original scene, that scene is reloaded around the saved camera
        // position. Otherwise only the mask is moved back to the world layer.
        if (snapshot.OrigSceneId > 0 && CurrentSceneId != snapshot.OrigSceneId)
            RestoreTheaterOriginalMapSync(snapshot.OrigSceneId, snapshot.CameraPosition);
        else
            RestoreMapMaskToWorldLayer();

        // 相机快照还原
        if (_camera != null && GodotObject.IsInstanceValid(_camera))
        {
            // The saved camera target may have been freed meanwhile; in that case the camera
            // follows the leader.
            var target = snapshot.CameraTarget != null && GodotObject.IsInstanceValid(snapshot.CameraTarget)
                ? snapshot.CameraTarget
                : _partyLeader;
            // A saved ground zoom of 0.01 or less is passed as null.
            _camera.RestoreTheaterSnapshot(
                snapshot.CameraPosition,
                snapshot.CameraZoom,
                target,
                snapshot.CameraGroundZoom > 0.01f ? snapshot.CameraGroundZoom : null);
        }

        // 队长位置与朝向还原（剧场只还原，不参与任何玩家逻辑）
        if (_partyLeader != null && GodotObject.IsInstanceValid(_partyLeader))
        {
            // The leader is teleported only when it is more than 1 pixel from its saved spot
            // (squared distance above 1).
            if (_partyLeader.GlobalPosition.DistanceSquaredTo(snapshot.PartyLeaderPos) > 1f)
                _partyLeader.TeleportTo(snapshot.PartyLeaderPos);
            if (_partyLeader.FacingDir != snapshot.PartyLeaderDir)
                _partyLeader.SetFacing(snapshot.PartyLeaderDir);
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 影片剧场切图（官方 create_theater … require_real_map / set_controllable 演出脚本）
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 剧场内切换到下一张真实大地图（官方瓦片坐标）。
    /// 失败时不改变当前场景，剧本安全继续。
    /// </summary>
    public async Task<bool> SwitchTheaterSceneMapAsync(int targetSceneId, int tileX, int tileY, bool useOfficialBottomUp = true, bool isJumpBack = false, bool? useSceneMusicOverride = null)
    {
        // If the synchronous switch fails, false is returned with no frame wait, and the current
        // scene is left as it was.
        if (!SwitchTheaterSceneMapSyncCore(targetSceneId, tileX, tileY, useOfficialBottomUp, isJumpBack, useSceneMusicOverride))
            return false;

        // The prewarm wait needs the SceneTree, so it runs only when this node is in the tree.
        if (IsInsideTree())
            await WaitTheaterViewportPrewarmAsync();

        return true;
    }

    /// <summary>
    /// Lua/movie 官方 map 坐标切图重载 — 不依赖传送点或瓦片向上翻转。
    /// </summary>
    public async Task<bool> SwitchTheaterSceneMapAsync(
        int targetSceneId,
        Vector2 centerWorldPos,
        bool isJumpBack = false,
        bool? useSceneMusicOverride = null)
    {
        if (!SwitchTheaterSceneMapSyncCore(targetSceneId, centerWorldPos, isJumpBack, useSceneMusicOverride))
            return false;

        if (IsInsideTree())
            await WaitTheaterViewportPrewarmAsync();

        return true;
    }

    internal Task PrewarmTheaterViewportAsync()
    {
        // Outside the tree, returns an already completed task.
        if (!IsInsideTree())
            return Task.CompletedTask;

        return WaitTheaterViewportPrewarmAsync();
    }

    private async Task WaitTheaterViewportPrewarmAsync()
    {
        // Waits one process frame before measuring, so the switch's changes are in place first.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        const int maxAttempts = 15;

        if (_mapParser == null || !GodotObject.IsInstanceValid(_mapParser))
            return;

        // Falls back to 1600×900 when the game size is not positive. The size is divided by zoom,
        // so zoom 2 checks an 800×450 world area.
        var vw = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
        var vh = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
        // Zoom values of 0.05 or less are treated as 1, which avoids a huge check area.
        var zk = _camera != null && GodotObject.IsInstanceValid(_camera) && _camera.Zoom2D > 0.05f ? _camera.Zoom2D : 1f;
        var viewSz = new Vector2(vw / zk, vh / zk);

        // Up to 15 attempts, each re-reading the camera position. Each attempt checks the area,
        // prewarms it synchronously, checks again, then waits a frame. The method ends quietly if
        // the area never loads.
        for (int i = 0; i < maxAttempts; i++)
        {
            var pos = _camera != null && GodotObject.IsInstanceValid(_camera)
                ? _camera.GlobalPosition
                : Vector2.Zero;
            var corners = new Rect2(
                pos - viewSz * 0.5f,
                viewSz);

            if (_mapParser.IsAreaLoaded(corners))
                break;

            _mapParser.PrewarmAreaSync(pos, viewSz);

            // 检查预热是否成功（纹理命中或实例化成功则跳出）
            if (_mapParser.IsAreaLoaded(corners))
                break;

            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    internal bool SwitchTheaterSceneMapSyncCore(
        int targetSceneId,
        int tileX,
        int tileY,
        bool useOfficialBottomUp = true,
        bool isJumpBack = false,
        bool? useSceneMusicOverride = null)
    {
        // Scene ids of 0 or below are rejected and the current scene is kept.
        if (targetSceneId <= 0)
        {
            GameLog.W($"[SceneManager·Movie] SwitchTheaterSceneMapAsync 非法场景 ID={targetSceneId}，安全忽略");
            return false;
        }

        // The alias is resolved before building the path, and the load check uses the resolved id.
        var resolvedSceneId = MovieScriptConstants.ResolveOfficialSceneMapAlias(targetSceneId);
        var path = AssetPaths.ClientAsset($"maps/{resolvedSceneId}.map");
        if (!CanLoadSceneMap(resolvedSceneId, path))
        {
            GameLog.W($"[SceneManager·Movie] SwitchTheaterSceneMapAsync 目标地图不存在 scene={targetSceneId}(resolved={resolvedSceneId}) path={path}，保留当前场景不变");
            return false;
        }

        Vector2 centerWorldPos = Vector2.Zero;
        int worldX, worldY;

        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
        {
            // The map is loaded before converting coordinates, so MapSize reflects the target map.
            _mapParser.LoadMap(path);
            // For bottom-up tiles the map height is the anchor, so tile Y counts from the bottom;
            // otherwise 0 is passed.
            var mapHeightForAnchor = useOfficialBottomUp ? _mapParser.MapSize.Y : 0f;
            (worldX, worldY) = MovieScriptConstants.OfficialTileToWorldPixel(tileX, tileY, mapHeightForAnchor);
            centerWorldPos = new Vector2(worldX, worldY);
            return ApplyLoadedTheaterMapSync(resolvedSceneId, path, centerWorldPos, isJumpBack, useSceneMusicOverride);
        }
        else
        {
            (worldX, worldY) = MovieScriptConstants.OfficialTileToWorldPixel(tileX, tileY);
            centerWorldPos = new Vector2(worldX, worldY);
            return ApplyLoadedTheaterMapSync(resolvedSceneId, path, centerWorldPos, isJumpBack, useSceneMusicOverride);
        }
    }

    /// <summary>
    /// 剧场内切图 — 中心坐标重载 (使用大世界地图的实际坐标)。
    /// </summary>
    internal bool SwitchTheaterSceneMapSyncCore(
        int targetSceneId,
        Vector2 centerWorldPos,
        bool isJumpBack = false,
        bool? useSceneMusicOverride = null)
    {
        if (targetSceneId <= 0)
        {
            GameLog.W($"[SceneManager·Movie] SwitchTheaterSceneMapAsync 非法场景 ID={targetSceneId}，安全忽略");
            return false;
        }

        var resolvedSceneId = MovieScriptConstants.ResolveOfficialSceneMapAlias(targetSceneId);
        var path = AssetPaths.ClientAsset($"maps/{resolvedSceneId}.map");
        if (!CanLoadSceneMap(resolvedSceneId, path))
        {
            GameLog.W($"[SceneManager·Movie] SwitchTheaterSceneMapAsync 目标地图不存在 scene={targetSceneId}(resolved={resolvedSceneId}) path={path}，保留当前场景不变");
            return false;
        }

        // This overload takes a world position as is, with no tile conversion. The parser loads
        // the map only when present.
        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
            _mapParser.LoadMap(path);

        // The result of ApplyLoadedTheaterMapSync is the result of the switch.
        return ApplyLoadedTheaterMapSync(resolvedSceneId, path, centerWorldPos, isJumpBack, useSceneMusicOverride);
    }
}
