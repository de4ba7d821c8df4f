/*
 * Sets up and tears down a separate drawing stage for scripted movie scenes on top of, or in place
 * of, the game world. EnterIsolation and ResumeFromBattle both call MountIsolationLayersAndWorld.
 * That method asks the SceneManager, or the standalone nodes stored by BindStandaloneStage, to
 * hide the world and capture a MovieWorldSnapshot, then adds four layers under a mount parent and
 * binds ActorPool to them. ExitIsolation is the one full teardown: it clears actors, frees the
 * layers, restores the world and HUD, resets every flag and then raises events. SuspendForBattle
 * does the same teardown but keeps the snapshot and options so a later resume can restore the
 * original pre-movie values. The scene tint is kept in pending fields and applied whenever layers
 * exist.
 */
using System;
using Godot;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 电影剧场无业务逻辑宿主（Node）——只负责：
/// 1. 持有 / 创建 / 释放隔离层（MapMaskHostLayer · MovieYSortLayer）；
/// 2. 应用与恢复：ActorPool.ClearAll / YSort & Shadow visible / Map env freeze
///    / m_mapMask 世界归属 / HUD mode / Dialogue 关闭；
/// 3. 对外提供 ExitIsolation（异常收口唯一公共入口）。
///
/// 严禁：自己 LoadScene / 改摄像机 / 处理战斗 / 构造台词。
/// </summary>
[Godot.ScriptPath("res://client/scripts/MovieScript/MovieTheaterHost.cs")]
public partial class MovieTheaterHost : Node
{
    /// <summary>
    /// When set and still a valid instance, world isolation, restoration and map-mask moves go
    /// through this manager; otherwise the standalone node fields are used instead.
    /// </summary>
    private SceneManager _sceneManager;

    /// <summary>
    /// World state captured when layers are mounted. It is Valid only while isolation is applied
    /// and is reset to default by both ExitIsolation and SuspendForBattle.
    /// </summary>
    private MovieWorldSnapshot _snapshot;
    /// <summary>
    /// Copy of _snapshot taken at battle suspension. ResumeFromBattle overlays its original values
    /// on the freshly captured world, and the return-origin queries read it while suspended.
    /// </summary>
    private MovieWorldSnapshot _suspendedWorldSnapshot;
    private MovieTheaterOptions _suspendedOptions;
    /// <summary>
    /// Copied from the options on enter or resume; IsInputBlocked reports it only while IsActive is
    /// true.
    /// </summary>
    private bool _effectiveBlockWorldInput;
    /// <summary>
    /// True only when a mount switched the UI into theater mode, so the restore paths switch the
    /// HUD back only when this host switched it.
    /// </summary>
    private bool _appliedHudMode;
    /// <summary>
    /// Re-entry guard for ExitIsolation; it is set before any teardown step and cleared last in its
    /// finally block.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Set by ForceAbortIfActive just before it calls ExitIsolation, so that exit raises
    /// TheaterAborted. Enter, resume and the exit itself clear it.
    /// </summary>
    private bool _forceAborted;
    private ShaderMaterial _sceneDiscolorMaterial;
    private BackBufferCopy _sceneDiscolorBbc;
    private Sprite2D _sceneDiscolorSprite;
    /// <summary>
    /// The pending tint values outlive the layers: SetSceneDiscolor stores them, and every mount
    /// reapplies them to the newly created nodes.
    /// </summary>
    private bool _pendingSceneDiscolorActive;
    private uint _pendingSceneDiscolorRgb24;
    private float _pendingSceneDiscolorAlpha;
    /// <summary>
    /// Nodes bound by BindStandaloneStage. They are read only when no valid SceneManager is
    /// attached.
    /// </summary>
    private Node _standaloneMountRoot;
    private Node2D _standaloneYSort;
    private Node2D _standaloneShadowLayer;
    private Node2D _standaloneTopFxLayer;

    /// <summary>当前隔离层是否已应用。</summary>
    public bool IsActive { get; private set; }

    /// <summary>战斗挂起期间只冻结现场，不释放剧场隔离。</summary>
    public bool IsSuspendedForBattle { get; private set; }

    /// <summary>存在剧场期间独占的隔离状态脏标志。</summary>
    public bool HasDirtyIsolationState =>
        IsActive ||
        IsSuspendedForBattle ||
        _snapshot.Valid ||
        _appliedHudMode ||
        MovieYSortLayer != null ||
        MovieShadowLayer != null ||
        MapMaskHostLayer != null;

    /// <summary>当前剧场剧本类型。</summary>
    public MovieScriptType CurrentScriptType { get; private set; } = MovieScriptType.FullStage;

    /// <summary>剧场生效期间是否屏蔽世界输入（玩家 / 相机响应 / 小地图）。</summary>
    public bool IsInputBlocked => IsActive && _effectiveBlockWorldInput;

    /// <summary>剧场动画的独立父层（GridMapParser.m_mapMask 的临时归属）。</summary>
    public Node2D MapMaskHostLayer { get; private set; }

    /// <summary>剧场期间场景色场：SceneDiscolor—BBC + Sprite2D + ShaderMaterial。</summary>
    public Node2D SceneDiscolorLayer { get; private set; }

