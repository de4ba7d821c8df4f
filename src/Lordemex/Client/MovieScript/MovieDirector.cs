/*
 * Declares two plain data carriers with no behavior. One is a positional record that captures a
 * cutscene's playback state at one moment: the document, timing, event cursor, camera,
 * wait-arrival tracking, audio and overlay flags, and actor, group and post-effect states. The
 * other is a mutable spec describing one hero clone's appearance, placement and facing.
 */
using System.Collections.Generic;
using Godot;
using Lordemex.SharedLogic.MovieScript;

namespace Lordemex.Client.MovieScript;

#region 电影剧情基础数据与引擎契约

/// <summary>
/// As a positional record it gets value equality, but its array and list members compare by
/// reference, so two snapshots whose collections hold equal contents in separate instances are
/// unequal. The four trailing parameters have defaults, so callers may omit them.
/// </summary>
public sealed record MovieStateBattleSnapshot(
        string BattleId,
        int PlaybackGeneration,
        string BatchId,
        MovieScriptDocument Document,
        MovieTheaterOptions Options,
        int TheaterSceneId,
        int OrigSceneId,
        MovieWorldSnapshot WorldSnapshot,
    double ElapsedMs,
        int NextEventIndex,
        int DispatchedEventCount,
        double TotalDurationMs,
        float PlaybackSpeed,
        bool CanSkip,
        bool OpeningSceneApplied,
        string PrimaryHeroActorId,
        Vector2 CameraPosition,
        float CameraZoomFactor,
        string CameraFollowActorId,
        bool CameraPanHolding,
        bool PendingWaitArrival, string WaitArrivalActorId, string[] WaitArrivalGroupActorIds, double WaitArrivalRemainSec,
        bool MouseHidden,
        bool SavedCutsceneBgm,
        bool SwitchedBgm,
        IReadOnlyList<MovieActorStateSnapshot> Actors,
        IReadOnlyList<MovieGroupStateSnapshot> Groups,
        MoviePostFxStateSnapshot PostFxSnapshot,
        bool BgmMutedByScript = false,
        bool MapMaskHidden = false,
        bool CurtainVisible = false,
        double CameraFollowRemainingSec = -1d);

#endregion

public sealed class MovieHeroCloneSpec
{
    public string Name { get; set; }
    public string? Title { get; set; }
    public string ModelKey { get; set; }
    public string EntityKey { get; set; }
    public int? ShapeId { get; set; }
    public Vector2? WorldPosition { get; set; }
    /// <summary>
    /// Tile coordinates start at -1 rather than 0, so a spec that never sets them can be told apart
    /// from one placed at tile 0,0.
    /// </summary>
    public int TileX { get; set; } = -1;
    public int TileY { get; set; } = -1;
    /// <summary>
    /// Both facing fields also default to -1, while DirectionVersion starts at 1 and the remaining
    /// integers start at 0.
    /// </summary>
    public int Dir8 { get; set; } = -1;
    public int OfficialDir { get; set; } = -1;
    public int DirectionVersion { get; set; } = 1;
    public int RideShape { get; set; }
    public string? ColorStr { get; set; }
    public string? BubbleBox { get; set; }
    public string? WardrobeJson { get; set; }
    public float[]? DyeBands { get; set; }
    public bool IsHuasheng { get; set; }
    public float MapHeightPx { get; set; }
    public int Grey { get; set; }
    public int? ClientX { get; set; }
    public int? ClientY { get; set; }
    public string? Avatar { get; set; }
    public string? Avt5 { get; set; }
    public string? Desc { get; set; }
    public string? RideDesc { get; set; }
    public string? XuanKa { get; set; }
    public int Version { get; set; }
    public int BlockType { get; set; }
    public string? NSColor { get; set; }
    public bool Optional { get; set; }
}
