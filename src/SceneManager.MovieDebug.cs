/*
 * Handles the scene side of movie playback: it swaps in a theater flashback map, restores the
 * original map afterwards, starts and controls scripted movies for debugging, suspends and resumes
 * a movie around a battle, and switches the navigation layer for flight. The map methods share the
 * map parser, camera, mask, environment effects, root YSort and CurrentSceneId. The apply step
 * hides the root YSort and may point the mask at the movie layer; the restore step clears the
 * theater mask state and points the mask back at the root YSort. PauseMovieForBattle records a
 * battle id, and ResumeMovieFromBattle or TryResumeSuspendedMovieAfterBattle clears that record.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Godot;
using Lordemex.Contracts;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public partial class SceneManager : Node
{
    /// <summary>剧场闪回切图：地图已加载后同步对齐相机、预热区块、挂接遮罩与特效，并隐藏根 YSort / 阴影层。</summary>
    private bool ApplyLoadedTheaterMapSync(int targetSceneId, string path, Vector2 requestedCenterWorldPos, bool isJumpBack, bool? useSceneMusicOverride = null)
    {
        // The center stays exactly as requested when there is no parser or the map size is zero.
        Vector2 center = requestedCenterWorldPos;
        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
        {
            if (_camera != null && GodotObject.IsInstanceValid(_camera) && _mapParser.MapSize != Vector2.Zero)
            {
                _camera.SetMapSize(_mapParser.MapSize);
                // The camera must receive the map size before it clamps, or the clamp would use
                // the previous map's bounds.
                center = _camera.ClampTheaterCenter(requestedCenterWorldPos);
            }
            else if (_mapParser.MapSize != Vector2.Zero)
            {
                center = ClampWorldCenterFallback(requestedCenterWorldPos, _mapParser.MapSize);
            }
            _camera?.StartTheaterPanTo(center, 0f);
            _camera?.ForceUpdateScroll();
            // A non-positive game size falls back to 1600x900.
            float viewW = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
            float viewH = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
            // A zoom of 0.05 or below counts as 1 so the division below stays bounded. With zoom 2
            // and a 1600x900 view, the prewarmed world area is 800x450.
            float zoom = _camera != null && GodotObject.IsInstanceValid(_camera) && _camera.Zoom2D > 0.05f ? _camera.Zoom2D : 1f;
            _mapParser.PrewarmAreaSync(center, new Vector2(viewW / zoom, viewH / zoom));
            _mapParser.LoadInitialBlocks(center);
            // The actor pool takes the new map's grid, region and height so theater actors path on
            // the flashback map.
            _movieTheaterHost?.ActorPool?.UpdateNavigationGrid(_mapParser.AstarGrid, _mapParser.GridRegion, _mapParser.MapSize.Y);
        }
        else
        {
            _camera?.StartTheaterPanTo(center, 0f);
        }

        if (_mapMask != null && GodotObject.IsInstanceValid(_mapMask))
        {
            Node2D theaterLayer = _movieTheaterHost?.MovieYSortLayer;
            // The mask goes on the movie YSort layer when it is valid; otherwise it falls back to
            // the root YSort.
            Node2D maskTarget = theaterLayer != null && GodotObject.IsInstanceValid(theaterLayer) ? theaterLayer : _ySort;
            if (maskTarget != null && GodotObject.IsInstanceValid(maskTarget))
            {
                _mapMask.SetYSortLayer(maskTarget, _mapParser);
                // A target is only recorded when it is the theater layer; restoring sets it back
                // to null.
                if (maskTarget == _movieTheaterHost?.MovieYSortLayer)
                    _theaterMapMaskTarget = maskTarget;
            }
            // While the theater hides the mask, its map is unloaded instead of loaded.
            if (_theaterMapMaskHidden)
                _mapMask.UnloadMap();
            else
                _mapMask.LoadMap(path, center);
        }

        if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
        {
            _mapEnvironmentFx.LoadMap(targetSceneId);
            // With the hide-animation option on, environment effects load but stop processing.
            if (_movieTheaterHost?.CurrentOptions?.EffectiveHideAnimation ?? false)
                _mapEnvironmentFx.SetProcess(false);
        }

        // Hiding the root YSort and shadow layer leaves only the theater content visible.
        if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
            _ySort.Visible = false;
        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
            _shadowLayer.Visible = false;

        CurrentSceneId = targetSceneId;
        // An explicit override wins; otherwise the movie options decide, and a missing option
        // means no scene music.
        bool useSceneMusic = useSceneMusicOverride ?? (_movieTheaterHost?.CurrentOptions?.UseSceneMusic ?? false);
        if (useSceneMusic)
        {
            // A music failure is swallowed, so the map switch still returns true.
            try
            {
                MusicManager.Instance?.PlayMapBgm(targetSceneId);
            }
            catch
            {
            }
        }
        GameLog.I(new object[] { $"[SceneManager·Movie] 剧场闪回切图完成 scene={targetSceneId} center={center} jumpBack={isJumpBack}" });
        return true;
    }

    /// <summary>无相机时的视口中心夹取：地图小于视口则居中，否则夹在半视口边距内。</summary>
    private static Vector2 ClampWorldCenterFallback(Vector2 center, Vector2 mapSize)
    {
        float viewW = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
        float viewH = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
        float halfW = viewW * 0.5f;
        float halfH = viewH * 0.5f;
        // Example with a 1600 view width: a 1000-wide map gives x = 500; on a 3000-wide map, x =
        // 100 becomes 800 and x = 2900 becomes 2200.
        float x = mapSize.X <= viewW ? mapSize.X * 0.5f : Math.Clamp(center.X, halfW, mapSize.X - halfW);
        float y = mapSize.Y <= viewH ? mapSize.Y * 0.5f : Math.Clamp(center.Y, halfH, mapSize.Y - halfH);
        return new Vector2(x, y);
    }

    /// <summary>退出剧场闪回：恢复原地图、遮罩回挂根 YSort、重载特效与背景音乐。</summary>
    private void RestoreTheaterOriginalMapSync(int origSceneId, Vector2 origCameraPos)
    {
        // Theater mask state is cleared first so the early-return path also leaves none behind.
        _theaterMapMaskHidden = false;
        _theaterMapMaskTarget = null;
        string mapPath = AssetPaths.ClientAsset($"maps/{origSceneId}.map");
        // If the original map cannot be loaded, the mask still goes back to the root YSort and the
        // scene id is restored, but the parser is not reloaded.
        if (!CanLoadSceneMap(origSceneId, mapPath))
        {
            if (_mapMask != null && GodotObject.IsInstanceValid(_mapMask) && _ySort != null && GodotObject.IsInstanceValid(_ySort))
                _mapMask.SetYSortLayer(_ySort, _mapParser);
            CurrentSceneId = origSceneId;
            return;
        }

        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
        {
            _mapParser.LoadMap(mapPath);
            if (_camera != null && GodotObject.IsInstanceValid(_camera) && _mapParser.MapSize != Vector2.Zero)
                _camera.SetMapSize(_mapParser.MapSize);
            float viewW = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
            float viewH = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
            // The prewarm area here uses the unzoomed view size, unlike the theater switch.
            _mapParser.PrewarmAreaSync(origCameraPos, new Vector2(viewW, viewH));
            _mapParser.LoadInitialBlocks(origCameraPos);
        }

        if (_mapMask != null && GodotObject.IsInstanceValid(_mapMask))
        {
            if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
                _mapMask.SetYSortLayer(_ySort, _mapParser);
            // The mask always reloads here because the hidden flag was just cleared.
            _mapMask.LoadMap(mapPath, origCameraPos);
        }

        if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
            _mapEnvironmentFx.LoadMap(origSceneId);

        CurrentSceneId = origSceneId;
        // Only the movie options decide restore music; there is no override parameter.
        if (_movieTheaterHost?.CurrentOptions?.UseSceneMusic ?? false)
        {
            try
            {
                MusicManager.Instance?.PlayMapBgm(origSceneId);
            }
            catch
            {
            }
        }
    }

    /// <summary>调试/工具入口：从 GDScript runner 或本地 JSON 文件启动（场景化外部输入）。</summary>
    public bool DebugPlayMovieScriptFile(string filePath)
    {
        // The start calls go through EnsureMovieScriptPlayer, while stop and skip use the existing
        // field and do nothing when it is null.
        return EnsureMovieScriptPlayer().StartPlayback(filePath);
    }
    /// <summary>调试/工具入口：直接传入 JSON 文本启动。</summary>
    public bool DebugPlayMovieScriptJson(string json, MovieTheaterOptions options = null)
    {
        return EnsureMovieScriptPlayer().StartPlaybackJson(json, options);
    }
    /// <summary>调试/工具入口：直接传入 DSL 文本启动。</summary>
    public bool DebugPlayMovieScriptDsl(string dslText)
    {
        return EnsureMovieScriptPlayer().StartPlaybackDsl(dslText);
    }
    /// <summary>调试/工具入口：停止当前剧情回放。</summary>
    public void DebugStopMovieScript()
    {
        _movieScriptPlayer?.Stop("debug_stop");
    }
    /// <summary>己方对战挂起：把当前电影推到挂起态，剧情对象保留。返回是否真的挂起成功。</summary>
    public bool PauseMovieForBattle(string battleId)
    {
        // A blank id is rejected before the player is touched.
        if (string.IsNullOrWhiteSpace(battleId)) return false;
        if (_movieScriptPlayer == null || !GodotObject.IsInstanceValid(_movieScriptPlayer)) return false;
        if (_movieScriptPlayer.PauseForBattle(battleId))
        {
            // The id is stored trimmed, so the comparison on resume uses trimmed ids too.
            _suspendedMovieBattleId = battleId.Trim();
            return true;
        }
        return false;
    }
    /// <summary>己方对战恢复：从挂起态继续电影；若恢复的正是本节点记录的 battle，则清掉记录。</summary>
    public bool ResumeMovieFromBattle(string battleId)
    {
        if (string.IsNullOrWhiteSpace(battleId)) return false;
        if (_movieScriptPlayer == null || !GodotObject.IsInstanceValid(_movieScriptPlayer)) return false;
        bool resumed = _movieScriptPlayer.ResumeFromBattle(battleId);
        // Resuming a different battle leaves the recorded id in place; the ordinal comparison is
        // case-sensitive.
        if (resumed && string.Equals(_suspendedMovieBattleId, battleId.Trim(), StringComparison.Ordinal))
            _suspendedMovieBattleId = null;
        return resumed;
    }

    /// <summary>战斗全量退出后，如果当前电影仍处于挂起态，自动恢复；仅在 _suspendedMovieBattleId 非空时触发。</summary>
    private void TryResumeSuspendedMovieAfterBattle()
    {
        if (string.IsNullOrWhiteSpace(_suspendedMovieBattleId)) return;
        // A missing player or one without suspended state makes the record stale, so it is dropped
        // without resuming.
        if (_movieScriptPlayer == null || !GodotObject.IsInstanceValid(_movieScriptPlayer) || !_movieScriptPlayer.HasSuspendedBattleState)
        {
            _suspendedMovieBattleId = null;
            return;
        }

        string battleId = _suspendedMovieBattleId;
        // A failed resume keeps the record so a later call can try again.
        if (_movieScriptPlayer.ResumeFromBattle(battleId))
            _suspendedMovieBattleId = null;
    }
    public void DebugSkipMovieScript()
    {
        _movieScriptPlayer?.Skip();
    }
    public void DebugSetMovieScriptSpeed(float speed)
    {
        // The speed value is passed to the player without any range check here.
        EnsureMovieScriptPlayer().SetPlaybackSpeed(speed);
    }
    // 开发调试 API（GDScript 与 C# 均可调用）。
    public bool DebugStartMovieHotReloadWatch(string filePath)
    {
        // The watcher is obtained through EnsureHotReloadPreview; stopping uses the existing field
        // and does nothing when it is null.
        return EnsureHotReloadPreview().StartWatching(filePath);
    }
    public void DebugStopMovieHotReloadWatch()
    {
        _hotReloadPreview?.StopWatching();
    }

    /// <summary>服务端剧情脚本是否正在拉取中。</summary>
    public bool IsServerMovieScriptLoading { get; private set; }

    /// <summary>Debug：直接走 M1 剧场 demo。用于热重载验证 / 手测。</summary>
    public bool DebugRunM1MovieTheaterDemoEnter()
    {
        // Both demo entry points delegate to the smoke helper with this manager.
        return MovieTheaterLiveSmokeHelper.EnterDemo(this);
    }

    /// <summary>Debug：退出 M1 剧场 demo。</summary>
    public bool DebugRunM1MovieTheaterDemoExit()
    {
        return MovieTheaterLiveSmokeHelper.ExitDemo(this);
    }

    // ========== 平台飞行场景图层切换 ==========

    /// <summary>切换当前地图的导航图层：平台走 0 层、飞行走 1 层。</summary>
    public void SetFlightLayer(bool flying)
    {
        // Flying selects navigation layer 1 and platform walking selects layer 0.
        CurrentNavLayer = flying ? 1 : 0;
        _mapParser?.ApplyNavigationLayer(CurrentSceneId, CurrentNavLayer);
        // The leader and party receive the new grid only when the parser produced one.
        if (_mapParser?.AstarGrid != null)
        {
            _partyLeader?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
            PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
        }
        // Entering flight unlocks platform movement; leaving flight does not lock it again here.
        if (flying && _partyLeader != null)
            _partyLeader.PlatformMovementLocked = false;
        GameLog.D($"[Flight.Layer] map={CurrentSceneId} layer={CurrentNavLayer}");
    }

    /// <summary>放置飞行落点；completed=true 时同时完成传送并切回平台图层。</summary>
    public void PlaceFlightLanding(Vector2 position, bool completed)
    {
        if (_partyLeader == null) return;
        // The leader is moved on every call; only a completed landing also teleports the party and
        // switches back to layer 0.
        _partyLeader.GlobalPosition = position;
        if (completed)
        {
            _partyLeader.TeleportTo(position);
            PartyManager.Instance?.TeleportAll(position);
            SetFlightLayer(false);
        }
    }
}