    /// <summary>剧场独立 Y-Sort 主层。</summary>
    public Node2D MovieYSortLayer { get; private set; }

    /// <summary>剧场独立投影层。</summary>
    public Node2D MovieShadowLayer { get; private set; }

    /// <summary>
    /// Replaced only after a mount succeeds. SuspendForBattle saves it so a resume without explicit
    /// options reuses it.
    /// </summary>
    public MovieTheaterOptions CurrentOptions { get; private set; } = MovieTheaterOptions.FullStageDefaults();

    /// <summary>
    /// Bound to the new Y-sort and shadow layers on each mount, and cleared before those layers are
    /// freed so actors never outlive their parents.
    /// </summary>
    public MovieActorPool ActorPool { get; } = new MovieActorPool();

    /// <summary>
    /// 剧场被异常中止（强制脏恢复）时发出，先于 TheaterExited。
    /// </summary>
    public event Action<string> TheaterAborted;

    /// <summary>
    /// 剧场隔离退出时发出（正常与中止路径均发出）。
    /// </summary>
    public event Action TheaterExited;

    /// <summary>
    /// WS 手动 movie.theater.exit 收口路径等场景下，
    /// 在 Host 仍 Active 时提前读取快照中缓存的 OrigSceneId。
    /// 必须在 ExitIsolation 清空快照前调用。
    /// </summary>
    public MovieWorldSnapshot CurrentSnapshot => _snapshot;

    /// <summary>
    /// Reads the live snapshot, which is reset to default by exit and suspension. After either call
    /// this returns 0, so callers must read it beforehand.
    /// </summary>
    public int SnapshotOrigSceneId => _snapshot.OrigSceneId;

    /// <summary>
    /// 捕获快照中缓存的原场景主相机位置。
    /// </summary>
    public Vector2 SnapshotOrigCameraPosition => _snapshot.CameraPosition;

    /// <summary>
    /// 由 SceneManager 持有时绑定引用，供剧场退出后恢复隔离状态使用。
    /// </summary>
    internal void AttachSceneManager(SceneManager sceneManager) => _sceneManager = sceneManager;

    /// <summary>GodotStageHost 模式：Host 自身 reparent 到场景根后绑定原场景节点，隔离改在原场景上做。</summary>
    public void BindStandaloneStage(Node mountRoot, Node2D origYSort, Node2D origShadowLayer, Node2D topFxLayer = null)
    {
        // Only stores references. It must be called before a mount for standalone mode to hide and
        // restore these nodes; without it the layers mount under the parent and nothing is hidden.
        _standaloneMountRoot = mountRoot;
        _standaloneYSort = origYSort;
        _standaloneShadowLayer = origShadowLayer;
        _standaloneTopFxLayer = topFxLayer;
    }

    public override void _ExitTree()
    {
        // Leaving the tree forces a full teardown so the world is not left hidden; when no dirty
        // state exists the call does nothing.
        ForceAbortIfActive("host_exit_tree");
        base._ExitTree();
    }

    /// <summary>
    /// 应用剧场隔离层。
    /// 若已有脏状态先回滚再重进。
    /// </summary>
    public bool EnterIsolation(MovieTheaterOptions options = null)
    {
        // Any leftover state, including a battle suspension, is torn down first. If the previous
        // theater was active or suspended, that exit raises TheaterExited before the new mount.
        if (HasDirtyIsolationState)
            ExitIsolation("reenter");

        options ??= MovieTheaterOptions.FullStageDefaults();
        // Only FullStage scripts hide the world, clear bubbles and close dialogue; other types
        // mount their layers over a visible world.
        bool isolateWorld = options.ScriptType == MovieScriptType.FullStage;
        bool hideEnv = options.EffectiveHideAnimation;
        bool hideHud = options.EffectiveHideHud;
        _effectiveBlockWorldInput = options.EffectiveBlockWorldInput;
        _forceAborted = false;
        // Suspension state is cleared so a fresh entry never resumes an earlier battle suspension.
        IsSuspendedForBattle = false;
        _suspendedWorldSnapshot = default;
        _suspendedOptions = null;
        try
        {
            // The flags below are set only after the mount returns, so a throwing mount leaves
            // IsActive false.
            MountIsolationLayersAndWorld(options, isolateWorld, hideEnv, hideHud, null);
            CurrentOptions = options;
            CurrentScriptType = options.ScriptType;
            IsActive = true;
            GameLog.I($"[MovieTheaterHost] EnterIsolation scriptType={CurrentScriptType} hideEnv={hideEnv} hideHud={hideHud} blockInput={_effectiveBlockWorldInput}");
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[MovieTheaterHost] EnterIsolation 中途异常，执行精确部分回滚: {ex.Message}");
            // The mount may already have set _snapshot, layers or HUD mode, so the dirty check
            // passes. Because IsActive and IsSuspendedForBattle are both false here, this rollback
            // raises no events. The exception is then rethrown, whereas ResumeFromBattle returns
            // false instead.
            ExitIsolation("enter_partial_rollback");
            throw;
        }
    }

