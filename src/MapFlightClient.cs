/*
 * Keeps the party's flight state in line with the server. A toggle or a post-map-load sync sends a
 * request, and both the reply and the pushed "map_flight_state" messages go through Apply. Apply
 * sets the flight layer, starts the landing interpolation and drives the party, camera and cloud
 * visuals. Each frame, _Process re-subscribes to a replaced SceneManager, advances the landing
 * transition and re-asserts flying on the party. SceneReady reconciles local flying with the
 * loaded map's nav layer, and Reset clears local state.
 */
using System;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>飞行客户端：接收服务端权威状态，驱动飞行表现、落地过渡与切图同步</summary>
public partial class MapFlightClient : Node
{
    private bool _flying;
    private bool _pending;
    private bool _syncPending;
    /// <summary>
    /// Incremented by every request and by Reset; a non-user sync reply whose captured value no
    /// longer matches is dropped.
    /// </summary>
    private uint _syncSeq;
    /// <summary>
    /// Seconds left in the current flight/landing transition, counted down to 0 in _Process.
    /// </summary>
    private float _transitionLeft;
    /// <summary>
    /// Endpoints of the landing slide, interpolated in _Process while not flying.
    /// </summary>
    private Vector2 _landingFrom;
    private Vector2 _landingTo;
    /// <summary>
    /// The SceneManager whose MapReady/SceneChanged events are currently subscribed; compared each
    /// frame to detect a replacement.
    /// </summary>
    private SceneManager _scene;
    private FlightCloudView _clouds;

    public static MapFlightClient Instance { get; private set; }
    public static bool Flying => Instance?._flying ?? false;
    /// <summary>
    /// Covers user requests and running transitions, not background syncs; Toggle refuses while
    /// this is true.
    /// </summary>
    public static bool Transitioning => Instance != null && (Instance._pending || Instance._transitionLeft > 0f);

    public override void _Ready()
    {
        Instance = this;
        CallDeferred(nameof(Register));
    }

    public void Register()
    {
        var network = NetworkAutoload.Instance;
        if (network == null)
        {
            // Network not available yet: retry on the next frame through a one-shot connection,
            // repeating each frame until it appears.
            GetTree().Connect(SceneTree.SignalName.ProcessFrame, Callable.From(Register), (uint)GodotObject.ConnectFlags.OneShot);
            return;
        }
        network.RegisterPushHandler<MapFlightStateDto>("map_flight_state", state =>
        {
            Apply(state);
            return;
        });
    }

    // 切换飞行 -> 发起请求
    public async void Toggle()
    {
        var sm = SceneManager.Instance;
        var leader = PartyLeader.Instance;
        // Asks for the opposite of the current local state.
        if (Transitioning || sm == null || !sm.IsMapReady || sm.IsSwitching || sm.IsInBattle || leader == null) return;
        await Request(!_flying);
    }

    private async System.Threading.Tasks.Task Request(bool flying, bool userInitiated = true)
    {
        var network = NetworkAutoload.Instance;
        var scene = SceneManager.Instance;
        var leader = PartyLeader.Instance;
        if (network == null || !network.IsOpen || scene == null || leader == null) return;
        var mapId = scene.CurrentSceneId;
        // User toggles also bump the counter, so they invalidate any outstanding sync reply.
        var syncSeq = ++_syncSeq;
        if (userInitiated)
        {
            _pending = true;
            // Movement is stopped before the DTO below samples the leader position, so the server
            // gets the stopped position.
            NavPlanExecutor.Cancel();
            leader.CancelFollow();
            leader.StopMove();
        }
        else _syncPending = true;
        try
        {
            var state = await network.SendRequestAsync<MapFlightRequestDto, MapFlightStateDto>(
                "map_flight_request",
                new MapFlightRequestDto
                {
                    Flying = flying,
                    MapId = mapId,
                    X = (int)leader.GlobalPosition.X,
                    Y = (int)leader.GlobalPosition.Y,
                });
            if (state == null) return;
            if (!userInitiated)
            {
                var current = SceneManager.Instance;
                // Example: a sync sent with seq 3 is ignored if Reset or another request moved
                // _syncSeq to 4, or if the map changed while waiting.
                if (syncSeq != _syncSeq || current == null || current.CurrentSceneId != mapId)
                {
                    GameLog.D($"[Flight.Client] 忽略过期切图同步 reqMap={mapId} curMap={current?.CurrentSceneId} seq={syncSeq}/{_syncSeq}");
                    return;
                }
            }
            if (!state.Success)
            {
                // Rejected toggles and rejected take-off syncs are toasted; a rejected landing
                // sync is only logged.
                if (userInitiated || flying) ToastManager.Instance?.ShowToast("飞行", state.Reason);
                else GameLog.W($"[Flight.Client] 切图落地同步被拒 reqMap={mapId} reason={state.Reason}");
                return;
            }
            Apply(state);
        }
        catch (Exception ex)
        {
            GameLog.E("[Flight.Client] " + ex);
        }
        finally
        {
            if (userInitiated) _pending = false;
            else if (syncSeq == _syncSeq) _syncPending = false;
        }
    }

