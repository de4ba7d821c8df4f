/*
 * Mirrors other players on the current map from server pushes, with no local decision-making.
 * OnSync takes each map_player_sync push for the map bound by BindScene, queues entered or changed
 * players, updates movement targets and frees the nodes of players who left; a Full push clears
 * everything and queues the new list instead. _Process then creates at most one queued avatar per
 * frame and eases every avatar's node toward its server position with frame-rate-independent
 * smoothing, or along a platform path while a platform locks movement. BindScene has to run before
 * anything is drawn, because OnSync drops pushes while the scene node is null or the map id
 * differs. Narrative isolation hides avatars and remembers their earlier visibility, including
 * avatars created while isolation is on.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Systems;

/// <summary>
/// 他图客户端表现层 · 纯跟随（无自主AI）
///
/// 跟随路径：
///   1 推送注册：TryRegisterPush 一次性注册 "map_player_sync"
///   2 生命周期：建房后 BindScene(mapId, ySort) · 场景切走 ClearAll
///   3 分包表现：
///     移动 moved=(pos) 每帧按时间无关指数平滑逼近服务端坐标
///     离开 left=(id) QueueFree·索引移除
///     全量（进图/重连） 清空重建
/// </summary>
public partial class RemotePlayerManager : Node
{
    private const string RemoteTitle = "入世新人";
    /// <summary>
    /// Smoothing rate per second: at 60 fps with multiplier 1 each frame covers 1 - exp(-12/60),
    /// about 18% of the remaining distance.
    /// </summary>
    private const float SmoothK = 12f;
    /// <summary>
    /// Within this many pixels of the target the avatar snaps onto it and stops its walk animation.
    /// </summary>
    private const float ArriveEps = 1f;

    public static RemotePlayerManager Instance { get; private set; }
    /// <summary>
    /// Keyed by the same id that GetAvatarNode compares with the local account id; holds only
    /// avatars already created, while queued ones live in _pendingAppearances.
    /// </summary>
    private readonly Dictionary<long, Avatar> _players = new();
    /// <summary>
    /// Visibility each avatar had when isolation began, restored when it ends.
    /// </summary>
    private readonly Dictionary<long, bool> _narrativeSavedVis = new();
    /// <summary>
    /// Latest DTO per player waiting for AddPlayer; keying by id lets a newer push for the same
    /// player replace an older one.
    /// </summary>
    private readonly Dictionary<long, MapPlayerDto> _pendingAppearances = new();
    private Node2D _ySort;       // BindScene 绑定的场景节点
    /// <summary>
    /// Pushes whose MapId differs are ignored; it stays 0 until BindScene sets it.
    /// </summary>
    private int _boundMap;
    /// <summary>
    /// Set only after the handler is registered, so calls made before the network autoload exists
    /// can retry.
    /// </summary>
    private bool _registered;
    private bool _narrativeIsolated;

    /// <summary>
    /// Per-player state: the scene node plus the last applied appearance values, which
    /// ApplyAppearance compares against to skip unchanged work.
    /// </summary>
    private sealed class Avatar
    {
        public CharacterEntity Node;
        public Vector2 Target;     // 服务端权威坐标（本帧 target）
        /// <summary>
        /// Keeps the fractional position between frames; the node itself is placed on rounded
        /// coordinates, so smoothing from the node would lose sub-pixel progress.
        /// </summary>
        public Vector2 ExactPos;   // 客户端连续坐标（不 Round）
        public string Model;
        public string WardrobeJson;
        public string EquipmentJson;
        public int? ClassicRideShapeId;
        public int? ClassicRideOrnamentId;
        public string ClassicRideDyeJson = "{}";
        public bool HasXiangruiEquipped;
        public float MoveSpeedMultiplier = 1f;
        public MapPlatformRiderDto PlatformRider;
        /// <summary>
        /// Tick (ms) when platform state arrived; with PlatformDuration it gives the interpolation
        /// progress in _Process.
        /// </summary>
        public ulong PlatformReceived;
        public double PlatformDuration;
        /// <summary>
        /// Low-pass filtered heading, so facing does not flicker when the step direction jitters.
        /// </summary>
        public Vector2 SmoothedDir = Vector2.Down;
    }

    public override void _Ready()
    {
        Instance = this;
        // The network autoload may not exist yet; BindScene calls this again.
        TryRegisterPush();
    }

    public override void _Process(double delta)
    {
        // 战斗场景中不驱动他人角色
        if (SceneManager.Instance?.IsInBattle == true) return;
        // Only one avatar is built per frame, so a Full push listing 30 players finishes over 30
        // frames.
        if (_pendingAppearances.Count > 0)
        {
            // 每帧最多创建一个，摊到多帧。
            var deferred = _pendingAppearances.First();
            // Removed before AddPlayer so the same entry is not taken again; dictionary order
            // decides which player comes first.
            _pendingAppearances.Remove(deferred.Key);
            AddPlayer(deferred.Value);
        }
        if (_players.Count == 0) return;
        // 每帧平滑逼近 target 表现位置（渐近 · 不硬切）
        foreach (var kv in _players)
        {
            var av = kv.Value;
            if (av.Node == null || !GodotObject.IsInstanceValid(av.Node)) continue;
            // A movement-locked platform rider ignores Target and moves linearly from the rider
            // start to its end by elapsed time, e.g. RemainingMs 2000 and 500 ms elapsed puts it
            // 25% of the way.
            if (av.PlatformRider is { MovementLocked: true } rider)
            {
                // A duration of 0 or less jumps straight to the end point.
                float progress = av.PlatformDuration > 0
                    ? Mathf.Clamp((float)((Time.GetTicksMsec() - av.PlatformReceived) / av.PlatformDuration), 0f, 1f)
                    : 1f;
                av.ExactPos = new Vector2(rider.WorldX, rider.WorldY)
                    .Lerp(new Vector2(rider.TargetWorldX, rider.TargetWorldY), progress);
                av.Node.GlobalPosition = av.ExactPos.Round();
                av.Node.SetMoveSpeedScale(1f);
                av.Node.SetMoving(false);
                continue;
            }
            // If the node was moved more than 4 px away from ExactPos by other code, adopt the
            // node's position so smoothing starts from where it is drawn.
            if (av.ExactPos.DistanceTo(av.Node.GlobalPosition) > 4f)
                av.ExactPos = av.Node.GlobalPosition;

            Vector2 old = av.ExactPos;
            Vector2 remote = av.Target - old;
            float len = remote.Length();
            if (len > ArriveEps)
            {
                // NaN or infinity falls back to 1; otherwise the multiplier is held to 1..1.35.
                float multiplier = float.IsFinite(av.MoveSpeedMultiplier)
                    ? Mathf.Clamp(av.MoveSpeedMultiplier, 1f, 1.35f)
                    : 1f;
                // Mathf.Exp 时间无关指数平滑
                float rate = 1f - Mathf.Exp(-SmoothK * multiplier * (float)delta);
                av.ExactPos = old.Lerp(av.Target, rate);
                av.Node.GlobalPosition = av.ExactPos.Round();
                // Direction comes from the gap before this step's move.
                Vector2 dir = remote / len;
                // Each frame the heading moves 30% toward the new direction before being turned
                // into a facing.
                av.SmoothedDir = av.SmoothedDir.Lerp(dir, 0.3f);
                av.Node.SetMoveSpeedScale(multiplier);
                av.Node.SetMoving(true);
                av.Node.SetFacingDir(CharacterEntity.VectorToDir(av.SmoothedDir.Normalized()));
            }
            else
            {
                // Inside ArriveEps the avatar snaps exactly onto the target, so it never creeps
                // forever.
                av.ExactPos = av.Target;
                av.Node.GlobalPosition = av.ExactPos.Round();
                av.Node.SetMoveSpeedScale(1f);
                av.Node.SetMoving(false);
            }
        }
    }

    /// <summary>注册推送回调（可重复调用，只注册一次）</summary>
    public void TryRegisterPush()
    {
        if (_registered) return;
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null) return;
        net.RegisterPushHandler<MapPlayerSyncDto>("map_player_sync", OnSync);
        _registered = true;
        GameLog.D("[presence·client] 注册 MapPlayerSync 推送回调 OK");
    }

    /// <summary>
    /// 绑定渲染场景（建房后调·mapId=当前图 ySort=场景节点）
    /// 重绑同图（重连）走 ClearAll · 等服务端 Full 重建
    /// </summary>
    public void BindScene(int mapId, Node2D ySort)
    {
        // ClearAll drops the previous scene's avatars; when rebinding the same map, the next Full
        // push rebuilds them.
        _ySort = ySort; _boundMap = mapId; ClearAll(); TryRegisterPush();
        GameLog.D($"[presence·client] BindScene · map={mapId} ySort={(ySort==null?"NULL":"OK")}");
    }

    /// <summary>
    /// Riders are matched by account id; avatars not listed get a null rider and return to normal
    /// smoothing. Each call restarts every avatar's platform timer, and queued players that are not
    /// yet created receive nothing.
    /// </summary>
    public void ApplyPlatformState(MapPlatformStateDto state)
    {
        foreach (var entry in _players)
        {
            var avatar = entry.Value;
            avatar.PlatformRider = state.Riders.FirstOrDefault(r => r.AccountId == entry.Key);
            avatar.PlatformReceived = Time.GetTicksMsec();
            avatar.PlatformDuration = state.RemainingMs;
            // Only riders get a ZIndex from the source sort band; the ZIndex of others is left as
            // it was.
            if (avatar.PlatformRider != null)
                avatar.Node.ZIndex = OfficialMapPlatformController.SourceSortBand(avatar.PlatformRider.Render.SourceOrderLayer);
        }
    }

    /// <summary>清空全部远端角色节点（离图 / 同图重建）</summary>
    public void ClearAll()
    {
        foreach (var a in _players.Values)
            if (a.Node != null && GodotObject.IsInstanceValid(a.Node)) a.Node.QueueFree();
        _players.Clear();
        // Queued appearances and saved visibility go too, so a later isolation exit or frame
        // cannot act on players from the cleared set.
        _pendingAppearances.Clear();
        _narrativeSavedVis.Clear();
    }

    /// <summary>
    /// 剧情/镜头控制时临时隔离他人角色。只隐藏本地渲染节点；
    /// 多次开关不会覆盖“原本是否可见”的真实记录。
    /// </summary>
    public void SetNarrativeIsolated(bool isolated)
    {
        // A repeated call with the same state returns here, so saved visibility is never
        // overwritten with already-hidden values.
        if (_narrativeIsolated == isolated) return;
        _narrativeIsolated = isolated;
        if (isolated)
        {
            _narrativeSavedVis.Clear();
            foreach (var kv in _players)
            {
                if (kv.Value.Node == null || !GodotObject.IsInstanceValid(kv.Value.Node)) continue;
                _narrativeSavedVis[kv.Key] = kv.Value.Node.Visible;
                kv.Value.Node.SetVisible(false);
            }
            return;
        }
        foreach (var kv in _players)
        {
            if (kv.Value.Node == null || !GodotObject.IsInstanceValid(kv.Value.Node)) continue;
            // Players with no saved entry become visible; those with an entry get back what they
            // had.
            bool visible = !_narrativeSavedVis.TryGetValue(kv.Key, out var saved) || saved;
            kv.Value.Node.SetVisible(visible);
        }
        _narrativeSavedVis.Clear();
    }

    /// <summary>
    /// 按账号取角色节点：本机账号返回本地玩家，其它账号返回远端角色节点（不存在或已失效时为 null）。
    /// </summary>
    public Node2D GetAvatarNode(long playerId)
    {
        var cs = ClientStore.Instance;
        // The local account resolves to the local player node, not a remote avatar.
        if (cs?.AccountId != null && (long)cs.AccountId == playerId) return Player.Instance;
        if (!_players.TryGetValue(playerId, out var av) || !GodotObject.IsInstanceValid(av.Node)) return null;
        return av.Node;
    }

    private void OnSync(MapPlayerSyncDto dto)
    {
        if (dto == null) return;
        // Resource manifests and NPC visuals are applied before the map check, so they take effect
        // even from pushes for another map.
        if (dto.TileManifest != null || dto.MapBgm != null)
            ClientStore.Instance?.ApplyMapResourceManifest(dto.MapId, dto.TileManifest, dto.MapBgm);
        if (dto.SceneNpcViews != null)
            ClientStore.IngestSceneNpcVisuals(dto.SceneNpcViews, dto.ModelBindings);
        if (dto.MapId != _boundMap)
        {
            GameLog.D($"[presence·client] 跳非当前图推送 · dto.map={dto.MapId} bound={_boundMap}");
            return;
        }
        // Without a scene node nothing can be drawn, so the push is dropped, not queued.
        if (_ySort == null) { GameLog.E("[presence·client] OnSync · _ySort=NULL · 跳"); return; }
        // 图同步先缓存身体 / 部件素材。
        BaseModelHd.Ingest(dto.ModelBindings);
        if (dto.Full && dto.SceneEffects != null)
            MapEnvironmentEffectManager.IngestServerSceneEffects(dto.SceneEffects);
        // A Full push replaces the whole set: it clears, queues Entered and returns, so its Moved,
        // Left and AppearanceChanged lists are not processed.
        if (dto.Full)
        {
            ClearAll();
            foreach (var p in dto.Entered)
            {
                BaseModelHd.IngestView(p.ModelView);
                BaseModelHd.RegisterEntityAlias(p.Model + "_普通", p.ModelView);
                _pendingAppearances[p.PlayerId] = p;
            }
            GameLog.D($"[presence·client] 全量进图 · map={dto.MapId} 同图他人={dto.Entered.Count}");
            return;
        }
        foreach (var p in dto.Entered)
        {
            BaseModelHd.IngestView(p.ModelView);
            BaseModelHd.RegisterEntityAlias(p.Model + "_普通", p.ModelView);
            _pendingAppearances[p.PlayerId] = p;
        }
        // Appearance changes go through the same queue; AddPlayer sees the existing avatar and
        // only reapplies appearance.
        foreach (var p in dto.AppearanceChanged)
        {
            BaseModelHd.IngestView(p.ModelView);
            BaseModelHd.RegisterEntityAlias(p.Model + "_普通", p.ModelView);
            _pendingAppearances[p.PlayerId] = p;
        }
        foreach (var m in dto.Moved)
        {
            // Moves for a queued player update its DTO so creation uses the newest position; a
            // multiplier of 0.01 or less keeps the previous value.
            if (_pendingAppearances.TryGetValue(m.PlayerId, out var pending))
            {
                pending.X = m.X;
                pending.Y = m.Y;
                pending.Flying = m.Flying;
                if (m.MoveSpeedMultiplier > 0.01f)
                    pending.MoveSpeedMultiplier = m.MoveSpeedMultiplier;
            }
            if (_players.TryGetValue(m.PlayerId, out var av))
            {
                av.Target = new Vector2(m.X, m.Y);
                if (m.MoveSpeedMultiplier > 0.01f)
                    av.MoveSpeedMultiplier = Mathf.Clamp(m.MoveSpeedMultiplier, 1f, 1.35f);
                // Taking flight drops any platform rider, returning the avatar to normal
                // smoothing.
                av.Node.SetFlying(m.Flying);
                if (m.Flying)
                    av.PlatformRider = null;
            }
        }
        foreach (var id in dto.Left)
        {
            // Clearing the queue too stops a player who left from being created on a later frame.
            _pendingAppearances.Remove(id);
            if (_players.TryGetValue(id, out var av))
            {
                if (GodotObject.IsInstanceValid(av.Node)) av.Node.QueueFree();
                _players.Remove(id);
            }
        }
        if (dto.Entered.Count > 0 || dto.AppearanceChanged.Count > 0 || dto.Left.Count > 0)
            GameLog.D($"[presence·client] 增量 · +{dto.Entered.Count} 外观更新={dto.AppearanceChanged.Count} ~{dto.Moved.Count} -{dto.Left.Count} · 现存={_players.Count}");
    }

    /// <summary>
    /// E.g. 0.5 becomes 1, 2 becomes 1.35, and 0 or NaN become 1.
    /// </summary>
    private static float SanitizeSpeedMultiplier(float multiplier) =>
        float.IsFinite(multiplier) && multiplier > 0.01f
            ? Mathf.Clamp(multiplier, 1f, 1.35f)
            : 1f;

    /// <summary>
    /// 合成远端角色的有效穿搭 JSON：去掉 classic_move_speed；
    /// 骑乘时移除经典坐骑键，否则按同步的经典坐骑形象 / 挂件 / 染色补上顶层信号。
    /// JSON 无效时原样返回。
    /// </summary>
    private static string BuildEffectiveWardrobeJson(MapPlayerDto player)
    {
        var raw = string.IsNullOrWhiteSpace(player.OfficialWardrobeJson)
            ? "{}"
            : player.OfficialWardrobeJson;
        Dictionary<string, string> values;
        try
        {
            // Only a flat object of string values parses; anything else throws JsonException and
            // the raw text goes back unchanged, classic_move_speed included. A literal null yields
            // an empty map.
            values = JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new();
        }
        catch (JsonException)
        {
            return raw;
        }
        values.Remove("classic_move_speed");
        // Mounted if the flag is set or the wardrobe has a mount value that is neither blank nor
        // "0".
        bool mounted = player.HasXiangruiEquipped
            || (values.TryGetValue("mount", out var mount)
                && !string.IsNullOrWhiteSpace(mount)
                && mount != "0");
        if (mounted)
        {
            // 坐骑与经典坐骑形象互斥：丢弃经典坐骑相关键。
            foreach (var key in new[] { "classic_ride_shape", "classic_ride_ornament", "classic_ride_dye", "classic_ride_war" })
                values.Remove(key);
        }
        else if (player.ClassicRideShapeId is int rs and >= 500 and <= 510
                 && !values.ContainsKey("classic_ride_shape"))
        {
            // Reached only for a shape id in 500..510 when the wardrobe has no classic_ride_shape;
            // an existing key wins.
            values["classic_ride_shape"] = rs.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (player.ClassicRideOrnamentId is int ornamentId && ornamentId > 0)
            {
                // The id from MountNetClient lookup is preferred; without it, the raw id is kept
                // only within 7000..7102, otherwise no ornament key is written.
                var meta = DORSAREN.Net.MountNetClient.TryGetOrnament(ornamentId);
                int? authorityOrnamentId = meta != null
                    ? meta.OrnamentId
                    : (ornamentId is >= 7000 and <= 7102 ? ornamentId : null);
                if (authorityOrnamentId is int shown)
                    values["classic_ride_ornament"] = shown.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrWhiteSpace(player.ClassicRideDyeJson)
                && player.ClassicRideDyeJson != "{}")
                values["classic_ride_dye"] = player.ClassicRideDyeJson;
        }
        // An emptied map is written as "{}" so comparisons with stored wardrobe strings stay
        // stable.
        return values.Count == 0
            ? "{}"
            : JsonSerializer.Serialize(values);
    }

    private void AddPlayer(MapPlayerDto p)
    {
        // For a known player only the target and appearance change; the node is not snapped, so
        // _Process eases it to the new spot.
        if (_players.TryGetValue(p.PlayerId, out var existing))
        {
            existing.Target = new Vector2(p.X, p.Y);
            ApplyAppearance(existing, p);
            existing.Node.SetFlying(p.Flying);
            return;
        }
        var target = new Vector2(p.X, p.Y);
        // Speed, wardrobe and dye are normalised up front so the node and the stored Avatar hold
        // identical values for later comparison.
        float multiplier = SanitizeSpeedMultiplier(p.MoveSpeedMultiplier);
        string effectiveWardrobeJson = BuildEffectiveWardrobeJson(p);
        string dye = string.IsNullOrWhiteSpace(p.ClassicRideDyeJson) ? "{}" : p.ClassicRideDyeJson;
        BaseModelHd.IngestView(p.ModelView);
        BaseModelHd.RegisterEntityAlias(p.Model + "_普通", p.ModelView);
        var ch = new CharacterEntity
        {
            Name = $"RemotePlayer_{p.PlayerId}",
            ModelKey = p.Model + "_普通",
            EntityKey = p.ModelView?.EntityKey ?? $"map_player:{p.PlayerId}",
            ExternallyDriven = true,
            LazyDirectionPrewarm = true,
            GlobalPosition = target       // 先摆位置再入树：入树即在正确坐标上画首帧
        };
        ch.CosmeticOwner = false;
        ch.SetMoveSpeedScale(multiplier);
        // 入树前先装上骑乘表现。
        ch.ApplyClassicRidePresence(
            p.ClassicRideShapeId, p.ClassicRideOrnamentId, dye, p.HasXiangruiEquipped);
        ch.SetOfficialWardrobe(p.Model, effectiveWardrobeJson);
        // AddChild needs _ySort, which OnSync checked when the push arrived.
        _ySort.AddChild(ch);
        ch.GlobalPosition = target.Round();
        // immediate: true puts the node straight into its flying state on creation.
        ch.SetFlying(p.Flying, immediate: true);
        string title = p.Title ?? RemoteTitle;
        ch.SetCharacterInfo(p.Name ?? "", title);
        ch.SetWeaponFromEquip(p.EquipmentSlots, p.Model);
        _players[p.PlayerId] = new Avatar
        {
            Node = ch,
            Target = target,
            ExactPos = target,
            Model = p.Model,
            WardrobeJson = effectiveWardrobeJson,
            EquipmentJson = JsonSerializer.Serialize(p.EquipmentSlots),
            MoveSpeedMultiplier = multiplier,
            ClassicRideShapeId = p.ClassicRideShapeId,
            ClassicRideOrnamentId = p.ClassicRideOrnamentId,
            ClassicRideDyeJson = dye,
            HasXiangruiEquipped = p.HasXiangruiEquipped
        };
        // An avatar created during isolation records its visibility and is hidden, so exiting
        // isolation restores it like the others.
        if (_narrativeIsolated)
        {
            _narrativeSavedVis[p.PlayerId] = ch.Visible;
            ch.SetVisible(false);
        }
        GameLog.D($"[presence·client] +玩家 · account={p.PlayerId} name={p.Name} model={p.Model} pos=({p.X},{p.Y}) speedMult={multiplier:F2}");
    }

    /// <summary>
    /// Name, title and speed are reapplied every time; ride presence only when a ride value
    /// changed; model, weapon and wardrobe work only when model, wardrobe JSON or equipment JSON
    /// differs.
    /// </summary>
    private static void ApplyAppearance(Avatar avatar, MapPlayerDto player)
    {
        string title = player.Title ?? RemoteTitle;
        avatar.Node.SetCharacterInfo(player.Name ?? "", title);
        string equipmentJson = JsonSerializer.Serialize(player.EquipmentSlots);
        float multiplier = SanitizeSpeedMultiplier(player.MoveSpeedMultiplier);
        string effectiveWardrobeJson = BuildEffectiveWardrobeJson(player);
        string officialDye = string.IsNullOrWhiteSpace(player.ClassicRideDyeJson)
            ? "{}"
            : player.ClassicRideDyeJson;
        // Dye is compared after normalising blank to "{}", matching what AddPlayer stored.
        bool rideChanged = avatar.ClassicRideShapeId != player.ClassicRideShapeId
            || avatar.ClassicRideOrnamentId != player.ClassicRideOrnamentId
            || avatar.ClassicRideDyeJson != officialDye
            || avatar.HasXiangruiEquipped != player.HasXiangruiEquipped;
        avatar.MoveSpeedMultiplier = multiplier;
        avatar.Node.SetMoveSpeedScale(multiplier);
        if (rideChanged)
        {
            avatar.ClassicRideShapeId = player.ClassicRideShapeId;
            avatar.ClassicRideOrnamentId = player.ClassicRideOrnamentId;
            avatar.ClassicRideDyeJson = officialDye;
            avatar.HasXiangruiEquipped = player.HasXiangruiEquipped;
            avatar.Node.ApplyClassicRidePresence(
                player.ClassicRideShapeId, player.ClassicRideOrnamentId,
                officialDye, player.HasXiangruiEquipped);
        }
        if (avatar.Model == player.Model
            && avatar.WardrobeJson == effectiveWardrobeJson
            && avatar.EquipmentJson == equipmentJson)
            return;
        BaseModelHd.IngestView(player.ModelView);
        BaseModelHd.RegisterEntityAlias(player.Model + "_普通", player.ModelView);
        avatar.Node.EntityKey = player.ModelView?.EntityKey ?? $"map_player:{player.PlayerId}";
        // A model swap reloads only when a previous model is known and differs.
        if (avatar.Model != null && avatar.Model != player.Model)
        {
            avatar.Node.ModelKey = player.Model + "_普通";
            avatar.Node.ReloadModel();
        }

        // Computed before the stored values are overwritten below, since those overwrites would
        // make the comparison always false.
        bool wardrobeImageChanged = avatar.Model != player.Model
            || avatar.WardrobeJson != effectiveWardrobeJson;
        if (avatar.Model != player.Model || avatar.EquipmentJson != equipmentJson)
            avatar.Node.SetWeaponFromEquip(player.EquipmentSlots, player.Model);
        if (wardrobeImageChanged)
            avatar.Node.SetOfficialWardrobe(player.Model, effectiveWardrobeJson);
        avatar.Model = player.Model;
        avatar.WardrobeJson = effectiveWardrobeJson;
        avatar.EquipmentJson = equipmentJson;
        GameLog.I($"[presence·client] remote appearance applied · account={player.PlayerId} model={player.Model} weapon_slots={player.EquipmentSlots.Count}");

        // Everything after this only logs; an empty wardrobe logs a skip.
        if (!wardrobeImageChanged) return;
        if (string.IsNullOrEmpty(effectiveWardrobeJson)
            || effectiveWardrobeJson == "{}")
        {
            GameLog.D($"[presence·client] remote wardrobe preload skipped · account={player.PlayerId} reason=empty");
            return;
        }
        GameLog.I($"[presence·client] remote wardrobe changed · account={player.PlayerId} model={player.Model} jsonBytes={effectiveWardrobeJson.Length} load=current_action_direction");
    }
}
