/*
 * Lazily creates and exposes the battle camera-cue and afterimage controllers, both wired to the
 * battle stage node and the unit resolver. The afterimage controller also gets a lookup that
 * returns a unit's live sprite. SyncCameraAfterimagePersistenceFlag records whether either
 * controller still has active visuals, and turns on processing if so.
 */
using System.IO.Compression;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// 拆分 partial：镜头 cue 与战场残影（camera_cue / afterimage）。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>Persistent camera transform (for debug/test introspection).</summary>
    public BattleCameraCueController CameraController => EnsureCameraController();

    /// <summary>Afterimage controller (residual/afterimage; for debug/test introspection).</summary>
    public BattleAfterimageController AfterimageController => EnsureAfterimageController();

    /// <summary>Clear only persistent camera transform.</summary>
    public void ResetCameraImmediate()
    {
        // Clears the cue start tick and then the cues, and re-syncs so the flag reflects any
        // afterimages that remain.
        _cameraCueStartedOpTick = null;
        _cameraController?.ClearAll();
        SyncCameraAfterimagePersistenceFlag();
    }

    /// <summary>
    /// Created on first access through ??=, so the public properties never return null.
    /// </summary>
    private BattleCameraCueController EnsureCameraController() =>
        _cameraController ??= new BattleCameraCueController(
            ResolveBattleStageNode2D,
            id => _resolve?.Invoke(id),
            0.5f,
            0.18);

    private BattleAfterimageController EnsureAfterimageController() =>
        _afterimageController ??= new BattleAfterimageController(
            ResolveBattleStageNode2D,
            id => _resolve?.Invoke(id),
            ResolveActiveActorSprite,
            48,
            12);

    private Sprite2D? ResolveActiveActorSprite(int unitId)
    {
        // Returns the sprite only while it is still a valid Godot object and not queued for
        // deletion; otherwise null.
        if (_animations.TryGetValue(unitId, out Drawing? drawing)
            && GodotObject.IsInstanceValid(drawing.Sprite)
            && !drawing.Sprite.IsQueuedForDeletion())
        {
            return drawing.Sprite;
        }

        return null;
    }

    private void SyncCameraAfterimagePersistenceFlag()
    {
        _cameraAfterimageHasPersistent = (_cameraController?.HasActiveCameraCue == true)
                              || (_afterimageController?.HasActiveVisuals == true);
        // Processing is only turned on here, never off.
        if (_cameraAfterimageHasPersistent)
        {
            SetProcess(true);
        }
    }
}