    public bool SuspendForBattle()
    {
        // Returns false only when there is nothing to suspend. A second call while already
        // suspended returns true and changes nothing.
        if (!IsActive && !HasDirtyIsolationState)
            return false;
        if (IsSuspendedForBattle)
            return true;

        // Saved before teardown because _snapshot is reset to default below.
        _suspendedWorldSnapshot = _snapshot;
        _suspendedOptions = CurrentOptions;
        // Each teardown phase has its own try, so a failure in one is logged and the later phases
        // still run.
        try { ActorPool.ClearAll(); }
        catch (Exception ex)
        { GameLog.W($"[MovieTheaterHost] SuspendForBattle ActorPool.ClearAll 异常: {ex.Message}"); }
        // The layers are freed now and rebuilt by ResumeFromBattle.
        DetachTheaterLayers();
        try
        {
            // The world is restored for the battle even though the theater continues afterwards;
            // the saved copy keeps the pre-movie values.
            if (_snapshot.Valid)
            {
                if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
                    _sceneManager.RestoreMovieTheaterWorldIsolation(in _snapshot);
                else
                    RestoreStandaloneIsolation(in _snapshot);
            }
            // Moves the map mask back from the theater layer to the world layer.
            if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
                _sceneManager.RestoreMapMaskToWorldLayer(false);
        }
        catch (Exception ex)
        { GameLog.W($"[MovieTheaterHost] SuspendForBattle RestoreWorld 异常: {ex.Message}"); }
        try
        {
            if (_appliedHudMode)
            {
                UIManager.Instance?.SetMovieTheaterMode(false);
                DirectorNarrativeFloatingBar.SetTheaterSuppressed(false);
            }
        }
        catch (Exception ex)
        { GameLog.W($"[MovieTheaterHost] SuspendForBattle RestoreHud 异常: {ex.Message}"); }
        // The state is reset by hand instead of calling ExitIsolation, so no TheaterExited fires
        // and the suspended fields survive.
        _appliedHudMode = false;
        _effectiveBlockWorldInput = false;
        _snapshot = default;
        IsActive = false;
        IsSuspendedForBattle = true;
        GameLog.I("[MovieTheaterHost] SuspendForBattle 已挂起剧场隔离并保留世界快照");
        return true;
    }

    public bool ResumeFromBattle(
        MovieTheaterOptions options = null,
        MovieWorldSnapshot? preservedWorldSnapshot = default)
    {
        // Already active is a successful no-op. The method does not require a prior suspension:
        // from a clean state it mounts with the defaults and a fresh capture.
        if (IsActive)
            return true;
        // Options precedence is the argument, then those saved at suspension, then FullStage
        // defaults.
        var resumeOptions = options ?? _suspendedOptions ?? MovieTheaterOptions.FullStageDefaults();
        // The caller's snapshot wins when Valid, then the one saved at suspension, else null. For
        // example, with an invalid argument and a valid saved copy, the saved copy is used.
        MovieWorldSnapshot? worldSnapshot = preservedWorldSnapshot is { Valid: true }
            ? preservedWorldSnapshot
            : _suspendedWorldSnapshot.Valid ? _suspendedWorldSnapshot : null;
        bool isolateWorld = resumeOptions.ScriptType == MovieScriptType.FullStage;
        bool hideEnv = resumeOptions.EffectiveHideAnimation;
        bool hideHud = resumeOptions.EffectiveHideHud;
        _effectiveBlockWorldInput = resumeOptions.EffectiveBlockWorldInput;
        _forceAborted = false;
        try
        {
            // A non-null worldSnapshot has its original-state fields copied over the freshly
            // captured world inside the mount.
            MountIsolationLayersAndWorld(resumeOptions, isolateWorld, hideEnv, hideHud, worldSnapshot);
            CurrentOptions = resumeOptions;
            CurrentScriptType = resumeOptions.ScriptType;
            // Suspension is cleared only on success, so a failed resume still counts as suspended
            // inside the rollback.
            IsSuspendedForBattle = false;
            _suspendedWorldSnapshot = default;
            _suspendedOptions = null;
            IsActive = true;
            GameLog.I($"[MovieTheaterHost] ResumeFromBattle 恢复剧场隔离 scriptType={CurrentScriptType} origScene={_snapshot.OrigSceneId}");
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[MovieTheaterHost] ResumeFromBattle 异常，执行回滚: {ex.Message}");
            // IsSuspendedForBattle is still true here, so this exit raises TheaterExited (without
            // TheaterAborted) and discards the saved snapshot. The method returns false rather
            // than throwing.
            ExitIsolation("resume_battle_rollback");
            return false;
        }
    }

    public void DiscardBattleSuspension(string reason = "discard_battle_suspend")
    {
        // Returns early when no suspension or saved snapshot exists.
        if (!IsSuspendedForBattle && !_suspendedWorldSnapshot.Valid)
            return;
        // The suspension flags are cleared first, so the dirty check below only sees state from an
        // active theater. ExitIsolation then raises events only if IsActive was true.
        _suspendedWorldSnapshot = default;
        _suspendedOptions = null;
        IsSuspendedForBattle = false;
        if (HasDirtyIsolationState)
            ExitIsolation(reason);
        GameLog.I($"[MovieTheaterHost] DiscardBattleSuspension reason={reason}");
    }

