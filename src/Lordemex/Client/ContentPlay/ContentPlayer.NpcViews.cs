/*
 * Keeps the client's view of server-driven story NPCs: a binding directory keyed by (scene, npc),
 * per-NPC input and projection-revision state, and minimap transfer markers. Server pushes,
 * refresh notices and refresh responses all pass through ApplyNpcView. It checks the target scene,
 * drops out-of-order projections, then applies appearance, position, effects and state to the
 * entity. Scene lifecycle calls create or drop the NpcViewContext that gates refreshes.
 * QueueNpcRefresh and RefreshNpcViews merge refresh requests into a single running loop. The panel
 * handlers open the client panel that matches a run's business session and close it when a commit
 * for that session succeeds.
 */
#nullable enable
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using System.Text.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Quest;
using Environment = System.Environment;

namespace Lordemex.Client.ContentPlay
{
    /// <summary>客户端只接收服务端下发的说话演出与候选：正文、坐标、动作、光效、BGM、时限和面板均由服务器权威给出。</summary>
    public partial class ContentPlayer : Node
    {
        // 剧情 NPC 的当前视图。坐标投影与清除只能由服务端局部通道内容驱动；
        // 可选碰撞/名称/外观载荷不再把 NPC 自动升级为主角。
        public static void ApplyNpcBindings(IEnumerable<ContentNpcBindingTargetDto> bindings)
        {
            // ToDictionary throws on a repeated (SceneId, NpcId) key, so one duplicate binding
            // aborts the whole replacement before any state is touched.
            var next = bindings.ToDictionary(binding => (binding.SceneId, binding.NpcId));
            // On the main thread the directory is applied at once. Otherwise it is deferred, so
            // every later step touches Node state only on the engine thread.
            if (OS.GetThreadCallerId() == OS.GetMainThreadId())
            {
                ApplyNpcBindingsOnMain(next);
                return;
            }
            // 非主线程进入时，Node 静态引用必须切到引擎主线程。
            Callable.From(() => ApplyNpcBindingsOnMain(next)).CallDeferred();
        }

        /// <summary>
        /// Swaps the whole directory, then clears view state and pending receipts, then resets
        /// views. The order matters because the reset hides NPCs listed in the new directory, not
        /// the old one.
        /// </summary>
        private static void ApplyNpcBindingsOnMain(Dictionary<(int SceneId, int NpcId), ContentNpcBindingTargetDto> next)
        {
            _npcBindings = next;
            // 目录首次到达或整体替换时，旧目录的可见性/地图贡献必须退场，否则
            // 客户端会永久保留一个永远等不到对应投影建立的空地图传送条目。
            ClearNpcViewState();
            // When there is no Instance, only the static view state is reset and no scene refresh
            // is queued.
            Instance?._npcViewReceipts.Clear();
            GameLog.D($"[ContentNpc] 绑定目录 {_npcBindings.Count} 个");
            Instance?.ResetNpcViewsForBindings();
        }

        /// <summary>
        /// A key is present only if the latest directory listed that exact scene and NPC pair.
        /// </summary>
        public static bool HasNpcBinding(int scene, int npc)
            => _npcBindings.ContainsKey((scene, npc));

        public static long LastAppliedNpcProjectionRevision(int scene, int npc)
            => NpcProjectionRevisions.TryGetValue((scene, npc), out var revision) ? revision : 0;

        /// <summary>
        /// A recorded input state always wins. Without one, unbound NPCs count as interactable and
        /// bound NPCs do not until an applied view marks them visible and interactable.
        /// </summary>
        public static bool NpcInteractable(int scene, int npc)
            => NpcInputState.TryGetValue((scene, npc), out var interactable) ? interactable : !HasNpcBinding(scene, npc);

        /// <summary>
        /// Bound NPCs use the server's world interaction distance; only unbound NPCs fall back to
        /// the caller's radius.
        /// </summary>
        public static double InteractionRadius(int scene, int npc, double legacyRadius)
            => _npcBindings.TryGetValue((scene, npc), out var binding)
                ? binding.InteractionDistanceWorld
                : legacyRadius;

