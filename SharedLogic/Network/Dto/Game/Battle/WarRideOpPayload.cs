namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"com_warride" op: mount (or with Clear / action "dismount" leave) a battle mount.</summary>
public record WarRideOpPayload
{
    public int Unit { get; set; }
    public string Action { get; set; } = "";
    public string? MountKey { get; set; }
    public string? AssetId { get; set; }
    public int RideId { get; set; }
    public string? RideDesc { get; set; }
    public float OffsetY { get; set; }
    /// <summary>A reversible mount is taken off again by RestoreReversibleMounts.</summary>
    public bool Reversible { get; set; }
    public bool Clear { get; set; }
}
