using System.IO.Compression;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// PAN-10 拆分 partial：镜头 cue 与战场残影（camera_cue / afterimage）。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>PAN-10: persistent camera transform (for debug/test introspection).</summary>
    public BattleCameraCueController Pan10CameraController => EnsurePan10CameraController();

    /// <summary>PAN-10: afterimage controller (residual/afterimage; for debug/test introspection).</summary>
    public BattleAfterimageController Pan10AfterimageController => EnsurePan10AfterimageController();

    /// <summary>PAN-10: clear only persistent camera transform.</summary>
    public void ResetPan10CameraImmediate()
    {
        // Clearing the start tick prevents a later cue from measuring against a cue that is gone.
        _pan10CameraCueStartedOpTick = null;
        _pan10CameraController?.ClearAll();
        SyncPan10PersistenceFlag();
    }

    /// <summary>
    /// Created lazily on first use. Both this and the afterimage controller resolve units through
    /// _resolve, which yields null while no resolver is set.
    /// </summary>
    private BattleCameraCueController EnsurePan10CameraController() =>
        _pan10CameraController ??= new BattleCameraCueController(
            ResolveBattleStageNode2D,
            id => _resolve?.Invoke(id),
            0.5f,
            0.18);

    private BattleAfterimageController EnsurePan10AfterimageController() =>
        _pan10AfterimageController ??= new BattleAfterimageController(
            ResolveBattleStageNode2D,
            id => _resolve?.Invoke(id),
            ResolvePan10ActiveActorSprite,
            48,
            12);

    private Sprite2D? ResolvePan10ActiveActorSprite(int unitId)
    {
        // Returns a sprite only when it is a valid instance not queued for deletion. Otherwise the
        // afterimage controller gets null.
        if (_animations.TryGetValue(unitId, out Drawing? drawing)
            && GodotObject.IsInstanceValid(drawing.Sprite)
            && !drawing.Sprite.IsQueuedForDeletion())
        {
            return drawing.Sprite;
        }

        return null;
    }

    private void SyncPan10PersistenceFlag()
    {
        _pan10HasPersistent = (_pan10CameraController?.HasActiveCameraCue == true)
                              || (_pan10AfterimageController?.HasActiveVisuals == true);
        // This only switches processing on. Turning it off when nothing persists is left to other
        // code.
        if (_pan10HasPersistent)
        {
            SetProcess(true);
        }
    }
}
