/*
 * Fetches a movie-script DSL by id, compiles it into the movie script player and then enqueues a
 * request.invoke_script.v1 control message that carries the script text. The synchronous entry
 * point passes the async method and the lifecycle token to RunObservedAsync. The async method runs
 * its guards in a set order: no movie already in progress, id accepted by the inbox lookup, token
 * not cancelled, node in the tree. It repeats the last two checks after the HTTP await, because
 * either can change while the request is in flight. IsServerMovieScriptLoading is raised only
 * after every early return and cleared in finally.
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

// Another version of the server movie-script fetch: it needs MovieScriptPlayer.CurrentState/EnqueueControl,
// MovieTheaterHost.HttpClient and an inbox allowlist that exist nowhere; SceneManager.Generated.cs holds the fetch that
// builds, LoadServerMovieScriptAsync, which nothing calls either. Kept out of the build (see README).
public partial class SceneManager
{
    /// <summary>从服务端拉取并播放剧情脚本。</summary>
    public void DebugLoadAndPlayServerMovieScript(string scriptId)
    {
        // When GetLifecycleToken returns a non-default token, the IsInsideTree checks below are
        // skipped and only cancellation gates the request and the enqueue.
        RunObservedAsync(DebugLoadAndPlayServerMovieScriptAsync(scriptId, GetLifecycleToken()), "DebugLoadAndPlayServerMovieScriptAsync");
    }

    /// <summary>异步拉取 DSL 并入队 request.invoke_script.v1。</summary>
    /// <param name="ct">有 ct 时即使节点暂时不在树中也能发请求与入队；默认 default 时退回「节点处于 SceneTree」判定。</param>
    public async Task DebugLoadAndPlayServerMovieScriptAsync(string scriptId, CancellationToken ct = default)
    {
        // A blank id returns before any player is created or any state is touched.
        if (string.IsNullOrWhiteSpace(scriptId)) return;
        // A script that is running or suspended leads to an early return, so the current movie is
        // left alone; this check is skipped when the player field is still null.
        if (!ct.IsCancellationRequested && _movieScriptPlayer != null)
        {
            var pst = _movieScriptPlayer.CurrentState;
            if (pst != null
                && (pst.Status == MovieScriptPlayerState.StatusRunning
                    || pst.Status == MovieScriptPlayerState.StatusSuspended))
            {
                GameLog.I(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync：已有进行中的电影 '{pst.ScriptId ?? "?"}'，跳过预拉取 id='{scriptId}'" });
                return;
            }
        }
        // EnsureMovieScriptPlayer can still leave the field null, and then the call ends quietly.
        EnsureMovieScriptPlayer();
        if (_movieScriptPlayer == null) return;
        // The trimmed id goes through the inbox lookup; a null result means it was rejected, and
        // the returned id (not the raw one) is used for the request, sourcePath and every later
        // log line.
        var normalizedId = ResolveMovieScriptInbox(scriptId.Trim());   // 用 inbox 白名单做安全校验
        if (normalizedId == null)
        {
            GameLog.W(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 被白名单拒绝 id='{scriptId}'" });
            return;
        }
        if (ct.IsCancellationRequested)
        {
            GameLog.I(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 已取消 id='{normalizedId}'" });
            return;
        }
        // With a default token there is no owner to cancel the call, so membership in the scene
        // tree is required instead.
        if (ct == default && !IsInsideTree())
        {
            GameLog.I(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 已跳过（节点不在树中）id='{normalizedId}'" });
            return;
        }
        var client = MovieTheaterHost?.HttpClient;
        if (client == null)
        {
            GameLog.W(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync HttpClient 缺失" });
            return;
        }
        // Set only after all the early returns above, so none of them can leave the flag stuck at
        // true.
        IsServerMovieScriptLoading = true;
        try
        {
            var resp = await client.FetchMovieScriptDslAsync(normalizedId);
            // Both guards are checked again after the await, because the token or the tree state
            // may have changed while the fetch ran.
            if (ct.IsCancellationRequested)
            {
                GameLog.I(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 响应返回后已取消 id='{normalizedId}'" });
                return;
            }
            if (ct == default && !IsInsideTree())
            {
                GameLog.I(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 响应返回后节点不在树中，已跳过 id='{normalizedId}'" });
                return;
            }
            // A null response, a non-zero ResultCode or blank DslText all count as failure; with
            // no response at all, resultCode is printed as -99.
            if (resp == null || resp.ResultCode != 0 || string.IsNullOrWhiteSpace(resp.DslText))
            {
                GameLog.W(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 拉取失败 id='{normalizedId}' resultCode={resp?.ResultCode ?? -99} msg='{resp?.Message}'" });
                // The UI notice is wrapped so that an exception in the UI turns into a warning and
                // the method still returns normally.
                try
                {
                    _uiManager?.ShowMessage(
                        $"剧情脚本拉取失败 id={normalizedId} resultCode={resp?.ResultCode ?? -99}",
                        TacticalRpgConfig.RespawnCountdownMessageDurationSeconds,
                        RpgMessageKind.Warning);
                }
                catch (Exception uiEx)
                {
                    GD.PushWarning($"[SceneManager·Movie] 拉取失败提示 UI 异常: {uiEx.Message}");
                }
                return;
            }
            // The DSL is compiled locally first; when this returns false, no control message is
            // enqueued.
            if (!_movieScriptPlayer.StartPlaybackDsl(resp.DslText, sourcePath: normalizedId))
            {
                GameLog.W(new object[] { $"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync DslEngine.Compile 失败 id='{normalizedId}'" });
                return;
            }
            GameLog.I(new object[] { $"[SceneManager·Movie] ★ serverScript 解析成功 id='{normalizedId}' rev={resp.Revision:O}" });
            var invokeParams = new Dictionary<string, object>
            {
                ["scriptId"] = normalizedId,
                ["dslText"] = resp.DslText,
                ["sourcePath"] = normalizedId
            };
            // baseDir is added only when the current state's normalized source path is non-blank;
            // the state then merges its outgoing camera lock into the same dictionary before the
            // enqueue.
            if (_movieScriptPlayer.CurrentState is { } st)
            {
                var fileDir = MoviePlayerState.NormalizeFilePath(st.Source);
                if (!string.IsNullOrWhiteSpace(fileDir))
                    invokeParams["baseDir"] = fileDir;
                st.MergeOutgoingCameraLock(invokeParams, forward: true);
            }
            // The result of EnqueueControl is discarded; success is only logged.
            _ = _movieScriptPlayer.EnqueueControl("request.invoke_script.v1", invokeParams);
            GameLog.I(new object[] { $"[SceneManager·Movie] ★ serverScript 已入队 invoke_script.v1 id='{normalizedId}'" });
        }
        catch (Exception ex)
        {
            // Any exception from the fetch, the compile or the enqueue becomes a warning, and
            // finally still clears the loading flag.
            GD.PushWarning($"[SceneManager·Movie] DebugLoadAndPlayServerMovieScriptAsync 异常 id='{normalizedId}' err={ex.Message}");
        }
        finally
        {
            IsServerMovieScriptLoading = false;
        }
    }

}
