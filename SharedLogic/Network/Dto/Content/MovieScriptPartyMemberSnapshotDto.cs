/*
 * Snapshots one party member for a movie script: slot index, role id, display name, shape, weapon
 * and ride numbers, dye and wardrobe strings, and an actor view key.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class MovieScriptPartyMemberSnapshotDto
{
    public int SlotIndex { get; set; }
    public string? RoleId { get; set; }
    public string? DisplayName { get; set; }
    public int ShapeId { get; set; }
    public int WeaponId { get; set; }
    public int RideShape { get; set; }
    public string? ClothDye { get; set; }
    public string? WardrobeJson { get; set; }
    public string? ActorViewKey { get; set; }
}