        /// <summary>
        /// For a bound NPC with metric "manhattan", going from (0,0) to (3,4) gives 7 instead of
        /// the Euclidean 5. Any other metric or an unbound NPC uses Euclidean distance.
        /// </summary>
        public static double NavigationDistance(int scene, int npc, Vector2 from, Vector2 to) =>
            _npcBindings.TryGetValue((scene, npc), out var binding) && binding.DistanceMetric == "manhattan"
                ? Math.Abs(from.X - to.X) + Math.Abs(from.Y - to.Y)
                : from.DistanceTo(to);

        /// <summary>
        /// Yields markers contributed by NPCs in the requested scene first, then the scene-level
        /// markers, but only when they were stored for that same scene.
        /// </summary>
        public static IEnumerable<(Vector2 Position, string Name)> MinimapTransfers(int scene)
        {
            foreach (var transfer in NpcMinimapTransfers)
                if (transfer.Key.SceneId == scene) yield return transfer.Value;
            if (_sceneMinimapScene == scene)
                foreach (var transfer in _sceneMinimapTransfers)
                    yield return (new Vector2(transfer.X, transfer.Y), transfer.Name);
        }

        private static void ApplySceneMinimapTransfers(
            int scene,
            IReadOnlyList<ContentSceneMinimapTransferDto> markers)
        {
            // Compares the markers element by element. It skips the update when they match and are
            // either empty or already stored for this scene, since an empty list contributes
            // nothing whatever scene it is tagged with.
            if (_sceneMinimapTransfers.SequenceEqual(markers) && (markers.Count == 0 || _sceneMinimapScene == scene)) return;
            _sceneMinimapScene = scene; _sceneMinimapTransfers = markers;
            StateApplier.NotifyContentMinimapChanged();
        }

        /// <summary>
        /// Input state and revisions are always cleared. The minimap is notified only when there
        /// were markers to remove, which avoids needless redraws.
        /// </summary>
        private static void ClearNpcViewState()
        {
            NpcInputState.Clear();
            NpcProjectionRevisions.Clear();
            if (NpcMinimapTransfers.Count == 0 && _sceneMinimapTransfers.Count == 0) return;
            NpcMinimapTransfers.Clear();
            _sceneMinimapTransfers = Array.Empty<ContentSceneMinimapTransferDto>();
            StateApplier.NotifyContentMinimapChanged();
        }

        /// <summary>
        /// Sends an interaction request with a fresh GUID in "N" form (32 hex digits, no hyphens).
        /// The response is only logged, because any change to the NPC arrives later as a pushed
        /// view.
        /// </summary>
        public async Task InteractNpc(int scene, int npc)
        {
            var net = GetNode<NetworkAutoload>("/root/NetworkAutoload");
            var request = new ContentNpcInteractRequestDto
            {
                SceneId = scene, NpcId = npc,
                RequestId = Guid.NewGuid().ToString("N")
            };
            var response = await net.SendRequestAsync<ContentNpcInteractRequestDto, ContentNpcInteractResponseDto>(
                "content_npc_interact_request", request);
            GameLog.D($"[ContentNpc] 请求 scene={scene} npc={npc} request={request.RequestId} ok={response?.Ok} run={response?.RunId} status={response?.Status} error={response?.Error}");
        }

