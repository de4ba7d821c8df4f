/*
 * One part of a moving platform, with its asset reference, its current and target world position,
 * and its action and direction.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformPartDto
{
    public string Id { get; set; } = "";
    public int ShapeId { get; set; }
    public string? PackName { get; set; }
    /// <summary>
    /// PackName, EntryUid and AssetSha256 together point to the part's asset.
    /// </summary>
    public uint EntryUid { get; set; }
    public string? AssetSha256 { get; set; }
    public bool Fixed { get; set; }
    public double TargetWorldX { get; set; }
    public double TargetWorldY { get; set; }
    public string? Action { get; set; }
    public int Direction { get; set; }
    public int SourceZ { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    /// <summary>
    /// Optional frame data keyed by action name, where Action can name one of the keys.
    /// </summary>
    public Dictionary<string, MapPlatformActionFramesDto>? Actions { get; set; }
}
