/*
 * Plays the game's background music through two AudioStreamPlayer children on the Master bus: one
 * for map and cutscene tracks, one for battle tracks. ApplyVolume multiplies shared gain factors
 * and turns the result into decibels for each player. Map and battle requests resolve an id or
 * event to an entry uid and sample index, decode PCM off the main thread, then swap the stream on
 * return, optionally behind a tween fade. Each request bumps a per-player generation counter and
 * replaces a linked cancellation source, so an older decode that finishes late is dropped.
 * Cutscene entry points can save the map player's stream and playhead for RestoreCutsceneBgm to
 * replay, and CancelAllAsyncBgm stops new work and cancels in-flight decodes on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using DecodedPcm = Lordemex.Client.Battle.Visual.OfficialFsbBank.DecodedPcm;

/// <summary>
/// 音乐管理器 —— EVE 静态音频链上线收口。
///
/// 设计要点：
///   1. 独立于 SceneManager 初始化，不争抢 _Ready 顺序
///   2. 使用两个专用 AudioStreamPlayer：一个负责地图 BGM，一个负责战斗 BGM
///   3. 撤销 dedicated Music 总线抽象，回到 Master 链路
///   4. 用户音量继续保留在内存中，但只打开最薄一层 gain，不再做官方 DB 图谱绑定
///   5. 音乐升级为独立持久系统，不再伪装成过场主线钩子
///   6. 抗 freeze：BGM 资源解码全走后台异步任务，主线程只 new AudioStreamWav + 指针交换，
///      切图无感知卡顿
/// </summary>
public partial class MusicManager : Node
{
    /// <summary>播放层切换自动化唯一开关：true=服务器updateMapBgm/进地图别名换曲, false=冻结当前停靠曲直到剧情/战斗/静音等显式接管。</summary>
    public bool MapAutoplayEnabled { get; set; } = true;

    /// <summary>
    /// Pool that PlayBattleBgm and RestoreDefaultBattleBgm pick from at random when the advanced
    /// flag is off. Battle event names and cutscene file names built from the prefix plus profile
    /// number 1 to 5 also index into it by position.
    /// </summary>
    private static readonly int[] NormalBattleBgmIds = { 2000, 2001, 2002, 2003, 2004 };
    /// <summary>
    /// Pool for the advanced flag. Profile numbers from 6 upward map here, with 6 at index 0 and
    /// anything past the end clamped to the last entry.
    /// </summary>
    private static readonly int[] AdvancedBattleBgmIds = { 2010, 2011, 2012, 2013, 2014, 2015, 2016 };
    /// <summary>
    /// Built-in table from id to (entry uid, sample index). TryResolveTrackById and
    /// LoadBgmStreamById check it before the ClientStore map handles, while ResolveMapBgmCandidates
    /// checks it only after the store has no candidates for that map id.
    /// </summary>
    private static readonly Dictionary<int, (uint EntryUid, int SampleIndex)> FixedStaticBgmTracks = new()
    {
        [1070] = (2953u, 0),
        [2000] = (1089u, 0),
        [2001] = (5271u, 0),
        [2002] = (307u, 0),
        [2003] = (1035u, 0),
        [2004] = (2842u, 0),
        [2010] = (0x6E4B97E9u, 0),
        [2011] = (849u, 0),
        [2012] = (4047u, 0),
        [2013] = (5039u, 0),
        [2014] = (3326u, 0),
        [2015] = (0xA44DD584u, 0),
        [2016] = (2568u, 0),
    };

    /// <summary>
    /// Set in _Ready only when no live instance exists, and cleared in _ExitTree only by the
    /// instance that owns it, so a second MusicManager node does not take over the static slot.
    /// </summary>
    public static MusicManager Instance { get; private set; }
    /// <summary>
    /// Exposes the dialogue ducking multiplier that SetNarrativeDuckGain sets or tweens, so callers
    /// can read the current value without touching the tween.
    /// </summary>
    public float NarrativeDuckGain => _narrativeDuckGain;
    public bool IsCutsceneBgmMuted => _cutsceneMuted;

    private AudioStreamPlayer _mapPlayer;    // 地图 BGM
    private AudioStreamPlayer _battlePlayer; // 战斗 BGM
    /// <summary>
    /// Linear user volume in 0..1, loaded from ClientConfig as a percentage and divided by 100.
    /// ApplyVolume multiplies every gain by it, and the swap paths skip Play while it is zero.
    /// </summary>
    private float _userVolume = 1.0f;
    /// <summary>
    /// When false, ApplyVolume treats user gain as 0. Streams swapped in meanwhile are installed
    /// but not started, and ResumeStalledPlayers starts them later.
    /// </summary>
    private bool _musicEnabled = true;

    /// <summary>
    /// 当前已成功落地的 MapBgm id。
    ///
    /// 这只代表“当前正在播什么曲子”，不再背负 pending 候选、重复切歌判断和运行时 ensure 的副作用。
    /// </summary>
    private int _currentMapBgmId = 0;

    /// <summary>
    /// 正在后台路径中的目标 MapBgm id。
    /// </summary>
    private int _pendingMapBgmId = 0;

    /// <summary>地图切歌代号：每次 PlayMapBgm 自增，滞后的解码失败 / 回调直接丢弃。</summary>
    private int _mapBgmGeneration = 0;

    /// <summary>战斗 BGM 切歌代号。</summary>
    private int _battleBgmGeneration = 0;

    /// <summary>正确反映当前战斗 BGM 的唯一状态槽；0 表示不存在当前可释放战斗曲。</summary>
    private int _currentBattleBgmId = 0;

    /// <summary>
    /// Remembers which pool the last battle used, so ChangeBattleBgmById and
    /// RestoreDefaultBattleBgm without an override stay on that pool.
    /// </summary>
    private bool _lastBattleBgmAdvanced = false;

    /// <summary>地图 BGM 异步解码 token；可在场景退出时立即取消。</summary>
    private CancellationTokenSource _mapBgmCts;

    /// <summary>战斗 BGM 异步解码 token；可在场景退出时立即取消。</summary>
    private CancellationTokenSource _battleBgmCts;

    /// <summary>保护 token 重置 / 取消的锁。</summary>
    private readonly object _ctsLock = new();

    /// <summary>退出时统一取消的根 token。</summary>
    private readonly CancellationTokenSource _shutdownCts = new();

    /// <summary>退出中标记：停止创建新后台任务并抑制滞后回调。</summary>
    private volatile bool _exiting = false;

    /// <summary>地图 BGM 被过场接管期间静音，退出剧情时恢复。</summary>
    private bool _mapMuted = false;

    /// <summary>剧情里的 BGM 静音包位：播 BGM 不恢复主 BGM。</summary>
    private bool _cutsceneMuted = false;

    /// <summary>地图 BGM 保存/恢复用的上下文。过场直接切 Stream 会丢播放头，静音也丢当前曲。</summary>
    private float _mapGain = 1f;
    /// <summary>
    /// Fade multipliers for the two players, moved by tweens between small floor values and 1, with
    /// 1 meaning no fade in progress. StopBattleBgm takes the battle one down to 0 and then resets
    /// it to 1.
    /// </summary>
    private float _mapFadeGain = 1f;
    private float _battleFadeGain = 1f;
    /// <summary>
    /// Map-only multiplier for dialogue ducking. Battle volume does not include it.
    /// </summary>
    private float _narrativeDuckGain = 1f;
    /// <summary>
    /// One tween is kept per gain. Each new fade kills the previous one first, so two tweens never
    /// write the same field at once.
    /// </summary>
    private Tween _mapFadeTween;
    private Tween _battleFadeTween;
    private Tween _narrativeDuckTween;
    private readonly Random _rng = new();

    /// <summary>
    /// Snapshot taken by SaveCutsceneBgm and consumed once by RestoreCutsceneBgm. _hasSavedBgm
    /// guards it, so chained cutscene calls do not overwrite the original map track with a cutscene
    /// track.
    /// </summary>
    private AudioStream _savedBgmStream;
    private int _savedBgmId;
    private float _savedBgmPosition;
    private float _savedBgmGain;
    private float _savedBgmPitch;
    private bool _hasSavedBgm;

    /// <summary>与协议层 <c>Client.Settings.BackgroundPlay</c> 同步；高清 F5 时显式切换。</summary>
    private bool _backgroundPlay = false;

    /// <summary>
    /// Plain accessor over _backgroundPlay. _Notification reads the field on focus loss to decide
    /// whether to mute the Master bus.
    /// </summary>
    public bool BackgroundPlay
    {
        get => _backgroundPlay;
        set => _backgroundPlay = value;
    }

    /// <summary>为当前在飞的地图 BGM 解码/换曲开一份新 token。</summary>
    private CancellationToken ResetMapBgmCts()
    {
        // The lock stops a concurrent CancelAllAsyncBgm from disposing or replacing the source
        // between the cancel and the new link.
        lock (_ctsLock)
        {
            if (_mapBgmCts != null)
            {
                // The old source is cancelled before it is disposed, so a decode holding its token
                // sees the cancellation. Exceptions thrown by registered callbacks are swallowed
                // so the reset still completes.
                try { _mapBgmCts.Cancel(); } catch { }
                try { _mapBgmCts.Dispose(); } catch { }
                _mapBgmCts = null;
            }

            // Once exiting, no new source is created. The shutdown token handed back is the one
            // CancelAllAsyncBgm cancels, so a task started with it stops at its first check.
            if (_exiting)
                return _shutdownCts.Token;

            // The token is linked to the shutdown source, so cancelling either this request or the
            // whole manager cancels it.
            _mapBgmCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
            return _mapBgmCts.Token;
        }
    }

    /// <summary>为当前在飞的战斗 BGM 解码/换曲开一份新 token。</summary>
    private CancellationToken ResetBattleBgmCts()
    {
        // Same pattern as ResetMapBgmCts, kept separate so a battle switch does not cancel a map
        // decode and vice versa.
        lock (_ctsLock)
        {
            if (_battleBgmCts != null)
            {
                try { _battleBgmCts.Cancel(); } catch { }
                try { _battleBgmCts.Dispose(); } catch { }
                _battleBgmCts = null;
            }

            if (_exiting)
                return _shutdownCts.Token;

            _battleBgmCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
            return _battleBgmCts.Token;
        }
    }

    /// <summary>统一取消所有异步地图 / 战斗解码任务，避免场景切换时旧同步事务拖死主线程。</summary>
    private void CancelAllAsyncBgm()
    {
        // The flag is set first so tasks resuming now see it. The generation bumps also invalidate
        // any result that has already passed its token checks.
        _exiting = true;
        Interlocked.Increment(ref _mapBgmGeneration);
        Interlocked.Increment(ref _battleBgmGeneration);
        // Clearing pending stops a later request from being deduplicated against a track that will
        // not land.
        _pendingMapBgmId = 0;

        lock (_ctsLock)
        {
            if (_mapBgmCts != null)
            {
                try { _mapBgmCts.Cancel(); } catch { }
                try { _mapBgmCts.Dispose(); } catch { }
                _mapBgmCts = null;
            }

            if (_battleBgmCts != null)
            {
                try { _battleBgmCts.Cancel(); } catch { }
                try { _battleBgmCts.Dispose(); } catch { }
                _battleBgmCts = null;
            }

            // The shutdown source is cancelled but not disposed, so any token the Reset methods
            // return after this point is already cancelled.
            try { _shutdownCts.Cancel(); } catch { }
        }
    }

    public override void _Ready()
    {
        // Keeps an existing live instance and replaces one that has been freed.
        if (Instance == null || !GodotObject.IsInstanceValid(Instance))
        {
            Instance = this;
        }

        // SceneTree 图暂停时仍处理音频相关事件
        ProcessMode = ProcessModeEnum.Always;

        // Both players route to Master. Each player's volume is set through its own VolumeDb
        // rather than through a dedicated bus.
        _mapPlayer = new AudioStreamPlayer
        {
            Name = "MapBgmPlayer",
            Bus = "Master",
        };
        AddChild(_mapPlayer);

        _battlePlayer = new AudioStreamPlayer
        {
            Name = "BattleBgmPlayer",
            Bus = "Master",
        };
        AddChild(_battlePlayer);

        // ★ 主线程：保证 OfficialAudioLoader 已 ProcessOfficialManifestOnce
        //   后续后台任务 DecodeFsbStreamOnce 走纯文件读取 + 解码，不触碰 Godot 主线程。
        OfficialAudioLoader.EnsureInitializedOnMainThread();

        // The config value is a percentage: 75 becomes 0.75, and values outside the range clamp
        // into 0..1.
        _userVolume = Mathf.Clamp(ClientConfig.GetMusicVolume() / 100f, 0f, 1f);
        _backgroundPlay = ClientConfig.GetBackgroundPlay();
        GameLog.D($"[MusicManager] _Ready · 持久音乐音量={_userVolume * 100:0} · 后台播放={_backgroundPlay}");
    }

    public override void _ExitTree()
    {
        // Decodes are cancelled and both generations bumped before the tweens and streams are torn
        // down. A decode that completes afterward finds _exiting set and applies nothing.
        CancelAllAsyncBgm();
        _mapFadeTween?.Kill();
        _mapFadeTween = null;
        KillBattleFadeTween();
        // The battle fade gain resets to 1, while the map fade gain keeps whatever value its
        // killed tween left.
        _battleFadeGain = 1f;

        if (_mapPlayer != null && GodotObject.IsInstanceValid(_mapPlayer))
        {
            _mapPlayer.Stop();
            // 设 null 而不是 Dispose —— MapBgmCache 仍持着引用，Dispose 会回死原生
            _mapPlayer.Stream = null;
        }
        if (_battlePlayer != null && GodotObject.IsInstanceValid(_battlePlayer))
        {
            _battlePlayer.Stop();
            _battlePlayer.Stream = null;
        }
        // Clears the battle id, the saved cutscene snapshot and the cutscene mute so the public
        // properties report nothing left over from the torn-down players.
        _currentBattleBgmId = 0;
        _savedBgmStream = null;
        _hasSavedBgm = false;
        _cutsceneMuted = false;
        if (Instance == this) Instance = null;
    }

    /// <summary>后台播放：失焦时 Master 静音，聚焦时恢复；关窗请求时取消所有异步解码。</summary>
    public override void _Notification(int what)
    {
        // Bus 0 is the Master bus, so with background play off, losing focus silences all audio,
        // not just music.
        if (what == NotificationApplicationFocusOut)
        {
            if (!_backgroundPlay)
            {
                AudioServer.SetBusMute(0, true);
                GameLog.D("[MusicManager] 窗口失焦 · 后台播放=关 → Master 静音");
            }
        }
        else if (what == NotificationApplicationFocusIn)
        {
            // Unmutes only when the bus is muted, so the log line marks an actual change.
            if (AudioServer.IsBusMute(0))
            {
                AudioServer.SetBusMute(0, false);
                GameLog.D("[MusicManager] 窗口回焦 → Master 解除静音");
            }
        }
        else if (what == NotificationWMCloseRequest || what == NotificationPredelete)
        {
            // A close request or node deletion triggers the same cancellation as _ExitTree, so
            // background decodes are told to stop before the node goes away.
            CancelAllAsyncBgm();
        }
    }

    /// <summary>战斗模块接管地图音划时的别名入口：聚焦归属，但不继续后台换图。</summary>
    public void AutoplayMapBgm(int mapId)
    {
        // With autoplay off the map player keeps its current track. Only direct PlayMapBgm calls
        // and the cutscene and battle paths change it then.
        if (!MapAutoplayEnabled)
        {
            GameLog.D($"[MusicManager] 地图自动换曲已关闭，保留当前曲 map={mapId}");
            return;
        }

        PlayMapBgm(mapId);
    }

    /// <summary>服务器当前地图主BGM已修改时由 GameUI 调用；不依赖进图/切场景别名兜底。</summary>
    public void NotifyServerMapBgmUpdated(int mapId)
    {
        if (!MapAutoplayEnabled || mapId <= 0)
            return;
        // Replays only when the updated map is the current scene and the map player is idle. A
        // track that is already playing is left as it is.
        if (SceneManager.Instance != null && SceneManager.Instance.CurrentSceneId==mapId && !_mapPlayer.Playing)
            PlayMapBgm(mapId);
    }

    /// <summary>
    /// EVE 轨道规范键：UID 为 0 时返回 0；否则为 (UID*397)^SampleIndex。
    /// </summary>
    private static int TrackKey(uint entryUid, int sampleIndex)
    {
        // A zero uid gives 0, the value _currentMapBgmId and _pendingMapBgmId use for nothing.
        if (entryUid == 0U) return 0;
        // The unchecked multiply wraps modulo 2^32 before the cast, so large uids can give
        // negative keys. Example: uid 2 with sample 1 gives 794 ^ 1 = 795.
        int key = unchecked((int)(entryUid * 397U) ^ sampleIndex);
        // key==0 与 key==-1 均为保留哨兵（0=空；-1=剧情覆盖后必须重放） → 合法键碰撞时改为 1
        if (key == 0 || key == -1) key = 1;
        return key;
    }

    /// <summary>
    /// 按地图ID选取背景音乐并启动播放。
    /// 候选来自 ClientStore 已缓存的 MapBgmHandle，其次是固定静态轨。
    /// **异步**：解码在后台进行；当前播曲不会被拖死。
    /// </summary>
    public void PlayMapBgm(int mapId)
    {
        if (_exiting) return;              // 场景退出中，不再发起新换曲
        // Store candidates take precedence over the fixed table. An empty result leaves whatever
        // is playing untouched.
        var allCandidates = ResolveMapBgmCandidates(mapId);

        if (allCandidates.Length == 0)
            return;

        // ★ 同一张图的轨会被缓存复用：
        //   若解析出的候选组里含有当前已落地的曲目且它仍在播放，就不重复切歌
        if (Array.Exists(
            allCandidates,
            c => TrackKey(c.EntryUid, c.SampleIndex) == _currentMapBgmId) && _mapPlayer.Playing)
        {
            // The current track is in the set and still playing, so the request drops any pending
            // target and lifts a cutscene mute. Re-entering the same map then brings sound back
            // without restarting the track.
            _pendingMapBgmId = 0;
            if (_cutsceneMuted)
            {
                _cutsceneMuted = false;
                ApplyVolume();
            }
            return;
        }
        _cutsceneMuted = false; // 重新选图 BGM → 释放剧情静音包位

        // 抗闪烁：同一张图多次切（WS+seq+重连各一拍）会反复换曲→反复卡帧。
        // 选定的轨组键立刻记到 pending 以去重；当前已落地曲仍在成功后写。
        if (_pendingMapBgmId != 0 && Array.Exists(
            allCandidates,
            c => TrackKey(c.EntryUid, c.SampleIndex) == _pendingMapBgmId))
        {
            // An earlier request already targets a track from this candidate set, so this one
            // returns and lets that decode finish.
            return;
        }

        // The first slot is tried first; the others follow as fallbacks in their original order.
        MapBgmCandidateDto[] orderedCandidates;
        if (allCandidates.Length == 1)
        {
            orderedCandidates = allCandidates;
        }
        else
        {
            // 选曲换轨的合法核心仍只受当前 mapId 绑定的候选集控制；
            // 仅当当前候选里本来就有多条可用轨时，才在其中做随机开场。
            int chosenIndex = _rng.Next(allCandidates.Length);
            // Example: candidates [A, B, C] with chosenIndex 1 become [B, A, C].
            orderedCandidates = new MapBgmCandidateDto[allCandidates.Length];
            orderedCandidates[0] = allCandidates[chosenIndex];
            int slot = 1;
            for (int i = 0; i < allCandidates.Length; i++)
            {
                if (i == chosenIndex) continue;
                orderedCandidates[slot++] = allCandidates[i];
            }
        }

        // 每次 PlayMapBgm 代号 +1，滞后解码在主线程回调里统一丢弃，
        // 避免"先点 A 再点 B，A 的解码慢于 B"把 B 覆盖成 A
        int gen = Interlocked.Increment(ref _mapBgmGeneration);

        // ★ 取消上一张图片还没跑完的解码/换曲，避免旧地图 PCM 把新地图覆盖
        CancellationToken token = ResetMapBgmCts();

        // Pending records only the first choice. If that fails to decode and a fallback lands
        // instead, _currentMapBgmId gets the fallback's key.
        _pendingMapBgmId = TrackKey(orderedCandidates[0].EntryUid, orderedCandidates[0].SampleIndex);

        // ★ 主线程：保证 OfficialAudioLoader 已 ProcessOfficialManifestOnce
        //   后续后台解码 DecodeFsbStreamOnce 走纯文件读取 + 解码，无需触 Godot 主线程
        OfficialAudioLoader.EnsureInitializedOnMainThread();
        // Fire and forget: the task catches its own exceptions, and the discard means the caller
        // does not wait on it.
        _ = DecodeAndApplyMapBgmAsync(mapId, orderedCandidates, gen, token);
    }

    /// <summary>
    /// 【后台】顺序尝试候选轨并 PCM 解码，只产出纯内存 PCM 样本。
    /// 首选轨解码失败时依次退到下一条候选；全部失败则本次不换图，不崩。
    /// </summary>
    private async Task DecodeAndApplyMapBgmAsync(
        int mapId, MapBgmCandidateDto[] ordered, int generation, CancellationToken ct)
    {
        try
        {
            MapBgmCandidateDto chosen = null;
            DecodedPcm? resolvedPcm = null;
            foreach (MapBgmCandidateDto cand in ordered)
            {
                // Checked before and after each await. Exiting, a cancelled token or a newer
                // generation abandons the loop without touching the player.
                if (_exiting || ct.IsCancellationRequested || Volatile.Read(ref _mapBgmGeneration) != generation)
                    return;
                // The inner decoder uses ConfigureAwait(false), but this await keeps the captured
                // context. The code after it, including ApplyDecodedMapBgm, therefore resumes on
                // the context that called PlayMapBgm.
                DecodedPcm? pcm = await DecodeBgmUidPcmAsync(cand.EntryUid, cand.SampleIndex, ct);
                if (_exiting || ct.IsCancellationRequested || Volatile.Read(ref _mapBgmGeneration) != generation)
                    return;
                // The first successful decode wins. A null result, from either a failure or a
                // cancellation inside the decoder, moves on to the next candidate.
                if (pcm != null) { chosen = cand; resolvedPcm = pcm; break; }
            }
            // If every candidate failed, chosen and pcm arrive as null and the apply step only
            // clears pending.
            ApplyDecodedMapBgm(mapId, chosen, resolvedPcm, generation, ct);
        }
        catch (OperationCanceledException)
        {
            // 场景切换 / 新曲请求时正常取消
        }
        catch (Exception ex)
        {
            if (!_exiting) GameLog.E($"[MusicManager] PlayMapBgm 异步流程异常 map={mapId}: {ex.Message}");
        }
    }

    /// <summary>
    /// 【主线程】PCM 仅在此落盘 Stream；候选从未命中则保留原曲并清 pending。
    /// </summary>
    private void ApplyDecodedMapBgm(
        int mapId, MapBgmCandidateDto chosen, DecodedPcm? pcm, int generation, CancellationToken ct)
    {
        // Repeats the staleness checks on the calling context and adds node checks, since the node
        // may have left the tree during the decode.
        if (_exiting || ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
            || generation != Volatile.Read(ref _mapBgmGeneration))
        {
            return;
        }

        // Pending is cleared on both success and total failure, so a later request for the same
        // map is not deduplicated against an attempt that ended.
        _pendingMapBgmId = 0;

        if (pcm == null || chosen == null)
            return;

        AudioStreamWav newStream = pcm.Value.ToAudioStream();
        // Whether a stream existed before chooses the mode: replacing a track fades the new one in
        // from 0.05, while a first track starts at full gain.
        bool currentHasTrack = _mapPlayer.Stream != null;
        _mapPlayer.Stop();
        _mapPlayer.Stream = newStream;
        _mapPlayer.PitchScale = 1f;
        // Map gain resets to 1 because a cutscene stream may have left a different multiplier.
        _mapGain = 1f;
        _currentMapBgmId = TrackKey(chosen.EntryUid, chosen.SampleIndex);
        StartMapFadeIn(currentHasTrack);
        // When music is off or the volume is zero, the stream is installed but not started.
        // ResumeStalledPlayers starts it once music is audible again.
        if (_musicEnabled && _userVolume > 0f)
            _mapPlayer.Play();
        GameLog.D($"[MusicManager] PlayMapBgm(async) · map={mapId} gen={generation} → uid=0x{chosen.EntryUid:X8}#{chosen.SampleIndex}");
    }

    /// <summary>战斗场景开始时调用，暂时静音主BGM（不停止）。
    /// 地图 BGM 不 Stop：只静音，从而避免"终止到下一次播放启动的断音区"。</summary>
    public void MuteMapBgm()
    {
        // The map player keeps playing. ApplyVolume holds it at -80 dB while the flag is set, so
        // RestoreMapBgm brings the sound back at the current playhead.
        _mapMuted = true;
        ApplyVolume();
    }

    /// <summary>战斗场景结束时调用，恢复地图 BGM 音量。
    /// 因为战斗前未 Stop，主曲仍在播放 → 解除静音即可。</summary>
    public void RestoreMapBgm()
    {
        _mapMuted = false;
        ApplyVolume();
    }

    #region 剧情 BGM（唯一静音-过渡-播放管线）

    /// <summary>
    /// 播剧情 BGM：按文件名解析出 BGM id → 官服音轨解码 → 淡出当前曲 → 换流播放。
    /// 读不到时保留当前曲。
    /// </summary>
    public bool PlayCutsceneBgm(string file, int volume = 100, int pitch = 100)
    {
        if (_exiting || _mapPlayer == null || !GodotObject.IsInstanceValid(_mapPlayer)) return false;
        // Decoding here runs synchronously through LoadCutsceneBgmStream on the calling thread,
        // unlike the background path used for map switches.
        AudioStream stream = LoadCutsceneBgmStream(file);
        if (stream == null)
        {
            GameLog.E($"[MusicManager] 剧情 BGM 读不到 file={file} · 保留当前曲");
            return false;
        }
        // This entry takes no snapshot itself. Callers that want RestoreCutsceneBgm to return to
        // the map track call SaveCutsceneBgm first, as PlayIronicCutsceneBgm does.
        ApplyCutsceneStreamToMapPlayer(stream, volume, pitch);
        GameLog.D($"[MusicManager] 剧情 BGM · {file} volume={volume} pitch={pitch}");
        return true;
    }

    /// <summary>播放与 bgm 表一致的 FSB5 轨（标题动画等）；bankSha256+音轨索引直连官服原始档。</summary>
    public bool PlayCutsceneBankTrack(string bankSha256, int subsoundIndex, bool loop = true, int volume = 100)
    {
        // Blank hashes and negative indices are rejected before any decode work.
        if (_exiting || string.IsNullOrWhiteSpace(bankSha256) || subsoundIndex < 0) return false;
        if (_mapPlayer == null || !GodotObject.IsInstanceValid(_mapPlayer)) return false;

        AudioStreamWav stream;
        try
        {
            string uid = bankSha256.Trim();
            OfficialAudioLoader.EnsureInitializedOnMainThread();
            // The trimmed hash is resolved to a file path through OfficialAssetLibrary.Describe.
            // One subsound is then decoded synchronously with the requested loop flag.
            stream = OfficialAudioLoader.DecodeFsbStreamOnce(OfficialAssetLibrary.Describe(uid).AssetPath, subsoundIndex, loop);
        }
        catch (Exception ex)
        {
            GameLog.E($"[MusicManager] PlayCutsceneBankTrack 解码失败 sha={bankSha256} idx={subsoundIndex}: {ex.Message}");
            return false;
        }

        if (stream == null) return false;
        // A snapshot is taken only if none exists, so chained cutscene tracks still return to the
        // original map track.
        if (!_hasSavedBgm) SaveCutsceneBgm();
        ApplyCutsceneStreamToMapPlayer(stream, volume, 100);
        GameLog.D($"[MusicManager] 剧情 FSB5 轨 · sha={bankSha256.Trim()}#{subsoundIndex} loop={loop} volume={volume}");
        return true;
    }

    /// <summary>剧情 MUSIC MUTE：静音但不停，记得停前地图BGM。</summary>
    public void MuteCutsceneBgm()
    {
        // Saving before muting lets RestoreCutsceneBgm bring back the map track, even though the
        // mute itself does not stop it.
        if (!_hasSavedBgm && _mapPlayer != null && GodotObject.IsInstanceValid(_mapPlayer))
            SaveCutsceneBgm();

        // Bumping the generation and resetting the token discards any map decode in flight, so an
        // earlier map request cannot swap the stream under the muted cutscene.
        Interlocked.Increment(ref _mapBgmGeneration);
        ResetMapBgmCts();
        _pendingMapBgmId = 0;
        // Killing the fade freezes _mapFadeGain where it was. ApplyVolume mutes the player anyway
        // through _cutsceneMuted.
        _mapFadeTween?.Kill();
        _mapFadeTween = null;
        _cutsceneMuted = true;
        ApplyVolume();
        GameLog.D("[MusicManager] 剧情 BGM 静音 (MUSIC MUTE)");
    }

    /// <summary>剧情重新明确播放 BGM 时解除静音，且不改 _hasSavedBgm（别恢复）。</summary>
    public void UnmuteCutsceneBgm()
    {
        // The saved snapshot is left in place, so a later RestoreCutsceneBgm still switches back
        // to the map track.
        if (!_cutsceneMuted) return;
        _cutsceneMuted = false;
        ApplyVolume();
    }

    private void ApplyCutsceneStreamToMapPlayer(AudioStream stream, int volume, int pitch)
    {
        // Same invalidation as MuteCutsceneBgm: any map decode in flight is discarded so it cannot
        // replace the cutscene stream.
        Interlocked.Increment(ref _mapBgmGeneration);
        ResetMapBgmCts();
        _pendingMapBgmId = 0;
        _mapFadeTween?.Kill();
        _mapFadeTween = null;
        _cutsceneMuted = false;
        _currentMapBgmId = -1; // 剧情覆盖时，稍后恢复地图 BGM 必须重放，不能被“已是同曲”短路吞掉

        // Percent inputs become factors. Pitch 98 gives 0.98, clamped to 0.1..4. Volume 72 gives
        // 0.72, clamped to 0..2, so values above 100 boost the track.
        float targetPitch = Mathf.Clamp(pitch / 100f, 0.1f, 4.0f);
        float targetGain = Mathf.Clamp(volume / 100f, 0f, 2f);
        // If something audible is playing, the old track fades out over 0.25 s, the stream swaps
        // in the callback, and the new one fades in over 0.25 s. Otherwise the stream swaps now
        // and fades in over 0.45 s. Outside the tree no tween can run, so it swaps at full gain.
        if (_mapPlayer.Playing && _musicEnabled && _userVolume > 0f && IsInsideTree())
        {
            // Starting at 0.02 or above means the fade-out never starts below its own 0.02 end
            // point.
            float startGain = Math.Max(0.02f, _mapFadeGain);
            _mapFadeTween = CreateTween();
            _mapFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _mapFadeGain = g;
                ApplyVolume();
            }), startGain, 0.02f, 0.25);
            // The callback runs between the two fades, once the old track is nearly silent. It
            // re-checks the player because the node may have been freed during the fade.
            _mapFadeTween.TweenCallback(Callable.From(() =>
            {
                if (_mapPlayer == null || !GodotObject.IsInstanceValid(_mapPlayer))
                    return;
                _mapPlayer.Stop();
                _mapPlayer.Stream = stream;
                _mapPlayer.PitchScale = targetPitch;
                _mapGain = targetGain;
                _mapFadeGain = 0.02f;
                ApplyVolume();
                if (_musicEnabled && _userVolume > 0f && !_cutsceneMuted) _mapPlayer.Play();
            }));
            _mapFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _mapFadeGain = g;
                ApplyVolume();
            }), 0.02f, 1.0f, 0.25);
            return;
        }

        _mapPlayer.Stop();
        _mapPlayer.Stream = stream;
        _mapPlayer.PitchScale = targetPitch;
        _mapGain = targetGain;
        if (IsInsideTree())
        {
            _mapFadeGain = 0.02f;
            ApplyVolume();
            if (_musicEnabled && _userVolume > 0f) _mapPlayer.Play();
            _mapFadeTween = CreateTween();
            _mapFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _mapFadeGain = g;
                ApplyVolume();
            }), 0.02f, 1.0f, 0.45);
        }
        else
        {
            // Without a tree no tween can be created, so the gain jumps straight to full.
            _mapFadeGain = 1f;
            ApplyVolume();
            if (_musicEnabled && _userVolume > 0f) _mapPlayer.Play();
        }
    }

    /// <summary>剧情开始：保存地图BGM 播放头（不停播放）。</summary>
    public void SaveCutsceneBgm()
    {
        if (_mapPlayer == null || !GodotObject.IsInstanceValid(_mapPlayer)) return;
        // Records the stream, map id, playhead, map gain and pitch without stopping playback.
        // RestoreCutsceneBgm passes the saved position to Play so the map track resumes where it
        // was.
        _savedBgmStream = _mapPlayer.Stream;
        _savedBgmId = _currentMapBgmId;
        _savedBgmPosition = _mapPlayer.GetPlaybackPosition();
        _savedBgmGain = _mapGain;
        _savedBgmPitch = _mapPlayer.PitchScale;
        _hasSavedBgm = true;
        GameLog.D($"[MusicManager] 剧情记忆 BGM · id={_savedBgmId}");
    }

    /// <summary>剧情结束：补回记忆 BGM。未记忆则保持原音乐，不胡乱停。</summary>
    public void RestoreCutsceneBgm()
    {
        // The mute is read before being cleared because a muted cutscene must not fade in. In that
        // case the restored track starts at full gain.
        bool wasCutsceneMuted = _cutsceneMuted;
        _cutsceneMuted = false;

        // Without a snapshot the current stream keeps playing; only the cutscene mute is lifted.
        if (!_hasSavedBgm)
        {
            if (wasCutsceneMuted) ApplyVolume();
            GameLog.D("[MusicManager] 剧情恢复 BGM · 之前没记忆 · 解除剧情静音");
            return;
        }

        // Pending map decodes are invalidated first so none can overwrite the restored stream.
        Interlocked.Increment(ref _mapBgmGeneration);
        ResetMapBgmCts();
        _pendingMapBgmId = 0;
        _mapFadeTween?.Kill();
        _mapFadeTween = null;

        AudioStream stream = _savedBgmStream;
        float pitch = _savedBgmPitch;
        float gain = _savedBgmGain;
        int id = _savedBgmId;
        float position = _savedBgmPosition;
        // The snapshot is consumed before the player checks, so it is gone even if the player
        // turns out to be invalid.
        _hasSavedBgm = false;
        _savedBgmStream = null;
        // Restoring the saved id replaces the -1 set by a cutscene stream, so a later PlayMapBgm
        // for the same map recognises the track as already playing.
        _currentMapBgmId = id;

        if (_mapPlayer == null || !GodotObject.IsInstanceValid(_mapPlayer))
            return;

        // Fades in only when something was audibly playing up to now. After a mute, with music
        // off, or outside the tree, the gain is set to 1 directly.
        bool shouldFadeIn = _mapPlayer.Playing
            && !wasCutsceneMuted
            && _musicEnabled
            && _userVolume > 0f
            && IsInsideTree()
            && stream != null;

        _mapPlayer.Stop();
        _mapPlayer.Stream = stream;
        _mapPlayer.PitchScale = pitch;
        _mapGain = gain;
        _currentMapBgmId = id;
        _mapFadeGain = shouldFadeIn ? 0.02f : 1f;
        ApplyVolume();
        // Play(position) seeks to the saved playhead. With no saved stream the player stays
        // stopped.
        if (stream != null && _musicEnabled && _userVolume > 0f)
            _mapPlayer.Play(position);

        if (shouldFadeIn)
        {
            _mapFadeTween = CreateTween();
            _mapFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _mapFadeGain = g;
                ApplyVolume();
            }), 0.02f, 1.0f, 0.28);
        }
        GameLog.D($"[MusicManager] 剧情恢复 BGM · id={_currentMapBgmId}");
    }

    /// <summary>
    /// 剧情/对白专属音频对比度层：不动用户主音量、不动地图 live 曲目、不动任何既有战斗主 BGM 合同。
    /// 统一只供 ContentDirector / NarrativeCutscene / ContentAtmosphere 调用。
    /// </summary>
    public void SetNarrativeDuckGain(float targetGain, int fadeMs = 0)
    {
        // Clamped to 0..1, so ducking can only lower map volume, never raise it.
        float clamp = Mathf.Clamp(targetGain, 0f, 1f);
        _narrativeDuckTween?.Kill();
        _narrativeDuckTween = null;
        // A zero or negative fade, or no tree to host a tween, applies the gain at once.
        if (fadeMs <= 0 || !IsInsideTree())
        {
            _narrativeDuckGain = clamp;
            ApplyVolume();
            return;
        }

        // The fade starts from the current value, so a fade cut off midway continues from where it
        // stopped. Example: from 1 to 0.75 with fadeMs 350 runs over 0.35 s.
        float from = _narrativeDuckGain;
        _narrativeDuckTween = CreateTween();
        _narrativeDuckTween.TweenMethod(Callable.From<float>((g) =>
        {
            _narrativeDuckGain = g;
            ApplyVolume();
        }), from, clamp, fadeMs / 1000.0);
    }

    /// <summary>
    /// 反讽剧情选字专用 BGM 入口：默认先记住主 BGM，再播剧情 BGM，并在同一条音频管线里施加“更自然的下压”。
    /// duckGain: 1.0=不压；0.75=只压 25%。调用点应显式传真实 top_bgm 对齐后的剧情 BGM，
    /// 不再把 pitch=98 当默认真相值。
    /// </summary>
    public bool PlayIronicCutsceneBgm(
        string file,
        int volume = 72,
        int pitch = 98,
        int fadeMs = 350,
        float duckGain = 1f)
    {
        // The snapshot is taken before the new track starts so RestoreCutsceneBgm can return to
        // the map track. An existing snapshot is kept.
        if (!_hasSavedBgm)
            SaveCutsceneBgm();

        // The duck fade starts first and runs alongside the stream switch. With the defaults,
        // duckGain 1 leaves volume unchanged and the track plays at 0.72 gain and 0.98 pitch.
        SetNarrativeDuckGain(Mathf.Clamp(duckGain, 0f, 1f), Math.Max(0, fadeMs));
        return PlayCutsceneBgm(file, volume, pitch);
    }

    /// <summary>
    /// Lifts the duck back to 1 and unmutes the ambient layer. It does not restore the saved map
    /// track; RestoreCutsceneBgm does that.
    /// </summary>
    public void ResetNarrativeAudioOverrides(int fadeMs = 0)
    {
        SetNarrativeDuckGain(1f, fadeMs);
        Lordemex.Client.ContentPlay.ContentAtmosphereCanvas.Instance?.SetAmbientMuted(false);
    }

    #endregion

    #region 战斗 BGM

    /// <summary>
    /// Called before every battle swap or stop, so a pending fade from an earlier request cannot
    /// keep moving the gain or run its swap callback.
    /// </summary>
    private void KillBattleFadeTween()
    {
        _battleFadeTween?.Kill();
        _battleFadeTween = null;
    }

    /// <summary>
    /// 战斗开始：播放随机战斗BGM（战斗开始前图BGM已静音，不会叠加）。
    /// 异步解码后换曲。
    /// </summary>
    public void PlayBattleBgm(bool isAdvanced)
    {
        if (_exiting) return;
        // Recorded before resolution, so later id-based changes and restores stay on this pool
        // even if this resolution fails.
        _lastBattleBgmAdvanced = isAdvanced;

        int[] pool = isAdvanced ? AdvancedBattleBgmIds : NormalBattleBgmIds;
        // 随机索引：只允许当前 isAdvanced 一致的池（普通 / 高阶不混用）
        int baseId = pool[_rng.Next(pool.Length)];

        // Unlike ChangeBattleBgmById, the generation and token are replaced before resolving. Even
        // a failed resolution therefore cancels an earlier battle decode.
        KillBattleFadeTween();
        int gen = System.Threading.Interlocked.Increment(ref _battleBgmGeneration);
        System.Threading.CancellationToken token = ResetBattleBgmCts();

        if (!TryResolveTrackById(baseId, out uint uid, out int idx))
        {
            GameLog.E($"[MusicManager] PlayBattleBgm(advanced={isAdvanced}) → bgm={baseId} 轨道解析失败");
            return;
        }

        OfficialAudioLoader.EnsureInitializedOnMainThread();
        // Uses the default loop and zero fade, so the commit swaps the stream at once.
        _ = DecodeAndApplyBattleBgmAsync(isAdvanced, baseId, uid, idx, gen, token);
    }

    /// <summary>
    /// 按 <paramref name="bgmId"/> 异步换战斗 BGM；解析失败时保留当前战斗曲。
    /// </summary>
    public bool ChangeBattleBgmById(
        int bgmId,
        bool loop = true,
        int fadeMs = 0,
        Action<bool, int> onCommitted = null)
    {
        // Failures before the decode starts report through onCommitted with (false, 0) as well as
        // through the return value.
        if (_exiting || bgmId <= 0)
        {
            onCommitted?.Invoke(false, 0);
            return false;
        }
        // Resolution happens before the generation or token changes, so an unknown id leaves the
        // running battle track and any pending decode untouched.
        if (!TryResolveTrackById(bgmId, out uint uid, out int idx))
        {
            GameLog.W($"[MusicManager] ChangeBattleBgmById → bgm={bgmId} 轨道解析失败，保留当前战斗曲");
            onCommitted?.Invoke(false, 0);
            return false;
        }

        KillBattleFadeTween();
        int gen = System.Threading.Interlocked.Increment(ref _battleBgmGeneration);
        System.Threading.CancellationToken token = ResetBattleBgmCts();
        OfficialAudioLoader.EnsureInitializedOnMainThread();
        // A true return only means the request was accepted. The outcome arrives through
        // onCommitted, which is skipped if a newer battle request supersedes this one.
        _ = DecodeAndApplyBattleBgmAsync(
            _lastBattleBgmAdvanced, bgmId, uid, idx, gen, token, loop, Math.Max(0, fadeMs), onCommitted);
        return true;
    }

    /// <summary>
    /// 按音乐事件名换战斗 BGM：能解析成 BGM 号的走 <see cref="ChangeBattleBgmById"/>；
    /// 否则从 BattleVisualCache 的声音条目里取第一条可解码的 FSB5 样本后台解码换曲。
    /// 尚未缓存时发起异步拉取并保留当前战斗曲。
    /// </summary>
    public bool ChangeBattleBgmByEvent(
        string musicEvent,
        bool loop = true,
        int fadeMs = 0,
        Action<bool, string> onCommitted = null)
    {
        // Null becomes empty before trimming, so null and blank events take the same rejection
        // path.
        string trimmed = (musicEvent ?? string.Empty).Trim();
        if (_exiting || string.IsNullOrEmpty(trimmed))
        {
            onCommitted?.Invoke(false, string.Empty);
            return false;
        }

        // Events whose file-name part is a positive number, or the prefix plus a number, reuse the
        // id path. The adapter maps success back to the event text.
        if (TryParseBattleBgmIdFromEvent(trimmed, out int bgmId))
        {
            return ChangeBattleBgmById(bgmId, loop, fadeMs,
                onCommitted != null ? new Action<bool, int>((ok, _) => onCommitted(ok, ok ? trimmed : string.Empty)) : null);
        }

        // On a cache miss the method starts a fetch and returns false. The caller has to ask again
        // once the sound is cached.
        if (!BattleVisualCache.TryGetSound(trimmed, out ResolvedSoundClipDto snd))
        {
            BattleVisualCache.RequestSoundAsync(trimmed, null);
            GameLog.D($"[MusicManager] ChangeBattleBgmByEvent → event='{trimmed}' 尚未缓存，已发起异步拉取并保留当前战曲");
            onCommitted?.Invoke(false, string.Empty);
            return false;
        }
        string bankPath = null;
        int sampleIndex = -1;
        if (snd.Layers != null)
        {
            // Takes the first sample, across all layers, that has a non-blank bank hash and a
            // non-negative index. Later samples are ignored.
            foreach (ResolvedSoundLayerDto layer in snd.Layers)
            {
                if (layer?.Samples == null) continue;
                foreach (ResolvedSoundSampleDto sample in layer.Samples)
                {
                    if (sample?.BankSha256 == null || string.IsNullOrWhiteSpace(sample.BankSha256) || sample.SampleIndex < 0) continue;
                    // The bank path is built from the trimmed hash under a fixed asset folder with
                    // the .fsb5 extension.
                    bankPath = "client/assets/官服原始/" + sample.BankSha256.Trim() + ".fsb5";
                    sampleIndex = sample.SampleIndex;
                    break;
                }
                if (bankPath != null) break;
            }
        }
        if (string.IsNullOrEmpty(bankPath) || sampleIndex < 0)
        {
            GameLog.W($"[MusicManager] ChangeBattleBgmByEvent → event='{trimmed}' 缺少可解码 FSB5 样本层，保留当前战曲");
            onCommitted?.Invoke(false, string.Empty);
            return false;
        }

        KillBattleFadeTween();
        int gen = Interlocked.Increment(ref _battleBgmGeneration);
        CancellationToken token = ResetBattleBgmCts();
        OfficialAudioLoader.EnsureInitializedOnMainThread();
        _ = DecodeAndApplyBattleBgmEventAsync(trimmed, bankPath, sampleIndex, gen, token, loop, Math.Max(0, fadeMs), onCommitted);
        return true;
    }

    /// <summary>
    /// 战斗结束后复位到"当前战斗是 isAdvanced 哪一类"对应的默认无脚本 BGM。
    /// </summary>
    public bool RestoreDefaultBattleBgm(
        bool? isAdvancedOverride = null,
        int fadeMs = 0,
        Action<bool, int> onCommitted = null)
    {
        if (_exiting)
        {
            onCommitted?.Invoke(false, 0);
            return false;
        }

        // An explicit override also becomes the remembered pool, so later id-based changes follow
        // it.
        bool advanced = isAdvancedOverride ?? _lastBattleBgmAdvanced;
        _lastBattleBgmAdvanced = advanced;
        int[] pool = advanced ? AdvancedBattleBgmIds : NormalBattleBgmIds;
        // A fresh random pick, so the restored track can differ from the one the battle opened
        // with.
        int baseId = pool[_rng.Next(pool.Length)];
        if (!TryResolveTrackById(baseId, out uint uid, out int idx))
        {
            GameLog.E($"[MusicManager] RestoreDefaultBattleBgm(advanced={advanced}) → bgm={baseId} 轨道解析失败");
            onCommitted?.Invoke(false, 0);
            return false;
        }

        KillBattleFadeTween();
        int gen = Interlocked.Increment(ref _battleBgmGeneration);
        CancellationToken token = ResetBattleBgmCts();
        OfficialAudioLoader.EnsureInitializedOnMainThread();
        // Looping is forced on for the default track whatever the caller wants.
        _ = DecodeAndApplyBattleBgmAsync(
            advanced, baseId, uid, idx, gen, token, true, Math.Max(0, fadeMs), onCommitted);
        return true;
    }

    private async Task DecodeAndApplyBattleBgmAsync(
        bool isAdvanced, int bgmId, uint entryUid, int sampleIndex,
        int generation, CancellationToken ct,
        bool loop = true, int fadeMs = 0, Action<bool, int> onCommitted = null)
    {
        try
        {
            // CompareExchange with the same value as both comparand and replacement leaves the
            // field's value as it was and returns it, so it acts as an atomic read of the
            // generation.
            if (_exiting || ct.IsCancellationRequested
                || Interlocked.CompareExchange(ref _battleBgmGeneration, generation, generation) != generation)
                return;

            // The loop flag is passed through, so a non-looping change decodes a track that plays
            // once.
            DecodedPcm? pcm = await DecodeBgmUidPcmAsync(entryUid, sampleIndex, ct, loop);

            if (_exiting || ct.IsCancellationRequested
                || Interlocked.CompareExchange(ref _battleBgmGeneration, generation, generation) != generation)
                return;

            // This await keeps the captured context, so ApplyDecodedBattleBgm runs back on the
            // caller's context.
            ApplyDecodedBattleBgm(isAdvanced, bgmId, pcm, generation, ct, fadeMs, onCommitted);
        }
        catch (OperationCanceledException)
        {
            // 取消场景退出 / 新战斗开始的旧战斗任务——直接忽略
        }
        catch (Exception ex)
        {
            if (!_exiting)
            {
                GameLog.E($"[MusicManager] PlayBattleBgm 异步流程异常 bgm={bgmId}: {ex.Message}");
                // The failure callback fires only while this request is still current, matching
                // the silent return used for superseded requests.
                if (!ct.IsCancellationRequested && Interlocked.CompareExchange(ref _battleBgmGeneration, generation, generation) == generation)
                    onCommitted?.Invoke(false, 0);
            }
        }
    }

    private async Task DecodeAndApplyBattleBgmEventAsync(
        string musicEvent, string bankPath, int sampleIndex, int generation, CancellationToken ct,
        bool loop, int fadeMs, Action<bool, string> onCommitted)
    {
        try
        {
            if (_exiting || ct.IsCancellationRequested || Volatile.Read(ref _battleBgmGeneration) != generation)
                return;
            // Decodes by bank path instead of by uid key; otherwise the loop and cancellation
            // rules match the id path.
            DecodedPcm? pcm = await OfficialAudioLoader.DecodeFsbPcmOnceAsync(bankPath, sampleIndex, loop, ct);
            if (_exiting || ct.IsCancellationRequested || Volatile.Read(ref _battleBgmGeneration) != generation)
                return;
            // Unlike the id path, a node that has left the tree reports failure through the
            // callback instead of returning silently.
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
            {
                onCommitted?.Invoke(false, string.Empty);
                return;
            }
            if (!pcm.HasValue)
            {
                GameLog.E($"[MusicManager] ChangeBattleBgmByEvent → event='{musicEvent}' 解码失败，保留当前战曲");
                onCommitted?.Invoke(false, string.Empty);
                return;
            }
            AudioStreamWav stream = pcm.Value.ToAudioStream();
            // Committed with battle id 0 because an event track has no numeric id, so
            // CurrentBattleBgmId reads 0 while it plays.
            CommitBattleBgmStream(stream, 0, generation, fadeMs);
            onCommitted?.Invoke(true, musicEvent);
            GameLog.D($"[MusicManager] ChangeBattleBgmByEvent(async) · gen={generation} fadeMs={fadeMs} → event='{musicEvent}'");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_exiting)
            {
                GameLog.E($"[MusicManager] ChangeBattleBgmByEvent 异步流程异常 event='{musicEvent}': {ex.Message}");
                if (!ct.IsCancellationRequested && Volatile.Read(ref _battleBgmGeneration) == generation)
                    onCommitted?.Invoke(false, string.Empty);
            }
        }
    }

    private void ApplyDecodedBattleBgm(
        bool isAdvanced, int bgmId, DecodedPcm? pcm, int generation, CancellationToken ct,
        int fadeMs = 0, Action<bool, int> onCommitted = null)
    {
        if (_exiting || ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
            || generation != Volatile.Read(ref _battleBgmGeneration))
        {
            return;
        }

        // A null pcm means the decode failed or was cancelled inside the decoder. The current
        // battle track keeps playing.
        if (pcm == null)
        {
            GameLog.E($"[MusicManager] PlayBattleBgm(advanced={isAdvanced}) → bgm={bgmId} 加载失败");
            onCommitted?.Invoke(false, 0);
            return;
        }

        AudioStreamWav stream = pcm.Value.ToAudioStream();
        CommitBattleBgmStream(stream, bgmId, generation, fadeMs);
        onCommitted?.Invoke(true, bgmId);
        GameLog.D($"[MusicManager] PlayBattleBgm(async) · advanced={isAdvanced} gen={generation} fadeMs={fadeMs} → bgm={bgmId}");
    }

    /// <summary>换战斗曲：无淡入需求时直接换流；正在播时 Tween 淡出旧曲→换流→淡入新曲；否则换流后淡入。</summary>
    private void CommitBattleBgmStream(AudioStreamWav stream, int committedBgmId, int generation, int fadeMs)
    {
        KillBattleFadeTween();
        if (_battlePlayer == null || !GodotObject.IsInstanceValid(_battlePlayer))
            return;
        // There is no fade when fadeMs is not positive, the node is outside the tree, or music is
        // inaudible. The swap is then immediate at full fade gain.
        if (fadeMs <= 0 || !IsInsideTree() || !_musicEnabled || _userVolume <= 0f)
        {
            _battlePlayer.Stop();
            _battlePlayer.Stream = stream;
            _currentBattleBgmId = committedBgmId;
            _battleFadeGain = 1f;
            ApplyVolume();
            if (_musicEnabled && _userVolume > 0f) _battlePlayer.Play();
            return;
        }

        // A playing track fades out over half of fadeMs and the new one fades in over the other
        // half. Example: fadeMs 600 gives 0.3 s each; fadeMs 60 would give 0.03 s but is raised to
        // 0.05 s.
        if (_battlePlayer.Playing)
        {
            double half = Math.Max(0.05, fadeMs / 2000.0);
            float startGain = Math.Max(0.02f, _battleFadeGain);
            _battleFadeTween = CreateTween();
            _battleFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _battleFadeGain = g;
                ApplyVolume();
            }), startGain, 0.02f, half);
            _battleFadeTween.TweenCallback(Callable.From(() =>
            {
                // Re-checks the generation because this runs after the fade-out. If a stop or
                // newer request bumped it meanwhile, the swap is skipped.
                if (_exiting || generation != Volatile.Read(ref _battleBgmGeneration)
                    || _battlePlayer == null || !GodotObject.IsInstanceValid(_battlePlayer))
                    return;
                _battlePlayer.Stop();
                _battlePlayer.Stream = stream;
                _currentBattleBgmId = committedBgmId;
                _battleFadeGain = 0.02f;
                ApplyVolume();
                if (_musicEnabled && _userVolume > 0f) _battlePlayer.Play();
            }));
            _battleFadeTween.TweenMethod(Callable.From<float>((g) =>
            {
                _battleFadeGain = g;
                ApplyVolume();
            }), 0.02f, 1.0f, half);
            return;
        }

        // Nothing is playing, so the stream swaps now and fades in from 0.02 over the full fadeMs.
        _battlePlayer.Stop();
        _battlePlayer.Stream = stream;
        _currentBattleBgmId = committedBgmId;
        _battleFadeGain = 0.02f;
        ApplyVolume();
        if (_musicEnabled && _userVolume > 0f) _battlePlayer.Play();
        _battleFadeTween = CreateTween();
        _battleFadeTween.TweenMethod(Callable.From<float>((g) =>
        {
            _battleFadeGain = g;
            ApplyVolume();
        }), 0.02f, 1.0f, fadeMs / 1000.0);
    }

    private static bool TryParseBattleBgmIdFromEvent(string musicEvent, out int bgmId)
    {
        bgmId = 0;
        if (string.IsNullOrWhiteSpace(musicEvent)) return false;
        // Backslashes become slashes so Path.GetFileNameWithoutExtension splits folder paths the
        // same way on every platform. Example: a\2003.ogg yields 2003.
        string trimmed = musicEvent.Trim().Replace('\\', '/');
        string file = Path.GetFileNameWithoutExtension(trimmed);
        // A bare positive number is taken as the BGM id as is.
        if (int.TryParse(file, out int raw) && raw > 0)
        {
            bgmId = raw;
            return true;
        }
        const string prefix = "战斗";
        if (file.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(file[prefix.Length..], out int profileNo) && profileNo > 0)
        {
            // Example: the prefix plus 3 gives NormalBattleBgmIds[2], plus 8 gives
            // AdvancedBattleBgmIds[2], and plus 20 clamps to the last advanced entry.
            bgmId = profileNo <= 5
                ? NormalBattleBgmIds[Math.Clamp(profileNo - 1, 0, NormalBattleBgmIds.Length - 1)]
                : AdvancedBattleBgmIds[Math.Clamp(profileNo - 6, 0, AdvancedBattleBgmIds.Length - 1)];
            return true;
        }
        return false;
    }

    /// <summary>战斗结束：停止战斗BGM</summary>
    public void StopBattleBgm(int fadeMs = 0)
    {
        // 这里表示“本战斗公共层已经收口为默认无脚本态”。
        // 无论这帧是否真的有战斗曲在播，先把当前战斗状态记成 0，
        // 后续兄弟层若重新调用 Mute/Restore/Play~ 不能复活旧战斗 BGM。
        int stopGeneration = Interlocked.Increment(ref _battleBgmGeneration);
        // The reset cancels any battle decode in flight. The generation bump above makes a decode
        // that has already finished drop its result.
        ResetBattleBgmCts();
        KillBattleFadeTween();
        _currentBattleBgmId = 0;

        if (_battlePlayer == null || !GodotObject.IsInstanceValid(_battlePlayer))
        {
            _battleFadeGain = 1f;
            return;
        }

        // Stops at once when no fade is asked for, nothing is playing, or no tween can run. The
        // stream is cleared so ResumeStalledPlayers has nothing to restart.
        if (fadeMs <= 0 || !_battlePlayer.Playing || !IsInsideTree())
        {
            _battlePlayer.Stop();
            _battlePlayer.Stream = null;
            _battleFadeGain = 1f;
            ApplyVolume();
            return;
        }

        // 后台可自己淡出，不依赖鼠标/UI 重绘来推进音量
        float startGain = Math.Max(0.02f, _battleFadeGain);
        // Fades from the current gain down to 0 over fadeMs, then stops and clears the player in
        // the callback.
        _battleFadeTween = CreateTween();
        _battleFadeTween.TweenMethod(Callable.From<float>((g) => {
            _battleFadeGain = g;
            ApplyVolume();
        }), startGain, 0f, fadeMs / 1000.0);
        _battleFadeTween.TweenCallback(Callable.From(() => {
            // The callback acts only if no newer battle request bumped the generation during the
            // fade; otherwise that request owns the player.
            if (stopGeneration != Volatile.Read(ref _battleBgmGeneration)
                || _battlePlayer == null || !GodotObject.IsInstanceValid(_battlePlayer))
                return;
            _battlePlayer.Stop();
            _battlePlayer.Stream = null;
            _battleFadeGain = 1f;
            ApplyVolume();
        }));
    }

    #endregion

    #region 工具方法

    /// <summary>设置音乐音量（0~100），保持现有用户设置持久化语义不变</summary>
    public void SetMusicVolume(float volume0to100)
    {
        // Records whether music was silent before the change, because a stream installed while
        // silent was never started. Example: going from 0 to 40 sets 0.4 and then starts any
        // stalled player.
        bool wasSilent = !_musicEnabled || _userVolume <= 0f;
        _userVolume = Mathf.Clamp(volume0to100 / 100f, 0f, 1f);
        ApplyVolume();
        if (wasSilent) ResumeStalledPlayers();
    }

    /// <summary>获取当前音乐音量（0~100）</summary>
    public float GetMusicVolume() => _userVolume * 100f;

    /// <summary>当前已落地地图 BGM id；只在候选实际播出后写入，不含 pending。</summary>
    public int CurrentMapBgmId => _currentMapBgmId;

    /// <summary>当前已落地战斗 BGM id；只在候选实际播出后写入，不含 pending。</summary>
    public int CurrentBattleBgmId => _currentBattleBgmId;

    /// <summary>地图曲换芯代号：每次接受新的地图候选切歌时自增。</summary>
    public int MapBgmGeneration => Volatile.Read(ref _mapBgmGeneration);

    /// <summary>战斗曲换芯代号：每次接受新的战斗候选切歌时自增。</summary>
    public int BattleBgmGeneration => Volatile.Read(ref _battleBgmGeneration);

    /// <summary>当前地图 BGM 实际播放流；用于服务器主BGM补播复核，而非靠 ID 猜。</summary>
    public AudioStream CurrentMapStream => _mapPlayer?.Stream;

    /// <summary>当前战斗 BGM 实际播放流；退出战斗复核时用于判断 stale 轨是否真的落地。</summary>
    public AudioStream CurrentBattleStream => _battlePlayer?.Stream;

    /// <summary>地图 BGM 是否真的正在播；供服务器补播复核地图曲落地状态。</summary>
    public bool IsMapBgmPlaying => _mapPlayer != null && _mapPlayer.Playing;

    /// <summary>战斗 BGM 是否真的正在播；退出战斗时用于判定是否必须回滚到地图主BGM。</summary>
    public bool IsBattleBgmPlaying => _battlePlayer != null && _battlePlayer.Playing;

    /// <summary>音乐播放开关（Settings 页复选框）</summary>
    public bool MusicEnabled
    {
        get => _musicEnabled;
        set
        {
            // Same pattern as SetMusicVolume: turning music back on starts any player that holds
            // an unstarted stream.
            bool wasSilent = !_musicEnabled || _userVolume <= 0f;
            _musicEnabled = value;
            ApplyVolume();
            if (wasSilent) ResumeStalledPlayers();
        }
    }

    /// <summary>音乐重新可闻时，启动已换好流但因静音未开播的播放器。</summary>
    private void ResumeStalledPlayers()
    {
        if (_exiting || !_musicEnabled || _userVolume <= 0f) return;
        // Starts a player from the beginning only when it has a stream but is stopped. A map
        // player muted by a battle or cutscene stays at -80 dB, because ApplyVolume has already
        // run.
        if (_mapPlayer != null && GodotObject.IsInstanceValid(_mapPlayer) && _mapPlayer.Stream != null && !_mapPlayer.Playing)
            _mapPlayer.Play();
        if (_battlePlayer != null && GodotObject.IsInstanceValid(_battlePlayer) && _battlePlayer.Stream != null && !_battlePlayer.Playing)
            _battlePlayer.Play();
    }

    private void StartMapFadeIn(bool crossfade)
    {
        _mapFadeTween?.Kill();
        _mapFadeTween = null;
        // Without crossfade, meaning the player had no stream before, the new track starts at full
        // gain.
        if (!crossfade || !IsInsideTree())
        {
            _mapFadeGain = 1f;
            ApplyVolume();
            return;
        }

        // Fades from 0.05 to 1 over 0.3 s.
        _mapFadeGain = 0.05f;
        ApplyVolume();
        _mapFadeTween = CreateTween();
        _mapFadeTween.TweenMethod(Callable.From<float>((g) =>
        {
            _mapFadeGain = g;
            ApplyVolume();
        }), 0.05f, 1f, 0.30);
    }

    private void ApplyVolume()
    {
        // This is the one place that turns the gain factors into player volume. Every fade step,
        // mute flag change and volume setting ends by calling it.
        float userGain = _musicEnabled ? _userVolume : 0f;

        // Map volume is the product of the user, map, fade and duck gains. Example: 0.8 × 1 × 0.5
        // × 0.75 = 0.3, about -10.5 dB.
        float mapTarget = userGain * _mapGain * _mapFadeGain * _narrativeDuckGain;
        // Battle volume leaves out map gain and ducking, so a dialogue duck does not lower battle
        // music.
        float battleTarget = userGain * _battleFadeGain;

        if (_mapPlayer != null && GodotObject.IsInstanceValid(_mapPlayer))
        {
            // A mute flag or a near-zero product sets -80 dB instead of taking the log, which
            // heads to negative infinity as the gain reaches 0.
            bool mapMute = _mapMuted || _cutsceneMuted || mapTarget <= 0.0001f;
            _mapPlayer.VolumeDb = mapMute ? -80f : Mathf.LinearToDb(mapTarget);
        }

        if (_battlePlayer != null && GodotObject.IsInstanceValid(_battlePlayer))
        {
            bool battleMute = battleTarget <= 0.0001f;
            _battlePlayer.VolumeDb = battleMute ? -80f : Mathf.LinearToDb(battleTarget);
        }
    }

    private static AudioStream LoadBgmStream(MapBgmCandidateDto candidate)
    {
        // A zero uid has no track to decode, so the candidate yields null and the caller moves on
        // to the next one.
        if (candidate.EntryUid != 0U)
            return DecodeBgmUid(candidate.EntryUid, candidate.SampleIndex);
        return null;
    }

    private static AudioStream LoadBgmStreamById(int bgmId)
    {
        // Checks the fixed table first, then only the store handle's first candidate. Unlike map
        // selection, there is no random pick and no fallback across candidates.
        if (FixedStaticBgmTracks.TryGetValue(bgmId, out var fixedTrack))
            return DecodeBgmUid(fixedTrack.EntryUid, fixedTrack.SampleIndex);

        MapBgmHandleDto handle = ClientStore.Instance?.GetMapBgm(bgmId);
        if (handle?.Candidates is { Count: > 0 })
            return LoadBgmStream(handle.Candidates[0]);

        return null;
    }

    private AudioStream LoadCutsceneBgmStream(string file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        string trimmed = file.Trim().Replace('\\', '/');
        string name = Path.GetFileNameWithoutExtension(trimmed);
        const string prefix = "战斗";
        // Prefix names map to a pool slot as in TryParseBattleBgmIdFromEvent, but without the
        // positive check, so zero or negative numbers clamp to the first normal entry.
        if (name.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(name[prefix.Length..], out int profileNo))
        {
            return LoadBgmStreamById(profileNo <= 5
                ? NormalBattleBgmIds[Math.Clamp(profileNo - 1, 0, NormalBattleBgmIds.Length - 1)]
                : AdvancedBattleBgmIds[Math.Clamp(profileNo - 6, 0, AdvancedBattleBgmIds.Length - 1)]);
        }
        // Numeric names try the id lookup first, then each map candidate for that number in order,
        // returning the first that decodes.
        if (int.TryParse(name, out int raw))
        {
            AudioStream handleStream = LoadBgmStreamById(raw);
            if (handleStream != null) return handleStream;
            MapBgmCandidateDto[] candidates = ResolveMapBgmCandidates(raw);
            foreach (MapBgmCandidateDto candidate in candidates)
            {
                AudioStream stream = LoadBgmStream(candidate);
                if (stream != null) return stream;
            }
        }
        return null;
    }

    private static bool TryResolveTrackById(int bgmId, out uint entryUid, out int sampleIndex)
    {
        // Only the first store candidate is used, and success also needs a non-zero uid, so an
        // entry with uid 0 counts as unresolved.
        if (FixedStaticBgmTracks.TryGetValue(bgmId, out var fixedTrack))
        {
            entryUid = fixedTrack.EntryUid;
            sampleIndex = fixedTrack.SampleIndex;
            return entryUid != 0U;
        }

        MapBgmHandleDto handle = ClientStore.Instance?.GetMapBgm(bgmId);
        if (handle?.Candidates is { Count: > 0 })
        {
            entryUid = handle.Candidates[0].EntryUid;
            sampleIndex = handle.Candidates[0].SampleIndex;
            return entryUid != 0U;
        }

        entryUid = 0U;
        sampleIndex = 0;
        return false;
    }

    /// <summary>
    /// 【OfficialManifest 主路径】按 <paramref name="entryUid"/> 构造的键同步解码 FSB5 子音轨。
    /// 失败时返回 null，由调用方按候选清单的下一条再试。
    /// </summary>
    private static AudioStream DecodeBgmUid(uint entryUid, int sampleIndex)
    {
        if (entryUid == 0U || sampleIndex < 0) return null;
        // The loader key is the uid as 0x plus eight uppercase hex digits. Example: uid 255 gives
        // 0x000000FF.
        string uidKey = $"0x{entryUid:X8}";
        try
        {
            // Decodes with looping on. Exceptions are logged and turned into null so callers can
            // fall through to the next option.
            return OfficialAudioLoader.DecodeFsbStreamOnce(uidKey, sampleIndex, true);
        }
        catch (Exception ex)
        {
            GameLog.E($"[MusicManager·Official] UID 解码失败 uid={uidKey} idx={sampleIndex}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 【OfficialManifest 后台路径】地图候选的 FSB5 解码。**不碰主线程**：
    /// 全程 CPU 算完 PCM。返回会在成功时落盘为 AudioStreamWav 的纯内存样本。
    /// 调用方按候选清单的下一条再试；null = 必须 fallback。
    /// </summary>
    private static async Task<DecodedPcm?> DecodeBgmUidPcmAsync(uint entryUid, int sampleIndex, CancellationToken ct, bool loop = true)
    {
        if (entryUid == 0U || sampleIndex < 0 || ct.IsCancellationRequested) return null;
        string uidKey = $"0x{entryUid:X8}";
        try
        {
            // ConfigureAwait(false) lets the rest of this method run off the main thread.
            // Cancellation comes back as null rather than an exception, so callers rely on their
            // own token and generation checks to stop.
            return await OfficialAudioLoader.DecodeFsbPcmOnceAsync(uidKey, sampleIndex, loop, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            // Failures that occur while cancelling are not logged, since a newer request replacing
            // this one produces them.
            if (!ct.IsCancellationRequested) GameLog.E($"[MusicManager·Official] UID 异步解码失败 uid={uidKey} idx={sampleIndex}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 仅查询：返回当前图优先候选的 EVE 轨道规范键；无候选时返回 mapId 本身。
    /// 绝不触发换图/解码。
    /// </summary>
    public static int ResolveMapBgmId(int mapId)
    {
        MapBgmCandidateDto[] candidates = ResolveMapBgmCandidates(mapId);
        // Returns mapId itself when nothing resolves, so the result is a track key only when some
        // candidate exists.
        if (candidates.Length == 0) return mapId;
        // Uses the first candidate, not the random one PlayMapBgm may start with.
        return TrackKey(candidates[0].EntryUid, candidates[0].SampleIndex);
    }

    /// <summary>
    /// mapId → 候选轨组：优先 ClientStore.GetMapBgm(mapId) 的缓存候选，其次固定静态轨；
    /// 都没有时返回空数组（保留原曲）。
    /// </summary>
    private static MapBgmCandidateDto[] ResolveMapBgmCandidates(int mapId)
    {
        MapBgmHandleDto handle = ClientStore.Instance?.GetMapBgm(mapId);
        if (handle?.Candidates is { Count: > 0 })
            return handle.Candidates.ToArray();

        if (FixedStaticBgmTracks.TryGetValue(mapId, out var fixedTrack))
            return new[] { new MapBgmCandidateDto { PackName = "技能音效_补充", EntryUid = fixedTrack.EntryUid, SampleIndex = fixedTrack.SampleIndex } };

        return Array.Empty<MapBgmCandidateDto>();
    }

    #endregion
}