        /// <summary>
        /// Returns null when the view is applied or parked for later, and an error text when it is
        /// refused. Refresh loops log this text; OnNpcView reports it back to the server in the
        /// ack.
        /// </summary>
        public static string? ApplyNpcView(ContentNpcStateDto view, NpcManager.NpcEntity? suppliedEntity = null)
        {
            // Model data is registered before any scene checks, so it stays available even when
            // this view is then rejected.
            BaseModelHd.IngestView(view.ModelView, view.ModelBindings);
            BaseModelHd.RegisterEntityAlias(view.Model, view.ModelView);
            // 角色装配的服务端依赖目录一旦随载荷下发，必须在该载荷实际装配前登记。
            if (view.RoleAppearance != null)
            {
                BaseModelHd.IngestView(view.RoleAppearance.ModelView, null);
                BaseModelHd.RegisterEntityAlias(view.RoleAppearance.Model,
                    view.RoleAppearance.ModelView);
            }
            // 服务器以 scope ref 进入 NPC 面板；
            // 该 ref 是跨过 scene_panels 异步反查的权威 run 边界。
            if (view is ContentNpcViewPushDto panelView
                && !string.IsNullOrEmpty(panelView.ScopeToken)
                && Instance?._npcViewContext?.ScopeToken != panelView.ScopeToken)
                return "视图所属场景加载已失效";
            // The view must target the exact scene and instance owner that is loaded now; a view
            // for another instance of the same scene is refused.
            var sceneManager = SceneManager.Instance;
            if (sceneManager == null
                || sceneManager.CurrentSceneId != view.SceneId
                || sceneManager.CurrentInstanceOwnerId != view.InstanceOwnerId)
                return "视图目标不在当前场景";
            // A caller-supplied entity wins. Otherwise spawn-based views go through the spawn
            // manager and fixed NPCs are looked up by scene and NPC id.
            var npc = suppliedEntity
                      ?? (view.SpawnId != null
                          ? ContentSpawnManager.Instance?.EnsureView(view)
                          : NpcManager.Instance?.FindEntity(view.SceneId, view.NpcId));
            // A hidden spawn view with no entity yet is remembered and counts as success. A
            // visible view, or any fixed NPC without an entity, is an error.
            if (npc == null)
            {
                // 当前场景对象尚无 Godot 实体时先记录权威状态，等实体创建时再装配。
                if (view.SpawnId is { } waitingSpawn && !view.Visible)
                {
                    ContentSpawnManager.Instance?.RememberView(waitingSpawn, view);
                    return null;
                }
                return "已登记NPC实体未就绪";
            }
            // NPC 视图的锚点、光效与遮罩均由同一个权威内容空间给出。
            if (view.Space is { } npcSpace && npcSpace.CoordinateSceneId != view.SceneId)
                return "视图空间坐标frame与目标场景不符";
            // Ordering applies only to fixed NPCs with a positive revision. With last=5, an
            // incoming revision 4 is dropped silently, while 5 or 6 is applied, so equal revisions
            // are re-applied.
            if (view.SpawnId == null && view.ProjectionRevision > 0L)
            {
                var modelKey = (view.SceneId, view.NpcId);
                if (NpcProjectionRevisions.TryGetValue(modelKey, out var last) && view.ProjectionRevision < last)
                {
                    GameLog.D($"[ContentNpc] 忽略乱序旧投影 scene={view.SceneId} npc={view.NpcId} rev={view.ProjectionRevision} < last={last}");
                    return null;
                }
            }
            // While the entity reports the view as deferred, the model, heading, head effect and
            // full state are skipped. Visibility, position, quest marker and opacity are still
            // set.
            var deferred = npc.DeferView(view);
            // A visible pushed view overrides the deferral only after the visual loads, so the
            // server's ack never reports a shown NPC whose resources failed.
            if (deferred && view is ContentNpcViewPushDto && view.Visible)
            {
                // 推送视图必须在实体真正可见前校验外观资源。
                if (!npc.EnsureVisual())
                    return "NPC视图外观资源未就绪";
                deferred = false;
            }
            if (view.Visible && !deferred)
            {
                // 服务器选定的动作帧集与帧率是唯一播放时间合同；客户端不得按
                // 本地资源行数重新计算 action end，否则连续动作被自行截短。
                double? actionFrameDuration = view.ActionFrameCount.HasValue
                    ? view.ActionFrameCount.Value / (double)view.ActionFrameRate!.Value
                    : null;
                // A role appearance takes precedence over the model and action, and only the
                // content-model path receives the computed action duration.
                var applyModel = view.RoleAppearance is { } appearance
                    ? npc.ApplyRoleAppearance(appearance)
                    : npc.ApplyContentModel(view.Model, view.Action, actionFrameDuration);
                if (applyModel != null) return applyModel;
            }
            // Uses the space frame when it is positive, else the projection revision. With Frame 0
            // and revision 9, the order is 9.
            var memberPlaybackOrder = view.Space?.Frame is > 0 and var frame ? frame : view.ProjectionRevision;
            // Spawn views, views without a space and a missing Instance all count as accepted.
            // Only an explicit false from AcceptActorCommand blocks position and opacity.
            bool actorCommandAccepted = view.SpawnId != null
                                        || view.Space == null
                                        || Instance?.AcceptActorCommand(
                                            $"npc:{view.SceneId}_{view.NpcId}",
                                            view.Space.CommandId, memberPlaybackOrder) != false;
            if (actorCommandAccepted && view.Space is { } presentationSpace)
            {
                npc.ApplyContentPosition(new Vector2((float)presentationSpace.X, (float)presentationSpace.Y));
                npc.ApplyContentRenderPriority(presentationSpace.PriorityType);
            }
            // A heading is mapped to an image row using the entity's direction count; otherwise
            // the raw direction is used, or 0. Deferred or hidden views always use row 0.
            var directionRow = !deferred && view.Visible
                ? view.Heading is { } heading
                    ? ContentNpcHeading.ImageRow(npc.ImageDirectionCount, heading)
                    : view.Direction ?? 0
                : 0;
            // Hidden views pass a null effect, which removes any head effect still on the entity.
            if (!deferred)
            {
                // 头顶光效装配失败时拒绝发布该载荷，不报告装配失败的成功应用。
                var effectError = npc.ApplyContentHeadEffect(view.Visible ? view.HeadEffect : null);
                if (effectError != null) return effectError;
            }
            // For example, 6 frames at 12 frames per second gives 0.5 seconds; without a frame
            // count the emoji lasts 0.1 seconds.
            float emojiDuration = view.EmojiFrameCount != null
                ? (float)view.EmojiFrameCount / view.EmojiFrameRate!.Value
                : 0.1f;
            if (deferred)
                npc.SetVisible(view.Visible);
            else
                npc.ApplyContentState(view.Visible, view.Name, view.Title, directionRow,
                    actorCommandAccepted, emojiDuration);
            // The quest marker is changed only when the view carries a tier, and hiding the NPC
            // forces the tier to None.
            if (view.QuestMarkerTier is { } questTier)
                npc.SetQuestMarker(view.Visible ? questTier : NpcQuestMarkerTier.None);
            if (actorCommandAccepted && view.Space is { } opacitySpace)
                npc.ApplyContentOpacity(opacitySpace.Opacity, opacitySpace.Transparent);
            // Spawn views return here, so spawned entities never get input state, revision
            // tracking or minimap entries.
            if (view.SpawnId is { } spawnId)
            {
                ContentSpawnManager.Instance?.RememberView(spawnId, view);
                return null;
            }
            // A hidden NPC is never interactable, whatever the view's Interactable flag says.
            NpcInputState[(view.SceneId, view.NpcId)] = view.Visible && view.Interactable;
            // Revision 0 is not recorded, so unrevisioned views never block later ones.
            if (view.ProjectionRevision > 0)
                NpcProjectionRevisions[(view.SceneId, view.NpcId)] = view.ProjectionRevision;
            var modelEntry = (view.SceneId, view.NpcId);
            // The marker uses the node's global position after this view's position was applied. A
            // redraw is requested only when the position or name actually changed.
            if (view.Visible && view.MinimapTransfer)
            {
                var entry = (npc.Node.GlobalPosition, view.Name);
                if (!NpcMinimapTransfers.TryGetValue(modelEntry, out var existing)
                    || existing.Position != entry.GlobalPosition
                    || existing.Name != entry.Name)
                {
                    NpcMinimapTransfers[modelEntry] = entry;
                    StateApplier.NotifyContentMinimapChanged();
                }
            }
            else if (NpcMinimapTransfers.Remove(modelEntry)) StateApplier.NotifyContentMinimapChanged();
            GameLog.D($"[ContentNpc] 视图应用 run={(view as ContentNpcViewPushDto)?.RunId ?? "projection"} scene={view.SceneId} npc={view.NpcId} rev={view.ProjectionRevision} visible={view.Visible} interactive={view.Visible && view.Interactable} direction={directionRow} heading={view.Heading}");
            return null;
        }

