/*
 * Receives server pushes for gameplay toasts, 16-slot wheel openings, silhouette hunt state and
 * yin-yang ledger openings. Items that must appear on the overworld are queued and shown only
 * while the scene manager reports no battle. _Process keeps retrying handler registration until a
 * network autoload instance exists, starts one bounty query per authenticated session, ticks the
 * presenters and HUDs this node owns, and flushes the queues when something is waiting. When a
 * wheel closes it can send a content-panel close receipt, and the wheel's remote-continue callback
 * sends a dialogue choose request. Ledger choices go back to the server as a choose request, and
 * the result is handed to the modal.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Frontend.RevealSequence;
using DORSAREN.UI;

/// <summary>
/// GameplayLiveClient 专用手写桥接点。
/// </summary>
public partial class GameplayLiveClientBridge : Control
{
    /// <summary>
    /// Push type keys passed to RegisterPushHandler; the toast and wheel DTOs below are the payload
    /// shapes for these two keys.
    /// </summary>
    public const string ToastPushType = "gameplay.toast_push";
    public const string Wheel16OpenPushType = "gameplay.wheel16.open_push";

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node, so a bridge
    /// leaving the tree never nulls a newer one.
    /// </summary>
    public static GameplayLiveClientBridge Instance { get; private set; }

    public sealed class GameplayToastPushDto
    {
        public string TitleZh { get; set; } = string.Empty;
        public string MessageZh { get; set; } = string.Empty;
    }

    public sealed class GameplayWheel16SlotPushDto
    {
        public int SlotIndex { get; set; }
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1 when the push omits it and is copied unchanged into the slot view data.
        /// </summary>
        public long Amount { get; set; } = 1;
        public bool IsRareBroadcast { get; set; }
        public int? ItemTemplateId { get; set; }
    }

    public sealed class GameplayWheel16OpenPushDto
    {
        public string TicketId { get; set; } = string.Empty;
        public string WheelId { get; set; } = string.Empty;
        public string GameplayId { get; set; } = string.Empty;
        public bool? CanRemoteContinue { get; set; }
        public string TitleZh { get; set; } = "16格天命大转盘";
        public int WinningSlotIndex { get; set; }
        public string WinningLabel { get; set; } = string.Empty;
        public bool IsRareBroadcast { get; set; }
        /// <summary>
        /// This and ContentSessionRef must both be non-blank for a close receipt to be sent when
        /// the wheel closes.
        /// </summary>
        public string? ContentRunId { get; set; }
        public string? ContentSessionRef { get; set; }
        public List<GameplayWheel16SlotPushDto> Slots { get; set; } = new();
    }

    private readonly Queue<GameplayToastPushDto> _pendingToasts = new();
    /// <summary>
    /// Each item carries the converted view data plus the content run and session refs needed for
    /// the close receipt.
    /// </summary>
    private readonly Queue<PendingWheelPresentationItem> _pendingWheels = new();
    /// <summary>待展示的玉简开卷；战斗中排队</summary>
    private readonly Queue<YinYangLedgerOpenPushDto> _pendingLedgers = new();
    /// <summary>
    /// Created lazily by PresentNextWheel or ShowWheelPreview and shared by both, so a preview and
    /// a queued wheel use the same presenter.
    /// </summary>
    private GameplayWheel16ModalPresenter? _wheelPresenter;
    private GameplayBlockUiClientBridge? _blockUiBridge;
    private SpecialGameplayUiClientBridge? _specialUiBridge;
    /// <summary>待在大地图打开的悬赏卷轴（战斗中收到时不开）</summary>
    private bool _pendingBountyScrollOpen;
    /// <summary>
    /// True once a bounty query has started for the current authenticated session; _Process resets
    /// it when the session drops, so the next authentication queries again.
    /// </summary>
    private bool _queriedBountyOnEnter;
    private SilhouetteClueHud? _bountyHud;
    private YinYangLedgerChoiceModal? _ledgerModal;
    /// <summary>
    /// Last ledger push received, kept so the HUD callback can reopen it without a server round
    /// trip; cleared when the hunt ends or a choice succeeds.
    /// </summary>
    private YinYangLedgerOpenPushDto? _cachedPendingLedger;
    /// <summary>
    /// Set after the first registration that finds a network instance; it stops the per-frame
    /// retries in _Process.
    /// </summary>
    private bool _pushRegistered;
    private bool _battleBusSubscribed;
    /// <summary>
    /// The network instance whose Reconnected event is hooked, kept so it can be unhooked on exit
    /// or when the autoload instance changes.
    /// </summary>
    private NetworkAutoload? _hookedNet;

    public override void _Ready()
    {
        Instance = this;
        // Ignore lets this full-rect overlay sit above other controls without swallowing their
        // mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Child bridges and HUDs attach to the parent, falling back to this node when there is
        // none.
        var parent = GetParent() ?? this;
        _blockUiBridge = new GameplayBlockUiClientBridge(parent);
        _specialUiBridge = new SpecialGameplayUiClientBridge(parent);
        WorldMapTriggerManager.EnsureInitialized(this);

        TryRegisterNetworkHandlers();
        // The battle-exit subscription is only tried here; if the bus does not exist yet, it is
        // not retried later.
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleExited += OnBattleExited;
            _battleBusSubscribed = true;
        }
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        _wheelPresenter = null;
        if (_battleBusSubscribed && UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleExited -= OnBattleExited;
            _battleBusSubscribed = false;
        }
        if (_hookedNet != null)
        {
            _hookedNet.Reconnected -= OnNetworkReconnectedForBounty;
            _hookedNet = null;
        }
        _blockUiBridge?.Dispose();
        _blockUiBridge = null;
        _specialUiBridge?.Dispose();
        _specialUiBridge = null;
        _bountyHud?.Dispose();
        _bountyHud = null;
        _ledgerModal?.Dispose();
        _ledgerModal = null;
    }

    public override void _Process(double delta)
    {
        if (!_pushRegistered)
            TryRegisterNetworkHandlers();

        if (!_queriedBountyOnEnter)
        {
            var net = NetworkAutoload.Instance;
            // A query starts only when the session is authenticated and a scene with a positive id
            // is loaded. Example: auth completes on a frame where the scene id is 0, so nothing
            // happens; on a later frame with id 5 the query fires once.
            if (net != null && net.IsSessionAuthenticated && SceneManager.Instance is { CurrentSceneId: > 0 })
            {
                _queriedBountyOnEnter = true;
                _ = QueryActiveBountyStateOnReconnectAsync();
            }
        }
        else
        {
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsSessionAuthenticated)
                _queriedBountyOnEnter = false;
        }

        _wheelPresenter?.Tick(delta);
        _bountyHud?.Tick(delta);
        _blockUiBridge?.Tick(delta);
        _specialUiBridge?.Tick(delta);

        // A pending scroll, or a queued ledger while the ledger modal is hidden, counts as waiting
        // bounty UI.
        var hasBountyUi = _pendingBountyScrollOpen
            || (_pendingLedgers.Count > 0 && (_ledgerModal == null || !_ledgerModal.IsVisible));
        // The wheel and ledger checks mirror those inside FlushPendingOverworldPresentations, so a
        // visible modal does not cause a flush every frame.
        if (!IsInBattleNow() && (_pendingToasts.Count > 0 || (_pendingWheels.Count > 0 && (_wheelPresenter == null || !_wheelPresenter.IsVisible)) || hasBountyUi))
        {
            FlushPendingOverworldPresentations();
        }
    }

    private void TryRegisterNetworkHandlers()
    {
        var net = NetworkAutoload.Instance;
        if (net == null) return;

        net.RegisterPushHandler<GameplayToastPushDto>(ToastPushType, OnToastPushReceived);
        net.RegisterPushHandler<GameplayWheel16OpenPushDto>(Wheel16OpenPushType, OnWheel16PushReceived);
        net.RegisterPushHandler<SilhouetteHuntStatePushDto>("silhouette_hunt_state_push", OnSilhouetteHuntStateReceived);
        net.RegisterPushHandler<YinYangLedgerOpenPushDto>("yin_yang_ledger_open_push", OnYinYangLedgerOpenReceived);
        net.RegisterPushHandler<BattleRuleBannerPushDto>("battle.rule_banner_push", dto => Lordemex.Client.Battle.UI.BattleNarrativeRuleBannerHud.HandleBannerPush(dto));
        _blockUiBridge?.TryRegisterNetworkHandlers();
        _specialUiBridge?.TryRegisterNetworkHandlers();
        WorldMapTriggerManager.Instance?.RegisterNetworkHandlers();

        // When the autoload instance changes, the reconnect hook moves from the old instance to
        // the new one.
        if (_hookedNet != net)
        {
            if (_hookedNet != null)
                _hookedNet.Reconnected -= OnNetworkReconnectedForBounty;
            _hookedNet = net;
            _hookedNet.Reconnected += OnNetworkReconnectedForBounty;
        }

        _pushRegistered = true;
    }

    /// <summary>
    /// 断线重连后重新拉取悬赏状态与待选玉简。
    /// </summary>
    private void OnNetworkReconnectedForBounty()
    {
        // Reconnects before a scene with a positive id is loaded, or while unauthenticated, are
        // ignored; _Process then queries on entry instead.
        if (SceneManager.Instance is not { CurrentSceneId: > 0 })
            return;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsSessionAuthenticated) return;
        // Marking the session as queried stops _Process from starting a second query for it.
        _queriedBountyOnEnter = true;
        _ = QueryActiveBountyStateOnReconnectAsync();
    }

    private void OnToastPushReceived(GameplayToastPushDto dto)
    {
        // Toasts without message text are dropped; a blank title is replaced with a default when
        // the toast is shown.
        if (dto == null || string.IsNullOrWhiteSpace(dto.MessageZh)) return;
        _pendingToasts.Enqueue(dto);
        if (!IsInBattleNow()) FlushPendingOverworldPresentations();
    }

    private void OnWheel16PushReceived(GameplayWheel16OpenPushDto dto)
    {
        if (dto == null) return;
        var viewData = new GameplayWheel16ViewData
        {
            TicketId = dto.TicketId,
            WheelId = dto.WheelId,
            GameplayId = dto.GameplayId ?? string.Empty,
            CanRemoteContinue = dto.CanRemoteContinue,
            TitleZh = dto.TitleZh,
            WinningSlotIndex = dto.WinningSlotIndex,
            WinningLabel = dto.WinningLabel,
            IsRareBroadcast = dto.IsRareBroadcast,
        };
        // A null Slots list yields a wheel with no slots; otherwise slots are copied in push
        // order.
        if (dto.Slots != null)
            foreach (var s in dto.Slots)
                viewData.Slots.Add(new GameplayWheel16SlotViewData
                {
                    SlotIndex = s.SlotIndex,
                    Label = s.Label,
                    IsRareBroadcast = s.IsRareBroadcast,
                    ItemTemplateId = s.ItemTemplateId,
                    Amount = s.Amount,
                });

        _pendingWheels.Enqueue(new PendingWheelPresentationItem(viewData, dto.ContentRunId, dto.ContentSessionRef));
        GameLog.I($"[GameplayLiveClientBridge] 收到16格转盘推送 wheel={dto.WheelId} winSlot={dto.WinningSlotIndex} label={dto.WinningLabel}");
        // During battle the wheel stays queued until OnBattleExited or _Process flushes it.
        if (!IsInBattleNow()) FlushPendingOverworldPresentations();
    }

    /// <summary>战斗结束：延后一帧 flush 待播转盘和 Toast 队列。</summary>
    private void OnBattleExited()
    {
        _blockUiBridge?.OnBattleExited();
        // If the scene manager still reports a battle when the deferred call runs, the flush
        // returns early and _Process picks the queues up later.
        Callable.From(FlushPendingOverworldPresentations).CallDeferred();
    }

    private void FlushPendingOverworldPresentations()
    {
        if (IsInBattleNow()) return;
        // This runs on every flush outside battle, not only after a battle has ended.
        _specialUiBridge?.OnBattleExited();
        // All queued toasts are shown in one pass.
        while (_pendingToasts.Count > 0)
        {
            var toast = _pendingToasts.Dequeue();
            var title = string.IsNullOrWhiteSpace(toast.TitleZh) ? "捉鬼战报" : toast.TitleZh;
            ToastManager.Instance?.ShowToast(title, toast.MessageZh);
        }

        // At most one wheel starts per flush; the remaining wheels are chained from the close
        // callback in PresentNextWheel.
        if (_pendingWheels.Count > 0 && (_wheelPresenter == null || !_wheelPresenter.IsVisible))
            PresentNextWheel();

        if (_pendingBountyScrollOpen)
        {
            _pendingBountyScrollOpen = false;
            EnsureBountyHud().ShowScroll();
        }

        // At most one ledger opens per flush, and the bounty scroll is hidden before it opens;
        // further ledgers wait until the modal is no longer visible.
        if (_pendingLedgers.Count > 0 && (_ledgerModal == null || !_ledgerModal.IsVisible))
        {
            var dto = _pendingLedgers.Dequeue();
            _bountyHud?.HideScroll();
            // The modal is created once and reused; its choose callback is OnChooseYinYangLedger.
            _ledgerModal ??= new YinYangLedgerChoiceModal(GetParent() ?? this, OnChooseYinYangLedger);
            _ledgerModal.Open(dto);
        }
    }

    private SilhouetteClueHud EnsureBountyHud()
    {
        var parent = GetParent() ?? this;
        // Created once; the HUD's callback reopens the cached ledger through
        // OpenCachedPendingLedgerModal.
        return _bountyHud ??= new SilhouetteClueHud(parent, OpenCachedPendingLedgerModal);
    }

    private void OpenCachedPendingLedgerModal()
    {
        if (_cachedPendingLedger != null)
        {
            OnYinYangLedgerOpenReceived(_cachedPendingLedger);
            return;
        }
        // With no cached ledger, the server query runs instead and reopens any pending ledger it
        // returns.
        _ = QueryActiveBountyStateOnReconnectAsync();
    }

    /// <summary>
    /// Shared by session entry, reconnect and the HUD fallback. Model bindings are ingested before
    /// state is applied, and any exception is swallowed.
    /// </summary>
    private async Task QueryActiveBountyStateOnReconnectAsync()
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsSessionAuthenticated) return;
        try
        {
            var resp = await net.SendRequestAsync<SilhouetteHuntQueryRequestDto, SilhouetteHuntQueryResponseDto>(
                "silhouette_hunt_query_request",
                new SilhouetteHuntQueryRequestDto());
            if (resp is { Success: true })
            {
                BaseModelHd.Ingest(resp.ModelBindings);
                // Inactive states returned by the query are not applied, so this path never clears
                // the HUD.
                if (resp.State != null && resp.State.Active)
                    OnSilhouetteHuntStateReceived(resp.State);
                if (resp.PendingLedger != null)
                    OnYinYangLedgerOpenReceived(resp.PendingLedger);
            }
        }
        catch
        {
            // 忽略悬赏探针失败（非阻塞）
        }
    }

    private void OnSilhouetteHuntStateReceived(SilhouetteHuntStatePushDto dto)
    {
        if (dto == null) return;
        // The stage comparison is case-sensitive. Example: Active true with Stage "burned" clears
        // the cache, while "Burned" does not.
        var clearLedger = !dto.Active || dto.Stage is "completed" or "expired" or "burned" or "none";
        if (clearLedger)
        {
            _cachedPendingLedger = null;
        }

        var inBattle = IsInBattleNow();
        EnsureBountyHud().ApplyState(dto, !inBattle);
        // An auto-open request that arrives during battle is stored as a flag and then performed
        // by the next flush outside battle.
        if (dto.Active && dto.AutoOpenScroll && inBattle)
            _pendingBountyScrollOpen = true;
    }

    private void OnYinYangLedgerOpenReceived(YinYangLedgerOpenPushDto dto)
    {
        if (dto == null) return;
        // The cache is updated even when the push is dropped below as a duplicate.
        _cachedPendingLedger = dto;
        // 玉简弹窗已打开时丢弃重复推送
        if (_ledgerModal != null && _ledgerModal.IsVisible) return;
        // 已在队列中的同一 HuntId 不重复入队
        foreach (var queued in _pendingLedgers)
        {
            // HuntIds are compared ignoring case. Example: with "H1" queued, a push for "h1" is
            // dropped.
            if (string.Equals(queued.HuntId, dto.HuntId, StringComparison.OrdinalIgnoreCase))
                return;
        }
        _pendingLedgers.Enqueue(dto);
        // 战斗中不弹，等 _Process 检测到战斗结束后统一 flush
        if (!IsInBattleNow()) FlushPendingOverworldPresentations();
    }

    /// <summary>
    /// Exceptions are caught inside and reported to the modal as failed results. When the
    /// connection is not open, a failure is reported without sending a request.
    /// </summary>
    private async void OnChooseYinYangLedger(string huntId, string choice)
    {
        var netChoice = NetworkAutoload.Instance;
        if (netChoice == null || !netChoice.IsOpen)
        {
            _ledgerModal?.HandleChooseResult(new YinYangLedgerChooseResponseDto
            {
                Success = false,
                Reason = "当前与服务器断开连接，请稍后重试。",
            });
            return;
        }
        try
        {
            var resp = await netChoice.SendRequestAsync<YinYangLedgerChooseRequestDto, YinYangLedgerChooseResponseDto>(
                "yin_yang_ledger_choose_request",
                new YinYangLedgerChooseRequestDto { HuntId = huntId, Choice = choice });
            // A null response is treated as a timeout failure so the modal always gets a result.
            resp ??= new YinYangLedgerChooseResponseDto { Success = false, Reason = "服务器响应超时，请稍后再试。" };
            _ledgerModal?.HandleChooseResult(resp);
            if (resp.Success)
            {
                // A failed choice keeps the cached ledger, so the HUD can reopen it for another
                // attempt.
                _cachedPendingLedger = null;
                // 玩家已完成选择 → 清除待开的悬赏卷轴与徽标
                _pendingBountyScrollOpen = false;
                _bountyHud?.HideBadge();
            }
        }
        catch (Exception ex)
        {
            _ledgerModal?.HandleChooseResult(new YinYangLedgerChooseResponseDto { Success = false, Reason = ex.Message });
        }
    }

    /// <summary>
    /// Dev-gated preview that bypasses the queue and the battle check. It uses an empty close
    /// callback and no remote-continue handler, so no receipt or dialogue request can follow.
    /// </summary>
    public static void ShowWheelPreview(GameplayWheel16ViewData? previewData)
    {
        if (Instance == null || previewData == null)
        {
            GameLog.W("[GameplayLiveClientBridge] ShowWheelPreview skipped: Instance or previewData is null.");
            return;
        }
        if (!SpecialGameplayUiClientBridge.IsLocalDevAdminDemoAllowed())
        {
            GameLog.W("[GameplayLiveClientBridge] ShowWheelPreview denied: requires local dev + IsAdmin demo gate.");
            return;
        }

        // This flag is set on the caller's object itself.
        previewData.IsDemoPreview = true;

        if (Instance._wheelPresenter == null)
            Instance._wheelPresenter = new GameplayWheel16ModalPresenter(Instance.GetParent() ?? Instance);
        Instance._wheelPresenter.Present(previewData, () => { }, null);
    }

    private void PresentNextWheel()
    {
        if (_pendingWheels.Count == 0) return;
        if (IsInBattleNow()) return;

        if (_wheelPresenter == null)
        {
            var parent = GetParent() ?? this;
            _wheelPresenter = new GameplayWheel16ModalPresenter(parent);
        }

        // The item is dequeued before presenting, so a wheel closed early is not shown again.
        var next = _pendingWheels.Dequeue();
        // The close callback sends the receipt only when both refs are present. It then schedules
        // the next wheel as a deferred call, and PresentNextWheel re-checks for battle, so a
        // battle that began in the meantime keeps the rest queued.
        _wheelPresenter.Present(next.ViewData!, () =>
        {
            // 若带 contentRunId，则向服务端回执关盘完毕
            if (!string.IsNullOrWhiteSpace(next.ContentRunId) && !string.IsNullOrWhiteSpace(next.ContentSessionRef))
            {
                _ = SubmitContentWheel16CloseAckAsync(next.ContentRunId, next.ContentSessionRef);
            }

            if (_pendingWheels.Count > 0)
                Callable.From(PresentNextWheel).CallDeferred();
        }, OnWheelRemoteContinueRequested);
    }

    /// <summary>
    /// Sends DrawPhase "complete" with Close set, and applies inventory when the response carries
    /// it. Failures are only logged.
    /// </summary>
    private async Task SubmitContentWheel16CloseAckAsync(string runId, string sessionRef)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return;

        try
        {
            var resp = await net.SendRequestAsync<ContentPanelSubmitDto, ContentPanelSubmitRespDto>(
                "content_panel_submit_request",
                new ContentPanelSubmitDto
                {
                    RunId = runId,
                    BusinessSessionRef = sessionRef,
                    DrawPhase = "complete",
                    Close = true
                });

            if (resp?.Inventory != null) StateApplier.ApplyInventory(resp.Inventory);
            GameLog.I($"[GameplayLiveClientBridge] 16格转盘关盘回执 run={runId} session={sessionRef} ok={resp?.Ok} status={resp?.Status}");
        }
        catch (Exception ex)
        {
            GameLog.W($"[GameplayLiveClientBridge] 16格转盘关盘回执异常 run={runId}: {ex.Message}");
        }
    }

    private async void OnWheelRemoteContinueRequested(GameplayWheel16ViewData wheelData)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("传音续接失败", "当前与服务器断开连接，请稍后重试。");
            return;
        }

        try
        {
            // Example: a blank GameplayId makes OptionId "gp_remote_continue:gp.daily.zhuagui";
            // the scene, NPC and node ids are fixed.
            string gameId = string.IsNullOrWhiteSpace(wheelData.GameplayId) ? "gp.daily.zhuagui" : wheelData.GameplayId;
            var resp = await net.SendRequestAsync<DialogueChooseRequestDto, DialogueShowDto>(
                "dialogue_choose_request",
                new DialogueChooseRequestDto
                {
                    SceneId = 1122,
                    NpcId = 1,
                    NodeId = "gp_npc_zhuagui_root",
                    OptionId = $"gp_remote_continue:{gameId}"
                });

            if (resp == null)
            {
                ToastManager.Instance?.ShowToast("传音续接失败", "服务器响应超时，请稍后再试或回地府找钟馗续接。");
                return;
            }

            // Wallet, inventory and pet refresh are applied before the Success check, so a failed
            // response still updates local state.
            if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet);
            if (resp.Inventory != null) StateApplier.ApplyInventory(resp.Inventory);
            if (resp.RefreshPets) UIManager.Instance?.RefreshActivePet();

            if (!resp.Success)
            {
                // The failure text falls back from Message to Text to a fixed default.
                ToastManager.Instance?.ShowToast("传音续接未成功", resp.Message ?? resp.Text ?? "无法远程开启下一轮");
                return;
            }

            // 关闭对话框
            DialoguePanel.Instance?.CloseDialogue();

            // Toast 提示
            string successMsg = string.IsNullOrWhiteSpace(resp.Text) ? "钟馗千里传音：已为您开启新一轮第1环捉鬼追踪！" : resp.Text;
            ToastManager.Instance?.ShowToast("传音钟馗 · 续接下一轮", successMsg, 4.5f);
        }
        catch (Exception ex)
        {
            GameLog.E($"[GameplayLiveClientBridge] 传音续接异常: {ex.Message}");
            ToastManager.Instance?.ShowToast("传音续接失败", ex.Message);
        }
    }

    private static bool IsInBattleNow()
    {
        // Returns false when no scene manager exists, so queued items are then shown immediately.
        return SceneManager.Instance != null && SceneManager.Instance.IsInBattle;
    }

    /// <summary>
    /// ViewData is nullable here, but PresentNextWheel dereferences it without a check;
    /// OnWheel16PushReceived always supplies it.
    /// </summary>
    private sealed record PendingWheelPresentationItem(
        GameplayWheel16ViewData? ViewData,
        string? ContentRunId,
        string? ContentSessionRef);
}