    /// <summary>
    /// 读取剧场开启前快照记录的世界回房来源。
    /// origSceneId 与 origLeaderPos 来自同一份 MovieWorldSnapshot，避免剧情改场后误读旧源。
    /// 战斗挂起期间也必须返回挂起的原始快照。
    /// </summary>
    public bool TryGetActiveWorldReturnOrigin(out int origSceneId, out Vector2 origLeaderPos)
    {
        // The lookup order is the active snapshot, then the suspended one while suspended, then
        // whichever is still Valid. Every case requires a positive OrigSceneId.
        if (IsActive && _snapshot.Valid && _snapshot.OrigSceneId > 0)
        {
            origSceneId = _snapshot.OrigSceneId;
            origLeaderPos = _snapshot.PartyLeaderPos;
            return true;
        }

        if (IsSuspendedForBattle && _suspendedWorldSnapshot.Valid
            && _suspendedWorldSnapshot.OrigSceneId > 0)
        {
            origSceneId = _suspendedWorldSnapshot.OrigSceneId;
            origLeaderPos = _suspendedWorldSnapshot.PartyLeaderPos;
            return true;
        }

        // These fallbacks cover a snapshot left Valid while neither flag is set.
        if (_snapshot.Valid && _snapshot.OrigSceneId > 0)
        {
            origSceneId = _snapshot.OrigSceneId;
            origLeaderPos = _snapshot.PartyLeaderPos;
            return true;
        }

        if (_suspendedWorldSnapshot.Valid && _suspendedWorldSnapshot.OrigSceneId > 0)
        {
            origSceneId = _suspendedWorldSnapshot.OrigSceneId;
            origLeaderPos = _suspendedWorldSnapshot.PartyLeaderPos;
            return true;
        }

        // Returns false with zeroed outputs when no snapshot carries a positive scene id.
        origSceneId = 0;
        origLeaderPos = Vector2.Zero;
        return false;
    }

    /// <summary>
    /// 判断指定回房位姿是否允许由当前剧场世界快照接收。
    /// 无任何剧场快照时一律允许；剧场开启时只接受同一原场景号的来源。
    /// </summary>
    public bool CanAcceptWorldReturnPose(int sceneId)
    {
        // Non-positive ids are rejected even when no theater exists.
        if (sceneId <= 0)
            return false;
        // With no theater state at all, any positive scene id is accepted.
        if (!IsActive && !IsSuspendedForBattle && !_snapshot.Valid && !_suspendedWorldSnapshot.Valid)
            return true;

        // While active, only the active snapshot decides, even if a suspended copy also exists.
        if (IsActive)
            return _snapshot.Valid && _snapshot.OrigSceneId == sceneId;
        if (IsSuspendedForBattle)
            return _suspendedWorldSnapshot.Valid && _suspendedWorldSnapshot.OrigSceneId == sceneId;

        // With neither flag set, the decision falls back to whichever snapshot is still Valid.
        if (_snapshot.Valid)
            return _snapshot.OrigSceneId == sceneId;
        return _suspendedWorldSnapshot.Valid && _suspendedWorldSnapshot.OrigSceneId == sceneId;
    }

    /// <summary>
    /// 把最新 leaderPos / dir / camera 写回原场景号匹配的当前活动（或挂起）快照，
    /// 否则退出剧场时会回到旧 PartyLeaderPos。
    /// 返回值只表示是否有快照的源匹配并被写入。
    /// </summary>
    public bool SyncWorldReturnPose(int sceneId, Vector2 leaderPos, int facingDir, Vector2? camPos = null)
    {
        if (sceneId <= 0)
            return false;
        // Both snapshots are checked independently, so one call may update both. For example, if
        // both have OrigSceneId 12, SyncWorldReturnPose(12, …) writes each and returns true, while
        // sceneId 7 writes nothing and returns false.
        bool wrote = false;
        if (_snapshot.Valid && _snapshot.OrigSceneId == sceneId)
        {
            _snapshot.PartyLeaderPos = leaderPos;
            _snapshot.PartyLeaderDir = facingDir;
            // A null camPos keeps the stored camera position.
            if (camPos != null)
                _snapshot.CameraPosition = camPos.Value;
            wrote = true;
        }
        if (_suspendedWorldSnapshot.Valid && _suspendedWorldSnapshot.OrigSceneId == sceneId)
        {
            _suspendedWorldSnapshot.PartyLeaderPos = leaderPos;
            _suspendedWorldSnapshot.PartyLeaderDir = facingDir;
            if (camPos != null)
                _suspendedWorldSnapshot.CameraPosition = camPos.Value;
            wrote = true;
        }
        if (wrote)
            GameLog.D($"[MovieTheaterHost] SyncWorldReturnPose scene={sceneId} pos={leaderPos} dir={facingDir} cam={camPos}");
        return wrote;
    }