        /// <summary>
        /// Runs as async void from the push handler. The receipt keyed by ViewToken means that a
        /// duplicate of the same token arriving while its ack is in flight is only acknowledged
        /// again, not re-applied.
        /// </summary>
        private async void OnNpcView(ContentNpcViewPushDto view)
        {
            var net = GetNode<NetworkAutoload>("/root/NetworkAutoload");
            // 服务端推送与本地响应可能经过同一连接竞赛；按 ViewToken 合并，实际只应用一次。
            if (!_npcViewReceipts.TryGetValue(view.ViewToken, out var receipt))
            {
                var error = ApplyNpcView(view);
                receipt = new ContentNpcViewAckRequestDto
                {
                    RunId = view.RunId,
                    ViewToken = view.ViewToken,
                    Applied = error == null,
                    Error = error
                };
                _npcViewReceipts.Add(view.ViewToken, receipt);
            }
            // The receipt is removed in finally, even if sending fails, so a later push with the
            // same token is applied afresh.
            try
            {
                var response = await net
                    .SendRequestAsync<ContentNpcViewAckRequestDto, ContentNpcViewAckResponseDto>(
                        "content_npc_view_ack_request", receipt);
                GameLog.D($"[ContentNpc] 视图回执 run={view.RunId} applied={receipt.Applied} ok={response?.Ok} status={response?.Status} error={response?.Error}");
            }
            finally
            {
                _npcViewReceipts.Remove(view.ViewToken);
            }
        }

