/*
 * Runs a stealth escape on the world map itself rather than in a separate arena view. Begin reads
 * the stealth schema and places the arena's origin so that the player's start point sits under the
 * party leader. It then hangs a ground overlay on the scene's ShadowLayer and adds a HUD strip. On
 * each frame, _Process calls Step, which turns the leader's world position back into arena units,
 * tests covers and guard vision cones, moves the alert value, and reports "escaped" or "spotted"
 * through the outcome callback, then pauses. ResumeAfterRejection unpauses. Escape or a scene
 * change only calls the cancel callback, and Cleanup, which also runs from _ExitTree, detaches
 * everything.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 场景内潜行脱身：战区铺在队长脚下的大地图上（1 战区单位 = 1 地图格 = 20 像素，玩家起点落在队长当前位置），
/// 玩家用正常走路移动；巡卫往返巡逻、视野锥、掩体与出口光圈画在阴影层上，判定规则与弹窗战区相同。
/// 抵达出口报 escaped，警觉满或超时报 spotted，Esc 放弃；结果交给 ContentStealthEscapePanel 提交服务端。
/// </summary>
public sealed partial class ContentWorldStealthDirector : Node
{
    private sealed partial class StealthGroundOverlay : Node2D
    {
        /// <summary>
        /// The overlay keeps no state of its own; every draw call reads the director's current
        /// schema and guard snapshot.
        /// </summary>
        private readonly ContentWorldStealthDirector _owner;

        public StealthGroundOverlay(ContentWorldStealthDirector owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Runs after Step calls QueueRedraw, so the ground picture is rebuilt once per simulated
        /// frame.
        /// </summary>
        public override void _Draw() => _owner.DrawGround(this);
    }

    /// <summary>
    /// The pixel size of one arena unit; ToWorld multiplies by it and Step divides by it, so the
    /// two conversions stay inverse.
    /// </summary>
    private const float UnitPx = 20f;

    /// <summary>
    /// Replaced in Begin; until then it is an empty schema.
    /// </summary>
    private ContentStealthEscapeDataDto _schema = new();
    /// <summary>
    /// Receives the action ("escaped" or "spotted"), the arena x and y, the alert as an int and the
    /// elapsed milliseconds.
    /// </summary>
    private Action<string, double, double, int, int> _onOutcome;
    private Action _onCancel;
    /// <summary>
    /// The world position of arena point (0,0).
    /// </summary>
    private Vector2 _originWorld;
    /// <summary>
    /// Arena size in units; Begin raises each side to at least 10.
    /// </summary>
    private double _arenaW = 100, _arenaH = 60;
    private double _playerX, _playerY;
    private double _elapsedSec;
    private double _alert;
    /// <summary>
    /// Defaults only; Begin overwrites each from the schema, with lower bounds of 5 seconds, 10
    /// alert and 10 per second.
    /// </summary>
    private int _timeLimitSec = 35, _maxAlert = 100, _alertRatePerSec = 60;
    private bool _inCover, _inVision;
    /// <summary>
    /// _paused stops stepping after an outcome is reported until ResumeAfterRejection clears it;
    /// _cleanedUp makes Cleanup run once and blocks any later resume or input.
    /// </summary>
    private bool _paused, _cleanedUp;
    private string _hint = string.Empty;
    /// <summary>
    /// Per-guard position, heading and sight for the current frame, written by Step and read by
    /// DrawGround, one slot per schema guard.
    /// </summary>
    private (double X, double Y, double Heading, bool Seeing)[] _guards = Array.Empty<(double, double, double, bool)>();

    private StealthGroundOverlay _overlay;
    private CanvasLayer _hudLayer;
    private OfficialRichText _statusLabel;

    /// <summary>当前可在大地图上潜行（非战斗、非切场，场景、队长与地面层就绪）。</summary>
    public static bool CanActivateWorldStealth()
    {
        // Each condition must hold: a SceneManager exists, there is no battle or scene switch, a
        // positive scene id is loaded, a leader exists and the game root has a ShadowLayer node.
        var sm = SceneManager.Instance;
        return sm != null
            && !sm.IsInBattle
            && !sm.IsSwitching
            && sm.CurrentSceneId > 0
            && PartyLeader.Instance != null
            && SceneManager.GetGameRoot()?.GetNodeOrNull<Node2D>("ShadowLayer") != null;
    }

    /// <summary>开始潜行；onOutcome(action, 战区x, 战区y, 警觉, 耗时毫秒)，onCancel 为玩家放弃。</summary>
    public void Begin(ContentPanelShowDto panel, Action<string, double, double, int, int> onOutcome, Action onCancel)
    {
        // A null panel or a missing StealthEscape falls back to a default DTO, so the code below
        // can read the schema without null checks.
        _schema = panel?.StealthEscape ?? new ContentStealthEscapeDataDto();
        _onOutcome = onOutcome;
        _onCancel = onCancel;
        // Lower bounds keep the arena and limits usable; for example, a width of 4 becomes 10 and
        // a time limit of 2 becomes 5.
        _arenaW = Math.Max(10, _schema.ArenaWidth);
        _arenaH = Math.Max(10, _schema.ArenaHeight);
        _timeLimitSec = Math.Max(5, _schema.TimeLimitSec);
        _maxAlert = Math.Max(10, _schema.MaxAlert);
        _alertRatePerSec = Math.Max(10, _schema.AlertRatePerSec);
        _playerX = _schema.PlayerStartX;
        _playerY = _schema.PlayerStartY;
        // Starts zeroed; the first Step fills each slot before anything reads it for sight.
        _guards = new (double, double, double, bool)[_schema.Guards.Count];

        var leader = PartyLeader.Instance;
        // Shifts the origin back by the start point in pixels; with the leader at (500,300) and a
        // start of (3,2), the origin is (440,260) and ToWorld(3,2) returns the leader's position.
        _originWorld = (leader?.GlobalPosition ?? Vector2.Zero) - new Vector2((float)_playerX, (float)_playerY) * UnitPx;

        var shadowLayer = SceneManager.GetGameRoot()?.GetNodeOrNull<Node2D>("ShadowLayer");
        _overlay = new StealthGroundOverlay(this) { Name = "WorldStealthGround" };
        // When no ShadowLayer exists the overlay is created but never enters the tree;
        // CanActivateWorldStealth checks for this case beforehand.
        shadowLayer?.AddChild(_overlay);

        // A separate CanvasLayer keeps the status strip in screen space while the world scrolls
        // under it.
        _hudLayer = new CanvasLayer { Name = "WorldStealthHudLayer", Layer = 88 };
        AddChild(_hudLayer);
        // Centres the 560-pixel strip horizontally; at a width of 1280 its left edge is
        // (1280-560)/2 = 360.
        var gw = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1280;
        const float barW = 560f, barH = 44f;
        var bar = OfficialModalHelper.CreateSolidContainer(_hudLayer, "StealthTopStrip",
            Mathf.Round((gw - barW) * 0.5f), 10f, barW, barH, OfficialSolidContainerStyle.DarkDialog, false);
        _statusLabel = OfficialModalHelper.CreateRichLabel(bar, "StealthStatus", 12, 8, barW - 24, 28,
            "", 16, 1, true, 0xFFD966, 1);
        // Paired with the unsubscribe in Cleanup; without it, the handler would keep this node
        // alive and cancel on later scene changes.
        if (SceneManager.Instance != null)
            SceneManager.Instance.SceneChanged += OnSceneChanged;
        GameLog.I($"[WorldStealth] begin arena={_arenaW}x{_arenaH} guards={_schema.Guards.Count} covers={_schema.Covers.Count} origin={_originWorld}");
        RefreshHud();
    }

    /// <summary>服务端驳回结果（未到出口 / 不可撤出 / 无回执）后继续潜行，并显示提示。</summary>
    public void ResumeAfterRejection(string hint)
    {
        if (_cleanedUp) return;
        _hint = hint ?? string.Empty;
        // Elapsed time and alert keep their values, so stepping resumes from the state it had when
        // the outcome was reported.
        _paused = false;
        RefreshHud();
    }

    public override void _Process(double delta)
    {
        // A null _onOutcome means Begin has not run yet.
        if (_cleanedUp || _paused || _onOutcome == null) return;
        var sm = SceneManager.Instance;
        // 战斗或切场期间暂停推进
        if (sm == null || sm.IsInBattle || sm.IsSwitching) return;
        // A negative delta is clamped to zero so time and alert never run backwards.
        Step(Math.Max(0, delta));
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_cleanedUp || _paused) return;
        // Only a fresh press of Escape counts; held-key echoes are ignored.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            // Marks the event as handled before cancelling so no other node also reacts to this
            // Escape.
            GetViewport()?.SetInputAsHandled();
            Cancel();
        }
    }

    /// <summary>
    /// Ensures that freeing this node always unsubscribes from SceneChanged and frees the overlay.
    /// </summary>
    public override void _ExitTree() => Cleanup();

    /// <summary>
    /// Any scene change asks to cancel; the scene id itself is not used.
    /// </summary>
    private void OnSceneChanged(int _) => Cancel();

    /// <summary>请求放弃；是否准许由面板按关闭策略与服务端回执决定。</summary>
    private void Cancel() => _onCancel?.Invoke();

    /// <summary>
    /// One simulation tick, in this order: player position, cover, guards and sight, alert, redraw
    /// and HUD, then the outcome test.
    /// </summary>
    private void Step(double delta)
    {
        _elapsedSec += delta;
        var leader = PartyLeader.Instance;
        if (leader != null)
        {
            // The inverse of ToWorld; the clamp keeps reported coordinates on the arena even if
            // the leader walks beyond its border.
            var arena = (leader.GlobalPosition - _originWorld) / UnitPx;
            _playerX = Math.Clamp(arena.X, 0, _arenaW);
            _playerY = Math.Clamp(arena.Y, 0, _arenaH);
        }

        _inCover = false;
        // Circles are inclusive; the first cover that contains the player ends the search.
        foreach (var c in _schema.Covers)
        {
            double dx = _playerX - c.X, dy = _playerY - c.Y;
            if (dx * dx + dy * dy <= c.Radius * c.Radius) { _inCover = true; break; }
        }

        // 巡卫往返巡逻与视野锥判定（同弹窗战区）
        _inVision = false;
        double elapsedMs = _elapsedSec * 1000;
        for (int i = 0; i < _schema.Guards.Count; i++)
        {
            var g = _schema.Guards[i];
            // The patrol period is at least 800 ms; phase = ((elapsed + period * InitialPhase) mod
            // period) / period, which lies in [0,1). With a period of 2000, InitialPhase 0.25 and
            // 1000 ms elapsed, the phase is 1500/2000 = 0.75.
            double period = Math.Max(800, g.PatrolPeriodMs);
            double phase = ((elapsedMs + period * g.InitialPhase) % period) / period;
            // The first half of the period walks start to end and the second half walks back; for
            // phase 0.75, tph = (1 - 0.75) * 2 = 0.5, the midpoint on the way back.
            bool forward = phase < 0.5;
            double tph = forward ? phase * 2.0 : (1.0 - phase) * 2.0;
            double gx = g.StartX + (g.EndX - g.StartX) * tph, gy = g.StartY + (g.EndY - g.StartY) * tph;
            double dxf = g.EndX - g.StartX, dyf = g.EndY - g.StartY;
            // A path longer than 0.2 units (squared length 0.04) faces along the path, reversed on
            // the return leg; a guard that stands still instead sways about ±0.45 rad, with the
            // index offsetting each guard's swing.
            double heading = dxf * dxf + dyf * dyf > 0.04
                ? Math.Atan2(forward ? dyf : -dyf, forward ? dxf : -dxf)
                : Math.Sin(_elapsedSec * 1.4 + i) * 0.45;
            bool seeing = false;
            // While the player is in cover, no guard can see them.
            if (!_inCover)
            {
                double dxp = _playerX - gx, dyp = _playerY - gy;
                if (Math.Sqrt(dxp * dxp + dyp * dyp) <= g.VisionRange)
                {
                    // IEEERemainder folds the angle difference into [-π, π]; for a heading of 3.0
                    // and a bearing of -3.0, the raw difference of -6.0 becomes about 0.28, so a
                    // player just across ±π is still seen.
                    double diff = Math.IEEERemainder(Math.Atan2(dyp, dxp) - heading, Math.PI * 2);
                    seeing = Math.Abs(diff) <= Mathf.DegToRad((float)g.VisionHalfAngleDeg);
                }
            }
            // The player is in vision if any guard sees them.
            _inVision |= seeing;
            _guards[i] = (gx, gy, heading, seeing);
        }

        // Seen, alert rises by the rate per second up to the maximum (at 60/s, half a second adds
        // 30); unseen, it decays by 30/s in cover or 16/s otherwise, never below 0.
        _alert = _inVision
            ? Math.Min(_maxAlert, _alert + _alertRatePerSec * delta)
            : Math.Max(0, _alert - (_inCover ? 30.0 : 16.0) * delta);
        _overlay?.QueueRedraw();
        RefreshHud();

        // Without a schema exit, a default circle at (88,12) with radius 8 is used, the same one
        // DrawGround draws.
        var exit = _schema.Exit ?? new ContentStealthPointDto { X = 88, Y = 12, Radius = 8 };
        double dxe = _playerX - exit.X, dye = _playerY - exit.Y;
        int ms = (int)Math.Round(_elapsedSec * 1000);
        // The exit is tested first, so reaching it on the same frame that alert fills or time runs
        // out still counts as an escape.
        if (dxe * dxe + dye * dye <= exit.Radius * exit.Radius)
        {
            // Pausing before the callback stops the outcome from firing again on every frame while
            // the owner handles it.
            _paused = true;
            _onOutcome("escaped", _playerX, _playerY, (int)Math.Round(_alert), ms);
        }
        else if (_alert >= _maxAlert || _elapsedSec >= _timeLimitSec)
        {
            _paused = true;
            // A spotted result always reports at least the maximum alert, even when it comes from
            // the timeout with little alert.
            _onOutcome("spotted", _playerX, _playerY, Math.Max(_maxAlert, (int)Math.Round(_alert)), ms);
        }
    }

    private void RefreshHud()
    {
        if (_statusLabel == null || !IsInstanceValid(_statusLabel)) return;
        // Rounds up, so 0.2 s left shows as 1 s and the display reaches 0 only at the limit.
        int remain = (int)Math.Ceiling(Math.Max(0, _timeLimitSec - _elapsedSec));
        // The state word carries OfficialRichText colour tokens, chosen with sight first, then
        // cover, then neither.
        string state = _inVision ? "#R被发现" : _inCover ? "#G隐蔽中" : "#W潜行中";
        string text = $"剩余 {remain}s  ·  警觉 {(int)Math.Round(_alert)}/{_maxAlert}  ·  {state}#W";
        // Any rejection hint from ResumeAfterRejection stays appended until it is replaced.
        _statusLabel.SetContent(string.IsNullOrEmpty(_hint) ? text : text + "  " + _hint);
    }

    private Vector2 ToWorld(double x, double y) => _originWorld + new Vector2((float)x, (float)y) * UnitPx;

    /// <summary>画战区边框、掩体、出口与巡卫视野锥（本地坐标即世界坐标）。</summary>
    private void DrawGround(Node2D canvas)
    {
        var border = OfficialKitAssets.Rgb(0xFFD966, 90);
        var tl = ToWorld(0, 0);
        // The arena border is a 2-pixel unfilled rectangle from the origin, with size arena ×
        // UnitPx.
        canvas.DrawRect(new Rect2(tl, new Vector2((float)_arenaW, (float)_arenaH) * UnitPx), border, false, 2f);
        foreach (var c in _schema.Covers)
            canvas.DrawCircle(ToWorld(c.X, c.Y), (float)c.Radius * UnitPx, OfficialKitAssets.Rgb(0x4DA6FF, 60));
        var exit = _schema.Exit ?? new ContentStealthPointDto { X = 88, Y = 12, Radius = 8 };
        canvas.DrawCircle(ToWorld(exit.X, exit.Y), (float)exit.Radius * UnitPx, OfficialKitAssets.Rgb(0x6DF33A, 80));
        // Bounded by both lengths, so a guard is drawn only when a snapshot slot and its schema
        // entry both exist.
        for (int i = 0; i < _guards.Length && i < _schema.Guards.Count; i++)
        {
            var (gx, gy, heading, seeing) = _guards[i];
            var g = _schema.Guards[i];
            var at = ToWorld(gx, gy);
            float range = (float)g.VisionRange * UnitPx;
            float half = Mathf.DegToRad((float)g.VisionHalfAngleDeg);
            // A fan of 10 points: the guard position, then 9 points on the arc from heading - half
            // to heading + half in 8 equal steps.
            var pts = new Vector2[10];
            pts[0] = at;
            for (int k = 0; k < 9; k++)
            {
                float a = (float)heading - half + half * 2f * k / 8f;
                pts[k + 1] = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * range;
            }
            canvas.DrawColoredPolygon(pts, OfficialKitAssets.Rgb(seeing ? 0xFF4D4D : 0xFFD966, seeing ? 110 : 60));
            canvas.DrawCircle(at, 8f, OfficialKitAssets.Rgb(0xF81D1D, 220));
        }
    }

    public void Cleanup()
    {
        // Runs only once, whether it is reached from _ExitTree or from an outside call.
        if (_cleanedUp) return;
        _cleanedUp = true;
        if (SceneManager.Instance != null)
            SceneManager.Instance.SceneChanged -= OnSceneChanged;
        // The validity checks cover nodes that are already freed, such as the HUD layer being
        // freed together with this node.
        if (_overlay != null && IsInstanceValid(_overlay)) _overlay.QueueFree();
        _overlay = null;
        if (_hudLayer != null && IsInstanceValid(_hudLayer)) _hudLayer.QueueFree();
        _hudLayer = null;
        _statusLabel = null;
    }
}
