/*
 * Connects server pushes and client requests for five gameplay panels to UI objects, each created
 * on first use under one parent node. Pushes arrive through handlers registered with
 * NetworkAutoload or through HandleMessage. A handler updates a visible panel, opens it, or, for
 * the wish, tower and rescue/dispatch panels during a battle, queues the push. Tick retries
 * handler registration and drains those queues once no battle is running, and HandleBattleExited
 * does the same through a deferred call. Panel callbacks lead back into typed request methods that
 * all go through SendSafelyAsync, which turns disconnection, timeouts and exceptions into toasts
 * and a null result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;
using DORSAREN.Autoload;
using DORSAREN.UI.Gameplay;

/// <summary>
/// Current always points at the most recently constructed instance; Dispose clears it only if this
/// instance still holds it, so disposing an older bridge leaves a newer one reachable.
/// </summary>
public sealed class GameplayBlockUiClientBridge : IDisposable
{
    /// <summary>
    /// Every panel is constructed under this node; it is set once and cannot be null.
    /// </summary>
    private readonly Node _parentLayer;
    /// <summary>
    /// Each panel field stays null until its Ensure method first runs, and Dispose sets it back to
    /// null; a later Ensure call would build a fresh panel.
    /// </summary>
    private GameplayWishChoiceModal _wishModal;
    private GameplayEscortStepHud _escortHud;
    private GameplayTowerClimbPanel _towerPanel;
    private GameplayTimedRaceHud _timedRaceHud;
    private GameplayRescueAndDispatchPanel _rescueDispatchPanel;
    /// <summary>
    /// Stays false until handlers are actually registered, and nothing resets it, so registration
    /// happens at most once per bridge.
    /// </summary>
    private bool _pushRegistered;

    // 对战时缓存 push，对战结束后弹出
    private readonly Queue<WishStatePushDto> _pendingWishModals = new();
    /// <summary>
    /// Escort and timed-race pushes are always applied straight to their HUDs, so only these three
    /// panel types need a queue; several pushes can pile up in one queue.
    /// </summary>
    private readonly Queue<TowerStatePushDto> _pendingTowerPanels = new();
    private readonly Queue<RescueDispatchStatePushDto> _pendingRescuePanels = new();

    public static GameplayBlockUiClientBridge Current { get; private set; }

    public GameplayBlockUiClientBridge(Node parentLayer)
    {
        // The null check runs before Current is assigned, so a failed construction leaves any
        // existing Current untouched.
        _parentLayer = parentLayer ?? throw new ArgumentNullException(nameof(parentLayer));
        Current = this;
    }

    /// <summary>
    /// 注册所有周常玩法状态 push 处理。
    /// </summary>
    public void TryRegisterNetworkHandlers()
    {
        NetworkAutoload network = NetworkAutoload.Instance;
        // Returning without setting the flag when the autoload is missing lets Tick retry on every
        // frame until NetworkAutoload.Instance exists.
        if (_pushRegistered || network == null)
        {
            return;
        }

        // These message type strings match the ones in HandleMessage, so both delivery paths reach
        // the same handler methods.
        network.RegisterPushHandler<WishStatePushDto>("gameplay.block_ui.wish_open_push", OnWishPushReceived);
        network.RegisterPushHandler<EscortStatePushDto>("gameplay.block_ui.escort_state_push", OnEscortPushReceived);
        network.RegisterPushHandler<TowerStatePushDto>("gameplay.block_ui.tower_state_push", OnTowerPushReceived);
        network.RegisterPushHandler<TimedRaceStatePushDto>("gameplay.block_ui.race_state_push", OnTimedRacePushReceived);
        network.RegisterPushHandler<RescueDispatchStatePushDto>("gameplay.block_ui.rescue_dispatch_state_push", OnRescueDispatchPushReceived);

        _pushRegistered = true;
    }

    /// <summary>
    /// 处理 push 消息
    /// </summary>
    public void HandleMessage(string msgType, JsonElement payload)
    {
        // Blank types and types matching none of the five strings below fall through without any
        // effect.
        if (string.IsNullOrWhiteSpace(msgType))
        {
            return;
        }

        if (string.Equals(msgType, "gameplay.block_ui.wish_open_push", StringComparison.Ordinal))
        {
            // A payload that deserializes to null is dropped here, and each handler also rejects
            // null on its own.
            var dto = NetworkSerializer.DeserializePayload<WishStatePushDto>(payload);
            if (dto != null) OnWishPushReceived(dto);
        }
        else if (string.Equals(msgType, "gameplay.block_ui.escort_state_push", StringComparison.Ordinal))
        {
            var dto = NetworkSerializer.DeserializePayload<EscortStatePushDto>(payload);
            if (dto != null) OnEscortPushReceived(dto);
        }
        else if (string.Equals(msgType, "gameplay.block_ui.tower_state_push", StringComparison.Ordinal))
        {
            var dto = NetworkSerializer.DeserializePayload<TowerStatePushDto>(payload);
            if (dto != null) OnTowerPushReceived(dto);
        }
        else if (string.Equals(msgType, "gameplay.block_ui.race_state_push", StringComparison.Ordinal))
        {
            var dto = NetworkSerializer.DeserializePayload<TimedRaceStatePushDto>(payload);
            if (dto != null) OnTimedRacePushReceived(dto);
        }
        else if (string.Equals(msgType, "gameplay.block_ui.rescue_dispatch_state_push", StringComparison.Ordinal))
        {
            var dto = NetworkSerializer.DeserializePayload<RescueDispatchStatePushDto>(payload);
            if (dto != null) OnRescueDispatchPushReceived(dto);
        }
    }

    /// <summary>
    /// 每帧 tick
    /// </summary>
    public void Tick(double delta)
    {
        // Registration is retried here because the constructor never registers, and the network
        // autoload may not exist yet on early frames.
        if (!_pushRegistered)
        {
            TryRegisterNetworkHandlers();
        }

        // 竞速 HUD 倒计时
        _timedRaceHud?.Tick(delta);

        // 不在战斗中时打开缓冲的面板
        if (!IsInBattleNow())
        {
            // Checking the three counts first keeps FlushPendingOpens from running every frame
            // when nothing is queued.
            if (_pendingWishModals.Count > 0 || _pendingTowerPanels.Count > 0 || _pendingRescuePanels.Count > 0)
            {
                FlushPendingOpens();
            }
        }
    }

    /// <summary>
    /// 战斗结束 → 延迟打开被对战抑制的面板
    /// </summary>
    public void HandleBattleExited()
    {
        // The flush runs later through Godot's deferred call rather than inside the battle-exit
        // path; FlushPendingOpens checks the battle state again, and if a battle is still active
        // then, Tick picks the queues up afterwards.
        Callable.From(FlushPendingOpens).CallDeferred();
    }

    /// <summary>
    /// Same effect as HandleBattleExited; both names lead to the deferred flush.
    /// </summary>
    public void OnBattleExited()
    {
        HandleBattleExited();
    }

    public async Task OpenByKeyAsync(string uiKey)
    {
        if (string.IsNullOrWhiteSpace(uiKey))
        {
            return;
        }

        // Trimming and lower-casing make a key such as " B16 " match "b16"; keys that match no
        // case do nothing.
        string normalized = uiKey.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "wish_modal":
            case "b03":
                await OpenWishChoiceModalAsync();
                break;
            case "escort_hud":
            case "b09":
                await ShowEscortHudAsync();
                break;
            case "tower_panel":
            case "b13":
                await OpenTowerClimbPanelAsync();
                break;
            case "timed_race_hud":
            case "b14":
                await ShowTimedRaceHudAsync();
                break;
            case "rescue_dispatch_panel":
            case "rescue_panel":
            case "b15":
            case "dispatch_panel":
            case "b16":
                // Only "dispatch_panel" and "b16" give tab 1; "rescue_dispatch_panel",
                // "rescue_panel" and "b15" give tab 0.
                await OpenRescueAndDispatchPanelAsync(normalized is "dispatch_panel" or "b16" ? 1 : 0);
                break;
        }
    }

    /// <summary>
    /// 手动打开周常许愿面板（查询最新状态后展示）
    /// </summary>
    public async Task OpenWishChoiceModalAsync()
    {
        // The modal is created before the query, so it exists even when the request fails; it
        // opens only if both the response and its State are non-null.
        EnsureWishModalInitialized();
        var resp = await QueryWishStateAsync();
        if (resp?.State != null)
        {
            ShowWishChoiceModal(resp.State);
        }
    }

    /// <summary>
    /// 展示周常许愿面板（接受已构建好的 push DTO）
    /// </summary>
    public void ShowWishChoiceModal(WishStatePushDto dto)
    {
        EnsureWishModalInitialized();
        // Manual opening calls Open directly and does not consult the battle state or the pending
        // queue.
        _wishModal.Open(dto);
    }

    public void HideWishChoiceModal()
    {
        _wishModal?.Close();
    }

    private void OnWishPushReceived(WishStatePushDto dto)
    {
        if (dto == null) return;
        EnsureWishModalInitialized();

        // A visible modal takes the new state whatever AutoOpenModal says and whether or not a
        // battle is running; a hidden one opens only when the push asks for it.
        if (_wishModal.IsVisible)
        {
            _wishModal.ApplyState(dto);
        }
        else if (dto.AutoOpenModal)
        {
            // 如果正在对战中，缓冲到战斗结束后再弹
            if (IsInBattleNow())
            {
                // The push is held until Tick or a deferred flush finds no battle running and the
                // modal not visible.
                _pendingWishModals.Enqueue(dto);
            }
            else
            {
                _wishModal.Open(dto);
            }
        }
    }

    /// <summary>
    /// 手动打开押镖护送 HUD（查询最新状态后展示）
    /// </summary>
    public async Task ShowEscortHudAsync()
    {
        EnsureEscortHudInitialized();
        // The HUD is shown before the query, so it appears even when the request fails or returns
        // no State; this differs from the wish and tower panels, which open only on success.
        _escortHud.Show();
        var resp = await QueryEscortStateAsync();
        if (resp?.State != null)
        {
            // A manual open passes true as the second argument, whereas pushes pass their own
            // AutoOpenHud flag.
            _escortHud.ApplyState(resp.State, true);
        }
    }

    public void ToggleEscortHud()
    {
        EnsureEscortHudInitialized();
        _escortHud.Toggle();
    }

    public void HideEscortHud()
    {
        _escortHud?.Hide();
    }

    private void OnEscortPushReceived(EscortStatePushDto dto)
    {
        if (dto == null) return;
        EnsureEscortHudInitialized();
        // Escort pushes are never deferred for battles; every push updates the HUD, and the HUD
        // receives AutoOpenHud to handle as it sees fit.
        _escortHud.ApplyState(dto, dto.AutoOpenHud);
    }

    /// <summary>
    /// 手动打开爬塔试炼面板（查询当前进度后展示）
    /// </summary>
    public async Task OpenTowerClimbPanelAsync(string gameplayId = null)
    {
        EnsureTowerPanelInitialized();
        // From OpenByKeyAsync gameplayId stays null, and that null is sent unchanged in the query
        // DTO.
        var resp = await QueryTowerStateAsync(gameplayId);
        if (resp?.State != null)
        {
            ShowTowerClimbPanel(resp.State);
        }
    }

    public void ShowTowerClimbPanel(TowerStatePushDto dto)
    {
        EnsureTowerPanelInitialized();
        _towerPanel.Open(dto);
    }

    public void CloseTowerClimbPanel()
    {
        _towerPanel?.Close();
    }

    private void OnTowerPushReceived(TowerStatePushDto dto)
    {
        if (dto == null) return;
        EnsureTowerPanelInitialized();

        // Same rule as the wish modal: a visible panel updates in place, and a hidden one opens or
        // queues only when AutoOpenPanel is set.
        if (_towerPanel.IsVisible)
        {
            _towerPanel.ApplyState(dto);
        }
        else if (dto.AutoOpenPanel)
        {
            if (IsInBattleNow())
            {
                _pendingTowerPanels.Enqueue(dto);
            }
            else
            {
                _towerPanel.Open(dto);
            }
        }
    }

    /// <summary>
    /// 手动打开竞速闯关 HUD
    /// </summary>
    public async Task ShowTimedRaceHudAsync(string gameplayId = null)
    {
        EnsureTimedRaceHudInitialized();
        // Shown before the query, as with the escort HUD, so a failed request still leaves the HUD
        // visible.
        _timedRaceHud.Show();
        var resp = await QueryTimedRaceStateAsync(gameplayId);
        if (resp?.State != null)
        {
            _timedRaceHud.ApplyState(resp.State, true);
        }
    }

    public void ToggleTimedRaceHud()
    {
        EnsureTimedRaceHudInitialized();
        _timedRaceHud.Toggle();
    }

    public void HideTimedRaceHud()
    {
        _timedRaceHud?.Hide();
    }

    private void OnTimedRacePushReceived(TimedRaceStatePushDto dto)
    {
        if (dto == null) return;
        EnsureTimedRaceHudInitialized();
        // Every race push updates the HUD without any battle check, and the HUD's countdown keeps
        // running from the per-frame Tick.
        _timedRaceHud.ApplyState(dto, dto.AutoOpenHud);
    }

    /// <summary>
    /// 手动打开救援与派遣面板
    /// </summary>
    public async Task OpenRescueAndDispatchPanelAsync(int initialTab = 0)
    {
        EnsureRescueDispatchInitialized();
        // The chosen tab travels to the server inside the query request rather than being applied
        // to the panel here.
        var resp = await QueryRescueDispatchStateAsync(initialTab);
        if (resp?.State != null)
        {
            ShowRescueAndDispatchPanel(resp.State);
        }
    }

    public void ShowRescueAndDispatchPanel(RescueDispatchStatePushDto dto)
    {
        EnsureRescueDispatchInitialized();
        _rescueDispatchPanel.Open(dto);
    }

    public void CloseRescueAndDispatchPanel()
    {
        _rescueDispatchPanel?.Close();
    }

    private void OnRescueDispatchPushReceived(RescueDispatchStatePushDto dto)
    {
        if (dto == null) return;
        EnsureRescueDispatchInitialized();

        // A visible panel updates in place; a hidden one opens or queues only when AutoOpenPanel
        // is set.
        if (_rescueDispatchPanel.IsVisible)
        {
            _rescueDispatchPanel.ApplyState(dto);
        }
        else if (dto.AutoOpenPanel)
        {
            if (IsInBattleNow())
            {
                _pendingRescuePanels.Enqueue(dto);
            }
            else
            {
                _rescueDispatchPanel.Open(dto);
            }
        }
    }

    /// <summary>
    /// 确保周常许愿面板已初始化（配置了网络回调）
    /// </summary>
    private void EnsureWishModalInitialized()
    {
        // The callbacks are wired only once, at creation; later calls return early, so the modal
        // reaches the server only through these two delegates.
        if (_wishModal != null) return;

        _wishModal = new GameplayWishChoiceModal(_parentLayer)
        {
            OnRefreshRequested = QueryWishStateAsync,
            OnLockWishRequested = LockWishAsync
        };
    }

    /// <summary>
    /// 确保押镖护送 HUD 已初始化（配置了网络回调）
    /// </summary>
    private void EnsureEscortHudInitialized()
    {
        if (_escortHud != null) return;

        _escortHud = new GameplayEscortStepHud(_parentLayer)
        {
            OnRefreshRequested = QueryEscortStateAsync,
            OnEscortActionRequested = ExecuteEscortActionAsync
        };
    }

    /// <summary>
    /// 确保爬塔试炼面板已初始化（配置了网络回调）
    /// </summary>
    private void EnsureTowerPanelInitialized()
    {
        if (_towerPanel != null) return;

        // The tower panel gets only an action callback; its state refresh comes from pushes and
        // from OpenTowerClimbPanelAsync.
        _towerPanel = new GameplayTowerClimbPanel(_parentLayer)
        {
            OnTowerActionRequested = ExecuteTowerActionAsync
        };
    }

    /// <summary>
    /// 确保竞速闯关 HUD 已初始化（配置了网络回调）
    /// </summary>
    private void EnsureTimedRaceHudInitialized()
    {
        if (_timedRaceHud != null) return;

        // The race HUD's query callback takes a gameplay id, unlike the parameterless wish and
        // escort refresh callbacks.
        _timedRaceHud = new GameplayTimedRaceHud(_parentLayer)
        {
            OnQueryRaceRequested = QueryTimedRaceStateAsync,
            OnRaceActionRequested = ExecuteTimedRaceActionAsync
        };
    }

    /// <summary>
    /// 确保救援与派遣面板已初始化（配置了网络回调）
    /// </summary>
    private void EnsureRescueDispatchInitialized()
    {
        if (_rescueDispatchPanel != null) return;

        // Rescue and dispatch actions share one response type, so the panel can handle both tabs'
        // results the same way.
        _rescueDispatchPanel = new GameplayRescueAndDispatchPanel(_parentLayer)
        {
            OnRescueActionRequested = ExecuteRescueActionAsync,
            OnDispatchActionRequested = ExecuteDispatchActionAsync
        };
    }

    /// <summary>
    /// 周常许愿——查询当前状态
    /// </summary>
    private async Task<WishQueryResponseDto> QueryWishStateAsync()
    {
        // Each request method only builds its DTO and calls SendSafelyAsync; a null result means
        // the user has already seen a toast.
        return await SendSafelyAsync<WishQueryRequestDto, WishQueryResponseDto>(
            "gameplay.block_ui.wish_query_req",
            new WishQueryRequestDto(),
            "查询周常许愿");
    }

    /// <summary>
    /// 周常许愿——锁定槽位
    /// </summary>
    private async Task<WishActionResponseDto> LockWishAsync(string gameplayId, string slotKey)
    {
        // AutoStartRun is always sent as true, so locking a slot always asks the server to start a
        // run too.
        return await SendSafelyAsync<WishLockRequestDto, WishActionResponseDto>(
            "gameplay.block_ui.wish_lock_req",
            new WishLockRequestDto
            {
                GameplayId = gameplayId,
                SlotKey = slotKey,
                AutoStartRun = true
            },
            "锁定周常许愿");
    }

    /// <summary>
    /// 押镖护送——查询当前状态
    /// </summary>
    private async Task<EscortQueryResponseDto> QueryEscortStateAsync()
    {
        return await SendSafelyAsync<EscortQueryRequestDto, EscortQueryResponseDto>(
            "gameplay.block_ui.escort_query_req",
            new EscortQueryRequestDto(),
            "查询押镖护送");
    }

    /// <summary>
    /// 押镖护送——执行行动
    /// </summary>
    private async Task<EscortActionResponseDto> ExecuteEscortActionAsync(string action, string gradeKey, int stepDelta)
    {
        // The gradeKey argument is sent as SilverGradeKey.
        return await SendSafelyAsync<EscortActionRequestDto, EscortActionResponseDto>(
            "gameplay.block_ui.escort_action_req",
            new EscortActionRequestDto
            {
                Action = action,
                SilverGradeKey = gradeKey,
                StepDelta = stepDelta
            },
            "押镖行动操作");
    }

    /// <summary>
    /// 爬塔试炼——查询当前状态
    /// </summary>
    private async Task<TowerQueryResponseDto> QueryTowerStateAsync(string gameplayId)
    {
        return await SendSafelyAsync<TowerQueryRequestDto, TowerQueryResponseDto>(
            "gameplay.block_ui.tower_query_req",
            new TowerQueryRequestDto { GameplayId = gameplayId },
            "查询爬塔进度");
    }

    /// <summary>
    /// 爬塔试炼——执行行动
    /// </summary>
    private async Task<TowerActionResponseDto> ExecuteTowerActionAsync(
        string gameplayId, string action, int targetFloor)
    {
        return await SendSafelyAsync<TowerActionRequestDto, TowerActionResponseDto>(
            "gameplay.block_ui.tower_action_req",
            new TowerActionRequestDto
            {
                GameplayId = gameplayId,
                Action = action,
                TargetFloor = targetFloor
            },
            "爬塔试炼操作");
    }

    /// <summary>
    /// 竞速闯关——查询当前赛况
    /// </summary>
    private async Task<TimedRaceQueryResponseDto> QueryTimedRaceStateAsync(string gameplayId)
    {
        return await SendSafelyAsync<TimedRaceQueryRequestDto, TimedRaceQueryResponseDto>(
            "gameplay.block_ui.race_query_req",
            new TimedRaceQueryRequestDto { GameplayId = gameplayId },
            "查询竞速赛况");
    }

    /// <summary>
    /// 竞速闯关——执行行动
    /// </summary>
    private async Task<TimedRaceActionResponseDto> ExecuteTimedRaceActionAsync(
        string gameplayId, string action)
    {
        return await SendSafelyAsync<TimedRaceActionRequestDto, TimedRaceActionResponseDto>(
            "gameplay.block_ui.race_action_req",
            new TimedRaceActionRequestDto
            {
                GameplayId = gameplayId,
                Action = action
            },
            "竞速闯关操作");
    }

    /// <summary>
    /// 救援与派遣——查询当前状态
    /// </summary>
    private async Task<RescueDispatchQueryResponseDto> QueryRescueDispatchStateAsync(int initialTab)
    {
        return await SendSafelyAsync<RescueDispatchQueryRequestDto, RescueDispatchQueryResponseDto>(
            "gameplay.block_ui.rescue_dispatch_query_req",
            new RescueDispatchQueryRequestDto { InitialTab = initialTab },
            "查询救援与派遣");
    }

    /// <summary>
    /// 豪杰救援——执行契约操作
    /// </summary>
    private async Task<RescueDispatchActionResponseDto> ExecuteRescueActionAsync(
        string action, string contractDefId)
    {
        return await SendSafelyAsync<RescueActionRequestDto, RescueDispatchActionResponseDto>(
            "gameplay.block_ui.rescue_action_req",
            new RescueActionRequestDto
            {
                Action = action,
                ContractDefId = contractDefId
            },
            "豪杰救援契约操作");
    }

    /// <summary>
    /// 碾压派遣——执行派遣操作
    /// </summary>
    private async Task<RescueDispatchActionResponseDto> ExecuteDispatchActionAsync(
        string action, string gameplayId, string substituteRoleId, int ringCount)
    {
        return await SendSafelyAsync<DispatchActionRequestDto, RescueDispatchActionResponseDto>(
            "gameplay.block_ui.dispatch_action_req",
            new DispatchActionRequestDto
            {
                Action = action,
                GameplayId = gameplayId,
                SubstituteRoleId = substituteRoleId,
                RingCount = ringCount
            },
            "碾压扫荡与替补派遣");
    }

    /// <summary>
    /// 安全发送请求并捕获异常
    /// </summary>
    private static async Task<TResp> SendSafelyAsync<TReq, TResp>(
        string msgType,
        TReq payload,
        string opNameZh)
        where TReq : class
        where TResp : class
    {
        var network = NetworkAutoload.Instance;
        // While disconnected, nothing is sent; the user sees a "failed" toast and the caller
        // receives null at once.
        if (network == null || !network.IsOpen)
        {
            ToastManager.Instance?.ShowToast(
                opNameZh + "失败",
                "当前与服务器断开连接，请稍后重试。",
                3.5f, 0.4f, true);
            return null;
        }

        try
        {
            // 5000 is passed as the request's timeout argument; a null response is reported with a
            // timeout toast but still returned, so callers see the same null as on any other
            // failure.
            var resp = await network.SendRequestAsync<TReq, TResp>(msgType, payload, 5000);
            if (resp == null)
            {
                ToastManager.Instance?.ShowToast(
                    opNameZh + "超时",
                    "服务器响应超时，请稍后再试。",
                    3.5f, 0.4f, true);
            }
            return resp;
        }
        catch (Exception ex)
        {
            // Exceptions never leave this method: the message is logged, shown in a toast, and
            // turned into a null result.
            GameLog.E("[GameplayBlockUiClientBridge] " + opNameZh + "异常: " + ex.Message);
            ToastManager.Instance?.ShowToast(
                opNameZh + "异常",
                ex.Message,
                3.5f, 0.4f, true);
            return null;
        }
    }

    /// <summary>
    /// 战斗结束后弹出缓冲的面板
    /// </summary>
    private void FlushPendingOpens()
    {
        // The battle check repeats here because the deferred call from HandleBattleExited may run
        // while a battle is still active.
        if (IsInBattleNow())
        {
            return;
        }

        if (_pendingWishModals.Count > 0)
        {
            // A queued push waits while its panel is visible rather than replacing it, and at most
            // one push per panel opens per call; with two queued tower pushes, the second opens on
            // a later Tick after the first panel is closed.
            if (_wishModal == null || !_wishModal.IsVisible)
            {
                var dto = _pendingWishModals.Dequeue();
                EnsureWishModalInitialized();
                _wishModal.Open(dto);
            }
        }

        if (_pendingTowerPanels.Count > 0)
        {
            if (_towerPanel == null || !_towerPanel.IsVisible)
            {
                var dto = _pendingTowerPanels.Dequeue();
                EnsureTowerPanelInitialized();
                _towerPanel.Open(dto);
            }
        }

        if (_pendingRescuePanels.Count > 0)
        {
            if (_rescueDispatchPanel == null || !_rescueDispatchPanel.IsVisible)
            {
                var dto = _pendingRescuePanels.Dequeue();
                EnsureRescueDispatchInitialized();
                _rescueDispatchPanel.Open(dto);
            }
        }
    }

    private static bool IsInBattleNow()
    {
        // A missing SceneManager counts as not in battle, so pushes open right away instead of
        // being queued.
        return SceneManager.Instance != null && SceneManager.Instance.IsInBattle;
    }

    /// <summary>
    /// 关闭所有玩法面板
    /// </summary>
    public void CloseAll()
    {
        // Only hides the panels; the queues and panel objects are kept, so queued pushes can still
        // open on a later flush.
        _wishModal?.Close();
        _escortHud?.Hide();
        _towerPanel?.Close();
        _timedRaceHud?.Hide();
        _rescueDispatchPanel?.Close();
    }

    public void Dispose()
    {
        // The identity check stops a newer bridge from being unpublished by the disposal of an
        // older one.
        if (Current == this)
        {
            Current = null;
        }

        // The queues are cleared before the panels are disposed, so no flush can reopen a panel
        // from stale pushes.
        _pendingWishModals.Clear();
        _pendingTowerPanels.Clear();
        _pendingRescuePanels.Clear();

        // Each panel is disposed and its field nulled, so the null-conditional calls elsewhere
        // become no-ops.
        _wishModal?.Dispose();
        _wishModal = null;

        _escortHud?.Dispose();
        _escortHud = null;

        _towerPanel?.Dispose();
        _towerPanel = null;

        _timedRaceHud?.Dispose();
        _timedRaceHud = null;

        _rescueDispatchPanel?.Dispose();
        _rescueDispatchPanel = null;
    }
}