        // 初始 NPC 投影尚未收敛时返回 false；等待超过 InitialProjectionWaitCapMs
        // 后标记为已收敛并放行。
        public bool IsInitialNpcProjectionReady(int sceneId)
        {
            // Each early true means there is nothing to wait for: no open connection, no context,
            // or a context for another scene.
            var net = NetworkAutoload.Instance;
            if (net?.IsOpen != true) return true;
            var context = _npcViewContext;
            if (context == null || context.Scene != sceneId) return true;
            // Instance scenes (nonzero owner) never wait, and once settled the answer stays true
            // for this context.
            if (context.Owner != 0 || context.InitialProjectionSettled) return true;
            // The wait is measured from the context's creation time on the monotonic tick counter,
            // so once the cap elapses, loading proceeds even if no projection came.
            if (Environment.TickCount64 - context.CreatedAtMs < InitialProjectionWaitCapMs)
                return false;
            context.InitialProjectionSettled = true;
            return true;
        }

        /// <summary>
        /// Drops spawns, the open panel, receipts and the context before a new scene loads. With no
        /// context, refreshes stop and late views fail the scene check.
        /// </summary>
        public void NpcSceneEntering()
        {
            ContentSpawnManager.Instance?.ClearScene();
            DismissPanel();
            _presentReceipts.Clear();
            _npcViewContext = null;
            _worldPlayback = null;
            _npcViewReceipts.Clear();
            ClearNpcViewState();
        }

        /// <summary>
        /// Each ready scene gets a new context with an incremented version. Responses for an older
        /// context are later discarded by reference comparison.
        /// </summary>
        public void NpcSceneReady(NpcManager manager, int scene)
        {
            _worldPlayback = null;
            _npcViewReceipts.Clear();
            _npcViewContext = new NpcViewContext(manager, scene,
                SceneManager.Instance.CurrentInstanceOwnerId, ++_sceneVersion);
            QueueNpcRefresh();
        }