    // 服务端权威状态
    private void Apply(MapFlightStateDto state)
    {
        var scene = SceneManager.Instance;
        var changed = _flying != state.Flying;
        _flying = state.Flying;
        var switching = scene != null && scene.IsSwitching;
        // Visuals change only for a state about the current, ready map; otherwise only _flying is
        // updated.
        if (scene != null && scene.IsMapReady && state.MapId == scene.CurrentSceneId)
        {
            if (switching)
            {
                _transitionLeft = 0f;
                if (state.Flying) scene.SetFlightLayer(true);
            }
            else if (changed)
            {
                // A landing slides from the leader's current position to the server pose
                // (WorldPose if present, else X/Y) over Duration.
                _transitionLeft = OfficialFlightVisuals.Duration;
                if (state.Flying) scene.SetFlightLayer(true);
                else
                {
                    _landingFrom = PartyLeader.Instance.GlobalPosition;
                    _landingTo = state.WorldPose != null ? new Vector2((float)state.WorldPose.X, (float)state.WorldPose.Y) : new Vector2(state.X, state.Y);
                }
            }
            // Snaps during a map switch or when nothing changed and no transition runs; a real
            // change animates.
            ShowFlight(state.Flying, switching || (!changed && _transitionLeft <= 0f));
        }
        // A reason is shown even when the state applied successfully.
        if (!string.IsNullOrEmpty(state.Reason)) ToastManager.Instance?.ShowToast("飞行", state.Reason);
        GameLog.D($"[Flight.Client] flying={state.Flying} map={state.MapId} target=({state.X},{state.Y}) transition={_transitionLeft} switching={switching}");
    }

    private void ShowFlight(bool flying, bool immediate)
    {
        var party = PartyManager.Instance;
        if (party != null)
            for (var i = 0; i < party.EntityCount; i++) party.GetEntity(i).SetFlying(flying, immediate);
        FollowCamera.Instance?.SetFlightView(flying, immediate);
        // Clouds are created lazily; if the game root is missing, creation is retried on the next
        // call.
        if (_clouds == null)
        {
            var root = SceneManager.GetGameRoot();
            if (root != null)
            {
                _clouds = new FlightCloudView();
                root.AddChild(_clouds);
            }
        }
        _clouds?.SetFlying(flying);
    }

    // 切图完成：按导航层 0(无浮空) 或非 0(有浮空) 与服务端同步飞行状态
    private void SceneChanged(int mapId)
    {
        SceneReady();
    }

    private async void SceneReady()
    {
        var scene = SceneManager.Instance;
        if (scene == null) return;
        _transitionLeft = 0f;
        // Nav layer 0 means the map has no floating layer.
        var floatOk = scene.CurrentNavLayer != 0;
        if (!floatOk && _flying)
        {
            // Lands locally and instantly before telling the server.
            _flying = false;
            ShowFlight(false, true);
            GameLog.D($"[Flight.Client] 切图同步落地 scene={scene.CurrentSceneId} navLayer={scene.CurrentNavLayer} switching={scene.IsSwitching}");
            await Request(false, false);
            return;
        }
        // On a map with a floating layer this requests flying=true even when currently grounded.
        if (_flying || floatOk)
        {
            if (_flying) ShowFlight(true, true);
            await Request(floatOk, false);
        }
        // Shows the result after Apply has possibly changed _flying.
        ShowFlight(_flying, true);
    }

    public override void _Process(double delta)
    {
        var scene = SceneManager.Instance;
        if (scene != null && scene != _scene)
        {
            if (GodotObject.IsInstanceValid(_scene))
            {
                _scene.MapReady -= SceneReady;
                _scene.SceneChanged -= SceneChanged;
            }
            _scene = scene;
            _scene.MapReady += SceneReady;
            _scene.SceneChanged += SceneChanged;
            // MapReady already fired on this manager, so run the sync now.
            if (scene.IsMapReady) SceneReady();
        }
        // 只要过渡时间还在走就更新
        if (_transitionLeft > 0f && scene != null)
        {
            _transitionLeft = Mathf.Max(0f, _transitionLeft - (float)delta);
            // Progress is 1 − left/Duration; with a 1 s duration and 0.25 s left, the leader is
            // placed 75% of the way, and the last call passes true.
            if (!_flying) scene.PlaceFlightLanding(_landingFrom.Lerp(_landingTo, 1f - _transitionLeft / OfficialFlightVisuals.Duration), _transitionLeft == 0f);
        }
        if (_flying)
        {
            var party = PartyManager.Instance;
            if (party != null)
                for (var i = 0; i < party.EntityCount; i++) party.GetEntity(i).SetFlying(true, false);
        }
    }

    public void Reset()
    {
        if (_flying || _transitionLeft > 0f) ShowFlight(false, true);
        _flying = false;
        _pending = false;
        _syncPending = false;
        // Invalidates any outstanding sync reply.
        _syncSeq++;
        _transitionLeft = 0f;
        _clouds = null;
    }
}
