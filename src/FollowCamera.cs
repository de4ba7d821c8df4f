/*
 * A Camera2D that centers on a target node each frame and clamps the center so the view stays
 * inside the map rectangle. Scripted overrides sit on top of that: timed pans or holds at a world
 * point, following another actor at a capped speed, timed changes to a zoom factor, and a shake
 * offset that decays. Zoom is the product of a ground zoom taken from a percent setting, the
 * scripted zoom factor and a flight-view scale that blends in over time, and flight view also
 * lifts the center upward. Each frame StepCamera advances the flight blend, recomputes the
 * half-pixel offset, steps the scripted camera unless an outside caller does it, and follows the
 * target only when no override owns the position. A battle freeze snapshots position, zoom, flight
 * state and target, stops all stepping, and restores the snapshot on unfreeze; zoom and flight
 * changes made during the freeze are written into the snapshot.
 */
using System;
using Godot;

/// <summary>
/// 相机控制器 —— 简单跟随玩家角色（与 CS PartyLeader 跟随一致）
/// </summary>
public partial class FollowCamera : Camera2D
{
    /// <summary>
    /// Bounds for the zoom percent. ApplyZoomPercent clamps into this range, so ground zoom stays
    /// between 0.8 and 1.5.
    /// </summary>
    public const int ZOOM_PCT_MIN = 80;
    public const int ZOOM_PCT_MAX = 150;

    /// <summary>
    /// Effective zoom scalar. It is rewritten whenever ground zoom, the scripted factor or the
    /// flight blend changes, and ClampToMap divides by it, so it must stay positive.
    /// </summary>
    [Export] public float Zoom2D = 1.0f;
    [Export] public float FollowLerp = 24f;
    [Export] public float CenterLerp = 36f;

    private Node2D _target;
    /// <summary>
    /// Vector2.Zero means the map size is unknown, and ClampToMap then returns centers unchanged.
    /// </summary>
    private Vector2 _mapSize = Vector2.Zero; // 地图大小
    /// <summary>
    /// Last center before shake, already clamped. Zero also serves as "not set yet", so several
    /// methods fall back to GlobalPosition when it is zero.
    /// </summary>
    private Vector2 _smoothPos = Vector2.Zero;
    /// <summary>
    /// Set by the first snap or follow step. StepCamera uses it to log the first follow position
    /// only once.
    /// </summary>
    private bool _ready;

    // ---- 官方剧情演出（IronPython HMagicAssets...FollowQ / ScaleTo）----
    public const float OfficialFollowNpcMaxSpeedPxPerSec = 300f;
    /// <summary>
    /// Pan active means interpolation is in progress. Holding means the camera stays pinned to
    /// _theaterWorldPos. Either flag stops normal target following.
    /// </summary>
    private bool _theaterPanActive;
    private bool _theaterPanHolding;
    private Vector2 _theaterPanStart;
    private Vector2 _theaterPanTarget;
    /// <summary>
    /// Scripted center before clamping and shake. Pan, follow and hold steps copy it into
    /// _smoothPos.
    /// </summary>
    private Vector2 _theaterWorldPos;
    private double _theaterPanElapsed;
    private double _theaterPanDuration;
    private Node2D _theaterFollowActor;
    /// <summary>
    /// A negative value means follow with no time limit. A non-negative value counts down in
    /// StepTheaterCamera until the follow expires.
    /// </summary>
    private double _theaterFollowRemainSec = -1;
    private float _theaterFollowMaxSpeedPxPerSec;
    private bool _theaterScaleActive;
    /// <summary>
    /// Multiplied into the zoom. Any value other than 1 counts as an override and is reapplied
    /// every step.
    /// </summary>
    private float _theaterZoomFactor = 1f;
    private float _theaterScaleStart = 1f;
    private float _theaterScaleTarget = 1f;
    private double _theaterScaleElapsed;
    private double _theaterScaleDuration;
    // 剧情震屏覆盖（官方 HMagicSetShake / CameraShake；精灵 5099 27/28 常驻）
    private bool _theaterShakeActive;
    private float _theaterShakeAmpPx;
    private double _theaterShakeRemainSec;
    private double _theaterShakeTotalSec;
    /// <summary>
    /// Elapsed shake time. It feeds the sine and cosine that make the offset oscillate.
    /// </summary>
    private double _theaterShakePhaseSec;
    /// <summary>
    /// Added to the center before rounding in every position write, so the shake rides on top of
    /// pans, follows and holds.
    /// </summary>
    private Vector2 _theaterShakeOffset = Vector2.Zero;