        /// <summary>
        /// Ignores calls from a manager that is not the current context's, so a stale scene leaving
        /// after a newer one is ready cannot wipe the new state.
        /// </summary>
        public void NpcSceneLeft(NpcManager manager)
        {
            if (_npcViewContext?.Manager != manager) return;
            DismissPanel();
            _worldPlayback = null;
            _npcViewContext = null;
            _npcViewReceipts.Clear();
            ClearNpcViewState();
        }

        /// <summary>
        /// Clears the scope flags and token so the scene-ready exchange repeats. Bound NPCs in the
        /// current scene stay hidden until fresh views arrive.
        /// </summary>
        private void ResetNpcViewsForBindings()
        {
            var context = _npcViewContext;
            if (context == null) return;
            context.SceneScopeRequested = false;
            context.SceneReady = false;
            context.ScopeToken = "";
            foreach (var key in _npcBindings.Keys.Where(key => key.SceneId == context.Scene))
                context.Manager.FindEntity(key.SceneId, key.NpcId)?.SetVisible(false);
            QueueNpcRefresh();
        }

        /// <summary>
        /// Notices are honoured only for the current scene and instance owner.
        /// </summary>
        private void OnNpcRefreshNeeded(ContentNpcRefreshNeededDto notice)
        {
            GameLog.D($"[ContentNpcRefresh] 通知 scene={notice.SceneId} instance={notice.InstanceOwnerId} reason={notice.Reason} rev={notice.ProjectionRevision} views={notice.Views?.Count ?? 0}");
            var context = _npcViewContext;
            if (context == null || notice.SceneId != context.Scene
                || notice.InstanceOwnerId != context.Owner) return;
            // 通知携带增量视图时直接应用，并标记初始投影已收敛。
            if (notice.Views is { Count: > 0 })
            {
                // Bindings are ingested before the views are applied, so the models they reference
                // are already known.
                BaseModelHd.Ingest(notice.ModelBindings);
                foreach (var view in notice.Views)
                {
                    var error = ApplyNpcView(view);
                    if (error != null)
                        GameLog.E($"[ContentNpcRefresh] 增量应用失败 scene={view.SceneId} npc={view.NpcId} error={error}");
                }
                // Applying at least one incremental view ends the initial wait, even if some views
                // failed.
                context.InitialProjectionSettled = true;
            }
            // 无增量视图，或场景带有小地图传送点时，仍需请求完整投影。
            if ((notice.Views == null || notice.Views.Count == 0)
                || context.HasSceneMinimapTransfers)
                QueueNpcRefresh();
        }

        /// <summary>
        /// The dirty flag is set first so a loop already running picks up the request. Nothing is
        /// sent while a refresh is pending, without a context, or before the scene is ready.
        /// </summary>
        private void QueueNpcRefresh()
        {
            QueueSceneReady();
            _npcRefreshDirty = true;
            if (_npcRefreshPending || _npcViewContext == null || !_npcViewContext.SceneReady) return;
            var context = _npcViewContext;
            // Instance scenes are never refreshed here; they are simply marked settled.
            if (context.Owner != 0)
            {
                context.InitialProjectionSettled = true;
                return;
            }
            var net = NetworkAutoload.Instance;
            // The task is discarded on purpose; RefreshNpcViews catches cancellation and resets
            // its pending flag in finally.
            if (net?.IsOpen == true)
                _ = RefreshNpcViews(net);
        }