    private void MountIsolationLayersAndWorld(
        MovieTheaterOptions options,
        bool isolateWorld,
        bool hideEnv,
        bool hideHud,
        MovieWorldSnapshot? preservedWorldSnapshot)
    {
        // The mount parent and reference layers come from SceneManager when valid, otherwise from
        // the standalone binding.
        Node mountParent;
        Node2D yRef;
        Node2D shadowRef;
        MovieWorldSnapshot world;
        if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
        {
            // The SceneManager hides or freezes the world and returns the captured state, then
            // reports which node to mount under and which existing layers to line up with.
            _sceneManager.ApplyMovieTheaterWorldIsolation(isolateWorld, hideEnv, out world);
            _sceneManager.ResolveMovieTheaterHostLayers(out mountParent, out shadowRef, out yRef);
        }
        else
        {
            ApplyStandaloneIsolation(isolateWorld, hideEnv, out world);
            // Fallback chain: the bound mount root, then the host's parent, then the host itself.
            mountParent = _standaloneMountRoot ?? GetParent() ?? this;
            shadowRef = _standaloneShadowLayer;
            yRef = _standaloneYSort;
        }
        // Only the listed original-state fields are overlaid; any other field keeps the value just
        // captured.
        if (preservedWorldSnapshot is { Valid: true } preserved)
        {
            world.OrigSceneId = preserved.OrigSceneId;
            world.OrigYSortVisible = preserved.OrigYSortVisible;
            world.OrigShadowVisible = preserved.OrigShadowVisible;
            world.OrigMapEnvProcess = preserved.OrigMapEnvProcess;
            world.OrigMapEnvTopVisible = preserved.OrigMapEnvTopVisible;
            world.OrigHudActive = preserved.OrigHudActive;
            world.CameraPosition = preserved.CameraPosition;
            world.CameraZoom = preserved.CameraZoom;
            world.CameraGroundZoom = preserved.CameraGroundZoom;
            world.CameraTarget = preserved.CameraTarget;
            world.PartyLeaderPos = preserved.PartyLeaderPos;
            world.PartyLeaderDir = preserved.PartyLeaderDir;
        }
        _snapshot = world;
        // Guards against a null parent reported by the SceneManager.
        mountParent ??= this;

        // The defaults -50 for the shadow and 0 for Y-sort apply when a reference layer is missing
        // or freed.
        int refShadowIndexZ = shadowRef != null && GodotObject.IsInstanceValid(shadowRef)
            ? shadowRef.ZIndex
            : -50;
        int refYIndexZ = yRef != null && GodotObject.IsInstanceValid(yRef)
            ? yRef.ZIndex
            : 0;
        // 先铺地面（m_mapMask）再铺场景色场，最后铺投影与 Y-Sort；
        // 除 ZIndex 外还按子节点 tree order 调整位置。
        int desiredMapMaskZ = refYIndexZ > -60
            ? Math.Min(refShadowIndexZ - 1, -60)
            : refYIndexZ - 1;
        // Worked examples: refY 0 with refShadow -50 gives min(-51, -60) = -60. refY -70 gives
        // -71. refY -200 gives -201, which this clamp turns into -80, as it does for refShadow
        // -100 with refY 0 (min(-101, -60) = -101).
        if (desiredMapMaskZ <= -100)
            desiredMapMaskZ = -80;
        var mapMaskLayer = new Node2D
        {
            Name = "MapMaskHostLayer",
            ZIndex = desiredMapMaskZ
        };
        // With the default shadow Z of -50, the tint layer gets Z -51, just below the shadow
        // layer.
        var sceneDiscolorLayer = CreateSceneDiscolorLayer(refShadowIndexZ - 1);
        var shadowLayer = new Node2D
        {
            Name = "MovieShadowLayer",
            ZIndex = refShadowIndexZ
        };
        var yLayer = new Node2D
        {
            Name = "MovieYSortLayer",
            YSortEnabled = true,
            ZIndex = refYIndexZ
        };
        // The properties are set before AddChild so DetachTheaterLayers can still find and free
        // these nodes if attaching throws.
        MapMaskHostLayer = mapMaskLayer;
        SceneDiscolorLayer = sceneDiscolorLayer;
        MovieShadowLayer = shadowLayer;
        MovieYSortLayer = yLayer;
        // The layers are first appended at the end, then reordered below when the reference layers
        // are siblings.
        mountParent.AddChild(mapMaskLayer);
        mountParent.AddChild(sceneDiscolorLayer);
        mountParent.AddChild(shadowLayer);
        mountParent.AddChild(yLayer);
        // Example with siblings [A, Shadow, Y, mm, dc, sl, yl]: mm moves to Shadow's index 1,
        // giving [A, mm, Shadow, Y, dc, sl, yl]. dc moves to 2, giving [A, mm, dc, Shadow, Y, sl,
        // yl]. sl moves to Shadow's index 3 + 1 = 4, and yl lands after Y. Math.Min keeps each
        // target inside the child range.
        if (shadowRef != null && GodotObject.IsInstanceValid(shadowRef) && shadowRef.GetParent() == mountParent)
        {
            int layerIdx = Math.Max(0, shadowRef.GetIndex());
            mountParent.MoveChild(mapMaskLayer, layerIdx);
            int sceneColorIdx = Math.Min(mountParent.GetChildCount() - 1, mapMaskLayer.GetIndex() + 1);
            mountParent.MoveChild(sceneDiscolorLayer, sceneColorIdx);
            int shadowIdx = Math.Min(mountParent.GetChildCount() - 1, shadowRef.GetIndex() + 1);
            mountParent.MoveChild(shadowLayer, shadowIdx);
        }
        if (yRef != null && GodotObject.IsInstanceValid(yRef) && yRef.GetParent() == mountParent)
        {
            int yIdx = Math.Min(mountParent.GetChildCount() - 1, yRef.GetIndex() + 1);
            mountParent.MoveChild(yLayer, yIdx);
        }
        // Applies any tint set before this mount to the new nodes.
        ApplySceneDiscolorVisual();

        var parser = _sceneManager != null && GodotObject.IsInstanceValid(_sceneManager)
            ? _sceneManager.MapParser
            : null;
        // In standalone mode the parser is null, so the pool receives a null grid, a default
        // region and a map height of 0.
        ActorPool.BindLayers(yLayer, shadowLayer, parser?.AstarGrid, parser?.GridRegion ?? default, parser?.MapSize.Y ?? 0f);
        if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
            _sceneManager.BindMapMaskToTheaterLayer(yLayer, true);

        // Bubbles and open dialogue are cleared only when the world is isolated.
        if (isolateWorld)
        {
            var bubbleManager = BubbleManager.Instance;
            if (bubbleManager != null && GodotObject.IsInstanceValid(bubbleManager))
                bubbleManager.ClearAllMapBubbles();

            if (DialoguePanel.IsOpen)
            {
                var dp = DialoguePanel.Instance;
                if (dp != null && GodotObject.IsInstanceValid(dp))
                    dp.CloseDialogue();
            }
        }

        if (hideHud)
        {
            UIManager.Instance?.SetMovieTheaterMode(true);
            DirectorNarrativeFloatingBar.SetTheaterSuppressed(true);
            // Recorded so the restore paths undo the HUD mode only when it was applied here.
            _appliedHudMode = true;
        }
    }

