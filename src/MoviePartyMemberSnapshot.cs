/// <summary>剧场队伍成员外观快照。</summary>
public sealed record MoviePartyMemberSnapshot
{
    public int SlotIndex { get; init; }
    /// <summary>
    /// Non-nullable strings default to empty, so a snapshot built without them holds "" rather than
    /// null. Only ModelKey, WardrobeJson and DyeBands may be null. All values are fixed once the
    /// object initializer runs.
    /// </summary>
    public string RoleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int ShapeId { get; init; }
    public int WeaponId { get; init; }
    public int RideShape { get; init; }
    public string ClothDye { get; init; } = string.Empty;
    public string ActorViewKey { get; init; } = string.Empty;
    public string? ModelKey { get; init; }
    public string? WardrobeJson { get; init; }
    public float[]? DyeBands { get; init; }
}