        /// <summary>
        /// One loop serves every queued request. Each pass sends a single refresh, and the loop
        /// ends when no new request came in during the await.
        /// </summary>
        private async Task RefreshNpcViews(NetworkAutoload net)
        {
            _npcRefreshPending = true;
            try
            {
                while (_npcRefreshDirty)
                {
                    var context = _npcViewContext;
                    if (context == null || !context.SceneReady || !net.IsOpen) return;
                    // Cleared before the send, so any notice that arrives during the await sets it
                    // again and forces another pass.
                    _npcRefreshDirty = false;
                    if (context.Owner != 0)
                    {
                        context.InitialProjectionSettled = true;
                        return;
                    }
                    var scene = context.Scene;
                    var response = await net.SendRequestAsync<
                        ContentNpcRefreshRequestDto, ContentNpcRefreshResponseDto>(
                        "content_npc_refresh_request",
                        new ContentNpcRefreshRequestDto { SceneId = scene, InstanceOwnerId = context.Owner });
                    // A response for a replaced context is dropped; the loop continues only if a
                    // newer request is dirty.
                    if (context != _npcViewContext) continue;
                    // A newer request supersedes this response, so it is dropped and the next pass
                    // fetches fresh data.
                    if (_npcRefreshDirty) continue;
                    // A refusal or a missing response still ends the initial wait, so scene
                    // loading is not held up.
                    if (response?.Ok != true)
                    {
                        // 服务器拒绝或无响应也是本次等待窗口的结论；后续授权成功仍会重新刷新。
                        context.InitialProjectionSettled = true;
                        GameLog.E($"[ContentNpcRefresh] 刷新拒绝 scene={scene} error={response?.Error ?? "未收到响应"}");
                        continue;
                    }
                    // Bindings from the response are registered before its views are applied.
                    BaseModelHd.Ingest(response.ModelBindings);
                    foreach (var view in response.Views)
                    {
                        var error = ApplyNpcView(view);
                        if (error != null)
                            GameLog.E($"[ContentNpcRefresh] 应用失败 scene={view.SceneId} npc={view.NpcId} error={error}");
                    }
                    // 小地图传送点来自服务端贡献表，必须与该次权威 NPC 投影
                    // 同样带上成功刷新。
                    ApplySceneMinimapTransfers(scene, response.SceneMinimapTransfers);
                    context.InitialProjectionSettled = true;
                    GameLog.D($"[ContentNpcRefresh] 完成 scene={scene} rev={response.ProjectionRevision} views={response.Views.Count}（权威投影，不启动正文）");
                }
            }
            catch (OperationCanceledException)
            {
                // Marks a refresh as still owed and ends the initial wait, so the next queued
                // refresh fetches a full projection.
                _npcRefreshDirty = true;
                var context = _npcViewContext;
                if (context != null) context.InitialProjectionSettled = true;
                GameLog.D("[ContentNpcRefresh] 连接中断，待场景同步通知重新刷新");
            }
            finally { _npcRefreshPending = false; }
        }

        /// <summary>
        /// True while any narrative panel, wheel step or pending selection is open, or while an
        /// extended panel reports itself open.
        /// </summary>
        internal bool HasOpenNarrativePanel =>
            _itemPanel?.IsOpen == true
            || (_drawPanel != null && IsInstanceValid(_drawPanel) && !_drawPanel.IsQueuedForDeletion())
            || _wheel16PendingStart || _wheel16Completing
            || _wheel16Presenter?.IsVisible == true || _ledgerModal?.IsVisible == true
            || _warQteOverlay?.IsActive == true || _bubbleGamePanel?.IsActive == true
            || _nativePanel != null || _petSelectionClose != null || HasOpenExtendedNarrativePanel;