    private void DetachTheaterLayers()
    {
        // Each layer is removed from its parent first so it leaves the tree at once, because
        // QueueFree only deletes at the end of the frame. Nulling the properties lets
        // HasDirtyIsolationState stop counting them.
        if (MovieYSortLayer != null && GodotObject.IsInstanceValid(MovieYSortLayer))
        {
            MovieYSortLayer.GetParent()?.RemoveChild(MovieYSortLayer);
            MovieYSortLayer.QueueFree();
        }
        MovieYSortLayer = null;
        if (MovieShadowLayer != null && GodotObject.IsInstanceValid(MovieShadowLayer))
        {
            MovieShadowLayer.GetParent()?.RemoveChild(MovieShadowLayer);
            MovieShadowLayer.QueueFree();
        }
        MovieShadowLayer = null;
        if (SceneDiscolorLayer != null && GodotObject.IsInstanceValid(SceneDiscolorLayer))
        {
            SceneDiscolorLayer.GetParent()?.RemoveChild(SceneDiscolorLayer);
            SceneDiscolorLayer.QueueFree();
        }
        SceneDiscolorLayer = null;
        // With these nulled, ApplySceneDiscolorVisual does nothing until the next mount, while the
        // pending tint values remain.
        _sceneDiscolorMaterial = null;
        _sceneDiscolorBbc = null;
        _sceneDiscolorSprite = null;
        if (MapMaskHostLayer != null && GodotObject.IsInstanceValid(MapMaskHostLayer))
        {
            MapMaskHostLayer.GetParent()?.RemoveChild(MapMaskHostLayer);
            MapMaskHostLayer.QueueFree();
        }
        MapMaskHostLayer = null;
    }

    public void SetSceneDiscolor(bool active, uint rgb24, float alpha)
    {
        _pendingSceneDiscolorActive = active;
        // Only 24 colour bits are kept and alpha is clamped to 0..1. For example, rgb24 0x12FF8040
        // becomes 0xFF8040, giving r 1.0, g 128/255 ≈ 0.502 and b 64/255 ≈ 0.251.
        _pendingSceneDiscolorRgb24 = rgb24 & 0xFFFFFFu;
        _pendingSceneDiscolorAlpha = Mathf.Clamp(alpha, 0f, 1f);
        // Applied at once if layers exist; otherwise the values wait for the next mount.
        ApplySceneDiscolorVisual();
    }

    private Node2D CreateSceneDiscolorLayer(int zIndex)
    {
        var root = new Node2D
        {
            Name = "MovieSceneDiscolorLayer",
            ZIndex = zIndex,
            Visible = false
        };
        // The BackBufferCopy copies the whole viewport into the back buffer so the shader on the
        // sprite can sample what is drawn below. The rect runs from -32768 to +32768 on both axes.
        var bbc = new BackBufferCopy
        {
            Name = "SceneDiscolorBbc",
            CopyMode = BackBufferCopy.CopyModeEnum.Viewport,
            Rect = new Rect2(-32768, -32768, 65536, 65536),
            Visible = false
        };
        root.AddChild(bbc);

        ShaderMaterial mat = null;
        try
        {
            var shader = ResourceLoader.Load<Shader>(
                "res://client/shaders/movie_script/movie_night_tint.gdshader");
            // If the shader cannot be loaded or loading throws, the material stays null and no
            // tint parameters are ever set on it.
            if (shader != null)
            {
                mat = new ShaderMaterial { Shader = shader };
                // SceneDiscolor 使用 tint_color + tint_alpha；
                // 显式 dark_amount=0，避免 Shader 默认值参与。
                mat.SetShaderParameter("dark_amount", 0f);
                mat.SetShaderParameter(
                    "tint_color", new Vector4(1f, 1f, 1f, 1f));
                mat.SetShaderParameter("tint_alpha", 0f);
            }
        }
        catch
        {
            mat = null;
        }

        // 用 1x1 白纹理作 Sprite2D.Texture 占位；
        // 真正颜色由 mat.tint_* 决定，Sprite2D 本身保持白色免叠加。
        var img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        img.SetPixel(0, 0, Colors.White);
        var whiteTex = ImageTexture.CreateFromImage(img);

        // A 1x1 texture scaled by 65536 from -32768 covers the same area as the copy rect.
        var sprite = new Sprite2D
        {
            Name = "SceneDiscolorSprite",
            Texture = whiteTex,
            Centered = false,
            Position = new Vector2(-32768, -32768),
            Scale = new Vector2(65536f, 65536f),
            Material = mat,
            Visible = false
        };
        root.AddChild(sprite);

        // The references are kept so ApplySceneDiscolorVisual can update this layer without
        // searching the tree.
        _sceneDiscolorBbc = bbc;
        _sceneDiscolorMaterial = mat;
        _sceneDiscolorSprite = sprite;
        return root;
    }

