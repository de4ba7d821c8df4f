/*
 * Turns parsed movie-script events into calls on the theater host's actor pool, the overlay, post
 * effects, the animation layer, the follow camera, music and sound effects. Execute settles the
 * command kind, parsing Command text when Kind is Unknown, and the default oper, then dispatches
 * to a per-kind handler. Flags for each session (opening applied, primary hero, camera follow,
 * arrival wait, hidden mouse, BGM) are public so a caller can snapshot them before a battle, and
 * RestoreAfterBattle can put them back. Step must run every frame to advance animations and
 * release arrival waits. All arguments are read through Str, Int and Float, which try alias keys
 * in order and fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.MovieScript;

namespace Lordemex.Client.MovieScript;

/// <summary>
/// 电影剧本指令执行器：把时间轴事件落到剧场宿主（演员池、地图层）、画布层、后处理层、镜头与音频上。
/// 坐标参数 X/Y 为官方瓦片（Y 自地图底部向上）；时长参数 Sec 为秒、Frames 为官方帧（40ms）。
/// 角色类指令的子操作：CREATE / QUICK_CREATE / LINEUP / MOVE / POS / DIR / FLY_ON / FLY_OFF / EMOTE / SAY / ALPHA / GREY / CHANGE / REMOVE。
/// </summary>
public sealed class MovieScriptCommandExecutor
{
    /// <summary>
    /// Used when MOVE or group MOVE gives no Speed.
    /// </summary>
    private const float DefaultMoveSpeedPxPerSec = 140f;
    /// <summary>
    /// Used both when Timeout is missing and when it is not positive.
    /// </summary>
    private const double DefaultArrivalTimeoutSec = 30d;

    private readonly MovieTheaterHost _host;
    private readonly MovieScriptOverlayLayer _overlay;
    private readonly Func<SceneManager?> _sceneManagerGetter;
    private readonly Func<FollowCamera?> _cameraGetter;
    private readonly MovieScriptPostFxLayer? _postFx;
    /// <summary>
    /// The group actors an arrival wait is watching; WaitArrivalGroupActorIds exposes this same
    /// list, not a copy.
    /// </summary>
    private readonly List<string> _waitGroupActorIds = new();
    private MovieScriptDocument? _document;
    private MovieTheaterOptions _options = MovieTheaterOptions.FullStageDefaults();

    public MovieScriptCommandExecutor(
        MovieTheaterHost host,
        MovieScriptOverlayLayer overlay,
        Func<SceneManager?> sceneManagerGetter,
        Func<FollowCamera?> cameraGetter,
        MovieScriptPostFxLayer? postFx,
        MovieScriptAnimationLayer? animationLayer)
    {
        // Host and overlay are required; null getters become lambdas that return null, so later
        // code calls them without checking the delegate.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _sceneManagerGetter = sceneManagerGetter ?? (() => null);
        _cameraGetter = cameraGetter ?? (() => null);
        _postFx = postFx;
        // Without a supplied layer, a fresh private animation layer is used.
        AnimationLayer = animationLayer ?? new MovieScriptAnimationLayer();
    }

    public MovieScriptAnimationLayer AnimationLayer { get; }

    /// <summary>[CTRL,NextPlot,N]：请求切入第 N 号战中剧本。</summary>
    public event Action<int>? WarScriptRequested;

    /// <summary>阻塞钩子（KEY_WAIT 或 [CTRL,Hook,Name=…]）：宿主处理完后续演。</summary>
    public event Action<string, IReadOnlyDictionary<string, string>>? BlockingHookRequested;

    public bool OpeningSceneApplied { get; private set; }
    public string? PrimaryHeroActorId { get; private set; }
    public string? FollowCameraActorId { get; private set; }
    public bool IsWaitingArrival { get; private set; }
    public string? WaitArrivalActorId { get; private set; }
    public IReadOnlyList<string> WaitArrivalGroupActorIds => _waitGroupActorIds;
    public double WaitArrivalRemainSec { get; private set; }
    public bool IsTheaterMouseHidden { get; private set; }
    public bool HasSavedCutsceneBgm { get; private set; }
    public bool SwitchedBgm { get; private set; }
    public bool IsBgmMutedByScript { get; private set; }

    public void SetActiveDocument(MovieScriptDocument? document) => _document = document;

    /// <summary>
    /// A null value falls back to full-stage defaults, so _options is never null.
    /// </summary>
    public void SetActiveOptions(MovieTheaterOptions options) => _options = options ?? MovieTheaterOptions.FullStageDefaults();

    /// <summary>新一轮播放开始：清空上一轮的开场、等待、镜头跟随与音频标记。</summary>
    public void ResetSessionCounters()
    {
        // Resets only the flags for the session; the document and options stay as they are.
        OpeningSceneApplied = false;
        PrimaryHeroActorId = null;
        FollowCameraActorId = null;
        ClearArrivalWait();
        IsTheaterMouseHidden = false;
        HasSavedCutsceneBgm = false;
        SwitchedBgm = false;
        IsBgmMutedByScript = false;
    }

    /// <summary>开场：可切到 Map（瓦片 X/Y）并拉下电影黑边（Curtain=1，缺省拉下）。</summary>
    public void ApplyScriptStart(MovieScriptEvent? ev, MovieScriptDocument? document)
    {
        if (document != null) _document = document;
        // The map id comes from Map, SceneId or MapId; the switch is started and not awaited, so
        // the curtain below starts at once.
        int mapId = ev == null ? 0 : Int(ev, 0, "Map", "SceneId", "MapId");
        if (mapId > 0)
            _ = SwitchMapAsync(mapId, Int(ev!, 0, "X"), Int(ev!, 0, "Y"));
        // The curtain lowers by default (Curtain defaults to 1), but only for full-stage scripts;
        // Sec defaults to 2/3 s.
        bool curtain = ev == null || Int(ev, 1, "Curtain") != 0;
        if (curtain && _options.ScriptType == MovieScriptType.FullStage)
            _overlay.TriggerCurtain(true, Float(ev, 2f / 3f, "Sec"));
        // Marked as applied even when no map was switched and no curtain was drawn.
        OpeningSceneApplied = true;
    }

    public void Execute(MovieScriptEvent ev)
    {
        if (ev == null) return;
        // A known Kind is used as it is; an Unknown kind is resolved from the Command text; if
        // that also fails, Kind stays Unknown and reaches the default branch.
        var kind = ev.Kind != MovieScriptCommandKind.Unknown || !MovieScriptDslParser.TryResolveCommandKind(ev.Command, out var resolved)
            ? ev.Kind
            : resolved;
        string oper = MovieScriptConstants.ResolveDefaultOper(kind, ev.Oper);
        switch (kind)
        {
            // Passing a null document keeps the one set earlier.
            case MovieScriptCommandKind.ScriptStart: ApplyScriptStart(ev, null); break;
            case MovieScriptCommandKind.ScriptEnd:
                _overlay.ClearActiveWordsImmediate();
                _overlay.HideVirtualMouse();
                break;
            // WAIT has no effect here.
            case MovieScriptCommandKind.Wait: break;
            // KEY_WAIT is raised as a blocking hook named "key_wait" that carries all the event's
            // arguments.
            case MovieScriptCommandKind.KeyWait: BlockingHookRequested?.Invoke("key_wait", ev.Args); break;
            case MovieScriptCommandKind.Hero:
            case MovieScriptCommandKind.Char:
            case MovieScriptCommandKind.Npc:
            case MovieScriptCommandKind.Monster: ExecuteActor(kind, oper, ev); break;
            case MovieScriptCommandKind.Group: ExecuteGroup(oper, ev); break;
            case MovieScriptCommandKind.Word: ExecuteWord(oper, ev); break;
            case MovieScriptCommandKind.Chat: ExecuteChat(oper, ev); break;
            case MovieScriptCommandKind.Mask: ExecuteMask(oper, ev); break;
            case MovieScriptCommandKind.Curtain:
                // OUT and HIDE raise the curtain; every other oper lowers it.
                _overlay.TriggerCurtain(oper != "OUT" && oper != "HIDE", Float(ev, 2f / 3f, "Sec"));
                break;
            case MovieScriptCommandKind.Camera: ExecuteCamera(oper, ev); break;
            case MovieScriptCommandKind.Map: ExecuteMap(oper, ev); break;
            case MovieScriptCommandKind.Bgm: ExecuteBgm(oper, ev); break;
            case MovieScriptCommandKind.Sound: ExecuteSound(ev); break;
            case MovieScriptCommandKind.Video:
                // STOP or HIDE stops the clip; otherwise the clip plays with Once and Center on by
                // default, DisEnter off and Speed 1.
                if (oper is "STOP" or "HIDE") _overlay.StopVideoClip();
                else _overlay.PlayVideoClip(Str(ev, "File", "1") ?? "", Int(ev, 1, "Once") != 0, Int(ev, 1, "Center") != 0, Int(ev, 0, "DisEnter") != 0, Float(ev, 1f, "Speed"));
                break;
            case MovieScriptCommandKind.Effect: ExecuteEffect(oper, ev); break;
            case MovieScriptCommandKind.Mouse: ExecuteMouse(oper, ev); break;
            case MovieScriptCommandKind.Ctrl: ExecuteCtrl(oper, ev); break;
            default:
                GameLog.W($"[MovieScriptExecutor] 未识别的指令 cmd={ev.Command} oper={ev.Oper}");
                break;
        }
    }

    /// <summary>推进动画层与到达等待：目标全部停步或等待超时即解除。</summary>
    public void Step(double deltaSec)
    {
        // The animation layer advances even when no arrival wait is pending.
        AnimationLayer.Step(deltaSec);
        if (!IsWaitingArrival) return;
        WaitArrivalRemainSec -= deltaSec;
        // Actors that are missing, freed or idle count as stopped; the wait ends when nothing
        // tracked is moving or the timeout runs out, so a 30 s wait ends after 30 s even if an
        // actor is still walking.
        bool stillMoving = IsActorMoving(WaitArrivalActorId);
        foreach (var id in _waitGroupActorIds)
            stillMoving |= IsActorMoving(id);
        if (!stillMoving || WaitArrivalRemainSec <= 0d)
            ClearArrivalWait();
    }

    public void RestoreAfterBattle(MovieStateBattleSnapshot snapshot)
    {
        // Only the flag values come back from the snapshot; the script mute is then reapplied to
        // the music manager.
        if (snapshot == null) return;
        OpeningSceneApplied = snapshot.OpeningSceneApplied;
        PrimaryHeroActorId = snapshot.PrimaryHeroActorId;
        FollowCameraActorId = snapshot.CameraFollowActorId;
        IsWaitingArrival = snapshot.PendingWaitArrival;
        WaitArrivalActorId = snapshot.WaitArrivalActorId;
        _waitGroupActorIds.Clear();
        if (snapshot.WaitArrivalGroupActorIds != null) _waitGroupActorIds.AddRange(snapshot.WaitArrivalGroupActorIds);
        WaitArrivalRemainSec = snapshot.WaitArrivalRemainSec;
        IsTheaterMouseHidden = snapshot.MouseHidden;
        HasSavedCutsceneBgm = snapshot.SavedCutsceneBgm;
        SwitchedBgm = snapshot.SwitchedBgm;
        IsBgmMutedByScript = snapshot.BgmMutedByScript;
        if (IsBgmMutedByScript) MusicManager.Instance?.MuteCutsceneBgm();
    }

    /// <summary>战间挂起前：清掉文字、虚拟光标与动画层（演员与后处理由调用方导出后统一拆除）。</summary>
    public void CleanupTransientForBattleSuspend()
    {
        _overlay.ClearActiveWordsImmediate();
        _overlay.HideVirtualMouse();
        AnimationLayer.ClearAll();
    }

    /// <summary>退场：撤销本剧本留下的画面与音频改动，镜头归位。</summary>
    public void CleanupAllVisuals(MovieWorldSnapshot snapshot)
    {
        // Video, curtain chat, mask, map banner, particle shaders and camera follow are undone
        // first; the music is unmuted before any saved BGM is restored.
        CleanupTransientForBattleSuspend();
        _overlay.StopVideoClip();
        _overlay.HideCurtainChat(true);
        _overlay.HideMask();
        _overlay.HideMapNameBanner();
        _postFx?.StopAllParticleShaders();
        var camera = _cameraGetter();
        if (camera != null && GodotObject.IsInstanceValid(camera))
            camera.StopTheaterFollowActor();
        var music = MusicManager.Instance;
        if (music != null)
        {
            if (IsBgmMutedByScript) music.UnmuteCutsceneBgm();
            if (HasSavedCutsceneBgm) music.RestoreCutsceneBgm();
        }
        // Clears camera, wait and BGM flags but keeps PrimaryHeroActorId and OpeningSceneApplied.
        FollowCameraActorId = null;
        ClearArrivalWait();
        IsBgmMutedByScript = false;
        HasSavedCutsceneBgm = false;
        SwitchedBgm = false;
    }

    // ------------------------------------------------------------------ 角色

    private void ExecuteActor(MovieScriptCommandKind kind, string oper, MovieScriptEvent ev)
    {
        bool isHero = kind == MovieScriptCommandKind.Hero;
        bool isChar = kind == MovieScriptCommandKind.Char;
        bool playerLike = isHero || isChar;
        var pool = _host.ActorPool;
        // The id comes from ID, Id or ActorId; without one, HERO uses "Script_Hero" and the others
        // use "npc_0".
        string actorId = Str(ev, "ID", "Id", "ActorId") ?? (isHero ? "Script_Hero" : "npc_0");
        // Heroes and chars always use direction version 1; NPCs and monsters read
        // DirectionVersion, which defaults to 1.
        int dirVersion = playerLike ? 1 : Int(ev, 1, "DirectionVersion");
        switch (oper)
        {
            case "CREATE":
                if (playerLike)
                {
                    // A CHAR with an Index takes party slot "player_<Index>", so Index 2 gives key
                    // "player_2".
                    bool partySlot = isChar && Str(ev, "Index") != null;
                    string key = partySlot ? "player_" + Int(ev, 0, "Index") : actorId;
                    // 带 Index 的 CHAR 与 QUICK_CREATE 一样取队伍该号位的外观（同预拉取扫描）。
                    if (partySlot) pool.SpawnQuickCharSlot(Int(ev, 0, "Index"), key, BuildHeroSpec(ev), _options.PartySnapshots, Int(ev, 0, "IgnoreIfExists") != 0);
                    else pool.SpawnHeroClone(key, BuildHeroSpec(ev), ignoreIfExists: Int(ev, 0, "IgnoreIfExists") != 0);
                    // A HERO always becomes the primary hero; a CHAR becomes it only if none is
                    // set yet.
                    if (isHero || PrimaryHeroActorId == null) PrimaryHeroActorId = key;
                }
                else
                {
                    pool.SpawnNpc(actorId, BuildNpcSpec(ev, dirVersion), Int(ev, 0, "IgnoreIfExists") != 0);
                }
                return;
            case "QUICK_CREATE":
            {
                int index = Int(ev, 0, "Index");
                pool.SpawnQuickCharSlot(index, "player_" + index, BuildHeroSpec(ev), _options.PartySnapshots);
                // QUICK_CREATE sets the primary hero only when none is set.
                PrimaryHeroActorId ??= "player_" + index;
                return;
            }
            case "LINEUP":
                pool.SpawnPartyLineup(_options.PartySnapshots, Int(ev, 0, "X"), Int(ev, 0, "Y"), Int(ev, 0, "Direction", "Dir"),
                    Int(ev, 0, "LineupType", "Type"), Float(ev, 0f, "Speed"), Int(ev, 0, "Move") != 0, MapHeight(), _options.HeroNameOverride);
                return;
            case "REMOVE":
            case "DELETE":
                pool.RemoveActor(actorId);
                return;
        }

        // For HERO the lookup falls back to the primary hero and then to "player_0" before giving
        // up with a warning.
        var actor = pool.GetActor(actorId);
        if (actor == null && isHero && PrimaryHeroActorId != null) actor = pool.GetActor(PrimaryHeroActorId);
        if (actor == null && isHero) actor = pool.GetActor("player_0");
        if (actor == null)
        {
            GameLog.W($"[MovieScriptExecutor] {ev.Command} {oper} 找不到演员 id={actorId}");
            return;
        }
        switch (oper)
        {
            case "MOVE":
            {
                // An EndDirection below 0 becomes null and clears the end facing; it is set before
                // the move starts so it applies at arrival.
                int endDir = Int(ev, -1, "EndDirection");
                actor.SetMoveEndOfficialDir(endDir >= 0 ? endDir : null, playerLike, dirVersion);
                // A* pathing is on unless AStar is 0.
                actor.MoveToTile(Int(ev, 0, "X"), Int(ev, 0, "Y"), Float(ev, DefaultMoveSpeedPxPerSec, "Speed"), Int(ev, 1, "AStar") != 0);
                // This wait tracks only this actor, with Timeout defaulting to 30 s.
                if (Int(ev, 0, "Wait") != 0) BeginArrivalWait(actorId, null, Float(ev, (float)DefaultArrivalTimeoutSec, "Timeout"));
                break;
            }
            case "POS":
            case "TELEPORT":
                actor.TeleportToTile(Int(ev, 0, "X"), Int(ev, 0, "Y"));
                break;
            case "DIR":
            case "TURN":
            case "CHANGE_DIRECTION":
                actor.SetDirectionOfficial(Int(ev, 0, "Direction", "Dir"), playerLike, dirVersion);
                break;
            case "FLY_ON":
                // A Height of -1 is passed when the event gives none.
                actor.SetFlying(true, Float(ev, -1f, "Height"));
                break;
            case "FLY_OFF":
                actor.SetFlying(false);
                break;
            case "EMOTE":
                // The emote name is parsed case-insensitively from Emote or the first positional
                // value, defaulting to "Stand"; a name that does not parse does nothing.
                if (Enum.TryParse(Str(ev, "Emote", "1") ?? "Stand", true, out MovieEmoteType emote))
                    actor.PlayEmote(emote, Int(ev, 0, "Attr"), Str(ev, "Custom"), Str(ev, "Text"), ToEmoteActorKind(kind));
                break;
            case "SAY":
                // Sec is passed only when present; otherwise null leaves the duration to the
                // actor.
                actor.SpeakBubble(Str(ev, "Text", "Content", "1") ?? "", ev.Args.ContainsKey("Sec") ? Float(ev, 3f, "Sec") : null);
                break;
            case "ALPHA":
                // Alpha defaults to 256 and fades over Sec, which defaults to 0.
                actor.SetAlphaOfficial(Int(ev, 256, "Alpha", "1"), Float(ev, 0f, "Sec"));
                break;
            case "GREY":
                // The grey value is normalised through Grey01 and reached over Ms milliseconds.
                actor.SetGreyTo(Grey01(Int(ev, 0, "Grey", "1")), Int(ev, 0, "Ms"));
                break;
            case "CHANGE":
                ApplyChange(actor, ev, playerLike, dirVersion);
                break;
            default:
                GameLog.W($"[MovieScriptExecutor] 未识别的角色子操作 {ev.Command} {oper}");
                break;
        }
    }

    private void ApplyChange(MovieActorNode actor, MovieScriptEvent ev, bool playerLike, int dirVersion)
    {
        // -1 marks Shape as absent, which is not the same as an explicit 0.
        int shape = Int(ev, -1, "Shape", "ShapeId");
        string? model = Str(ev, "Model", "ModelKey");
        // 主角/队员 CHANGE 的 Shape 为 0 且无 Model：换回队长（0 号位）的造型与模型。
        if (shape == 0 && model == null && playerLike && _options.PartySnapshots?.LastOrDefault(m => m?.SlotIndex == 0) is { } leader)
            (shape, model) = (leader.ShapeId, leader.ModelKey);
        // Appearance changes only with a positive shape or a model; an absent shape (-1) reaches
        // the key builder as 0.
        if (shape > 0 || model != null)
        {
            var keys = MovieActorPool.BuildNpcCandidateKeys(null, model, Math.Max(0, shape), _sceneManagerGetter()?.CurrentSceneId ?? 0);
            actor.ChangeAppearance(keys, null, playerLike, Str(ev, "Name"), shape > 0 ? shape : null);
        }
        // RideShape applies whenever the key is present, even with the value 0.
        if (ev.Args.ContainsKey("RideShape")) actor.SetMountShape(Int(ev, 0, "RideShape"));
        if (Str(ev, "Avatar") is { } avatar) actor.SetAvatarSpec(avatar, Str(ev, "Avt5"));
        if (Str(ev, "ColorStr") is { } color) actor.SetColorStr(color);
        if (Str(ev, "NSColor") is { } nsColor) actor.SetNSColor(nsColor);
        // A present but blank XuanKa is sent as "0".
        if (ev.Args.ContainsKey("XuanKa")) actor.SetXuanKa(Str(ev, "XuanKa") ?? "0");
        int dir = Int(ev, -1, "Direction", "Dir");
        if (dir >= 0) actor.SetDirectionOfficial(dir, playerLike, dirVersion);
    }

    private MovieHeroCloneSpec BuildHeroSpec(MovieScriptEvent ev) => new()
    {
        Name = Str(ev, "Name") ?? _options.HeroNameOverride,
        Title = Str(ev, "Title"),
        ModelKey = Str(ev, "Model", "ModelKey"),
        ShapeId = Int(ev, 0, "Shape", "ShapeId") is > 0 and var s ? s : null,
        TileX = Int(ev, -1, "X"),
        TileY = Int(ev, -1, "Y"),
        OfficialDir = Int(ev, -1, "Direction", "Dir"),
        RideShape = Int(ev, 0, "RideShape"),
        ColorStr = Str(ev, "ColorStr"),
        BubbleBox = Str(ev, "BubbleBox"),
        MapHeightPx = MapHeight(),
        Grey = Int(ev, 0, "Grey"),
        Avatar = Str(ev, "Avatar"),
        Avt5 = Str(ev, "Avt5"),
        RideDesc = Str(ev, "RideDesc"),
        XuanKa = Str(ev, "XuanKa"),
    };

    private MovieNpcSpawnSpec BuildNpcSpec(MovieScriptEvent ev, int dirVersion) => new()
    {
        Name = Str(ev, "Name") ?? "",
        Title = Str(ev, "Title") ?? "",
        Shape = Int(ev, 0, "Shape", "ShapeId"),
        ModelKey = Str(ev, "Model", "ModelKey"),
        SceneId = _sceneManagerGetter()?.CurrentSceneId ?? 0,
        TileX = Int(ev, 0, "X"),
        TileY = Int(ev, 0, "Y"),
        OfficialDir = Int(ev, -1, "Direction", "Dir"),
        RideShape = Int(ev, 0, "RideShape"),
        ColorStr = Str(ev, "ColorStr"),
        BubbleBox = Str(ev, "BubbleBox"),
        MapHeightPx = MapHeight(),
        Grey = Int(ev, 0, "Grey"),
        Avatar = Str(ev, "Avatar"),
        RideDesc = Str(ev, "RideDesc"),
        XuanKa = Str(ev, "XuanKa"),
        DirectionVersion = dirVersion,
    };

    private static MovieEmoteActorKind ToEmoteActorKind(MovieScriptCommandKind kind) => kind switch
    {
        MovieScriptCommandKind.Hero => MovieEmoteActorKind.Player,
        MovieScriptCommandKind.Char => MovieEmoteActorKind.Char,
        _ => MovieEmoteActorKind.Npc,
    };

    private void ExecuteGroup(string oper, MovieScriptEvent ev)
    {
        var pool = _host.ActorPool;
        string groupId = Str(ev, "ID", "Group") ?? "group_0";
        switch (oper)
        {
            case "CREATE":
                pool.SpawnGroupNpc(groupId, Str(ev, "Shapes", "Shape") ?? "", Int(ev, 1, "Count"), Int(ev, 0, "X"), Int(ev, 0, "Y"),
                    Int(ev, 1, "W"), Int(ev, 1, "H"), Int(ev, 0, "Direction", "Dir"), Str(ev, "Dirs"), Str(ev, "Name"),
                    _sceneManagerGetter()?.CurrentSceneId ?? 0, MapHeight(), ev.Args.ContainsKey("Seed") ? Int(ev, 0, "Seed") : null);
                break;
            case "MOVE":
            {
                // Radius defaults to 10; an arrival wait starts only if Wait is set and at least
                // one group member is actually moving.
                var moving = pool.MoveGroupNpc(groupId, Int(ev, 0, "X"), Int(ev, 0, "Y"), Int(ev, 10, "Radius"), Float(ev, DefaultMoveSpeedPxPerSec, "Speed"));
                if (Int(ev, 0, "Wait") != 0 && moving.Count > 0)
                {
                    var ids = new List<string>(moving.Count);
                    foreach (var m in moving) ids.Add(m.ActorId);
                    BeginArrivalWait(null, ids, Float(ev, (float)DefaultArrivalTimeoutSec, "Timeout"));
                }
                break;
            }
            case "EMOTE":
                if (Enum.TryParse(Str(ev, "Emote", "1") ?? "Stand", true, out MovieEmoteType emote))
                    pool.EmoteGroupNpc(groupId, emote, Int(ev, 0, "Attr"), ev.Args.ContainsKey("Direction") ? Int(ev, 0, "Direction") : null);
                break;
            case "ALPHA": pool.SetGroupNpcAlpha(groupId, Int(ev, 256, "Alpha", "1"), Float(ev, 0f, "Sec")); break;
            case "GREY": pool.SetGroupNpcGreyTo(groupId, Grey01(Int(ev, 0, "Grey", "1")), Int(ev, 0, "Ms")); break;
            case "FLY_ON": pool.SetGroupNpcFlying(groupId, true); break;
            case "FLY_OFF": pool.SetGroupNpcFlying(groupId, false); break;
            case "SAY": pool.SpeakGroupNpcBubble(groupId, Str(ev, "Text", "1") ?? ""); break;
            case "REMOVE":
            case "DELETE": pool.RemoveGroupNpc(groupId); break;
            default: GameLog.W($"[MovieScriptExecutor] 未识别的群演子操作 {oper}"); break;
        }
    }

    // ------------------------------------------------------------------ 画布

    private void ExecuteWord(string oper, MovieScriptEvent ev)
    {
        if (oper is "CLEAR" or "HIDE")
        {
            _overlay.ClearActiveWordsImmediate();
            return;
        }
        var color = MovieScriptOverlayLayer.ResolveOfficialWordColor(Str(ev, "Color"), ClassicColorRules.WHITE);
        // Text is centred when X is absent or Center is nonzero.
        bool center = !ev.Args.ContainsKey("X") || Int(ev, 0, "Center") != 0;
        // With Bck present, the official word path is used with frame timing off and Hold or Sec
        // (default 2 s) as the duration; otherwise a plain fade of 0.5 s in, 2 s hold and 0.5 s
        // out is used.
        if (Str(ev, "Bck") is { } bck)
        {
            _overlay.ShowWordOfficial(new MovieScriptOverlayLayer.OfficialWordSpec
            {
                FormattedText = Str(ev, "Text", "1") ?? "", DefaultColor = color, FontSize = Int(ev, 24, "FontSize", "Size"), AutoCenter = center,
                X = Float(ev, 0f, "X"), Y = Float(ev, 0f, "Y"), PerFrames = 0, HideTimeFrames = 0, FallbackDurationSec = Float(ev, 2f, "Hold", "Sec"),
                Bck = bck, BckPath = Str(ev, "BckPath") ?? "",
            });
            return;
        }
        _overlay.ShowWord(Str(ev, "Text", "1") ?? "", color, Int(ev, 24, "FontSize", "Size"), center,
            Float(ev, 0f, "X"), Float(ev, 0f, "Y"), Float(ev, 0.5f, "FadeIn"), Float(ev, 2f, "Hold", "Sec"), Float(ev, 0.5f, "FadeOut"));
    }

    private void ExecuteChat(string oper, MovieScriptEvent ev)
    {
        if (oper is "HIDE" or "CLEAR")
        {
            // CLEAR passes true to HideCurtainChat and HIDE passes false.
            _overlay.HideCurtainChat(oper == "CLEAR");
            return;
        }
        string text = Str(ev, "Text", "Content", "1") ?? "";
        // Speaks as a bubble over the actor only when ID resolves to an actor and Curtain is 0;
        // otherwise the text goes to the curtain chat, with Right choosing the side.
        if (Str(ev, "ID") is { } id && _host.ActorPool.GetActor(id) is { } speaker && Int(ev, 0, "Curtain") == 0)
        {
            speaker.SpeakBubble(text, ev.Args.ContainsKey("Sec") ? Float(ev, 3f, "Sec") : null);
            return;
        }
        _overlay.ShowCurtainChat(Str(ev, "Speaker", "Name") ?? "", text, null, Int(ev, 0, "Right") != 0);
    }

    private void ExecuteMask(string oper, MovieScriptEvent ev)
    {
        // An unresolved colour falls back to black; Alpha defaults to 0x100, the same 256 that
        // ALPHA uses.
        int rgb = MovieScriptConstants.TryResolveOfficialWordColorRgb(Str(ev, "Color"), out int c) ? c : 0x000000;
        int alpha = Int(ev, 0x100, "Alpha");
        float sec = Float(ev, 1f, "Sec");
        switch (oper)
        {
            case "IN": _overlay.TriggerMask(true, rgb, alpha, sec); break;
            case "OUT": _overlay.TriggerMask(false, rgb, alpha, sec); break;
            case "MAP_IN": _overlay.TriggerMapMask(true, rgb, alpha, sec); break;
            case "MAP_OUT": _overlay.TriggerMapMask(false, rgb, alpha, sec); break;
            // Any other oper hides the mask; Map defaults to 1.
            default: _overlay.HideMask(Int(ev, 1, "Map") != 0); break;
        }
    }

    // ------------------------------------------------------------------ 镜头 / 地图 / 音频

    private void ExecuteCamera(string oper, MovieScriptEvent ev)
    {
        var camera = _cameraGetter();
        // Without a valid camera, the whole command is skipped.
        if (camera == null || !GodotObject.IsInstanceValid(camera)) return;
        float sec = Float(ev, 0f, "Sec");
        switch (oper)
        {
            case "PAN":
            {
                // Tile coordinates are converted with the map height because tile Y is counted
                // from the bottom of the map.
                var (px, py) = MovieScriptConstants.OfficialTileToWorldPixel(Int(ev, 0, "X"), Int(ev, 0, "Y"), MapHeight());
                camera.StartTheaterPanTo(new Vector2(px, py), sec);
                break;
            }
            case "FOLLOW":
            {
                // With no ID, the camera follows the primary hero, then "Script_Hero".
                string id = Str(ev, "ID") ?? PrimaryHeroActorId ?? "Script_Hero";
                if (_host.ActorPool.GetActor(id) is { } actor)
                {
                    // Sec is passed only when present; otherwise -1 is sent, and Speed defaults to
                    // the camera's NPC follow speed.
                    camera.StartTheaterFollowActor(actor, ev.Args.ContainsKey("Sec") ? sec : -1f, Float(ev, FollowCamera.OfficialFollowNpcMaxSpeedPxPerSec, "Speed"));
                    // Recorded only when the actor exists, so a failed FOLLOW keeps the previous
                    // id.
                    FollowCameraActorId = id;
                }
                break;
            }
            case "STOP_FOLLOW":
                camera.StopTheaterFollowActor();
                FollowCameraActorId = null;
                break;
            case "SCALE": camera.StartTheaterScaleTo(Float(ev, 1f, "Scale", "1"), sec); break;
            // A non-positive Sec becomes a 0.5 s shake.
            case "SHAKE": camera.SetTheaterShake(Float(ev, 6f, "Power", "Amplitude"), sec > 0 ? sec : 0.5f); break;
            case "BACK": camera.ClearTheaterPan(sec); break;
            case "RESET":
                camera.ClearTheaterCameraOverrides();
                FollowCameraActorId = null;
                break;
            default: GameLog.W($"[MovieScriptExecutor] 未识别的镜头子操作 {oper}"); break;
        }
    }

    private void ExecuteMap(string oper, MovieScriptEvent ev)
    {
        if (oper == "NAME")
        {
            _overlay.ShowMapNameBanner(Str(ev, "Text", "Name", "1") ?? "", Float(ev, 3f, "Sec"));
            return;
        }
        // The map id may also come as the first positional value; ids of 0 or less do nothing.
        int mapId = Int(ev, 0, "Map", "SceneId", "MapId", "1");
        if (mapId > 0) _ = SwitchMapAsync(mapId, Int(ev, 0, "X"), Int(ev, 0, "Y"));
    }

    private async System.Threading.Tasks.Task SwitchMapAsync(int mapId, int tileX, int tileY)
    {
        var scene = _sceneManagerGetter();
        if (scene == null || !GodotObject.IsInstanceValid(scene)) return;
        // Post effects are told about the scene change even when the switch fails.
        if (!await scene.SwitchTheaterSceneMapAsync(mapId, tileX, tileY))
            GameLog.W($"[MovieScriptExecutor] 剧场切图失败 map={mapId}");
        _postFx?.OnSceneChanged();
    }

    private void ExecuteBgm(string oper, MovieScriptEvent ev)
    {
        var music = MusicManager.Instance;
        if (music == null) return;
        switch (oper)
        {
            case "MUTE":
                music.MuteCutsceneBgm();
                IsBgmMutedByScript = true;
                break;
            case "UNMUTE":
                music.UnmuteCutsceneBgm();
                IsBgmMutedByScript = false;
                break;
            case "RESTORE":
                if (HasSavedCutsceneBgm) music.RestoreCutsceneBgm();
                HasSavedCutsceneBgm = false;
                SwitchedBgm = false;
                break;
            default:
            {
                string? file = Str(ev, "File", "1");
                if (file == null) return;
                // The music in place before the script is saved only once per session, so RESTORE
                // returns to it even after several switches.
                if (!HasSavedCutsceneBgm)
                {
                    music.SaveCutsceneBgm();
                    HasSavedCutsceneBgm = true;
                }
                // SwitchedBgm only moves from false to true until RESTORE or a reset clears it.
                SwitchedBgm = music.PlayCutsceneBgm(file, Int(ev, 100, "Volume"), Int(ev, 100, "Pitch")) || SwitchedBgm;
                break;
            }
        }
    }

    private static void ExecuteSound(MovieScriptEvent ev)
    {
        var sfx = SfxManager.Instance;
        string? name = Str(ev, "File", "Name", "1");
        if (sfx == null || name == null) return;
        // The volume and pitch overload is used only when at least one of them is given; each
        // defaults to 100.
        if (ev.Args.ContainsKey("Volume") || ev.Args.ContainsKey("Pitch"))
            sfx.Play(name, Int(ev, 100, "Volume"), Int(ev, 100, "Pitch"));
        else
            sfx.Play(name);
    }

    // ------------------------------------------------------------------ 后处理 / 光标 / 控制

    private void ExecuteEffect(string oper, MovieScriptEvent ev)
    {
        switch (oper)
        {
            case "BLUR": _postFx?.TriggerBlurOfficialFrames(Float(ev, 0f, "Intensity", "1"), Int(ev, 0, "Frames")); break;
            case "DISCOLOR":
                // A colour that cannot be resolved leaves DISCOLOR with no effect.
                if (MovieScriptConstants.TryResolveOfficialWordColorRgb(Str(ev, "Color", "1"), out int rgb))
                    _postFx?.TriggerDiscolor((uint)rgb, Int(ev, 0, "Frames"), Int(ev, 1, "Global") != 0);
                break;
            case "DISCOLOR_OFF": _postFx?.ClearDiscolor(); break;
            case "WATER": _postFx?.TriggerWaterEffect(Int(ev, 10, "Wavelength"), Int(ev, 3, "Amplitude"), Int(ev, 20, "Interval")); break;
            case "WATER_OFF": _postFx?.StopWaterEffect(); break;
            // NIGHT and DARK read the first positional value and switch on by default.
            case "NIGHT": _postFx?.SetNightEmu(Int(ev, 1, "1") != 0); break;
            case "DARK": _postFx?.SetSceneDark(Int(ev, 1, "1") != 0); break;
            case "LVJING": _postFx?.AddLvJing(Int(ev, 0, "Cover", "1")); break;
            case "LVJING_OFF": _postFx?.RemoveLvJing(Int(ev, 0, "Cover", "1")); break;
            case "CHAPTER": _postFx?.ShowChapterCard(Str(ev, "Title", "1") ?? "", Str(ev, "SubTitle") ?? "", Int(ev, 0, "Stamp"), Str(ev, "FadeIn") ?? ""); break;
            case "CHAPTER_OFF": _postFx?.HideChapterCard(); break;
            case "PARTICLE": StartParticle(ev); break;
            case "PARTICLE_OFF":
            {
                // Shader types stop on the post-effect layer; other positive types stop by type; 0
                // or less stops every layer particle.
                int parType = Int(ev, 0, "ParType", "1");
                if (MovieScriptAnimationLayer.IsShaderParticleType(parType)) _postFx?.StopParticleShader(parType);
                else if (parType > 0) AnimationLayer.StopParticleByType(parType);
                else AnimationLayer.StopAllParticles();
                break;
            }
            case "ANIM":
            {
                var (px, py) = MovieScriptConstants.OfficialTileToWorldPixel(Int(ev, 0, "X"), Int(ev, 0, "Y"), MapHeight());
                // Without a Y-sort layer, the animation is skipped.
                if (_host.MovieYSortLayer != null)
                    AnimationLayer.PlaySpriteAnimation(_host.MovieYSortLayer, Str(ev, "File", "1") ?? "", new Vector2(px, py),
                        Int(ev, 1, "Once") != 0, Float(ev, 1f, "Speed"), id: Str(ev, "ID"));
                break;
            }
            case "ANIM_OFF": AnimationLayer.StopAnimation(Str(ev, "ID")); break;
            default: GameLog.W($"[MovieScriptExecutor] 未识别的特效子操作 {oper}"); break;
        }
    }

    private void StartParticle(MovieScriptEvent ev)
    {
        int parType = Int(ev, 0, "ParType", "1");
        // A particle lasts 5 s unless Sec is given.
        float sec = Float(ev, 5f, "Sec");
        if (MovieScriptAnimationLayer.IsShaderParticleType(parType))
        {
            _postFx?.TriggerParticleShader(parType, sec);
            return;
        }
        if (_host.MovieYSortLayer == null) return;
        // A particle follows when ID names an existing actor or when its type is a follow type;
        // without an actor it is anchored at the default position and gets the camera getter.
        var follow = Str(ev, "ID") is { } id ? _host.ActorPool.GetActor(id) : null;
        AnimationLayer.SpawnParticle(_host.MovieYSortLayer, parType, follow != null || MovieScriptAnimationLayer.IsFollowParticleType(parType),
            follow, default, follow == null, () => _cameraGetter()!, sec, follow?.ActorId);
    }

    private void ExecuteMouse(string oper, MovieScriptEvent ev)
    {
        var pos = new Vector2(Float(ev, 0f, "X"), Float(ev, 0f, "Y"));
        switch (oper)
        {
            case "SHOW":
                _overlay.ShowVirtualMouse(pos);
                IsTheaterMouseHidden = false;
                break;
            case "MOVE": _overlay.MoveVirtualMouse(pos, Float(ev, 1f, "Sec")); break;
            case "CLICK": _overlay.ClickVirtualMouse(); break;
            // Any oper other than SHOW, MOVE and CLICK hides the cursor and records it as hidden.
            default:
                _overlay.HideVirtualMouse();
                IsTheaterMouseHidden = true;
                break;
        }
    }

    private void ExecuteCtrl(string oper, MovieScriptEvent ev)
    {
        switch (oper)
        {
            case "NEXTPLOT":
                // The plot id comes from ID or the first positional value and defaults to 0.
                WarScriptRequested?.Invoke(Int(ev, 0, "ID", "1"));
                break;
            case "HOOK":
                // The hook name defaults to "hook", and all arguments go with it.
                BlockingHookRequested?.Invoke(Str(ev, "Name", "1") ?? "hook", ev.Args);
                break;
            default:
                GameLog.W($"[MovieScriptExecutor] 未识别的控制子操作 {oper}");
                break;
        }
    }

    // ------------------------------------------------------------------ 工具

    private void BeginArrivalWait(string? actorId, List<string>? groupIds, float timeoutSec)
    {
        // A new wait replaces any earlier one, including its group list.
        IsWaitingArrival = true;
        WaitArrivalActorId = actorId;
        _waitGroupActorIds.Clear();
        if (groupIds != null) _waitGroupActorIds.AddRange(groupIds);
        // A non-positive timeout falls back to 30 s.
        WaitArrivalRemainSec = timeoutSec > 0 ? timeoutSec : DefaultArrivalTimeoutSec;
    }

    private void ClearArrivalWait()
    {
        IsWaitingArrival = false;
        WaitArrivalActorId = null;
        _waitGroupActorIds.Clear();
        WaitArrivalRemainSec = 0d;
    }

    private bool IsActorMoving(string? actorId)
    {
        // An empty id counts as not moving, so a group-only wait ignores the single-actor slot.
        if (string.IsNullOrEmpty(actorId)) return false;
        var actor = _host.ActorPool.GetActor(actorId);
        return actor != null && GodotObject.IsInstanceValid(actor) && actor.IsMoving;
    }

    /// <summary>
    /// Falls back to 0 when there is no scene or map parser.
    /// </summary>
    private float MapHeight() => _sceneManagerGetter()?.MapParser?.MapSize.Y ?? 0f;

    /// <summary>
    /// Returns the first key whose value is not blank, trimmed; a whitespace-only value is skipped
    /// so a later alias can supply the value.
    /// </summary>
    private static string? Str(MovieScriptEvent? ev, params string[] keys)
    {
        if (ev?.Args == null) return null;
        foreach (var key in keys)
            if (ev.Args.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim();
        return null;
    }

    /// <summary>
    /// Parses with the invariant culture after Str has trimmed the value, so " 12 " gives 12; a
    /// missing or unparsable value gives the fallback.
    /// </summary>
    private static int Int(MovieScriptEvent? ev, int fallback, params string[] keys)
        => int.TryParse(Str(ev, keys), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

    /// <summary>
    /// NaN and infinities are rejected and replaced by the fallback, as with a missing key.
    /// </summary>
    private static float Float(MovieScriptEvent? ev, float fallback, params string[] keys)
        => float.TryParse(Str(ev, keys), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : fallback;

    /// <summary>Grey 与创建时同一约定：0..100 视为百分比，更大的值视为 0..255。</summary>
    private static float Grey01(int raw) => raw <= 100 ? raw / 100f : raw / 255f;
}