        private void OnPanelShow(ContentPanelShowDto panel)
        {
            // A run with no recorded epoch uses an empty epoch, which forms its key in the
            // aborted-run set.
            var panelRunEpoch = _latestRunEpochByRunId.GetValueOrDefault(panel.RunId) ?? string.Empty;
            // Panels are refused while an abort is in progress or when the run instance was
            // already aborted.
            if (_aborting || _abortedRunIds.Contains(RunInstanceKey(panel.RunId, panelRunEpoch)))
            {
                GameLog.D("[ContentPanel] 忽略已中断 run 的面板指令 run=" + panel.RunId + " cap=" + panel.PanelCapabilityRef);
                return;
            }
            // Retired capabilities get an automatic close submission with an empty payload, so the
            // server's step can finish; the reply is not awaited.
            if (Retired4399PanelRefs.Contains(panel.PanelCapabilityRef ?? string.Empty))
            {
                // 已退役的面板能力：自动提交关闭，避免玩家端因此卡住。
                GameLog.W($"[ContentPanel] 拦截已退役第一代 4399 面板 cap={panel.PanelCapabilityRef} run={panel.RunId}，自动安全收口防卡死");
                SubmitPanel(new ContentPanelSubmitDto { RunId = panel.RunId, BusinessSessionRef = panel.BusinessSessionRef, Close = true });
                return;
            }
            // Any capability outside this list is logged and ignored, with no submission to the
            // server.
            if (panel.PanelCapabilityRef is not ("item_submit" or "reward_draw" or "item_present" or "item_storage" or "pet_select" or "yinyang_ledger"
                or "official_war_qte" or "official_bubble_game"))
            {
                GameLog.E("[ContentPanel] 未登记的客户端面板: " + panel.PanelCapabilityRef);
                return;
            }
            // A repeated show for the session already on screen is ignored while any panel piece
            // is still active.
            if (_panelSession == panel.BusinessSessionRef
                && (_itemPanel?.IsOpen == true || _drawPanel != null || _wheel16PendingStart || _wheel16Completing
                    || _wheel16Presenter?.IsVisible == true || _ledgerModal?.IsVisible == true
                    || _warQteOverlay?.IsActive == true || _bubbleGamePanel?.IsActive == true
                    || _nativePanel != null || _petSelectionClose != null || HasOpenExtendedNarrativePanel))
                // A stale WebSocket replay of the panel that already opened must not reset the nine-grid draw or
                // cancel the submit guard that is still waiting for its authoritative response.
                return;
            // The old panel is dismissed before the new session and run are recorded, so its
            // teardown cannot clear the new ones.
            DismissPanel();
            _panelSession = panel.BusinessSessionRef;
            _panelRun = panel.RunId;
            _panelRunEpoch = panelRunEpoch;
            // The default branch opens the item submit panel for both "item_submit" and
            // "item_present".
            switch (panel.PanelCapabilityRef)
            {
                case "reward_draw":
                    _bar?.HideBar();
                    OpenRewardDrawWheel16Async(panel);
                    break;
                case "item_storage":
                    OpenNativeStorage(panel);
                    break;
                case "pet_select":
                    OpenPetSelection(panel);
                    break;
                case "yinyang_ledger":
                    _bar?.HideBar();
                    OpenYinYangLedger(panel);
                    break;
                case "official_war_qte":
                    _bar?.HideBar();
                    OpenOfficialWarQte(panel);
                    break;
                case "official_bubble_game":
                    _bar?.HideBar();
                    OpenOfficialBubbleGame(panel);
                    break;
                default:
                    _itemPanel = ContentItemSubmitPanel.Open(this, panel, SubmitPanel);
                    break;
            }
            GameLog.I($"[ContentPanel] opened cap={panel.PanelCapabilityRef} run={panel.RunId} session={panel.BusinessSessionRef} items={panel.Items.Count}");
        }

        /// <summary>
        /// Applies any inventory in the reply before returning it, so callers see updated items
        /// even when the submit failed.
        /// </summary>
        private async Task<ContentPanelSubmitRespDto?> SubmitPanel(ContentPanelSubmitDto input)
        {
            var resp = await NetworkAutoload.Instance
                .SendRequestAsync<ContentPanelSubmitDto, ContentPanelSubmitRespDto>("content_panel_submit_request", input);
            if (resp?.Inventory != null) StateApplier.ApplyInventory(resp.Inventory);
            GameLog.I($"[ContentPanel] response run={input.RunId} session={input.BusinessSessionRef} ok={resp?.Ok} duplicate={resp?.Duplicate} status={resp?.Status} error={resp?.Error}");
            return resp;
        }

        /// <summary>
        /// Inventory is always applied. The panel closes only on a successful commit for the
        /// current session, so a late commit from an older session leaves the current panel open.
        /// </summary>
        private void OnPanelCommitted(ContentPanelSubmitRespDto result)
        {
            if (result.Inventory != null) StateApplier.ApplyInventory(result.Inventory);
            if (result.Ok && result.BusinessSessionRef == _panelSession) DismissPanel();
        }
    }
}