    /// <summary>
    /// 剧场 SceneDiscolor：BBC Viewport 采样 → ShaderMaterial.tint_* 混合。
    /// </summary>
    private void ApplySceneDiscolorVisual()
    {
        // Alpha at or below 0.001 counts as off. For example, alpha 0.0005 hides all three nodes
        // and sets tint_alpha to 0.
        bool want = _pendingSceneDiscolorActive && _pendingSceneDiscolorAlpha > 0.001f;
        if (_sceneDiscolorMaterial != null && GodotObject.IsInstanceValid(_sceneDiscolorMaterial))
        {
            // Each channel is an 8-bit field shifted down and divided by 255.
            float r = Mathf.Clamp(((_pendingSceneDiscolorRgb24 >> 16) & 255) / 255f, 0f, 1f);
            float g = Mathf.Clamp(((_pendingSceneDiscolorRgb24 >> 8) & 255) / 255f, 0f, 1f);
            float b = Mathf.Clamp((_pendingSceneDiscolorRgb24 & 255) / 255f, 0f, 1f);
            // dark_amount is forced to 0 on every apply so only the tint parameters affect the
            // output.
            _sceneDiscolorMaterial.SetShaderParameter("dark_amount", 0f);
            _sceneDiscolorMaterial.SetShaderParameter("tint_color", new Vector4(r, g, b, 1f));
            _sceneDiscolorMaterial.SetShaderParameter(
                "tint_alpha", want ? _pendingSceneDiscolorAlpha : 0f);
        }
        // The copy node, the sprite and the root all follow the same flag, so a disabled tint
        // costs no back-buffer copy.
        if (_sceneDiscolorBbc != null && GodotObject.IsInstanceValid(_sceneDiscolorBbc))
            _sceneDiscolorBbc.Visible = want;
        if (_sceneDiscolorSprite != null && GodotObject.IsInstanceValid(_sceneDiscolorSprite))
            _sceneDiscolorSprite.Visible = want;
        if (SceneDiscolorLayer != null && GodotObject.IsInstanceValid(SceneDiscolorLayer))
            SceneDiscolorLayer.Visible = want;
    }

    /// <summary>
    /// [标准 API] 有脏隔离状态时执行统一中止退出；无脏状态时静默不做。
    /// </summary>
    public void ForceAbortIfActive(string reason = "force_abort")
    {
        // Does nothing when no dirty state exists. Otherwise the flag makes the exit raise
        // TheaterAborted before TheaterExited, and a blank reason becomes "force_abort".
        if (!HasDirtyIsolationState) return;
        _forceAborted = true;
        ExitIsolation(string.IsNullOrWhiteSpace(reason) ? "force_abort" : reason);
    }