    /// <summary>
    /// Set in _Ready. _ExitTree clears it only if it still points at this camera, so a newer camera
    /// is not unset by an older one leaving the tree.
    /// </summary>
    public static FollowCamera Instance { get; private set; }

    /// <summary>当前相机视野在世界坐标下的矩形。</summary>
    public Rect2 WorldViewRect =>
        new Rect2(
            GlobalPosition - GetViewportRect().Size / Zoom / 2f,
            GetViewportRect().Size / Zoom);

    public bool IsBattleFrozen => _battleFrozen;

    /// <summary>
    /// Physics processing is turned off here, so StepCamera normally runs once per frame through
    /// _Process.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        Enabled = true;
        ProcessPriority = 0;
        SetPhysicsProcess(false);
        ApplyZoomPercent(DORSAREN.Network.ClientConfig.GetCameraZoomPercent());
        PositionSmoothingEnabled = false;
        UpdateParityOffset();
    }

    /// <summary>
    /// 按 viewport 宽高的奇偶调整 Camera2D.Offset：奇数方向补 0.5 像素，偶数方向不补。
    /// </summary>
    public void UpdateParityOffset()
    {
        // Falls back to the logical game size when the node is outside the tree or the viewport
        // reports a non-positive size.
        var vp = IsInsideTree() ? GetViewportRect().Size : new Vector2(UIManager.GAME_W, UIManager.GAME_H);
        int vpW = Mathf.RoundToInt(vp.X);
        int vpH = Mathf.RoundToInt(vp.Y);
        if (vpW <= 0) vpW = UIManager.GAME_W;
        if (vpH <= 0) vpH = UIManager.GAME_H;

        // For a 641x360 viewport the Offset is (0.5, 0). The odd width gets the half-pixel shift,
        // so the center lands on a pixel boundary.
        Offset = new Vector2(
            ((vpW & 1) != 0) ? 0.5f : 0f,
            ((vpH & 1) != 0) ? 0.5f : 0f);
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Example: pct 200 clamps to 150, so ground zoom is 1.5. With a scripted factor of 1 and a
    /// flight blend of 0, Zoom2D is 1.5. While frozen, only the snapshot changes, so unfreezing
    /// applies the new zoom and the live Zoom stays as it is for the battle.
    /// </summary>
    public void ApplyZoomPercent(int pct)
    {
        pct = Mathf.Clamp(pct, ZOOM_PCT_MIN, ZOOM_PCT_MAX);
        _groundZoom = pct / 100f;
        if (_battleFrozen)
        {
            if (_hasBattleSnapshot)
            {
                _battleSnapGroundZoom = _groundZoom;
                // Uses the snapshot's flight blend, not the live one, so the restored zoom matches
                // the flight state that will be restored with it.
                _battleSnapZoom2D = _groundZoom * _theaterZoomFactor * Mathf.Lerp(1f, OfficialFlightVisuals.ViewScale, _battleSnapFlightBlend);
                _battleSnapZoom = new Vector2(_battleSnapZoom2D, _battleSnapZoom2D);
            }
            return;
        }
        Zoom2D = _groundZoom * _theaterZoomFactor * Mathf.Lerp(1f, OfficialFlightVisuals.ViewScale, _flightViewBlend);
        Zoom = new Vector2(Zoom2D, Zoom2D);
        GameLog.D($"[FollowCamera] ApplyZoomPercent pct={pct} → zoom={Zoom2D}");
    }

    /// <summary>官方战斗镜头不继承大世界拉近缩放或剧情镜头。</summary>
    public void SetBattleFreeze(bool frozen)
    {
        // The snapshot is taken only on the first freeze. Freezing again before unfreezing keeps
        // the earliest state.
        if (frozen)
        {
            if (!_battleFrozen)
            {
                _battleSnapPos = GlobalPosition;
                _battleSnapSmoothPos = _smoothPos;
                _battleSnapZoom = Zoom;
                _battleSnapZoom2D = Zoom2D;
                _battleSnapGroundZoom = _groundZoom;
                _battleSnapFlightBlend = _flightViewBlend;
                _battleSnapFlightView = _flightView;
                _battleSnapTarget = _target;
                _hasBattleSnapshot = true;
            }
            _battleFrozen = true;
            return;
        }

        // Unfreezing without a snapshot only clears the flag and leaves camera state as it is.
        _battleFrozen = false;
        if (!_hasBattleSnapshot)
            return;

        _hasBattleSnapshot = false;
        _flightView = _battleSnapFlightView;
        _flightViewBlend = _battleSnapFlightBlend;
        _groundZoom = _battleSnapGroundZoom;
        Zoom2D = _battleSnapZoom2D;
        Zoom = _battleSnapZoom;
        // The saved target is restored only if that node is still valid. Otherwise whatever
        // _target holds now is kept.
        if (_battleSnapTarget != null && GodotObject.IsInstanceValid(_battleSnapTarget))
            _target = _battleSnapTarget;
        _battleSnapTarget = null;
        UpdateParityOffset();
        _smoothPos = _battleSnapSmoothPos;
        // The restored position is rounded to whole pixels, the same form used for a still camera.
        GlobalPosition = _battleSnapPos.Round();
    }

    public Node2D Target => _target;
    public float GroundZoom => _groundZoom;

    /// <summary>剧情镜头（平移、跟随、缩放、震屏）是否覆盖了常规跟随。</summary>
    public bool IsTheaterCameraOverridden =>
        _theaterPanActive || _theaterPanHolding || _theaterFollowActor != null || _theaterScaleActive
        || Mathf.Abs(_theaterZoomFactor - 1f) > 0.001f || _theaterShakeActive;

    public bool IsTheaterFollowingActor =>
        _theaterFollowActor != null && GodotObject.IsInstanceValid(_theaterFollowActor);

    public double TheaterFollowRemainingSec => _theaterFollowRemainSec;

    /// <summary>帧同步剧情由 PlayerController.SimulationStepDelta 显式步进，避免与 _PhysicsProcess 重复。</summary>
    public bool TheaterCameraExternallyStepped { get; set; }

    public bool IsTheaterShakeActive => _theaterShakeActive;

    public Vector2 CurrentTheaterShakeOffset => _theaterShakeOffset;

    public float TheaterZoomFactor => _theaterZoomFactor;

    /// <summary>
    /// SetPlayer and SetLeader both write the same field, so the most recent call decides the
    /// follow target.
    /// </summary>
    public void SetPlayer(Node2D target) => _target = target;
    public void SetLeader(Node2D target) => _target = target;
    public void SetMapSize(Vector2 mapSize) => _mapSize = mapSize;

    /// <summary>
    /// Lets outside code clamp a center with the same map and zoom rules the camera uses.
    /// </summary>
    public Vector2 ClampTheaterCenter(Vector2 center) => ClampToMap(center);

    /// <summary>剧情镜头平移到世界坐标（官方 MapPanning）；durationSec≤0 为瞬移 +HoldingCamera。</summary>
    public void StartTheaterPanTo(Vector2 targetWorldPos, float durationSec = 0f)
    {
        // Any pan cancels an actor follow, so the two overrides never run together.
        _theaterFollowActor = null;
        _theaterFollowRemainSec = -1;
        _theaterFollowMaxSpeedPxPerSec = 0f;

        var clampedTarget = ClampToMap(targetWorldPos);
        Vector2 startWorld;
        // When a pan or hold is already active, the new pan starts from the current scripted
        // position, so pans chain without a jump. Otherwise it starts from the smoothed center, or
        // from GlobalPosition if that is still zero.
        if (_theaterPanActive || _theaterPanHolding)
            startWorld = _theaterWorldPos;
        else if (_smoothPos != Vector2.Zero)
            startWorld = _smoothPos;
        else
            startWorld = GlobalPosition;

        // Instant case: jump to the clamped target and hold it. The shake offset is still added to
        // the position.
        if (durationSec <= 0.001f)
        {
            UpdateParityOffset();
            _theaterPanActive = false;
            _theaterPanHolding = true;
            _theaterWorldPos = clampedTarget;
            _smoothPos = clampedTarget;
            _ready = true;
            GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            return;
        }

        // Timed pan. Holding is also set, so once interpolation finishes the camera stays at the
        // target until the pan is cleared.
        _theaterPanStart = startWorld;
        _theaterPanTarget = clampedTarget;
        _theaterWorldPos = startWorld;
        _theaterPanElapsed = 0;
        _theaterPanDuration = durationSec;
        _theaterPanActive = true;
        _theaterPanHolding = true;
    }

    /// <summary>官方 FollowQ(-1 永久跟随) 或剩余秒数。</summary>
    public void StartTheaterFollowActor(
        Node2D actor,
        float durationSec = -1f,
        float maxSpeedPxPerSec = OfficialFollowNpcMaxSpeedPxPerSec)
    {
        // Following replaces any pan or hold. Only the actor step then moves the camera.
        _theaterPanActive = false;
        _theaterPanHolding = false;
        _theaterFollowActor = actor;
        _theaterFollowRemainSec = durationSec;
        _theaterFollowMaxSpeedPxPerSec = maxSpeedPxPerSec;
        if (actor != null && GodotObject.IsInstanceValid(actor))
        {
            // A non-positive maximum speed makes the camera jump to the actor at once.
            // StepTheaterCamera then tracks the actor with no limit.
            if (maxSpeedPxPerSec <= 0f)
            {
                _smoothPos = ClampToMap(actor.GlobalPosition);
                _theaterWorldPos = _smoothPos;
                GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            }
            else if (_smoothPos == Vector2.Zero)
            {
                // With no smoothed center yet, the speed-limited follow is seeded from the current
                // position, so it does not start from the origin.
                _smoothPos = ClampToMap(GlobalPosition);
                _theaterWorldPos = _smoothPos;
            }
        }
    }

    public void StopTheaterFollowActor()
    {
        // Stopping switches to a hold at the current center instead of returning to the normal
        // target.
        if (_theaterFollowActor != null)
        {
            _theaterFollowActor = null;
            _theaterFollowRemainSec = -1;
            _theaterFollowMaxSpeedPxPerSec = 0f;
            _theaterPanHolding = true;
            _theaterWorldPos = _smoothPos != Vector2.Zero ? _smoothPos : GlobalPosition;
        }
    }

    /// <summary>剧情开场清除遗留的缩放状态，避免重新进入时继承上一次剧情的缩放。</summary>
    public void ResetTheaterScaleImmediate()
    {
        // Also zeroes the animation fields, so a later scale starts cleanly.
        // ApplyTheaterZoomFactor then restores the plain ground and flight zoom.
        _theaterScaleActive = false;
        _theaterZoomFactor = 1f;
        _theaterScaleStart = 1f;
        _theaterScaleTarget = 1f;
        _theaterScaleElapsed = 0;
        _theaterScaleDuration = 0;
        ApplyTheaterZoomFactor();
    }

    /// <summary>returnDurationSec>0 时平滑回到当前跟随目标。</summary>
    public void ClearTheaterPan(float returnDurationSec = 0f)
    {
        // Return case: pan back to the target plus the flight lift. The target's position is read
        // only now, so the return does not track the target while it moves.
        _theaterFollowActor = null;
        _theaterFollowRemainSec = -1;
        _theaterFollowMaxSpeedPxPerSec = 0f;
        if (returnDurationSec > 0.001f && _target != null && GodotObject.IsInstanceValid(_target))
        {
            StartTheaterPanTo(_target.GlobalPosition + FlightCameraOffset, returnDurationSec);
            // Holding is cleared, so when the return pan ends, StepCamera resumes normal
            // following.
            _theaterPanHolding = false;
            return;
        }
        // Without a return duration, both flags drop and the next StepCamera places the camera on
        // the target at once.
        _theaterPanActive = false;
        _theaterPanHolding = false;
    }

    /// <summary>官方消息 1026：缩放比例 100 为 1.0；durationSec≤0 为瞬间切换。</summary>
    public void StartTheaterScaleTo(float scaleValue, float durationSec = 0f)
    {
        if (scaleValue <= 0f)
            return;
        // Values above 5 are read as percentages. 150 becomes 1.5, 2 stays 2.0, and 500 becomes
        // 5.0, which is clamped to 3.0.
        float factor = scaleValue > 5f ? scaleValue / 100f : scaleValue;
        factor = Mathf.Clamp(factor, 0.4f, 3.0f);
        if (durationSec <= 0.001f)
        {
            _theaterScaleActive = false;
            _theaterZoomFactor = factor;
            ApplyTheaterZoomFactor();
            return;
        }
        // The animation starts from the current factor, so a new scale issued mid-animation
        // continues from where the zoom is now.
        _theaterScaleStart = _theaterZoomFactor;
        _theaterScaleTarget = factor;
        _theaterScaleElapsed = 0;
        _theaterScaleDuration = durationSec;
        _theaterScaleActive = true;
    }

    /// <summary>官方 CameraShake（精灵 5099 effect 27/28）：水平 53/67Hz × 当前幅度并随剩余时间衰减，附加在相机位置。</summary>
    public void SetTheaterShake(float amplitudePx, float durationSec)
    {
        // An amplitude or duration this small stops any shake and clears the offset right away.
        if (amplitudePx <= 0.05f || durationSec <= 0.001f)
        {
            _theaterShakeActive = false;
            _theaterShakeAmpPx = 0f;
            _theaterShakeRemainSec = 0;
            _theaterShakeTotalSec = 0;
            _theaterShakeOffset = Vector2.Zero;
            return;
        }
        // A new shake restarts both the phase and the decay.
        _theaterShakeAmpPx = amplitudePx;
        _theaterShakeTotalSec = durationSec;
        _theaterShakeRemainSec = durationSec;
        _theaterShakePhaseSec = 0;
        _theaterShakeActive = true;
    }

    /// <summary>
    /// Drops every scripted override but keeps _target. The zoom is recomputed, so the scripted
    /// factor of 1 takes effect at once.
    /// </summary>
    public void ClearTheaterCameraOverrides()
    {
        _theaterPanActive = false;
        _theaterPanHolding = false;
        _theaterFollowActor = null;
        _theaterFollowRemainSec = -1;
        _theaterFollowMaxSpeedPxPerSec = 0f;
        _theaterScaleActive = false;
        _theaterZoomFactor = 1f;
        _theaterShakeActive = false;
        _theaterShakeAmpPx = 0f;
        _theaterShakeRemainSec = 0;
        _theaterShakeTotalSec = 0;
        _theaterShakeOffset = Vector2.Zero;
        ApplyTheaterZoomFactor();
    }

    private void ApplyTheaterZoomFactor()
    {
        // A ground zoom of 0.01 or less falls back to 1, and the flight scale is floored at 0.01.
        // This keeps Zoom2D positive for the divisions in ClampToMap.
        float baseZoom = _groundZoom > 0.01f ? _groundZoom : 1f;
        float flightScale = Mathf.Max(0.01f, Mathf.Lerp(1f, OfficialFlightVisuals.ViewScale, _flightViewBlend));
        Zoom2D = baseZoom * _theaterZoomFactor * flightScale;
        Zoom = new Vector2(Zoom2D, Zoom2D);
        // Zoom changes the clamp's half-size, so while the map size is known, the actor-follow or
        // pan position is re-clamped and written again.
        if (_mapSize != Vector2.Zero)
        {
            if (_theaterFollowActor != null && GodotObject.IsInstanceValid(_theaterFollowActor))
            {
                _smoothPos = ClampToMap(_theaterFollowActor.GlobalPosition);
                GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            }
            else if (_theaterPanActive || _theaterPanHolding)
            {
                _smoothPos = ClampToMap(_theaterWorldPos);
                GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            }
        }
    }

    public void RestoreTheaterSnapshot(Vector2 position, Vector2 zoom, Node2D target, float? groundZoom = null)
    {
        ClearTheaterCameraOverrides();
        _target = target;
        float flightScale = Mathf.Max(0.01f, Mathf.Lerp(1f, OfficialFlightVisuals.ViewScale, _flightViewBlend));
        // An explicit ground zoom wins. Otherwise ground zoom is derived from the given zoom.
        // Example: zoom 1.2 with a flight scale of 1 gives ground zoom 1.2. If neither value is
        // valid, the current zoom is kept.
        if (groundZoom.HasValue && groundZoom.Value > 0.01f)
        {
            _groundZoom = groundZoom.Value;
            Zoom2D = _groundZoom * flightScale;
            Zoom = new Vector2(Zoom2D, Zoom2D);
        }
        else if (zoom.X > 0.01f && zoom.Y > 0.01f)
        {
            _groundZoom = zoom.X / flightScale;
            Zoom2D = zoom.X;
            Zoom = zoom;
        }
        // Snapping after the zoom update means the clamp uses the new Zoom2D.
        SnapTo(position);
    }

    public void SnapTo(Vector2 worldPos)
    {
        // 跳图/重连入场时立即校正槽位中心偏移，避免固定滚动条淡入瞬间镜头中心移动。
        UpdateParityOffset();
        _smoothPos = ClampToMap(worldPos);
        // Keeps an active hold in step with the snap. Otherwise the next step would pull the
        // camera back to the old hold point.
        if (_theaterPanHolding)
            _theaterWorldPos = _smoothPos;
        GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
        _ready = true;
        GameLog.D($"[FollowCamera] SnapTo worldPos={worldPos} CamPos={GlobalPosition} Offset={Offset}");
    }

    public override void _Process(double delta)
    {
        StepCamera(delta);
    }

    /// <summary>
    /// Also steps the camera, but _Ready disables physics processing, so this runs only if it is
    /// re-enabled elsewhere.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        StepCamera(delta);
    }

    /// <summary>
    /// 步进剧情镜头：平移、缩放、震屏与跟随演员。
    /// </summary>
    public void StepTheaterCamera(double delta)
    {
        // A zero or negative delta returns early, so no pan, scale, shake or follow work happens
        // for that call.
        if (delta <= 0)
            return;

        // Linear pan. Example: duration 2 s and elapsed 0.5 s give p 0.25, a quarter of the way
        // from start to target.
        if (_theaterPanActive)
        {
            _theaterPanElapsed += delta;
            double p = _theaterPanDuration > 0.0001
                ? Math.Clamp(_theaterPanElapsed / _theaterPanDuration, 0, 1)
                : 1;
            _theaterWorldPos = _theaterPanStart.Lerp(_theaterPanTarget, (float)p);
            if (p >= 1)
                _theaterPanActive = false;
        }

        if (_theaterScaleActive)
        {
            _theaterScaleElapsed += delta;
            double p = _theaterScaleDuration > 0.0001
                ? Math.Clamp(_theaterScaleElapsed / _theaterScaleDuration, 0, 1)
                : 1;
            // The zoom factor moves linearly from start to target over the duration, and each step
            // reapplies it and repositions the camera.
            _theaterZoomFactor = Mathf.Lerp(_theaterScaleStart, _theaterScaleTarget, (float)p);
            ApplyTheaterZoomFactor();
            if (p >= 1)
                _theaterScaleActive = false;
        }
        else if (Mathf.Abs(_theaterZoomFactor - 1f) > 0.001f)
            ApplyTheaterZoomFactor();

        if (_theaterShakeActive)
        {
            // Amplitude decays linearly with remaining time. Example: 8 px over 1 s with 0.25 s
            // left gives 2 px. The phase drives x by sin(53·t) and y by cos(67·t).
            _theaterShakeRemainSec -= delta;
            _theaterShakePhaseSec += delta;
            if (_theaterShakeRemainSec <= 0)
            {
                _theaterShakeActive = false;
                _theaterShakeRemainSec = 0;
                _theaterShakeOffset = Vector2.Zero;
            }
            else
            {
                double frac = _theaterShakeTotalSec > 0.0001
                    ? Math.Clamp(_theaterShakeRemainSec / _theaterShakeTotalSec, 0, 1)
                    : 0;
                float amp = (float)(_theaterShakeAmpPx * frac);
                float ox = MathF.Sin((float)(_theaterShakePhaseSec * 53.0)) * amp;
                float oy = MathF.Cos((float)(_theaterShakePhaseSec * 67.0)) * amp;
                _theaterShakeOffset = new Vector2(ox, oy);
            }
        }

        // Follow step. An expiring follow still moves the camera this step, then changes to a hold
        // at the reached point.
        if (_theaterFollowActor != null && GodotObject.IsInstanceValid(_theaterFollowActor))
        {
            bool expire = false;
            if (_theaterFollowRemainSec >= 0)
            {
                _theaterFollowRemainSec -= delta;
                if (_theaterFollowRemainSec <= 0)
                    expire = true;
            }
            Vector2 desired = ClampToMap(_theaterFollowActor.GlobalPosition);
            // Each axis moves at most speed × delta. At 300 px/s and 1/60 s that is 5 px per axis,
            // so a diagonal step can reach about 7.07 px.
            if (_theaterFollowMaxSpeedPxPerSec > 0.01f)
            {
                var current = _smoothPos != Vector2.Zero ? _smoothPos : GlobalPosition;
                float maxStep = _theaterFollowMaxSpeedPxPerSec * (float)delta;
                float dx = Mathf.Clamp(desired.X - current.X, -maxStep, maxStep);
                float dy = Mathf.Clamp(desired.Y - current.Y, -maxStep, maxStep);
                _smoothPos = ClampToMap(new Vector2(current.X + dx, current.Y + dy));
            }
            else
                _smoothPos = desired;
            _theaterWorldPos = _smoothPos;
            GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            if (expire)
            {
                _theaterFollowActor = null;
                _theaterFollowRemainSec = -1;
                _theaterFollowMaxSpeedPxPerSec = 0f;
                _theaterPanHolding = true;
            }
            return;
        }

        // A pan or hold writes the scripted position directly and skips the rest.
        if (_theaterPanActive || _theaterPanHolding)
        {
            _smoothPos = ClampToMap(_theaterWorldPos);
            GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            return;
        }

        // With only a shake active, the offset is reapplied around the last center.
        if (_theaterShakeActive)
            GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
    }

    private void StepCamera(double delta)
    {
        // Nothing moves during a freeze or while the scene manager reports a battle. The flight
        // blend is not advanced either.
        if (_battleFrozen || (SceneManager.Instance?.IsInBattle ?? false))
            return;

        UpdateFlightCamera(delta);

        // 视口分辨率运行时切换（横竖屏/全屏）后立即重算这一帧的偏移，
        // 否则 GlobalPosition 与 Offset 暂时错位，tilemap 会闪现 1px 边缝。
        UpdateParityOffset();

        // When outside code steps the scripted camera, it is skipped here, so it does not advance
        // twice in one frame.
        if (!TheaterCameraExternallyStepped)
            StepTheaterCamera(delta);

        // An actor follow or a pan owns the position, so normal target following stops here.
        if (_theaterFollowActor != null && GodotObject.IsInstanceValid(_theaterFollowActor))
            return;

        if (_theaterPanActive || _theaterPanHolding)
            return;

        // With no target, only a shake can change the position.
        if (_target == null)
        {
            if (_theaterShakeActive)
                GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();
            return;
        }

        var prevPos = _smoothPos;
        // There is no smoothing. The center equals the clamped target plus the flight lift every
        // frame.
        Vector2 desiredCenter = ClampToMap(_target.GlobalPosition + FlightCameraOffset);
        _smoothPos = desiredCenter;
        // Counts as moving when the leader reports movement or the center shifted more than 0.02
        // px (square root of 0.0004). Moving positions stay fractional for smooth motion.
        bool followMoved = (_target is PartyLeader pl && pl.IsMoving) || desiredCenter.DistanceSquaredTo(prevPos) > 0.0004f;
        var beforePos = GlobalPosition;

        if (followMoved)
            GlobalPosition = _smoothPos + _theaterShakeOffset;
        else
            // 静止时取整，避免亚像素模糊
            GlobalPosition = (_smoothPos + _theaterShakeOffset).Round();

        // Logs the first follow position once.
        if (!_ready)
        {
            _ready = true;
            var sc = IsInsideTree() ? GetViewport().GetCamera2D()?.GetScreenCenterPosition() ?? Vector2.Zero : Vector2.Zero;
            GameLog.D($"[FollowCamera] CamPos={GlobalPosition} ScreenCenter={sc} TargetWorld={_target.GlobalPosition}");
        }
    }

    /// <summary>将相机中心限制在地图范围内，确保不会显示地图外区域。</summary>
    private Vector2 ClampToMap(Vector2 center)
    {
        // 视野尺寸取 UIManager.GAME_W/H 的逻辑值。
        if (_mapSize == Vector2.Zero) return center;

        // Uses the logical game size, not the real viewport. If GAME_W / Zoom2D were 400 and the
        // map 1000 wide, the center X would be clamped to 200..800.
        float vpX = UIManager.GAME_W;
        float vpY = UIManager.GAME_H;

        float halfW = vpX / 2f / Zoom2D;
        float halfH = vpY / 2f / Zoom2D;

        float clampedX;
        if (_mapSize.X < halfW * 2f)
        {
            clampedX = _mapSize.X / 2f;  // 地图更窄：X 固定在中心
        }
        else
        {
            clampedX = Mathf.Clamp(center.X, halfW, _mapSize.X - halfW);
        }

        float clampedY;
        if (_mapSize.Y < halfH * 2f)
        {
            clampedY = _mapSize.Y / 2f;  // 地图更矮：Y 固定在中心
        }
        else
        {
            clampedY = Mathf.Clamp(center.Y, halfH, _mapSize.Y - halfH);
        }

        return new Vector2(clampedX, clampedY);
    }

    // ---- 通话/线程剧情飞行视觉（HMagicTalkFlyControl / HMagicAssetsFlyControl）----
    public bool IsFlightView => _flightView;

    /// <summary>
    /// Raises the center by Height × blend. Negative y is up in Godot 2D, so the view rises as the
    /// flight view blends in.
    /// </summary>
    private Vector2 FlightCameraOffset => new Vector2(0f, -OfficialFlightVisuals.Height * _flightViewBlend);

    /// <summary>
    /// With immediate set, the blend jumps to its end value. Otherwise UpdateFlightCamera moves it
    /// over time each frame.
    /// </summary>
    public void SetFlightView(bool flying, bool immediate = false)
    {
        _flightView = flying;
        if (immediate)
            _flightViewBlend = flying ? 1f : 0f;
        // While frozen, the new flight state goes only into the snapshot, so unfreezing applies
        // it.
        if (_battleFrozen)
        {
            if (_hasBattleSnapshot)
            {
                _battleSnapFlightView = _flightView;
                _battleSnapFlightBlend = _flightViewBlend;
            }
            return;
        }
        // A zero delta recomputes the zoom without advancing the blend.
        UpdateFlightCamera(0);
    }

    private void UpdateFlightCamera(double delta)
    {
        if (_battleFrozen || (SceneManager.Instance?.IsInBattle ?? false))
            return;

        // The blend steps by delta / Duration, so a full transition takes Duration seconds.
        // Example: a 0.5 s Duration at 60 fps moves about 0.033 per frame.
        _flightViewBlend = Mathf.MoveToward(
            _flightViewBlend,
            _flightView ? 1f : 0f,
            (float)delta / OfficialFlightVisuals.Duration);
        Zoom2D = _groundZoom * _theaterZoomFactor
            * Mathf.Lerp(1f, OfficialFlightVisuals.ViewScale, _flightViewBlend);
        Zoom = Vector2.One * Zoom2D;
    }

    /// <summary>
    /// Battle freeze state and the snapshot restored by SetBattleFreeze(false).
    /// </summary>
    private bool _battleFrozen;
    private bool _hasBattleSnapshot;
    private Vector2 _battleSnapPos;
    private Vector2 _battleSnapSmoothPos;
    private Vector2 _battleSnapZoom = Vector2.One;
    private float _battleSnapZoom2D = 1f;
    private float _battleSnapGroundZoom = 1f;
    private float _battleSnapFlightBlend;
    private bool _battleSnapFlightView;
    private Node2D _battleSnapTarget;
    /// <summary>
    /// Zoom taken from the percent setting, before the scripted factor and flight scale are
    /// applied.
    /// </summary>
    private float _groundZoom = 1f;
    /// <summary>
    /// Runs from 0 (ground) to 1 (full flight view) and drives both the zoom scale and the upward
    /// offset.
    /// </summary>
    private float _flightViewBlend;
    private bool _flightView;
}
