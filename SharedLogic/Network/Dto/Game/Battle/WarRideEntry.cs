/*
 * Holds one unit's battle mount state. It mirrors the fields of WarRideOpPayload, swapping its
 * Action and Clear for IsMounted and FallbackReason, and MountKey starts as an empty string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>单位战斗坐骑状态。</summary>
public sealed class WarRideEntry
{
    public int Unit { get; set; }
    public bool IsMounted { get; set; }
    public string MountKey { get; set; } = "";
    public int RideId { get; set; }
    public string? RideDesc { get; set; }
    public float OffsetY { get; set; }
    public string? AssetId { get; set; }
    public bool Reversible { get; set; }
    /// <summary>降级为步战时的原因；正常骑乘为空。</summary>
    public string? FallbackReason { get; set; }
}
