/*
 * Connects the map page to a child platform controller. Configure creates and wires that
 * controller. BindScene clears it and resets local state for a new map id. ApplyState accepts
 * server platform states for that map and updates the controller, the pathfinding cells and the
 * local rider. While active and not paused, _Process moves the leader along the rider's
 * interpolated path and regularly reports the leader position, passing each response to the report
 * callback. Configure must run before BindScene or ApplyState, since both use the controller, the
 * leader and the parser.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>升降平台渲染、碰撞与本地占位的单向连接；不执行业务规则。</summary>
public partial class OfficialMapPlatformSession : Node
{
    private PartyLeader _leader;
    private MapParser _parser;
    private OfficialMapPlatformController _controller;
    private Action<MapMoveReportResponseDto> _report;
    private int _mapId;
    /// <summary>
    /// True while a move report awaits its response; _Process skips polling then, so reports never
    /// overlap.
    /// </summary>
    private bool _inFlight;
    private double _poll;
    /// <summary>
    /// Holds the local player's rider entry only when the server marks it movement-locked; null
    /// lets the leader move normally.
    /// </summary>
    private MapPlatformRiderDto _rider;

    public bool Active { get; private set; }

    /// <summary>暂停期间不插值骑乘位置，也不上报移动。</summary>
    public bool Paused { get; set; }

    /// <summary>初始化真实 Godot 场景子树，并把合法移动请求交给地图页统一发送。</summary>
    public void Configure(PartyLeader leader, MapParser parser, MapMask mask, Node2D sorted, Action<MapMoveReportResponseDto> report)
    {
        _leader = leader; _parser = parser; _report = report;
        AddChild(_controller = new() { Name = "OfficialMapPlatformController" });
        _controller.Configure(sorted, parser, mask);
    }

    /// <summary>绑定新地图并重置本地平台会话。</summary>
    public void BindScene(int mapId)
    {
        // With Active false, _Process does nothing until the first ApplyState for this map
        // arrives.
        _controller.ClearMap(); _mapId = mapId; Active = false; _rider = null; _poll = 0;
        _leader.PlatformMovementLocked = false; PartyManager.Instance?.ApplyPlatformOffset(Vector2.Zero, 0);
    }

    /// <summary>接受服务器权威状态；骑乘者锁输入后直接跟随，终止则释放。</summary>
    public void ApplyState(MapPlatformStateDto state)
    {
        // Drops states for any other map id, such as one arriving after BindScene switched maps.
        if (state == null || state.MapId != _mapId) return;
        bool wasActive = Active; Active = true;
        _controller.ApplyState(state); ApplyCells(state);
        var rider = state.Riders.FirstOrDefault(r => r.AccountId == ClientStore.Instance?.AccountId);
        _rider = rider != null && rider.MovementLocked ? rider : null;
        _leader.PlatformMovementLocked = _rider != null;
        if (_rider != null) { _leader.CancelFollow(); _leader.StopMove(); }
        _received = Time.GetTicksMsec(); _duration = state.RemainingMs;
        // Any matching rider supplies the sort layer, even one that is not movement-locked.
        int layer = rider?.Render.SourceOrderLayer ?? state.View?.SourceOrderLayer ?? 0;
        PartyManager.Instance?.ApplyPlatformOffset(Vector2.Zero, OfficialMapPlatformController.SourceSortBand(layer));
        RemotePlayerManager.Instance?.ApplyPlatformState(state);
        if (!wasActive) GameLog.D($"[OfficialPlatform·Client] connected map={_mapId} parts={state.Parts.Count} phase={state.Phase}");
    }

    /// <summary>把服务器终态区域写入当前地图寻路数据；最终占位由地图解析结果承载。</summary>
    private void ApplyCells(MapPlatformStateDto state)
    {
        // Rows count 20-pixel cells and server y is flipped: with MapSize.Y 400, height is 20 and
        // server row 0 becomes grid row 19. Rect corners may come in either order, so min/max
        // walks the full inclusive rectangle, and points outside GridRegion are skipped.
        var grid = _parser.AstarGrid; if (grid == null) return; int height = (int)_parser.MapSize.Y / 20;
        foreach (var patch in state.CellPatches)
            for (int x = Math.Min(patch.Rect[0], patch.Rect[2]); x <= Math.Max(patch.Rect[0], patch.Rect[2]); x++)
                for (int y = Math.Min(patch.Rect[1], patch.Rect[3]); y <= Math.Max(patch.Rect[1], patch.Rect[3]); y++)
                {
                    var pos = new Vector2I(x, height - y - 1);
                    if (_parser.GridRegion.HasPoint(pos)) grid.SetPointSolid(pos, patch.Blocked);
                }
    }

    private ulong _received; private double _duration;

    /// <summary>本地只插值角色视觉位置，权威对象始终以服务器时间线为准。</summary>
    public override void _Process(double delta)
    {
        if (!Active || Paused) return;
        if (_rider != null)
        {
            // t is the elapsed fraction of the window from ApplyState. For example, 150 ms into a
            // 300 ms window gives 0.5, halfway to the target. A zero or negative duration snaps to
            // the target.
            float t = _duration <= 0 ? 1f : Mathf.Clamp((float)((Time.GetTicksMsec() - _received) / _duration), 0f, 1f);
            var from = new Vector2(_rider.WorldX, _rider.WorldY); var to = new Vector2(_rider.TargetWorldX, _rider.TargetWorldY);
            // offset is how far the leader moved this frame, passed on to the party manager.
            Vector2 current = from.Lerp(to, t), offset = current - _leader.GlobalPosition;
            _leader.GlobalPosition = current;
            PartyManager.Instance?.ApplyPlatformOffset(offset, OfficialMapPlatformController.SourceSortBand(_rider.Render.SourceOrderLayer));
        }
        // Sends at most one report per 0.1 seconds of accumulated time; the task is not awaited,
        // and PollAsync catches its own errors.
        _poll += delta; if (_poll < .1 || _inFlight) return; _poll = 0; PollAsync();
    }

    private async Task PollAsync()
    {
        var network = NetworkAutoload.Instance; if (network == null || !network.IsOpen) return;
        // Captures mapId so that a response arriving after a map change is not passed to the
        // report callback.
        _inFlight = true; int mapId = _mapId;
        try
        {
            var p = _leader.GlobalPosition;
            var response = await network.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                "map_move_report_request", new() { MapId = mapId, X = (int)p.X, Y = (int)p.Y });
            if (mapId == _mapId) _report(response);
        }
        catch (Exception ex) { GameLog.E($"[OfficialPlatform·Client] map={mapId} {ex.Message}"); }
        finally { _inFlight = false; }
    }
}