    /// <summary>
    /// 异常收口统一入口：清理 ActorPool、释放分层、恢复世界状态。
    /// 宿主层 Dispose 必须最终调用此处。
    /// </summary>
    public void ExitIsolation(string reason = "normal")
    {
        // A clean host returns at once and raises no events.
        if (!HasDirtyIsolationState)
            return;

        // A nested call made during teardown returns here without doing anything; the outer call
        // finishes the reset.
        if (_isExiting) return;  // 避免递归 ExitIsolation
        _isExiting = true;

        // Captured before the reset below, because the log line and the events depend on these
        // values.
        bool wasActive   = IsActive;
        bool wasSuspendedForBattle = IsSuspendedForBattle;
        bool aborted     = _forceAborted;
        string safeReason = string.IsNullOrWhiteSpace(reason) ? "normal" : reason;

        // The finally block guarantees that world restore and the state reset run. If
        // DetachTheaterLayers throws, the exception still propagates afterwards, so the log line
        // and events below are skipped in that case.
        try
        {
            try { ActorPool.ClearAll(); }
            catch (Exception ex)
            { GameLog.E($"[MovieTheaterHost] ActorPool.ClearAll 异常 · reason={safeReason} · {ex}"); }

            DetachTheaterLayers();
        }
        finally
        {
            try
            {
                // Restores through the SceneManager when valid, otherwise through the standalone
                // nodes.
                if (_snapshot.Valid)
                {
                    if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
                        _sceneManager.RestoreMovieTheaterWorldIsolation(in _snapshot);
                    else
                        RestoreStandaloneIsolation(in _snapshot);
                }
                if (_sceneManager != null && GodotObject.IsInstanceValid(_sceneManager))
                    _sceneManager.RestoreMapMaskToWorldLayer(false);
            }
            catch (Exception ex)
            {
                GameLog.E($"[MovieTheaterHost] RestoreWorld 异常 · reason={safeReason} · {ex}");
            }

            try
            {
                // Switches the HUD back only if a mount switched it on.
                if (_appliedHudMode)
                {
                    UIManager.Instance?.SetMovieTheaterMode(false);
                    DirectorNarrativeFloatingBar.SetTheaterSuppressed(false);
                }
            }
            catch (Exception ex)
            {
                GameLog.E($"[MovieTheaterHost] RestoreHud 异常 · reason={safeReason} · {ex}");
            }

            // Every flag and snapshot is reset even if the restore steps failed, so the next Enter
            // starts clean. _isExiting is cleared last.
            _appliedHudMode  = false;
            _effectiveBlockWorldInput = false;
            _snapshot        = default;
            _suspendedWorldSnapshot = default;
            _suspendedOptions = null;
            IsActive         = false;
            IsSuspendedForBattle = false;
            CurrentScriptType = MovieScriptType.FullStage;
            _forceAborted    = false;
            _isExiting       = false;
        }

        GameLog.I($"[MovieTheaterHost] ExitIsolation reason={safeReason} " +
                  $"wasActive={wasActive} wasSuspended={wasSuspendedForBattle} aborted={aborted}");

        // Events fire only if a theater was active or suspended. An enter rollback, where both
        // were false, therefore raises none.
        if (wasActive || wasSuspendedForBattle)
        {
            // TheaterAborted fires first and only for exits started by ForceAbortIfActive.
            if (aborted)
                TheaterAborted?.Invoke(safeReason);
            TheaterExited?.Invoke();
        }
    }

    // ------------------------------------------------------------------
    // GodotStageHost 模式：独立宿主自接管上述隔离流程
    // ------------------------------------------------------------------
    private void ApplyStandaloneIsolation(bool isolate, bool hideEnvAnimation, out MovieWorldSnapshot snapshot)
    {
        // Records the current visibility of each bound node, using true when a node is missing.
        // ScriptType records whether the world was isolated, which RestoreStandaloneIsolation
        // checks.
        snapshot = new MovieWorldSnapshot
        {
            Valid = true,
            ScriptType = isolate ? MovieScriptType.FullStage : MovieScriptType.SpriteOnly,
            OrigYSortVisible = _standaloneYSort != null && GodotObject.IsInstanceValid(_standaloneYSort)
                ? _standaloneYSort.Visible : true,
            OrigShadowVisible = _standaloneShadowLayer != null && GodotObject.IsInstanceValid(_standaloneShadowLayer)
                ? _standaloneShadowLayer.Visible : true,
            OrigMapEnvTopVisible = _standaloneTopFxLayer != null && GodotObject.IsInstanceValid(_standaloneTopFxLayer)
                ? _standaloneTopFxLayer.Visible : true,
            // 仅在实际隐藏顶层特效层时置位，退出时据此恢复。
            AppliedEnvFreeze = false
        };
        // A non-isolating mount hides nothing, and its restore also does nothing because the
        // ScriptType is SpriteOnly.
        if (!isolate)
            return;
        if (_standaloneYSort != null && GodotObject.IsInstanceValid(_standaloneYSort))
            _standaloneYSort.Visible = false;
        if (_standaloneShadowLayer != null && GodotObject.IsInstanceValid(_standaloneShadowLayer))
            _standaloneShadowLayer.Visible = false;
        if (hideEnvAnimation
            && _standaloneTopFxLayer != null
            && GodotObject.IsInstanceValid(_standaloneTopFxLayer))
        {
            _standaloneTopFxLayer.Visible = false;
            // Set only when the top layer was actually hidden, so restore leaves it alone
            // otherwise.
            snapshot.AppliedEnvFreeze = true;
        }
    }

    private void RestoreStandaloneIsolation(in MovieWorldSnapshot snapshot)
    {
        // Only FullStage snapshots hid anything, so every other snapshot is ignored.
        if (!snapshot.Valid || snapshot.ScriptType != MovieScriptType.FullStage)
            return;
        if (_standaloneYSort != null && GodotObject.IsInstanceValid(_standaloneYSort))
            _standaloneYSort.Visible = snapshot.OrigYSortVisible;
        if (_standaloneShadowLayer != null && GodotObject.IsInstanceValid(_standaloneShadowLayer))
            _standaloneShadowLayer.Visible = snapshot.OrigShadowVisible;
        // The top layer is restored only if this host hid it.
        if (snapshot.AppliedEnvFreeze
            && _standaloneTopFxLayer != null
            && GodotObject.IsInstanceValid(_standaloneTopFxLayer))
            _standaloneTopFxLayer.Visible = snapshot.OrigMapEnvTopVisible;
    }
}
