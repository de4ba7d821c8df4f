/*
 * Records the world state captured before the theater isolates the scene: layer visibility, HUD,
 * camera and party-leader pose, which are used to restore the world on exit. Because this is a
 * struct, a default instance has Valid false, every flag false, zero vectors and a null
 * CameraTarget.
 */
using Godot;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 电影剧院进入隔离前的世界现场：图层可见性、HUD、相机与队长位姿；退出时按它还原。
/// ScriptType 记录隔离方式（TheaterPlay/FullStage 才有需要还原的内容）。
/// </summary>
public struct MovieWorldSnapshot
{
    public bool Valid { get; set; }
    public MovieScriptType ScriptType { get; set; }
    public int OrigSceneId { get; set; }
    public bool OrigYSortVisible { get; set; }
    public bool OrigShadowVisible { get; set; }
    public bool OrigMapEnvProcess { get; set; }
    public bool OrigMapEnvTopVisible { get; set; }
    public bool OrigHudActive { get; set; }
    public Vector2 CameraPosition { get; set; }
    public Vector2 CameraZoom { get; set; }
    public float CameraGroundZoom { get; set; }
    public Node2D? CameraTarget { get; set; }
    public Vector2 PartyLeaderPos { get; set; }
    public int PartyLeaderDir { get; set; }
    /// <summary>本次隔离是否实际隐藏了地图顶层特效。</summary>
    public bool AppliedEnvFreeze { get; set; }
}
