/*
 * Connects server special-gameplay messages and local shortcuts to two panels, which are created
 * on first use on the parent layer. Open pushes that arrive during battle are queued in arrival
 * order and replayed by OnBattleExited. State pushes and acks update whichever panel exists. Every
 * extraction state seen updates the tracked run id used by later extraction actions. Developer
 * demo actions are gated by IsLocalDevAdminDemoAllowed and rechecked before each interaction. A
 * create_room request id is kept per account so that retries reuse it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.UI.Gameplay;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

/// <summary>
/// 客户端特殊玩法 UI 桥接：接 OPEN_PUSH 与快捷入口。
/// 战斗中不弹出，排队后在退出战斗时补弹。
/// </summary>
public sealed class SpecialGameplayUiClientBridge : IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared in Dispose only if it still points at this instance, so
    /// disposing an older bridge leaves a newer one in place.
    /// </summary>
    public static SpecialGameplayUiClientBridge Current { get; private set; }

    /// <summary>会话管理员 + 本机开发端。</summary>
    public static bool IsLocalDevAdminDemoAllowed()
    {
        if (ClientStore.Instance?.IsAdmin != true)
            return false;

        // If a server URL is known, its host alone decides. An admin connected to a non-loopback
        // host gets false even in a debug build.
        var httpBase = NetworkAutoload.Instance?.ServerHttpBaseUrl;
        if (!string.IsNullOrWhiteSpace(httpBase))
        {
            return Uri.TryCreate(httpBase, UriKind.Absolute, out var u) &&
                   (u.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                    u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        }

        // The debug-build fallback applies only when no server URL is available.
        return OS.IsDebugBuild();
    }

    private readonly Godot.Node _parentLayer;
    private readonly Queue<SpecialUiOpenPushDto> _pendingOpens = new();
    private ExtractionRaidHud _extractionHud;
    private CoopRaidAndWorldBossPanel _raidBossPanel;
    /// <summary>
    /// Keyed by account id, with 0 when there is no account. The entry lives until create_room
    /// succeeds or RotatePendingCreateRoomRequestId removes it.
    /// </summary>
    private readonly Dictionary<long, string> _pendingCreateRoomRequestIds = new();
    /// <summary>
    /// Holds 0 when the last known state had no active run. It is sent as RunId with every
    /// extraction action.
    /// </summary>
    private ulong _lastExtractionRunId;
    private bool _pushRegistered;

    public SpecialGameplayUiClientBridge(Godot.Node parentLayer)
    {
        _parentLayer = parentLayer ?? throw new ArgumentNullException(nameof(parentLayer));
        Current = this;
    }

    public void TryRegisterNetworkHandlers()
    {
        // If the network singleton is missing, this returns without setting the flag, so a later
        // call can still register.
        if (_pushRegistered || NetworkAutoload.Instance == null)
            return;

        NetworkAutoload.Instance.RegisterPushHandler<SpecialUiOpenPushDto>(
            "gameplay.special_ui.open_push",
            OnSpecialUiOpenPush);

        NetworkAutoload.Instance.RegisterPushHandler<ExtractionHudStateDto>(
            "gameplay.extraction.state_push",
            dto =>
            {
                TrackExtractionRunId(dto);
                _extractionHud?.ApplyState(dto, false);
            });

        NetworkAutoload.Instance.RegisterPushHandler<CoopRaidPanelStateDto>(
            "gameplay.coop_raid.state_push",
            dto =>
            {
                SyncRaidBossDemoFlag();
                _raidBossPanel?.ApplyCoopRaidState(dto);
            });

        NetworkAutoload.Instance.RegisterPushHandler<WorldBossPanelStateDto>(
            "gameplay.world_boss.state_push",
            dto =>
            {
                SyncRaidBossDemoFlag();
                _raidBossPanel?.ApplyWorldBossState(dto);
            });

        _pushRegistered = true;
    }

    /// <summary>
    /// Handles the same push types as the registered handlers, plus the matching state_ack types.
    /// Unknown types and payloads that deserialize to null are ignored.
    /// </summary>
    public void HandleMessage(string msgType, JsonElement payload)
    {
        if (string.IsNullOrWhiteSpace(msgType)) return;
        if (string.Equals(msgType, "gameplay.special_ui.open_push", StringComparison.Ordinal))
        {
            var push = NetworkSerializer.DeserializePayload<SpecialUiOpenPushDto>(payload);
            if (push != null) OnSpecialUiOpenPush(push);
            return;
        }

        if (string.Equals(msgType, "gameplay.extraction.state_push", StringComparison.Ordinal) ||
            string.Equals(msgType, "gameplay.extraction.state_ack", StringComparison.Ordinal))
        {
            var st = NetworkSerializer.DeserializePayload<ExtractionHudStateDto>(payload);
            if (st != null)
            {
                TrackExtractionRunId(st);
                _extractionHud?.ApplyState(st, false);
            }

            return;
        }

        if (string.Equals(msgType, "gameplay.coop_raid.state_push", StringComparison.Ordinal) ||
            string.Equals(msgType, "gameplay.coop_raid.state_ack", StringComparison.Ordinal))
        {
            var st = NetworkSerializer.DeserializePayload<CoopRaidPanelStateDto>(payload);
            if (st != null)
            {
                SyncRaidBossDemoFlag();
                _raidBossPanel?.ApplyCoopRaidState(st);
            }

            return;
        }

        if (string.Equals(msgType, "gameplay.world_boss.state_push", StringComparison.Ordinal) ||
            string.Equals(msgType, "gameplay.world_boss.state_ack", StringComparison.Ordinal))
        {
            var st = NetworkSerializer.DeserializePayload<WorldBossPanelStateDto>(payload);
            if (st != null)
            {
                SyncRaidBossDemoFlag();
                _raidBossPanel?.ApplyWorldBossState(st);
            }
        }
    }

    public void HandleSpecialUiOpenPush(SpecialUiOpenPushDto push) => OnSpecialUiOpenPush(push);

    public async Task OpenByKeyAsync(string uiKey)
    {
        if (string.IsNullOrWhiteSpace(uiKey)) return;
        if (string.Equals(uiKey, "extraction_hud", StringComparison.OrdinalIgnoreCase))
        {
            // The shortcut path enters automatically and never asks for the demo grant.
            await OpenExtractionHudAsync(autoEnter: true);
            return;
        }

        if (string.Equals(uiKey, "coop_raid_panel", StringComparison.OrdinalIgnoreCase))
        {
            await OpenCoopRaidTabAsync();
            return;
        }

        if (string.Equals(uiKey, "world_boss_panel", StringComparison.OrdinalIgnoreCase))
            await OpenWorldBossTabAsync();
    }

    public async Task OpenExtractionHudAsync(bool autoEnter = true, bool allowLocalDevDemoGrant = false)
    {
        EnsureHudInitialized();
        // The grant needs both the caller's opt-in and the local admin gate. QueryExtractionAsync
        // checks the gate again.
        var grant = allowLocalDevDemoGrant && IsLocalDevAdminDemoAllowed();
        var st = await QueryExtractionAsync(autoEnter, allowLocalDevDemoGrant: grant);
        // A null result means no connection or no response. The HUD is then shown without new
        // state.
        if (st != null)
            _extractionHud.ApplyState(st, true);
        else
            _extractionHud.Show();
    }

    public async Task OpenCoopRaidTabAsync()
    {
        EnsureRaidBossInitialized();
        SyncRaidBossDemoFlag();
        var st = await SendCoopRaidActionAsync(new CoopRaidActionRequestDto { ActionKey = "query" });
        // The panel opens even when the query returned null.
        _raidBossPanel.OpenCoopRaid(st);
    }

    public async Task OpenWorldBossTabAsync()
    {
        EnsureRaidBossInitialized();
        SyncRaidBossDemoFlag();
        var st = await SendWorldBossActionAsync(new WorldBossActionRequestDto { ActionKey = "query" });
        _raidBossPanel.OpenWorldBoss(st);
    }

    /// <summary>战斗退出后：补弹队列中的 OPEN_PUSH。</summary>
    public void OnBattleExited()
    {
        // The battle check runs again before each dequeue. If presenting one push puts the client
        // back into battle, the rest stay queued.
        while (!IsInBattleNow() && _pendingOpens.Count > 0)
        {
            var push = _pendingOpens.Dequeue();
            PresentOpenPush(push);
        }
    }

    public void Tick(double delta)
    {
        _extractionHud?.Tick(delta);
        _raidBossPanel?.Tick(delta);
    }

    public void CloseAll()
    {
        _extractionHud?.Hide();
        _raidBossPanel?.Close();
    }

    private void OnSpecialUiOpenPush(SpecialUiOpenPushDto push)
    {
        if (push == null) return;
        if (IsInBattleNow())
        {
            // Pushes are queued rather than dropped. OnBattleExited later presents them first-in,
            // first-out.
            _pendingOpens.Enqueue(push);
            return;
        }

        PresentOpenPush(push);
    }

    private void PresentOpenPush(SpecialUiOpenPushDto push)
    {
        // A push with an unrecognized UiKey opens no panel, but its message toast still shows.
        if (string.Equals(push.UiKey, "extraction_hud", StringComparison.OrdinalIgnoreCase))
        {
            EnsureHudInitialized();
            if (push.ExtractionState != null)
            {
                TrackExtractionRunId(push.ExtractionState);
                _extractionHud.ApplyState(push.ExtractionState, true);
            }
            else
                _extractionHud.Show();
        }
        else if (string.Equals(push.UiKey, "coop_raid_panel", StringComparison.OrdinalIgnoreCase))
        {
            EnsureRaidBossInitialized();
            SyncRaidBossDemoFlag();
            _raidBossPanel.OpenCoopRaid(push.CoopRaidState);
        }
        else if (string.Equals(push.UiKey, "world_boss_panel", StringComparison.OrdinalIgnoreCase))
        {
            EnsureRaidBossInitialized();
            SyncRaidBossDemoFlag();
            _raidBossPanel.OpenWorldBoss(push.WorldBossState);
        }

        if (!string.IsNullOrWhiteSpace(push.MessageZh))
        {
            ToastManager.Instance?.ShowToast(
                string.IsNullOrWhiteSpace(push.TitleZh) ? "玩法提示" : push.TitleZh,
                push.MessageZh, 3.2f, 0.4f, true);
        }
    }

    private void EnsureHudInitialized()
    {
        if (_extractionHud != null)
            return;
        // The refresh callback queries without auto-enter and without the demo grant.
        _extractionHud = new ExtractionRaidHud(_parentLayer)
        {
            OnExtractionActionRequested = (key, target) => SendExtractionActionAsync(key, target),
            OnRefreshRequested = () => QueryExtractionAsync(false)
        };
    }

    private void EnsureRaidBossInitialized()
    {
        if (_raidBossPanel != null)
            return;
        _raidBossPanel = new CoopRaidAndWorldBossPanel(_parentLayer)
        {
            AllowLocalDevDemo = IsLocalDevAdminDemoAllowed(),
            OnCoopRaidActionRequested = SendCoopRaidActionAsync,
            OnWorldBossActionRequested = SendWorldBossActionAsync
        };
    }

    /// <summary>开发/演示钮是否与本机管理员门控一致（每次交互前同步）。</summary>
    private void SyncRaidBossDemoFlag()
    {
        if (_raidBossPanel != null)
            _raidBossPanel.AllowLocalDevDemo = IsLocalDevAdminDemoAllowed();
    }

    private void TrackExtractionRunId(ExtractionHudStateDto dto)
    {
        if (dto == null)
            return;
        // RunId is cast to ulong. Without an active run, the id resets to 0 whatever RunId holds.
        _lastExtractionRunId = dto.HasActiveRun ? (ulong)dto.RunId : 0UL;
    }

    private async Task<ExtractionHudStateDto> QueryExtractionAsync(
        bool autoEnter,
        bool allowLocalDevDemoGrant = false)
    {
        var net = NetworkAutoload.Instance;
        // Returns null when offline, and callers treat null as "no state". A timeout also yields
        // whatever SendRequestAsync returns.
        if (net == null || !net.IsOpen) return null;
        var grant = allowLocalDevDemoGrant && IsLocalDevAdminDemoAllowed();
        var dto = await net.SendRequestAsync<ExtractionQueryOrEnterRequestDto, ExtractionHudStateDto>(
            "gameplay.extraction.query_req",
            new ExtractionQueryOrEnterRequestDto { AutoEnter = autoEnter, GrantPrerequisites = grant },
            timeoutMs: 8000);
        // A null response leaves the previously tracked run id unchanged.
        TrackExtractionRunId(dto);
        return dto;
    }

    private async Task<ExtractionHudStateDto> SendExtractionActionAsync(string actionKey, string targetId)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        var dto = await net.SendRequestAsync<ExtractionActionRequestDto, ExtractionHudStateDto>(
            "gameplay.extraction.action_req",
            new ExtractionActionRequestDto
            {
                RunId = _lastExtractionRunId,
                ActionKey = actionKey,
                TargetId = targetId,
                GrantPrerequisites = false
            },
            timeoutMs: 8000);
        TrackExtractionRunId(dto);
        if (dto != null && !string.IsNullOrWhiteSpace(dto.MessageZh))
            ToastManager.Instance?.ShowToast("秘境搜打撤", dto.MessageZh, 3f, 0.4f, true);
        return dto;
    }


    /// <summary>关闭/失败创建建房面板：清掉该账户待复用的 create_room ClientRequestId。</summary>
    public void RotatePendingCreateRoomRequestId()
    {
        // Uses the same 0 fallback as SendCoopRaidActionAsync, so the entry removed is the one
        // stored for the current account.
        long accKey = ClientStore.Instance?.AccountId ?? 0;
        _pendingCreateRoomRequestIds.Remove(accKey);
    }

    private async Task<CoopRaidPanelStateDto> SendCoopRaidActionAsync(CoopRaidActionRequestDto req)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        var allowDemo = IsLocalDevAdminDemoAllowed();
        // The action is normalized for comparison only, so " Create_Room " matches "create_room"
        // and a null key counts as "query". req.ActionKey itself is sent unchanged.
        var action = (req.ActionKey ?? "query").Trim().ToLowerInvariant();
        // Without the gate, demo-only actions return null locally and send no request.
        if (!allowDemo &&
            (action == "toggle_shadow_squad" || action == "solve_lane"))
            return null;
        if (!allowDemo)
            req.EnableShadowSquads = false;

        long accKey = ClientStore.Instance?.AccountId ?? 0;
        // An id the caller supplied is kept. Otherwise one id is reused per account: if the first
        // create_room gets a null response, the retry sends the same id, so the server can
        // recognize a repeat.
        if (action == "create_room" && string.IsNullOrWhiteSpace(req.ClientRequestId))
        {
            if (!_pendingCreateRoomRequestIds.TryGetValue(accKey, out var stableId) ||
                string.IsNullOrWhiteSpace(stableId))
            {
                stableId = Guid.NewGuid().ToString("N");
                _pendingCreateRoomRequestIds[accKey] = stableId;
            }

            req.ClientRequestId = stableId;
        }

        var dto = await net.SendRequestAsync<CoopRaidActionRequestDto, CoopRaidPanelStateDto>(
            "gameplay.coop_raid.action_req",
            req,
            timeoutMs: 8000);

        // The id is cleared only on a successful create_room that reports a room. Any other
        // outcome keeps it for the next attempt.
        if (action == "create_room" && dto is { Success: true, HasRoom: true })
            _pendingCreateRoomRequestIds.Remove(accKey);

        if (dto != null && !string.IsNullOrWhiteSpace(dto.MessageZh))
            ToastManager.Instance?.ShowToast("多小队团本", dto.MessageZh, 3f, 0.4f, true);
        return dto;
    }

    /// <summary>
    /// Static because it reads no bridge state, so it can be handed to the panel as a plain
    /// delegate.
    /// </summary>
    private static async Task<WorldBossPanelStateDto> SendWorldBossActionAsync(WorldBossActionRequestDto req)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        var allowDemo = IsLocalDevAdminDemoAllowed();
        var action = (req.ActionKey ?? "query").Trim().ToLowerInvariant();
        // RawDamage is zeroed on every request, including gated demo actions, before anything is
        // sent.
        req.RawDamage = 0;
        if (!allowDemo && (action == "attack_sim" || action == "force_1pct_hp" || action == "spawn_boss"))
            return null;
        var dto = await net.SendRequestAsync<WorldBossActionRequestDto, WorldBossPanelStateDto>(
            "gameplay.world_boss.action_req",
            req,
            timeoutMs: 8000);
        if (dto != null && !string.IsNullOrWhiteSpace(dto.MessageZh))
            ToastManager.Instance?.ShowToast("全服世界首领", dto.MessageZh, 3f, 0.4f, true);
        return dto;
    }

    private static bool IsInBattleNow()
    {
        return SceneManager.Instance != null && SceneManager.Instance.IsInBattle;
    }

    public void Dispose()
    {
        if (Current == this)
        {
            Current = null;
        }

        // Queued open pushes are discarded, not presented. The panels are disposed and set to
        // null, so later Ensure calls would create fresh ones.
        _pendingOpens.Clear();
        _extractionHud?.Dispose();
        _extractionHud = null;
        _raidBossPanel?.Dispose();
        _raidBossPanel = null;
    }
}
