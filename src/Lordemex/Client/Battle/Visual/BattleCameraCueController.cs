/*
 * Writes camera cue samples from BattleCameraCueState onto a stage Node2D by scaling and
 * offsetting it relative to the position and scale captured when the first active sample arrives.
 * ApplyCameraCue and Tick both resolve the live stage and the viewport size and let the state
 * build a sample, looking up unit positions on demand. ApplySampleToStage then either writes the
 * sample or, for an inactive sample, restores the saved base and forgets it. Switching to a
 * different stage node restores the old one before a new base is captured, and ClearAll and unit
 * clearing return to the base at once.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// Godot Live 运镜时间线消费层。
///
/// 职责：
/// <list type="bullet">
/// <item><description>持有 <see cref="BattleCameraCueState"/>，开播/聚焦/探出/拉近/慢动作/高光；</description></item>
/// <item><description>通过单位解析器读取单位位置供运镜聚焦；</description></item>
/// <item><description>每帧把最终采样写到现有 <c>DisplayRoot</c>（战场世界层），切屏/地图切换/配方收口时归零。</description></item>
/// </list>
///
/// 终止语义：慢动作结束 / overlay 关闭 / 地图切换 / 配方完成后不得继续改镜头。
/// 结束后必须回到宿主保存的原始 Zoom / DisplayRoot 基准，而不是持久化放大某个值。
/// </summary>
public sealed class BattleCameraCueController
{
    private readonly Func<Node2D?> _resolveStage;
    private readonly Func<int, BattleUnitEntity?> _resolveUnit;
    /// <summary>
    /// The saved base fields only mean something while _hasSavedBase is true;
    /// RestoreBoundStageImmediate resets them together.
    /// </summary>
    private Node2D? _boundStage;
    private bool _hasSavedBase;
    private Vector2 _savedBasePosition;
    private Vector2 _savedBaseScale = Vector2.One;

    public BattleCameraCueController(
        Func<Node2D?> resolveStage,
        Func<int, BattleUnitEntity?> resolveUnit,
        float focusPullWeight = 0.5f,
        double defaultReturnDurationSec = 0.18)
    {
        _resolveStage = resolveStage ?? throw new ArgumentNullException(nameof(resolveStage));
        _resolveUnit = resolveUnit ?? throw new ArgumentNullException(nameof(resolveUnit));
        State = new BattleCameraCueState(focusPullWeight, defaultReturnDurationSec);
    }

    public BattleCameraCueState State { get; }

    /// <summary>存在运镜覆盖或已保存 DisplayRoot 基准时需要逐帧 Tick。</summary>
    public bool HasActiveCameraCue => State.IsActive || _hasSavedBase;

    public BattleCameraTransformSample CurrentSample => State.CurrentSample;

    /// <summary>唯一 CAMERA op 消费入口。</summary>
    public BattleCameraTransformSample ApplyCameraCue(CameraCueOpPayload payload)
    {
        var stage = ResolveLiveStage();
        var (viewportWidth, viewportHeight) = ResolveViewportSize(stage);
        // ResolveUnitPoint is handed over so the state can look up focus positions only when it
        // needs them.
        var sample = State.Apply(payload, viewportWidth, viewportHeight, ResolveUnitPoint);
        // Applied even when the stage is null, so an inactive sample still clears the saved base.
        ApplySampleToStage(stage, in sample);
        return sample;
    }

    /// <summary>每帧推进 Ease-In/Ease-Out 并写到战场世界层。</summary>
    public BattleCameraTransformSample Tick(double deltaSeconds)
    {
        // Returns Identity without touching the stage when no cue is running and no base is held.
        if (!HasActiveCameraCue)
            return BattleCameraTransformSample.Identity;

        var stage = ResolveLiveStage();
        var (viewportWidth, viewportHeight) = ResolveViewportSize(stage);
        var sample = State.Tick(deltaSeconds, viewportWidth, viewportHeight, ResolveUnitPoint);
        ApplySampleToStage(stage, in sample);
        return sample;
    }

    /// <summary>开发者/手动释放首领一次性 overlay 时使用；不得替代戏剧镜头主路径。</summary>
    public BattleCameraTransformSample ResetSmooth(double durationSec = 0.18)
    {
        var stage = ResolveLiveStage();
        var sample = State.BeginSmoothReset(durationSec);
        ApplySampleToStage(stage, in sample);
        return sample;
    }

    public void OnUnitCleared(int unitId)
    {
        // Non-positive ids are ignored.
        if (unitId <= 0)
            return;

        State.OnUnitCleared(unitId);
        // If clearing the unit ended the cue, the stage is restored now rather than on the next
        // Tick.
        if (!State.IsActive && _hasSavedBase)
            RestoreBoundStageImmediate();
    }

    public void OnTimelinePlaybackEnded()
    {
        if (!State.IsActive)
            return;

        State.OnTimelinePlaybackEnded();
        var stage = ResolveLiveStage();
        // The post-playback sample is written at once, so an inactive result restores the base.
        ApplySampleToStage(stage, State.CurrentSample);
    }

    /// <summary>服务端权威恢复 / 切屏 / 地图生命周期入口：瞬间清空。</summary>
    public void ClearAll()
    {
        State.ResetImmediate();
        RestoreBoundStageImmediate();
    }

    private void ApplySampleToStage(Node2D? stage, in BattleCameraTransformSample sample)
    {
        if (!sample.IsActive)
        {
            RestoreBoundStageImmediate();
            return;
        }

        // Without a live stage the saved base is kept and nothing is written this frame.
        if (stage == null)
            return;

        // The base is captured on the first active sample or on a stage switch, and the previous
        // stage is restored first so it is not left zoomed.
        if (!_hasSavedBase || _boundStage != stage)
        {
            RestoreBoundStageImmediate();
            _boundStage = stage;
            _savedBasePosition = stage.Position;
            _savedBaseScale = stage.Scale;
            _hasSavedBase = true;
        }

        // A non-finite or non-positive zoom becomes 1, e.g. zoom 1.2 on base scale (1,1) gives
        // (1.2,1.2), and offset (10,-5) on base (100,50) gives (110,45).
        var zoom = float.IsFinite(sample.Zoom) && sample.Zoom > 0f ? sample.Zoom : 1f;
        var offsetX = float.IsFinite(sample.StageOffsetX) ? sample.StageOffsetX : 0f;
        var offsetY = float.IsFinite(sample.StageOffsetY) ? sample.StageOffsetY : 0f;

        // Scale 绕节点锚点缩放；Position 只用于服务端像素偏移，不手动补 zoom 中心补偿，
        // 避免 anchor/pivot 与 DisplayRoot 布局变化带来二次偏移。
        stage.Scale = OfficialSkinPresets.Vec(_savedBaseScale.X * zoom, _savedBaseScale.Y * zoom);
        stage.Position = OfficialSkinPresets.Vec(_savedBasePosition.X + offsetX, _savedBasePosition.Y + offsetY);
    }

    private void RestoreBoundStageImmediate()
    {
        // A freed stage is not written to, but the saved state is still cleared.
        if (_hasSavedBase && IsLive(_boundStage))
        {
            _boundStage!.Position = _savedBasePosition;
            _boundStage.Scale = _savedBaseScale;
        }

        _boundStage = null;
        _hasSavedBase = false;
        _savedBasePosition = Vector2.Zero;
        _savedBaseScale = Vector2.One;
    }

    private Node2D? ResolveLiveStage()
    {
        var stage = _resolveStage();
        if (!IsLive(stage))
            return null;
        return stage;
    }

    private WorldPoint? ResolveUnitPoint(int unitId)
    {
        var entity = _resolveUnit(unitId);
        if (!IsLive(entity))
            return null;

        // Unit positions are read from the unit's own Position, not a global transform.
        return new WorldPoint(entity!.Position.X, entity.Position.Y);
    }

    private static (float Width, float Height) ResolveViewportSize(Node2D? stage)
    {
        // The order is the game size when both sides exceed 1, then the viewport rect, then
        // 1280x720.
        if (UIManager.GAME_W > 1 && UIManager.GAME_H > 1)
            return (UIManager.GAME_W, UIManager.GAME_H);

        if (stage != null && stage.IsInsideTree())
        {
            var rect = stage.GetViewportRect().Size;
            if (rect.X > 1f && rect.Y > 1f)
                return (rect.X, rect.Y);
        }

        return (1280f, 720f);
    }

    private static bool IsLive(Node? node) =>
        node != null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();
}
